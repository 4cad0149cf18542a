/*
 * Backs the category catalog screen. SearchAsync fetches categories from ICategoryService, filters
 * them in memory by SearchText and refills Categories. Delete and activate/deactivate each run
 * their service call and then that same search, so the grid shows fresh rows. Creating, editing
 * and going back are handed to subscribers through events, and the constructor's canManageCatalog
 * flag gates every command that changes the catalog. Deletion first asks for confirmation through
 * ConfirmationRequested.
 */
using System.Collections.ObjectModel;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;
using Evvitra.UI.WpfApp.ViewModels.Base;

namespace Evvitra.UI.WpfApp.ViewModels
{
    /// <summary>
    /// ViewModel de la pantalla del catálogo de categorías.
    /// Lista, busca y permite editar/eliminar categorías.
    /// </summary>
    public class CategoryListViewModel : BaseViewModel
    {
        private readonly ICategoryService _categoryService;

        private string                      _searchText      = string.Empty;
        private bool                        _soloActivas     = true;
        private bool                        _isBusy;
        private string                      _statusMessage   = string.Empty;
        private CategoryDto?                _selectedCategory;

        public override string HelpTopicId => "category-list";

        /// <summary>Lista de categorías mostradas. Se actualiza con cada búsqueda.</summary>
        public ObservableCollection<CategoryDto> Categories { get; } = [];

        /// <summary>
        /// canManageCatalog is fixed at construction. With false, New, Edit, Delete and Toggle are
        /// disabled, while Search and Back stay available.
        /// </summary>
        public CategoryListViewModel(ICategoryService categoryService, bool canManageCatalog = true)
        {
            _categoryService = categoryService;
            CanManageCatalog = canManageCatalog;

            SearchCommand = new AsyncRelayCommand(SearchAsync);
            NewCategoryCommand = new RelayCommand(
                () => NewCategoryRequested?.Invoke(),
                () => CanManageCatalog);

            // The null-forgiving SelectedCategory relies on the canExecute check just below having
            // passed.
            EditCategoryCommand = new RelayCommand(
                () => EditCategoryRequested?.Invoke(SelectedCategory!),
                () => CanManageCatalog && SelectedCategory != null);

            DeleteCategoryCommand = new AsyncRelayCommand(
                DeleteSelectedAsync,
                () => CanManageCatalog && SelectedCategory != null);

            ToggleActiveCommand = new AsyncRelayCommand(
                ToggleActiveAsync,
                () => CanManageCatalog && SelectedCategory != null);

            BackCommand = new RelayCommand(() => BackRequested?.Invoke());
        }

        // ─── Propiedades ───────────────────────────────────────────

        public string SearchText
        {
            get => _searchText;
            set => SetProperty(ref _searchText, value);
        }

        /// <summary>Indica si se deben mostrar solo categorías activas. Por defecto true.</summary>
        public bool SoloActivas
        {
            get => _soloActivas;
            set => SetProperty(ref _soloActivas, value);
        }

        public bool   IsBusy        { get => _isBusy;        set => SetProperty(ref _isBusy,        value); }
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        /// <summary>Indica si el usuario puede crear, editar, activar y eliminar categorías.</summary>
        public bool CanManageCatalog { get; }

        /// <summary>Categoría seleccionada en la tabla. Se enlaza al DataGrid en la vista.</summary>
        public CategoryDto? SelectedCategory
        {
            get => _selectedCategory;
            set => SetProperty(ref _selectedCategory, value);
        }

        // ─── Comandos ───────────────────────────────────────────────

        public AsyncRelayCommand SearchCommand         { get; }
        public RelayCommand      NewCategoryCommand    { get; }
        public RelayCommand      EditCategoryCommand   { get; }
        public AsyncRelayCommand DeleteCategoryCommand { get; }
        public AsyncRelayCommand ToggleActiveCommand   { get; }
        public RelayCommand      BackCommand           { get; }

        // ─── Eventos ────────────────────────────────────────────────

        /// <summary>Se dispara cuando el usuario quiere crear una categoría nueva.</summary>
        public event Action? NewCategoryRequested;

        /// <summary>Se dispara cuando el usuario quiere editar la categoría seleccionada.</summary>
        public event Action<CategoryDto>? EditCategoryRequested;

        /// <summary>Se dispara cuando el usuario presiona Volver.</summary>
        public event Action? BackRequested;

        /// <summary>
        /// Se dispara cuando se necesita confirmación del usuario antes de una acción destructiva.
        /// Devuelve true si el usuario confirma.
        /// </summary>
        public event Func<string, bool>? ConfirmationRequested;

        // ─── Métodos públicos ───────────────────────────────────────

        /// <summary>Carga inicial — busca categorías según el filtro actual.</summary>
        public async Task LoadAsync()
        {
            // The first load is simply a search using the current SoloActivas and SearchText
            // values.
            await SearchAsync();
        }

        // ─── Métodos privados ───────────────────────────────────────

        private async Task SearchAsync()
        {
            IsBusy        = true;
            StatusMessage = "Buscando...";

            try
            {
                // SoloActivas true sends includeInactive false, so inactive categories are left
                // out before any text filtering.
                var all = await _categoryService.GetAllCategoriesAsync(includeInactive: !SoloActivas);

                // Matching is a case-insensitive substring test on Name or Description, and a null
                // Description never matches. For example, SearchText "beb" keeps "Bebidas", while
                // empty or whitespace-only text keeps every row. The text is not trimmed before
                // matching.
                var filtered = string.IsNullOrWhiteSpace(SearchText)
                    ? all
                    : all.Where(c =>
                        c.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                        (c.Description?.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ?? false))
                      .ToList();

                // Clear runs only after the service call succeeds, so on an error the previous
                // rows stay on screen.
                Categories.Clear();
                foreach (var c in filtered)
                    Categories.Add(c);

                StatusMessage = $"{Categories.Count} categoría(s) encontrada(s).";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error al buscar: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task DeleteSelectedAsync()
        {
            if (SelectedCategory == null) return;

            var confirmed = ConfirmationRequested?.Invoke(
                $"¿Eliminar la categoría '{SelectedCategory.Name}'?\n" +
                $"Solo es posible si no tiene productos ni subcategorías asociadas.");

            // With no handler attached, confirmed stays null and counts as a refusal. With several
            // handlers, only the last handler's answer counts.
            if (confirmed != true) return;

            IsBusy = true;
            try
            {
                await _categoryService.DeleteCategoryAsync(SelectedCategory.Id);
                // The reload replaces the rows, and the next line overwrites the count message
                // that SearchAsync just wrote.
                await SearchAsync();
                StatusMessage = "Categoría eliminada.";
            }
            catch (InvalidOperationException ex)
            {
                // Refusals thrown as InvalidOperationException get the "No se puede eliminar"
                // prefix, and other errors get a generic one.
                StatusMessage = $"No se puede eliminar: {ex.Message}";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ToggleActiveAsync()
        {
            if (SelectedCategory == null) return;

            IsBusy = true;
            try
            {
                // The new state is taken from the selected row before the call, and this action
                // asks for no confirmation. With SoloActivas true, a category that was just
                // deactivated drops out of the grid after the reload below, and the next status
                // line replaces the count message.
                var nuevoEstado = !SelectedCategory.IsActive;
                await _categoryService.SetCategoryActiveStatusAsync(SelectedCategory.Id, nuevoEstado);
                await SearchAsync();
                StatusMessage = nuevoEstado ? "Categoría activada." : "Categoría desactivada.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
