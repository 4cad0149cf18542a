/*
 * Maps an external data contract onto an EF entity through one abstract method that serves both
 * creation and in-place update.
 */
namespace Evvitra.Data.Converters;

/// <summary>
/// Convierte un contrato de datos externo en su entidad EF.
/// </summary>
public interface IEntityConverter<TEntity, in TData>
{
    TEntity ToEntity(TData data);
    void UpdateEntity(TEntity entity, TData data);
}

public abstract class EntityConverterBase<TEntity, TData> : IEntityConverter<TEntity, TData>
    where TEntity : new()
{
    public TEntity ToEntity(TData data)
    {
        var entity = new TEntity();
        MapDataToEntity(data, entity);
        return entity;
    }

    /// <summary>
    /// Update reuses the creation mapping, so new and existing entities get each field written the
    /// same way.
    /// </summary>
    public void UpdateEntity(TEntity entity, TData data) => MapDataToEntity(data, entity);

    protected abstract void MapDataToEntity(TData data, TEntity entity);
}
