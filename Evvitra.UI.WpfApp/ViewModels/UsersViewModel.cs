/*
 * Page view model whose only behaviour is the "users" help topic.
 */
using Evvitra.UI.WpfApp.ViewModels.Base;

namespace Evvitra.UI.WpfApp.ViewModels
{
    public class UsersViewModel : BaseViewModel
    {
        public override string HelpTopicId => "users";
    }
}
