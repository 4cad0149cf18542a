/*
 * Code-behind for the sale view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Evvitra.UI.WpfApp.Views;

public partial class SaleView : UserControl
{
    public SaleView() => InitializeComponent();
}
