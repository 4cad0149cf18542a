using System.Collections.ObjectModel;
using FluentValidation;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.UI.WpfApp.ViewModels.Base;

namespace Evvitra.UI.WpfApp.ViewModels
{
    /// <summary>
    /// ViewModel del formulario de movimiento de inventario.
    /// Se usa tanto para Registrar Entrada (Compra/Entrada, Devolución de cliente)
    /// como para Ajustar Stock (Ajuste+/-, Daño/Merma).
    /// MovementType se fija al abrir el diálogo; Quantity es positivo aquí (salvo en Ajuste,
    /// que admite negativos para restar) y se convierte al signo correcto antes de llamar a la Business Layer.
    /// </summary>
    public class InventoryMovementFormViewModel : BaseViewModel
    {
        private readonly IInventoryService _inventoryService;

        /// <summary>
        /// Null until Init runs. SaveAsync dereferences it without a check, so Init must come
        /// before saving.
        /// </summary>
        private InventoryDto?         _inventory;
        private InventoryMovementType _movementType;
        private int                   _quantity;
        private string                _reason        = string.Empty;
        private bool                  _isBusy;
        private string                _statusMessage = string.Empty;
        private bool                  _hasErrors;

        public override string HelpTopicId => "inventory-movement";

        /// <summary>
        /// Tipos permitidos para el diálogo abierto. Solo se carga la opción relevante
        /// (Entrada o Ajuste) y sus opciones afines. Se enlaza al ComboBox; bloquear la selección
        /// evita elegir un tipo incompatible con el flujo desde el que se abrió el diálogo.
        /// </summary>
        public ObservableCollection<MovementTypeItem> AvailableTypes { get; } = [];

        public InventoryMovementFormViewModel(IInventoryService inventoryService)
        {
            _inventoryService = inventoryService;
            SaveCommand       = new AsyncRelayCommand(SaveAsync, () => !IsBusy);
            CancelCommand     = new RelayCommand(() => Cancelled?.Invoke());
        }

        /// <summary>"Registrar Entrada" o "Ajustar Stock" según el tipo inicial del diálogo.</summary>
        public string Title => MovementType == InventoryMovementType.Purchase
            ? "Registrar Entrada"
            : "Ajustar Stock";

        /// <summary>Código + nombre del producto. Se enlaza al Label de encabezado en la vista.</summary>
        public string ProductLabel => _inventory is null
            ? string.Empty
            : $"{_inventory.ProductCode} — {_inventory.ProductName}";

        /// <summary>Stock actual en bodega. Referencia visual para el usuario.</summary>
        public int StockActual => _inventory?.CurrentStock ?? 0;

        /// <summary>
        /// Stock que quedaría después del movimiento.
        /// Daño/Merma usa Quantity como valor absoluto y lo resta, para que el campo siempre
        /// se lea como "cantidad" sin importar el tipo de movimiento elegido.
        /// </summary>
        public int StockResultante => StockActual + SignedQuantity;

        /// <summary>Cantidad con el signo que espera la Business Layer (Daño/Merma sale del stock).</summary>
        private int SignedQuantity => MovementType == InventoryMovementType.Damage
            ? -Math.Abs(Quantity)
            : Quantity;

        /// <summary>True si el resultado del movimiento dejaría el stock en negativo (no permitido).</summary>
        public bool StockResultanteNegativo => StockResultante < 0;

        /// <summary>Tipo de movimiento. Se enlaza al ComboBox de selección.</summary>
        public InventoryMovementType MovementType
        {
            get => _movementType;
            set
            {
                if (SetProperty(ref _movementType, value))
                {
                    OnPropertyChanged(nameof(Title));
                    // StockResultante depends on MovementType through SignedQuantity, so both
                    // derived values must be refreshed here.
                    OnPropertyChanged(nameof(StockResultante));
                    OnPropertyChanged(nameof(StockResultanteNegativo));
                }
            }
        }

        /// <summary>Cantidad a mover. Se enlaza al campo de texto en la vista. Positiva, salvo en Ajuste (+ / −).</summary>
        public int Quantity
        {
            get => _quantity;
            set
            {
                // Negative input becomes 0 unless the current type is Adjustment. The check uses
                // the type at the moment of assignment. Changing the type later does not re-check
                // an existing value.
                if (SetProperty(ref _quantity, value < 0 && MovementType != InventoryMovementType.Adjustment ? 0 : value))
                {
                    OnPropertyChanged(nameof(StockResultante));
                    OnPropertyChanged(nameof(StockResultanteNegativo));
                }
            }
        }

        /// <summary>Motivo opcional del movimiento. Se enlaza al campo de texto en la vista.</summary>
        public string Reason
        {
            get => _reason;
            set => SetProperty(ref _reason, value);
        }

        /// <summary>True mientras se ejecuta el guardado. Deshabilita los botones.</summary>
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>Mensaje de retroalimentación al usuario tras guardar o ante un error.</summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatusMessage)); }
        }

        /// <summary>True cuando el último guardado produjo errores de validación o de stock.</summary>
        public bool HasErrors
        {
            get => _hasErrors;
            set => SetProperty(ref _hasErrors, value);
        }

        /// <summary>True cuando hay un mensaje que mostrar. Evita líneas vacías en la vista.</summary>
        public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

        /// <summary>Comando que guarda el movimiento y cierra el diálogo con éxito.</summary>
        public AsyncRelayCommand SaveCommand { get; }

        /// <summary>Comando que cierra el diálogo sin cambios.</summary>
        public RelayCommand CancelCommand { get; }

        /// <summary>Se dispara cuando el movimiento se guardó.</summary>
        public event Action<InventoryDto>? Saved;

        /// <summary>Se dispara cuando el usuario cancela.</summary>
        public event Action? Cancelled;

        /// <summary>
        /// Preparar el diálogo antes de Show().
        /// defaultType define la opción inicial (Entrada o Ajuste).
        /// Las opciones seleccionables se siguen en <see cref="AvailableTypes"/>.
        /// </summary>
        public void Init(InventoryDto inventory, InventoryMovementType defaultType)
        {
            _inventory   = inventory;
            // MovementType is set before Quantity, so the clamp in the Quantity setter sees the
            // new type.
            MovementType = defaultType;
            Quantity     = 1;
            Reason       = string.Empty;
            StatusMessage = string.Empty;
            HasErrors     = false;

            BuildAvailableTypes(defaultType);

            // _inventory is assigned through the field, and the setters raise only on change.
            // Dependent values are therefore raised by hand here, even when type and quantity are
            // unchanged.
            OnPropertyChanged(nameof(ProductLabel));
            OnPropertyChanged(nameof(StockActual));
            OnPropertyChanged(nameof(StockResultante));
            OnPropertyChanged(nameof(Title));
        }

        /// <summary>
        /// Arma las opciones seleccionables según el flujo desde el que se abre el diálogo.
        /// Entrada: Compra/Entrada + Devolución de cliente.
        /// Ajuste: Ajuste +/- + Daño/Merma.
        /// </summary>
        private void BuildAvailableTypes(InventoryMovementType defaultType)
        {
            AvailableTypes.Clear();

            // Any defaultType other than Purchase gets the adjustment options.
            if (defaultType == InventoryMovementType.Purchase)
            {
                AvailableTypes.Add(new MovementTypeItem(InventoryMovementType.Purchase,           "📥 Compra / Entrada"));
                AvailableTypes.Add(new MovementTypeItem(InventoryMovementType.Return, "↩ Devolución de cliente"));
            }
            else
            {
                AvailableTypes.Add(new MovementTypeItem(InventoryMovementType.Adjustment,     "⚖ Ajuste (+ / −)"));
                AvailableTypes.Add(new MovementTypeItem(InventoryMovementType.Damage,  "🗑 Daño / Merma"));
            }
        }

        private async Task SaveAsync()
        {
            // The test is against zero only, because Adjustment allows negative quantities.
            if (Quantity == 0)
            {
                HasErrors     = true;
                StatusMessage = "La cantidad debe ser mayor a cero.";
                return;
            }
            // Checked locally before calling the service. Stock 2 with Damage 5 would give -3, so
            // saving is blocked and -3 appears in the message.
            if (StockResultanteNegativo)
            {
                HasErrors     = true;
                StatusMessage = $"El movimiento dejaría el stock en {StockResultante}. Verifica la cantidad.";
                return;
            }

            IsBusy        = true;
            HasErrors     = false;
            StatusMessage = "Guardando...";

            try
            {
                var dto = new RegisterMovementDto
                {
                    InventoryId  = _inventory!.InventoryId ?? 0,
                    ProductId    = _inventory.InventoryId is null ? _inventory.ProductId : null,
                    MovementType = MovementType,
                    Quantity     = SignedQuantity,
                    Reason       = string.IsNullOrWhiteSpace(Reason) ? null : Reason
                };

                var updated = await _inventoryService.RegisterMovementAsync(dto);
                // Raised only on success, with the inventory returned by the service.
                // StatusMessage is left as "Guardando...".
                Saved?.Invoke(updated);
            }
            catch (InvalidOperationException ex)
            {
                HasErrors     = true;
                StatusMessage = ex.Message;
            }
            catch (ValidationException ex)
            {
                HasErrors     = true;
                StatusMessage = string.Join("\n", ex.Errors.Select(e => e.ErrorMessage));
            }
            catch (Exception ex)
            {
                HasErrors     = true;
                StatusMessage = $"Error inesperado: {ex.Message}";
            }
            finally
            {
                // Runs on every path, re-enabling Save after any failure.
                IsBusy = false;
            }
        }
    }
}
