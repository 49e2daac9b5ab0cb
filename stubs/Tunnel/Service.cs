// STAND-IN do wrapper de túnel embutível do WireGuard (Tunnel.Service / Tunnel.Driver.Adapter /
// Tunnel.Ringlogger / Tunnel.Win32), para rodar o programa no Linux, onde o wrapper e o driver
// WireGuard do Windows não existem. Escrito só a partir das chamadas do programa em src/.
//
// O que faz:
// - Service.Add(conf, wait) lê o .conf que o programa escreveu e mantém um túnel registrado pelo
//   caminho do arquivo (registro do processo; nome do túnel = nome do arquivo sem extensão).
//   Um Add no mesmo caminho substitui o túnel anterior.
// - Enquanto está de pé, manda a cada 2 s (e logo após Add e SwapPeer) um datagrama UDP pequeno
//   pro Endpoint de cada peer, somando os bytes em TxBytes; cada resposta vinda desse endpoint
//   soma em RxBytes. LastHandshake vira a hora UTC da resposta na primeira resposta depois do
//   Add/SwapPeer e, com respostas seguindo, de novo quando o último tem 120 s ou mais (o
//   programa trata handshake refeito em menos de 100 s como instabilidade, MainWindow.TunnelAndTray).
//   Relay que para de responder fica com LastHandshake parado.
// - Service.Remove(conf, wait) derruba (para o timer e os sockets; some do registro na hora).
// - Service.GetAdapter(conf) devolve um handle (Dispose não derruba o túnel) ou null.
//
// O que não faz: não cria interface de rede, não cifra, não faz handshake Noise, não mexe em
// rotas do sistema (AddRoute só registra) e não escreve no log compartilhado.

using System.Net;
using System.Net.Sockets;
using Tunnel.Driver;

namespace Tunnel;

public static class Service
{
    private static readonly object registryLock = new();
    private static readonly Dictionary<string, RunningTunnel> tunnels = new(StringComparer.Ordinal);

    /// <summary>
    /// Sobe o túnel descrito em <paramref name="configFile"/>. Com <paramref name="wait"/> a
    /// primeira rodada de datagramas sai antes de retornar; sem, sai na thread do timer.
    /// Arquivo ausente ou inválido lança (FileNotFoundException / FormatException).
    /// </summary>
    public static void Add(string configFile, bool wait)
    {
        string key = Path.GetFullPath(configFile);
        var config = ConfigFile.Load(key);
        var tunnel = new RunningTunnel(Path.GetFileNameWithoutExtension(key), config);

        RunningTunnel? previous;
        lock (registryLock)
        {
            tunnels.TryGetValue(key, out previous);
            tunnels[key] = tunnel;
        }
        previous?.Stop(wait: true);
        tunnel.Start(wait);
    }

    /// <summary>
    /// Derruba o túnel do arquivo, se houver (sem túnel não faz nada). Com <paramref name="wait"/>
    /// espera o timer e os loops de recepção terminarem.
    /// </summary>
    public static void Remove(string configFile, bool wait)
    {
        string key = Path.GetFullPath(configFile);
        RunningTunnel? tunnel;
        lock (registryLock)
        {
            if (tunnels.TryGetValue(key, out tunnel))
                tunnels.Remove(key);
        }
        tunnel?.Stop(wait);
    }

    /// <summary>Handle pro túnel de pé nesse arquivo, ou null quando não há.</summary>
    public static Adapter? GetAdapter(string configFile)
    {
        string key = Path.GetFullPath(configFile);
        lock (registryLock)
        {
            return tunnels.TryGetValue(key, out var tunnel) ? new Adapter(tunnel) : null;
        }
    }
}

/// <summary>Um túnel de pé: estado dos peers, timer de envio e sockets UDP (um por peer).</summary>
internal sealed class RunningTunnel
{
    private const int ProbeIntervalMs = 2000;
    private static readonly TimeSpan HandshakeRenewAfter = TimeSpan.FromSeconds(120);

    private sealed class PeerState
    {
        public byte[] PublicKey = null!;
        public List<(IPAddress Address, byte Cidr)> AllowedIPs = new();
        public IPEndPoint? Endpoint;
        public ushort PersistentKeepalive;
        public ulong RxBytes;
        public ulong TxBytes;
        public DateTime LastHandshake = DateTime.MinValue;
        /// <summary>Próxima resposta conta como handshake novo (após Add/SwapPeer).</summary>
        public bool HandshakePending = true;
        public Socket? Socket;
    }

    private readonly object sync = new();
    private readonly CancellationTokenSource stopping = new();
    private readonly List<PeerState> peers = new();
    private readonly HashSet<(IPAddress Address, byte Cidr)> routes = new();
    private readonly List<Task> receiveLoops = new();
    private Timer? timer;
    private byte[] privateKey;
    private ulong probeCounter;
    private bool stopped;

    public string Name { get; }

    public RunningTunnel(string name, ConfigFile config)
    {
        Name = name;
        privateKey = config.PrivateKey;
        foreach (var p in config.Peers)
        {
            peers.Add(new PeerState
            {
                PublicKey = p.PublicKey,
                AllowedIPs = new List<(IPAddress, byte)>(p.AllowedIPs),
                Endpoint = p.Endpoint,
                PersistentKeepalive = p.PersistentKeepalive,
            });
        }
    }

    public void Start(bool wait)
    {
        // Com wait a primeira rodada sai aqui mesmo; sem, o timer dispara já (dueTime 0).
        if (wait) ProbePeers();
        lock (sync)
        {
            if (stopped) return; // Remove chegou antes
            timer = new Timer(_ => ProbePeers(), null, wait ? ProbeIntervalMs : 0, ProbeIntervalMs);
        }
    }

    public void Stop(bool wait)
    {
        Task[] loops;
        Timer? t;
        lock (sync)
        {
            if (stopped) return;
            stopped = true;
            t = timer;
            timer = null;
            foreach (var peer in peers)
            {
                peer.Socket?.Dispose();
                peer.Socket = null;
            }
            loops = receiveLoops.ToArray();
        }
        stopping.Cancel();

        if (wait)
        {
            // Sem using: se a espera estourar, o timer ainda pode sinalizar o evento depois.
            var done = new ManualResetEvent(false);
            if (t != null && t.Dispose(done)) done.WaitOne(5000);
            try { Task.WaitAll(loops, 5000); } catch (AggregateException) { }
        }
        else
        {
            t?.Dispose();
        }
    }

    public Adapter.Interface GetConfiguration()
    {
        lock (sync)
        {
            if (stopped) throw new InvalidOperationException($"Túnel '{Name}' não está mais de pé");
            return new Adapter.Interface
            {
                Peers = peers.Select(p => new Adapter.Peer
                {
                    PublicKey = (byte[])p.PublicKey.Clone(),
                    Endpoint = p.Endpoint,
                    AllowedIPs = p.AllowedIPs.ToArray(),
                    RxBytes = p.RxBytes,
                    TxBytes = p.TxBytes,
                    LastHandshake = p.LastHandshake,
                }).ToArray(),
            };
        }
    }

    /// <summary>
    /// Troca o peer: o que já tem essa chave pública, senão o primeiro. Endpoint e keepalive são
    /// substituídos, a chave privada da interface também quando vem uma. Contadores ficam; a
    /// próxima resposta conta como handshake novo. Manda um datagrama na hora.
    /// </summary>
    public bool SwapPeer(byte[] publicKey, IPEndPoint endpoint, ushort persistentKeepalive, byte[]? newPrivateKey)
    {
        if (publicKey == null || publicKey.Length != 32 || endpoint == null) return false;
        if (newPrivateKey != null && newPrivateKey.Length != 32) return false;

        lock (sync)
        {
            if (stopped || peers.Count == 0) return false;
            var peer = peers.FirstOrDefault(p => p.PublicKey.AsSpan().SequenceEqual(publicKey)) ?? peers[0];
            peer.PublicKey = (byte[])publicKey.Clone();
            if (!endpoint.Equals(peer.Endpoint))
            {
                peer.Socket?.Dispose();
                peer.Socket = null;
                peer.Endpoint = endpoint;
            }
            peer.PersistentKeepalive = persistentKeepalive;
            peer.HandshakePending = true;
            if (newPrivateKey != null) privateKey = (byte[])newPrivateKey.Clone();
        }
        ProbePeers();
        return true;
    }

    /// <summary>Soma faixas aos AllowedIPs do (primeiro) peer, sem repetir.</summary>
    public bool AddAllowedIPs(List<(IPAddress, byte)> allowedIPs)
    {
        if (allowedIPs == null || allowedIPs.Any(a => a.Item1 == null || a.Item2 > MaxPrefix(a.Item1)))
            return false;
        lock (sync)
        {
            if (stopped || peers.Count == 0) return false;
            var peer = peers[0];
            foreach (var (address, cidr) in allowedIPs)
            {
                if (!peer.AllowedIPs.Contains((address, cidr)))
                    peer.AllowedIPs.Add((address, cidr));
            }
            return true;
        }
    }

    /// <summary>Registra a rota no túnel (não toca a tabela do sistema).</summary>
    public bool AddRoute(IPAddress destination, byte cidr)
    {
        if (destination == null || cidr > MaxPrefix(destination)) return false;
        lock (sync)
        {
            if (stopped) return false;
            routes.Add((destination, cidr));
            return true;
        }
    }

    private static byte MaxPrefix(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)128 : (byte)32;

    /// <summary>Uma rodada: abre o socket que faltar e manda um datagrama pra cada peer com Endpoint.</summary>
    private void ProbePeers()
    {
        lock (sync)
        {
            if (stopped) return;
            foreach (var peer in peers)
            {
                if (peer.Endpoint == null) continue;
                if (peer.Socket == null)
                {
                    try
                    {
                        var socket = new Socket(peer.Endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                        try { socket.Connect(peer.Endpoint); }
                        catch { socket.Dispose(); throw; }
                        peer.Socket = socket;
                        receiveLoops.RemoveAll(t => t.IsCompleted);
                        receiveLoops.Add(Task.Run(() => ReceiveLoop(peer, socket)));
                    }
                    catch (SocketException)
                    {
                        continue; // rede indisponível agora; tenta de novo na próxima rodada
                    }
                }

                try
                {
                    int sent = peer.Socket.Send(BuildDatagram(peer));
                    peer.TxBytes += (ulong)sent;
                }
                catch (SocketException)
                {
                    // ICMP de porta fechada da rodada anterior, ou rede fora: conta como perdido.
                }
            }
        }
    }

    /// <summary>
    /// 16 bytes: tipo 4 (dado, nunca 1/2/3, que o roteador multipath trata como controle e
    /// deduplica), 3 zeros, 4 bytes do início da chave do peer, contador de 64 bits.
    /// </summary>
    private byte[] BuildDatagram(PeerState peer)
    {
        var datagram = new byte[16];
        datagram[0] = 4;
        Array.Copy(peer.PublicKey, 0, datagram, 4, 4);
        BitConverter.TryWriteBytes(datagram.AsSpan(8), ++probeCounter);
        return datagram;
    }

    private async Task ReceiveLoop(PeerState peer, Socket socket)
    {
        var buffer = new byte[2048];
        var token = stopping.Token;
        while (!token.IsCancellationRequested)
        {
            int received;
            try
            {
                received = await socket.ReceiveAsync(buffer, SocketFlags.None, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException ex)
            {
                lock (sync)
                {
                    if (stopped || peer.Socket != socket) return; // socket trocado/fechado
                }
                // Porta fechada no destino (ICMP) chega aqui; qualquer outro erro espera um pouco.
                if (ex.SocketErrorCode != SocketError.ConnectionRefused && ex.SocketErrorCode != SocketError.ConnectionReset)
                {
                    try { await Task.Delay(100, token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                }
                continue;
            }

            lock (sync)
            {
                if (stopped || peer.Socket != socket) return;
                peer.RxBytes += (ulong)received;
                var now = DateTime.UtcNow;
                if (peer.HandshakePending || now - peer.LastHandshake >= HandshakeRenewAfter)
                {
                    peer.LastHandshake = now;
                    peer.HandshakePending = false;
                }
            }
        }
    }
}
