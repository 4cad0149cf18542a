/*
 * A user control that holds the help topic to show and two commands supplied by the host, all as
 * dependency properties so a parent view can bind them. None of the three is registered with
 * metadata, so each reads as null until the host sets or binds it, and replacing one runs no
 * change callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evvitra.UI.WpfApp.Help;

namespace Evvitra.UI.WpfApp.Controls;

/// <summary>
/// Reusable contextual-help panel.
/// </summary>
public partial class HelpPanel : UserControl
{
    public HelpPanel()
    {
        // Loads the control's XAML content, which must happen before any named element from that
        // markup is used.
        InitializeComponent();
    }

    public static readonly DependencyProperty TopicProperty =
        DependencyProperty.Register(
            nameof(Topic),
            typeof(HelpTopic),
            typeof(HelpPanel));

    public HelpTopic Topic
    {
        get => (HelpTopic)GetValue(TopicProperty);
        set => SetValue(TopicProperty, value);
    }

    public static readonly DependencyProperty CloseCommandProperty =
        DependencyProperty.Register(
            nameof(CloseCommand),
            typeof(ICommand),
            typeof(HelpPanel));

    public ICommand CloseCommand
    {
        get => (ICommand)GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }

    public static readonly DependencyProperty OnlineCommandProperty =
        DependencyProperty.Register(
            nameof(OnlineCommand),
            typeof(ICommand),
            typeof(HelpPanel));

    public ICommand OnlineCommand
    {
        get => (ICommand)GetValue(OnlineCommandProperty);
        set => SetValue(OnlineCommandProperty, value);
    }
}
