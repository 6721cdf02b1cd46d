using System.Windows;
using ReactiveUI;

namespace ValveControl
{
    /// <summary>
    /// The main window of the app.
    /// </summary>
    public partial class AppView : ReactiveWindow<AppViewModel>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AppView()
        {
            // Loads the window, which hosts a PositionView, an ImageView and a StatusBarView.
            InitializeComponent();
        }
    }
}
