/*
 * Binds the status bar's text blocks to the position, valve status and configuration text of
 * StatusBarViewModel, and binds its button to the calibrate command. A calibration starts each
 * time the control is activated.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Controls;

namespace ValveControl
{
    public partial class StatusBarView : ReactiveUserControl<StatusBarViewModel>
    {
        public StatusBarView()
        {
            InitializeComponent();
            ViewModel = new StatusBarViewModel();

            this.WhenActivated(disposer =>
            {
                this.OneWayBind(ViewModel, viewModel => viewModel.Position, view => view.PositionBlock.Text,
                        position => $"Position: {position}")
                    .DisposeWith(disposer);

                // Each status gets its own label, and a status outside these three throws
                // ArgumentOutOfRangeException from the binding.
                this.OneWayBind(ViewModel, viewModel => viewModel.Status, view => view.StatusBlock.Text, status =>
                    {
                        switch (status)
                        {
                            case ValveStatus.Busy: return "Moving";
                            case ValveStatus.Calibrating: return "Calibrating";
                            case ValveStatus.Ready: return "Ready";
                            default: throw new ArgumentOutOfRangeException();
                        }
                    })
                    .DisposeWith(disposer);

                // BindCommand also ties the button's enabled state to CanExecute, so the button
                // follows whether the status is Ready.
                this.BindCommand(ViewModel, viewModel => viewModel.CalibrateCommand, view => view.CalibrateButton)
                    .DisposeWith(disposer);

                this.OneWayBind(ViewModel, viewModel => viewModel.ConfigurationString,
                    view => view.ConfigurationBlock.Text, configurationText => "Configuration: " + configurationText)
                    .DisposeWith(disposer);

                // Execute is cold, so nothing runs until Subscribe, and the subscription ends when
                // the control is deactivated.
                ViewModel.CalibrateCommand.Execute().Subscribe().DisposeWith(disposer);
            });
        }
    }
}
