// STAND-IN: parte do stand-in do wrapper de túnel embutível do WireGuard, para rodar no Linux
// (o wrapper real só existe no Windows, com o driver). Este arquivo lê o .conf que o programa
// escreve: [Interface] PrivateKey/Address/DNS/MTU/ListenPort e uma ou mais [Peer]
// PublicKey/PresharedKey/AllowedIPs/Endpoint/PersistentKeepalive. Chaves desconhecidas (DNS,
// PreUp...) são ignoradas; valores inválidos dão FormatException com arquivo e linha.

using System.Net;
using System.Net.Sockets;

namespace Tunnel;

internal sealed class ConfigFile
{
    public byte[] PrivateKey = null!;
    public List<PeerConfig> Peers = new();

    public static ConfigFile Load(string path)
    {
        var lines = File.ReadAllLines(path);
        var config = new ConfigFile();
        bool inInterface = false;
        bool sawInterface = false;
        PeerConfig? peer = null;

        for (int i = 0; i < lines.Length; i++)
        {
            string where = $"{path}:{i + 1}";
            string line = lines[i];
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                string section = line.Substring(1, line.Length - 2).Trim();
                if (section.Equals("Interface", StringComparison.OrdinalIgnoreCase))
                {
                    if (sawInterface) throw new FormatException($"{where}: [Interface] repetida");
                    inInterface = true;
                    sawInterface = true;
                    peer = null;
                }
                else if (section.Equals("Peer", StringComparison.OrdinalIgnoreCase))
                {
                    inInterface = false;
                    peer = new PeerConfig();
                    config.Peers.Add(peer);
                }
                else
                {
                    throw new FormatException($"{where}: seção desconhecida [{section}]");
                }
                continue;
            }

            int eq = line.IndexOf('=');
            if (eq <= 0) throw new FormatException($"{where}: esperado 'Chave = Valor'");
            string key = line.Substring(0, eq).Trim();
            string value = line.Substring(eq + 1).Trim();

            if (inInterface)
            {
                switch (key.ToLowerInvariant())
                {
                    case "privatekey":
                        config.PrivateKey = ParseKey(value, where);
                        break;
                    // Address, ListenPort e MTU só são validados: o stand-in não cria interface
                    // e usa uma porta UDP efêmera por peer.
                    case "address":
                        foreach (var item in SplitList(value))
                            ParseCidr(item, where);
                        break;
                    case "listenport":
                        if (!ushort.TryParse(value, out _))
                            throw new FormatException($"{where}: ListenPort inválida '{value}'");
                        break;
                    case "mtu":
                        if (!int.TryParse(value, out var mtu) || mtu < 576 || mtu > 65535)
                            throw new FormatException($"{where}: MTU inválido '{value}'");
                        break;
                    // DNS e demais chaves (PreUp, Table...) não afetam o stand-in.
                }
            }
            else if (peer != null)
            {
                switch (key.ToLowerInvariant())
                {
                    case "publickey":
                        peer.PublicKey = ParseKey(value, where);
                        break;
                    case "presharedkey":
                        ParseKey(value, where); // só validada: o stand-in não cifra nada
                        break;
                    case "allowedips":
                        foreach (var item in SplitList(value))
                            peer.AllowedIPs.Add(ParseCidr(item, where));
                        break;
                    case "endpoint":
                        peer.Endpoint = ParseEndpoint(value, where);
                        break;
                    case "persistentkeepalive":
                        if (value.Equals("off", StringComparison.OrdinalIgnoreCase))
                            peer.PersistentKeepalive = 0;
                        else if (ushort.TryParse(value, out var keepalive))
                            peer.PersistentKeepalive = keepalive;
                        else
                            throw new FormatException($"{where}: PersistentKeepalive inválido '{value}'");
                        break;
                }
            }
            else
            {
                throw new FormatException($"{where}: '{key}' fora de uma seção");
            }
        }

        if (!sawInterface || config.PrivateKey == null)
            throw new FormatException($"{path}: [Interface] sem PrivateKey");
        for (int p = 0; p < config.Peers.Count; p++)
        {
            if (config.Peers[p].PublicKey == null)
                throw new FormatException($"{path}: [Peer] #{p + 1} sem PublicKey");
        }
        return config;
    }

    private static IEnumerable<string> SplitList(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Chave WireGuard: base64 de exatamente 32 bytes.</summary>
    public static byte[] ParseKey(string value, string where)
    {
        byte[] key;
        try { key = Convert.FromBase64String(value); }
        catch (FormatException) { throw new FormatException($"{where}: chave não é base64 válida"); }
        if (key.Length != 32)
            throw new FormatException($"{where}: chave com {key.Length} bytes (esperado 32)");
        return key;
    }

    /// <summary>"a.b.c.d/nn", "x::y/nn" ou endereço sem prefixo (vira /32 ou /128).</summary>
    public static (IPAddress Address, byte Cidr) ParseCidr(string value, string where)
    {
        string addressPart = value;
        string? prefixPart = null;
        int slash = value.IndexOf('/');
        if (slash >= 0)
        {
            addressPart = value.Substring(0, slash);
            prefixPart = value.Substring(slash + 1);
        }
        if (!IPAddress.TryParse(addressPart, out var address))
            throw new FormatException($"{where}: endereço inválido '{value}'");
        byte max = address.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)128 : (byte)32;
        byte cidr = max;
        if (prefixPart != null && (!byte.TryParse(prefixPart, out cidr) || cidr > max))
            throw new FormatException($"{where}: prefixo inválido '{value}'");
        return (address, cidr);
    }

    /// <summary>"ip:porta", "[ipv6]:porta" ou "host:porta" (resolvido agora, IPv4 primeiro).</summary>
    public static IPEndPoint ParseEndpoint(string value, string where)
    {
        int colon = value.LastIndexOf(':');
        if (colon <= 0 || !ushort.TryParse(value.Substring(colon + 1), out var port) || port == 0)
            throw new FormatException($"{where}: Endpoint sem porta válida '{value}'");
        string host = value.Substring(0, colon);
        if (host.StartsWith('[') && host.EndsWith(']'))
            host = host.Substring(1, host.Length - 2);
        else if (host.Contains(':'))
            throw new FormatException($"{where}: Endpoint IPv6 precisa de colchetes '{value}'");

        if (IPAddress.TryParse(host, out var address))
            return new IPEndPoint(address, port);

        IPAddress[] resolved;
        try { resolved = Dns.GetHostAddresses(host); }
        catch (SocketException ex) { throw new FormatException($"{where}: não resolveu '{host}': {ex.Message}"); }
        var chosen = resolved.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? resolved.FirstOrDefault();
        if (chosen == null) throw new FormatException($"{where}: '{host}' sem endereço");
        return new IPEndPoint(chosen, port);
    }
}

internal sealed class PeerConfig
{
    public byte[] PublicKey = null!;
    public List<(IPAddress Address, byte Cidr)> AllowedIPs = new();
    public IPEndPoint? Endpoint;
    public ushort PersistentKeepalive;
}
