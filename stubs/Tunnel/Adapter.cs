// STAND-IN do wrapper de túnel embutível do WireGuard, para rodar no Linux: o handle de adapter
// que Service.GetAdapter devolve. Ele lê e altera o túnel que o stand-in mantém em Service.cs
// (contadores vindos de datagramas UDP reais, peers e AllowedIPs do .conf). Não há driver por
// trás: não configura interface nem rotas do sistema. Dispose só solta o handle, o túnel segue.

using System.Net;

namespace Tunnel.Driver;

public sealed class Adapter : IDisposable
{
    private RunningTunnel? tunnel;

    internal Adapter(RunningTunnel tunnel)
    {
        this.tunnel = tunnel;
    }

    private RunningTunnel Running => tunnel ?? throw new ObjectDisposedException(nameof(Adapter));

    /// <summary>
    /// Retrato atual da interface e dos peers. Lança InvalidOperationException se o túnel
    /// deste handle já foi removido (ou substituído por outro Add).
    /// </summary>
    public Interface GetConfiguration() => Running.GetConfiguration();

    /// <summary>
    /// Troca chave pública e endpoint do peer (o de mesma chave, senão o primeiro) e, se vier,
    /// a chave privada da interface. false quando o túnel caiu ou os dados são inválidos.
    /// </summary>
    public bool SwapPeer(byte[] publicKey, IPEndPoint endpoint, ushort persistentKeepalive, byte[]? privateKey) =>
        Running.SwapPeer(publicKey, endpoint, persistentKeepalive, privateKey);

    /// <summary>Soma faixas (endereço, prefixo) aos AllowedIPs do peer.</summary>
    public bool AddAllowedIPs(List<(IPAddress, byte)> allowedIPs) => Running.AddAllowedIPs(allowedIPs);

    /// <summary>Registra uma rota pelo túnel (o stand-in não altera a tabela do sistema).</summary>
    public bool AddRoute(IPAddress destination, byte cidr) => Running.AddRoute(destination, cidr);

    public void Dispose()
    {
        tunnel = null;
    }

    public sealed class Interface
    {
        public Peer[] Peers { get; init; } = Array.Empty<Peer>();
    }

    public sealed class Peer
    {
        public byte[] PublicKey { get; init; } = Array.Empty<byte>();
        public IPEndPoint? Endpoint { get; init; }
        public (IPAddress Address, byte Cidr)[] AllowedIPs { get; init; } = Array.Empty<(IPAddress, byte)>();
        public ulong RxBytes { get; init; }
        public ulong TxBytes { get; init; }
        /// <summary>UTC; DateTime.MinValue enquanto não houve resposta.</summary>
        public DateTime LastHandshake { get; init; }
    }
}
