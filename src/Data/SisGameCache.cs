/*
 * Describes one cached game row as GameDbContext stores it, keyed by Id, with a required Uuid and
 * Name and optional Steam and icon fields.
 */
using System;

namespace PriveVex.Data;

public class SisGameCache
{
    public long Id { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string GameCode { get; set; } = string.Empty;
    public string? Codename { get; set; }
    public string ProcessNames { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string GameLogoUrl { get; set; } = string.Empty;
    public long? SteamAppId { get; set; }
    public string? LocalIconPath { get; set; }
    public bool Tcp { get; set; }
    /// <summary>
    /// New entries start with UDP on and TCP off unless the caller changes them.
    /// </summary>
    public bool Udp { get; set; } = true;
    public bool KernelAnticheat { get; set; }
    /// <summary>
    /// Stays DateTime.MinValue unless the caller assigns it.
    /// </summary>
    public DateTime CachedAt { get; set; }

    public bool IsOptimized { get; set; }
}
