/*
 * Runs one point-of-sale ticket from creation to confirmation or cancellation. Each action sends
 * the current sale's id to the sale service and replaces CurrentSale with the sale it returns, so
 * the screen always shows the service's totals, lines and payments. Inputs for the next line
 * (code, quantity, discount, inventory bypass) and the next payment (method, amount, reference)
 * are held as bindable properties and partly reset after success. Every action sets IsBusy for its
 * duration, clears the status line first and puts any exception message there instead of letting
 * it escape. The view reacts to the SaleConfirmed and BackRequested events.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.UI.WpfApp.ViewModels.Base;

namespace Evvitra.UI.WpfApp.ViewModels
{
    /// <summary>
    /// Pairs a payment method value with the Spanish label shown to the cashier.
    /// </summary>
    public record PaymentMethodItem(PaymentMethod Value, string Display);

    public class SaleViewModel : BaseViewModel
    {
        private readonly ISaleService _saleService;
        private readonly IProductService _productService;

        public override string HelpTopicId => "sale";

        private SaleDto? _currentSale;
        private string _searchCode = string.Empty;
        private int _quantity = 1;
        private string _statusMessage = string.Empty;
        private SaleDetailDto? _selectedDetail;
        private decimal _discountPercent;
        private bool _bypassInventory;
        private bool _isBusy;
        private PaymentMethod _paymentMethod = PaymentMethod.Cash;
        private decimal _paymentAmount;
        private string _paymentReference = string.Empty;

        public SaleViewModel(ISaleService saleService, IProductService productService)
        {
            _saleService = saleService;
            _productService = productService;

            // Only these three methods are offered for selection, and cash is preselected by the
            // field's initial value.
            PaymentMethods = new ObservableCollection<PaymentMethodItem>
            {
                new(PaymentMethod.Cash, "Efectivo"),
                new(PaymentMethod.Card, "Tarjeta"),
                new(PaymentMethod.Transfer, "Transferencia")
            };

            // Starting a new sale has no predicate, so it stays enabled even while another sale is
            // open.
            NewSaleCommand = new AsyncRelayCommand(NewSaleAsync);
            AddDetailCommand = new AsyncRelayCommand(AddDetailAsync, () => CurrentSale is not null && !IsBusy);
            RemoveDetailCommand = new AsyncRelayCommand(RemoveDetailAsync, () => SelectedDetail is not null && !IsBusy);
            // A payment also needs an amount above zero; resetting it to 0 after each payment
            // disables the command again.
            AddPaymentCommand = new AsyncRelayCommand(AddPaymentAsync, () => CurrentSale is not null && !IsBusy && PaymentAmount > 0);
            ConfirmCommand = new AsyncRelayCommand(ConfirmAsync, () => CurrentSale is not null && !IsBusy);
            CancelSaleCommand = new AsyncRelayCommand(CancelSaleAsync, () => CurrentSale is not null && !IsBusy);
            BackCommand = new RelayCommand(() => BackRequested?.Invoke());
        }

        public SaleDto? CurrentSale
        {
            get => _currentSale;
            // The setter is private because only service results replace the sale. HasSale is
            // computed, so it is announced by hand after every assignment.
            private set
            {
                SetProperty(ref _currentSale, value);
                OnPropertyChanged(nameof(HasSale));
            }
        }

        public bool HasSale => _currentSale is not null;

        public SaleDetailDto? SelectedDetail
        {
            get => _selectedDetail;
            set => SetProperty(ref _selectedDetail, value);
        }

        public string SearchCode
        {
            get => _searchCode;
            set => SetProperty(ref _searchCode, value);
        }

        public int Quantity
        {
            get => _quantity;
            // Values below 1 are stored as 1, so typing 0 or -3 gives a quantity of 1.
            set => SetProperty(ref _quantity, value < 1 ? 1 : value);
        }

        public decimal DiscountPercent
        {
            get => _discountPercent;
            set => SetProperty(ref _discountPercent, value);
        }

        public bool BypassInventory
        {
            get => _bypassInventory;
            set => SetProperty(ref _bypassInventory, value);
        }

        public ObservableCollection<PaymentMethodItem> PaymentMethods { get; }

        public PaymentMethod PaymentMethod
        {
            get => _paymentMethod;
            set => SetProperty(ref _paymentMethod, value);
        }

        public decimal PaymentAmount
        {
            get => _paymentAmount;
            set => SetProperty(ref _paymentAmount, value);
        }

        public string PaymentReference
        {
            get => _paymentReference;
            set => SetProperty(ref _paymentReference, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                // HasStatusMessage is only announced when the text actually changed, which
                // SetProperty reports through its return value.
                if (SetProperty(ref _statusMessage, value))
                    OnPropertyChanged(nameof(HasStatusMessage));
            }
        }

        public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        public AsyncRelayCommand NewSaleCommand { get; }
        public AsyncRelayCommand AddDetailCommand { get; }
        public AsyncRelayCommand RemoveDetailCommand { get; }
        public AsyncRelayCommand AddPaymentCommand { get; }
        public AsyncRelayCommand ConfirmCommand { get; }
        public AsyncRelayCommand CancelSaleCommand { get; }
        public RelayCommand BackCommand { get; }

        public event Action? BackRequested;
        public event Action<SaleDto>? SaleConfirmed;

        private async Task NewSaleAsync()
        {
            IsBusy = true;
            StatusMessage = string.Empty;
            try
            {
                // The sale is created with an empty request; afterwards the line and payment
                // inputs are reset, while PaymentReference and BypassInventory keep their values.
                CurrentSale = await _saleService.CreateSaleAsync(new CreateSaleDto());
                SearchCode = string.Empty;
                Quantity = 1;
                DiscountPercent = 0;
                PaymentAmount = 0;
            }
            catch (System.Exception ex)
            {
                StatusMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task AddDetailAsync()
        {
            // A blank code returns without a message and without touching IsBusy.
            if (CurrentSale is null || string.IsNullOrWhiteSpace(SearchCode)) return;

            IsBusy = true;
            StatusMessage = string.Empty;
            try
            {
                var code = SearchCode.Trim();
                // The internal code is tried first and the barcode only if that finds nothing; the
                // trimmed text is used for both lookups.
                var product = await _productService.GetProductByCodeAsync(code)
                           ?? await _productService.GetProductByBarcodeAsync(code);
                if (product is null)
                {
                    // Inputs are left as typed so the cashier can correct them. The return still
                    // runs the finally block that clears IsBusy.
                    StatusMessage = $"Producto '{SearchCode}' no encontrado.";
                    return;
                }

                var dto = new AddSaleDetailDto
                {
                    ProductId = product.Id,
                    Quantity = Quantity,
                    DiscountPercent = DiscountPercent,
                    BypassInventory = BypassInventory
                };
                // The service returns the whole updated sale, including totals. Only code,
                // quantity and discount are reset afterwards, so the inventory bypass stays on for
                // later lines.
                CurrentSale = await _saleService.AddDetailAsync(CurrentSale.Id, dto);
                SearchCode = string.Empty;
                Quantity = 1;
                DiscountPercent = 0;
            }
            catch (System.Exception ex)
            {
                StatusMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task RemoveDetailAsync()
        {
            if (CurrentSale is null || SelectedDetail is null) return;

            IsBusy = true;
            StatusMessage = string.Empty;
            try
            {
                CurrentSale = await _saleService.RemoveDetailAsync(CurrentSale.Id, SelectedDetail.Id);
                // The selection is cleared because the removed line is no longer in the sale that
                // was just returned.
                SelectedDetail = null;
            }
            catch (System.Exception ex)
            {
                StatusMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task AddPaymentAsync()
        {
            if (CurrentSale is null) return;

            IsBusy = true;
            StatusMessage = string.Empty;
            try
            {
                var dto = new AddSalePaymentDto
                {
                    PaymentMethod = PaymentMethod,
                    Amount = PaymentAmount,
                    Reference = string.IsNullOrWhiteSpace(PaymentReference) ? null : PaymentReference
                };
                CurrentSale = await _saleService.AddPaymentAsync(CurrentSale.Id, dto);
                PaymentAmount = 0;
                PaymentReference = string.Empty;
            }
            catch (System.Exception ex)
            {
                StatusMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ConfirmAsync()
        {
            if (CurrentSale is null) return;

            IsBusy = true;
            StatusMessage = string.Empty;
            try
            {
                var confirmed = await _saleService.ConfirmSaleAsync(CurrentSale.Id);
                // The sale is cleared before the event fires, so handlers see HasSale false, and
                // they receive the confirmed sale returned by the service.
                CurrentSale = null;
                SaleConfirmed?.Invoke(confirmed);
            }
            catch (System.Exception ex)
            {
                StatusMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task CancelSaleAsync()
        {
            if (CurrentSale is null) return;

            IsBusy = true;
            StatusMessage = string.Empty;
            try
            {
                // Cancellation always sends this fixed reason text. On failure the sale stays open
                // and the error is shown.
                await _saleService.CancelSaleAsync(CurrentSale.Id, "Cancelada por cajero");
                CurrentSale = null;
            }
            catch (System.Exception ex)
            {
                StatusMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
