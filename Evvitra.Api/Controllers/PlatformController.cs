/*
 * Server-rendered platform administration: a cookie sign-in for platform users, a dashboard of
 * subscriber stats and lists, approve, reject and activate actions, and a create/edit form for
 * subscribers. Every action needs the AdminCookie scheme and the PlatformAccess policy unless it
 * is marked anonymous. Write actions also need PlatformAdmin, because method and class
 * authorization attributes must both pass. Form posts go through SaveAsync, which shows the form
 * again with the error when the service throws InvalidOperationException. Other exceptions go to
 * the global ApiExceptionFilter.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Api.Controllers;

public sealed record PlatformDashboard(PlatformStatsDto Stats, List<PendingSubscriberDto> Pending, List<SubscriberDto> Subscribers);

/// <summary>
/// A null Id means the form creates a subscriber. Error holds the service message to display and is
/// null when there is none.
/// </summary>
public sealed record SubscriberForm(int? Id, UpdateSubscriberDto Subscriber, string? Code, string? Error);

/// <summary>Administración de plataforma (cookie AdminCookie, vistas Razor).</summary>
[Authorize(AuthenticationSchemes = "AdminCookie", Policy = "PlatformAccess")]
public sealed class PlatformController(IPlatformAuthService auth, ISubscriberService subscribers) : Controller
{
    [AllowAnonymous, HttpGet("/login")]
    public IActionResult Login() => View();

    [AllowAnonymous, HttpPost("/login")]
    public async Task<IActionResult> Login(string username, string password, CancellationToken ct)
    {
        LoggedPlatformUserDto? user;
        try
        {
            // Null form fields become empty strings, so the service always gets non-null values. A
            // rejected login shows the login view again with the message instead of going through
            // the filter.
            user = await auth.LoginAsync(username ?? string.Empty, password ?? string.Empty, ct);
        }
        catch (UnauthorizedAccessException exception)
        {
            ViewData["Error"] = exception.Message;
            return View();
        }

        // The principal stores the id, username, role and a user_type of "platform". Passing the
        // scheme name as the authentication type makes the identity count as authenticated.
        var identity = new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, user!.Id.ToString()),
            new Claim(ClaimTypes.Name, user.Username),
            new Claim(ClaimTypes.Role, user.Role),
            new Claim("user_type", "platform"),
        ], "AdminCookie");
        await HttpContext.SignInAsync("AdminCookie", new ClaimsPrincipal(identity));
        // The login is recorded only after the cookie has been issued, so a sign-in that throws
        // records nothing.
        await auth.RecordLoginAsync(user.Id, ct);
        return Redirect("/");
    }

    [HttpPost("/logout")]
    public async Task<IActionResult> Logout()
    {
        await HttpContext.SignOutAsync("AdminCookie");
        return Redirect("/login");
    }

    [AllowAnonymous, HttpGet("/acceso-denegado")]
    public IActionResult AccessDenied() => View();

    /// <summary>
    /// The three queries run one after another, not concurrently: stats, then pending, then all
    /// subscribers.
    /// </summary>
    [HttpGet("/")]
    public async Task<IActionResult> Index(CancellationToken ct) => View(new PlatformDashboard(
        await subscribers.GetStatsAsync(ct), await subscribers.GetPendingAsync(ct), await subscribers.GetAllAsync(ct)));

    [Authorize(AuthenticationSchemes = "AdminCookie", Policy = "PlatformAdmin"), HttpPost("/suscriptores/{id:int}/{operation}")]
    public async Task<IActionResult> Change(int id, string operation, CancellationToken ct)
    {
        // An unknown operation segment throws KeyNotFoundException, which the filter answers with
        // 404 and a JSON body rather than a view.
        await (operation switch
        {
            "aprobar" => subscribers.ApproveAsync(id, ct),
            "rechazar" => subscribers.RejectAsync(id, ct),
            "activar" => subscribers.SetActiveAsync(id, true, ct),
            "desactivar" => subscribers.SetActiveAsync(id, false, ct),
            _ => throw new KeyNotFoundException($"Acción '{operation}' desconocida."),
        });
        return Redirect("/");
    }

    /// <summary>
    /// Starts an empty form with no Id and an empty code.
    /// </summary>
    [Authorize(AuthenticationSchemes = "AdminCookie", Policy = "PlatformAdmin"), HttpGet("/suscriptores/nuevo")]
    public IActionResult Create() => View("Form", new SubscriberForm(null, new UpdateSubscriberDto(), string.Empty, null));

    /// <summary>
    /// The entered fields are copied into the form model up front, so SaveAsync can show them again
    /// with the error if CreateAsync fails. The save is wrapped in a lambda so it runs inside
    /// SaveAsync's try block.
    /// </summary>
    [Authorize(AuthenticationSchemes = "AdminCookie", Policy = "PlatformAdmin"), HttpPost("/suscriptores/nuevo")]
    public Task<IActionResult> Create(CreateSubscriberDto dto, CancellationToken ct) =>
        SaveAsync(new SubscriberForm(null, new UpdateSubscriberDto
        {
            Name = dto.Name, TaxId = dto.TaxId, Email = dto.Email, Phone = dto.Phone, Plan = dto.Plan, ExpiresAt = dto.ExpiresAt,
        }, dto.Code, null), () => subscribers.CreateAsync(dto, ct));

    [Authorize(AuthenticationSchemes = "AdminCookie", Policy = "PlatformAdmin"), HttpGet("/suscriptores/{id:int}/editar")]
    public async Task<IActionResult> Edit(int id, CancellationToken ct)
    {
        // Lookup failures are left to the service; a KeyNotFoundException becomes a 404 from the
        // filter.
        var s = await subscribers.GetByIdAsync(id, ct);
        return View("Form", new SubscriberForm(id, new UpdateSubscriberDto
        {
            Name = s.Name, TaxId = s.TaxId, Email = s.Email, Phone = s.Phone, Plan = s.Plan,
            IsApproved = s.IsApproved, IsActive = s.IsActive, ExpiresAt = s.ExpiresAt,
        }, s.Code, null));
    }

    /// <summary>
    /// Code is passed as null here, so a form shown again after a failed edit has no code value.
    /// </summary>
    [Authorize(AuthenticationSchemes = "AdminCookie", Policy = "PlatformAdmin"), HttpPost("/suscriptores/{id:int}/editar")]
    public Task<IActionResult> Edit(int id, UpdateSubscriberDto dto, CancellationToken ct) =>
        SaveAsync(new SubscriberForm(id, dto, null, null), () => subscribers.UpdateAsync(id, dto, ct));

    private async Task<IActionResult> SaveAsync(SubscriberForm form, Func<Task<SubscriberDto>> save)
    {
        try
        {
            await save();
            return Redirect("/");
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException is caught. The with expression copies the form,
            // keeping the entered values and adding the message.
            return View("Form", form with { Error = exception.Message });
        }
    }
}
