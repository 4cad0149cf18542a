using Evvitra.Data.Converters;
using Evvitra.Data.Contracts;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Repositories.Converters
{
    /// <summary>
    /// Converter for mapping between external user data contracts and the <see cref="User"/> entity.
    /// </summary>
    public class UserConverter : EntityConverterBase<User, IUserData>
    {
        /// <summary>
        /// Copies all user-specific properties from the external data contract to the EF entity.
        /// </summary>
        /// <param name="data">The source data contract.</param>
        /// <param name="entity">The target entity.</param>
        protected override void MapDataToEntity(IUserData data, User entity)
        {
            // Only these members are assigned; any other member of the entity keeps the value it
            // already had.
            entity.Username = data.Username;
            entity.Email = data.Email;
            // The hash is stored exactly as received; no hashing happens in this converter.
            entity.PasswordHash = data.PasswordHash;
            entity.FirstName = data.FirstName;
            entity.LastName = data.LastName;
            entity.BranchId = data.BranchId;
            entity.Role = data.Role;
            entity.IsActive = data.IsActive;
        }
    }
}
