/*
 * Keeps a local cache of SisGame records in a database reached through one GameDbContext, which
 * the constructor opens and makes sure exists before any other call. Rows are keyed by Uuid:
 * SaveGameAsync inserts or updates one game per call, and the read methods turn the stored
 * SisGameCache rows back into SisGame objects marked IsCached. The process-name list is stored as
 * one comma-joined string and split again on read. CachedAt drives NeedsCacheUpdateAsync, and
 * IsOptimized is kept across updates. Every method logs its failures and returns false, null, an
 * empty list or, for staleness, true rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PriveVex.Data;
using PriveVex.Models;

namespace PriveVex.Services
{
    /// <summary>
    /// Repositório para gerenciar cache de jogos
    /// </summary>
    public class GameRepository
    {
        private readonly GameDbContext _context;

        public GameRepository()
        {
            _context = new GameDbContext();
            EnsureDatabaseCreated();
        }

        private void EnsureDatabaseCreated()
        {
            try
            {
                // The Data folder under the application's base directory is created before the
                // database is touched.
                var dataFolder = System.IO.Path.Combine(AppContext.BaseDirectory, "Data");
                if (!System.IO.Directory.Exists(dataFolder))
                    System.IO.Directory.CreateDirectory(dataFolder);

                _context.Database.EnsureCreated();

                // Reading one row acts as a probe: if it throws, the stored schema is taken to no
                // longer match the model, and the whole database is dropped and rebuilt, losing
                // every cached game and IsOptimized flag; the empty table then makes
                // NeedsCacheUpdateAsync return true, so the next load fetches again.
                try { _ = _context.Games.FirstOrDefault(); }
                catch
                {
                    System.Console.WriteLine("[GameRepo] Schema desatualizado — recriando games.db...");
                    _context.Database.EnsureDeleted();
                    _context.Database.EnsureCreated();
                }
            }
            catch (Exception ex)
            {
                // Only logged: the constructor still returns, and later calls fall into their own
                // catch blocks.
                System.Console.WriteLine("Erro ao criar banco de dados: " + ex.Message);
            }
        }

        /// <summary>
        /// Salva ou atualiza jogo no cache
        /// </summary>
        public async Task<bool> SaveGameAsync(SisGame game, string? localIconPath = null)
        {
            try
            {
                // Upsert keyed on Uuid; Id is written only when a new row is inserted.
                var existing = await _context.Games
                    .FirstOrDefaultAsync(g => g.Uuid == game.Uuid);

                if (existing != null)
                {
                    // Atualiza
                    existing.GameCode      = game.GameCode;
                    existing.Codename      = game.Codename;
                    // Names are joined with commas, e.g. ["a.exe","b.exe"] is stored as
                    // "a.exe,b.exe"; a name that contains a comma comes back as two entries.
                    existing.ProcessNames  = string.Join(",", game.ProcessName);
                    existing.SteamAppId    = game.SteamAppId;
                    existing.Name = game.Name;
                    existing.GameLogoUrl = game.GameLogoUrl;
                    existing.Udp = game.Udp;
                    existing.Tcp = game.Tcp;
                    existing.KernelAnticheat = game.KernelAnticheat;
                    // A null localIconPath, e.g. when the icon download failed, keeps the icon
                    // path already cached instead of erasing it.
                    existing.LocalIconPath = localIconPath ?? existing.LocalIconPath;
                    // Refreshed on every save, because NeedsCacheUpdateAsync judges staleness by
                    // the newest CachedAt.
                    existing.CachedAt = DateTime.UtcNow;
                    
                    _context.Games.Update(existing);
                }
                else
                {
                    // Cria novo
                    var cached = new SisGameCache
                    {
                        Id           = game.Id,
                        Uuid         = game.Uuid,
                        GameCode     = game.GameCode,
                        Codename     = game.Codename,
                        ProcessNames = string.Join(",", game.ProcessName),
                        SteamAppId   = game.SteamAppId,
                        Name = game.Name,
                        GameLogoUrl = game.GameLogoUrl,
                        Udp = game.Udp,
                        Tcp = game.Tcp,
                        KernelAnticheat = game.KernelAnticheat,
                        LocalIconPath = localIconPath,
                        CachedAt = DateTime.UtcNow,
                        IsOptimized = false
                    };
                    
                    // IsOptimized starts false only here; the update branch never touches it, so
                    // the user's setting survives refreshes.
                    await _context.Games.AddAsync(cached);
                }

                // One SaveChanges per game, so a failure affects only that game, and the caller's
                // loop moves on.
                await _context.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erro ao salvar jogo: " + ex.Message);
                // The refused change leaves the shared context, else every later save would retry it.
                _context.ChangeTracker.Clear();
                return false;
            }
        }

        /// <summary>
        /// Busca todos os jogos do cache
        /// </summary>
        public async Task<List<SisGame>> GetAllCachedGamesAsync()
        {
            try
            {
                var cached = await _context.Games.ToListAsync();
                
                // An empty or null ProcessNames maps to an empty list, because splitting "" on
                // commas would give one empty name.
                return cached.Select(g => new SisGame
                {
                    Id = g.Id,
                    Uuid = g.Uuid,
                    GameCode = g.GameCode,
                    Codename = g.Codename,
                    ProcessName = string.IsNullOrEmpty(g.ProcessNames) ? new List<string>() : g.ProcessNames.Split(',').ToList(),
                    SteamAppId = g.SteamAppId,
                    Udp = g.Udp,
                    Tcp = g.Tcp,
                    KernelAnticheat = g.KernelAnticheat,
                    Name = g.Name,
                    GameLogoUrl = g.GameLogoUrl,
                    LocalIconPath = g.LocalIconPath,
                    IsOptimized = g.IsOptimized,
                    IsCached = true
                }).ToList();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erro ao buscar jogos em cache: " + ex.Message);
                return new List<SisGame>();
            }
        }

        /// <summary>
        /// Busca jogo específico por UUID
        /// </summary>
        public async Task<SisGame?> GetGameByUuidAsync(string uuid)
        {
            try
            {
                var game = await _context.Games
                    .FirstOrDefaultAsync(g => g.Uuid == uuid);
                
                if (game == null)
                    return null;

                // Rebuilt from the row, like the list read, with IsCached set to mark the object
                // as coming from the local cache.
                return new SisGame
                {
                    Id = game.Id,
                    Uuid = game.Uuid,
                    GameCode = game.GameCode,
                    ProcessName = string.IsNullOrEmpty(game.ProcessNames) ? new List<string>() : game.ProcessNames.Split(',').ToList(),
                    SteamAppId = game.SteamAppId,
                    Udp = game.Udp,
                    Tcp = game.Tcp,
                    KernelAnticheat = game.KernelAnticheat,
                    Name = game.Name,
                    GameLogoUrl = game.GameLogoUrl,
                    LocalIconPath = game.LocalIconPath,
                    IsOptimized = game.IsOptimized,
                    IsCached = true
                };
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erro ao buscar jogo " + uuid + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Atualiza estado de otimização
        /// </summary>
        public async Task<bool> UpdateGameOptimizationAsync(string uuid, bool isOptimized)
        {
            try
            {
                var game = await _context.Games
                    .FirstOrDefaultAsync(g => g.Uuid == uuid);

                // Returns false for a Uuid that is not cached, so the flag can only be set once
                // the game has been saved.
                if (game == null)
                    return false;

                game.IsOptimized = isOptimized;
                // The row is tracked by the context, so changing the property is enough for
                // SaveChanges to write it.
                await _context.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erro ao atualizar otimização: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Verifica se cache está desatualizado (mais de 24h)
        /// </summary>
        public async Task<bool> NeedsCacheUpdateAsync()
        {
            try
            {
                // With no rows this yields default(DateTime), which the check below reads as an
                // empty cache.
                var lastCached = await _context.Games
                    .OrderByDescending(g => g.CachedAt)
                    .Select(g => g.CachedAt)
                    .FirstOrDefaultAsync();

                // Se não tem cache, precisa atualizar
                if (lastCached == default(DateTime))
                    return true;

                // Example: cached 25 hours ago gives 25 > 24, so true; exactly 24 hours gives
                // false.
                var age = DateTime.UtcNow - lastCached;
                return age.TotalHours > 24; // Cache válido por 24 horas
            }
            catch
            {
                // Any failure counts as stale, so the caller refetches rather than trusting a
                // cache it cannot read.
                return true; // Em caso de erro, atualiza o cache
            }
        }

        /// <summary>
        /// Limpa cache antigo
        /// </summary>
        public async Task ClearCacheAsync()
        {
            try
            {
                // Removes every row in one SaveChanges, including the IsOptimized flags.
                _context.Games.RemoveRange(_context.Games);
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Erro ao limpar cache: " + ex.Message);
            }
        }
    }
}
