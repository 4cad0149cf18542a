using Evvitra.Data.Converters;
using Evvitra.Data.Contracts;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Repositories.Converters
{
    /// <summary>
    /// Converter for mapping between external category data contracts and the <see cref="Category"/> entity.
    /// </summary>
    public class CategoryConverter : EntityConverterBase<Category, ICategoryData>
    {
        /// <summary>
        /// Copies all category-specific properties from the external data contract to the EF entity.
        /// </summary>
        /// <param name="data">The source data contract.</param>
        /// <param name="entity">The target entity.</param>
        protected override void MapDataToEntity(ICategoryData data, Category entity)
        {
            // Only these members are assigned; any other member of the entity keeps the value it
            // already had.
            entity.Name = data.Name;
            entity.Description = data.Description;
            // The parent id is copied as given; nothing here checks it against existing
            // categories.
            entity.ParentCategoryId = data.ParentCategoryId;
            entity.IsActive = data.IsActive;
        }
    }
}
