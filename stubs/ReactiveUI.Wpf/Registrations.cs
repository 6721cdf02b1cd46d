// Stand-in for ReactiveUI.WPF's platform registration (the package is not served here). ReactiveUI
// finds this class by its name, ReactiveUI.Wpf.Registrations, when it initialises.
using System;
using System.Reactive.Concurrency;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Splat;

namespace ReactiveUI.Wpf
{
    public class Registrations : IWantsToRegisterStuff
    {
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            // Tests keep ReactiveUI's own scheduler, and may run where WPF cannot load.
            if (!ModeDetector.InUnitTestRunner())
                UseDispatcher();
        }

        /// <summary>
        /// Runs the main thread scheduler on the dispatcher of the thread that starts ReactiveUI,
        /// the UI thread; kept apart so that WPF loads only when this runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UseDispatcher()
        {
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(
                new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
        }
    }
}
