/*
 * Code-behind for the main window: it creates the MainViewModel as DataContext and routes the AI
 * assistant panel's close, highlight and quick-action events into the view model or into this
 * window. After loading, it may ask whether to open an existing project and then runs the startup
 * update check. A highlight request travels through OnAiHighlightRequested, which may reveal a
 * panel, then to a deferred HighlightAiTarget, which searches MainContentGrid for a tagged element
 * and draws a pulsing overlay on HighlightCanvas. A timer or any mouse press clears that overlay.
 * Closing the window asks to save when the project is modified.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DaltaZo.Forms;
using DaltaZo.Services;
using DaltaZo.ViewModels;
using DaltaZo.Views;

namespace DaltaZo
{
    /// <summary>
    /// <para>Ana uygulama çerçevesi. Uygulama düzeni, yardım sistemi ve proje genel seçenekleri
    /// burada MVVM bağlamasına paralel olarak yönetilir.</para>
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Alanlar

        /// <summary>
        /// Timer that belongs to the overlay currently shown; it is non-null only while an overlay
        /// is up, and ClearAiHighlight stops and drops it so a new highlight never inherits an old
        /// timer.
        /// </summary>
        private DispatcherTimer? _aiHighlightTimer;

        #endregion

        #region Denetim Başlatıcı

        public MainWindow()
        {
            InitializeComponent();

            ViewModels.MainViewModel? viewModel = new MainViewModel();
            DataContext = viewModel;
            // Used only to move focus into the assistant's question box when the assistant becomes
            // visible.
            viewModel.PropertyChanged += OnMainViewModelPropertyChanged;
            AiAssistantPanel.CloseRequested += () => viewModel.IsAiAssistantVisible = false;
            AiAssistantPanel.HighlightRequested += OnAiHighlightRequested;
            // The current overlay is cleared before a quick action runs, so it cannot keep
            // pointing at an element the action may hide or move.
            AiAssistantPanel.QuickActionRequested += action =>
            {
                ClearAiHighlight();
                viewModel.ExecuteAiQuickAction(action, this);
            };
            // A tunnelling Preview event fires before child controls handle the press, so a click
            // anywhere dismisses the overlay even when a button consumes the click.
            PreviewMouseDown += OnWindowPreviewMouseDown;

            ProjectGenelSeçenekleriMenu.Visibility = Visibility.Collapsed;
            Loaded += OnWindowLoaded;
        }
        /// <summary>
        /// Reacts only when IsAiAssistantVisible changes and is now true; hiding the assistant
        /// moves no focus.
        /// </summary>
        private void OnMainViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.IsAiAssistantVisible)
                && DataContext is MainViewModel viewModel
                && viewModel.IsAiAssistantVisible)
            {
                AiAssistantPanel.FocusQuestionInput();
            }
        }
        #endregion

        #region Olay Başlatıcı

        /// <summary>
        /// The two awaits run in order, so the open-project prompt and any command it starts finish
        /// before the update prompt can appear on top of them.
        /// </summary>
        private async void OnWindowLoaded(object? sender, RoutedEventArgs e)
        {
            await AskOpenExistingProjectAtStartupAsync();
            await UpdateCheckService.CheckAndPromptOnStartupAsync(this);
        }

        /// <summary>
        /// Asks once, after the window is shown, whether to open an existing project; skipped when a
        /// project was already opened from the command line.
        /// </summary>
        private async Task AskOpenExistingProjectAtStartupAsync()
        {
            // Skipped when there is no view model or a file path is already set; in that case a
            // project is already loaded.
            if (DataContext is not MainViewModel viewModel || !string.IsNullOrEmpty(viewModel.CurrentFilePath))
            {
                return;
            }

            // Yielded first so the window is drawn before the question appears.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

            // Owned by this window; only Yes runs OpenProjectCommand, and No keeps the empty
            // project the view model already holds.
            MessageBoxResult answer = MessageBox.Show(
                this,
                "Открыть существующий проект? «Нет» — начать новый проект.",
                "Начало работы",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer == MessageBoxResult.Yes)
            {
                viewModel.OpenProjectCommand.Execute(null);
            }
        }

        private void OnHelpIndexClicked(object? sender, RoutedEventArgs e)
        {
            HelpWindow.ShowHelp(this);
        }

        private void OnHelpQuickStartClicked(object? sender, RoutedEventArgs e)
        {
            HelpWindow.ShowQuickStart(this);
        }

        /// <summary>
        /// <para>Proje Genel Seçenekleri menüsünden yapısal sistem ayarlarına geçilir.</para>
        /// </summary>
        private void OnProjectGenelSeçenekleriClicked(object? sender, RoutedEventArgs e)
        {
            OpenStructuralSetup();
        }

        /// <summary>
        /// <para>Yapısal ayar penceresi açılır; pencere onaylanarak kapandığında plan düzlemleri ve kot
        /// hesaplamaları mevcut taslaktan yeniden hazırlanır.</para>
        /// </summary>
        public void OpenStructuralSetup()
        {
            // Without a current project there is nothing to edit, so the call does nothing.
            if (DataContext is not MainViewModel viewModel || viewModel.CurrentProject == null)
            {
                return;
            }

            StructuralSetupWindow? window = new StructuralSetupWindow(viewModel.CurrentProject)
            {
                Owner = this
            };

            // ShowDialog returns true only when the dialog is accepted, so a cancelled dialog
            // leaves the project and the views unchanged. Elevations are recalculated before the
            // plane bar reads them, and MarkAsModified makes the close prompt offer a save.
            if (window.ShowDialog() == true)
            {
                viewModel.CurrentProject.RecalculatePlaneElevationsAndLeveling();
                PlaneManagementBar.RefreshFromProject();
                viewModel.MarkAsModified();
                if (viewModel.Is3DMode)
                {
                    viewModel.Refresh3DScene();
                }
            }
        }

        /// <summary>
        /// <para>Hakkında penceresi açılır.</para>
        /// </summary>
        private void OnAboutClicked(object? sender, RoutedEventArgs e)
        {
            AboutWindow? aboutWindow = new AboutWindow(this);
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// Cancel keeps the window open. Yes saves, and if IsModified is still true afterwards
        /// because the save did not complete, closing is cancelled. No closes without saving.
        /// </summary>
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            if (DataContext is MainViewModel viewModel && viewModel.IsModified)
            {
                MessageBoxResult? result = MessageBox.Show(
                    "Üzerinde değişiklik yapılmış bir proje mevcut. Çıkmadan önce kaydetmek ister misiniz?",
                    "Proje Değişiklikleri",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }

                if (result == MessageBoxResult.Yes)
                {
                    viewModel.SaveProjectCommand.Execute(null);
                    if (viewModel.IsModified)
                    {
                        e.Cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// The key is the requested tag, matched case-insensitively. Primary is the tag searched
        /// when the requested tag is not found, and Fallback is the hint shown in the bubble.
        /// Example: "PDFÇıkt" finds no element, so the element tagged "Menü • Proje" is outlined
        /// and the bubble reads "→  Kesit İndirgeme Hesabı".
        /// </summary>
        private static readonly Dictionary<string, (string Primary, string? Fallback)> AiHighlightTargetMap = new(StringComparer.OrdinalIgnoreCase)
        {
            ["PlaneBar3DView"] = ("PlaneBar3DScene", "PlaneBar3DView"),
            ["ExportMenu"] = ("Menü • Proje", "Kesit İndirgeme Hesabı"),
            ["PDFÇıkt"] = ("Menü • Proje", "Kesit İndirgeme Hesabı"),
            ["ExcelÇıkt"] = ("Menü • Proje", "Kesit İndirgeme Hesabı")
        };

        private void OnAiHighlightRequested(string? target)
        {
            if (string.IsNullOrWhiteSpace(target))
            {
                return;
            }

            // Targets that are null or whitespace are ignored, and surrounding spaces are trimmed
            // before any comparison.
            target = target.Trim();

            if (DataContext is MainViewModel viewModel)
            {
                // A hidden project tree or inspector is shown first so it can be found. Its
                // elements only get a size after layout.
                if (target.Equals("ProjectTree", StringComparison.OrdinalIgnoreCase) && !viewModel.IsProjectTreeVisible)
                {
                    viewModel.IsProjectTreeVisible = true;
                }
                else if (target.Equals("Inspector", StringComparison.OrdinalIgnoreCase) && !viewModel.IsInspectorVisible)
                {
                    viewModel.IsInspectorVisible = true;
                }
            }

            // Deferred to Loaded priority so layout runs for any panel just made visible.
            // Otherwise FindByTag would reject it for a zero ActualWidth.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => HighlightAiTarget(target)));
        }

        /// <summary>
        /// Lookup order is the exact tag, then the map entry, then the prefix rules below. The
        /// first element found wins.
        /// </summary>
        private void HighlightAiTarget(string target)
        {
            ClearAiHighlight();

            string? hint = null;
            FrameworkElement? element = FindByTag(MainContentGrid, target);
            if (element == null && AiHighlightTargetMap.TryGetValue(target, out (string Primary, string? Fallback) fallback))
            {
                element = FindByTag(MainContentGrid, fallback.Primary);
                hint = fallback.Fallback;
            }

            if (element == null)
            {
                // Any target beginning with "Menu", or "MainMenu", falls back to the element
                // tagged "Main Menu".
                if (target.StartsWith("Menu", StringComparison.OrdinalIgnoreCase)
                    || target.Equals("MainMenu", StringComparison.OrdinalIgnoreCase))
                {
                    element = FindByTag(MainContentGrid, "Main Menu");
                    hint = "Menü • Proje";
                }
                else if (target.StartsWith("Export", StringComparison.OrdinalIgnoreCase)
                    || target.Equals("ExportMenu", StringComparison.OrdinalIgnoreCase))
                {
                    element = FindByTag(MainContentGrid, "Kesit İndirgeme Hesabı");
                    hint = "Dışa Aktar Menüsü";
                }
            }

            // When nothing usable is found, nothing is drawn and no timer is started.
            if (element == null || element.ActualWidth < 2 || element.ActualHeight < 2)
            {
                return;
            }

            Point topLeft;
            try
            {
                // TranslatePoint throws when the element and the canvas share no visual ancestor.
                // The highlight is then silently dropped.
                topLeft = element.TranslatePoint(new Point(0, 0), HighlightCanvas);
            }
            catch
            {
                return;
            }

            // Example: an 80×20 element at (100, 50) gives a halo at (96, 46) sized 88×28. Left
            // and top are clamped to 1 near the canvas edge.
            const double pad = 4;
            double left = Math.Max(1, topLeft.X - pad);
            double top = Math.Max(1, topLeft.Y - pad);
            double width = element.ActualWidth + (pad * 2);
            double height = element.ActualHeight + (pad * 2);

            Border halo = new Border
            {
                Width = width,
                Height = height,
                CornerRadius = new CornerRadius(6),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x6D, 0x00)),
                BorderThickness = new Thickness(2.5),
                Background = new SolidColorBrush(Color.FromArgb(0x24, 0xFF, 0x98, 0x00)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(halo, left);
            Canvas.SetTop(halo, top);
            HighlightCanvas.Children.Add(halo);

            // With AutoReverse, one iteration is 550 ms out and 550 ms back, so 5 iterations last
            // 5.5 s. This matches the timer interval below.
            DoubleAnimation pulse = new DoubleAnimation
            {
                From = 1.0,
                To = 0.35,
                Duration = TimeSpan.FromMilliseconds(550),
                AutoReverse = true,
                RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(5)
            };
            halo.BeginAnimation(OpacityProperty, pulse);

            if (!string.IsNullOrWhiteSpace(hint))
            {
                // The hint bubble sits 4 px below the halo, with its left edge clamped to at least
                // 4.
                Border bubble = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x23, 0x28)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(8, 4, 8, 4),
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = "→  " + hint,
                        Foreground = Brushes.White,
                        FontSize = 12,
                        FontWeight = FontWeights.SemiBold
                    }
                };
                Canvas.SetLeft(bubble, Math.Max(4, left));
                Canvas.SetTop(bubble, top + height + 4);
                HighlightCanvas.Children.Add(bubble);
            }

            // Runs when the pulse ends and removes both the halo and the bubble.
            _aiHighlightTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.5) };
            _aiHighlightTimer.Tick += (_, _) => ClearAiHighlight();
            _aiHighlightTimer.Start();
        }

        private void ClearAiHighlight()
        {
            if (_aiHighlightTimer != null)
            {
                _aiHighlightTimer.Stop();
                _aiHighlightTimer = null;
            }
            // Removes every child of HighlightCanvas, which includes the halo and the bubble.
            HighlightCanvas.Children.Clear();
        }

        private void OnWindowPreviewMouseDown(object? sender, MouseButtonEventArgs e)
        {
            // The check avoids clearing on ordinary clicks when no overlay is shown.
            if (HighlightCanvas.Children.Count > 0)
            {
                ClearAiHighlight();
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first match. The root itself is never
        /// tested. A match needs a string Tag equal to the target ignoring case, IsVisible, and a
        /// size of at least 2×2. A non-matching element's children are still searched.
        /// </summary>
        private static FrameworkElement? FindByTag(DependencyObject? root, string tag)
        {
            if (root == null)
            {
                return null;
            }

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement fe
                    && fe.Tag is string tagStr
                    && string.Equals(tagStr, tag, StringComparison.OrdinalIgnoreCase)
                    && fe.IsVisible
                    && fe.ActualWidth >= 2
                    && fe.ActualHeight >= 2)
                {
                    return fe;
                }

                FrameworkElement? result = FindByTag(child, tag);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        #endregion
    }
}
