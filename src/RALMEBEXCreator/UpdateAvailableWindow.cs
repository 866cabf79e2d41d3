/*
 * Builds a modal update prompt in code for a newer release, using the installed version string and
 * a ReleaseInfo. The constructor loads the dialog styles from a parsed XAML dictionary, then
 * builds a header with an optional icon, up to three colored change-list sections, a footer hint
 * and a row of buttons. AddSection adds nothing for an empty list, so the body falls back to a
 * single sentence when all three lists are empty. The buttons write to UpdateCheckService: one
 * records the skipped version, one opens the download link, and one opens the releases page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DaltaZo.Services;

namespace RALMEBEXCreator;

internal class UpdateAvailableWindow : Window
{
    public UpdateAvailableWindow(string currentVersion, ReleaseInfo release, Window? owner = null)
    {
        Owner = owner;
        Title = "Updates Available";
        Width = 560;
        MinHeight = 340;
        MaxHeight = 620;
        SizeToContent = SizeToContent.Height;
        // With no owner the dialog has nothing to center on, so it is centered on the screen
        // instead.
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(239, 239, 239));
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Grayscale);
        // This must be assigned before the buttons below read their "WinFormButton" and
        // "WinAccentButton" styles from Resources.
        Resources = CreateDialogResources();

        var root = new Grid { Margin = new Thickness(14, 12, 14, 14) };
        // The star row holds the content panel and the auto row holds the buttons, so the buttons
        // keep their height while the panel takes the rest.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var panel = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 12, 16, 12),
            SnapsToDevicePixels = true,
        };

        var stack = new StackPanel();

        var header = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(235, 235, 235)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(2, 0, 2, 10),
            Margin = new Thickness(0, 0, 0, 10),
        };
        var headerDock = new DockPanel();

        // Try to load the app icon
        try
        {
            // The icon is read as a pack resource from the application assembly; a missing
            // resource or a decode error throws and falls into the catch below.
            var iconUri = new Uri("pack://application:,,,/RALMEBEXCreator;component/RALMEBEXCreator.ico", UriKind.Absolute);
            var decoder = new IconBitmapDecoder(iconUri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            BitmapFrame? biggest = null;
            // An icon file can hold several frames, so the widest one is kept; for frames 16, 32
            // and 256 pixels wide the 256 frame wins and is then scaled down to 40x40.
            foreach (var frame in decoder.Frames)
                if (biggest == null || frame.PixelWidth > biggest.PixelWidth) biggest = frame;
            if (biggest != null)
            {
                // The same frame is both the window's title-bar icon and the header image.
                Icon = biggest;
                var iconImage = new Image
                {
                    Source = biggest,
                    Width = 40,
                    Height = 40,
                    Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                };
                RenderOptions.SetBitmapScalingMode(iconImage, BitmapScalingMode.HighQuality);
                DockPanel.SetDock(iconImage, Dock.Left);
                headerDock.Children.Add(iconImage);
            }
        }
        catch { /* icon is optional */ }

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(new TextBlock
        {
            Text = $"DaltaZo {release.Version}",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(20, 20, 20))
        });

        // When the date is not blank, the line reads "Released <date> · installed
        // <currentVersion>".
        var dateText = string.IsNullOrWhiteSpace(release.Date) ? "Current version" : $"Released {release.Date} · ";
        textStack.Children.Add(new TextBlock
        {
            Text = $"{dateText}installed {currentVersion}",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(92, 92, 92)),
            Margin = new Thickness(0, 2, 0, 0)
        });

        headerDock.Children.Add(textStack);
        header.Child = headerDock;
        stack.Children.Add(header);

        var bodyStack = new StackPanel();
        // The sections are added in the order New, Improved, Fixed, and each is skipped when its
        // list is null or empty.
        AddSection(bodyStack, "New", release.Added, "#EFF8F1", "#B7E2C3", "#1F6F3D");
        AddSection(bodyStack, "Improved", release.Improved, "#EFF5FF", "#A9CCF2", "#0A4B84");
        AddSection(bodyStack, "Fixed", release.Fixed, "#FFF6EC", "#F4CB93", "#7A4500");

        // A zero count means all three lists were empty, so a plain sentence stands in for the
        // change lists.
        if (bodyStack.Children.Count == 0)
        {
            bodyStack.Children.Add(new TextBlock
            {
                Text = "A newer release is available on GitHub.",
                Foreground = new SolidColorBrush(Color.FromRgb(92, 92, 92)),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // MaxHeight 290 caps the change lists, so long notes scroll inside the panel while the
        // window grows only up to its own MaxHeight.
        var scroll = new ScrollViewer
        {
            MaxHeight = 290,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 6, 0),
            Content = bodyStack
        };

        stack.Children.Add(scroll);

        var footer = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 12, 0, 0),
            Child = new TextBlock
            {
                Text = "You can update now or skip this reminder and update later from RALMEBEX → Checks for Update.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(85, 85, 85)),
                TextWrapping = TextWrapping.Wrap
            }
        };
        stack.Children.Add(footer);

        panel.Child = stack;
        Grid.SetRow(panel, 0);
        root.Children.Add(panel);

        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };

        var leftActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The left group is docked, and the right group is the DockPanel's last child, so it fills
        // the remaining space and is then pushed to the right edge by its alignment.
        DockPanel.SetDock(leftActions, Dock.Left);

        var releaseNotesBtn = new Button { Content = "View release notes", Style = (Style)Resources["WinFormButton"], FontSize = 12.5 };
        // This opens the update site's releases page, not a link taken from the release.
        releaseNotesBtn.Click += (_, _) => UpdateCheckService.OpenUrlInBrowser(UpdateCheckService.ReleasesPageUrl);
        leftActions.Children.Add(releaseNotesBtn);

        var skipBtn = new Button { Content = "Skip this version", Style = (Style)Resources["WinFormButton"], FontSize = 12.5, Margin = new Thickness(14, 0, 0, 0), ToolTip = "No further reminders for this build" };
        skipBtn.Click += (_, _) =>
        {
            // Only the skipped version is set here; the check that uses it lives in
            // UpdateCheckService.
            UpdateCheckService.SkippedVersion = release.Version;
            Close();
        };
        leftActions.Children.Add(skipBtn);
        actions.Children.Add(leftActions);

        var rightActions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        // IsCancel makes Escape trigger this button, so Escape just closes the dialog without
        // recording anything.
        var laterBtn = new Button { Content = "Remind me later", IsCancel = true, Style = (Style)Resources["WinAccentButton"], Margin = new Thickness(0, 0, 8, 0) };
        laterBtn.Click += (_, _) => Close();
        rightActions.Children.Add(laterBtn);

        // IsDefault makes Enter press this button.
        var updateBtn = new Button { Content = $"Update to {release.Version}", IsDefault = true, Style = (Style)Resources["WinAccentButton"] };
        updateBtn.Click += (_, _) =>
        {
            // The browser is launched before Close, so the download link opens even though the
            // dialog then goes away.
            UpdateCheckService.OpenUrlInBrowser(release.DownloadUrl);
            Close();
        };
        rightActions.Children.Add(updateBtn);

        actions.Children.Add(rightActions);
        Grid.SetRow(actions, 1);
        root.Children.Add(actions);

        Content = root;
    }

    /// <summary>
    /// Adds a titled chip and one bulleted row per item to parent. The three color arguments are
    /// strings parsed by BrushConverter, such as "#EFF8F1".
    /// </summary>
    private static void AddSection(StackPanel parent, string title, List<string> items, string background, string border, string foreground)
    {
        if (items == null || items.Count == 0) return;

        // Only a section that follows another child gets a 10-pixel top gap. For example, if Added
        // is empty and Improved has items, Improved is first and gets no gap.
        var section = new StackPanel { Margin = new Thickness(0, parent.Children.Count > 0 ? 10 : 0, 0, 0) };

        var chip = new Border
        {
            Background = (SolidColorBrush)new BrushConverter().ConvertFromString(background)!,
            BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(border)!,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 2, 7, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 6),
            Child = new TextBlock
            {
                Text = title,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString(foreground)!
            }
        };
        section.Children.Add(chip);

        foreach (var item in items)
        {
            var row = new Grid { Margin = new Thickness(2, 0, 0, 5) };
            // The fixed 14-pixel column keeps the bullets aligned, and the star column lets long
            // items wrap under their own text instead of under the bullet.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var bullet = new TextBlock
            {
                Text = "•",
                Foreground = new SolidColorBrush(Color.FromRgb(9, 105, 218)),
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(bullet, 0);
            row.Children.Add(bullet);

            var text = new TextBlock
            {
                Text = item,
                Foreground = new SolidColorBrush(Color.FromRgb(20, 20, 20)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 18.5
            };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);

            section.Children.Add(row);
        }

        parent.Children.Add(section);
    }

    private static ResourceDictionary CreateDialogResources()
    {
        // XamlReader.Parse builds objects from the template string, and the cast throws if the
        // root element is not a ResourceDictionary.
        return (ResourceDictionary)XamlReader.Parse(RALMEBEXCreator.Resources.XamlTemplates.UpdateAvailableDialogResources);
    }
}
