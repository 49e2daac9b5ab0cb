// STAND-IN: part of stubs/ApiServer, a stand-in of the program's backend and its relays. Each
// seeded relay answers the client's UDP heartbeat ("PING" / "P" / "W" to port 9988) on its public
// and private address, and echoes any datagram sent to its WireGuard port or its multipath ports
// (portAkm/portOrcsp/portProxy, framed by the program's multipath router) on its public address
// (the tunnel stand-in counts those echoes as handshakes). A relay made silent with
// ApiStore.SetRelayAnswering(publicIp, false) drops everything.
using System.Net;
using System.Net.Sockets;

namespace ApiServer;

internal sealed class RelayUdpResponder : IDisposable
{
    public const int HeartbeatPort = 9988;

    private readonly ApiStore _store;
    private readonly List<UdpClient> _sockets = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Task> _loops = new();

    public RelayUdpResponder(ApiStore store)
    {
        _store = store;
    }

    public void Start()
    {
        try
        {
            foreach (var relay in _store.Relays)
            {
                var endpoints = new List<IPEndPoint> { new(IPAddress.Parse(relay.PublicIp), HeartbeatPort) };
                var privateIp = relay.PrivateIp?.Split('/')[0];
                if (!string.IsNullOrEmpty(privateIp) && privateIp != relay.PublicIp)
                    endpoints.Add(new IPEndPoint(IPAddress.Parse(privateIp), HeartbeatPort));
                if (relay.Port is int wgPort && wgPort != HeartbeatPort)
                    endpoints.Add(new IPEndPoint(IPAddress.Parse(relay.PublicIp), wgPort));
                foreach (var multipathPort in new[] { relay.PortAkm, relay.PortOrcsp, relay.PortProxy })
                    if (multipathPort is int port && port != HeartbeatPort)
                        endpoints.Add(new IPEndPoint(IPAddress.Parse(relay.PublicIp), port));

                foreach (var ep in endpoints)
                {
                    UdpClient socket;
                    try
                    {
                        // Shared address: the program's multipath router binds the wildcard on
                        // the same port (51830) as the SP relays' portProxy on this machine.
                        socket = new UdpClient(ep.AddressFamily);
                        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        socket.Client.Bind(ep);
                    }
                    catch (SocketException ex)
                    {
                        throw new InvalidOperationException($"Não foi possível abrir UDP {ep} do relay {relay.Name}: {ex.Message}", ex);
                    }
                    _sockets.Add(socket);
                    _loops.Add(EchoLoopAsync(socket, relay.PublicIp, _cts.Token));
                }
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private async Task EchoLoopAsync(UdpClient socket, string relayPublicIp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await socket.ReceiveAsync(ct);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; } // e.g. ICMP port unreachable from an earlier reply

            if (!_store.IsRelayAnswering(relayPublicIp))
                continue;

            try
            {
                await socket.SendAsync(received.Buffer, received.Buffer.Length, received.RemoteEndPoint);
            }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        foreach (var s in _sockets)
            s.Dispose();
        _sockets.Clear();
        try { Task.WaitAll(_loops.ToArray(), TimeSpan.FromSeconds(2)); } catch { }
        _loops.Clear();
    }
}
