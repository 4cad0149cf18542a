/*
 * Product list view that answers its view model's confirmation requests with a Yes/No message box,
 * moving the subscription whenever the DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using Evvitra.UI.WpfApp.ViewModels;

namespace Evvitra.UI.WpfApp.Views;

public partial class ProductListView : UserControl
{
    public ProductListView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model stops it from prompting through this view after it has been
        // replaced.
        if (e.OldValue is ProductListViewModel oldVm) oldVm.ConfirmationRequested -= Confirm;
        if (e.NewValue is ProductListViewModel newVm) newVm.ConfirmationRequested += Confirm;
    }

    private static bool Confirm(string message) =>
        MessageBox.Show(message, "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
}
