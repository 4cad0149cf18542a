/*
 * Each test builds its own BusinessHost with the API composition and calls services directly.
 * host.Act sets the actor before each group of calls: null for anonymous, or a platform, tenant or
 * device principal. The helpers register and approve a subscriber, then enroll and register a
 * device, following the same order as the HTTP flow.
 */
using Microsoft.EntityFrameworkCore;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Context;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Tests.Business;

/// <summary>Trabajos de la API (A1–A7) y sus reglas, sobre PostgreSQL con la composición de la API.</summary>
public sealed class ApiServiceTests
{
    /// <summary>
    /// Every user the tests create shares this password, so logins and offline issuance can reuse
    /// it.
    /// </summary>
    private const string Password = "Secreta#2024";

    [Fact]
    public async Task A1_A2_subscriber_signs_up_is_approved_with_a_primary_branch_and_counts_in_the_stats()
    {
        await using var host = await BusinessHost.ApiAsync();
        // The platform user is written straight to the database, with its password hashed by the
        // host's hasher so that platform login can check it.
        var platformUser = new PlatformUser
        {
            Username = "root", PasswordHash = host.Get<IPasswordHasher>().Hash(Password), FullName = "Root", Role = "PlatformAdmin", IsActive = true,
        };
        var db = host.Get<EvvitraDbContextBase>();
        db.PlatformUsers.Add(platformUser);
        await db.SaveChangesAsync();
        Assert.Equal("root", (await host.Get<IPlatformAuthService>().LoginAsync("root", Password))!.Username);

        // Registration runs with no actor, and a second registration that reuses the admin
        // username ana throws.
        host.Act(null);
        var registered = await host.Get<ISubscriberService>().RegisterAsync(Registration("acme", "ana"));
        // Before approval the subscriber has no branch and only its admin user.
        Assert.Equal((false, 0, 1), (registered.IsApproved, registered.BranchCount, registered.UserCount));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<ISubscriberService>().RegisterAsync(Registration("other", "ana")));

        host.Act(BusinessHost.Platform(platformUser.Id));
        Assert.Equal(registered.Id, Assert.Single(await host.Get<ISubscriberService>().GetPendingAsync()).Id);
        await host.Get<ISubscriberService>().ApproveAsync(registered.Id);
        // Approving twice still leaves one branch, so a repeated approval adds nothing.
        await host.Get<ISubscriberService>().ApproveAsync(registered.Id);
        var approved = await host.Get<ISubscriberService>().GetByIdAsync(registered.Id);
        Assert.Equal((true, 1, 1), (approved.IsApproved, approved.BranchCount, approved.UserCount));
        // The admin has the Admin role in the new subscriber and has been given a branch.
        var admin = (await host.Get<ITenantCredentialLookup>().FindAsync("ana"))!;
        Assert.Equal((UserRole.Admin, registered.Id), (admin.Role, admin.SubscriberId));
        Assert.NotNull(admin.BranchId);
        var stats = await host.Get<ISubscriberService>().GetStatsAsync();
        // With one approved subscriber, both totals are 1 and nothing is left pending.
        Assert.Equal((1, 1), (stats.TotalSubscribers, stats.ActiveSubscribers));
        Assert.Empty(await host.Get<ISubscriberService>().GetPendingAsync());
    }

    [Fact]
    public async Task A3_login_and_refresh_rotate_tokens_and_a_reused_refresh_token_revokes_the_session()
    {
        await using var host = await BusinessHost.ApiAsync();
        await ApprovedTenantAsync(host, "acme", "ana");
        var sessions = host.Get<IOnlineSessionService>();
        // A wrong password throws UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => sessions.LoginAsync("ana", "otra"));
        var login = await sessions.LoginAsync("ana", Password);
        // Refresh returns a different refresh token and a non-empty access token.
        var refreshed = await host.Get<IOnlineSessionService>().RefreshAsync(login.RefreshToken);
        Assert.NotEqual(login.RefreshToken, refreshed.RefreshToken);
        Assert.NotEmpty(refreshed.AccessToken);

        // Reusing the first refresh token throws, and it revokes the session, so even the rotated
        // token then fails.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IOnlineSessionService>().RefreshAsync(login.RefreshToken));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IOnlineSessionService>().RefreshAsync(refreshed.RefreshToken));
        var db = host.Get<EvvitraDbContextBase>();
        // The single session row carries a revocation time, and a session.refresh_reuse audit
        // event is recorded.
        Assert.NotNull((await db.AuthenticationSessions.IgnoreQueryFilters().SingleAsync()).RevokedAtUtc);
        Assert.Contains(await db.SecurityAuditEvents.Select(e => e.EventType).ToListAsync(), e => e == "session.refresh_reuse");
    }

    [Fact]
    public async Task A5_A6_enrolled_device_registers_rotates_and_a_reused_credential_revokes_it()
    {
        await using var host = await BusinessHost.ApiAsync();
        var admin = await ApprovedTenantAsync(host, "acme", "ana");
        var (registered, _) = await DeviceAsync(host, admin);
        // The device takes the admin's subscriber and branch; BranchId is cast to int? to match
        // the admin's nullable branch.
        Assert.Equal((admin.SubscriberId, admin.BranchId), (registered.SubscriberId, (int?)registered.BranchId));

        // Rotation takes the current credential, and afterwards only the new one validates.
        var rotated = await host.Get<IDeviceIdentityService>().RotateAsync(registered.Credential);
        Assert.NotNull(await host.Get<IDeviceIdentityService>().ValidateAsync(rotated.Credential));
        Assert.Null(await host.Get<IDeviceIdentityService>().ValidateAsync(registered.Credential));

        // Presenting the old credential again throws, invalidates the rotated one and sets the
        // device's revocation time.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IDeviceIdentityService>().RotateAsync(registered.Credential));
        Assert.Null(await host.Get<IDeviceIdentityService>().ValidateAsync(rotated.Credential));
        Assert.NotNull((await host.Get<EvvitraDbContextBase>().Devices.IgnoreQueryFilters().SingleAsync()).RevokedAtUtc);
    }

    [Fact]
    public async Task A7_offline_authorization_is_issued_for_a_user_of_the_device_branch_only()
    {
        await using var host = await BusinessHost.ApiAsync();
        var admin = await ApprovedTenantAsync(host, "acme", "ana");
        host.Act(BusinessHost.Tenant(admin));
        // A second branch is created to hold a user that the device's branch must not serve.
        var branch = await host.Get<IBranchService>().CreateAsync(new CreateBranchDto { Code = "norte", Name = "Norte" });
        // An unknown branch id throws KeyNotFoundException, and a taken username (ana) throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => host.Get<IUserManagementService>().CreateAsync(User("luis", branchId: 9999)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Get<IUserManagementService>().CreateAsync(User("ana", admin.BranchId)));
        var cashier = await host.Get<IUserManagementService>().CreateAsync(User("caja1", admin.BranchId));
        await host.Get<IUserManagementService>().CreateAsync(User("norte1", branch.Id));
        var (_, device) = await DeviceAsync(host, admin);

        host.Act(BusinessHost.Device(device));
        // Acting as the device, issuing for caja1 in the device's branch returns the cashier's id,
        // branch and role, signed under the host's test-key id.
        var issued = await host.Get<IOfflineAuthorizationIssuanceService>().IssueAsync("caja1", Password);
        Assert.Equal((cashier.Id, admin.BranchId, UserRole.Cashier), (issued.User.UserId, (int?)issued.Branch.BranchId, issued.User.Role));
        Assert.Equal("test-key", issued.Authorization.KeyId);
        // norte1 belongs to another branch, so issuance for that user is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IOfflineAuthorizationIssuanceService>().IssueAsync("norte1", Password));
    }

    [Fact]
    public async Task Tenant_administration_checks_the_caller_permissions()
    {
        await using var host = await BusinessHost.ApiAsync();
        var admin = await ApprovedTenantAsync(host, "acme", "ana");
        host.Act(BusinessHost.Tenant(admin));
        // The admin creates a manager in its branch; acting as that manager, listing users,
        // creating a branch and creating an enrollment all throw UnauthorizedAccessException.
        await host.Get<IUserManagementService>().CreateAsync(User("gerente", admin.BranchId, UserRole.Manager));
        var manager = (await host.Get<ITenantCredentialLookup>().FindAsync("gerente"))!;
        host.Act(BusinessHost.Tenant(manager));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IUserManagementService>().GetAllAsync());
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IBranchService>().CreateAsync(new CreateBranchDto { Code = "X" }));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IDeviceIdentityService>().CreateEnrollmentAsync(manager.BranchId!.Value, "Caja"));
    }

    /// <summary>
    /// The name and email are derived from the code, and the admin uses the shared Password.
    /// </summary>
    private static RegisterSubscriberDto Registration(string code, string username) => new()
    {
        Code = code, Name = "Tienda " + code, TaxId = "RFC", Email = code + "@example.com", Phone = "555",
        AdminUsername = username, AdminPassword = Password, AdminFirstName = "Ana", AdminLastName = "Pérez",
    };

    /// <summary>
    /// The email and first name come from the username, and the role defaults to Cashier.
    /// </summary>
    private static CreateUserDto User(string username, int? branchId, UserRole role = UserRole.Cashier) => new()
    {
        Username = username, Password = Password, Email = username + "@example.com", FirstName = username, LastName = "X",
        BranchId = branchId, Role = role,
    };

    /// <summary>Alta anónima y aprobación de plataforma; devuelve la credencial del administrador inicial.</summary>
    private static async Task<TenantCredential> ApprovedTenantAsync(BusinessHost host, string code, string username)
    {
        // Registration runs with no actor, and approval runs as platform user id 1.
        host.Act(null);
        var subscriber = await host.Get<ISubscriberService>().RegisterAsync(Registration(code, username));
        host.Act(BusinessHost.Platform(1));
        await host.Get<ISubscriberService>().ApproveAsync(subscriber.Id);
        return (await host.Get<ITenantCredentialLookup>().FindAsync(username))!;
    }

    /// <summary>El administrador da de alta un dispositivo en su sucursal y el dispositivo se registra con el código.</summary>
    private static async Task<(RegisteredDeviceIdentity, DeviceIdentity)> DeviceAsync(BusinessHost host, TenantCredential admin)
    {
        host.Act(BusinessHost.Tenant(admin));
        // The enrollment is created for the admin's own branch before the actor is cleared for
        // registration.
        var enrollment = await host.Get<IDeviceIdentityService>().CreateEnrollmentAsync(admin.BranchId!.Value, "Caja 1");
        host.Act(null);
        var registered = await host.Get<IDeviceIdentityService>().RegisterAsync(enrollment.EnrollmentCode);
        // Using the same code a second time must throw, so each code works once.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => host.Get<IDeviceIdentityService>().RegisterAsync(enrollment.EnrollmentCode));
        // Returns both the registration result and the identity that its credential validates to.
        return (registered, (await host.Get<IDeviceIdentityService>().ValidateAsync(registered.Credential))!);
    }
}
