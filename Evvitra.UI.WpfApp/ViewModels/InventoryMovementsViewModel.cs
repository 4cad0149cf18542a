/*
 * Shows stock movement history for one inventory record, filtered by movement type and date range.
 * A host calls LoadForProductAsync to set the product, which refreshes Title and runs the same
 * search that SearchCommand runs. Later searches reuse the stored product together with the
 * current filter values. Each search replaces the contents of Movements, and StatusMessage reports
 * an empty result or a failure. BackCommand only raises BackRequested, leaving navigation to the
 * host.
 */
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.UI.WpfApp.ViewModels.Base;
using System.Collections.ObjectModel;

namespace Evvitra.UI.WpfApp.ViewModels;

public class InventoryMovementsViewModel : BaseViewModel
{
    private readonly IInventoryService _inventoryService;
    private InventoryDto? _inventory;
    private string _statusMessage = string.Empty;

    public override string HelpTopicId => "inventory-history";

    /// <summary>
    /// The first entry has a null value, so choosing it clears FilterType and the search sends no
    /// type restriction.
    /// </summary>
    public ObservableCollection<MovementTypeFilterItem> TypeFilters { get; } = new()
    {
        new MovementTypeFilterItem(null, "Todos"),
        new MovementTypeFilterItem(InventoryMovementType.Purchase, "Compra"),
        new MovementTypeFilterItem(InventoryMovementType.Return, "Devolución"),
        new MovementTypeFilterItem(InventoryMovementType.Adjustment, "Ajuste"),
        new MovementTypeFilterItem(InventoryMovementType.Damage, "Daño / Merma"),
        new MovementTypeFilterItem(InventoryMovementType.Sale, "Venta"),
    };

    public ObservableCollection<InventoryMovementDto> Movements { get; } = new();

    public InventoryMovementsViewModel(IInventoryService inventoryService)
    {
        _inventoryService = inventoryService;
        SearchCommand = new AsyncRelayCommand(SearchAsync);
        BackCommand = new RelayCommand(() => BackRequested?.Invoke());
    }

    /// <summary>
    /// Until LoadForProductAsync supplies a product, the generic heading is shown. Because Title is
    /// computed, that method raises its change notification explicitly.
    /// </summary>
    public string Title => _inventory is not null
        ? $"Movimientos — {_inventory.ProductCode} {_inventory.ProductName}"
        : "Historial de Movimientos";

    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
    private bool _isBusy;

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            // HasStatusMessage is derived from the backing field, so it is re-announced only when
            // SetProperty reports a change. Clearing an already empty message raises nothing
            // extra.
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
    }
    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

    public InventoryMovementType? FilterType { get => _filterType; set => SetProperty(ref _filterType, value); }
    private InventoryMovementType? _filterType;
    public DateTime? FilterFrom { get => _filterFrom; set => SetProperty(ref _filterFrom, value); }
    private DateTime? _filterFrom;
    public DateTime? FilterTo { get => _filterTo; set => SetProperty(ref _filterTo, value); }
    private DateTime? _filterTo;

    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand BackCommand { get; }

    public event Action? BackRequested;

    /// <summary>
    /// The product is stored before searching so that the filter built in SearchAsync picks up its
    /// ids.
    /// </summary>
    public async Task LoadForProductAsync(InventoryDto inventory)
    {
        _inventory = inventory;
        OnPropertyChanged(nameof(Title));
        await SearchAsync();
    }

    private async Task SearchAsync()
    {
        IsBusy = true;
        StatusMessage = string.Empty;

        try
        {
            // Only the first page of at most 200 movements is requested, and rows beyond that are
            // not shown. If no product was loaded, both ids are sent as null.
            var filter = new InventoryMovementFilterDto
            {
                InventoryId = _inventory?.InventoryId,
                ProductId = _inventory?.ProductId,
                Type = FilterType,
                From = FilterFrom,
                To = FilterTo,
                PageNumber = 1,
                PageSize = 200,
            };

            var results = await _inventoryService.GetMovementsAsync(filter);
            // Clearing happens after the await, so the old list stays visible while the query runs
            // and is left untouched if the call throws.
            Movements.Clear();
            foreach (var m in results) Movements.Add(m);

            StatusMessage = Movements.Count == 0 ? "Sin movimientos en el período." : string.Empty;
        }
        catch (Exception ex)
        {
            // Any exception becomes a visible message, and the previous Movements are kept.
            StatusMessage = "Error: " + ex.Message;
        }
        finally
        {
            // Runs on both success and failure, so the busy flag never stays set after a search.
            IsBusy = false;
        }
    }
}

public record MovementTypeItem(InventoryMovementType Value, string Label);
public record MovementTypeFilterItem(InventoryMovementType? Value, string Label);
