using Evvitra.Data.Converters;
using Evvitra.Data.Contracts;
using Evvitra.Data.Entities;

namespace Evvitra.Data.Repositories.Converters
{
    /// <summary>
    /// Converter for mapping between external product data contracts and the <see cref="Product"/> entity.
    /// </summary>
    public class ProductConverter : EntityConverterBase<Product, IProductData>
    {
        /// <summary>
        /// Copies all product-specific properties from the external data contract to the EF entity.
        /// </summary>
        /// <param name="data">The source data contract.</param>
        /// <param name="entity">The target entity.</param>
        protected override void MapDataToEntity(IProductData data, Product entity)
        {
            // Only these members are assigned; any other member of the entity keeps the value it
            // already had.
            entity.Code = data.Code;
            entity.Barcode = data.Barcode;
            entity.Name = data.Name;
            entity.Description = data.Description;
            entity.CategoryId = data.CategoryId;
            entity.UnitPrice = data.UnitPrice;
            entity.Cost = data.Cost;
            entity.TaxRate = data.TaxRate;
            // Minimum and maximum stock are copied independently and are not compared with each
            // other here.
            entity.MinStock = data.MinStock;
            entity.MaxStock = data.MaxStock;
            entity.IsActive = data.IsActive;
            entity.RequiresSerial = data.RequiresSerial;
            entity.IsInventoriable = data.IsInventoriable;
            // The image URL is stored as received, with no check of its form.
            entity.ImageUrl = data.ImageUrl;
        }
    }
}
