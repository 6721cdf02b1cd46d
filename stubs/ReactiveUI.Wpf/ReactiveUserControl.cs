// Stand-in for ReactiveUI.WPF's ReactiveUserControl (the package is not served here).
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://reactiveui.net", "ReactiveUI")]

namespace ReactiveUI
{
    /// <summary>
    /// A UserControl that is the view of a TViewModel. It is active while it is loaded, which is
    /// when ReactiveUI runs its WhenActivated blocks.
    /// </summary>
    public class ReactiveUserControl<TViewModel> : UserControl, IViewFor<TViewModel>, ICanActivate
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

    internal static class ViewEvents
    {
        /// <summary>
        /// Each time the routed event reaches the view; Loaded and Unloaded start and end a view's
        /// activation.
        /// </summary>
        public static IObservable<Unit> Of(FrameworkElement view, RoutedEvent routedEvent) =>
            Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                    handler => view.AddHandler(routedEvent, handler), handler => view.RemoveHandler(routedEvent, handler))
                .Select(_ => Unit.Default);
    }
}
