/*
 * Startup keeps the first command-line argument as a pending project path if it names an existing
 * file, then registers class-wide Loaded handlers for every Window and Popup, and exits early when
 * StartupGuard.CanStart returns false. The window handler sets display-mode grayscale text and
 * pixel snapping, and the first MainWindow whose DataContext is a MainViewModel loads the pending
 * project.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DaltaZo.ViewModels;

namespace DaltaZo
{
    public partial class App : Application
    {
        /// <summary>
        /// Static so the static Loaded handler can reach it; it is cleared once consumed.
        /// </summary>
        private static string _pendingProjectPath;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args.Length != 0 && File.Exists(e.Args[0]))
            {
                _pendingProjectPath = e.Args[0];
            }

            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
            EventManager.RegisterClassHandler(typeof(Popup), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnPopupLoaded));

            if (!StartupGuard.CanStart())
            {
                // Returning here skips base.OnStartup, so Startup event handlers never run.
                Shutdown();
                return;
            }

            base.OnStartup(e);
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Window window)
            {
                return;
            }

            TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(window, TextRenderingMode.Grayscale);
            window.UseLayoutRounding = true;
            window.SnapsToDevicePixels = true;

            if (window is MainWindow mainWindow && !string.IsNullOrEmpty(_pendingProjectPath))
            {
                if (mainWindow.DataContext is MainViewModel viewModel)
                {
                    string path = _pendingProjectPath;
                    // Cleared before loading, so later MainWindow loads or a failing load never
                    // reopen the same file.
                    _pendingProjectPath = null;
                    viewModel.LoadProjectFromFile(path);
                }
            }
        }

        private static void OnPopupLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Popup popup || popup.Child == null)
            {
                return;
            }

            TextOptions.SetTextFormattingMode(popup.Child, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(popup.Child, TextRenderingMode.Grayscale);

            // Layout rounding and pixel snapping exist only on FrameworkElement, while TextOptions
            // applies to any child.
            if (popup.Child is FrameworkElement element)
            {
                element.UseLayoutRounding = true;
                element.SnapsToDevicePixels = true;
            }
        }
    }
}
