/*
 * Fetches game data from the backend over HTTP and returns it as SisGame objects. Calls to the
 * backend go through a per-instance HttpClient that carries a Bearer token, set at construction or
 * later through SetAuthToken. Icon downloads use one shared client with no token. Each method logs
 * and returns null on a non-success status or an exception. JSON is read with case-insensitive
 * property names.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using PriveVex.Models;
using System.Text.Json;

namespace PriveVex.Services
{
    /// <summary>
    /// Serviço para buscar dados de jogos do backend
    /// </summary>
    public class GameService
    {
        /// <summary>
        /// Backend requests rely on this client's default Authorization header, so a header change
        /// applies to every later request from this instance.
        /// </summary>
        private readonly HttpClient _httpClient;
        private string? _authToken;
        
        // URL da API em produção
        private readonly string _baseUrl = ApiService.BaseUrl;

        public GameService(string? authToken = null)
        {
            _httpClient = new HttpClient();
            _authToken = authToken;
            
            // A null or empty token leaves the header unset, and requests go out unauthenticated
            // until SetAuthToken is called.
            if (!string.IsNullOrEmpty(_authToken))
            {
                _httpClient.DefaultRequestHeaders.Authorization = 
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _authToken);
            }
        }

        public void SetAuthToken(string token)
        {
            _authToken = token;
            // Replaces any earlier header rather than adding a second one.
            _httpClient.DefaultRequestHeaders.Authorization = 
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Busca todos os jogos do backend
        /// </summary>
        public async Task<List<SisGame>?> GetAllGamesAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync(_baseUrl + "/game/all");
                
                // A null result here is treated by GameManagerService the same as an empty list,
                // which leaves the cache unchanged.
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Erro ao buscar jogos: {response.StatusCode}");
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync();
                
                // Can also return null when the body is the JSON literal null.
                return JsonSerializer.Deserialize<List<SisGame>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exceção ao buscar jogos: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Busca um jogo específico por UUID com rotas
        /// </summary>
        public async Task<SisGame?> GetGameByUuidAsync(string uuid, bool includeRoutes = true)
        {
            try
            {
                // includeRoutes is sent in lower case, e.g. uuid "abc" gives /game/abc?route=true.
                var url = $"{_baseUrl}/game/{uuid}?route={includeRoutes.ToString().ToLower()}";
                
                var response = await _httpClient.GetAsync(url);
                
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine($"Erro ao buscar jogo {uuid}: {response.StatusCode}");
                    return null;
                }

                var json = await response.Content.ReadAsStringAsync();
                
                return JsonSerializer.Deserialize<SisGame>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exceção ao buscar jogo " + uuid + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Shared by all instances and never given an Authorization header, so the bearer token is
        /// not sent to icon URLs.
        /// </summary>
        private static readonly HttpClient _httpClientPublic = new();

        /// <summary>
        /// Baixa o ícone do jogo
        /// </summary>
        public async Task<byte[]?> DownloadGameIconAsync(string iconUrl)
        {
            try
            {
                Console.WriteLine("[GameService] Baixando ícone de: " + iconUrl);
                
                // Returns once the headers arrive; the body is read later, either as error text or
                // as bytes.
                var response = await _httpClientPublic.GetAsync(iconUrl, HttpCompletionOption.ResponseHeadersRead);
                
                Console.WriteLine("[GameService] Status da resposta: " + response.StatusCode);
                
                if (!response.IsSuccessStatusCode)
                {
                    Console.WriteLine("[GameService] Erro ao baixar ícone: " + response.StatusCode);
                    var content = await response.Content.ReadAsStringAsync();
                    Console.WriteLine("[GameService] Conteúdo do erro: " + content);
                    return null;
                }

                // The whole icon is buffered in memory before it is returned.
                var bytes = await response.Content.ReadAsByteArrayAsync();
                Console.WriteLine("[GameService] Ícone baixado com sucesso: " + bytes.Length + " bytes");
                return bytes;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[GameService] Exceção ao baixar ícone: " + ex.Message);
                Console.WriteLine("[GameService] Stack trace: " + ex.StackTrace);
                return null;
            }
        }
    }
}
