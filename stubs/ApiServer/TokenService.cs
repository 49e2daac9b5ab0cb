// STAND-IN: part of stubs/ApiServer, a stand-in of the program's backend and of Google's sign-in
// endpoints. Issues and checks the HS256 JWTs: the backend's access/refresh tokens and the id
// tokens of the sign-in stand-in (another issuer and audience, so one can never pass as the other).
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace ApiServer;

internal sealed class TokenService
{
    private const string TokenUseClaim = "token_use";
    private const string BackendAudience = "api";

    private readonly JwtSeed _jwt;
    private readonly GoogleSignInSeed _google;
    private readonly SymmetricSecurityKey _key;
    private readonly JwtSecurityTokenHandler _handler = new() { MapInboundClaims = false };

    public TokenService(JwtSeed jwt, GoogleSignInSeed google)
    {
        _jwt = jwt;
        _google = google;
        _key = new SymmetricSecurityKey(Convert.FromBase64String(jwt.SigningKey));
    }

    public string IssueAccessToken(string userUuid, string email)
        => Issue(_jwt.Issuer, BackendAudience, TimeSpan.FromMinutes(_jwt.AccessTokenMinutes),
            new Claim(JwtRegisteredClaimNames.Sub, userUuid),
            new Claim(JwtRegisteredClaimNames.Email, email),
            new Claim(TokenUseClaim, "access"));

    public string IssueRefreshToken(string userUuid)
        => Issue(_jwt.Issuer, BackendAudience, TimeSpan.FromDays(_jwt.RefreshTokenDays),
            new Claim(JwtRegisteredClaimNames.Sub, userUuid),
            new Claim(TokenUseClaim, "refresh"));

    public string IssueGoogleIdToken(string subject, string email, string? name)
        => Issue(_google.Issuer, _google.ClientId, TimeSpan.FromHours(1),
            new Claim(JwtRegisteredClaimNames.Sub, subject),
            new Claim(JwtRegisteredClaimNames.Email, email),
            new Claim("email_verified", "true", ClaimValueTypes.Boolean),
            new Claim(JwtRegisteredClaimNames.Name, name ?? email));

    /// <summary>User uuid of a valid, unexpired access token; null otherwise.</summary>
    public string? ValidateAccessToken(string? token)
        => Validate(token, _jwt.Issuer, BackendAudience, "access")?.FindFirst(JwtRegisteredClaimNames.Sub)?.Value;

    public string? ValidateRefreshToken(string? token)
        => Validate(token, _jwt.Issuer, BackendAudience, "refresh")?.FindFirst(JwtRegisteredClaimNames.Sub)?.Value;

    /// <summary>E-mail of a valid id token issued by the sign-in stand-in; null otherwise.</summary>
    public string? ValidateGoogleIdToken(string? token)
        => Validate(token, _google.Issuer, _google.ClientId, null)?.FindFirst(JwtRegisteredClaimNames.Email)?.Value;

    private string Issue(string issuer, string audience, TimeSpan lifetime, params Claim[] claims)
    {
        var now = DateTime.UtcNow;
        var all = claims.Append(new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N")));
        var token = new JwtSecurityToken(issuer, audience, all, now, now + lifetime,
            new SigningCredentials(_key, SecurityAlgorithms.HmacSha256));
        return _handler.WriteToken(token);
    }

    private ClaimsPrincipal? Validate(string? token, string issuer, string audience, string? tokenUse)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            var principal = _handler.ValidateToken(token, new TokenValidationParameters
            {
                ValidIssuer = issuer,
                ValidAudience = audience,
                IssuerSigningKey = _key,
                ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 },
                ClockSkew = TimeSpan.Zero,
                RequireExpirationTime = true
            }, out _);
            if (tokenUse != null && principal.FindFirst(TokenUseClaim)?.Value != tokenUse)
                return null;
            return principal;
        }
        catch (Exception)
        {
            // Bad signature, wrong issuer/audience, expired or malformed: all are an unknown token.
            return null;
        }
    }
}
