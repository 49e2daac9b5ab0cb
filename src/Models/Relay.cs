/*
 * Maps a relay server record read by System.Text.Json, with every wire field nullable so a missing
 * key leaves null, plus two fields the serializer skips that hold the chosen endpoint address and
 * the measured latency.
 */
using System.Text.Json.Serialization;

namespace PriveVex.Models;

public class Relay
{
    [JsonPropertyName("id")]
    public long? id { get; set; }

    [JsonPropertyName("uuid")]
    public string? uuid { get; set; }

    [JsonPropertyName("name")]
    public string? name { get; set; }

    [JsonPropertyName("isp")]
    public string? isp { get; set; }

    [JsonPropertyName("publicKey")]
    public string? publicKey { get; set; }

    [JsonPropertyName("dns")]
    public string? dns { get; set; }

    [JsonPropertyName("publicIp")]
    public string? publicIp { get; set; }

    [JsonPropertyName("privateIp")]
    public string? privateIp { get; set; }

    [JsonPropertyName("cidr")]
    public string? cidr { get; set; }

    [JsonPropertyName("poolStart")]
    public string? poolStart { get; set; }

    [JsonPropertyName("poolEnd")]
    public string? poolEnd { get; set; }

    [JsonPropertyName("active")]
    public bool? active { get; set; }

    [JsonPropertyName("online")]
    public bool? online { get; set; }

    [JsonPropertyName("description")]
    public string? description { get; set; }

    [JsonPropertyName("port")]
    public int? port { get; set; }

    [JsonPropertyName("portAkm")]
    public int? portAkm { get; set; }

    [JsonPropertyName("portOrcsp")]
    public int? portOrcsp { get; set; }

    [JsonPropertyName("portProxy")]
    public int? portProxy { get; set; }

    [JsonPropertyName("region")]
    public string? region { get; set; }

    [JsonPropertyName("server")]
    public string? server { get; set; }

    /// <summary>
    /// Null when the key is absent, so callers must check it before iterating.
    /// </summary>
    [JsonPropertyName("desiredIPs")]
    public List<string>? desiredIPs { get; set; }

    /// <summary>
    /// The serializer never reads or writes this field, so only code assigns it.
    /// </summary>
    [JsonIgnore]
    public string? ChosenEndpointIp { get; set; }

    /// <summary>
    /// Starts at int.MaxValue so a relay with no measurement sorts after every measured one when
    /// relays are ordered by ascending ping.
    /// </summary>
    [JsonIgnore]
    public int PingMs { get; set; } = int.MaxValue;
}
