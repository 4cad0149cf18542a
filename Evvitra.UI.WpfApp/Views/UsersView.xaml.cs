/*
 * Code-behind for the users view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Evvitra.UI.WpfApp.Views;

public partial class UsersView : UserControl
{
    public UsersView() => InitializeComponent();
}
