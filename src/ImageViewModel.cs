/*
 * Builds the picture path from the inherited Position and the result of the configuration task,
 * passing on only positions within the configuration's range.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace ValveControl
{
    public class ImageViewModel : ViewModelBase
    {
        [ObservableAsProperty]
        public string ImagePath { get; }

        public ImageViewModel()
        {
            // CombineLatest waits for the configuration task, then emits again on each Position
            // change; configuration 1 with position 3 gives visuals\valve-config1-pos3.png, while
            // position 0 or 6 is filtered out.
            this.WhenAnyValue(model => model.Position)
                .CombineLatest(Interface.Configuration.ToObservable())
                .Where(state => state.Item1 >= 1 && state.Item1 <= state.Item2.MaxPosition)
                .Select(state => $@"visuals\valve-config{state.Item2.Configuration}-pos{state.Item1}.png")
                .ToPropertyEx(this, model => model.ImagePath, scheduler: RxApp.MainThreadScheduler);
        }
    }
}
