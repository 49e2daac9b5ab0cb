/*
 * Holds a shorter relay description read from JSON, whose id is a string rather than Relay's
 * number, with optional ports and latency figures.
 */
using System.Text.Json.Serialization;

namespace PriveVex.Models;

public class RelayResumed
{
    [JsonPropertyName("id")]
    public string? id { get; set; }
    
    [JsonPropertyName("name")]
    public string? name { get; set; }
    
    [JsonPropertyName("ip")]
    public string? ip { get; set; }
    
    [JsonPropertyName("ipv6")]
    public string? ipv6 { get; set; }
    
    [JsonPropertyName("region")]
    public string? region { get; set; }
    
    [JsonPropertyName("portWinDivert")]
    public int? portWinDivert { get; set; }
    
    [JsonPropertyName("portEngardeBond")]
    public int? portEngardeBond { get; set; }
    
    /// <summary>
    /// Nullable, so an absent value stays null instead of reading as zero milliseconds.
    /// </summary>
    [JsonPropertyName("exitPingMs")]
    public int? exitPingMs { get; set; }

    [JsonPropertyName("windivertBackhaulAkmMs")]
    public int? windivertBackhaulAkmMs { get; set; }

    [JsonPropertyName("windivertBackhaulOrcsp1Ms")]
    public int? windivertBackhaulOrcsp1Ms { get; set; }

    /// <summary>
    /// Skipped by the serializer and set to int.MaxValue, so an entry with no measurement ranks
    /// last by latency.
    /// </summary>
    [JsonIgnore]
    public int PingMs { get; set; } = int.MaxValue;
}
