// STAND-IN: stubs/ApiServer is a stand-in of the program's backend (the HTTP API that
// src/Services/ApiService.cs and GameService.cs call under /api/v1), of its update feed, of its relays'
// UDP heartbeat, of a Minecraft server for the hub, and of Google's sign-in endpoints (under /google).
// Written from the client's calls; everything is answered from the in-memory ApiStore seeded by
// seed.json. Bound to 127.0.0.1 only.
using System.Net;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ApiServer;

public sealed class ApiServerHost : IDisposable, IAsyncDisposable
{
    private const string ApiPrefix = "/api/v1";

    private readonly WebApplication _app;
    private readonly RelayUdpResponder _udp;
    private readonly MinecraftStatusListener _minecraft;
    private bool _stopped;

    private ApiServerHost(WebApplication app, ApiStore store, RelayUdpResponder udp, MinecraftStatusListener minecraft)
    {
        _app = app;
        Store = store;
        _udp = udp;
        _minecraft = minecraft;
    }

    /// <summary>The in-memory data; tests reach SetSubscriptionActive / SetRelayAnswering through it.</summary>
    public ApiStore Store { get; }

    /// <summary>The address actually bound (differs from the one asked when it had port 0).</summary>
    public string Url { get; private set; } = string.Empty;

    /// <summary>
    /// Starts the stand-in on <paramref name="url"/> (e.g. http://127.0.0.1:5080), with seed.json and
    /// logos/ from this assembly's folder, plus the relays' UDP sockets and the Minecraft listener.
    /// </summary>
    public static ApiServerHost Start(string url)
    {
        var folder = Path.GetDirectoryName(typeof(ApiServerHost).Assembly.Location) ?? AppContext.BaseDirectory;
        var seed = SeedData.Load(Path.Combine(folder, "seed.json"));
        var store = new ApiStore(seed);
        var tokens = new TokenService(seed.Jwt, seed.GoogleSignIn);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = folder });
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        MapRoutes(app, store, tokens, seed.GoogleSignIn, Path.Combine(folder, "logos"));

        var udp = new RelayUdpResponder(store);
        var minecraft = new MinecraftStatusListener(seed.Minecraft);
        udp.Start();
        try
        {
            minecraft.Start();
            app.StartAsync().GetAwaiter().GetResult();
        }
        catch
        {
            udp.Dispose();
            minecraft.Dispose();
            throw;
        }

        var host = new ApiServerHost(app, store, udp, minecraft);
        var addresses = app.Services.GetService(typeof(IServer)) is IServer server
            ? server.Features.Get<IServerAddressesFeature>()?.Addresses
            : null;
        host.Url = addresses?.FirstOrDefault() ?? url;
        return host;
    }

    internal Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async Task StopAsync()
    {
        if (_stopped) return;
        _stopped = true;
        _udp.Dispose();
        _minecraft.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // Off the caller's synchronization context, so a UI thread can dispose it without a deadlock.
    public void Dispose() => Task.Run(StopAsync).GetAwaiter().GetResult();

    public async ValueTask DisposeAsync() => await StopAsync();

    private static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    private static IResult Unauthorized() => Error(401, "Token inválido ou expirado. Faça login novamente.");

    private static IResult Forbidden() => Error(403, "Acesso negado.");

    private static void MapRoutes(WebApplication app, ApiStore store, TokenService tokens, GoogleSignInSeed google, string logosFolder)
    {
        // The user of a valid access token in the Authorization header, or null.
        UserRecord? Caller(HttpContext ctx)
        {
            var header = ctx.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            return store.FindUserByUuid(tokens.ValidateAccessToken(header["Bearer ".Length..].Trim()));
        }

        // The caller may act on user {uuid} when it is that user or an admin.
        bool MayActOn(UserRecord caller, string uuid)
            => string.Equals(caller.Seed.Uuid, uuid, StringComparison.OrdinalIgnoreCase) || store.IsAdmin(caller);

        string ServerBase(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

        object LoginAnswer(UserRecord user) => new
        {
            token = tokens.IssueAccessToken(user.Seed.Uuid, user.Seed.Email),
            refreshToken = tokens.IssueRefreshToken(user.Seed.Uuid),
            user = store.UserView(user)
        };

        // ---------------- Update feed (Velopack) and connectivity probe ----------------

        app.MapGet("/", () => Results.Text("stand-in backend", "text/plain"));

        // Velopack's SimpleWebSource asks for {base}/releases.{channel}.json; no release is newer.
        app.MapGet("/releases.{channel}.json", (string channel) =>
            Results.Json(new Dictionary<string, object> { ["Assets"] = Array.Empty<object>() }));

        app.MapGet("/logos/{file}", (string file) =>
        {
            if (file != Path.GetFileName(file) || !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                return Results.NotFound();
            var path = Path.Combine(logosFolder, file);
            return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
        });

        // ---------------- Google sign-in stand-in ----------------

        var codes = new System.Collections.Concurrent.ConcurrentDictionary<string, (string Email, string ClientId, string RedirectUri, DateTime Expires)>();

        bool IsLoopbackRedirect(string? redirectUri)
            => Uri.TryCreate(redirectUri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;

        // This stub ignores scope, which Google requires, and signs in whichever listed account is
        // clicked, with no password.
        app.MapGet("/google/auth", (HttpContext ctx) =>
        {
            var q = ctx.Request.Query;
            string clientId = q["client_id"].ToString(), redirectUri = q["redirect_uri"].ToString(), state = q["state"].ToString();
            if (clientId != google.ClientId)
                return Results.Content("<p>client_id desconhecido.</p>", "text/html; charset=utf-8", statusCode: 400);
            // Only http loopback redirect URIs pass here, while Google accepts any redirect URI
            // registered for the client, https included.
            if (q["response_type"].ToString() != "code" || !IsLoopbackRedirect(redirectUri))
                return Results.Content("<p>redirect_uri deve ser http em loopback e response_type=code.</p>", "text/html; charset=utf-8", statusCode: 400);

            var html = HtmlEncoder.Default;
            var forms = string.Join("\n", store.ListAccounts().Select(a =>
                $"<form method='post' action='/google/auth'>" +
                $"<input type='hidden' name='client_id' value='{html.Encode(clientId)}'>" +
                $"<input type='hidden' name='redirect_uri' value='{html.Encode(redirectUri)}'>" +
                $"<input type='hidden' name='state' value='{html.Encode(state)}'>" +
                $"<input type='hidden' name='email' value='{html.Encode(a.Email)}'>" +
                $"<button type='submit'>{html.Encode(a.Name ?? a.Email)} &lt;{html.Encode(a.Email)}&gt;</button></form>"));
            return Results.Content(
                "<!DOCTYPE html><html><head><meta charset='utf-8'><title>Escolha uma conta</title></head><body>" +
                "<h1>Escolha uma conta</h1>" + forms + "</body></html>", "text/html; charset=utf-8");
        });

        app.MapPost("/google/auth", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            string clientId = form["client_id"].ToString(), redirectUri = form["redirect_uri"].ToString(),
                state = form["state"].ToString(), email = form["email"].ToString();
            if (clientId != google.ClientId || !IsLoopbackRedirect(redirectUri) || store.FindUserByEmail(email) == null)
                return Results.Content("<p>Pedido inválido.</p>", "text/html; charset=utf-8", statusCode: 400);

            var code = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24))
                .Replace('+', '-').Replace('/', '_').TrimEnd('=');
            codes[code] = (email, clientId, redirectUri, DateTime.UtcNow.AddMinutes(5));
            var target = redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
                         + (string.IsNullOrEmpty(state) ? "" : "&state=" + Uri.EscapeDataString(state));
            return Results.Redirect(target);
        });

        app.MapPost("/google/token", async (HttpContext ctx) =>
        {
            if (!ctx.Request.HasFormContentType)
                return Results.Json(new { error = "invalid_request" }, statusCode: 400);
            var form = await ctx.Request.ReadFormAsync();
            if (form["grant_type"].ToString() != "authorization_code")
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            if (form["client_id"].ToString() != google.ClientId || form["client_secret"].ToString() != google.ClientSecret)
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            // Codes are single-use: removed whether or not the rest matches.
            if (!codes.TryRemove(form["code"].ToString(), out var grant) || grant.Expires < DateTime.UtcNow
                || grant.RedirectUri != form["redirect_uri"].ToString() || grant.ClientId != google.ClientId)
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

            var user = store.FindUserByEmail(grant.Email);
            if (user == null)
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var idToken = tokens.IssueGoogleIdToken("google-" + user.Seed.Uuid, user.Seed.Email, user.Seed.Name);
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)),
                ["id_token"] = idToken,
                ["expires_in"] = 3600,
                ["token_type"] = "Bearer",
                ["scope"] = "openid email profile"
            });
        });

        // ---------------- Backend API ----------------

        var api = app.MapGroup(ApiPrefix);

        api.MapPost("/auth/login", (LoginRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.Password))
                return Error(400, "Informe e-mail e senha.");
            var user = store.CheckPassword(body.Email, body.Password);
            return user == null ? Error(401, "E-mail ou senha incorretos.") : Results.Json(LoginAnswer(user));
        });

        api.MapPost("/auth/google", (GoogleLoginRequest body) =>
        {
            var email = tokens.ValidateGoogleIdToken(body.IdToken);
            if (email == null)
                return Error(401, "Login com Google inválido ou expirado. Tente novamente.");
            var user = store.FindUserByEmail(email);
            return user == null
                ? Error(401, "Nenhuma conta cadastrada com este e-mail do Google.")
                : Results.Json(LoginAnswer(user));
        });

        api.MapPost("/auth/refresh", (RefreshRequest body) =>
        {
            var user = store.FindUserByUuid(tokens.ValidateRefreshToken(body.RefreshToken));
            if (user == null)
                return Error(401, "Sessão expirada. Faça login novamente.");
            return Results.Json(new
            {
                token = tokens.IssueAccessToken(user.Seed.Uuid, user.Seed.Email),
                refreshToken = tokens.IssueRefreshToken(user.Seed.Uuid)
            });
        });

        api.MapGet("/auth/verify-admin", (HttpContext ctx) =>
            Caller(ctx) is { } user ? Results.Json(new { isAdmin = store.IsAdmin(user) }) : Unauthorized());

        // ---- User ----

        api.MapGet("/user/{uuid}", (string uuid, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (!MayActOn(caller, uuid)) return Forbidden();
            var user = store.FindUserByUuid(uuid);
            return user == null ? Error(404, "Usuário não encontrado.") : Results.Json(store.UserView(user));
        });

        api.MapPut("/user/{uuid}/auto-mode", (string uuid, AutoModeRequest body, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (!MayActOn(caller, uuid)) return Forbidden();
            if (store.FindUserByUuid(uuid) is not { } user) return Error(404, "Usuário não encontrado.");
            store.SetAutoMode(user, body.AutoMode);
            return Results.Json(new { autoMode = body.AutoMode });
        });

        api.MapPut("/user/{uuid}/minimized", (string uuid, MinimizedRequest body, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (!MayActOn(caller, uuid)) return Forbidden();
            if (store.FindUserByUuid(uuid) is not { } user) return Error(404, "Usuário não encontrado.");
            store.SetMinimized(user, body.Minimized);
            return Results.Json(new { minimized = body.Minimized });
        });

        api.MapGet("/user/{uuid}/active-games", (string uuid, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (!MayActOn(caller, uuid)) return Forbidden();
            return store.FindUserByUuid(uuid) is { } user
                ? Results.Json(store.GetActiveGames(user))
                : Error(404, "Usuário não encontrado.");
        });

        api.MapPut("/user/{uuid}/active-games", (string uuid, ActiveGamesRequest body, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (!MayActOn(caller, uuid)) return Forbidden();
            if (store.FindUserByUuid(uuid) is not { } user) return Error(404, "Usuário não encontrado.");
            var saved = store.SetActiveGames(user, (body.ActiveGames ?? new()).Select(g => g.Uuid ?? ""));
            return saved == null ? Error(400, "Jogo desconhecido na lista.") : Results.Json(saved);
        });

        api.MapPost("/user/sp-relay", (SpRelayRequest body, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (string.IsNullOrWhiteSpace(body.SpRelay) || !store.ReportSpRelay(caller, body.SpRelay))
                return Error(400, "Relay desconhecido.");
            return Results.Json(new { spRelay = body.SpRelay });
        });

        api.MapPost("/user/{uuid}/multi-carrier/heartbeat", (string uuid, MultiCarrierHeartbeatRequest body, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (!MayActOn(caller, uuid)) return Forbidden();
            if (store.FindUserByUuid(uuid) is not { } user) return Error(404, "Usuário não encontrado.");
            if (string.IsNullOrWhiteSpace(body.SpRelay)) return Error(400, "spRelay obrigatório.");
            store.RecordMultiCarrierHeartbeat(user, body.SpRelay, body.MaoCarrier);
            return Results.Json(new { received = true });
        });

        api.MapPost("/user/multi-carrier/unify", (HttpContext ctx) =>
            Caller(ctx) is { } caller ? Results.Json(store.UnifyMultiCarrier(caller)) : Unauthorized());

        api.MapPost("/win/device-check", (DeviceCheckRequest body, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            return Results.Json(store.CheckDevice(caller,
                new[] { body.DeviceId1, body.DeviceId2, body.DeviceId3, body.DeviceId4, body.DeviceId5 }));
        });

        // ---- Subscription (billing answer: unpaid unless a test's own in-process call says otherwise) ----

        api.MapGet("/subscription/verify", (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            var active = store.IsSubscriptionActive(caller);
            return Results.Json(new { active, status = active ? "ACTIVE" : "UNPAID" });
        });

        api.MapGet("/subscription/allowed-ips", (HttpContext ctx) =>
            Caller(ctx) is { } caller ? Results.Json(new { allowedIPs = store.AllowedIPs(caller) }) : Unauthorized());

        // ---- Games (public: GameService may call without a token) ----

        api.MapGet("/game/all", (HttpContext ctx) => Results.Json(store.GameViews(ServerBase(ctx), includeRoutes: true)));

        api.MapGet("/game/{uuid}", (string uuid, bool? route, HttpContext ctx) =>
            store.GameView(uuid, ServerBase(ctx), route ?? false) is { } game
                ? Results.Json(game)
                : Error(404, "Jogo não encontrado."));

        api.MapPost("/game/{uuid}/detected-ips", (string uuid, DetectedIpsRequest body, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            var endpoints = (body.Endpoints ?? new())
                .Where(e => IPAddress.TryParse(e.Ip, out _) && e.Port is >= 0 and <= 65535)
                .Select(e => (e.Ip!, e.Port, e.Protocol ?? ""))
                .ToList();
            var added = store.ReportDetectedIps(caller, uuid, body.GameName, endpoints);
            return added == null ? Error(404, "Jogo não encontrado.") : Results.Json(new { received = endpoints.Count, added });
        });

        // ---- Relays ----

        api.MapGet("/relay", (HttpContext ctx) =>
            Caller(ctx) is null ? Unauthorized() : Results.Json(store.RelayResumedViews()));

        api.MapGet("/relay/{id}", (string id, HttpContext ctx) =>
        {
            if (Caller(ctx) is null) return Unauthorized();
            return store.FindRelay(id) is { } relay ? Results.Json(store.RelayView(relay)) : Error(404, "Relay não encontrado.");
        });

        // The server probes the relay's heartbeat port itself before answering with its record.
        api.MapGet("/relay/{id}/ping", async (string id, HttpContext ctx) =>
        {
            if (Caller(ctx) is null) return Unauthorized();
            if (store.FindRelay(id) is not { } relay) return Error(404, "Relay não encontrado.");
            var online = await ProbeRelayAsync(relay.PublicIp);
            return Results.Json(store.RelayView(relay, online));
        });

        api.MapGet("/relay/{id}/credential/{userUuid}", (string id, string userUuid, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (!MayActOn(caller, userUuid)) return Forbidden();
            if (store.FindRelay(id) is not { } relay) return Error(404, "Relay não encontrado.");
            return store.CredentialView(relay, userUuid) is { } credential
                ? Results.Json(credential)
                : Error(404, "Credencial não encontrada para este relay.");
        });

        // ---- Connection attempts ----

        api.MapPost("/connection-attempt", (StartAttemptRequest body, HttpContext ctx) =>
            Caller(ctx) is { } caller
                ? Results.Json(new { uuid = store.StartAttempt(caller, body.RelayName, body.AppVersion) })
                : Unauthorized());

        api.MapPut("/connection-attempt/{uuid}", (string uuid, FinishAttemptRequest body, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (string.IsNullOrWhiteSpace(body.Status)) return Error(400, "status obrigatório.");
            return store.FinishAttempt(caller, uuid, body.Status, body.ErrorCode, body.ErrorMessage, body.DurationMs, body.RelayName, body.SessionLogUuid)
                ? Results.Json(new { uuid, status = body.Status })
                : Error(404, "Tentativa de conexão não encontrada.");
        });

        // ---- Session logs (payload kept as sent) ----

        async Task<JsonElement?> ReadObjectAsync(HttpContext ctx)
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        api.MapPost("/session-log", async (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            return await ReadObjectAsync(ctx) is { } payload
                ? Results.Json(new { uuid = store.CreateSessionLog(caller, payload, submitted: false) })
                : Error(400, "Log de sessão inválido.");
        });

        api.MapPost("/session-log/submit", async (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            return await ReadObjectAsync(ctx) is { } payload
                ? Results.Json(new { uuid = store.CreateSessionLog(caller, payload, submitted: true) })
                : Error(400, "Log de sessão inválido.");
        });

        api.MapPut("/session-log/{uuid}", async (string uuid, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (await ReadObjectAsync(ctx) is not { } payload) return Error(400, "Log de sessão inválido.");
            return store.UpdateSessionLog(caller, uuid, payload)
                ? Results.Json(new { uuid })
                : Error(404, "Log de sessão não encontrado.");
        });

        api.MapPost("/session-log/{uuid}/heartbeat", (string uuid, HeartbeatRequest body, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            return store.HeartbeatSessionLog(caller, uuid, body.PingNacional, body.PingDornetix)
                ? Results.Json(new { uuid })
                : Error(404, "Log de sessão não encontrado.");
        });

        // ---- Hub ----

        api.MapGet("/hub", (HttpContext ctx) =>
            Caller(ctx) is null ? Unauthorized() : Results.Json(store.HubViews()));

        api.MapPost("/hub/play", (PlayRequest body, HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } caller) return Unauthorized();
            if (string.IsNullOrWhiteSpace(body.GameName)) return Error(400, "gameName obrigatório.");
            var plays = store.IncrementPlay(caller, body.GameName);
            return plays == null ? Error(404, "Jogo não encontrado.") : Results.Json(new { gameName = body.GameName, plays });
        });
    }

    /// <summary>One UDP heartbeat to the relay's port 9988; true when something answers within 500 ms.</summary>
    private static async Task<bool> ProbeRelayAsync(string publicIp)
    {
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            var payload = "PING"u8.ToArray();
            await udp.SendAsync(payload, payload.Length, new IPEndPoint(IPAddress.Parse(publicIp), RelayUdpResponder.HeartbeatPort));
            var receive = udp.ReceiveAsync();
            return await Task.WhenAny(receive, Task.Delay(500)) == receive && !receive.IsFaulted;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private sealed record LoginRequest(string? Email, string? Password);
    private sealed record GoogleLoginRequest(string? IdToken);
    private sealed record RefreshRequest(string? RefreshToken);
    private sealed record AutoModeRequest(bool AutoMode);
    private sealed record MinimizedRequest(bool Minimized);
    private sealed record ActiveGameItem(string? Uuid, string? Name);
    private sealed record ActiveGamesRequest(List<ActiveGameItem>? ActiveGames);
    private sealed record SpRelayRequest(string? SpRelay);
    private sealed record MultiCarrierHeartbeatRequest(string? SpRelay, string? MaoCarrier);
    private sealed record DeviceCheckRequest(string? DeviceId1, string? DeviceId2, string? DeviceId3, string? DeviceId4, string? DeviceId5);
    private sealed record DetectedIpItem(string? Ip, int Port, string? Protocol);
    private sealed record DetectedIpsRequest(string? GameName, List<DetectedIpItem>? Endpoints);
    private sealed record StartAttemptRequest(string? RelayName, string? AppVersion);
    private sealed record FinishAttemptRequest(string? Status, string? ErrorCode, string? ErrorMessage, long DurationMs, string? RelayName, string? SessionLogUuid);
    private sealed record HeartbeatRequest(int? PingNacional, int? PingDornetix);
    private sealed record PlayRequest(string? GameName);
}
