/*
 * Keeps the signed-in user's session both in memory and in a local EF Core table, and keeps
 * ApiService's tokens in step with it. SaveSessionAsync stores a fresh login, and
 * RestoreSessionAsync reloads the most recently refreshed active row at start-up. Both of these,
 * and EnsureValidTokenAsync, renew the access token through ApiService once it is within five
 * minutes of expiring. Each method opens its own short-lived AppDbContext, so later writes find
 * the row again by Id and then copy the changes onto _currentSession. Expiry times come from the
 * JWT exp claim, with a 24-hour default; LogoutAsync marks the row inactive and clears both this
 * class and ApiService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PriveVex.Data;
using PriveVex.Models;

namespace PriveVex.Services
{
    /// <summary>
    /// Until SaveSessionAsync or RestoreSessionAsync succeeds, IsAuthenticated is false, the
    /// session-dependent methods return false and the getters return their defaults.
    /// </summary>
    public class AuthManager
    {
        /// <summary>
        /// Every place that sets or clears _currentSession also calls SetTokens or Logout here, so
        /// ApiService sends the tokens of the session held in memory.
        /// </summary>
        private readonly ApiService _apiService;
        /// <summary>
        /// After RestoreSessionAsync or EnsureValidTokenAsync this holds an entity from a context
        /// that has already been disposed, which is why the later writes reload the row by Id.
        /// </summary>
        private AuthSession? _currentSession;

        public AuthManager(ApiService apiService)
        {
            _apiService = apiService;
            // Runs in the constructor so the tables exist before any method below opens its own
            // context.
            InitializeDatabase();
        }

        /// <summary>
        /// Checks only the IsActive flag, not the token expiry; LogoutAsync sets the field to null,
        /// which makes this false.
        /// </summary>
        public bool IsAuthenticated => _currentSession != null && _currentSession.IsActive;
        public AuthSession? CurrentSession => _currentSession;

        private void InitializeDatabase()
        {
            using var db = new AppDbContext();
            db.EnsureDatabaseCreated();
        }

        /// <summary>
        /// Salva a sessão de autenticação no banco de dados
        /// </summary>
        public async Task<bool> SaveSessionAsync(ApiService.LoginResponse loginResponse)
        {
            // A rejected response writes nothing and leaves the current session and its row as
            // they were.
            if (loginResponse == null || !loginResponse.IsSuccess || string.IsNullOrEmpty(loginResponse.Token))
                return false;

            try
            {
                // Calcular expiração do token (do JWT ou usar padrão de 24h)
                var tokenExpiration = GetTokenExpiration(loginResponse.Token);
                // With no refresh token, GetTokenExpiration returns the current time, so the
                // refresh expiry is already past and the next RestoreSessionAsync deactivates this
                // row.
                var refreshTokenExpiration = GetTokenExpiration(loginResponse.RefreshToken ?? "");

                using var db = new AppDbContext();
                
                // Desativa sessões antigas
                var oldSessions = await db.AuthSessions
                    .Where(s => s.IsActive)
                    .ToListAsync();

                // Every active session is deactivated, other users' too, so a logout leaves none
                // for RestoreSessionAsync to bring back at the next start.
                foreach (var session in oldSessions)
                {
                    session.IsActive = false;
                }

                // Cria nova sessão
                var newSession = new AuthSession
                {
                    Token = loginResponse.Token,
                    RefreshToken = loginResponse.RefreshToken ?? "",
                    TokenExpiresAt = tokenExpiration,
                    RefreshTokenExpiresAt = refreshTokenExpiration,
                    UserUuid = loginResponse.User.Uuid,
                    UserEmail = loginResponse.User.Email,
                    UserName = loginResponse.User.Name,
                    UserFirstName = loginResponse.User.FirstName,
                    UserAvatarUrl = loginResponse.User.AvatarUrl,
                    EmailActived = loginResponse.User.EmailActived,
                    CreatedAt = DateTime.UtcNow,
                    LastRefreshedAt = DateTime.UtcNow,
                    PermissionsJson = System.Text.Json.JsonSerializer.Serialize(loginResponse.User.Permissions ?? new List<string>()),
                    UserGroupsJson = System.Text.Json.JsonSerializer.Serialize(loginResponse.User.UserGroups ?? new List<ApiService.UserGroup>()),
                    IsAdmin = loginResponse.User.IsAdmin,
                    Stability = loginResponse.User.Stability,
                    AutoMode = loginResponse.User.AutoMode,
                    Minimized = loginResponse.User.Minimized,
                    UseMultipath = loginResponse.User.UseMultipath,
                    UseWinDivert = loginResponse.User.UseWinDivert,
                    UseEngardeBond = loginResponse.User.UseEngardeBond,
                    AllowMultiLeg = loginResponse.User.AllowMultiLeg,
                    IsActive = true
                };

                // The deactivated old rows and the new row go to the database in the single
                // SaveChangesAsync call below.
                db.AuthSessions.Add(newSession);
                await db.SaveChangesAsync();

                // Atualiza serviço de API com os tokens
                _currentSession = newSession;
                // Runs only after the save succeeds; on an exception the in-memory session and
                // ApiService keep their previous values.
                _apiService.SetTokens(newSession.Token, newSession.RefreshToken);

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a response whose User is null, is logged and reported as
                // false.
                System.Console.WriteLine($"Erro ao salvar sessão: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Restaura a sessão do banco de dados
        /// </summary>
        public async Task<bool> RestoreSessionAsync()
        {
            try
            {
                using var db = new AppDbContext();
                
                // When several rows are active, ordering by LastRefreshedAt picks the one most
                // recently logged in or refreshed.
                var session = await db.AuthSessions
                    .Where(s => s.IsActive)
                    .OrderByDescending(s => s.LastRefreshedAt)
                    .FirstOrDefaultAsync();

                if (session == null)
                    return false;

                // Verifica se o refresh token ainda é válido
                if (DateTime.UtcNow >= session.RefreshTokenExpiresAt)
                {
                    // Refresh token expirado, invalida a sessão
                    session.IsActive = false;
                    await db.SaveChangesAsync();
                    return false;
                }

                // Verifica se o token de acesso expirou
                if (DateTime.UtcNow.AddMinutes(5) >= session.TokenExpiresAt)
                {
                    // Tenta renovar o token
                    var refreshResult = await _apiService.RefreshTokenAsync(session.RefreshToken);
                    
                    if (refreshResult.IsSuccess && !string.IsNullOrEmpty(refreshResult.Token))
                    {
                        // Atualiza a sessão com o novo token
                        session.Token = refreshResult.Token;
                        // The server may omit a new refresh token, in which case the old one is
                        // kept; RefreshTokenExpiresAt is left as it was.
                        session.RefreshToken = refreshResult.RefreshToken ?? session.RefreshToken;
                        session.TokenExpiresAt = GetTokenExpiration(refreshResult.Token);
                        session.LastRefreshedAt = DateTime.UtcNow;

                        await db.SaveChangesAsync();

                        _currentSession = session;
                        _apiService.SetTokens(session.Token, session.RefreshToken);
                        return true;
                    }
                    else
                    {
                        // Se o erro for de rede (timeout, sem conexão), manter sessão ativa
                        if (IsNetworkError(refreshResult.ErrorMessage))
                        {
                            System.Console.WriteLine("[AuthManager] Falha de rede no refresh - mantendo sessão ativa com token existente");
                            _currentSession = session;
                            _apiService.SetTokens(session.Token, session.RefreshToken);
                            return true;
                        }
                        
                        // Outro erro: invalida a sessão
                        session.IsActive = false;
                        await db.SaveChangesAsync();
                        return false;
                    }
                }

                // Reached when the access token has more than five minutes left, with no call to
                // the server.
                _currentSession = session;
                _apiService.SetTokens(session.Token, session.RefreshToken);
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Erro ao restaurar sessão: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Verifica e renova o token se necessário
        /// </summary>
        public async Task<bool> EnsureValidTokenAsync()
        {
            if (_currentSession == null || !_currentSession.IsActive)
                return false;

            try
            {
                // Se o token expira em menos de 5 minutos, renova
                if (DateTime.UtcNow.AddMinutes(5) >= _currentSession.TokenExpiresAt)
                {
                    var refreshResult = await _apiService.RefreshTokenAsync(_currentSession.RefreshToken);

                    if (refreshResult.IsSuccess && !string.IsNullOrEmpty(refreshResult.Token))
                    {
                        using var db = new AppDbContext();
                        // The row is loaded fresh because _currentSession is not tracked by this
                        // new context.
                        var session = await db.AuthSessions.FindAsync(_currentSession.Id);
                        
                        // If the row no longer exists, the method still returns true, but the
                        // in-memory session and ApiService keep the old tokens.
                        if (session != null)
                        {
                            session.Token = refreshResult.Token;
                            session.RefreshToken = refreshResult.RefreshToken ?? session.RefreshToken;
                            session.TokenExpiresAt = GetTokenExpiration(refreshResult.Token);
                            session.LastRefreshedAt = DateTime.UtcNow;

                            await db.SaveChangesAsync();

                            _currentSession = session;
                            _apiService.SetTokens(session.Token, session.RefreshToken);
                        }
                        return true;
                    }
                    else
                    {
                        // Falha de rede (timeout, sem conexão): mantém a sessão, como RestoreSessionAsync
                        if (IsNetworkError(refreshResult.ErrorMessage))
                            return false;

                        // Invalida a sessão se não conseguir renovar
                        await LogoutAsync();
                        return false;
                    }
                }

                // The token has more than five minutes left, so nothing is renewed.
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Erro ao verificar token: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Faz logout e invalida a sessão
        /// </summary>
        public async Task LogoutAsync()
        {
            // With no session there is nothing to deactivate, but ApiService is still logged out
            // below.
            if (_currentSession != null)
            {
                try
                {
                    using var db = new AppDbContext();
                    var session = await db.AuthSessions.FindAsync(_currentSession.Id);
                    
                    if (session != null)
                    {
                        session.IsActive = false;
                        await db.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Erro ao fazer logout: {ex.Message}");
                }
            }

            // Cleared even when the database update failed, so the app is logged out in memory
            // while the row may stay active.
            _currentSession = null;
            _apiService.Logout();
        }

        /// <summary>
        /// Um erro de rede (timeout, sem conexão) no refresh mantém a sessão ativa
        /// </summary>
        private static bool IsNetworkError(string? message) =>
            message != null &&
            (message.Contains("conexão", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("rede", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("network", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("timeout", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Obtém a data de expiração do token JWT
        /// </summary>
        private DateTime GetTokenExpiration(string token)
        {
            // An empty token is treated as expiring now, so comparisons against it count it as
            // already expired.
            if (string.IsNullOrEmpty(token))
                return DateTime.UtcNow;

            try
            {
                // Parse JWT para obter exp claim
                var handler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
                // ReadJwtToken only decodes the token and checks no signature; malformed input
                // throws, and the catch turns that into the 24-hour default.
                var jwtToken = handler.ReadJwtToken(token);
                var expClaim = jwtToken.Claims.FirstOrDefault(c => c.Type == "exp");

                if (expClaim != null && long.TryParse(expClaim.Value, out long exp))
                {
                    // The exp claim is seconds since the Unix epoch, converted here to a UTC
                    // DateTime.
                    var expDate = DateTimeOffset.FromUnixTimeSeconds(exp);
                    return expDate.UtcDateTime;
                }

                // Se não conseguir parsear, assume 24h
                return DateTime.UtcNow.AddHours(24);
            }
            catch
            {
                // Fallback: assume 24h
                return DateTime.UtcNow.AddHours(24);
            }
        }

        /// <summary>
        /// Atualiza os dados do usuário na sessão
        /// </summary>
        public async Task<bool> UpdateUserDataAsync(ApiService.UserData userData)
        {
            // Returns false with no session or no data; nothing is written.
            if (_currentSession == null || userData == null)
                return false;

            try
            {
                using var db = new AppDbContext();
                // Loaded by Id because _currentSession may belong to a disposed context and cannot
                // be saved through this one.
                var session = await db.AuthSessions.FindAsync(_currentSession.Id);
                
                if (session != null)
                {
                    session.IsAdmin = userData.IsAdmin;
                    session.Stability = userData.Stability;
                    session.AutoMode = userData.AutoMode;
                    session.Minimized = userData.Minimized;
                    session.UseMultipath = userData.UseMultipath;
                    session.UseWinDivert = userData.UseWinDivert;
                    session.UseEngardeBond = userData.UseEngardeBond;
                    session.AllowMultiLeg = userData.AllowMultiLeg;
                    session.UserAvatarUrl = userData.AvatarUrl;
                    session.UserFirstName = userData.FirstName;
                    session.UserName = userData.Name;

                    await db.SaveChangesAsync();

                    // The same values are copied onto the in-memory object because it is a
                    // different instance from the row just saved.
                    _currentSession.IsAdmin = userData.IsAdmin;
                    _currentSession.Stability = userData.Stability;
                    _currentSession.AutoMode = userData.AutoMode;
                    _currentSession.Minimized = userData.Minimized;
                    _currentSession.UseMultipath = userData.UseMultipath;
                    _currentSession.UseWinDivert = userData.UseWinDivert;
                    _currentSession.UseEngardeBond = userData.UseEngardeBond;
                    _currentSession.AllowMultiLeg = userData.AllowMultiLeg;
                    _currentSession.UserAvatarUrl = userData.AvatarUrl;
                    _currentSession.UserFirstName = userData.FirstName;
                    _currentSession.UserName = userData.Name;

                    return true;
                }
                // The row was not found, so neither the database nor the in-memory session
                // changed.
                return false;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Erro ao atualizar dados do usuário: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Obtém o nome do usuário atual
        /// </summary>
        public string GetUserName()
        {
            // Returns the first name, not the full name, and the Portuguese word for user when no
            // session is held.
            return _currentSession?.UserFirstName ?? "Usuário";
        }

        /// <summary>
        /// Obtém o email do usuário atual
        /// </summary>
        public string GetUserEmail()
        {
            return _currentSession?.UserEmail ?? "";
        }

        /// <summary>
        /// Obtém o UUID do usuário atual
        /// </summary>
        public string GetUserUuid()
        {
            return _currentSession?.UserUuid ?? "";
        }

        /// <summary>
        /// Obtém a configuração de estabilidade do usuário
        /// </summary>
        public bool GetUserStability()
        {
            // Defaults to true when no session is held.
            return _currentSession?.Stability ?? true;
        }
    }
}
