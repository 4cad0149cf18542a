/*
 * Authenticates requests whose Authorization header has the form "Device <token>", validating the
 * token through IDeviceIdentityService. On success it builds a principal under this scheme's name
 * with user_type device and the device, credential, subscriber and branch id claims. An empty or
 * rejected token is written to the security audit sink before authentication fails. Headers with
 * any other prefix return NoResult, which leaves the request to other schemes.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evvitra.Modules.Audit.Application;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Infrastructure.Security;

public sealed class DeviceAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IDeviceIdentityService deviceIdentityService,
    ISecurityAuditSink audit) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    private const string Prefix = "Device ";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.FirstOrDefault();
        if (header?.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) != true)
            return AuthenticateResult.NoResult();

        // The token is whatever follows the prefix, trimmed, so "Device" followed only by spaces
        // leaves an empty token that is audited and rejected.
        var token = header[Prefix.Length..].Trim();
        if (token.Length == 0)
        {
            await RecordDeniedAsync("device_credential_invalid");
            return AuthenticateResult.Fail("La credencial Device no es válida.");
        }
        try
        {
            var identity = await deviceIdentityService.ValidateAsync(token, Context.RequestAborted);
            if (identity is null)
            {
                await RecordDeniedAsync("device_credential_invalid");
                return AuthenticateResult.Fail("La credencial Device no está vigente.");
            }
            var principal = new ClaimsPrincipal(new ClaimsIdentity(new[]
            {
                new Claim("user_type", "device"),
                new Claim("device_id", identity.DeviceId.ToString()),
                new Claim("device_credential_id", identity.CredentialId.ToString()),
                new Claim("subscriber_id", identity.SubscriberId.ToString()),
                new Claim("branch_id", identity.BranchId.ToString())
            }, Scheme.Name));
            return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
        }
        catch (Exception exception)
        {
            // A validation exception becomes a failed result instead of propagating. Only the
            // exception type name is logged, and no audit entry is written in this case.
            Logger.LogError("No fue posible validar la identidad del dispositivo. Tipo: {ExceptionType}", exception.GetType().Name);
            return AuthenticateResult.Fail("No fue posible validar la credencial Device.");
        }
    }

    /// <summary>
    /// Audit failures are caught and logged, so a failing sink cannot change the authentication
    /// outcome. The actor fields are null because no identity was established.
    /// </summary>
    private async Task RecordDeniedAsync(string reason)
    {
        try
        {
            await audit.AppendAsync(new SecurityAuditEvent(
                "device.authenticate",
                SecurityAuditOutcome.Denied,
                null,
                null,
                reason), Context.RequestAborted);
        }
        catch (Exception exception)
        {
            Logger.LogError("No fue posible conservar la denegación Device. Tipo: {ExceptionType}", exception.GetType().Name);
        }
    }
}
