/*
 * Carries a user's key pair, local IP, active flag and last-use time as read from JSON, each null
 * when its key is missing.
 */
using System;
using System.Text.Json.Serialization;

namespace PriveVex.Models;

public class UserCredential
{
    [JsonPropertyName("uuid")]
    public string? uuid { get; set; }

    [JsonPropertyName("publicKey")]
    public string? publicKey { get; set; }

    [JsonPropertyName("privateKey")]
    public string? privateKey { get; set; }

    [JsonPropertyName("userLocalIp")]
    public string? userLocalIp { get; set; }

    [JsonPropertyName("active")]
    public bool? active { get; set; }

    [JsonPropertyName("lastUsed")]
    public DateTime? lastUsed { get; set; }
}
