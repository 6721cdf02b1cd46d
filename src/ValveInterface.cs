/*
 * Tracks a serial valve by polling its B1 property every 25 ms, turning each reading into a status
 * and a position, and sends moves or calibration by writing B1. A raw status is derived from the
 * readings and then debounced into Status, and Position takes readings only while Status is Ready
 * or Busy. Commands return once the valve reports a status other than Ready, and the configuration
 * is fetched once from A7.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

using ReactiveUI;

namespace ValveControl
{
    public class ValveInterface : IValveInterface
    {
        private readonly SerialInterface _interface;
        private IObservable<ValveStatus> _movementStarter;

        public Task<ValveConfiguration> Configuration { get; }

        public IObservable<ValveStatus> Status { get; }
        public IObservable<int> Position { get; }

        public async Task SetPosition(int position)
        {
            var config = await Configuration;
            // Position must lie in 1..MaxPosition from the configuration, so every move first
            // waits for the A7 reply.
            if (position < 1 || position > config.MaxPosition)
                throw new ArgumentOutOfRangeException("position");
            _interface.WriteProperty("B1", position);
            // Completes once the valve reports a move or calibration, with polling on the task pool
            // so B1 is still queried while awaiting.
            await _movementStarter;
        }

        public async Task Calibrate()
        {
            // Writes 10_001 with no range check, then waits for a status other than Ready, as
            // SetPosition does.
            _interface.WriteProperty("B1", 10_001);
            await _movementStarter;
        }

        public ValveInterface()
        {
            _interface = new SerialInterface("Valve");

            // Publish().RefCount() shares one 25 ms poller among all subscribers and stops it when
            // the last one leaves.
            var positionMessages = Observable.Using(
                () => Observable.Interval(TimeSpan.FromMilliseconds(25)).Subscribe(_ => _interface.QueryProperty("B1")),
                poller => _interface.SerialData.Where(data => data.Property == "B1")
                          .Select(data => (int)data.Data)
            ).Publish().RefCount();

            // Pairs each changed reading with the one before it, with the first pair starting from
            // 0, and steps a status machine. Readings of 2000 or more mean Busy, and -2 enters
            // Calibrating, which lasts until a pair goes from at least 2000 to at most 2000. For
            // example, [0,2005] gives Busy, then [2005,5] gives Ready.
            var plainStatus = positionMessages
                .DistinctUntilChanged()
                .StartWith(0)
                .Buffer(2, 1)
                .Scan(ValveStatus.Ready, (prevStatus, positions) =>
                {
                    if (prevStatus == ValveStatus.Calibrating && positions[0] >= 2000 && positions[1] <= 2000)
                        return ValveStatus.Ready;

                    if (positions.Any(position => position == -2) || prevStatus == ValveStatus.Calibrating)
                        return ValveStatus.Calibrating;

                    return positions.Last() >= 2000 ? ValveStatus.Busy : ValveStatus.Ready;
                })
                .Publish()
                .RefCount();

            // Holds Busy or Calibrating until the raw status settles on Ready. Each such status
            // starts a flag that stays true while the raw status is not Ready, and the Scan keeps
            // its previous value while the flag is true. For Busy the raw status is throttled, so
            // Ready must last 50 ms without change before it is passed on.
            Status = plainStatus
                .CombineLatest(
                    plainStatus.SelectMany(
                        status =>
                        {
                            if (status != ValveStatus.Busy && status != ValveStatus.Calibrating)
                                return Observable.Empty<bool>();
                        
                            return Observable.Concat(
                                (status == ValveStatus.Busy ? plainStatus.Throttle(TimeSpan.FromMilliseconds(50)) : plainStatus)
                                    .Select(currentStatus => currentStatus != ValveStatus.Ready)
                                    .TakeWhile(isNotReady => isNotReady)
                                    .StartWith(true),
                                Observable.Return(false)
                            );
                        }
                    ).StartWith(false).DistinctUntilChanged()
                )
                .Scan(ValveStatus.Ready, (prevStatus, state) => state.Item2 ? prevStatus : state.Item1)
                .DistinctUntilChanged()
                .Replay(1)
                .RefCount();

            // Readings are dropped while calibrating and reduced modulo 1000, so 2005 while Busy
            // shows as 5; Replay(1) gives late subscribers the last value.
            Position = positionMessages.CombineLatest(Status)
                .Where(data => data.Item2 == ValveStatus.Ready || data.Item2 == ValveStatus.Busy)
                .Select(data => data.Item1 % 1000)
                .DistinctUntilChanged()
                .Replay(1)
                .RefCount();

            _movementStarter = Observable.Using(
                () => Observable.Interval(TimeSpan.FromMilliseconds(25)).ObserveOn(RxApp.TaskpoolScheduler).Subscribe(_ => _interface.QueryProperty("B1")),
                // Status and Position replay their value from before the write; only a status
                // other than Ready shows that the valve has started.
                poller => Status.FirstAsync(status => status != ValveStatus.Ready)
            );

            // ToTask subscribes at once, so A7 is polled from construction until the first reply,
            // which is parsed as an integer index; later awaits reuse that result.
            Configuration = Observable.Using(
                () => Observable.Interval(TimeSpan.FromMilliseconds(25)).Subscribe(_ => _interface.QueryProperty("A7")),
                poller => _interface.SerialData.Where(data => data.Property == "A7")
                          .Select(data => ValveConfiguration.FromConfigurationIndex(int.Parse((string)data.Data)))
                          .FirstAsync()
            ).ToTask();
        }
    }
}
