// STAND-IN: part of stubs/ApiServer. Replaces a Minecraft (Java Edition) game server for the hub's
// live status: on TCP 127.0.0.1:<seed port> it answers the server-list ping (handshake with next
// state 1, status request, ping) with a status JSON built from seed.json and the ping's own payload.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ApiServer;

internal sealed class MinecraftStatusListener : IDisposable
{
    private const int MaxPacketLength = 32 * 1024;

    private readonly MinecraftSeed _seed;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private Task? _acceptLoop;

    public MinecraftStatusListener(MinecraftSeed seed)
    {
        _seed = seed;
        // Listens only on loopback, unlike a vanilla server, which with an empty server-ip accepts
        // connections on every interface.
        _listener = new TcpListener(IPAddress.Loopback, seed.Port);
    }

    public void Start()
    {
        _listener.Start();
        _acceptLoop = AcceptLoopAsync(_cts.Token);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { if (ct.IsCancellationRequested) return; continue; }

            _ = Task.Run(() => ServeAsync(client, ct));
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                var stream = client.GetStream();

                // Handshake: id 0x00, protocol, host, port, next state.
                var handshake = await ReadPacketAsync(stream, timeout.Token);
                using (var hs = new MemoryStream(handshake))
                {
                    if (ReadVarInt(hs) != 0x00) return;
                    ReadVarInt(hs);               // client's protocol number
                    ReadString(hs);               // host as the client typed it
                    hs.ReadExactly(new byte[2]);  // port
                    // A real server moves on to login when the next state is 2; this stub drops
                    // the connection instead.
                    if (ReadVarInt(hs) != 0x01) return; // only the status state is served
                }

                while (true)
                {
                    var packet = await ReadPacketAsync(stream, timeout.Token);
                    using var body = new MemoryStream(packet);
                    var id = ReadVarInt(body);
                    if (id == 0x00)
                    {
                        var response = new MemoryStream();
                        WriteVarInt(response, 0x00);
                        WriteString(response, StatusJson());
                        await WritePacketAsync(stream, response.ToArray(), timeout.Token);
                    }
                    else if (id == 0x01)
                    {
                        // Pong carries the ping's 8-byte payload back.
                        var payload = new byte[8];
                        body.ReadExactly(payload);
                        var response = new MemoryStream();
                        WriteVarInt(response, 0x01);
                        response.Write(payload);
                        await WritePacketAsync(stream, response.ToArray(), timeout.Token);
                        return;
                    }
                    else
                    {
                        return;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is EndOfStreamException || ex is OperationCanceledException
                                       || ex is InvalidDataException || ex is ObjectDisposedException || ex is SocketException)
            {
                // Client went away or sent something that is not a server-list ping.
            }
        }
    }

    private string StatusJson()
    {
        var status = new
        {
            version = new { name = _seed.VersionName, protocol = _seed.Protocol },
            players = new { max = _seed.PlayersMax, online = _seed.PlayersOnline, sample = Array.Empty<object>() },
            description = _seed.Description.ValueKind == JsonValueKind.Undefined
                ? JsonSerializer.SerializeToElement("")
                : _seed.Description
        };
        return JsonSerializer.Serialize(status);
    }

    private static async Task<byte[]> ReadPacketAsync(NetworkStream stream, CancellationToken ct)
    {
        var length = await ReadVarIntAsync(stream, ct);
        if (length <= 0 || length > MaxPacketLength) throw new InvalidDataException("Tamanho de pacote inválido");
        var buffer = new byte[length];
        await stream.ReadExactlyAsync(buffer, ct);
        return buffer;
    }

    private static async Task WritePacketAsync(NetworkStream stream, byte[] body, CancellationToken ct)
    {
        var framed = new MemoryStream();
        WriteVarInt(framed, body.Length);
        framed.Write(body);
        await stream.WriteAsync(framed.ToArray(), ct);
        await stream.FlushAsync(ct);
    }

    private static async Task<int> ReadVarIntAsync(NetworkStream stream, CancellationToken ct)
    {
        int result = 0, shift = 0;
        var one = new byte[1];
        while (true)
        {
            await stream.ReadExactlyAsync(one, ct);
            result |= (one[0] & 0x7F) << shift;
            if ((one[0] & 0x80) == 0) return result;
            shift += 7;
            if (shift > 28) throw new InvalidDataException("VarInt inválido");
        }
    }

    private static int ReadVarInt(Stream s)
    {
        int result = 0, shift = 0;
        while (true)
        {
            var b = s.ReadByte();
            if (b == -1) throw new EndOfStreamException();
            result |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return result;
            shift += 7;
            if (shift > 28) throw new InvalidDataException("VarInt inválido");
        }
    }

    private static string ReadString(Stream s)
    {
        var length = ReadVarInt(s);
        if (length < 0 || length > MaxPacketLength) throw new InvalidDataException("Tamanho de string inválido");
        var bytes = new byte[length];
        s.ReadExactly(bytes);
        return Encoding.UTF8.GetString(bytes);
    }

    private static void WriteVarInt(Stream s, int value)
    {
        var v = (uint)value;
        do
        {
            var b = (byte)(v & 0x7F);
            v >>= 7;
            if (v != 0) b |= 0x80;
            s.WriteByte(b);
        } while (v != 0);
    }

    private static void WriteString(Stream s, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteVarInt(s, bytes.Length);
        s.Write(bytes);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        try { _acceptLoop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
    }
}
