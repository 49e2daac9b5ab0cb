using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Collections.Specialized;

namespace PriveVex.Services
{
    /// <summary>
    /// Serviço para autenticação Google OAuth via navegador
    /// </summary>
    public class GoogleOAuthService
    {
        // Credenciais OAuth 2.0 (Client ID/Secret para Desktop Application)
        private const string CLIENT_ID = "YOUR_GOOGLE_CLIENT_ID";
        /// <summary>
        /// Sent only in the token exchange, never in the browser URL.
        /// </summary>
        private const string CLIENT_SECRET = "YOUR_GOOGLE_CLIENT_SECRET";
        
        // PRIVEVEX_GOOGLE_OAUTH_URL troca os dois endpoints por {base}/auth e {base}/token (serviço local de testes).
        private static readonly string? GOOGLE_OAUTH_BASE = Environment.GetEnvironmentVariable("PRIVEVEX_GOOGLE_OAUTH_URL")?.TrimEnd('/');
        private static readonly string GOOGLE_AUTH_URL = string.IsNullOrEmpty(GOOGLE_OAUTH_BASE) ? "https://accounts.google.com/o/oauth2/v2/auth" : GOOGLE_OAUTH_BASE + "/auth";
        private static readonly string GOOGLE_TOKEN_URL = string.IsNullOrEmpty(GOOGLE_OAUTH_BASE) ? "https://oauth2.googleapis.com/token" : GOOGLE_OAUTH_BASE + "/token";
        
        /// <summary>
        /// Listener, redirect URI and state are instance fields, so one instance must not run two
        /// AuthenticateAsync calls at once.
        /// </summary>
        private HttpListener? _httpListener;
        private string _redirectUri = "";
        private string _state = "";
        
        // Portas candidatas para o servidor OAuth local. Multiusuário em sessões remotas
        // (RDP/TeamViewer) não compartilha porta — senão o segundo usuário ficaria
        // carregando pra sempre.
        private static readonly int[] CANDIDATE_PORTS = { 51234, 52345, 53456, 54567, 55678, 56789, 57890 };
        
        /// <summary>
        /// Inicia o fluxo de autenticação Google em um navegador
        /// Retorna o ID Token recebido do Google
        /// </summary>
        /// <returns>ID Token ou null se falhar</returns>
        public async Task<string?> AuthenticateAsync()
        {
            try
            {
                // Inicia servidor HTTP local escutando em uma porta livre entre as candidatas
                if (!TryStartHttpListener())
                {
                    Console.WriteLine("[GoogleOAuth] Erro: Não foi possível encontrar uma porta disponível");
                    return null;
                }

                Console.WriteLine($"[GoogleOAuth] Servidor HTTP iniciado em: {_redirectUri}");

                // Monta URL de autorização; o state aleatório volta no callback e prova que ele é deste login
                _state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                var authUrl = BuildAuthorizationUrl();
                
                // Abre navegador com a URL de autorização
                OpenBrowser(authUrl);

                // Aguarda callback do Google (com timeout de 2 minutos)
                // Configura timeout para não ficar carregando infinitamente
                var contextTask = _httpListener!.GetContextAsync();
                // The two-minute limit keeps the login from waiting forever when the user closes
                // the browser tab.
                var timeoutTask = Task.Delay(TimeSpan.FromMinutes(2));
                
                var completedTask = await Task.WhenAny(contextTask, timeoutTask);
                
                if (completedTask == timeoutTask)
                {
                    Console.WriteLine("[GoogleOAuth] Timeout: Usuário não completou o login em 2 minutos");
                    return null;
                }

                // contextTask has already completed here; awaiting it rethrows any listener error
                // into the catch below.
                var context = await contextTask;
                var response = context.Response;
                var request = context.Request;

                // Obtém o código de autorização da query string
                var code = request.QueryString["code"];
                
                // When the user denies consent, the callback arrives without a code, and the
                // browser still gets an error page. A code without this sign-in's state was not
                // asked for here and is not exchanged.
                if (string.IsNullOrEmpty(code) || request.QueryString["state"] != _state)
                {
                    await SendResponseToUser(response, "Erro: Código de autorização não recebido");
                    return null;
                }

                // Troca o código por tokens (Code Exchange)
                var idToken = await ExchangeCodeForTokenAsync(code);
                
                // The browser page is sent only after the token exchange, so the user sees the
                // real outcome.
                if (!string.IsNullOrEmpty(idToken))
                {
                    await SendResponseToUser(response, "Login realizado com sucesso! Você pode fechar esta janela.");
                    return idToken;
                }
                else
                {
                    await SendResponseToUser(response, "Erro ao obter token de autenticação");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GoogleOAuth] Erro na autenticação: " + ex.Message);
                return null;
            }
            finally
            {
                // This runs on every path, including timeout and no free port, and frees the port
                // for the next attempt.
                _httpListener?.Stop();
                _httpListener?.Close();
            }
        }

        /// <summary>
        /// Tenta subir o HttpListener testando cada porta candidata até alguma estar livre.
        /// </summary>
        /// <returns>True se conseguiu subir algum listener</returns>
        private bool TryStartHttpListener()
        {
            // Ports are tried in the listed order and the first that starts wins; the chosen port
            // fixes _redirectUri for the rest of the flow.
            foreach (var port in CANDIDATE_PORTS)
            {
                try
                {
                    // A fresh listener is made per attempt because a listener that failed to start
                    // is closed and discarded.
                    _httpListener = new HttpListener();
                    _redirectUri = $"http://localhost:{port}/callback";
                    // HttpListener prefixes must end with a slash, so one is appended to the
                    // redirect URI.
                    _httpListener.Prefixes.Add(_redirectUri + "/");
                    _httpListener.Start();
                    return true;
                }
                catch (HttpListenerException)
                {
                    // porta ocupada (outra instância / outro usuário) — tenta a próxima
                    _httpListener?.Close();
                    _httpListener = null;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[GoogleOAuth] Erro ao tentar porta {port}: {ex.Message}");
                    _httpListener?.Close();
                    _httpListener = null;
                }
            }
            // False only when all seven candidate ports failed.
            return false;
        }

        /// <summary>
        /// Monta URL de autorização do Google OAuth
        /// </summary>
        private string BuildAuthorizationUrl()
        {
            // Scopes are space-separated in a single value; access_type offline together with
            // prompt consent asks Google to return a refresh token.
            var queryParams = new NameValueCollection
            {
                // Parâmetros obrigatórios
                { "client_id", CLIENT_ID },
                { "redirect_uri", _redirectUri },
                { "response_type", "code" },
                { "state", _state },
                { "scope", "openid email profile" },  // Escopos necessários
                
                // Parâmetros opcionais/recomendados
                { "access_type", "offline" },  // Para receber refresh token
                { "prompt", "consent" }  // Sempre mostrar tela de consentimento
            };

            // Only values are escaped; keys are fixed literals. For example, the redirect URI
            // becomes http%3A%2F%2Flocalhost%3A51234%2Fcallback.
            var queryString = string.Join("&", 
                Array.ConvertAll(queryParams.AllKeys, 
                    key => $"{key}={Uri.EscapeDataString(queryParams[key] ?? "")}"));

            return GOOGLE_AUTH_URL + "?" + queryString;
        }

        /// <summary>
        /// Troca o authorization code por tokens (Server-Side Code Exchange)
        /// </summary>
        private async Task<string?> ExchangeCodeForTokenAsync(string authorizationCode)
        {
            try
            {
                using var httpClient = new HttpClient();
                
                // redirect_uri must be exactly the one sent in the authorization request, so the
                // stored _redirectUri is reused.
                var tokenRequest = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string, string>("code", authorizationCode),
                    new System.Collections.Generic.KeyValuePair<string, string>("client_id", CLIENT_ID),
                    new System.Collections.Generic.KeyValuePair<string, string>("client_secret", CLIENT_SECRET),
                    new System.Collections.Generic.KeyValuePair<string, string>("redirect_uri", _redirectUri),
                    new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "authorization_code")
                });

                var response = await httpClient.PostAsync(GOOGLE_TOKEN_URL, tokenRequest);
                
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    Console.WriteLine($"[GoogleOAuth] Erro ao trocar code por token: {errorContent}");
                    return null;
                }

                var responseBody = await response.Content.ReadAsStringAsync();
                // No naming policy is passed, so the JsonPropertyName attributes map Google's
                // snake_case fields.
                var tokenResponse = JsonSerializer.Deserialize<GoogleTokenResponse>(responseBody);

                // Retorna o ID Token (contém informações do usuário)
                return tokenResponse?.IdToken;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GoogleOAuth] Erro ao trocar code por token: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Envia resposta HTML para o usuário no navegador
        /// </summary>
        private async Task SendResponseToUser(HttpListenerResponse response, string message)
        {
            var html = $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='utf-8'>
    <title>DorneTix - Login</title>
    <style>
        body {{
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
            background: linear-gradient(135deg, #022C43 0%, #13618A 100%);
            display: flex;
            justify-content: center;
            align-items: center;
            height: 100vh;
            margin: 0;
        }}
        .container {{
            background: white;
            padding: 40px;
            border-radius: 10px;
            box-shadow: 0 4px 6px rgba(0,0,0,0.1);
            text-align: center;
            max-width: 400px;
        }}
        h1 {{
            color: #3090A1;
            margin-bottom: 20px;
        }}
        p {{
            color: #666;
            font-size: 16px;
        }}
    </style>
</head>
<body>
    <div class='container'>
        <h1>DorneTix</h1>
        <p>{message}</p>
    </div>
</body>
</html>";

            // ContentLength64 is set from the UTF-8 byte count, not the character count, so
            // multi-byte text in the message is not cut off.
            var buffer = Encoding.UTF8.GetBytes(html);
            response.ContentLength64 = buffer.Length;
            response.ContentType = "text/html; charset=utf-8";
            await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
            // Closing the output stream completes the response, and the browser stops loading only
            // after this.
            response.OutputStream.Close();
        }

        /// <summary>
        /// Abre o navegador padrão do usuário
        /// </summary>
        private void OpenBrowser(string url)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser; with
                // false, .NET tries to run it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GoogleOAuth] Erro ao abrir navegador: {ex.Message}");
            }
        }

        /// <summary>
        /// Resposta da troca de código por token do Google OAuth 2.0
        /// </summary>
        private class GoogleTokenResponse
        {
            /// <summary>
            /// Only IdToken is read by this class; the other fields exist only for deserialization.
            /// </summary>
            [JsonPropertyName("access_token")]
            public string AccessToken { get; set; }

            [JsonPropertyName("id_token")]
            public string IdToken { get; set; }

            [JsonPropertyName("refresh_token")]
            public string RefreshToken { get; set; }

            [JsonPropertyName("expires_in")]
            public int ExpiresIn { get; set; }

            [JsonPropertyName("token_type")]
            public string TokenType { get; set; }
        }
    }
}
