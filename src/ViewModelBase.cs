/*
 * Base for view models that expose the valve's Status and Position as properties, fed from the
 * IValveInterface that Splat's Locator resolves, so one must be registered before any view model
 * is built.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows.Media.Animation;

using ReactiveUI;
using Splat;
using ReactiveUI.Fody.Helpers;


namespace ValveControl
{
    public class ViewModelBase : ReactiveObject, IActivatableViewModel
    {
        [ObservableAsProperty]
        public ValveStatus Status { get; }


        [ObservableAsProperty]
        public int Position { get; }

        public ViewModelActivator Activator { get; }

        protected IValveInterface Interface { get; }



        public ViewModelBase()
        {
            Activator = new ViewModelActivator();
            Interface = Locator.Current.GetService<IValveInterface>();

            // Updates are moved onto the main thread scheduler, so bound views change on the UI
            // thread.
            Interface.Status.ToPropertyEx(this, model => model.Status, scheduler: RxApp.MainThreadScheduler);
            Interface.Position.ToPropertyEx(this, model => model.Position, scheduler: RxApp.MainThreadScheduler);
        }
    }
}
