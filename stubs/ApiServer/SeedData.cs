// STAND-IN: part of stubs/ApiServer, a stand-in of the program's backend (the HTTP API that
// src/Services/ApiService.cs and GameService.cs call). These are the shapes of seed.json, the data
// file the in-memory store starts from; names are camelCase like the client's JSON.
using System.Text.Json;

namespace ApiServer;

internal sealed class SeedData
{
    public JwtSeed Jwt { get; set; } = new();
    public GoogleSignInSeed GoogleSignIn { get; set; } = new();
    public List<SeedUser> Users { get; set; } = new();
    public List<GameRecord> Games { get; set; } = new();
    public List<RelayRecord> Relays { get; set; } = new();
    public List<CredentialRecord> Credentials { get; set; } = new();
    public List<HubEntryRecord> Hub { get; set; } = new();
    public MinecraftSeed Minecraft { get; set; } = new();

    public static SeedData Load(string path)
    {
        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<SeedData>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("seed.json vazio: " + path);
    }
}

internal sealed class JwtSeed
{
    public string Issuer { get; set; } = "api-stand-in";
    public string SigningKey { get; set; } = string.Empty;
    public int AccessTokenMinutes { get; set; } = 60;
    public int RefreshTokenDays { get; set; } = 30;
}

internal sealed class GoogleSignInSeed
{
    public string Issuer { get; set; } = "google-sign-in-stand-in";
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
}

internal sealed class SeedUser
{
    public string Uuid { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string? FirstName { get; set; }
    public string? AvatarUrl { get; set; }
    public bool EmailActived { get; set; }
    public bool IsAdmin { get; set; }
    public bool Stability { get; set; }
    public bool AutoMode { get; set; }
    public bool Minimized { get; set; }
    public bool UseMultipath { get; set; }
    public bool UseWinDivert { get; set; }
    public bool UseEngardeBond { get; set; }
    public bool AllowMultiLeg { get; set; }
    public List<string> Permissions { get; set; } = new();
    public List<UserGroupRecord> UserGroups { get; set; } = new();
    /// <summary>Uuids of the games the user has marked.</summary>
    public List<string> ActiveGames { get; set; } = new();
    public bool MultiCarrierUnified { get; set; }
    /// <summary>Relay names of the old multi-carrier pool that the one-shot unify migrates.</summary>
    public List<string> MultiCarrierPool { get; set; } = new();
    public List<string> AllowedIPs { get; set; } = new();
}

internal sealed class UserGroupRecord
{
    public string? Uuid { get; set; }
    public string? Name { get; set; }
}

internal sealed class GameRecord
{
    public long Id { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string GameCode { get; set; } = string.Empty;
    public string? Codename { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Path on this server (e.g. /logos/x.png); made absolute per request.</summary>
    public string GameLogoUrl { get; set; } = string.Empty;
    public List<string> ProcessName { get; set; } = new();
    public long? SteamAppId { get; set; }
    public bool Udp { get; set; }
    public bool Tcp { get; set; }
    public bool KernelAnticheat { get; set; }
    public List<GameRouteRecord> GameRoute { get; set; } = new();
}

internal sealed class GameRouteRecord
{
    public string IpCidr { get; set; } = string.Empty;
    public bool Active { get; set; }
    public bool AutoDetected { get; set; }
    public int? PortStart { get; set; }
    public int? PortEnd { get; set; }
    public string? Hostname { get; set; }
}

internal sealed class RelayRecord
{
    public long Id { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Isp { get; set; }
    public string? PublicKey { get; set; }
    public string? Dns { get; set; }
    public string PublicIp { get; set; } = string.Empty;
    public string? Ipv6 { get; set; }
    public string? PrivateIp { get; set; }
    public string? Cidr { get; set; }
    public string? PoolStart { get; set; }
    public string? PoolEnd { get; set; }
    public bool Active { get; set; }
    public string? Description { get; set; }
    public int? Port { get; set; }
    public int? PortAkm { get; set; }
    public int? PortOrcsp { get; set; }
    public int? PortProxy { get; set; }
    public int? PortWinDivert { get; set; }
    public int? PortEngardeBond { get; set; }
    public string? Region { get; set; }
    public string? Server { get; set; }
    public int? ExitPingMs { get; set; }
    public int? WindivertBackhaulAkmMs { get; set; }
    public int? WindivertBackhaulOrcsp1Ms { get; set; }
}

internal sealed class CredentialRecord
{
    public string Uuid { get; set; } = string.Empty;
    public string RelayUuid { get; set; } = string.Empty;
    public string UserUuid { get; set; } = string.Empty;
    public string? PublicKey { get; set; }
    public string? PrivateKey { get; set; }
    public string? UserLocalIp { get; set; }
    public bool Active { get; set; }
    public DateTime? LastUsed { get; set; }
}

internal sealed class HubEntryRecord
{
    public long Id { get; set; }
    public string GameUuid { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string ConnectAddress { get; set; } = string.Empty;
    public string? PrivateIpCidr { get; set; }
    public bool PrivateOnly { get; set; }
    public string? SkipRedirectRelay { get; set; }
    public string? RequiredRegion { get; set; }
    public int DisplayOrder { get; set; }
    public List<HubEndpointRecord>? Endpoints { get; set; }
}

internal sealed class HubEndpointRecord
{
    public string PublicAddress { get; set; } = string.Empty;
    public string? SkipRedirectRelay { get; set; }
}

internal sealed class MinecraftSeed
{
    public int Port { get; set; } = 25565;
    public string VersionName { get; set; } = "1.21";
    public int Protocol { get; set; } = 767;
    public int PlayersMax { get; set; }
    public int PlayersOnline { get; set; }
    /// <summary>A plain string or a {"text": ...} object, sent as it is.</summary>
    public JsonElement Description { get; set; }
}
