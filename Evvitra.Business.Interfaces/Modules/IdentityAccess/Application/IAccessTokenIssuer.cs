/*
 * Issues an access token for a subject, using a session id and an issue time that the caller
 * supplies.
 */
namespace Evvitra.Modules.IdentityAccess.Application;

public interface IAccessTokenIssuer
{
    IssuedAccessToken Issue(
        AccessTokenSubject subject,
        Guid sessionId,
        DateTime issuedAtUtc);
}
