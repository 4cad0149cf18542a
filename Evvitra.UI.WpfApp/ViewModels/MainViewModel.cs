using System;
using System.Threading.Tasks;
using Evvitra.UI.WpfApp.Help;
using Evvitra.UI.WpfApp.ViewModels.Base;
using Evvitra.UI.WpfApp.Views;
using System.Windows;
using Evvitra.Business.Interfaces.Services;
using Evvitra.Data.Enums;
using Evvitra.Data.Models.DTOs;
using Evvitra.Modules.IdentityAccess.Application;
using System.Windows.Input;

namespace Evvitra.UI.WpfApp.ViewModels
{
    // =========================================================================
    // MainViewModel — contexto por permiso (RBAC)
    //
    // Este ViewModel:
    // - usa ISessionContext para saber quién está logueado;
    // - usa ITenantPermissionEvaluator para decidir qué pantalla navega;
    // - muestra detalles del usuario autenticado.
    // =========================================================================
    public class MainViewModel : BaseViewModel
    {
        private readonly IAuthService _authService;
        private readonly IProductService _productService;
        private readonly ICategoryService _categoryService;
        private readonly ICashSessionService _cashSessionService;
        private readonly ISaleService _saleService;
        private readonly IInventoryService _inventoryService;

        private readonly ISessionContext _sessionContext;
        private readonly ITenantPermissionEvaluator _permissions;
        private readonly ISyncService? _syncService;
        private readonly IDeviceProvisioningService _deviceProvisioningService;

        private BaseViewModel? _currentView;
        private string _syncStatus = "Modo offline — sin sincronización reciente";

        // Estado de la sincronización en segundo plano.
        private bool _isSyncing;

        // Ayuda contextual del shell principal.
        private bool _isHelpOpen;
        public override string HelpTopicId => "general";

        public MainViewModel(
            IAuthService authService,
            IProductService productService,
            ICategoryService categoryService,
            ICashSessionService cashSessionService,
            ISaleService saleService,
            IInventoryService inventoryService,
            ISessionContext sessionContext,
            ITenantPermissionEvaluator permissions,
            Evvitra.Business.Interfaces.Services.IDeviceProvisioningService deviceProvisioningService,
            ISyncService? syncService = null)
        {
            _authService = authService;
            _productService = productService;
            _categoryService = categoryService;
            _cashSessionService = cashSessionService;
            _saleService = saleService;
            _inventoryService = inventoryService;
            _sessionContext = sessionContext;
            _permissions = permissions;
            _syncService = syncService;
            _deviceProvisioningService = deviceProvisioningService;

            // Sincronización manual bajo demanda (ej. desde la barra de estado).
            // Solo habilitado estando autenticado y sin otra sincronización en curso.
            SyncCommand = new AsyncRelayCommand(
                TriggerBackgroundSyncAsync,
                () => IsAuthenticated && !IsSyncing && _syncService != null);

            // Ayuda contextual. El contenido se resuelve fácil: por la clave de manual
            // de la vista actual (BaseViewModel.HelpTopicId), con el catálogo de la app como respaldo.
            ToggleHelpCommand = new RelayCommand(() => IsHelpOpen = !IsHelpOpen);
            // Close is only enabled while the panel is open. The IsHelpOpen setter raises
            // RaiseCanExecuteChanged to keep this current.
            CloseHelpCommand  = new RelayCommand(() => IsHelpOpen = false, () => IsHelpOpen);

            // La ayuda en línea es opcional; si no se puede abrir, se avisa al usuario.
            OpenOnlineHelpCommand = new RelayCommand(OpenOnlineHelp);

            // The shell always starts on the login screen, and a new LoginViewModel is built each
            // time.
            ShowLogin();
        }

        public AsyncRelayCommand SyncCommand { get; }

        /// <summary>Alterna el panel de ayuda del topbar.</summary>
        public RelayCommand ToggleHelpCommand { get; }

        /// <summary>Cierra el panel de ayuda.</summary>
        public RelayCommand CloseHelpCommand { get; }

        /// <summary>Abre la ayuda pública de EVVAVO en modo opcional.</summary>
        public RelayCommand OpenOnlineHelpCommand { get; }

        // ── Navegación Reactiva con MVVM ──
        public BaseViewModel? CurrentView
        {
            get => _currentView;
            private set
            {
                // CurrentHelpTopic depends on the current view, so it is re-notified whenever the
                // view actually changes.
                if (SetProperty(ref _currentView, value))
                    OnPropertyChanged(nameof(CurrentHelpTopic));
            }
        }

        /// <summary>Topic efectivo de la vista en pantalla.</summary>
        public HelpTopic CurrentHelpTopic => HelpCatalog.Get(_currentView?.HelpTopicId);

        public bool IsHelpOpen
        {
            get => _isHelpOpen;
            set
            {
                if (SetProperty(ref _isHelpOpen, value))
                    CloseHelpCommand.RaiseCanExecuteChanged();
            }
        }

        private void OpenOnlineHelp()
        {
            try
            {
                // UseShellExecute is needed to open a URL in the default browser. Any failure here
                // only shows an informational message; it never stops the app.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CurrentHelpTopic.OnlineUrl)
                {
                    UseShellExecute = true
                });
            }
            catch (System.Exception)
            {
                MessageBox.Show("No fue posible abrir la ayuda en línea. Puedes continuar usando la ayuda incluida en EVVAVO.",
                    "Ayuda de EVVAVO", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // ── Contexto del usuario y permisos ──

        public bool IsAuthenticated => _sessionContext.IsAuthenticated;

        public string CurrentUserLabel
        {
            get
            {
                LoggedUserDto? user = _sessionContext.CurrentUser;

                // Empty when nobody is logged in, so the label shows nothing.
                return user == null
                    ? string.Empty
                    : $"{user.FullName}  ·  {user.Role}";
            }
        }

        // Canal de venta. Requiere emitir ventas y abrir CAJA POS.
        public bool CanAccessPos =>
            _permissions.IsGranted("sales.create") &&
            _permissions.IsGranted("cash.operate");

        /// <summary>
        /// These are evaluated on every read. NotifyNavVisibility must be called after login or
        /// logout so bindings read them again.
        /// </summary>
        public bool CanAccessCatalog      => _permissions.IsGranted("catalog.read");
        public bool CanManageCatalog      => _permissions.IsGranted("catalog.manage");
        public bool CanAccessInventory    => _permissions.IsGranted("inventory.read");
        public bool CanAccessReports      => _permissions.IsGranted("reports.read");
        public bool CanAccessUsers        => _permissions.IsGranted("users.manage");

        /// <summary>Estado de sincronización y alertas offline mostrado en la barra de estado.</summary>
        public string SyncStatus
        {
            get => _syncStatus;
            private set => SetProperty(ref _syncStatus, value);
        }

        /// <summary>
        /// true mientras corre la <see cref="Business.Interfaces.Services.ISyncService.SyncAllAsync"/>
        /// de fondo. La UI lo usa para deshabilitar la sincronización manual y
        /// evitar dos sincronizaciones concurrentes.
        /// </summary>
        public bool IsSyncing
        {
            get => _isSyncing;
            private set
            {
                // Nothing is re-queried when the value did not change.
                if (SetProperty(ref _isSyncing, value) == false) return;

                // Re-evalúa "SyncCommand.CanExecute" y cualquier binding a IsSyncing.
                Application.Current.Dispatcher.InvokeAsync(CommandManager.InvalidateRequerySuggested);
            }
        }

        // ── Métodos de navegación ──

        private void ShowLogin()
        {
            // Each attempt gets a new LoginViewModel, so after a logout the username and
            // enrollment code from the previous session are gone.
            LoginViewModel loginVM = new LoginViewModel(_authService, _deviceProvisioningService);

            loginVM.LoginSucceeded += () =>
            {
                // The permission-based properties are refreshed first, so the menu reflects the
                // new user before routing.
                NotifyNavVisibility();

                // Tras el login dispara un sync de fondo para no dejar la base
                // local desactualizada.
                _ = TriggerBackgroundSyncAsync();

                // The landing screen is chosen in priority order: POS, then inventory, then the
                // catalog. ShowProductCatalog returns without navigating if catalog.read is also
                // missing, so the login view stays on screen.
                if (CanAccessPos)
                    ShowCashSession();
                else if (CanAccessInventory)
                    ShowInventory();
                else
                    ShowProductCatalog();
            };

            CurrentView = loginVM;
            // Raised after a logout too, so the menu hides the modules of the previous user.
            NotifyNavVisibility();
        }

        // El menú lateral de la MainWindow depende del usuario autenticado.
        // Cada nav se oculta si el rol no tiene el módulo correspondiente.
        private void NotifyNavVisibility()
        {
            OnPropertyChanged(nameof(IsAuthenticated));
            OnPropertyChanged(nameof(CurrentUserLabel));
            OnPropertyChanged(nameof(CanAccessPos));
            OnPropertyChanged(nameof(CanAccessCatalog));
            OnPropertyChanged(nameof(CanManageCatalog));
            OnPropertyChanged(nameof(CanAccessInventory));
            OnPropertyChanged(nameof(CanAccessReports));
            OnPropertyChanged(nameof(CanAccessUsers));
        }

        /// <summary>
        /// Sincronización en segundo plano con la nube.
        /// Se dispara automáticamente tras el login (ver <see cref="ShowLogin"/>) y
        /// puede re-dispararse manualmente desde la barra de estado. Tragar la excepción evita que
        /// una falla de red rompa la operación principal.
        /// </summary>
        private async Task TriggerBackgroundSyncAsync()
        {
            // This guard, not only SyncCommand's CanExecute, prevents overlap, because the
            // post-login call bypasses the command.
            if (_syncService == null || IsSyncing) return;

            IsSyncing = true;
            SyncStatus = "Sincronizando con la nube…";

            try
            {
                SyncSummaryDto summary = await _syncService.SyncAllAsync();

                // On a partial result every reported error is joined with "; " into the single
                // status-bar line.
                SyncStatus = summary.IsSuccess
                    ? $"✓ Sync — {summary.ProductsSynced} productos, {summary.SalesUploaded} ventas subidas."
                    : $"⚠ Sync parcial — {string.Join("; ", summary.Errors)}";
            }
            catch (Exception ex)
            {
                SyncStatus = $"Sin conexión con la nube ({ex.Message})";
            }
            finally
            {
                // Reset in finally, so a failed sync re-enables the manual command.
                IsSyncing = false;
            }
        }

        /// <summary>
        /// Each Show* method builds a fresh view model and wires its events to shell navigation. No
        /// screen state is kept between visits. Every gate is checked again because child view
        /// models call back into these methods.
        /// </summary>
        private void ShowCashSession()
        {
            // Compuerta de navegación: sin permiso de POS no genera panel de cobro.
            if (!CanAccessPos) return;

            CashSessionViewModel cashSessionVm = new CashSessionViewModel(_cashSessionService);

            cashSessionVm.SessionReady += (_) => ShowPos();
            // Closing the cash session ends the user session and returns to login.
            cashSessionVm.SessionClosed += LogoutAndReturn;

            CurrentView = cashSessionVm;

            cashSessionVm.LoadAsync();
        }

        public void ShowPos()
        {
            // Compuerta de navegación: ruta protegida contra acceso no autorizado.
            if (!CanAccessPos) return;

            SaleViewModel vm = new SaleViewModel(_saleService, _productService);

            // Leaving the sale screen goes back through the cash session screen, which checks the
            // POS permission again.
            vm.BackRequested += ShowCashSession;

            vm.SaleConfirmed += (_) =>
            {
                // After a confirmed sale the same view model starts a new sale instead of
                // navigating.
                vm.NewSaleCommand.Execute(null);
            };

            CurrentView = vm;

            // The view is assigned before starting the sale, so the first sale starts on the
            // visible instance.
            vm.NewSaleCommand.Execute(null);
        }

        public void ShowProductCatalog()
        {
            // Compuerta de navegación: evita visibilidad no autorizada.
            if (!CanAccessCatalog) return;

            ProductListViewModel vm = BuildProductListViewModel();

            CurrentView = vm;
            vm.LoadAsync();
        }

        /// <summary>
        /// ProductListViewModel con sus flujos de navegación conectados. Se extrae para
        /// reutilizar la misma configuración (crear/editar/categorías) tanto al entrar desde
        /// el menú lateral como desde el botón "Volver" de la lista de categorías.
        /// </summary>
        private ProductListViewModel BuildProductListViewModel()
        {
            // The management permission is fixed when the list is built. Its commands read it, but
            // it is not refreshed on later permission changes.
            ProductListViewModel vm = new ProductListViewModel(_productService, CanManageCatalog);

            vm.NewProductRequested += ShowNewProductForm;
            vm.EditProductRequested += ShowEditProductForm;

            // Sistema CRUD de Categorías
            vm.CategoriesRequested += ShowCategoryList;

            return vm;
        }

        private void ShowNewProductForm()
        {
            if (!CanManageCatalog) return;

            ProductFormViewModel formVm = new ProductFormViewModel(_productService, _categoryService);

            formVm.Saved += (_product) => ShowProductCatalog();
            formVm.Cancelled += ShowProductCatalog;

            CurrentView = formVm;
            formVm.InitNewAsync();
        }

        private void ShowEditProductForm(ProductDto product)
        {
            if (!CanManageCatalog) return;

            ProductFormViewModel formVm = new ProductFormViewModel(_productService, _categoryService);

            formVm.Saved += (_product) => ShowProductCatalog();
            formVm.Cancelled += ShowProductCatalog;

            CurrentView = formVm;
            formVm.InitEditAsync(product);
        }

        // ── Sistema CRUD de Categorías ──

        private void ShowCategoryList()
        {
            // Ver categorías va aparejado al módulo de Catálogo (igual que la pantalla de productos);
            // la gestión CRUD se restringe a CatalogManage dentro de la propia CategoryListViewModel.
            if (!CanAccessCatalog) return;

            CategoryListViewModel listVm = BuildCategoryListViewModel();

            CurrentView = listVm;
            listVm.LoadAsync();
        }

        /// <summary>
        /// CategoryListViewModel con sus flujos de navegación conectados.
        /// </summary>
        private CategoryListViewModel BuildCategoryListViewModel()
        {
            CategoryListViewModel vm = new CategoryListViewModel(_categoryService, CanManageCatalog);

            // Going back rebuilds the product list, which reloads from page 1.
            vm.BackRequested += ShowProductCatalog;
            vm.NewCategoryRequested += ShowNewCategoryForm;
            vm.EditCategoryRequested += ShowEditCategoryForm;

            return vm;
        }

        private void ShowNewCategoryForm()
        {
            if (!CanManageCatalog) return;

            CategoryFormViewModel formVm = new CategoryFormViewModel(_categoryService);

            formVm.Saved += (_category) => ShowCategoryList();
            formVm.Cancelled += ShowCategoryList;

            CurrentView = formVm;
            formVm.InitNewAsync();
        }

        private void ShowEditCategoryForm(CategoryDto category)
        {
            if (!CanManageCatalog) return;

            CategoryFormViewModel formVm = new CategoryFormViewModel(_categoryService);

            formVm.Saved += (_category) => ShowCategoryList();
            formVm.Cancelled += ShowCategoryList;

            CurrentView = formVm;
            formVm.InitEditAsync(category);
        }

        // ── Panel Dashboard ──
        public void ShowDashboard()
        {
            // Compuerta de navegación: ruta protegida contra acceso no autorizado (403).
            if (!CanAccessReports) return;

            CurrentView = new DashboardViewModel();
        }

        // ── Módulo Inventario ──
        public void ShowInventory()
        {
            // Compuerta de navegación: ruta protegida contra acceso no autorizado (403).
            if (!CanAccessInventory) return;

            InventoryViewModel inventoryVm = new InventoryViewModel(_inventoryService);

            // Abre el sub-panel de formulario para un movimiento manual del producto seleccionado.
            inventoryVm.EntryRequested += (item) => ShowInventoryMovementForm(item, InventoryMovementType.Purchase);
            inventoryVm.AdjustRequested += (item) => ShowInventoryMovementForm(item, InventoryMovementType.Adjustment);
            // Abre el sub-panel de historial para el producto seleccionado.
            inventoryVm.HistoryRequested += ShowInventoryMovements;

            CurrentView = inventoryVm;
            inventoryVm.LoadAsync();
        }

        private void ShowInventoryMovementForm(InventoryDto item, InventoryMovementType defaultType)
        {
            InventoryMovementFormViewModel formVm = new InventoryMovementFormViewModel(_inventoryService);

            // Both outcomes rebuild the inventory screen, so the list reloads after a movement is
            // saved.
            formVm.Saved += (_) => ShowInventory();
            formVm.Cancelled += ShowInventory;

            CurrentView = formVm;
            formVm.Init(item, defaultType);
        }

        private void ShowInventoryMovements(InventoryDto item)
        {
            InventoryMovementsViewModel movementsVm = new InventoryMovementsViewModel(_inventoryService);

            movementsVm.BackRequested += ShowInventory;

            CurrentView = movementsVm;
            movementsVm.LoadForProductAsync(item);
        }

        // ── Reportes y usuarios ──
        public void ShowReports()
        {
            // Compuerta de navegación: ruta protegida contra acceso no autorizado (403).
            if (!CanAccessReports) return;

            CurrentView = new ReportsViewModel();
        }

        public void ShowUsers()
        {
            // Compuerta de navegación: ruta protegida contra acceso no autorizado (403).
            if (!CanAccessUsers) return;

            CurrentView = new UsersViewModel();
        }

        public void LogoutAndReturn()
        {
            // The session ends before ShowLogin, so the nav notifications it raises read the
            // logged-out state.
            _sessionContext.Logout();
            ShowLogin();
        }
    }
}
