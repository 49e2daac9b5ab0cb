using System.Text.Json.Serialization;

namespace PriveVex.Models;

/// <summary>
/// A game of the catalogue as the backend sends it (/game/all, /game/{uuid}?route=true). Data/SisGameCache is its
/// local row; IsOptimized and LocalIconPath come from that cache.
/// </summary>
public class SisGame
{
    public long Id { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string GameCode { get; set; } = string.Empty;
    public string? Codename { get; set; }
    public string Name { get; set; } = string.Empty;
    public string GameLogoUrl { get; set; } = string.Empty;
    public List<string> ProcessName { get; set; } = new();
    public long? SteamAppId { get; set; }
    public bool Udp { get; set; } = true;
    public bool Tcp { get; set; }
    public bool KernelAnticheat { get; set; }
    public List<SisGameRoute>? GameRoute { get; set; }

    [JsonIgnore]
    public string? LocalIconPath { get; set; }

    [JsonIgnore]
    public bool IsOptimized { get; set; }

    [JsonIgnore]
    public bool IsCached { get; set; }
}

/// <summary>
/// One server range of a game: IpCidr with an optional port range; AutoDetected routes were reported by clients.
/// </summary>
public class SisGameRoute
{
    public string IpCidr { get; set; } = string.Empty;
    public bool Active { get; set; }
    public bool AutoDetected { get; set; }
    public int? PortStart { get; set; }
    public int? PortEnd { get; set; }
    public string? Hostname { get; set; }
}
