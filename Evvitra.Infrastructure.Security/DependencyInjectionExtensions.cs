/*
 * Wires up security services for the desktop and web hosts. The API path registers a per-request
 * tenant context and permission evaluator. It then adds three concrete schemes (JWT bearer, the
 * admin cookie and Device) behind a policy scheme named SmartAuth. SmartAuth is the default for
 * authentication and challenge, and it forwards each request to the scheme chosen by
 * SelectAuthenticationScheme. Bearer tokens that pass token validation are also checked against
 * the live session through BearerSessionValidator.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Modules.Audit.Application;
using Evvitra.Modules.IdentityAccess.Application;
using Evvitra.Modules.IdentityAccess.Infrastructure;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.Extensions.Configuration;
using System.Text.Encodings.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Evvitra.Infrastructure.Security;

public static class DependencyInjectionExtensions
{
    /// <summary>
    /// Registra todos los servicios de seguridad y autenticación.
    /// </summary>
    public static IServiceCollection AddSecurityServices(this IServiceCollection services)
    {
        return services.AddIdentityAccessInfrastructure();
    }

    /// <summary>
    /// Registra ITenantContext (singleton) y el evaluador de permisos (scoped) para uso en escritorio (WPF).
    /// </summary>
    public static IServiceCollection AddWpfTenantContext(this IServiceCollection services)
    {
        // On the desktop the tenant context is a singleton, so its state is shared by the whole
        // process, while the permission evaluator is created per scope.
        services.AddSingleton<ITenantContext, SessionTenantContext>();
        services.AddScoped<ITenantPermissionEvaluator, SessionTenantPermissionEvaluator>();
        return services;
    }

    /// <summary>
    /// Registra HttpTenantContext para cada petición HTTP (scoped) y la configuración
    /// de autenticación: JWT para API, Cookie para MVC y credencial Device.
    /// </summary>
    public static IServiceCollection AddApiTenantContext(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpContextAccessor();
        services.AddScoped<ITenantContext, HttpTenantContext>();
        services.AddScoped<ITenantPermissionEvaluator, HttpTenantPermissionEvaluator>();

        // One JwtTokenService built from the given configuration is captured by the bearer options
        // lambda below.
        var jwtService = new JwtTokenService(configuration);

        // Configurar autenticación dual
        services.AddAuthentication(options =>
        {
            options.DefaultScheme = "SmartAuth";
            options.DefaultChallengeScheme = "SmartAuth";
        })
        // Esquema JWT (para API REST/JSON)
        .AddJwtBearer("Bearer", options =>
        {
            options.TokenValidationParameters = jwtService.BuildValidationParameters(true);
            options.Events = new JwtBearerEvents
            {
                OnTokenValidated = async context =>
                {
                    // The validator is resolved from the request's services, so it must be
                    // registered in the container. A null principal, or a session the validator
                    // rejects, fails authentication even though the token itself validated.
                    var sessions = context.HttpContext.RequestServices
                        .GetRequiredService<BearerSessionValidator>();
                    if (context.Principal is null
                        || !await sessions.IsValidAsync(context.Principal, context.HttpContext.RequestAborted))
                        context.Fail("La sesión ya no está vigente.");
                }
            };
        })
        // Esquema Cookie (para MVC con Razor)
        .AddCookie("AdminCookie", options =>
        {
            options.LoginPath = "/login";
            options.LogoutPath = "/logout";
            options.AccessDeniedPath = "/acceso-denegado";
            options.Cookie.Name = "evvitra_admin";
            // HttpOnly keeps the cookie from script access, and Strict SameSite keeps it off
            // cross-site requests. Sliding expiration renews the 8-hour window while the user
            // stays active.
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = SameSiteMode.Strict;
            options.ExpireTimeSpan = TimeSpan.FromHours(8);
            options.SlidingExpiration = true;
        })
        .AddScheme<AuthenticationSchemeOptions, DeviceAuthenticationHandler>("Device", _ => { })
        // Esquema de selección automática
        .AddPolicyScheme("SmartAuth", "JWT or Cookie", options =>
        {
            options.ForwardDefaultSelector = context =>
            {
                return SelectAuthenticationScheme(context);
            };
        });

        return services;
    }

    /// <summary>
    /// A header starting with "Device " in any case always selects Device. Otherwise, paths under
    /// /api or a "Bearer " header select Bearer, and everything else selects AdminCookie. For
    /// example, /admin with "bearer abc" uses Bearer, and /api with no header still uses Bearer, so
    /// it gets a bearer challenge rather than a login redirect.
    /// </summary>
    public static string SelectAuthenticationScheme(HttpContext context)
    {
        // Only the first Authorization value is examined.
        var header = context.Request.Headers.Authorization.FirstOrDefault();
        if (header?.StartsWith("Device ", StringComparison.OrdinalIgnoreCase) == true) return "Device";
        var presentsBearer = header?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true;
        return context.Request.Path.StartsWithSegments("/api") || presentsBearer ? "Bearer" : "AdminCookie";
    }
}
