/*
 * Code-behind for the inventory view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Evvitra.UI.WpfApp.Views;

public partial class InventoryView : UserControl
{
    public InventoryView() => InitializeComponent();
}
