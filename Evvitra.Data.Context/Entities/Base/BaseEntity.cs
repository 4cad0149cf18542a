namespace Evvitra.Data.Entities.Base;

public abstract class BaseEntity
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}

/// <summary>
/// Entidad que pertenece a un suscriptor (tenant); el contexto la filtra y protege por SubscriberId.
/// </summary>
public abstract class TenantEntity : BaseEntity
{
    public int SubscriberId { get; set; }
    public Subscriber Subscriber { get; set; } = null!;
}
