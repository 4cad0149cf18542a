/*
 * Declares opening and closing a cash session and reading the active one. Open and close return
 * the resulting session DTO. The active-session read is nullable and takes no branch or user
 * argument.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface ICashSessionService
{
    Task<CashSessionDto> OpenSessionAsync(OpenCashSessionDto dto, CancellationToken cancellationToken = default);
    Task<CashSessionDto> CloseSessionAsync(CloseCashSessionDto dto, CancellationToken cancellationToken = default);
    Task<CashSessionDto?> GetActiveSessionAsync(CancellationToken cancellationToken = default);
}
