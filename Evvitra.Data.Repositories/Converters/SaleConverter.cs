using Evvitra.Data.Contracts;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Repositories.Converters
{
    /// <summary>
    /// Converter for mapping between external sale data contracts and the <see cref="Sale"/> entity.
    /// </summary>
    public class SaleConverter : Evvitra.Data.Converters.IEntityConverter<Sale, ISaleData>
    {
        /// <summary>
        /// Creates a new <see cref="Sale"/> entity from the given data contract.
        /// </summary>
        /// <param name="data">The source data contract.</param>
        /// <returns>A new <see cref="Sale"/> entity.</returns>
        public Sale ToEntity(ISaleData data)
        {
            // This converter implements the interface directly, so both methods list every field;
            // a property added to one and not the other is lost on create or on update.
            var entity = new Sale
            {
                SaleNumber = data.SaleNumber,
                BranchId = data.BranchId,
                UserId = data.UserId,
                CustomerId = data.CustomerId,
                CashSessionId = data.CashSessionId,
                SaleDate = data.SaleDate,
                SubTotal = data.SubTotal,
                TaxAmount = data.TaxAmount,
                DiscountAmount = data.DiscountAmount,
                Total = data.Total,
                PaymentMethod = data.PaymentMethod,
                Status = data.Status,
                Notes = data.Notes,
            };
            // Sync state is copied from the contract rather than reset, so a new entity can
            // already be marked as synced.
            entity.IsSynced = data.IsSynced;
            entity.SyncedAt = data.SyncedAt;
            // The creation time is always the current UTC time, never a value from the contract.
            entity.CreatedAt = DateTime.UtcNow;
            return entity;
        }

        /// <summary>
        /// Copies all sale-specific properties from the external data contract to the EF entity.
        /// </summary>
        /// <param name="entity">The target entity.</param>
        /// <param name="data">The source data contract.</param>
        public void UpdateEntity(Sale entity, ISaleData data)
        {
            entity.SaleNumber = data.SaleNumber;
            entity.BranchId = data.BranchId;
            entity.UserId = data.UserId;
            entity.CustomerId = data.CustomerId;
            entity.CashSessionId = data.CashSessionId;
            entity.SaleDate = data.SaleDate;
            entity.SubTotal = data.SubTotal;
            entity.TaxAmount = data.TaxAmount;
            entity.DiscountAmount = data.DiscountAmount;
            // Totals are copied as given; Total is not recomputed from SubTotal, TaxAmount and
            // DiscountAmount.
            entity.Total = data.Total;
            entity.PaymentMethod = data.PaymentMethod;
            entity.Status = data.Status;
            entity.Notes = data.Notes;
            entity.IsSynced = data.IsSynced;
            entity.SyncedAt = data.SyncedAt;
            
            // Only UpdatedAt is stamped here; CreatedAt is left untouched on update.
            entity.UpdatedAt = DateTime.UtcNow;
        }
    }
}
