/*
 * Main shell window whose menu buttons each forward to one MainViewModel navigation method; the
 * injected view model is also the DataContext, so bindings and click handlers share one instance.
 */
using System.Windows;
using Evvitra.UI.WpfApp.ViewModels;

namespace Evvitra.UI.WpfApp;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
    }

    private void OnPosClick(object sender, RoutedEventArgs e) => _viewModel.ShowPos();
    private void OnCatalogClick(object sender, RoutedEventArgs e) => _viewModel.ShowProductCatalog();
    private void OnInventoryClick(object sender, RoutedEventArgs e) => _viewModel.ShowInventory();
    private void OnDashboardClick(object sender, RoutedEventArgs e) => _viewModel.ShowDashboard();
    private void OnReportsClick(object sender, RoutedEventArgs e) => _viewModel.ShowReports();
    private void OnUsersClick(object sender, RoutedEventArgs e) => _viewModel.ShowUsers();
    /// <summary>
    /// Logout is also left to the view model; the window keeps no other state.
    /// </summary>
    private void OnLogoutClick(object sender, RoutedEventArgs e) => _viewModel.LogoutAndReturn();
}
