/*
 * Code-behind for the cash session view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Evvitra.UI.WpfApp.Views;

public partial class CashSessionView : UserControl
{
    public CashSessionView() => InitializeComponent();
}
