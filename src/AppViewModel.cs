/*
 * An empty view model that adds nothing to ViewModelBase.
 */
using ReactiveUI;

namespace ValveControl
{
    public class AppViewModel : ViewModelBase
    {
        public AppViewModel()
        {
            
        }
    }
}
