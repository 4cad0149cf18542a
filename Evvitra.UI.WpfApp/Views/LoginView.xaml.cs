/*
 * Login view that passes the password box text to the view model's login command, both on button
 * click and on Enter in the password box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evvitra.UI.WpfApp.ViewModels;

namespace Evvitra.UI.WpfApp.Views;

public partial class LoginView : UserControl
{
    public LoginView() => InitializeComponent();

    private void OnLoginClick(object sender, RoutedEventArgs e) => Login();

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Login();
    }

    /// <summary>
    /// The password travels as the command parameter, and CanExecute decides whether it is sent.
    /// </summary>
    private void Login()
    {
        if (DataContext is LoginViewModel vm && vm.LoginCommand.CanExecute(passwordBox.Password))
            vm.LoginCommand.Execute(passwordBox.Password);
    }
}
