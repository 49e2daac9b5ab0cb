/*
 * Defines the shapes System.Text.Json binds from a game hub listing. Each entry names a game, its
 * server and a connect address, and carries optional private CIDR, skip-relay and region values, a
 * display order and an optional list of public endpoints, each endpoint with its own optional
 * skip-relay value.
 */
namespace PriveVex.Models;

public class GameHubEntry
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public long Id { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("gameUuid")]
    public string GameUuid { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("gameName")]
    public string GameName { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("serverName")]
    public string ServerName { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("connectAddress")]
    public string ConnectAddress { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("privateIpCidr")]
    public string? PrivateIpCidr { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("privateOnly")]
    public bool PrivateOnly { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("skipRedirectRelay")]
    public string? SkipRedirectRelay { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("requiredRegion")]
    public string? RequiredRegion { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("displayOrder")]
    public int DisplayOrder { get; set; }

    /// <summary>
    /// Nullable, so a listing without an endpoints array leaves this null rather than an empty
    /// list. String properties that are absent keep their empty-string defaults.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("endpoints")]
    public List<GameHubEndpoint>? Endpoints { get; set; }
}

public class GameHubEndpoint
{
    [System.Text.Json.Serialization.JsonPropertyName("publicAddress")]
    public string PublicAddress { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("skipRedirectRelay")]
    public string? SkipRedirectRelay { get; set; }
}
