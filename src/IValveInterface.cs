/*
 * Declares the valve contract: an awaited configuration, observable status and position streams,
 * and commands to move or calibrate, plus the three states ValveStatus can report.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Reactive;

namespace ValveControl
{
    public interface IValveInterface
    {
        Task<ValveConfiguration> Configuration { get; }
        IObservable<ValveStatus> Status { get; }
        IObservable<int> Position { get; }

        Task SetPosition(int position);
        Task Calibrate();
    }

    public enum ValveStatus
    {
        Busy,
        Calibrating,
        Ready
    }
}
