/*
 * Holds one carrier server's keys, addresses and ports along with latency, loss and score measured
 * locally, and builds host:port strings from them. Every endpoint string takes ChosenIp when it is
 * set, otherwise PublicIpv4, and passes it through FormatEndpoint. The multipath variants return
 * null instead of a string when their port or address is missing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriveVex.Models;

public class CarrierEndpoint
{
    public string Name { get; set; } = "";            // "sp-bra-1"
    public string Isp { get; set; } = "";             // nome do provedor
    public string PublicKey { get; set; } = "";       // base64
    public string ClientPrivKey { get; set; } = "";   // base64
    public string PublicIpv4 { get; set; } = "";      // "203.0.113.10"
    public string? PublicIpv6 { get; set; }
    public string PrivateIp { get; set; } = "";       // "203.0.113.20"
    public int Port { get; set; }
    public int? PortProxy { get; set; }               // porta do Multipath
    public int? ZenraliaMultipathPortAkm { get; set; }   // porta akm
    public int? ZenraliaMultipathPortOrcsp { get; set; } // porta orcsp

    // Métricas calculadas localmente
    public double AvgRttMs { get; set; } = -1;        // -1 = sem dados
    public double LossPct { get; set; } = 100;        // % perda
    public DateTime LastSeenUtc { get; set; } = DateTime.MinValue;
    public bool IsLocal { get; set; } = false;

    /// <summary>
    /// Starts at double.MaxValue, the largest possible score, alongside the -1 RTT and 100% loss
    /// defaults above, so an endpoint with no measurements carries extreme values on all three
    /// metrics.
    /// </summary>
    public double Score { get; set; } = double.MaxValue;

    public string? Server { get; set; } // nome do servidor de relay
    /// <summary>
    /// ChosenIp is tested with ??, so an empty but non-null ChosenIp is kept and yields just
    /// ":port" rather than falling back to PublicIpv4.
    /// </summary>
    public string EndpointForWg => FormatEndpoint(ChosenIp ?? PublicIpv4, Port);
    public string? EndpointForMultipath => PortProxy is { } p
        ? (ChosenIp ?? PublicIpv4) is { Length: > 0 } ip ? FormatEndpoint(ip, p) : null
        : null;

    /// <summary>
    /// Endpoint do Multipath para o relay indicado — porta akm ou orcsp
    /// conforme o nome do relay.
    /// </summary>
    public string? ZenraliaMultipathEndpointFor(string spRelayName)
    {
        if (string.IsNullOrEmpty(spRelayName)) return null;
        var lower = spRelayName.ToLowerInvariant();
        int? port = null;
        // A relay name containing neither token, or whose matching port is unset, gives null. A
        // name containing both tokens gets the akm port, because that test runs first.
        if (lower.Contains("akm")) port = ZenraliaMultipathPortAkm;
        else if (lower.Contains("orcsp")) port = ZenraliaMultipathPortOrcsp;
        if (port is not { } p) return null;
        return (ChosenIp ?? PublicIpv4) is { Length: > 0 } ip ? FormatEndpoint(ip, p) : null;
    }

    public bool HasZenraliaMultipath(string spRelayName) => ZenraliaMultipathEndpointFor(spRelayName) != null;

    public string? ChosenIp { get; set; } // preenchida depois do ping
    /// <summary>
    /// Example: an empty ip with port 51820 gives ":51820". Any ip containing a colon is taken as
    /// IPv6 and wrapped in brackets before ":port". Anything else is joined as ip:port.
    /// </summary>
    private static string FormatEndpoint(string ip, int port)
        => string.IsNullOrEmpty(ip) ? $":{port}" : ip.Contains(':') ? $"[{ip}]:{port}" : $"{ip}:{port}";

    public override string ToString()
        => $"{Name} ({Isp}) {FormatEndpoint(ChosenIp ?? PublicIpv4, Port)} avg={AvgRttMs:F0}ms loss={LossPct:F0}% score={Score:F1}";
}
