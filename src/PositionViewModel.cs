/*
 * Exposes the configuration's MaxPosition and a command that sends a new position through
 * Interface.SetPosition, enabled only while the inherited Status is Ready.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace ValveControl
{
    public class PositionViewModel : ViewModelBase
    {
        [ObservableAsProperty] public int MaxPosition { get; }

        public ReactiveCommand<int, Unit> SetPositionCommand;

        public PositionViewModel()
        {
            Interface.Configuration.ToObservable().Select(config => config.MaxPosition)
                .ToPropertyEx(this, x => x.MaxPosition, scheduler: RxApp.MainThreadScheduler);
            // ContinueWith maps the task to Unit whatever its outcome, so a failed SetPosition
            // does not surface as a command error.
            SetPositionCommand = ReactiveCommand.CreateFromTask<int, Unit>(newPosition => Interface.SetPosition(newPosition)
                .ContinueWith(_ => Unit.Default), this.WhenAnyValue(x => x.Status).Select(status => status == ValveStatus.Ready));
        }
    }
}
