using Evvitra.Data.Converters;
using Evvitra.Data.Contracts;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Repositories.Converters
{
    /// <summary>
    /// Converter for mapping between external branch data contracts and the <see cref="Branch"/> entity.
    /// </summary>
    public class BranchConverter : EntityConverterBase<Branch, IBranchData>
    {
        /// <summary>
        /// Copies all branch-specific properties from the external data contract to the EF entity.
        /// </summary>
        /// <param name="data">The source data contract.</param>
        /// <param name="entity">The target entity.</param>
        protected override void MapDataToEntity(IBranchData data, Branch entity)
        {
            // Only these members are assigned; any other member of the entity keeps the value it
            // already had.
            entity.Code = data.Code;
            entity.Name = data.Name;
            entity.Address = data.Address;
            entity.Phone = data.Phone;
            // IsActive is taken from the contract, so mapping can deactivate or reactivate an
            // existing branch.
            entity.IsActive = data.IsActive;
        }
    }
}
