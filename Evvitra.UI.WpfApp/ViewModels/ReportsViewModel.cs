/*
 * Page view model whose only behaviour is the "reports" help topic.
 */
using Evvitra.UI.WpfApp.ViewModels.Base;

namespace Evvitra.UI.WpfApp.ViewModels
{
    public class ReportsViewModel : BaseViewModel
    {
        public override string HelpTopicId => "reports";
    }
}
