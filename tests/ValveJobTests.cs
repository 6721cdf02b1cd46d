/*
 * Runs the program's valve jobs end to end by building its view models against the one registered
 * valve and waiting on their observable properties and command states. A collection fixture
 * registers a single IValveInterface in Splat for every test in the "Valve" collection. It runs
 * each test body on one EventLoopScheduler thread, with a synchronization context that posts back
 * to that thread, so each await resumes there. Tests wait through Until, which takes the first
 * matching value or fails after ten seconds, and the expected configuration comes from the
 * VALVE_CONFIG environment variable.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using Xunit;

namespace ValveControl.Tests
{
    /// <summary>
    /// Registers the one ValveInterface of this test process, as the program's start does: the
    /// stand-in valve's pty has one client.
    /// </summary>
    public class ValveFixture
    {
        /// <summary>
        /// One loop thread serves every test of the collection and runs its queued work in order,
        /// so a test's continuations never overlap each other.
        /// </summary>
        private readonly EventLoopScheduler _uiThread = new EventLoopScheduler();

        public ValveFixture()
        {
            // Done in the constructor so that the valve is in Splat before any test builds a view
            // model that takes it from there.
            Locator.CurrentMutable.RegisterConstant<IValveInterface>(new ValveInterface());
        }

        /// <summary>
        /// Runs a test on one thread, as the program runs its views on the UI thread: ReactiveUI's
        /// change notifications are not safe across threads. View models built there take that
        /// thread as RxApp.MainThreadScheduler, which a test runner keeps per thread, and each await
        /// comes back to it.
        /// </summary>
        public Task OnUiThread(Func<Task> test)
        {
            // Carries the test's task out of the scheduled action; Unwrap then completes only when
            // the test body finishes, and passes on its failure.
            var started = new TaskCompletionSource<Task>();
            _uiThread.Schedule(() =>
            {
                // Both are set on the loop thread before test() runs, so view models built in the
                // test pick up this scheduler, and awaits post back through UiContext.
                SynchronizationContext.SetSynchronizationContext(new UiContext(_uiThread));
                RxApp.MainThreadScheduler = _uiThread;
                started.SetResult(test());
            });
            return started.Task.Unwrap();
        }

        private class UiContext : SynchronizationContext
        {
            private readonly IScheduler _thread;

            public UiContext(IScheduler thread)
            {
                _thread = thread;
            }

            /// <summary>
            /// Only Post is overridden: it queues the callback on the loop thread, which is how
            /// await continuations return there.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) =>
                _thread.Schedule(() => callback(state));
        }
    }

    [CollectionDefinition("Valve")]
    public class ValveCollection : ICollectionFixture<ValveFixture>
    {
    }

    /// <summary>
    /// The program's jobs, run through its view models against the stand-in valve that
    /// stubs/with-valve starts with the configuration in VALVE_CONFIG.
    /// </summary>
    [Collection("Valve")]
    public class ValveJobTests
    {
        /// <summary>
        /// Every wait is capped by this; a slower valve makes Timeout throw and the test fail.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);
        private readonly ValveFixture _valve;

        /// <summary>
        /// Parsed in each test class instance; a missing or non-numeric VALVE_CONFIG makes
        /// int.Parse throw, and the test fails before it runs.
        /// </summary>
        private readonly ValveConfiguration _configuration =
            ValveConfiguration.FromConfigurationIndex(int.Parse(Environment.GetEnvironmentVariable("VALVE_CONFIG")));

        public ValveJobTests(ValveFixture valve)
        {
            _valve = valve;
        }

        /// <summary>
        /// ToTask subscribes at once, and WhenAnyValue first yields the current value, so a state
        /// already reached counts immediately; values that fail the predicate are skipped.
        /// </summary>
        private static Task<T> Until<T>(IObservable<T> values, Func<T, bool> wanted) =>
            values.FirstAsync(wanted).Timeout(Patience).ToTask();

        /// <summary>
        /// A position of 1 or more is one the valve accepts (0 is rejected below), so a move starts
        /// from a known position.
        /// </summary>
        private static Task Settled(ViewModelBase model) =>
            Until(model.WhenAnyValue(x => x.Status, x => x.Position),
                state => state.Item1 == ValveStatus.Ready && state.Item2 > 0);

        [Fact]
        public Task ShowsTheValveConfiguration() => _valve.OnUiThread(async () =>
        {
            var statusBar = new StatusBarViewModel();
            var position = new PositionViewModel();

            await Until(statusBar.WhenAnyValue(x => x.ConfigurationString), text => text == _configuration.ConfigurationString);
            await Until(position.WhenAnyValue(x => x.MaxPosition), max => max == _configuration.MaxPosition);
        });

        [Fact]
        public Task MovesThroughBusyToTheChosenPosition() => _valve.OnUiThread(async () =>
        {
            var position = new PositionViewModel();
            var statusBar = new StatusBarViewModel();
            await Settled(position);
            // The target differs from the current position so the valve must move: at 2 it goes to
            // 1, at 1 or any other position it goes to 2.
            var target = position.Position == 2 ? 1 : 2;

            // Subscribed before the command runs so a short Busy phase is not missed.
            var busy = Until(position.WhenAnyValue(x => x.Status), status => status == ValveStatus.Busy);
            await position.SetPositionCommand.Execute(target).Timeout(Patience);
            // The command ends once the valve has started to move, not on the position it replays.
            Assert.Equal(ValveStatus.Busy, await Locator.Current.GetService<IValveInterface>().Status.FirstAsync());
            await busy;
            // The valve stays Busy for a while after the command ends, and neither command may run.
            await Until(position.SetPositionCommand.IsExecuting, executing => !executing);
            // While Busy, neither the position command nor calibration may start.
            await Until(position.SetPositionCommand.CanExecute, canExecute => !canExecute);
            await Until(statusBar.CalibrateCommand.CanExecute, canExecute => !canExecute);

            await Until(position.WhenAnyValue(x => x.Status), status => status == ValveStatus.Ready);
            Assert.Equal(target, position.Position);
            await Until(statusBar.CalibrateCommand.CanExecute, canExecute => canExecute);
        });

        [Fact]
        public Task PositionOutsideTheRangeMovesNothing() => _valve.OnUiThread(async () =>
        {
            var position = new PositionViewModel();
            var valve = Locator.Current.GetService<IValveInterface>();
            await Settled(position);
            var before = position.Position;

            // Direct calls bypass the command; 0 and MaxPosition + 1 lie just outside 1 to
            // MaxPosition.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => valve.SetPosition(0).WaitAsync(Patience));
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => valve.SetPosition(_configuration.MaxPosition + 1).WaitAsync(Patience));
            // The command ends normally all the same.
            await position.SetPositionCommand.Execute(_configuration.MaxPosition + 1).Timeout(Patience);

            Assert.Equal(ValveStatus.Ready, position.Status);
            Assert.Equal(before, position.Position);
        });

        [Fact]
        public Task CalibratesThroughCalibratingToPositionOne() => _valve.OnUiThread(async () =>
        {
            var position = new PositionViewModel();
            var statusBar = new StatusBarViewModel();
            await Settled(position);
            // Calibration ends at position 1, so a valve already there is first moved to 2;
            // otherwise the final wait could pass without any calibration.
            if (position.Position == 1)
            {
                await position.SetPositionCommand.Execute(2).Timeout(Patience);
                await Until(position.WhenAnyValue(x => x.Status, x => x.Position),
                    state => state.Item1 == ValveStatus.Ready && state.Item2 == 2);
            }

            // Subscribed before the command so the Calibrating phase is caught.
            var calibrating = Until(statusBar.WhenAnyValue(x => x.Status), status => status == ValveStatus.Calibrating);
            await statusBar.CalibrateCommand.Execute().Timeout(Patience);
            Assert.Equal(ValveStatus.Calibrating, await Locator.Current.GetService<IValveInterface>().Status.FirstAsync());
            await calibrating;

            await Until(statusBar.WhenAnyValue(x => x.Status, x => x.Position),
                state => state.Item1 == ValveStatus.Ready && state.Item2 == 1);
        });

        [Fact]
        public Task ShowsThePictureOfTheConfigurationAndPosition() => _valve.OnUiThread(async () =>
        {
            var position = new PositionViewModel();
            var image = new ImageViewModel();
            await Settled(position);
            var target = position.Position == 2 ? 1 : 2;

            await position.SetPositionCommand.Execute(target).Timeout(Patience);
            // The expected path carries the target just chosen, so a picture left over from the
            // previous position does not match.
            await Until(image.WhenAnyValue(x => x.ImagePath),
                path => path == $@"visuals\valve-config{_configuration.Configuration}-pos{target}.png");
            await Settled(position);

            // Every picture that ImageViewModel can name is built into the assembly from src/visuals.
            using var reader = new ResourceReader(typeof(ImageViewModel).Assembly.GetManifestResourceStream("ValveControl.g.resources"));
            var pictures = reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToHashSet();
            // Checks configuration indices 0 to 4, and for each one the keys pos1 to posN, where N
            // is that configuration's MaxPosition.
            foreach (var configuration in Enumerable.Range(0, 5).Select(ValveConfiguration.FromConfigurationIndex))
            {
                foreach (var picture in Enumerable.Range(1, configuration.MaxPosition))
                    Assert.Contains($"visuals/valve-config{configuration.Configuration}-pos{picture}.png", pictures);
            }
        });
    }
}
