using System.Windows;
using Splat;

namespace ValveControl
{
    /// <summary>
    /// Starts the app: finds the valve, then shows the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Every view model takes the valve from Splat, so it is registered before any view is
            // built. Finding no valve ends the process inside ValveInterface's constructor.
            Locator.CurrentMutable.RegisterConstant<IValveInterface>(new ValveInterface());
            new AppView { ViewModel = new AppViewModel() }.Show();
        }
    }
}
