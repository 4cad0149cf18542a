/*
 * Drives a paged product catalogue screen: it builds a search filter from the text box, the
 * active-only flag and the current page, asks the product service for one page and refills the
 * bound collection. Paging, delete and activate/deactivate all end by calling the same search
 * routine, which sets the status line and the page counters. Dialogs and navigation are left to
 * the view through events: a confirmation callback for deletes and request events for new, edit
 * and categories. The catalogue permission passed in at construction gates the commands that
 * change products.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;
using Evvitra.UI.WpfApp.ViewModels.Base;

namespace Evvitra.UI.WpfApp.ViewModels
{
    public class ProductListViewModel : BaseViewModel
    {
        private readonly IProductService _productService;
        private string _searchText = string.Empty;
        private bool _soloActivos = true;
        public override string HelpTopicId => "product-list";
        private bool _isBusy;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Page numbers are 1-based. SearchAsync keeps TotalPages at 1 or more.
        /// </summary>
        private int _currentPage = 1;
        private int _totalPages = 1;
        private int _totalItems;
        /// <summary>
        /// Rows requested per page; with 45 matches the service would report 3 pages (20, 20, 5) if
        /// it rounds up.
        /// </summary>
        private const int PageSize = 20;
        private ProductDto? _selectedProduct;

        public ObservableCollection<ProductDto> Products { get; } = new();

        public ProductListViewModel(IProductService productService, bool canManageCatalog = true)
        {
            _productService = productService;
            CanManageCatalog = canManageCatalog;

            SearchCommand = new AsyncRelayCommand(LoadAsync);
            // New, edit, delete and toggle depend on CanManageCatalog; the categories command has
            // no predicate and stays enabled.
            NewProductCommand = new RelayCommand(() => NewProductRequested?.Invoke(), () => CanManageCatalog);
            EditProductCommand = new RelayCommand(() => EditProductRequested?.Invoke(SelectedProduct), () => CanManageCatalog && SelectedProduct != null);
            DeleteProductCommand = new AsyncRelayCommand(DeleteSelectedAsync, () => CanManageCatalog && SelectedProduct != null);
            // The page is changed before the search, so the filter carries the new number. IsBusy
            // in the predicate keeps the buttons off while any search, delete or toggle runs.
            PreviousPageCommand = new AsyncRelayCommand(async () => { CurrentPage--; await SearchAsync(); }, () => CurrentPage > 1 && !IsBusy);
            NextPageCommand = new AsyncRelayCommand(async () => { CurrentPage++; await SearchAsync(); }, () => CurrentPage < TotalPages && !IsBusy);
            ToggleActiveCommand = new AsyncRelayCommand(ToggleActiveAsync, () => CanManageCatalog && SelectedProduct != null);
            CategoriesCommand = new RelayCommand(() => CategoriesRequested?.Invoke());
        }

        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }

        public bool SoloActivos
        {
            get => _soloActivos;
            set => SetProperty(ref _soloActivos, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public int CurrentPage
        {
            get => _currentPage;
            set => SetProperty(ref _currentPage, value);
        }

        public int TotalPages
        {
            get => _totalPages;
            set => SetProperty(ref _totalPages, value);
        }

        public int TotalItems
        {
            get => _totalItems;
            set => SetProperty(ref _totalItems, value);
        }

        public ProductDto? SelectedProduct
        {
            get => _selectedProduct;
            set => SetProperty(ref _selectedProduct, value);
        }

        public bool CanManageCatalog { get; }

        public AsyncRelayCommand SearchCommand { get; }
        public RelayCommand NewProductCommand { get; }
        public RelayCommand EditProductCommand { get; }
        public AsyncRelayCommand DeleteProductCommand { get; }
        public AsyncRelayCommand PreviousPageCommand { get; }
        public AsyncRelayCommand NextPageCommand { get; }
        public AsyncRelayCommand ToggleActiveCommand { get; }
        public RelayCommand CategoriesCommand { get; }

        public event Action? NewProductRequested;
        public event Action<ProductDto?>? EditProductRequested;
        public event Action? CategoriesRequested;
        /// <summary>
        /// The view answers with true to proceed; with no subscriber the invoke yields null and the
        /// delete is skipped.
        /// </summary>
        public event Func<string, bool>? ConfirmationRequested;

        public async Task LoadAsync()
        {
            // A new search starts from page 1, because the old page number may exceed the new
            // result's page count.
            CurrentPage = 1;
            await SearchAsync();
        }

        private async Task SearchAsync()
        {
            IsBusy = true;
            StatusMessage = "Buscando...";
            try
            {
                var filter = new ProductSearchDto
                {
                    SearchTerm = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText,
                    IsActive = SoloActivos ? true : null,
                    PageNumber = CurrentPage,
                    PageSize = PageSize
                };
                var result = await _productService.SearchProductsAsync(filter);
                // The same collection is cleared and refilled so bindings to Products stay
                // attached.
                Products.Clear();
                foreach (var p in result.Items)
                {
                    Products.Add(p);
                }
                TotalItems = result.TotalCount;
                // With zero matches the service may report 0 pages; flooring at 1 keeps "page 1 of
                // 1", and Next stays disabled because 1 < 1 is false.
                TotalPages = result.TotalPages > 0 ? result.TotalPages : 1;
                StatusMessage = $"{TotalItems} producto(s) encontrado(s).";
            }
            catch (System.Exception ex)
            {
                // On failure the previous rows and counters stay as they were; only the message
                // changes.
                StatusMessage = $"Error al buscar: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task DeleteSelectedAsync()
        {
            if (SelectedProduct == null) return;

            var confirmed = ConfirmationRequested?.Invoke($"¿Eliminar el producto '{SelectedProduct.Name}'? Esta acción no se puede deshacer.");
            // Comparing with true treats both a false answer and a null result as "cancel".
            if (confirmed != true) return;

            IsBusy = true;
            try
            {
                await _productService.DeleteProductAsync(SelectedProduct.Id);
                // SearchAsync catches its own errors and clears IsBusy in its finally block, so a
                // failed reload still ends with the "deleted" message written next.
                await SearchAsync();
                StatusMessage = "Producto eliminado.";
            }
            catch (System.InvalidOperationException ex)
            {
                StatusMessage = "No se puede eliminar: " + ex.Message;
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Error: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ToggleActiveAsync()
        {
            if (SelectedProduct == null) return;

            IsBusy = true;
            try
            {
                // The new state is taken from the selected row before the reload replaces the
                // list, so the message below matches what was sent.
                var nuevoEstado = !SelectedProduct.IsActive;
                await _productService.SetProductActiveStatusAsync(SelectedProduct.Id, nuevoEstado);
                await SearchAsync();
                StatusMessage = nuevoEstado ? "Producto activado." : "Producto desactivado.";
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Error: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
