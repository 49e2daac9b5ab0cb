/*
 * Sets up an Entity Framework Core context over a SQLite file with one table of SisGameCache rows,
 * each requiring a Uuid and a Name, and allowing each Uuid only once.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using PriveVex.Models;

namespace PriveVex.Data;

public class GameDbContext : DbContext
{
    public DbSet<SisGameCache> Games { get; set; } = null!;

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Built from the application base directory, so the file's location does not depend on the
        // process's current working directory.
        string dbPath = Path.Combine(AppContext.BaseDirectory, "Data", "games.db");
        optionsBuilder.UseSqlite($"Data Source={dbPath}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<SisGameCache>(entity =>
        {
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Uuid).IsRequired();
            entity.Property(e => e.Name).IsRequired();
            // Saving a second row with a Uuid that is already stored makes SaveChanges throw.
            entity.HasIndex(e => e.Uuid).IsUnique();
        });
    }
}
