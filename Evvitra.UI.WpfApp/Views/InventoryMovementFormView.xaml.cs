/*
 * Code-behind for the inventory movement form; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Evvitra.UI.WpfApp.Views;

public partial class InventoryMovementFormView : UserControl
{
    public InventoryMovementFormView() => InitializeComponent();
}
