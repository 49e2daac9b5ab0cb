using System.IO;
using Microsoft.EntityFrameworkCore;
using PriveVex.Models;

namespace PriveVex.Data;

/// <summary>
/// Local session store: a SQLite file in the per-user folder (App.ConfigDir), which an update of the install folder
/// leaves alone.
/// </summary>
public class AppDbContext : DbContext
{
    public DbSet<AuthSession> AuthSessions { get; set; } = null!;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        optionsBuilder.UseSqlite($"Data Source={Path.Combine(App.ConfigDir, "auth.db")}");
    }

    public void EnsureDatabaseCreated() => Database.EnsureCreated();
}
