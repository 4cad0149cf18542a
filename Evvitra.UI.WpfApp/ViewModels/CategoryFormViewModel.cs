/*
 * Drives one create-or-edit form for a category. InitNewAsync or InitEditAsync must run first to
 * set the mode, fill AvailableParents and load the fields. SaveCommand then builds a CategoryDto
 * from the bound properties and sends it to the create or update call that the mode selects. The
 * outcome reaches the caller through the Saved and Cancelled events, and validation, business and
 * unexpected failures become StatusMessage text with HasErrors set.
 */
using System.Collections.ObjectModel;
using FluentValidation;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;
using Evvitra.UI.WpfApp.ViewModels.Base;

namespace Evvitra.UI.WpfApp.ViewModels
{
    /// <summary>
    /// ViewModel del formulario de alta/edición de categoría.
    /// </summary>
    public class CategoryFormViewModel : BaseViewModel
    {
        private readonly ICategoryService _categoryService;
        private CategoryFormMode          _mode;
        /// <summary>
        /// Read only in Edit mode, as the key passed to UpdateCategoryAsync, because the outgoing
        /// CategoryDto carries no Id. ResetFields leaves it unchanged, and New mode never reads it.
        /// </summary>
        private int                       _editingCategoryId;

        private string  _name                = string.Empty;
        private string? _description;
        private int?    _parentCategoryId;
        private bool    _isActive            = true;
        private bool    _isBusy;
        private string  _statusMessage       = string.Empty;
        private bool    _hasErrors;

        public override string HelpTopicId => "category-form";

        /// <summary>Lista de categorías disponibles como padre (excluye la propia categoría en edición).</summary>
        public ObservableCollection<CategoryDto> AvailableParents { get; } = [];

        public CategoryFormViewModel(ICategoryService categoryService)
        {
            _categoryService = categoryService;
            // Save is disabled only while IsBusy is true. Cancel has no condition and changes no
            // state; it only raises Cancelled.
            SaveCommand      = new AsyncRelayCommand(SaveAsync, () => !IsBusy);
            CancelCommand    = new RelayCommand(() => Cancelled?.Invoke());
        }

        /// <summary>Título del formulario: "Nueva Categoría" o "Editar Categoría".</summary>
        public string Title => _mode == CategoryFormMode.New ? "Nueva Categoría" : "Editar Categoría";

        // ─── Propiedades ────────────────────────────────────────────

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string? Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        /// <summary>Id de la categoría padre. Null indica que es categoría raíz.</summary>
        public int? ParentCategoryId
        {
            get => _parentCategoryId;
            set => SetProperty(ref _parentCategoryId, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>Mensaje de retroalimentación al usuario.</summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); }
        }

        /// <summary>True cuando la última operación produjo errores de validación o negocio.</summary>
        public bool HasErrors
        {
            get => _hasErrors;
            set => SetProperty(ref _hasErrors, value);
        }

        public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

        // ─── Comandos ────────────────────────────────────────────────

        public AsyncRelayCommand SaveCommand   { get; }
        public RelayCommand      CancelCommand { get; }

        // ─── Eventos ─────────────────────────────────────────────────

        /// <summary>Se dispara cuando la categoría fue guardada exitosamente.</summary>
        public event Action<CategoryDto>? Saved;

        /// <summary>Se dispara cuando el usuario cancela.</summary>
        public event Action? Cancelled;

        // ─── Métodos públicos ─────────────────────────────────────────

        /// <summary>Inicializa el formulario en modo alta con la lista de categorías disponibles como padre.</summary>
        public async Task InitNewAsync()
        {
            _mode = CategoryFormMode.New;
            ResetFields();
            await LoadParentsAsync(null);
            // Title is computed from _mode, which raises no change notification of its own, so
            // both Init methods raise Title by hand after switching modes.
            OnPropertyChanged(nameof(Title));
        }

        /// <summary>Inicializa el formulario en modo edición con los datos de la categoría seleccionada.</summary>
        public async Task InitEditAsync(CategoryDto category)
        {
            _mode              = CategoryFormMode.Edit;
            _editingCategoryId = category.Id;
            // Messages are cleared before the parents load, so any error that LoadParentsAsync
            // writes is still visible when this method returns.
            StatusMessage    = string.Empty;
            HasErrors        = false;
            // The parent list is filled before the fields are assigned, so AvailableParents
            // already holds the matching item when ParentCategoryId is set.
            await LoadParentsAsync(category.Id);   // excluye a sí mismo de los posibles padres
            Name             = category.Name;
            Description      = category.Description;
            ParentCategoryId = category.ParentCategoryId;
            IsActive         = category.IsActive;
            OnPropertyChanged(nameof(Title));
        }

        private async Task LoadParentsAsync(int? excludeId)
        {
            try
            {
                // false is the includeInactive argument, so only active categories are offered as
                // parents. If this call throws, the Clear below never runs and the previous list
                // is kept.
                var all = await _categoryService.GetAllCategoriesAsync(false);

                // La propia categoría no puede ser su propio padre
                AvailableParents.Clear();
                // The placeholder with Id 0 stands for no parent. Picking it sets ParentCategoryId
                // to 0, which SaveAsync sends as null.
                AvailableParents.Add(new CategoryDto { Id = 0, Name = "(Sin categoría padre)" });
                // With excludeId null (new form), the int-to-null comparison is true for every
                // item, so all categories are kept. With excludeId 7, only the category whose Id
                // is 7 is dropped.
                foreach (var c in all.Where(c => c.Id != excludeId))
                    AvailableParents.Add(c);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Error al cargar categorías padre: {ex.Message}";
            }
        }

        private async Task SaveAsync()
        {
            IsBusy     = true;
            HasErrors  = false;
            StatusMessage = "Guardando...";

            try
            {
                // Blank or whitespace-only descriptions are sent as null, and both 0 and null
                // parent ids become null, which makes the category a root.
                var dto = new CategoryDto
                {
                    Name             = Name,
                    Description      = string.IsNullOrWhiteSpace(Description) ? null : Description,
                    ParentCategoryId = (ParentCategoryId == 0 || ParentCategoryId == null) ? null : ParentCategoryId,
                    IsActive         = IsActive
                };

                CategoryDto saved;

                if (_mode == CategoryFormMode.New)
                {
                    saved         = await _categoryService.CreateCategoryAsync(dto);
                    StatusMessage = $"Categoría '{saved.Name}' creada correctamente.";
                }
                else
                {
                    saved         = await _categoryService.UpdateCategoryAsync(_editingCategoryId, dto);
                    StatusMessage = $"Categoría '{saved.Name}' actualizada correctamente.";
                }

                // Saved receives the dto returned by the service, not the one built above.
                Saved?.Invoke(saved);
            }
            catch (ValidationException ex)
            {
                // FluentValidation's exception can carry several failures, and each ErrorMessage
                // goes on its own line.
                HasErrors     = true;
                StatusMessage = string.Join("\n", ex.Errors.Select(e => e.ErrorMessage));
            }
            catch (InvalidOperationException ex)
            {
                HasErrors     = true;
                // InvalidOperationException messages are shown unchanged, and any other exception
                // gets the "Error inesperado" prefix. HasErrors stays true until the next save or
                // Init clears it.
                StatusMessage = ex.Message;
            }
            catch (Exception ex)
            {
                HasErrors     = true;
                StatusMessage = $"Error inesperado: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Restores the new-form defaults, including IsActive true and empty messages.
        /// AvailableParents is not touched here; InitNewAsync reloads it afterwards.
        /// </summary>
        private void ResetFields()
        {
            Name             = string.Empty;
            Description      = null;
            ParentCategoryId = null;
            IsActive         = true;
            StatusMessage    = string.Empty;
            HasErrors        = false;
        }
    }
}
