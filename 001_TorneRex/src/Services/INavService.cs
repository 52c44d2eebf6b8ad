using System.Windows.Controls;

namespace TorneRex
{
    /// <summary>
    /// Shows a main view with its view model (see NavigationService).
    /// </summary>
    internal interface INavService
    {
        /// <summary>
        /// Resolves TViewModel from the container and makes it the current main view together with
        /// attachedView.
        /// </summary>
        void Navigate<TViewModel>(UserControl attachedView)
            where TViewModel : BaseViewModel;
    }
}
