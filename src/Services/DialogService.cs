/*
 * Shows modal message and error boxes and a single borderless toast window, sending every UI call
 * to the dispatcher captured at construction. ShowToast first calls CloseToast, so only one toast
 * timer runs at a time. When the timer ticks it calls CloseToast, which fades the window out and
 * closes it once the fade completes. The toast window and timer fields are shared between these
 * methods, and ShowToast and the timer change them on the dispatcher thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using AlneVia.Services.Interfaces;

namespace AlneVia.Services
{
    /// <summary>
    /// Service for showing dialog windows and toast messages
    /// </summary>
    public class DialogService : IDialogService
    {
        private readonly ILogger<DialogService> _logger;
        /// <summary>
        /// Captured once from Application.Current, so the service must be created after the WPF
        /// Application exists; every dialog and toast is dispatched through it.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private Window? _toastWindow;
        private DispatcherTimer? _toastTimer;

        public DialogService(ILogger<DialogService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _dispatcher = Application.Current.Dispatcher;
        }

        public void ShowMessage(string message, string title = "Information")
        {
            _logger.LogInformation("Showing message dialog: {Title}", title);
            // Invoke is synchronous, so the caller blocks until the user closes the box, and
            // callers on background threads are marshalled to the UI thread.
            _dispatcher.Invoke(() =>
            {
                // Passing the main window as owner makes the box modal to that window.
                MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }

        public void ShowError(string message, string title = "Error")
        {
            // Unlike ShowMessage, the message text itself is written to the log at error level.
            _logger.LogError("Showing error dialog: {Title} - {Message}", title, message);
            _dispatcher.Invoke(() =>
            {
                MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        public void ShowToast(string message, int durationMs = 3000)
        {
            _logger.LogInformation("Showing toast message: {Duration}ms", durationMs);
            _dispatcher.Invoke(() =>
            {
                // Removes any toast still showing and stops its timer before the fields are
                // replaced; the old window keeps fading for 300 ms while the new one appears.
                CloseToast();

                // SizeToContent.Height lets the height follow the wrapped text while the width
                // stays fixed at 300; AllowsTransparency requires WindowStyle.None, which is set
                // here.
                _toastWindow = new Window
                {
                    Width = 300,
                    Height = 80,
                    WindowStyle = WindowStyle.None,
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    Topmost = true,
                    ShowInTaskbar = false,
                    ResizeMode = ResizeMode.NoResize,
                    SizeToContent = SizeToContent.Height
                };

                // Alpha 225 of 255 leaves the dark background slightly see-through behind the
                // rounded corners.
                var border = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(225, 50, 50, 50)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(15)
                };

                var textBlock = new TextBlock
                {
                    Text = message,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 14
                };

                border.Child = textBlock;
                _toastWindow.Content = border;

                // Position toast window in bottom center of screen
                _toastWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                // Example: on a screen 1920 units wide, Left = 960 - 150 = 810, which centres the
                // 300-wide window; Top places its upper edge 150 units above the screen bottom.
                _toastWindow.Left = SystemParameters.PrimaryScreenWidth / 2 - _toastWindow.Width / 2;
                _toastWindow.Top = SystemParameters.PrimaryScreenHeight - 150;

                var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                // With the default 3000 ms the toast starts fading about 3 s after it is shown,
                // and it disappears 300 ms later.
                _toastTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(durationMs)
                };
                _toastTimer.Tick += (s, e) =>
                {
                    // Stopping here keeps the timer from ticking again; CloseToast then stops it
                    // again and clears the field.
                    _toastTimer.Stop();
                    CloseToast();
                };

                // The window is shown before the fade-in and the timer start, so the countdown
                // includes the 300 ms fade-in.
                _toastWindow.Show();
                _toastWindow.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
                _toastTimer.Start();
            });
        }

        public void CloseToast()
        {
            // Does nothing when no toast is open, because both fields are checked for null.
            if (_toastTimer != null)
            {
                _toastTimer.Stop();
                _toastTimer = null;
            }

            if (_toastWindow != null)
            {
                var fadeOutAnimation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(300)
                };

                // The window is closed only after the fade-out finishes, so the toast stays
                // visible for another 300 ms after this returns. The handler closes this toast's
                // window, not a newer toast that the field holds by then.
                var toastWindow = _toastWindow;
                fadeOutAnimation.Completed += (s, e) =>
                {
                    toastWindow.Close();
                    // The field is cleared only if no newer toast has replaced it, so a later
                    // ShowToast keeps its window reference.
                    if (_toastWindow == toastWindow)
                        _toastWindow = null;
                };

                toastWindow.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
            }
        }
    }
}
