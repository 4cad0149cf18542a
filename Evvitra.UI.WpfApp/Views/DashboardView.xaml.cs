/*
 * Code-behind for the dashboard; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Evvitra.UI.WpfApp.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}
