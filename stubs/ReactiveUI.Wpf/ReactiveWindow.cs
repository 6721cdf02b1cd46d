// Stand-in for ReactiveUI.WPF's ReactiveWindow (the package is not served here).
using System;
using System.Reactive;
using System.Windows;

namespace ReactiveUI
{
    /// <summary>
    /// A Window that is the view of a TViewModel, active while it is loaded. ICanActivate is
    /// implemented explicitly because Window has Activated and Deactivated events of its own.
    /// </summary>
    public class ReactiveWindow<TViewModel> : Window, IViewFor<TViewModel>, ICanActivate
        where TViewModel : class
    {
        public TViewModel ViewModel { get; set; }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }

        IObservable<Unit> ICanActivate.Activated => ViewEvents.Of(this, LoadedEvent);

        IObservable<Unit> ICanActivate.Deactivated => ViewEvents.Of(this, UnloadedEvent);
    }
}
