/*
 * Signs access tokens with HMAC-SHA256 and builds matching validation parameters from the same
 * key, issuer and audience. The constructor reads the Jwt settings once and throws
 * InvalidOperationException if any is missing or invalid. Issue writes the subject, session,
 * subscriber, role, optional branch and the role's permissions into claims.
 * BuildValidationParameters accepts only that algorithm, issuer and audience, and requires an
 * expiry.
 */
using System.Globalization;
using System.Security.Claims;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Security;

/// <summary>
/// Emite el JWT de acceso tenant que leen BearerSessionValidator y HttpSecurityAuditContext.
/// </summary>
public sealed class JwtTokenService : IAccessTokenIssuer
{
    /// <summary>
    /// The limit is measured in UTF-8 bytes, so a 32-character ASCII key passes and a 31-character
    /// one fails.
    /// </summary>
    private const int MinimumKeyBytes = 32;
    private readonly SymmetricSecurityKey _key;
    private readonly string _issuer;
    private readonly string _audience;
    private readonly TimeSpan _lifetime;
    private readonly JsonWebTokenHandler _handler = new();

    public JwtTokenService(IConfiguration configuration)
    {
        var key = configuration["Jwt:Key"];
        if (string.IsNullOrWhiteSpace(key) || Encoding.UTF8.GetByteCount(key) < MinimumKeyBytes)
            throw new InvalidOperationException($"Jwt:Key es obligatoria y debe tener al menos {MinimumKeyBytes} bytes.");
        _issuer = Required(configuration, "Jwt:Issuer");
        _audience = Required(configuration, "Jwt:Audience");
        // A missing or non-numeric value falls back to 15 minutes, while an explicit 0 or negative
        // value is rejected.
        var minutes = int.TryParse(configuration["Jwt:AccessTokenMinutes"], out var configured) ? configured : 15;
        if (minutes < 1) throw new InvalidOperationException("Jwt:AccessTokenMinutes debe ser mayor que cero.");
        _lifetime = TimeSpan.FromMinutes(minutes);
        _key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key));
    }

    public IssuedAccessToken Issue(AccessTokenSubject subject, Guid sessionId, DateTime issuedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(subject);
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, subject.UserId.ToString(CultureInfo.InvariantCulture)),
            new(JwtRegisteredClaimNames.Sid, sessionId.ToString("N")),
            new("subscriber_id", subject.SubscriberId.ToString(CultureInfo.InvariantCulture)),
            new("role", subject.Role.ToString()),
            new("user_type", "tenant"),
        };
        if (subject.BranchId is { } branchId)
            claims.Add(new("branch_id", branchId.ToString(CultureInfo.InvariantCulture)));
        // Each permission of the role becomes its own "permission" claim, sorted ordinally so the
        // claim order is stable; PermissionAuthorizationHandler reads these.
        claims.AddRange(PredefinedRolePermissions.For(subject.Role).Order(StringComparer.Ordinal).Select(permission => new Claim("permission", permission)));

        // Example: issued at 10:00 with the 15-minute default, the token is valid from 10:00 and
        // expires at 10:15, and that expiry is returned with the token.
        var expiresAtUtc = issuedAtUtc.Add(_lifetime);
        var token = _handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = _issuer,
            Audience = _audience,
            IssuedAt = issuedAtUtc,
            NotBefore = issuedAtUtc,
            Expires = expiresAtUtc,
            Subject = new ClaimsIdentity(claims),
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.HmacSha256),
        });
        return new IssuedAccessToken(token, expiresAtUtc);
    }

    /// <summary>
    /// With validateLifetime false, the signature, issuer, audience and the presence of exp are
    /// still checked, but expired tokens pass. The 30-second skew accepts a token expiring at
    /// 10:15:00 until 10:15:30.
    /// </summary>
    public TokenValidationParameters BuildValidationParameters(bool validateLifetime) => new()
    {
        ValidateIssuer = true,
        ValidIssuer = _issuer,
        ValidateAudience = true,
        ValidAudience = _audience,
        ValidateIssuerSigningKey = true,
        IssuerSigningKey = _key,
        ValidAlgorithms = [SecurityAlgorithms.HmacSha256],
        ValidateLifetime = validateLifetime,
        RequireExpirationTime = true,
        ClockSkew = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// A whitespace-only value counts as missing.
    /// </summary>
    private static string Required(IConfiguration configuration, string key) =>
        string.IsNullOrWhiteSpace(configuration[key]) ? throw new InvalidOperationException($"{key} es obligatorio.") : configuration[key]!;
}
