/*
 * Code-behind for the category form; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Evvitra.UI.WpfApp.Views;

public partial class CategoryFormView : UserControl
{
    public CategoryFormView() => InitializeComponent();
}
