/*
 * Drives a product form that either creates or edits a product. InitNewAsync or InitEditAsync must
 * run first: each sets the mode, resets or fills the bound fields, and reloads the category list.
 * SaveAsync reads the mode to build either a create or an update DTO from the current field values
 * and sends it to the product service. On success it raises Saved with the returned product; on
 * failure it fills StatusMessage and sets HasErrors. CancelCommand only raises Cancelled and
 * changes no state.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Evvitra.UI.WpfApp.ViewModels.Base;
using System.Collections.ObjectModel;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;
using FluentValidation;

namespace Evvitra.UI.WpfApp.ViewModels
{
    // =========================================================================
    // ProductFormViewModel — Creación y Edición de Productos con Validación Global
    // =========================================================================
    public class ProductFormViewModel : BaseViewModel
    {
        private readonly IProductService _productService;
        private readonly ICategoryService _categoryService;

        public override string HelpTopicId => "product-form";

        public ObservableCollection<CategoryDto> Categories { get; } = new ObservableCollection<CategoryDto>();

        /// <summary>
        /// Set only by the init methods. Title and SaveAsync read it to choose between the "new"
        /// and "edit" heading and between the create and update calls.
        /// </summary>
        private ProductFormMode _mode;
        /// <summary>
        /// Used only on the update path, where it is passed to UpdateProductAsync. ResetFields does
        /// not clear it, so it keeps the last edited id after InitNewAsync.
        /// </summary>
        private int _editingProductId;

        private string _code = string.Empty;
        public string Code { get => _code; set => SetProperty(ref _code, value); }

        private string _barcode;
        public string Barcode { get => _barcode; set => SetProperty(ref _barcode, value); }

        private string _name = string.Empty;
        public string Name { get => _name; set => SetProperty(ref _name, value); }

        private string _description;
        public string Description { get => _description; set => SetProperty(ref _description, value); }

        private int _categoryId;
        public int CategoryId { get => _categoryId; set => SetProperty(ref _categoryId, value); }

        private decimal _unitPrice;
        public decimal UnitPrice { get => _unitPrice; set => SetProperty(ref _unitPrice, value); }

        private decimal _cost;
        public decimal Cost { get => _cost; set => SetProperty(ref _cost, value); }

        private decimal _taxRate;
        public decimal TaxRate { get => _taxRate; set => SetProperty(ref _taxRate, value); }

        private int _minStock;
        public int MinStock { get => _minStock; set => SetProperty(ref _minStock, value); }

        /// <summary>
        /// This default of 9999 is repeated in ResetFields, so changing one value means changing
        /// the other.
        /// </summary>
        private int _maxStock = 9999;
        public int MaxStock { get => _maxStock; set => SetProperty(ref _maxStock, value); }

        private bool _isActive = true;
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

        // UI reactiva: controla si los formularios deben exigir/solicitar número de serie.
        private bool _requiresSerial;
        public bool RequiresSerial { get => _requiresSerial; set => SetProperty(ref _requiresSerial, value); }

        // Ruta o URL de la imagen del producto.
        private string? _imageUrl;
        public string? ImageUrl { get => _imageUrl; set => SetProperty(ref _imageUrl, value); }

        /// <summary>
        /// Depends on _mode, which does not raise change notifications, so both init methods raise
        /// PropertyChanged for Title themselves after setting the mode.
        /// </summary>
        public string Title => _mode == ProductFormMode.New ? "Alta de Producto" : "Editar Producto";

        private bool _isBusy;
        public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                if (SetProperty(ref _statusMessage, value))
                {
                    // El ContentControl deja de renderizar su plantilla si el texto queda vacío.
                    OnPropertyChanged(nameof(HasStatusMessage));
                }
            }
        }

        /// <summary>
        /// Indica si hay un mensaje de error/estado con contenido para el usuario:
        /// el ContentControl inferior del formulario debe ocultarse por completo ante un mensaje vacío.
        /// </summary>
        public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

        /// <summary>
        /// Set to true only by the catch branches of SaveAsync. It is cleared at the start of each
        /// save and by both init methods.
        /// </summary>
        private bool _hasErrors;
        public bool HasErrors { get => _hasErrors; set => SetProperty(ref _hasErrors, value); }

        public AsyncRelayCommand SaveCommand { get; }
        public RelayCommand CancelCommand { get; }

        public event Action<ProductDto>? Saved;
        public event Action? Cancelled;

        public ProductFormViewModel(IProductService productService, ICategoryService categoryService)
        {
            _productService = productService;
            _categoryService = categoryService;

            // The command is disabled while IsBusy is true. SaveAsync holds IsBusy for the whole
            // service call and releases it in its finally block.
            SaveCommand = new AsyncRelayCommand(
                SaveAsync,
                () => !IsBusy);

            CancelCommand = new RelayCommand(() => Cancelled?.Invoke());
        }

        // ── Flujos de inicialización de la página/pantalla ──

        public async Task InitNewAsync()
        {
            // ResetFields clears StatusMessage before categories load, so a category-load error
            // written by LoadCategoriesAsync stays visible instead of being wiped.
            _mode = ProductFormMode.New;
            ResetFields();
            await LoadCategoriesAsync();
            OnPropertyChanged(nameof(Title));
        }

        public async Task InitEditAsync(ProductDto product)
        {
            _mode = ProductFormMode.Edit;
            _editingProductId = product.Id;
            // Edit mode does not call ResetFields. Every field is overwritten below, and only the
            // status and error flags are cleared here.
            StatusMessage = string.Empty;
            HasErrors = false;

            // A failed category load only sets StatusMessage. The fields are still filled from the
            // DTO afterwards.
            await LoadCategoriesAsync();

            // Poblado directo desde el DTO recibido, sin reconsultar el producto.
            Code = product.Code;
            Barcode = product.Barcode;
            Name = product.Name;
            Description = product.Description;
            CategoryId = product.CategoryId;
            UnitPrice = product.UnitPrice;
            Cost = product.Cost;
            TaxRate = product.TaxRate;
            MinStock = product.MinStock;
            MaxStock = product.MaxStock;
            IsActive = product.IsActive;
            RequiresSerial = product.RequiresSerial;
            ImageUrl = product.ImageUrl;

            OnPropertyChanged(nameof(Title));
        }

        private async Task LoadCategoriesAsync()
        {
            try
            {
                // The list is cleared only after the fetch succeeds, so on an exception the
                // previous categories stay in place.
                var categories = await _categoryService.GetAllCategoriesAsync();
                Categories.Clear();
                foreach (CategoryDto c in categories) Categories.Add(c);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error al cargar categorías: {ex.Message}";
            }
        }

        // ── Persistencia ──

        private async Task SaveAsync()
        {
            IsBusy = true;
            HasErrors = false;
            StatusMessage = "Guardando...";

            try
            {
                ProductDto product;
                // _mode picks the path. New uses CreateProductAsync and edit uses
                // UpdateProductAsync with _editingProductId. Both paths set a success message
                // before raising Saved.
                if (_mode == ProductFormMode.New)
                {
                    // Blank or whitespace-only optional text is sent as null. For example, a
                    // Barcode of "   " becomes null, while Code and Name are sent exactly as
                    // typed.
                    var createDto = new CreateProductDto
                    {
                        Code = Code,
                        Barcode = string.IsNullOrWhiteSpace(Barcode) ? null : Barcode,
                        Name = Name,
                        Description = string.IsNullOrWhiteSpace(Description) ? null : Description,
                        CategoryId = CategoryId,
                        UnitPrice = UnitPrice,
                        Cost = Cost,
                        TaxRate = TaxRate,
                        MinStock = MinStock,
                        MaxStock = MaxStock,
                        IsActive = IsActive,
                        RequiresSerial = RequiresSerial,
                        ImageUrl = string.IsNullOrWhiteSpace(ImageUrl) ? null : ImageUrl
                    };

                    product = await _productService.CreateProductAsync(createDto);
                    StatusMessage = $"Producto '{product.Name}' creado correctamente.";
                }
                else
                {
                    // Unlike the create path, CategoryId 0 (the ResetFields value, meaning none
                    // chosen) is sent as null here. For example, 0 becomes null and 5 stays 5;
                    // create would send 0 itself.
                    var updateDto = new UpdateProductDto
                    {
                        Code = Code,
                        Barcode = string.IsNullOrWhiteSpace(Barcode) ? null : Barcode,
                        Name = Name,
                        Description = string.IsNullOrWhiteSpace(Description) ? null : Description,
                        CategoryId = CategoryId == 0 ? null : CategoryId,
                        UnitPrice = UnitPrice,
                        Cost = Cost,
                        TaxRate = TaxRate,
                        MinStock = MinStock,
                        MaxStock = MaxStock,
                        IsActive = IsActive,
                        RequiresSerial = RequiresSerial,
                        ImageUrl = string.IsNullOrWhiteSpace(ImageUrl) ? null : ImageUrl
                    };

                    product = await _productService.UpdateProductAsync(_editingProductId, updateDto);
                    StatusMessage = $"Producto '{product.Name}' actualizado correctamente.";
                }

                // Raised only after the service call returns a product. The MainViewModel handler
                // replaces the current view with the catalog, so the success message above may
                // never be seen.
                Saved?.Invoke(product);
            }
            catch (ValidationException vex)
            {
                // FluentValidation errors are joined one per line. For example, two failed rules
                // produce a two-line StatusMessage with no prefix.
                HasErrors = true;
                StatusMessage = string.Join("\n", vex.Errors.Select(e => e.ErrorMessage));
            }
            catch (InvalidOperationException ioex)
            {
                // The message of an InvalidOperationException is shown as it is, without the
                // "Error inesperado" prefix used for other exceptions.
                HasErrors = true;
                StatusMessage = ioex.Message;
            }
            catch (Exception ex)
            {
                HasErrors = true;
                StatusMessage = $"Error inesperado: {ex.Message}";
            }
            finally
            {
                // Runs on success and on every caught failure, so SaveCommand becomes available
                // again whatever the outcome.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Restores the same values as the field initializers (empty Code and Name, MaxStock 9999,
        /// IsActive true, null optional text, CategoryId 0) and clears the status and error flags.
        /// </summary>
        private void ResetFields()
        {
            Code = string.Empty;
            Barcode = null;
            Name = string.Empty;
            Description = null;
            CategoryId = 0;
            UnitPrice = decimal.Zero;
            Cost = decimal.Zero;
            TaxRate = decimal.Zero;
            MinStock = 0;
            MaxStock = 9999;
            IsActive = true;
            RequiresSerial = false;
            ImageUrl = null;
            StatusMessage = string.Empty;
            HasErrors = false;
        }
    }
}
