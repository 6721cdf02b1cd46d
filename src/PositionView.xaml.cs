/*
 * Links the PositionBox combo box to PositionViewModel in both directions. The box lists positions
 * 1 to MaxPosition and follows the model's Position, and a selection made by the user runs
 * SetPositionCommand. The box is enabled only while the command can run. A box index is always the
 * position minus one.
 */
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows.Controls;

namespace ValveControl
{
    public partial class PositionView : ReactiveUserControl<PositionViewModel>
    {
        public PositionView()
        {
            InitializeComponent();
            ViewModel = new PositionViewModel();

            this.WhenActivated(disposer =>
            {
                ViewModel.SetPositionCommand.CanExecute
                    .Subscribe(canChangePosition => PositionBox.IsEnabled = canChangePosition)
                    .DisposeWith(disposer);

                // Only a selection that differs from the current Position runs the command, so
                // setting SelectedIndex from the Position subscription below does not send the
                // same position back.
                Observable.FromEventPattern<SelectionChangedEventHandler, SelectionChangedEventArgs>(
                        handler => PositionBox.SelectionChanged += handler,
                        handler => PositionBox.SelectionChanged -= handler)
                    .Where(_ => PositionBox.SelectedIndex + 1 != ViewModel.Position)
                    .SelectMany(_ => ViewModel.SetPositionCommand.Execute(PositionBox.SelectedIndex + 1))
                    .Subscribe()
                    .DisposeWith(disposer);

                // Replacing ItemsSource rebuilds the list; MaxPosition 5 gives the items 1 to 5.
                ViewModel
                    .WhenAnyValue(model => model.MaxPosition)
                    .Subscribe(maxPosition => PositionBox.ItemsSource = Enumerable.Range(1, maxPosition))
                    .DisposeWith(disposer);

                // A Position of 0 or less has no entry in the list, so it is skipped.
                ViewModel
                    .WhenAnyValue(model => model.Position)
                    .Where(position => position > 0)
                    .Subscribe(position => PositionBox.SelectedIndex = position - 1)
                    .DisposeWith(disposer);
            });
        }
    }
}
