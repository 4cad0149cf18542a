/*
 * Lists the stock records returned by GetStockByBranchAsync, narrowed by free text and an optional
 * low-stock flag. LoadAsync and SearchCommand share one search routine, which replaces Items and
 * sets StatusMessage. The selected row is handed to the host through the EntryRequested,
 * AdjustRequested and HistoryRequested events, and each command is gated on the current selection.
 */
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Models.DTOs;
using Evvitra.UI.WpfApp.ViewModels.Base;
using System.Collections.ObjectModel;

namespace Evvitra.UI.WpfApp.ViewModels;

public class InventoryViewModel : BaseViewModel
{
    private readonly IInventoryService _inventoryService;

    public override string HelpTopicId => "inventory";

    public ObservableCollection<InventoryDto> Items { get; } = new();

    public InventoryViewModel(IInventoryService inventoryService)
    {
        _inventoryService = inventoryService;
        SearchCommand = new AsyncRelayCommand(SearchAsync);
        // Entry needs only a selection, while adjust and history also require HasInventory. With
        // no selection, Selected?.HasInventory yields null, and the == true comparison turns that
        // into false.
        EntryCommand = new RelayCommand(() => EntryRequested?.Invoke(Selected), () => Selected is not null);
        AdjustCommand = new RelayCommand(() => AdjustRequested?.Invoke(Selected), () => Selected?.HasInventory == true);
        HistoryCommand = new RelayCommand(() => HistoryRequested?.Invoke(Selected), () => Selected?.HasInventory == true);
    }

    public string SearchText { get => _searchText; set => SetProperty(ref _searchText, value); }
    private string _searchText = string.Empty;

    public bool OnlyLowStock { get => _onlyLowStock; set => SetProperty(ref _onlyLowStock, value); }
    private bool _onlyLowStock;

    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
    private bool _isBusy;

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            // HasError-style pattern: HasStatusMessage is re-raised only when the message actually
            // changed.
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
    }
    private string _statusMessage = string.Empty;

    public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);
    public InventoryDto? Selected { get => _selected; set => SetProperty(ref _selected, value); }
    private InventoryDto? _selected;

    public AsyncRelayCommand SearchCommand { get; }
    public RelayCommand EntryCommand { get; }
    public RelayCommand AdjustCommand { get; }
    public RelayCommand HistoryCommand { get; }

    public event Action<InventoryDto?>? EntryRequested;
    public event Action<InventoryDto?>? AdjustRequested;
    public event Action<InventoryDto?>? HistoryRequested;

    public async Task LoadAsync() => await SearchAsync();

    private async Task SearchAsync()
    {
        IsBusy = true;
        StatusMessage = string.Empty;

        try
        {
            // Empty or whitespace-only text is sent as null, so input such as "   " is not used as
            // a search term. OnlyLowStock is passed through as is.
            var items = await _inventoryService.GetStockByBranchAsync(
                OnlyLowStock,
                string.IsNullOrWhiteSpace(SearchText) ? null : SearchText);

            // Items are replaced only after the service returns, so a failed call keeps the
            // earlier rows on screen.
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);

            // An empty result shows a message, and any non-empty result clears it.
            StatusMessage = Items.Count == 0 ? "Sin resultados." : string.Empty;
        }
        catch (Exception ex)
        {
            StatusMessage = "Error al cargar inventario: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
