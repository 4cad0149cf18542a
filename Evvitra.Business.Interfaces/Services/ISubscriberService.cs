/*
 * Declares platform-level subscriber management. It covers listing all and pending subscribers,
 * lookup by id, creation, registration, update, activation, approval or rejection, and platform
 * statistics. There are two creation paths, CreateAsync and RegisterAsync, each with its own input
 * DTO. Pending subscribers come back as a separate PendingSubscriberDto.
 */
using Evvitra.Data.Models.DTOs;

namespace Evvitra.Business.Interfaces.Services;

public interface ISubscriberService
{
    Task<List<SubscriberDto>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<List<PendingSubscriberDto>> GetPendingAsync(CancellationToken cancellationToken = default);
    Task<SubscriberDto> GetByIdAsync(int id, CancellationToken cancellationToken = default);
    Task<SubscriberDto> CreateAsync(CreateSubscriberDto dto, CancellationToken cancellationToken = default);
    Task<SubscriberDto> RegisterAsync(RegisterSubscriberDto dto, CancellationToken cancellationToken = default);
    Task<SubscriberDto> UpdateAsync(int id, UpdateSubscriberDto dto, CancellationToken cancellationToken = default);
    Task SetActiveAsync(int id, bool active, CancellationToken cancellationToken = default);
    /// <summary>
    /// Approve and reject take only an id and return nothing.
    /// </summary>
    Task ApproveAsync(int id, CancellationToken cancellationToken = default);
    Task RejectAsync(int id, CancellationToken cancellationToken = default);
    Task<PlatformStatsDto> GetStatsAsync(CancellationToken cancellationToken = default);
}
