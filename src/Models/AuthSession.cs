namespace PriveVex.Models;

/// <summary>
/// A signed-in session kept in the local database (AppDbContext) so the next start can restore it.
/// </summary>
public class AuthSession
{
    public long Id { get; set; }
    public string Token { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTime TokenExpiresAt { get; set; }
    public DateTime RefreshTokenExpiresAt { get; set; }
    public string UserUuid { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? UserFirstName { get; set; }
    public string? UserAvatarUrl { get; set; }
    public bool EmailActived { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastRefreshedAt { get; set; }
    /// <summary>
    /// Permissions and groups are stored as JSON text; "[]" keeps a fresh row a valid empty array.
    /// </summary>
    public string PermissionsJson { get; set; } = "[]";
    public string UserGroupsJson { get; set; } = "[]";
    public bool IsAdmin { get; set; }
    public bool Stability { get; set; }
    public bool AutoMode { get; set; }
    public bool Minimized { get; set; }
    public bool UseMultipath { get; set; }
    public bool UseWinDivert { get; set; }
    public bool UseEngardeBond { get; set; }
    public bool AllowMultiLeg { get; set; }
    public bool IsActive { get; set; }
}
