/*
 * Provides the status bar's calibrate command and configuration text, and defines
 * ValveConfiguration, the table of valve layouts by index. The command runs Interface.Calibrate
 * and is enabled only while Interface.Status reports Ready. The text is taken from the
 * configuration task once that task completes.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace ValveControl
{
    public class StatusBarViewModel : ViewModelBase
    {
        [ObservableAsProperty]
        public string ConfigurationString { get; }
        public ReactiveCommand<Unit, Unit> CalibrateCommand { get; }

        public StatusBarViewModel()
        {
            // Status changes move to the main thread before they drive CanExecute, so the bound
            // button receives them on the UI thread.
            CalibrateCommand = ReactiveCommand.CreateFromTask(() => Interface.Calibrate(), Interface.Status.ObserveOn(RxApp.MainThreadScheduler).Select(status => status == ValveStatus.Ready));

            // config.Result is read only after the task completes; if the task faulted, Result
            // throws, and that faults the continuation and this property's stream.
            Interface.Configuration.ContinueWith(config => config.Result.ConfigurationString).ToObservable()
                .ToPropertyEx(this, x=>x.ConfigurationString, scheduler: RxApp.MainThreadScheduler);
        }


    }

    /// <summary>
    /// One valve layout: Configuration repeats its index, ConfigurationString is the text the
    /// status bar shows, and MaxPosition caps the positions that can be chosen.
    /// </summary>
    public class ValveConfiguration
    {
        public int Configuration { get; set; }
        public string ConfigurationString { get; set; }
        public int MaxPosition { get; set; }

        /// <summary>
        /// Only the indexes 0 to 4 are defined, and index 4 gives MaxPosition 6; any other index
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static ValveConfiguration FromConfigurationIndex(int index)
        {
            switch (index)
            {
                case 0:
                    return new ValveConfiguration{Configuration = 0, ConfigurationString = "6 ring ports, 3 grooves, 2 positions", MaxPosition = 2};
                case 1:
                    return new ValveConfiguration{Configuration = 1, ConfigurationString = "6 ring ports, 1 center port, 1 groove, 5 positions", MaxPosition = 5};
                case 2:
                    return new ValveConfiguration{Configuration = 2, ConfigurationString = "6 ring ports, 1 center port, 3 grooves, 5 positions", MaxPosition = 5};
                case 3:
                    return new ValveConfiguration{Configuration = 3, ConfigurationString = "5 ring ports, 2 grooves, 5 positions", MaxPosition = 5};
                case 4:
                    return new ValveConfiguration{Configuration = 4, ConfigurationString = "6 ring ports, 1 center port, 1 groove, 6 positions", MaxPosition = 6};
                default:
                    throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }
}
