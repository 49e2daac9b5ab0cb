/*
 * Keeps downloaded game icons as local files, one per game UUID, in an Assets/GameIcons folder
 * under the application's base directory. The constructor creates that folder.
 * DownloadAndCacheIconAsync builds a file name from the UUID and the URL's extension. It returns
 * an existing file without network access, or else fetches bytes through GameService and writes
 * them. GetCachedIconPath, RemoveCachedIcon and ClearAllCache find files by the "{uuid}.*"
 * pattern, so they match any extension. Every public method catches exceptions, logs them to the
 * console and reports failure as null or false instead of throwing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Avalonia.Threading;

namespace PriveVex.Services
{
    public class ImageCacheService
    {
        private readonly string _cacheDirectory;
        private readonly GameService _gameService;

        /// <summary>
        /// If folder creation fails the error is only logged, so later calls may fail and return
        /// null or false.
        /// </summary>
        public ImageCacheService(GameService gameService)
        {
            _gameService = gameService;
            
            // Diretório para cache de ícones
            _cacheDirectory = Path.Combine(AppContext.BaseDirectory, "Assets", "GameIcons");
            
            // Garante que o diretório existe
            EnsureCacheDirectoryExists();
        }

        /// <summary>
        /// Garante que o diretório de cache existe
        /// </summary>
        private void EnsureCacheDirectoryExists()
        {
            try
            {
                if (!Directory.Exists(_cacheDirectory))
                {
                    Directory.CreateDirectory(_cacheDirectory);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro ao criar diretório de cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Baixa e salva um ícone do jogo
        /// </summary>
        public async Task<string?> DownloadAndCacheIconAsync(string iconUrl, string gameUuid)
        {
            try
            {
                Console.WriteLine($"[ImageCache] Iniciando download: {iconUrl}");
                Console.WriteLine($"[ImageCache] UUID do jogo: {gameUuid}");
                Console.WriteLine($"[ImageCache] Diretório de cache: {_cacheDirectory}");
                
                // Extrai a extensão da URL (ex: .png, .jpg)
                var uri = new Uri(iconUrl);
                var extension = Path.GetExtension(uri.GetLeftPart(UriPartial.Path));
                Console.WriteLine($"[ImageCache] Extensão detectada: {extension}");
                
                if (string.IsNullOrEmpty(extension))
                    extension = ".png";

                // Nome do arquivo: UUID + extensão
                var fileName = $"{gameUuid}{extension}";
                // The existence check uses this exact extension, so an icon cached as .jpg is not
                // reused when the URL later ends in .png, and a second file is downloaded for the
                // same UUID.
                var localPath = Path.Combine(_cacheDirectory, fileName);
                
                Console.WriteLine($"[ImageCache] Caminho local: {localPath}");

                // Verifica se já existe em cache
                if (File.Exists(localPath))
                {
                    Console.WriteLine($"[ImageCache] Ícone já existe em cache: {localPath}");
                    return localPath;
                }

                Console.WriteLine($"[ImageCache] Ícone não está em cache, baixando...");

                // Baixa o ícone
                var iconData = await _gameService.DownloadGameIconAsync(iconUrl);
                
                // A null or empty download counts as failure and nothing is written, so a later
                // call for the same UUID tries the download again.
                if (iconData == null || iconData.Length == 0)
                {
                    Console.WriteLine($"[ImageCache] Falha ao baixar ícone: {iconUrl}");
                    return null;
                }

                Console.WriteLine($"[ImageCache] Ícone baixado: {iconData.Length} bytes");

                // Salva no cache
                await File.WriteAllBytesAsync(localPath, iconData);
                
                Console.WriteLine($"[ImageCache] Ícone salvo em: {localPath}");
                
                return localPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ImageCache] Erro ao baixar/salvar ícone: {ex.Message}");
                Console.WriteLine($"[ImageCache] Stack trace: {ex.StackTrace}");
                // Any exception, including a malformed URL or a failed write, yields null.
                return null;
            }
        }

        /// <summary>
        /// Busca ícone em cache
        /// </summary>
        public string? GetCachedIconPath(string gameUuid)
        {
            // If the cache folder is missing, GetFiles throws and the catch returns null.
            try
            {
                // Tenta encontrar qualquer extensão de imagem
                var files = Directory.GetFiles(_cacheDirectory, $"{gameUuid}.*");
                
                if (files.Length > 0)
                {
                    // When one UUID has files with several extensions, which one comes first
                    // depends on the order GetFiles returns.
                    return files[0];
                }
                
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro ao buscar ícone em cache: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Remove ícone em cache
        /// </summary>
        public bool RemoveCachedIcon(string gameUuid)
        {
            try
            {
                var files = Directory.GetFiles(_cacheDirectory, $"{gameUuid}.*");
                
                foreach (var file in files)
                {
                    File.Delete(file);
                }
                
                // Returns true also when no file matched. It returns false only if listing or a
                // deletion threw, and some files may already have been deleted by then.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro ao remover ícone: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Limpa todo o cache de ícones
        /// </summary>
        public bool ClearAllCache()
        {
            try
            {
                if (Directory.Exists(_cacheDirectory))
                {
                    // The recursive delete also removes subfolders. The folder is recreated at
                    // once so later downloads can write into it. If the folder was already
                    // missing, it is not created here and the call still returns true.
                    Directory.Delete(_cacheDirectory, true);
                    EnsureCacheDirectoryExists();
                }
                
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro ao limpar cache de ícones: {ex.Message}");
                return false;
            }
        }
    }
}
