using Evvitra.UI.WpfApp.ViewModels.Base;

namespace Evvitra.UI.WpfApp.ViewModels
{
    /// <summary>
    /// ViewModel de la pantalla de inicio.
    /// </summary>
    public class DashboardViewModel : BaseViewModel
    {
        /// <summary>
        /// Overrides the base help topic with a fixed key for this screen.
        /// </summary>
        public override string HelpTopicId => "dashboard";
    }
}
