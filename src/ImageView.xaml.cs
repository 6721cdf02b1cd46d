/*
 * Shows the valve picture for the current position and configuration: once the control is
 * activated, each new ImagePath from its own ImageViewModel is loaded as a bitmap into ValveImage.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ValveControl
{
    public partial class ImageView : ReactiveUserControl<ImageViewModel>
    {
        public ImageView()
        {
            InitializeComponent();

            ViewModel = new ImageViewModel();

            this.WhenActivated(disposer =>
            {
                // Skip(1) drops the value WhenAnyValue emits at once, which is still null before
                // any path has been computed.
                this.ViewModel
                    .WhenAnyValue(model => model.ImagePath)
                    .Skip(1)
                    .Subscribe(imagePath =>
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // The path is relative, for example visuals\valve-config2-pos3.png.
                        bitmap.UriSource = new Uri(imagePath, UriKind.Relative);
                        bitmap.EndInit();
                        ValveImage.Source = bitmap;
                    })
                    .DisposeWith(disposer);
            });
        }
    }
}
