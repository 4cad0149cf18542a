/*
 * Code-behind for the inventory movements list; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Evvitra.UI.WpfApp.Views;

public partial class InventoryMovementsView : UserControl
{
    public InventoryMovementsView() => InitializeComponent();
}
