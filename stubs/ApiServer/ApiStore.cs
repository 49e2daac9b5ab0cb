// STAND-IN: part of stubs/ApiServer, a stand-in of the program's backend. The in-memory store the
// routes work on: users and their settings, games and routes, relays and per-user credentials, hub
// entries, session logs, connection attempts, reported game IPs, SP-relay reports, multi-carrier
// heartbeats, device ids seen, and the billing answer (unpaid unless a test's own call says so).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ApiServer;

public sealed class ApiStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, UserRecord> _usersByUuid = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<GameRecord> _games;
    private readonly List<RelayRecord> _relays;
    private readonly List<CredentialRecord> _credentials;
    private readonly List<HubEntryRecord> _hub;
    private readonly Dictionary<string, bool> _relayAnswering = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, SessionLogRecord> _sessionLogs = new();
    private readonly Dictionary<string, ConnectionAttemptRecord> _attempts = new();
    private readonly List<DetectedIpReport> _detectedIpReports = new();
    private readonly Dictionary<(string UserUuid, string GameName), int> _plays = new();
    // device id -> uuid of the first account it was seen under
    private readonly Dictionary<string, string> _deviceOwners = new(StringComparer.OrdinalIgnoreCase);

    internal ApiStore(SeedData seed)
    {
        foreach (var u in seed.Users)
            _usersByUuid[u.Uuid] = new UserRecord(u);
        _games = seed.Games;
        _relays = seed.Relays;
        _credentials = seed.Credentials;
        _hub = seed.Hub;
        foreach (var r in _relays)
            _relayAnswering[r.PublicIp] = true;
    }

    // ---- Test-only calls (in-process; no route, variable or setting reaches them) ----

    /// <summary>Marks the subscription of the user with this e-mail as paid (true) or unpaid (false).</summary>
    public void SetSubscriptionActive(string email, bool active)
    {
        lock (_gate)
        {
            var user = FindUserByEmail(email) ?? throw new ArgumentException("Usuário desconhecido: " + email, nameof(email));
            user.SubscriptionActive = active;
        }
    }

    /// <summary>Makes the relay with this public IP answer (true) or ignore (false) its UDP heartbeat and tunnel datagrams.</summary>
    public void SetRelayAnswering(string publicIp, bool answering)
    {
        lock (_gate)
        {
            if (!_relayAnswering.ContainsKey(publicIp))
                throw new ArgumentException("Relay desconhecido: " + publicIp, nameof(publicIp));
            _relayAnswering[publicIp] = answering;
        }
    }

    // ---- Used by the host ----

    internal IReadOnlyList<RelayRecord> Relays => _relays;

    internal bool IsRelayAnswering(string publicIp)
    {
        lock (_gate) return _relayAnswering.TryGetValue(publicIp, out var on) && on;
    }

    internal IReadOnlyList<(string Email, string? Name)> ListAccounts()
    {
        lock (_gate) return _usersByUuid.Values.Select(u => (u.Seed.Email, u.Seed.Name)).ToList();
    }

    internal UserRecord? FindUserByUuid(string? uuid)
    {
        if (string.IsNullOrEmpty(uuid)) return null;
        lock (_gate) return _usersByUuid.TryGetValue(uuid, out var u) ? u : null;
    }

    internal UserRecord? FindUserByEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        lock (_gate)
            return _usersByUuid.Values.FirstOrDefault(u => string.Equals(u.Seed.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The user when e-mail and password match; null otherwise.</summary>
    internal UserRecord? CheckPassword(string email, string password)
    {
        var user = FindUserByEmail(email);
        if (user == null) return null;
        return user.PasswordMatches(password) ? user : null;
    }

    internal object UserView(UserRecord user)
    {
        lock (_gate)
        {
            var s = user.Seed;
            return new
            {
                uuid = s.Uuid,
                email = s.Email,
                name = s.Name,
                firstName = s.FirstName,
                avatarUrl = s.AvatarUrl,
                emailActived = s.EmailActived,
                isAdmin = s.IsAdmin,
                stability = s.Stability,
                autoMode = s.AutoMode,
                minimized = s.Minimized,
                useMultipath = s.UseMultipath,
                useWinDivert = s.UseWinDivert,
                useEngardeBond = s.UseEngardeBond,
                allowMultiLeg = s.AllowMultiLeg,
                activeGames = ActiveGamesOf(s),
                permissions = s.Permissions.ToList(),
                userGroups = s.UserGroups.Select(g => new { uuid = g.Uuid, name = g.Name }).ToList(),
                multiCarrierUnified = s.MultiCarrierUnified
            };
        }
    }

    internal bool IsAdmin(UserRecord user)
    {
        lock (_gate) return user.Seed.IsAdmin;
    }

    internal void SetAutoMode(UserRecord user, bool on)
    {
        lock (_gate) user.Seed.AutoMode = on;
    }

    internal void SetMinimized(UserRecord user, bool on)
    {
        lock (_gate) user.Seed.Minimized = on;
    }

    internal List<object> GetActiveGames(UserRecord user)
    {
        lock (_gate) return ActiveGamesOf(user.Seed);
    }

    /// <summary>Replaces the user's marked games; null when a uuid names no game (nothing changes then).</summary>
    internal List<object>? SetActiveGames(UserRecord user, IEnumerable<string> gameUuids)
    {
        lock (_gate)
        {
            var uuids = gameUuids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (uuids.Any(id => !_games.Any(g => string.Equals(g.Uuid, id, StringComparison.OrdinalIgnoreCase))))
                return null;
            user.Seed.ActiveGames = uuids;
            return ActiveGamesOf(user.Seed);
        }
    }

    private List<object> ActiveGamesOf(SeedUser s)
        => s.ActiveGames
            .Select(id => _games.FirstOrDefault(g => string.Equals(g.Uuid, id, StringComparison.OrdinalIgnoreCase)))
            .Where(g => g != null)
            .Select(g => (object)new { uuid = g!.Uuid, name = g.Name })
            .ToList();

    /// <summary>Records the SP relay the user switched to; false when no relay has that name.</summary>
    internal bool ReportSpRelay(UserRecord user, string spRelay)
    {
        lock (_gate)
        {
            if (!_relays.Any(r => string.Equals(r.Name, spRelay, StringComparison.OrdinalIgnoreCase)))
                return false;
            user.SpRelay = spRelay;
            user.SpRelayReportedAt = DateTime.UtcNow;
            return true;
        }
    }

    internal void RecordMultiCarrierHeartbeat(UserRecord user, string spRelay, string? maoCarrier)
    {
        lock (_gate)
        {
            user.LastMultiCarrierHeartbeat = (spRelay, maoCarrier, DateTime.UtcNow);
            user.MultiCarrierHeartbeatCount++;
        }
    }

    /// <summary>
    /// One-shot migration of the old multi-carrier pool to one unified relay IP. A second call finds
    /// nothing to migrate and answers AlreadyUnified=true.
    /// </summary>
    internal object UnifyMultiCarrier(UserRecord user)
    {
        lock (_gate)
        {
            var s = user.Seed;
            var poolRelays = s.MultiCarrierPool
                .Select(name => _relays.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
                .Where(r => r != null)
                .ToList();
            var unifiedIp = user.UnifiedIp ?? poolRelays.FirstOrDefault()?.PublicIp ?? _relays.FirstOrDefault()?.PublicIp;

            if (s.MultiCarrierUnified && s.MultiCarrierPool.Count == 0)
                return new { unifiedIp, migratedRelays = new List<string>(), alreadyUnified = true };

            var migrated = s.MultiCarrierPool.ToList();
            s.MultiCarrierPool.Clear();
            s.MultiCarrierUnified = true;
            user.UnifiedIp = unifiedIp;
            return new { unifiedIp, migratedRelays = migrated, alreadyUnified = false };
        }
    }

    /// <summary>
    /// Device check from the ids seen so far: an id already seen under another account refuses a
    /// trial account (one without an active subscription). New ids are recorded under this account.
    /// </summary>
    internal object CheckDevice(UserRecord user, IEnumerable<string?> deviceIds)
    {
        lock (_gate)
        {
            var ids = deviceIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (ids.Count == 0)
                return new { ok = true, reason = "no_identifiers", message = (string?)null };

            var otherOwner = ids
                .Select(id => _deviceOwners.TryGetValue(id, out var owner) ? owner : null)
                .FirstOrDefault(owner => owner != null && !string.Equals(owner, user.Seed.Uuid, StringComparison.OrdinalIgnoreCase));

            if (otherOwner != null && !user.SubscriptionActive)
            {
                return new
                {
                    ok = false,
                    reason = "duplicate",
                    message = (string?)"Este dispositivo já foi usado por outra conta. O período de teste não está disponível para esta conta."
                };
            }

            foreach (var id in ids)
                _deviceOwners.TryAdd(id, user.Seed.Uuid);
            return new { ok = true, reason = "ok", message = (string?)null };
        }
    }

    internal bool IsSubscriptionActive(UserRecord user)
    {
        lock (_gate) return user.SubscriptionActive;
    }

    internal string AllowedIPs(UserRecord user)
    {
        lock (_gate) return string.Join(",", user.Seed.AllowedIPs);
    }

    // ---- Games ----

    internal List<object> GameViews(string baseUrl, bool includeRoutes)
    {
        lock (_gate) return _games.Select(g => GameView(g, baseUrl, includeRoutes)).ToList();
    }

    internal object? GameView(string uuid, string baseUrl, bool includeRoutes)
    {
        lock (_gate)
        {
            var game = _games.FirstOrDefault(g => string.Equals(g.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
            return game == null ? null : GameView(game, baseUrl, includeRoutes);
        }
    }

    private static object GameView(GameRecord g, string baseUrl, bool includeRoutes) => new
    {
        id = g.Id,
        uuid = g.Uuid,
        gameCode = g.GameCode,
        codename = g.Codename,
        name = g.Name,
        gameLogoUrl = string.IsNullOrEmpty(g.GameLogoUrl) || g.GameLogoUrl.Contains("://") ? g.GameLogoUrl : baseUrl + g.GameLogoUrl,
        processName = g.ProcessName.ToList(),
        steamAppId = g.SteamAppId,
        udp = g.Udp,
        tcp = g.Tcp,
        kernelAnticheat = g.KernelAnticheat,
        gameRoute = includeRoutes
            ? g.GameRoute.Select(r => new { ipCidr = r.IpCidr, active = r.Active, autoDetected = r.AutoDetected, portStart = r.PortStart, portEnd = r.PortEnd, hostname = r.Hostname }).ToList()
            : null
    };

    /// <summary>
    /// Records the endpoints a client saw for a game and adds each unknown IP as an auto-detected
    /// route. Returns how many routes were added, or null for an unknown game.
    /// </summary>
    internal int? ReportDetectedIps(UserRecord user, string gameUuid, string? gameName, IReadOnlyList<(string Ip, int Port, string Protocol)> endpoints)
    {
        lock (_gate)
        {
            var game = _games.FirstOrDefault(g => string.Equals(g.Uuid, gameUuid, StringComparison.OrdinalIgnoreCase));
            if (game == null) return null;

            _detectedIpReports.Add(new DetectedIpReport(user.Seed.Uuid, game.Uuid, gameName ?? game.Name, endpoints.ToList(), DateTime.UtcNow));

            int added = 0;
            foreach (var e in endpoints)
            {
                if (!System.Net.IPAddress.TryParse(e.Ip, out var address)) continue;
                var known = game.GameRoute.Any(r => RouteContains(r.IpCidr, address));
                if (known) continue;
                game.GameRoute.Add(new GameRouteRecord
                {
                    IpCidr = e.Ip + "/32",
                    Active = true,
                    AutoDetected = true,
                    PortStart = e.Port,
                    PortEnd = e.Port
                });
                added++;
            }
            return added;
        }
    }

    private static bool RouteContains(string ipCidr, System.Net.IPAddress address)
    {
        var text = ipCidr.Trim();
        if (!text.Contains('/'))
            return System.Net.IPAddress.TryParse(text, out var single) && single.Equals(address);
        return System.Net.IPNetwork.TryParse(text, out var network) && network.Contains(address);
    }

    // ---- Relays and credentials ----

    internal List<object> RelayResumedViews()
    {
        lock (_gate)
        {
            return _relays.Where(r => r.Active).Select(r => (object)new
            {
                id = r.Id.ToString(),
                name = r.Name,
                ip = r.PublicIp,
                ipv6 = r.Ipv6,
                region = r.Region,
                portWinDivert = r.PortWinDivert,
                portEngardeBond = r.PortEngardeBond,
                exitPingMs = r.ExitPingMs,
                windivertBackhaulAkmMs = r.WindivertBackhaulAkmMs,
                windivertBackhaulOrcsp1Ms = r.WindivertBackhaulOrcsp1Ms
            }).ToList();
        }
    }

    /// <summary>A relay by its numeric id or its uuid (callers pass either).</summary>
    internal RelayRecord? FindRelay(string idOrUuid)
    {
        lock (_gate)
            return _relays.FirstOrDefault(r => r.Id.ToString() == idOrUuid || string.Equals(r.Uuid, idOrUuid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The relay's record; online is the probe's result when given, else whether the relay answers.</summary>
    internal object RelayView(RelayRecord r, bool? probedOnline = null)
    {
        lock (_gate)
        {
            return new
            {
                id = r.Id,
                uuid = r.Uuid,
                name = r.Name,
                isp = r.Isp,
                publicKey = r.PublicKey,
                dns = r.Dns,
                publicIp = r.PublicIp,
                privateIp = r.PrivateIp,
                cidr = r.Cidr,
                poolStart = r.PoolStart,
                poolEnd = r.PoolEnd,
                active = r.Active,
                online = probedOnline ?? (_relayAnswering.TryGetValue(r.PublicIp, out var on) && on),
                description = r.Description,
                port = r.Port,
                portAkm = r.PortAkm,
                portOrcsp = r.PortOrcsp,
                portProxy = r.PortProxy,
                region = r.Region,
                server = r.Server
            };
        }
    }

    internal object? CredentialView(RelayRecord relay, string userUuid)
    {
        lock (_gate)
        {
            var c = _credentials.FirstOrDefault(x =>
                string.Equals(x.RelayUuid, relay.Uuid, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.UserUuid, userUuid, StringComparison.OrdinalIgnoreCase));
            if (c == null) return null;
            c.LastUsed = DateTime.UtcNow;
            return new { uuid = c.Uuid, publicKey = c.PublicKey, privateKey = c.PrivateKey, userLocalIp = c.UserLocalIp, active = c.Active, lastUsed = c.LastUsed };
        }
    }

    // ---- Connection attempts and session logs ----

    internal string StartAttempt(UserRecord user, string? relayName, string? appVersion)
    {
        lock (_gate)
        {
            var a = new ConnectionAttemptRecord(Guid.NewGuid().ToString(), user.Seed.Uuid, relayName, appVersion, DateTime.UtcNow);
            _attempts[a.Uuid] = a;
            return a.Uuid;
        }
    }

    /// <summary>False when the attempt is unknown or belongs to another user.</summary>
    internal bool FinishAttempt(UserRecord user, string uuid, string? status, string? errorCode, string? errorMessage,
        long durationMs, string? relayName, string? sessionLogUuid)
    {
        lock (_gate)
        {
            if (!_attempts.TryGetValue(uuid, out var a) || a.UserUuid != user.Seed.Uuid) return false;
            a.Status = status;
            a.ErrorCode = errorCode;
            a.ErrorMessage = errorMessage;
            a.DurationMs = durationMs;
            a.FinalRelayName = relayName;
            a.SessionLogUuid = sessionLogUuid;
            a.FinishedAt = DateTime.UtcNow;
            return true;
        }
    }

    internal string CreateSessionLog(UserRecord user, JsonElement payload, bool submitted)
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            var log = new SessionLogRecord(Guid.NewGuid().ToString(), user.Seed.Uuid, now)
            {
                Payload = payload.Clone(),
                UpdatedAt = now,
                Submitted = submitted
            };
            _sessionLogs[log.Uuid] = log;
            return log.Uuid;
        }
    }

    internal bool UpdateSessionLog(UserRecord user, string uuid, JsonElement payload)
    {
        lock (_gate)
        {
            if (!_sessionLogs.TryGetValue(uuid, out var log) || log.UserUuid != user.Seed.Uuid) return false;
            log.Payload = payload.Clone();
            log.UpdatedAt = DateTime.UtcNow;
            return true;
        }
    }

    internal bool HeartbeatSessionLog(UserRecord user, string uuid, int? pingNacional, int? pingDornetix)
    {
        lock (_gate)
        {
            if (!_sessionLogs.TryGetValue(uuid, out var log) || log.UserUuid != user.Seed.Uuid) return false;
            log.Heartbeats.Add((DateTime.UtcNow, pingNacional, pingDornetix));
            return true;
        }
    }

    // ---- Hub ----

    internal List<object> HubViews()
    {
        lock (_gate)
        {
            return _hub.OrderBy(h => h.DisplayOrder).Select(h => (object)new
            {
                id = h.Id,
                gameUuid = h.GameUuid,
                gameName = h.GameName,
                serverName = h.ServerName,
                connectAddress = h.ConnectAddress,
                privateIpCidr = h.PrivateIpCidr,
                privateOnly = h.PrivateOnly,
                skipRedirectRelay = h.SkipRedirectRelay,
                requiredRegion = h.RequiredRegion,
                displayOrder = h.DisplayOrder,
                endpoints = h.Endpoints?.Select(e => new { publicAddress = e.PublicAddress, skipRedirectRelay = e.SkipRedirectRelay }).ToList()
            }).ToList();
        }
    }

    /// <summary>Counts one play of a game by the user; null when no game or hub entry has that name.</summary>
    internal int? IncrementPlay(UserRecord user, string gameName)
    {
        lock (_gate)
        {
            var known = _games.Any(g => string.Equals(g.Name, gameName, StringComparison.OrdinalIgnoreCase))
                        || _hub.Any(h => string.Equals(h.GameName, gameName, StringComparison.OrdinalIgnoreCase));
            if (!known) return null;
            var key = (user.Seed.Uuid, gameName.ToLowerInvariant());
            _plays[key] = _plays.TryGetValue(key, out var n) ? n + 1 : 1;
            return _plays[key];
        }
    }
}

internal sealed class UserRecord
{
    private const int HashIterations = 10_000;
    private readonly byte[] _salt = RandomNumberGenerator.GetBytes(16);
    private readonly byte[] _passwordHash;

    public UserRecord(SeedUser seed)
    {
        Seed = seed;
        _passwordHash = Hash(seed.Password);
        // Only the hash is kept.
        seed.Password = string.Empty;
    }

    public SeedUser Seed { get; }
    public bool SubscriptionActive { get; set; }
    public string? SpRelay { get; set; }
    public DateTime? SpRelayReportedAt { get; set; }
    public (string SpRelay, string? MaoCarrier, DateTime At)? LastMultiCarrierHeartbeat { get; set; }
    public int MultiCarrierHeartbeatCount { get; set; }
    public string? UnifiedIp { get; set; }

    public bool PasswordMatches(string password)
        => CryptographicOperations.FixedTimeEquals(Hash(password ?? string.Empty), _passwordHash);

    private byte[] Hash(string password)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), _salt, HashIterations, HashAlgorithmName.SHA256, 32);
}

internal sealed class SessionLogRecord(string uuid, string userUuid, DateTime createdAt)
{
    public string Uuid { get; } = uuid;
    public string UserUuid { get; } = userUuid;
    public DateTime CreatedAt { get; } = createdAt;
    public DateTime UpdatedAt { get; set; }
    public bool Submitted { get; set; }
    public JsonElement Payload { get; set; }
    public List<(DateTime At, int? PingNacional, int? PingDornetix)> Heartbeats { get; } = new();
}

internal sealed class ConnectionAttemptRecord(string uuid, string userUuid, string? relayName, string? appVersion, DateTime startedAt)
{
    public string Uuid { get; } = uuid;
    public string UserUuid { get; } = userUuid;
    public string? RelayName { get; } = relayName;
    public string? AppVersion { get; } = appVersion;
    public DateTime StartedAt { get; } = startedAt;
    public string? Status { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public long? DurationMs { get; set; }
    public string? FinalRelayName { get; set; }
    public string? SessionLogUuid { get; set; }
    public DateTime? FinishedAt { get; set; }
}

internal sealed record DetectedIpReport(string UserUuid, string GameUuid, string GameName,
    List<(string Ip, int Port, string Protocol)> Endpoints, DateTime At);
