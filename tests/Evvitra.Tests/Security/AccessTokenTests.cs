/*
 * Builds the API's security services in a bare container, with JWT settings from memory and one
 * fake covering session checks, device identity and the audit sink. The tests then check bearer
 * tokens from issuance through the Bearer scheme's validation and authorization policies. They
 * also cover the Device scheme, role permissions under both desktop and API evaluators, and the
 * opaque refresh and device token protectors. ValidateAsync uses the Bearer scheme's own handler
 * and parameters, so the checked claims are those the pipeline yields. Request-bound contexts are
 * resolved only after IHttpContextAccessor.HttpContext has been set.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.Infrastructure.Security;
using Evvitra.Modules.Audit.Application;
using Evvitra.Modules.Audit.Infrastructure;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Modules.IdentityAccess.Infrastructure;

namespace Evvitra.Tests.Security;

public sealed class AccessTokenTests : IDisposable
{
    /// <summary>
    /// Permission strings per role, joined with spaces. Manager repeats catalog.read and
    /// inventory.read, which appear in both Cashier and Warehouse. The comparisons use Contains, so
    /// the repeat does not matter.
    /// </summary>
    private const string Cashier = "catalog.read cash.operate sales.create inventory.read";
    private const string Warehouse = "catalog.read inventory.read inventory.adjust inventory.transfer purchasing.receive";
    private const string Manager = Cashier + " " + Warehouse + " catalog.manage customers.manage reports.read";

    /// <summary>
    /// The expected grants per role: Admin is Manager plus users.manage and branches.manage, 12
    /// distinct permissions in all.
    /// </summary>
    private static readonly Dictionary<UserRole, string> RoleTable = new()
    {
        [UserRole.Admin] = Manager + " users.manage branches.manage", [UserRole.Manager] = Manager,
        [UserRole.Cashier] = Cashier, [UserRole.Warehouse] = Warehouse,
    };

    /// <summary>
    /// A single instance is registered for three interfaces, so tests can read back the identity it
    /// was asked to validate.
    /// </summary>
    private readonly Sessions _sessions = new();
    private readonly ServiceProvider _provider;

    public AccessTokenTests()
    {
        // A 48-character key and a 10-minute lifetime; the lifetime matches the 9-to-10-minute
        // expiry range asserted below.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Jwt:Key"] = new string('k', 48), ["Jwt:Issuer"] = "evvitra", ["Jwt:Audience"] = "evvitra-api", ["Jwt:AccessTokenMinutes"] = "10",
        }).Build();
        _provider = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration)
            .AddSingleton<IOnlineSessionService>(_sessions).AddSingleton<IDeviceIdentityService>(_sessions).AddSingleton<ISecurityAuditSink>(_sessions)
            .AddApiTenantContext(configuration).AddApiAuthenticationTokenInfrastructure().AddApiDeviceIdentityInfrastructure()
            .AddApiSecurityAuditContext().AddIdentityAccessAuthorization()
            .BuildServiceProvider();
    }

    [Fact]
    public async Task Issued_jwt_passes_the_bearer_pipeline_with_the_claims_its_readers_expect()
    {
        var sessionId = Guid.NewGuid();
        using var scope = _provider.CreateScope();
        // The subject fields are user 7, subscriber 3 and branch 5, which reappear in the session,
        // tenant-user and audit identities asserted below.
        var issued = scope.ServiceProvider.GetRequiredService<IAccessTokenIssuer>()
            .Issue(new AccessTokenSubject(7, "ana", 3, 5, UserRole.Manager), sessionId, DateTime.UtcNow);
        // Expiry is about ten minutes from issuance, and the one-minute margin absorbs the time
        // the test takes.
        Assert.InRange(issued.ExpiresAtUtc - DateTime.UtcNow, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));

        var user = await ValidateAsync(issued.Token);
        // The sid claim carries the session id in "N" format, 32 hex digits without hyphens.
        Assert.Equal(sessionId.ToString("N"), user.FindFirst("sid")?.Value);
        Assert.Equal("tenant", user.FindFirst("user_type")?.Value);
        // The validator rebuilds the session identity from the claims and passes it to the fake,
        // which records it in Checked.
        Assert.True(await scope.ServiceProvider.GetRequiredService<BearerSessionValidator>().IsValidAsync(user));
        Assert.Equal(new AccessSessionIdentity(sessionId, 7, 3, 5, UserRole.Manager), _sessions.Checked);

        var authorization = scope.ServiceProvider.GetRequiredService<IAuthorizationService>();
        // Manager passes TenantManagement and catalog.manage but fails TenantAdmin and
        // users.manage, which RoleTable gives only to Admin.
        Assert.True((await authorization.AuthorizeAsync(user, "TenantManagement")).Succeeded);
        Assert.True((await authorization.AuthorizeAsync(user, PermissionPolicy.Name("catalog.manage"))).Succeeded);
        Assert.False((await authorization.AuthorizeAsync(user, "TenantAdmin")).Succeeded);
        Assert.False((await authorization.AuthorizeAsync(user, PermissionPolicy.Name("users.manage"))).Succeeded);

        // The tenant, tenant-user and audit contexts below read the user of this HttpContext.
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { User = user };
        Assert.Equal(3, scope.ServiceProvider.GetRequiredService<ITenantContext>().CurrentSubscriberId);
        Assert.Equal(new TenantUserIdentity(7, 3, 5), scope.ServiceProvider.GetRequiredService<ITenantUserContext>().Current);
        var audit = scope.ServiceProvider.GetRequiredService<ISecurityAuditContext>().Current;
        // The audit actor is the user, with its id as the string "7", subscriber 3, branch 5 and
        // no device.
        Assert.Equal((SecurityAuditActorKind.User, "7", 3, 5, (Guid?)null), (audit.ActorKind, audit.ActorId, audit.SubscriberId, audit.BranchId, audit.DeviceId));

        // An Admin with no branch gets no branch_id claim, yet still validates, with a null
        // BranchId in the recorded identity.
        var noBranch = await ValidateAsync(scope.ServiceProvider.GetRequiredService<IAccessTokenIssuer>()
            .Issue(new AccessTokenSubject(8, "eva", 3, null, UserRole.Admin), sessionId, DateTime.UtcNow).Token);
        Assert.Null(noBranch.FindFirst("branch_id"));
        Assert.True(await scope.ServiceProvider.GetRequiredService<BearerSessionValidator>().IsValidAsync(noBranch));
        Assert.Null(_sessions.Checked!.BranchId);

        // A five-character key makes the constructor throw.
        Assert.Throws<InvalidOperationException>(() => new JwtTokenService(new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { ["Jwt:Key"] = "corta", ["Jwt:Issuer"] = "i", ["Jwt:Audience"] = "a" }).Build()));
    }

    [Fact]
    public async Task Device_scheme_claims_give_the_device_and_its_tenant()
    {
        using var scope = _provider.CreateScope();
        // RequestServices is set so AuthenticateAsync can resolve authentication services from the
        // scope.
        var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        http.Request.Headers.Authorization = "Device " + _sessions.DeviceToken;
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = http;
        // Before authentication the request has no device principal, so the device context throws.
        Assert.Throws<UnauthorizedAccessException>(() => scope.ServiceProvider.GetRequiredService<IDeviceContext>().Current);

        // After the principal is assigned, the device context yields the fake's identity, and the
        // tenant comes from the device's subscriber. No tenant user or tenant permission applies
        // to a device principal.
        http.User = (await http.AuthenticateAsync()).Principal!;
        Assert.Equal(_sessions.Device, scope.ServiceProvider.GetRequiredService<IDeviceContext>().Current);
        Assert.Equal(_sessions.Device.SubscriberId, scope.ServiceProvider.GetRequiredService<ITenantContext>().CurrentSubscriberId);
        Assert.Null(scope.ServiceProvider.GetRequiredService<ITenantUserContext>().Current);
        Assert.False(scope.ServiceProvider.GetRequiredService<ITenantPermissionEvaluator>().IsGranted("catalog.read"));
    }

    [Fact]
    public async Task Permission_evaluators_grant_the_role_table_and_refuse_the_rest()
    {
        using var desktop = new ServiceCollection().AddSecurityServices().AddWpfTenantContext().BuildServiceProvider();
        var session = desktop.GetRequiredService<ISessionContext>();
        // For each role, the desktop session and an API token carry the same role. Both evaluators
        // must grant exactly RoleTable's list from every tenant permission plus platform.manage,
        // which no role lists.
        foreach (var (role, granted) in RoleTable)
        {
            var expected = granted.Split(' ');
            session.Login(new LoggedUserDto { Id = 1, Username = "ana", Role = role, SubscriberId = 4 });
            using var scope = _provider.CreateScope();
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
            {
                User = await ValidateAsync(_provider.GetRequiredService<IAccessTokenIssuer>()
                    .Issue(new AccessTokenSubject(1, "ana", 4, 2, role), Guid.NewGuid(), DateTime.UtcNow).Token),
            };
            // A new desktop scope per role gives an evaluator that reads the session just logged
            // in.
            var evaluators = new[] { desktop.CreateScope().ServiceProvider, scope.ServiceProvider }
                .Select(services => services.GetRequiredService<ITenantPermissionEvaluator>()).ToArray();
            foreach (var evaluator in evaluators)
            {
                foreach (var permission in TenantPermissions.All.Append("platform.manage"))
                    Assert.Equal(expected.Contains(permission), evaluator.IsGranted(permission));
                Assert.Throws<UnauthorizedAccessException>(() => evaluator.EnsureGranted("platform.manage"));
            }
        }
        // After the loop the desktop tenant is the last login's subscriber, 4; logging out clears
        // it, and nothing is granted.
        Assert.Equal(12, TenantPermissions.All.Count);
        Assert.Equal(4, desktop.GetRequiredService<ITenantContext>().CurrentSubscriberId);
        session.Logout();
        Assert.Null(desktop.GetRequiredService<ITenantContext>().CurrentSubscriberId);
        Assert.False(desktop.CreateScope().ServiceProvider.GetRequiredService<ITenantPermissionEvaluator>().IsGranted("catalog.read"));
    }

    [Fact]
    public void Opaque_tokens_verify_only_unaltered_and_of_their_own_selector()
    {
        // Three tokens: one refresh token, keyed by CredentialId, and a device credential and an
        // enrollment code, keyed by SelectorId.
        var refresh = new RefreshTokenProtector();
        var devices = new DeviceSecretProtector();
        var issued = new[] { refresh.Generate() }.Select(t => (t.Token, Id: t.CredentialId, t.SecretHash))
            .Concat(new[] { devices.GenerateCredential(), devices.GenerateEnrollmentCode() }.Select(t => (t.Token, Id: t.SelectorId, t.SecretHash)))
            .ToArray();
        foreach (var (token, id, hash) in issued)
        {
            // Selector and secret in unpadded base64url, 22 and 43 characters, the lengths of 16
            // and 32 bytes; the hash is 64 lowercase hex digits.
            Assert.Matches(@"^[A-Za-z0-9_-]{22}\.[A-Za-z0-9_-]{43}$", token);
            Assert.Matches("^[0-9a-f]{64}$", hash);
            // The protectors share one format, so each parses and verifies the tokens the others
            // generate.
            Assert.True(refresh.TryGetCredentialId(token, out var parsed) && parsed == id);
            Assert.True(devices.TryGetEnrollmentId(token, out parsed) && parsed == id);
            Assert.True(refresh.Verify(token, id, hash) && devices.VerifyCredential(token, id, hash) && devices.VerifyEnrollmentCode(token, id, hash));
            // The second-to-last character changes, not the last, because the final character of
            // 43 carries two bits that decoding discards, so changing it might not change the
            // secret.
            var altered = token[..^2] + (token[^2] == 'A' ? 'B' : 'A') + token[^1];
            Assert.False(refresh.Verify(altered, id, hash));
            Assert.False(devices.VerifyCredential(token, Guid.NewGuid(), hash));
            // VerifyCredential rejects an uppercase copy of the hash.
            Assert.False(devices.VerifyCredential(token, id, hash.ToUpperInvariant()));
            Assert.False(devices.VerifyCredential(token, id, issued.First(other => other.Token != token).SecretHash));
        }
        // Empty and short input, an extra segment, a padding character, a missing dot, and a
        // selector of 22 'A' characters with a real secret.
        foreach (var malformed in new[] { "", "abc", issued[0].Token + ".x", issued[0].Token + "=", issued[0].Token.Replace('.', '-'), "AAAAAAAAAAAAAAAAAAAAAA." + issued[0].Token.Split('.')[1] })
        {
            Assert.False(refresh.TryGetCredentialId(malformed, out _));
            Assert.False(devices.TryGetCredentialId(malformed, out _));
            Assert.False(refresh.Verify(malformed, issued[0].Id, issued[0].SecretHash));
        }
    }

    public void Dispose() => _provider.Dispose();

    /// <summary>
    /// Runs the token through the single handler and validation parameters of the Bearer scheme,
    /// failing the test with the handler's message if it is invalid.
    /// </summary>
    private async Task<ClaimsPrincipal> ValidateAsync(string token)
    {
        var options = _provider.GetRequiredService<IOptionsMonitor<JwtBearerOptions>>().Get("Bearer");
        var result = await options.TokenHandlers.Single().ValidateTokenAsync(token, options.TokenValidationParameters);
        Assert.True(result.IsValid, result.Exception?.Message);
        return new ClaimsPrincipal(result.ClaimsIdentity);
    }

    /// <summary>
    /// Accepts every session, recording it in Checked, recognizes only DeviceToken, and discards
    /// audit events. The remaining members throw NotSupportedException.
    /// </summary>
    private sealed class Sessions : IOnlineSessionService, IDeviceIdentityService, ISecurityAuditSink
    {
        public AccessSessionIdentity? Checked { get; private set; }
        /// <summary>
        /// Fields are device id, credential id, subscriber 6 and branch 9.
        /// </summary>
        public DeviceIdentity Device { get; } = new(Guid.NewGuid(), Guid.NewGuid(), 6, 9);
        public string DeviceToken { get; } = new DeviceSecretProtector().GenerateCredential().Token;

        public Task<bool> IsValidAsync(AccessSessionIdentity identity, CancellationToken cancellationToken = default)
        {
            Checked = identity;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Only an exact match of DeviceToken yields the device; any other credential gives null.
        /// </summary>
        public Task<DeviceIdentity?> ValidateAsync(string credential, CancellationToken cancellationToken = default) =>
            Task.FromResult(credential == DeviceToken ? Device : null);

        public Task AppendAsync(SecurityAuditEvent auditEvent, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<OnlineTokenPair> LoginAsync(string username, string password, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<OnlineTokenPair> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task RevokeAsync(Guid sessionId, string reason, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<IssuedDeviceEnrollment> CreateEnrollmentAsync(int branchId, string deviceName, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<RegisteredDeviceIdentity> RegisterAsync(string enrollmentCode, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<RotatedDeviceCredential> RotateAsync(string currentCredential, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
