using Evvitra.Data.Converters;
using Evvitra.Data.Contracts;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Repositories.Converters
{
    /// <summary>
    /// Converter for mapping between external customer data contracts and the <see cref="Customer"/> entity.
    /// </summary>
    public class CustomerConverter : EntityConverterBase<Customer, ICustomerData>
    {
        /// <summary>
        /// Copies all customer-specific properties from the external data contract to the EF entity.
        /// </summary>
        /// <param name="data">The source data contract.</param>
        /// <param name="entity">The target entity.</param>
        protected override void MapDataToEntity(ICustomerData data, Customer entity)
        {
            // Only these members are assigned; any other member of the entity keeps the value it
            // already had.
            entity.Code = data.Code;
            entity.TaxId = data.TaxId;
            entity.Name = data.Name;
            entity.Email = data.Email;
            entity.Phone = data.Phone;
            entity.Address = data.Address;
            entity.CreditLimit = data.CreditLimit;
            // The balance comes from the contract, so every map overwrites the balance already
            // stored on the entity.
            entity.CurrentBalance = data.CurrentBalance;
            entity.IsActive = data.IsActive;
        }
    }
}
