using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PriveVex.Models;

namespace PriveVex.Services
{
    /// <summary>
    /// Gerenciador central de jogos - integra cache + API
    /// </summary>
    public class GameManagerService
    {
        private readonly GameService _gameService;
        private readonly GameRepository _gameRepository;
        private readonly ImageCacheService _imageCacheService;

        public GameManagerService(string? authToken = null)
        {
            _gameService = new GameService(authToken);
            _gameRepository = new GameRepository();
            _imageCacheService = new ImageCacheService(_gameService);
        }

        public void SetAuthToken(string token)
        {
            _gameService.SetAuthToken(token);
        }

        /// <summary>
        /// Carrega jogos - estratégia inteligente
        /// 1. Se forçar refresh ou cache vazio/antigo, busca da API e salva no cache
        /// 2. Retorna os jogos do cache
        /// </summary>
        public async Task<List<SisGame>> LoadGamesAsync(bool forceRefresh = false)
        {
            try
            {
                // Se não forçar refresh, verifica se o cache precisa ser atualizado
                bool needsUpdate = forceRefresh;
                // When forceRefresh is true the staleness query is skipped entirely and the API is
                // always hit.
                if (!needsUpdate)
                {
                    needsUpdate = await _gameRepository.NeedsCacheUpdateAsync();
                }

                // Busca da API e atualiza cache
                if (needsUpdate)
                {
                    System.Console.WriteLine("Atualizando cache de jogos da API...");
                    // RefreshGamesFromApiAsync catches its own errors, so a failed or empty fetch
                    // still falls through to returning whatever the cache already holds, which may
                    // be stale or empty.
                    await RefreshGamesFromApiAsync();
                }
                
                // Retorna do cache
                var games = await _gameRepository.GetAllCachedGamesAsync();
                System.Console.WriteLine($"{games.Count} jogos carregados do cache");
                return games;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erro ao carregar jogos: " + ex.Message);
                // Callers always get a list, never null; an exception is reported as an empty
                // catalogue.
                return new List<SisGame>();
            }
        }

        /// <summary>
        /// Atualiza cache com dados da API
        /// </summary>
        private async Task RefreshGamesFromApiAsync()
        {
            try
            {
                // Busca todos os jogos da API
                var games = await _gameService.GetAllGamesAsync();
                
                // A null or empty API result returns without touching the cache, so existing rows
                // survive a backend outage.
                if (games == null || games.Count == 0)
                {
                    System.Console.WriteLine("Nenhum jogo retornado da API");
                    return;
                }

                System.Console.WriteLine($"{games.Count} jogos recebidos da API");

                // Salva cada jogo no cache com ícone local
                foreach (var game in games)
                {
                    // Null here tells SaveGameAsync to keep any icon path already stored for this
                    // game.
                    string? localIconPath = null;
                    
                    // Se tem URL do ícone, faz download e salva
                    if (!string.IsNullOrEmpty(game.GameLogoUrl))
                    {
                        // Icons are downloaded one game at a time, so refresh time grows with the
                        // catalogue size.
                        localIconPath = await _imageCacheService.DownloadAndCacheIconAsync(
                            game.GameLogoUrl, 
                            game.Uuid
                        );
                    }

                    // Each game is committed on its own; if the loop throws midway, earlier games
                    // are already saved with a fresh CachedAt and the rest keep their old rows.
                    await _gameRepository.SaveGameAsync(game, localIconPath);
                }

                System.Console.WriteLine("Cache de jogos atualizado com sucesso");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erro ao atualizar cache da API: " + ex.Message);
            }
        }

        /// <summary>
        /// Carrega jogo completo com rotas (para dashboard)
        /// </summary>
        public async Task<SisGame?> LoadGameWithRoutesAsync(string uuid)
        {
            try
            {
                // Busca direto da API para pegar rotas atualizadas
                var game = await _gameService.GetGameByUuidAsync(uuid, includeRoutes: true);
                
                if (game == null)
                {
                    System.Console.WriteLine("Jogo " + uuid + " não encontrado na API");
                    return null;
                }

                // Preserva o caminho do ícone local do cache
                var cachedGame = await _gameRepository.GetGameByUuidAsync(uuid);
                // The API copy has no local icon path, so the cached one is carried over; only the
                // icon path is copied, not IsOptimized.
                if (cachedGame != null && !string.IsNullOrEmpty(cachedGame.LocalIconPath))
                {
                    game.LocalIconPath = cachedGame.LocalIconPath;
                }

                return game;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erro ao carregar jogo com rotas: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Atualiza estado de otimização de um jogo
        /// </summary>
        public async Task<bool> UpdateGameOptimizationAsync(string uuid, bool isOptimized)
        {
            // Returns false when the game is not in the cache, since the flag lives only in the
            // local database.
            return await _gameRepository.UpdateGameOptimizationAsync(uuid, isOptimized);
        }

        /// <summary>
        /// Limpa cache e força atualização completa
        /// </summary>
        public async Task<bool> ForceRefreshCacheAsync()
        {
            try
            {
                System.Console.WriteLine("Limpando cache de jogos...");
                // The cache is emptied before fetching, so if the API then fails the cache stays
                // empty until the next successful refresh.
                await _gameRepository.ClearCacheAsync();
                _imageCacheService.ClearAllCache();
                
                System.Console.WriteLine("Cache limpo. Buscando jogos da API...");
                await RefreshGamesFromApiAsync();
                
                System.Console.WriteLine("Atualização forçada concluída!");
                // RefreshGamesFromApiAsync swallows its own failures, so success is read from the
                // emptied cache: true only when the refresh put games back into it.
                return (await _gameRepository.GetAllCachedGamesAsync()).Count > 0;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erro ao forçar atualização: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Unlike ForceRefreshCacheAsync, this does not refetch; the next LoadGamesAsync sees an
        /// empty table and refreshes then.
        /// </summary>
        public async Task ClearAllCacheAsync()
        {
            await _gameRepository.ClearCacheAsync();
            _imageCacheService.ClearAllCache();
        }
    }
}
