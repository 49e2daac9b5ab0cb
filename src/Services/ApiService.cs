using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using PriveVex.Models;

namespace PriveVex.Services
{
    /// <summary>
    /// Cliente HTTP do backend: login, tokens, usuário, relays, credenciais, logs de sessão,
    /// assinatura e hub. Um único HttpClient compartilhado; o token de acesso vai em
    /// Authorization: Bearer em cada requisição.
    /// </summary>
    public class ApiService
    {
        /// <summary>
        /// Endereço base da API, o mesmo para ApiService e GameService. PRIVEVEX_API_URL aponta
        /// para outro servidor (ex.: o backend local de testes); sem ela vale o de produção.
        /// </summary>
        public static string BaseUrl { get; } =
            Environment.GetEnvironmentVariable("PRIVEVEX_API_URL") is { Length: > 0 } url
                ? url.TrimEnd('/')
                : "https://api.backend.example/api/v1";

        /// <summary>
        /// One static client serves every ApiService instance. Tokens go on each request, not on
        /// DefaultRequestHeaders, so instances do not share auth. A request that exceeds the 20 s
        /// timeout fails with TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

        // camelCase na ida e na volta; os modelos com [JsonPropertyName] mantêm seus nomes.
        private static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// The tokens live in this instance only and are read at send time; null means requests go
        /// out anonymous and a 401 is never retried.
        /// </summary>
        private string? _token;
        private string? _refreshToken;

        public ApiService()
        {
        }

        #region Tipos de resposta

        public class LoginResponse
        {
            /// <summary>
            /// IsSuccess and ErrorMessage are filled by this client only and never read from or
            /// written to JSON.
            /// </summary>
            [JsonIgnore]
            public bool IsSuccess { get; set; }

            [JsonIgnore]
            public string? ErrorMessage { get; set; }

            public string? Token { get; set; }
            public string? RefreshToken { get; set; }
            public UserData User { get; set; } = new();
        }

        public class UserData
        {
            public string Uuid { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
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
            public List<ActiveGame>? ActiveGames { get; set; }
            public List<string>? Permissions { get; set; }
            public List<UserGroup>? UserGroups { get; set; }
            /// <summary>
            /// This is nullable so a server that omits the field gives null rather than false.
            /// </summary>
            public bool? MultiCarrierUnified { get; set; }
        }

        public class ActiveGame
        {
            public string Uuid { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
        }

        public class UserGroup
        {
            public string? Uuid { get; set; }
            public string? Name { get; set; }
        }

        public class MultiCarrierUnifyResult
        {
            public string? UnifiedIp { get; set; }
            public List<string>? MigratedRelays { get; set; }
            public bool AlreadyUnified { get; set; }
        }

        public class DeviceCheckResult
        {
            public bool Ok { get; set; }
            public string? Reason { get; set; }
            public string? Message { get; set; }
        }

        public class SubscriptionAllowedIPsResult
        {
            public bool Success { get; set; }

            /// <summary>Lista separada por vírgula (ex.: "10.0.0.0/24,10.1.0.0/24").</summary>
            public string? AllowedIPs { get; set; }
        }

        private class UuidResponse
        {
            public string? Uuid { get; set; }
        }

        private class IsAdminResponse
        {
            public bool IsAdmin { get; set; }
        }

        private class SubscriptionResponse
        {
            public bool Active { get; set; }
        }

        private class ErrorResponse
        {
            public string? Message { get; set; }
        }

        #endregion

        #region Tokens

        public void SetTokens(string token, string? refreshToken)
        {
            // A null refresh token turns off the automatic renewal in SendAsync.
            _token = token;
            _refreshToken = refreshToken;
        }

        public string? GetAuthToken() => _token;

        /// <summary>Esquece os tokens; as próximas chamadas saem sem Authorization.</summary>
        public void Logout()
        {
            _token = null;
            _refreshToken = null;
        }

        #endregion

        #region Autenticação

        public Task<LoginResponse> LoginAsync(string username, string password)
            => PostLoginAsync("/auth/login", new { email = username, password });

        public Task<LoginResponse> LoginWithGoogleAsync(string idToken)
            => PostLoginAsync("/auth/google", new { idToken });

        private async Task<LoginResponse> PostLoginAsync(string path, object body)
        {
            try
            {
                // Login goes straight to the shared client rather than through SendAsync, so it
                // carries no Authorization header and never triggers the 401 refresh.
                using var response = await _httpClient.PostAsJsonAsync(BaseUrl + path, body, _json);
                if (!response.IsSuccessStatusCode)
                {
                    return new LoginResponse
                    {
                        IsSuccess = false,
                        ErrorMessage = await ReadErrorMessageAsync(response)
                    };
                }

                var login = await response.Content.ReadFromJsonAsync<LoginResponse>(_json);
                // A JSON "user": null replaces the default new() and so counts as an invalid
                // answer, just like a missing token.
                if (login == null || string.IsNullOrEmpty(login.Token) || login.User == null)
                    return new LoginResponse { IsSuccess = false, ErrorMessage = "Resposta inválida do servidor." };

                login.IsSuccess = true;
                // Guarda os tokens já aqui: a verificação de admin logo após o login precisa deles.
                SetTokens(login.Token, login.RefreshToken);
                return login;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new LoginResponse { IsSuccess = false, ErrorMessage = NetworkErrorMessage(ex) };
            }
            catch (JsonException)
            {
                return new LoginResponse { IsSuccess = false, ErrorMessage = "Resposta inválida do servidor." };
            }
        }

        /// <summary>
        /// Troca o refresh token por um novo token de acesso. Falha de rede volta como resultado
        /// (IsSuccess=false, mensagem com "conexão"/"network"/"timeout"), não como exceção.
        /// </summary>
        public async Task<LoginResponse> RefreshTokenAsync(string refreshToken)
        {
            try
            {
                using var response = await _httpClient.PostAsJsonAsync(BaseUrl + "/auth/refresh", new { refreshToken }, _json);
                if (!response.IsSuccessStatusCode)
                {
                    return new LoginResponse
                    {
                        IsSuccess = false,
                        ErrorMessage = await ReadErrorMessageAsync(response)
                    };
                }

                // This method does not store the new tokens; SendAsync stores them after a
                // successful refresh.
                var result = await response.Content.ReadFromJsonAsync<LoginResponse>(_json);
                if (result == null || string.IsNullOrEmpty(result.Token))
                    return new LoginResponse { IsSuccess = false, ErrorMessage = "Resposta inválida do servidor." };

                result.IsSuccess = true;
                return result;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new LoginResponse { IsSuccess = false, ErrorMessage = NetworkErrorMessage(ex) };
            }
        }

        /// <summary>Lança exceção se o servidor não responder, para o chamador manter o valor salvo.</summary>
        public async Task<bool> VerifyUserAdminAsync()
        {
            using var response = await SendAsync(HttpMethod.Get, "/auth/verify-admin");
            // A non-success status throws HttpRequestException, and so does a network failure;
            // only a parsed body without isAdmin yields false.
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<IsAdminResponse>(_json);
            return result?.IsAdmin ?? false;
        }

        #endregion

        #region Usuário

        public async Task<UserData?> GetUserByUuidAsync(string uuid)
            => await GetJsonOrDefaultAsync<UserData>($"/user/{Uri.EscapeDataString(uuid)}");

        public async Task<MultiCarrierUnifyResult?> UnifyMultiCarrierAsync()
            => await SendJsonOrDefaultAsync<MultiCarrierUnifyResult>(HttpMethod.Post, "/user/multi-carrier/unify", new { });

        public async Task<DeviceCheckResult> CheckDeviceAsync(string? deviceId1, string? deviceId2, string? deviceId3, string? deviceId4, string? deviceId5)
        {
            try
            {
                using var response = await SendAsync(HttpMethod.Post, "/win/device-check",
                    new { deviceId1, deviceId2, deviceId3, deviceId4, deviceId5 });
                if (!response.IsSuccessStatusCode)
                {
                    // Reason "error" is set by the client for every HTTP, network or parse
                    // failure, so callers cannot tell these cases apart by Reason.
                    return new DeviceCheckResult
                    {
                        Ok = false,
                        Reason = "error",
                        Message = await ReadErrorMessageAsync(response)
                    };
                }

                return await response.Content.ReadFromJsonAsync<DeviceCheckResult>(_json)
                    ?? new DeviceCheckResult { Ok = false, Reason = "error", Message = "Resposta vazia do servidor." };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
            {
                return new DeviceCheckResult { Ok = false, Reason = "error", Message = NetworkErrorMessage(ex) };
            }
        }

        public async Task<List<ActiveGame>> GetUserActiveGamesAsync(string uuid)
            => await GetJsonOrDefaultAsync<List<ActiveGame>>($"/user/{Uri.EscapeDataString(uuid)}/active-games")
               ?? new List<ActiveGame>();

        public Task<bool> UpdateUserActiveGamesAsync(string uuid, List<ActiveGame> activeGames)
            => SendOkAsync(HttpMethod.Put, $"/user/{Uri.EscapeDataString(uuid)}/active-games", new { activeGames });

        public Task<bool> UpdateMinimizedAsync(string uuid, bool minimized)
            => SendOkAsync(HttpMethod.Put, $"/user/{Uri.EscapeDataString(uuid)}/minimized", new { minimized });

        public Task<bool> UpdateAutoModeAsync(string uuid, bool autoMode)
            => SendOkAsync(HttpMethod.Put, $"/user/{Uri.EscapeDataString(uuid)}/auto-mode", new { autoMode });

        public Task<bool> ReportSpRelayAsync(string spRelay)
            => SendOkAsync(HttpMethod.Post, "/user/sp-relay", new { spRelay });

        public Task<bool> SendMultiCarrierHeartbeatAsync(string uuid, string spRelay, string? maoCarrier)
            => SendOkAsync(HttpMethod.Post, $"/user/{Uri.EscapeDataString(uuid)}/multi-carrier/heartbeat", new { spRelay, maoCarrier });

        #endregion

        #region Assinatura

        /// <summary>true/false = resposta do servidor; null = não foi possível confirmar.</summary>
        public async Task<bool?> VerifySubscriptionAsync()
        {
            var result = await GetJsonOrDefaultAsync<SubscriptionResponse>("/subscription/verify");
            // An answer whose body lacks "active" gives false, not null; null only comes from a
            // failed request or an unparseable body.
            return result?.Active;
        }

        public async Task<SubscriptionAllowedIPsResult> GetSubscriptionAllowedIPsAsync()
        {
            var result = await GetJsonOrDefaultAsync<SubscriptionAllowedIPsResult>("/subscription/allowed-ips");
            if (result == null)
                return new SubscriptionAllowedIPsResult { Success = false };
            // Success is forced to true whenever a body was parsed, overriding any "success" value
            // the server sent.
            result.Success = true;
            return result;
        }

        #endregion

        #region Relays

        public async Task<List<RelayResumed>> GetRelaysAsync()
            => await GetJsonOrDefaultAsync<List<RelayResumed>>("/relay") ?? new List<RelayResumed>();

        public async Task<Relay?> GetRelayByIdAsync(string? id)
        {
            // A null or empty id returns null with no request sent; the same holds in
            // GetUserCredentialAsync.
            if (string.IsNullOrEmpty(id)) return null;
            return await GetJsonOrDefaultAsync<Relay>($"/relay/{Uri.EscapeDataString(id)}");
        }

        /// <summary>Pede ao servidor que teste o relay e devolve o cadastro atualizado (IP incluso).</summary>
        public async Task<Relay?> PingAndGetRelayAsync(string relayId)
            => await GetJsonOrDefaultAsync<Relay>($"/relay/{Uri.EscapeDataString(relayId)}/ping");

        public async Task<UserCredential?> GetUserCredentialAsync(string? relayUuid, string userUuid)
        {
            if (string.IsNullOrEmpty(relayUuid) || string.IsNullOrEmpty(userUuid)) return null;
            return await GetJsonOrDefaultAsync<UserCredential>(
                $"/relay/{Uri.EscapeDataString(relayUuid)}/credential/{Uri.EscapeDataString(userUuid)}");
        }

        #endregion

        #region Tentativas de conexão e logs de sessão

        public async Task<string?> StartConnectionAttemptAsync(string? relayName, string appVersion)
            => (await SendJsonOrDefaultAsync<UuidResponse>(HttpMethod.Post, "/connection-attempt", new { relayName, appVersion }))?.Uuid;

        public Task<bool> FinishConnectionAttemptAsync(string attemptUuid, string status, string? errorCode, string? errorMessage,
            long durationMs, string? relayName, string? sessionLogUuid)
            => SendOkAsync(HttpMethod.Put, $"/connection-attempt/{Uri.EscapeDataString(attemptUuid)}",
                new { status, errorCode, errorMessage, durationMs, relayName, sessionLogUuid });

        public async Task<string?> CreateSessionLogAsync(SessionLogPayload payload)
            => (await SendJsonOrDefaultAsync<UuidResponse>(HttpMethod.Post, "/session-log", payload))?.Uuid;

        public Task<bool> UpdateSessionLogAsync(string uuid, SessionLogPayload payload)
            => SendOkAsync(HttpMethod.Put, $"/session-log/{Uri.EscapeDataString(uuid)}", payload);

        /// <summary>Envia um log de sessão completo; em caso de recusa, onFailureReason recebe o motivo.</summary>
        public async Task<bool> SubmitSessionLogAsync(SessionLogPayload payload, Action<string>? onFailureReason)
        {
            try
            {
                using var response = await SendAsync(HttpMethod.Post, "/session-log/submit", payload);
                if (response.IsSuccessStatusCode)
                    return true;
                onFailureReason?.Invoke(await ReadErrorMessageAsync(response));
                return false;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                onFailureReason?.Invoke(NetworkErrorMessage(ex));
                return false;
            }
        }

        public Task<bool> HeartbeatSessionLogAsync(string uuid, int? pingNacional, int? pingDornetix)
            => SendOkAsync(HttpMethod.Post, $"/session-log/{Uri.EscapeDataString(uuid)}/heartbeat", new { pingNacional, pingDornetix });

        #endregion

        #region Jogos e hub

        public Task<bool> ReportDetectedGameIpsAsync(string gameUuid, string gameName, List<(string Ip, int Port, string Protocol)> endpoints)
        {
            var list = new List<object>();
            // Tuples become anonymous objects because System.Text.Json skips fields by default. A
            // ValueTuple only has fields (Item1, Item2...), so it would serialize as {} and the
            // names Ip, Port and Protocol would be lost.
            foreach (var e in endpoints)
                list.Add(new { ip = e.Ip, port = e.Port, protocol = e.Protocol });
            return SendOkAsync(HttpMethod.Post, $"/game/{Uri.EscapeDataString(gameUuid)}/detected-ips", new { gameName, endpoints = list });
        }

        public async Task<List<GameHubEntry>> GetGameHubAsync()
            => await GetJsonOrDefaultAsync<List<GameHubEntry>>("/hub") ?? new List<GameHubEntry>();

        public Task<bool> IncrementGamePlayAsync(string gameName)
            => SendOkAsync(HttpMethod.Post, "/hub/play", new { gameName });

        #endregion

        #region HTTP

        /// <summary>
        /// Envia com o token atual. Um 401 com refresh token disponível renova o token uma vez e
        /// repete a requisição com o novo.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
        {
            var token = _token;
            var response = await _httpClient.SendAsync(BuildRequest(method, path, body, token));
            // The token is captured before sending so the checks below judge the token this
            // request actually carried. A 401 on a request sent without a token is returned as is,
            // and so is one when there is no refresh token to try.
            if (response.StatusCode != HttpStatusCode.Unauthorized || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(_refreshToken))
                return response;

            var refreshed = await RefreshTokenAsync(_refreshToken);
            if (!refreshed.IsSuccess || string.IsNullOrEmpty(refreshed.Token))
                return response;

            response.Dispose();
            // When the refresh answer omits a new refresh token, the old one is kept for the next
            // renewal.
            SetTokens(refreshed.Token, refreshed.RefreshToken ?? _refreshToken);
            // The retry builds a new request because an HttpRequestMessage cannot be sent twice. A
            // 401 on this second attempt is returned to the caller with no further refresh.
            return await _httpClient.SendAsync(BuildRequest(method, path, body, _token));
        }

        private static HttpRequestMessage BuildRequest(HttpMethod method, string path, object? body, string? token)
        {
            var request = new HttpRequestMessage(method, BaseUrl + path);
            if (!string.IsNullOrEmpty(token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null)
                request.Content = JsonContent.Create(body, body.GetType(), options: _json);
            return request;
        }

        /// <summary>GET que devolve default em erro HTTP, de rede ou de JSON.</summary>
        private async Task<T?> GetJsonOrDefaultAsync<T>(string path) where T : class
            => await SendJsonOrDefaultAsync<T>(HttpMethod.Get, path, null);

        private async Task<T?> SendJsonOrDefaultAsync<T>(HttpMethod method, string path, object? body) where T : class
        {
            try
            {
                using var response = await SendAsync(method, path, body);
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"[ApiService] {method} {path}: {(int)response.StatusCode} {await ReadErrorMessageAsync(response)}");
                    return null;
                }
                // A body that is the literal JSON null also yields null here. So a null result
                // means an HTTP error, a network failure, a timeout, bad JSON or an empty answer.
                return await response.Content.ReadFromJsonAsync<T>(_json);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
            {
                Console.WriteLine($"[ApiService] {method} {path}: {ex.Message}");
                return null;
            }
        }

        private async Task<bool> SendOkAsync(HttpMethod method, string path, object body)
        {
            try
            {
                using var response = await SendAsync(method, path, body);
                if (!response.IsSuccessStatusCode)
                    Console.WriteLine($"[ApiService] {method} {path}: {(int)response.StatusCode} {await ReadErrorMessageAsync(response)}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                Console.WriteLine($"[ApiService] {method} {path}: {ex.Message}");
                return false;
            }
        }

        /// <summary>Mensagem do corpo de erro ({"message": "..."}), ou o status HTTP se não houver.</summary>
        private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response)
        {
            try
            {
                var error = await response.Content.ReadFromJsonAsync<ErrorResponse>(_json);
                if (!string.IsNullOrWhiteSpace(error?.Message))
                    return error.Message;
            }
            catch
            {
                // Corpo ausente ou não-JSON: cai no status abaixo.
            }
            return $"Erro do servidor ({(int)response.StatusCode}).";
        }

        private static string NetworkErrorMessage(Exception ex)
            => ex is TaskCanceledException
                ? "Falha de conexão com o servidor (timeout)."
                : $"Falha de conexão com o servidor (network): {ex.Message}";

        #endregion
    }
}
