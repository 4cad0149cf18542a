/*
 * Code-behind for the product form; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Evvitra.UI.WpfApp.Views;

public partial class ProductFormView : UserControl
{
    public ProductFormView() => InitializeComponent();
}
