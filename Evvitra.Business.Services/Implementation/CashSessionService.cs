/*
 * Manages the cash drawer session of the signed-in user's branch: it opens one, closes it with a
 * cash count, and reads the one currently open. Each public method checks the "cash.operate"
 * permission, then that a user is authenticated, then resolves the branch from that user, and
 * opening is refused while that branch already has an active session. Changes are persisted by
 * committing the unit of work, and results are mapped to DTOs by the converter.
 */
using FluentValidation;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Business.Services.Converters;
using Evvitra.Business.Services.Validators;
using Evvitra.Data.Abstracts;
using Evvitra.Data.Abstracts.Repositories;
using Evvitra.Data.Entities;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.IdentityAccess.Application;

namespace Evvitra.Business.Services.Implementation;

public class CashSessionService : ICashSessionService
{
    /// <summary>
    /// Its commit is what persists the session added or changed through the repository.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICashSessionRepository _cashSessionRepository;
    private readonly ISessionContext _sessionContext;
    private readonly ITenantPermissionEvaluator _permissions;
    private readonly OpenCashSessionValidator _openValidator;
    private readonly CloseCashSessionValidator _closeValidator;

    public CashSessionService(
        IUnitOfWork unitOfWork,
        ICashSessionRepository cashSessionRepository,
        ISessionContext sessionContext,
        ITenantPermissionEvaluator permissions)
    {
        _unitOfWork = unitOfWork;
        _cashSessionRepository = cashSessionRepository;
        _sessionContext = sessionContext;
        _permissions = permissions;
        // The validators are created here, not injected, so each service instance holds its own
        // pair and reuses it across calls.
        _openValidator = new OpenCashSessionValidator();
        _closeValidator = new CloseCashSessionValidator();
    }

    public async Task<CashSessionDto> OpenSessionAsync(OpenCashSessionDto dto, CancellationToken cancellationToken = default)
    {
        // The order of permission, authentication, validation and branch lookup decides which
        // failure a caller sees first.
        _permissions.EnsureGranted("cash.operate");
        EnsureAuthenticated();

        var validationResult = await _openValidator.ValidateAsync(dto, cancellationToken);
        if (!validationResult.IsValid)
            throw new ValidationException(validationResult.Errors);

        // Throws InvalidOperationException when the user has no branch assigned.
        var branchId = GetCurrentBranchId();

        // Opening is refused while the branch has an active session, and the message quotes that
        // session's number.
        var existingSession = await _cashSessionRepository.GetActiveByBranchAsync(branchId, cancellationToken);
        if (existingSession != null)
            throw new InvalidOperationException($"Ya existe una sesión de caja abierta en esta sucursal (#{existingSession.SessionNumber}). Ciérrala antes de abrir una nueva.");

        // The number is computed before the new row is added, so the count does not include this
        // session.
        var sessionNumber = await GenerateSessionNumberAsync(branchId, cancellationToken);

        // ExpectedCash starts equal to InitialCash and is only recalculated from cash payments
        // when the session is closed.
        var session = new CashSession
        {
            SessionNumber = sessionNumber,
            BranchId = branchId,
            UserId = _sessionContext.CurrentUser.Id,
            OpenedAt = DateTime.UtcNow,
            InitialCash = dto.InitialCash,
            ExpectedCash = dto.InitialCash,
            Status = CashSessionStatus.Open,
            Notes = dto.Notes,
            CreatedAt = DateTime.UtcNow
        };

        await _cashSessionRepository.AddAsync(session, cancellationToken);
        // The reload below looks the session up by session.Id, so it runs only after the commit.
        await _unitOfWork.CommitAsync(cancellationToken);

        var savedSession = await _cashSessionRepository.GetByIdWithNavigationAsync(session.Id, cancellationToken);

        // Usar la sesión recargada con sus relaciones para el DTO
        session = savedSession ?? session;

        // If the reload returned null, the in-memory entity is used, and it lacks any navigation
        // data the reload would have added.
        return CashSessionDtoConverter.ToDto(session);
    }

    public async Task<CashSessionDto> CloseSessionAsync(CloseCashSessionDto dto, CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("cash.operate");
        EnsureAuthenticated();

        var validationResult = await _closeValidator.ValidateAsync(dto, cancellationToken);
        if (!validationResult.IsValid)
            throw new ValidationException(validationResult.Errors);

        var branchId = GetCurrentBranchId();

        // Closing always targets the branch's active session; the DTO carries no session id.
        var session = await _cashSessionRepository.GetActiveByBranchAsync(branchId, cancellationToken)
            ?? throw new KeyNotFoundException("No existe una sesión de caja abierta en esta sucursal.");

        // Another user of the same branch is refused even with "cash.operate"; only the user who
        // opened the session can close it.
        if (session.UserId != _sessionContext.CurrentUser.Id)
            throw new UnauthorizedAccessException("Solo el cajero que abrió la sesión puede cerrarla.");

        // Example: InitialCash 100, an active sale paid 50 cash and 30 card, and a cancelled sale
        // paid 20 cash give 100 + 50 = 150. Only the sales and payments present on the loaded
        // entity are summed.
        var expectedCash = session.InitialCash + session.Sales
            .Where(s => s.Status != SaleStatus.Cancelled)
            .SelectMany(s => s.Payments)
            .Where(p => p.PaymentMethod == PaymentMethod.Cash)
            .Sum(p => p.Amount);

        // The counted cash is stored beside the expected cash, and no difference between them is
        // computed here.
        session.ActualCash = dto.ActualCash;
        session.ExpectedCash = expectedCash;
        session.ClosedAt = DateTime.UtcNow;
        session.Status = CashSessionStatus.Closed;
        // A null note keeps the notes given at opening, and a non-null one replaces them.
        session.Notes = dto.Notes ?? session.Notes;
        session.UpdatedAt = DateTime.UtcNow;

        // Only a commit follows the changes, with no repository call for the modified entity.
        await _unitOfWork.CommitAsync(cancellationToken);

        return CashSessionDtoConverter.ToDto(session);
    }

    public async Task<CashSessionDto?> GetActiveSessionAsync(CancellationToken cancellationToken = default)
    {
        _permissions.EnsureGranted("cash.operate");
        EnsureAuthenticated();

        var branchId = GetCurrentBranchId();

        var session = await _cashSessionRepository.GetActiveByBranchAsync(branchId, cancellationToken);

        // Returns null instead of throwing when the branch has no open session.
        return session == null ? null : CashSessionDtoConverter.ToDto(session);
    }

    private void EnsureAuthenticated()
    {
        if (!_sessionContext.IsAuthenticated)
            throw new UnauthorizedAccessException("Se requiere un usuario autenticado para operar la caja.");
    }

    private int GetCurrentBranchId()
    {
        // A user without a branch cannot operate the cash session at all.
        return _sessionContext.CurrentUser.BranchId
            ?? throw new InvalidOperationException("El usuario no tiene una sucursal asignada. Contacta al administrador.");
    }

    private async Task<string> GenerateSessionNumberAsync(int branchId, CancellationToken cancellationToken)
    {
        // Counts whatever the repository returns for the branch, with its other optional
        // parameters left at their defaults.
        var branchSessions = await _cashSessionRepository.GetByBranchAsync(branchId, cancellationToken: cancellationToken);
        var count = branchSessions.Count() + 1;

        // Example: branch 7 with 41 sessions already returned gives "CS-007-00042", so branch and
        // count are zero-padded to 3 and 5 digits.
        return $"CS-{branchId:D3}-{count:D5}";
    }
}
