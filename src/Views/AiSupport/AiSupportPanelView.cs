/*
 * Builds a WPF chat side panel entirely in code. The constructor assembles a header, a scrolling
 * transcript that holds a welcome list and message bubbles, a collapsible escalation form, a
 * status bar and a question box, with styles parsed from a XAML string. Questions from the box or
 * from welcome entries go through SubmitQuestionAsync to AiSupportService.AskAsync, along with a
 * snapshot built from the MainViewModel in DataContext. The answer becomes an assistant bubble
 * that may carry quick-action, locate and escalation buttons. The _isBusy flag, written only by
 * UpdateStatus, blocks new questions and new chats while a request is pending, and escalation
 * submits a remembered question and reply together with a contact string saved to a per-user file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DaltaZo.ViewModels;
using DaltaZo.Services.AiSupport;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace DaltaZo.Views.AiSupport
{
    /// <summary>
    /// 「AI 小助理」面板。首次空白展示功能清单;用户提问后交由 AI 支持服务回答。
    /// </summary>
    public class AiSupportPanelView : UserControl
    {
        /// <summary>
        /// Raised only when the header close button is clicked; hiding or removing the panel is
        /// left to subscribers.
        /// </summary>
        public event Action? CloseRequested;
        /// <summary>
        /// Receives an answer's highlight target string, both right after the answer arrives and
        /// each time that bubble's locate button is clicked.
        /// </summary>
        public event Action<string>? HighlightRequested;
        /// <summary>
        /// Receives the quick action attached to an answer when its action button is clicked; the
        /// payload is the object the service returned with that answer.
        /// </summary>
        public event Action<AiQuickActionInfo?>? QuickActionRequested;

        /// <summary>
        /// Hosts one StackPanel holding the welcome panel above the message panel, so both scroll
        /// together.
        /// </summary>
        private readonly ScrollViewer _transcriptViewer;
        private readonly StackPanel _welcomePanel;
        private readonly StackPanel _messagesPanel;
        private readonly Border _escalationBorder;
        private readonly TextBox _contactTextBox;
        private readonly Button _escalateButton;
        private readonly Border _statusBorder;
        private readonly TextBlock _statusTextBlock;
        private readonly TextBlock _usageTextBlock;
        private readonly TextBox _questionTextBox;
        private readonly TextBlock _placeholderTextBlock;
        private readonly Button _sendButton;
        /// <summary>
        /// True from the moment a question is submitted until its request finishes. UpdateStatus is
        /// its only writer, and the send path, the welcome entries and the new-chat button all
        /// check it.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// The question and reply of the bubble whose escalation button last opened the form. They
        /// stay set after the form is cancelled and are overwritten by the next ShowEscalationBox
        /// call.
        /// </summary>
        private string _escalationQuestion = string.Empty;
        private string _escalationLastReply = string.Empty;

        public AiSupportPanelView()
        {
            Width = 356;
            FontFamily = new FontFamily(SoftwareConfigurationService.DefaultFontFamily);
            FontSize = 13;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            // Must be assigned before any control below reads a style through Resources[...],
            // because all of those lookups go to this dictionary.
            Resources = CreateResources();

            var root = new Border
            {
                Background = Brush("#FFF9FCFF"),
                BorderBrush = Brush("#FFD7E4F2"),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(8, 6, 8, 8),
                ClipToBounds = true
            };

            // Row 0 gives the header its natural height, and row 1 gives the rest of the panel to
            // the content card.
            var rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // In a DockPanel the title docks left by default. The last child, the actions panel,
            // fills what remains, and its right alignment pushes the buttons to the edge.
            var header = new DockPanel { Margin = new Thickness(4, 0, 2, 5) };
            header.Children.Add(new TextBlock
            {
                Text = AiPanelStrings.Title,
                FontSize = 12.5,
                Foreground = Brush("#FF263849"),
                VerticalAlignment = VerticalAlignment.Center
            });

            var headerActions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var newChatButton = new Button
            {
                Content = AiPanelStrings.NewChat,
                Style = (Style)Resources["AiToolbarButtonStyle"],
                ToolTip = AiPanelStrings.NewChatTooltip,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Ignored while a request is pending so the session is not reset under an unfinished
            // answer. Otherwise the service session is reset first and then the transcript returns
            // to the welcome state.
            newChatButton.Click += (_, _) =>
            {
                if (_isBusy)
                {
                    return;
                }
                AiSupportService.ResetSession();
                ShowWelcomePage();
            };
            headerActions.Children.Add(newChatButton);

            var closeButton = new Button
            {
                Content = AiPanelStrings.Close,
                Style = (Style)Resources["AiToolbarButtonStyle"],
                ToolTip = AiPanelStrings.CloseTooltip,
                FontSize = 12.5,
                Padding = new Thickness(5, 1, 5, 1)
            };
            closeButton.Click += CloseButton_Click;
            headerActions.Children.Add(closeButton);
            header.Children.Add(headerActions);
            Grid.SetRow(header, 0);
            rootGrid.Children.Add(header);

            var content = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brush("#FFE2EEF9"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                SnapsToDevicePixels = true
            };

            // The transcript row takes the leftover height, while the escalation, status and input
            // rows are Auto, so they take no space while their borders are collapsed.
            var contentGrid = new Grid();
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _transcriptViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(10, 10, 6, 8)
            };
            // The welcome panel is built once and afterwards only shown or hidden; bubbles are
            // added to the second panel below it.
            _welcomePanel = BuildWelcomePanel();
            _messagesPanel = new StackPanel();
            var scrollHost = new StackPanel();
            scrollHost.Children.Add(_welcomePanel);
            scrollHost.Children.Add(_messagesPanel);
            _transcriptViewer.Content = scrollHost;
            Grid.SetRow(_transcriptViewer, 0);
            contentGrid.Children.Add(_transcriptViewer);

            // Starts collapsed and is made visible only by ShowEscalationBox.
            _escalationBorder = new Border
            {
                Visibility = Visibility.Collapsed,
                Background = Brush("#FFF8FBFF"),
                BorderBrush = Brush("#FFD7E4F2"),
                BorderThickness = new Thickness(0, 1, 0, 1),
                Padding = new Thickness(10, 8, 10, 8)
            };
            var escalationPanel = new StackPanel();
            var escalationHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            escalationHeader.Children.Add(new TextBlock
            {
                Text = AiPanelStrings.ContactTitle,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = Brush("#FF172D42"),
                VerticalAlignment = VerticalAlignment.Center
            });
            var cancelEscalateButton = new Button
            {
                Content = AiPanelStrings.Close,
                Style = (Style)Resources["AiToolbarButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Right,
                ToolTip = AiPanelStrings.CancelEscalateTooltip
            };
            cancelEscalateButton.Click += EscalationCancelButton_Click;
            escalationHeader.Children.Add(cancelEscalateButton);
            escalationPanel.Children.Add(escalationHeader);
            escalationPanel.Children.Add(new TextBlock
            {
                Text = AiPanelStrings.ContactHint,
                FontSize = 11.5,
                Foreground = Brush("#FF263849"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5)
            });
            // Capped at 160 characters; its text is refilled from the saved contact file each time
            // the welcome page is shown.
            _contactTextBox = new TextBox
            {
                Style = (Style)Resources["AiTextBoxStyle"],
                MaxLength = 160,
                Margin = new Thickness(0, 0, 0, 7)
            };
            escalationPanel.Children.Add(_contactTextBox);
            _escalateButton = new Button
            {
                Content = AiPanelStrings.SubmitEscalate,
                Style = (Style)Resources["AiPrimaryButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Right
            };
            _escalateButton.Click += EscalateButton_Click;
            escalationPanel.Children.Add(_escalateButton);
            _escalationBorder.Child = escalationPanel;
            Grid.SetRow(_escalationBorder, 1);
            contentGrid.Children.Add(_escalationBorder);

            // Visible while a question is pending and, once idle, only if a remaining-usage text
            // has been received.
            _statusBorder = new Border
            {
                Visibility = Visibility.Collapsed,
                Background = Brush("#FFF7FAFE"),
                BorderBrush = Brush("#FFDCE8F7"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(10, 5, 10, 5)
            };
            var statusPanel = new DockPanel();
            _statusTextBlock = new TextBlock
            {
                Text = AiPanelStrings.ThinkingStatus,
                FontSize = 11.5,
                Foreground = Brush("#FF677D92")
            };
            // Stays empty until a successful answer reports a non-negative remaining count.
            // Nothing in this class clears it afterwards, so it survives new chats.
            _usageTextBlock = new TextBlock
            {
                Text = string.Empty,
                FontSize = 11,
                Foreground = Brush("#FF8A99AA"),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            statusPanel.Children.Add(_statusTextBlock);
            statusPanel.Children.Add(_usageTextBlock);
            _statusBorder.Child = statusPanel;
            Grid.SetRow(_statusBorder, 2);
            contentGrid.Children.Add(_statusBorder);

            var inputBorder = new Border
            {
                BorderBrush = Brush("#FFE2EEF9"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(8)
            };
            // Column 1 is a fixed 6-pixel gap between the question box and the send button.
            var inputGrid = new Grid();
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            inputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var questionInputHost = new Grid();
            // AcceptsReturn lets Shift+Enter insert a line break, while plain Enter is intercepted
            // in PreviewKeyDown to send. The box grows from 38 to 96 pixels and then scrolls, and
            // input is capped at 2000 characters.
            _questionTextBox = new TextBox
            {
                Style = (Style)Resources["AiTextBoxStyle"],
                MinHeight = 38,
                MaxHeight = 96,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxLength = 2000
            };
            _questionTextBox.TextChanged += QuestionTextBox_TextChanged;
            _questionTextBox.PreviewKeyDown += QuestionTextBox_PreviewKeyDown;

            // Shares the question box's grid cell and, being added after it, draws on top.
            // IsHitTestVisible false lets clicks fall through to the box, and TextChanged hides
            // the placeholder once text exists.
            _placeholderTextBlock = new TextBlock
            {
                Text = AiPanelStrings.InputPlaceholder,
                Foreground = Brush("#FFA8B7C8"),
                FontSize = 12,
                Margin = new Thickness(10, 8, 8, 0),
                IsHitTestVisible = false,
                TextWrapping = TextWrapping.Wrap
            };
            questionInputHost.Children.Add(_questionTextBox);
            questionInputHost.Children.Add(_placeholderTextBlock);
            Grid.SetColumn(questionInputHost, 0);
            inputGrid.Children.Add(questionInputHost);

            _sendButton = new Button
            {
                Content = AiPanelStrings.Send,
                Width = 38,
                ToolTip = AiPanelStrings.SendTooltip,
                Style = (Style)Resources["AiPrimaryButtonStyle"],
                VerticalAlignment = VerticalAlignment.Stretch
            };
            _sendButton.Click += SendButton_Click;
            Grid.SetColumn(_sendButton, 2);
            inputGrid.Children.Add(_sendButton);

            inputBorder.Child = inputGrid;
            Grid.SetRow(inputBorder, 3);
            contentGrid.Children.Add(inputBorder);

            content.Child = contentGrid;
            Grid.SetRow(content, 1);
            rootGrid.Children.Add(content);
            root.Child = rootGrid;
            Content = root;
            // Runs last so the welcome state, saved contact and opening message are set up only
            // after every field has been assigned.
            ShowWelcomePage();
        }

        /// <summary>
        /// Shows a hint and three preset topics; each entry displays one string but submits a
        /// separate preset question.
        /// </summary>
        private StackPanel BuildWelcomePanel()
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 4, 10) };
            panel.Children.Add(new TextBlock
            {
                Text = AiPanelStrings.WelcomeHint,
                FontSize = 11.5,
                Foreground = Brush("#FF8A99AA"),
                Margin = new Thickness(2, 0, 0, 6)
            });

            AddWelcomeEntry(panel, AiPanelStrings.ProductionDim, AiPanelStrings.ProductionDimQuestion);
            AddWelcomeEntry(panel, AiPanelStrings.LayoutPattern, AiPanelStrings.LayoutPatternQuestion);
            AddWelcomeEntry(panel, AiPanelStrings.NamingTag, AiPanelStrings.NamingTagQuestion);
            return panel;
        }

        private void AddWelcomeEntry(StackPanel panel, string text, string question)
        {
            var button = new Button
            {
                Content = text,
                Style = (Style)Resources["AiSuggestionButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 5)
            };
            // Repeats the busy check made in SubmitQuestionAsync; unlike the send path, this
            // leaves the question box untouched.
            button.Click += async (_, _) =>
            {
                if (_isBusy)
                {
                    return;
                }
                await SubmitQuestionAsync(question);
            };
            panel.Children.Add(button);
        }

        /// <summary>
        /// Converts a hex colour string into a brush and freezes it, which makes it immutable so
        /// one instance can be shared.
        /// </summary>
        private static SolidColorBrush Brush(string hex)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Builds the panel's four named styles by parsing XAML at runtime. The $$ raw string keeps
        /// single braces literal, so {TemplateBinding ...} reaches the parser unchanged, while
        /// {{primaryPressedBrush}} is interpolated. The pressed colour therefore serves as both the
        /// primary button's border and its pressed background. The TextBox template must keep the
        /// ScrollViewer named PART_ContentHost, because TextBox renders its text into that part.
        /// </summary>
        private static ResourceDictionary CreateResources()
        {
            var primaryPressedBrush = "#FFE58A00";
            var xaml = $$"""
<ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
    <Style x:Key="AiPrimaryButtonStyle" TargetType="Button">
        <Setter Property="Background" Value="#FFFF9900"/>
        <Setter Property="BorderBrush" Value="{{primaryPressedBrush}}"/>
        <Setter Property="Foreground" Value="White"/>
        <Setter Property="FontFamily" Value="Microsoft YaHei UI, Segoe UI"/>
        <Setter Property="FontSize" Value="12"/>
        <Setter Property="Padding" Value="8,6,8,6"/>
        <Setter Property="Cursor" Value="Hand"/>
        <Setter Property="Template">
            <Setter.Value>
                <ControlTemplate TargetType="Button">
                    <Border x:Name="border" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="1" CornerRadius="4">
                        <ContentPresenter HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}" VerticalAlignment="{TemplateBinding VerticalContentAlignment}" Margin="{TemplateBinding Padding}"/>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property="IsMouseOver" Value="True">
                            <Setter TargetName="border" Property="Background" Value="#FFFFA91F"/>
                        </Trigger>
                        <Trigger Property="IsPressed" Value="True">
                            <Setter TargetName="border" Property="Background" Value="{{primaryPressedBrush}}"/>
                        </Trigger>
                        <Trigger Property="IsEnabled" Value="False">
                            <Setter TargetName="border" Property="Background" Value="#FFE8ECF2"/>
                            <Setter Property="Foreground" Value="#FF9BA8B8"/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>
    <Style x:Key="AiToolbarButtonStyle" TargetType="Button">
        <Setter Property="Background" Value="White"/>
        <Setter Property="BorderBrush" Value="#FFD3E1F0"/>
        <Setter Property="Foreground" Value="#FF4E6478"/>
        <Setter Property="FontFamily" Value="Microsoft YaHei UI, Segoe UI"/>
        <Setter Property="FontSize" Value="12"/>
        <Setter Property="Padding" Value="6,2,6,2"/>
        <Setter Property="Cursor" Value="Hand"/>
        <Setter Property="Template">
            <Setter.Value>
                <ControlTemplate TargetType="Button">
                    <Border x:Name="border" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="1" CornerRadius="4">
                        <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" Margin="{TemplateBinding Padding}"/>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property="IsMouseOver" Value="True">
                            <Setter TargetName="border" Property="Background" Value="#FFF4F8FD"/>
                        </Trigger>
                        <Trigger Property="IsPressed" Value="True">
                            <Setter TargetName="border" Property="Background" Value="#FFE8F0F9"/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>
    <Style x:Key="AiSuggestionButtonStyle" TargetType="Button">
        <Setter Property="Background" Value="#FFF7FAFE"/>
        <Setter Property="BorderBrush" Value="#FFD8E5F4"/>
        <Setter Property="Foreground" Value="#FF35516A"/>
        <Setter Property="FontFamily" Value="Microsoft YaHei UI, Segoe UI"/>
        <Setter Property="FontSize" Value="12"/>
        <Setter Property="Padding" Value="9,7,9,7"/>
        <Setter Property="TextBlock.TextWrapping" Value="Wrap"/>
        <Setter Property="Cursor" Value="Hand"/>
        <Setter Property="Template">
            <Setter.Value>
                <ControlTemplate TargetType="Button">
                    <Border x:Name="border" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="1" CornerRadius="5">
                        <ContentPresenter HorizontalAlignment="Left" VerticalAlignment="Center" Margin="{TemplateBinding Padding}"/>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property="IsMouseOver" Value="True">
                            <Setter TargetName="border" Property="Background" Value="#FFEDF5FD"/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>
    <Style x:Key="AiTextBoxStyle" TargetType="TextBox">
        <Setter Property="Background" Value="White"/>
        <Setter Property="BorderBrush" Value="#FFBCD1E8"/>
        <Setter Property="Foreground" Value="#FF1F3346"/>
        <Setter Property="FontFamily" Value="Microsoft YaHei UI, Segoe UI"/>
        <Setter Property="FontSize" Value="12"/>
        <Setter Property="CaretBrush" Value="#FF2496F3"/>
        <Setter Property="SelectionBrush" Value="#FF7AB8EC"/>
        <Setter Property="Padding" Value="10,7,8,7"/>
        <Setter Property="Cursor" Value="IBeam"/>
        <Setter Property="Template">
            <Setter.Value>
                <ControlTemplate TargetType="TextBox">
                    <Border x:Name="border" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="1" CornerRadius="5" Padding="{TemplateBinding Padding}">
                        <ScrollViewer x:Name="PART_ContentHost" Focusable="false" HorizontalScrollBarVisibility="Hidden" VerticalScrollBarVisibility="Hidden"/>
                    </Border>
                    <ControlTemplate.Triggers>
                        <Trigger Property="IsKeyboardFocused" Value="True">
                            <Setter TargetName="border" Property="BorderBrush" Value="#FF4AA6E6"/>
                        </Trigger>
                    </ControlTemplate.Triggers>
                </ControlTemplate>
            </Setter.Value>
        </Setter>
    </Style>
</ResourceDictionary>
""";
            // The parsed dictionary supplies the AiPrimaryButtonStyle, AiToolbarButtonStyle,
            // AiSuggestionButtonStyle and AiTextBoxStyle keys that the constructor and bubble
            // builders look up.
            return (ResourceDictionary)XamlReader.Parse(xaml);
        }

        /// <summary>
        /// Resolves to ai-support-contact.txt in a folder named after the software under the user's
        /// local application data. RestoreSavedContact reads it and SaveContact writes it.
        /// </summary>
        private static string SavedContactFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                SoftwareConfigurationService.SoftwareName,
                "ai-support-contact.txt");

        /// <summary>
        /// Focus is queued through the dispatcher instead of being called directly, so it runs
        /// after work already queued, such as layout of a panel that was just made visible. Focus
        /// on an element that is not yet visible returns false.
        /// </summary>
        public void FocusQuestionInput()
        {
            Dispatcher.BeginInvoke(new Func<bool>(() => _questionTextBox.Focus()));
        }

        /// <summary>
        /// Resets the view for a new conversation. It removes every bubble, shows the welcome list,
        /// hides the escalation form, reloads the saved contact, and posts the opening message with
        /// its escalation button suppressed. The usage text and the remembered escalation question
        /// are left as they were.
        /// </summary>
        private void ShowWelcomePage()
        {
            _messagesPanel.Children.Clear();
            _welcomePanel.Visibility = Visibility.Visible;
            _escalationBorder.Visibility = Visibility.Collapsed;
            RestoreSavedContact();
            AppendAssistantMessage(AiPanelStrings.ClearedMessage, false, true);
        }

        /// <summary>
        /// Deferred through the dispatcher so the scroll happens after the bubble just added has
        /// been laid out, instead of using the extent from before it was added.
        /// </summary>
        private void ScrollToEnd()
        {
            Dispatcher.BeginInvoke(new Action(() => _transcriptViewer.ScrollToEnd()));
        }

        /// <summary>
        /// Attached to every read-only message TextBox so wheel input over a bubble scrolls the
        /// transcript instead of being consumed by the text box's own scroller. The offset changes
        /// by Delta divided by 2.5: one notch of Delta 120 moves 48 pixels, upward for positive
        /// Delta and downward for negative.
        /// </summary>
        private void TranscriptViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // An event already handled further out along the tunnel is left alone.
            if (e.Handled)
            {
                return;
            }

            // Marking the event handled keeps the inner text box from also acting on it.
            e.Handled = true;
            _transcriptViewer.ScrollToVerticalOffset(_transcriptViewer.VerticalOffset - (e.Delta / 2.5));
        }

        /// <summary>
        /// User bubbles align right with a small bottom-right corner, and the 24-pixel left margin
        /// keeps them away from the left edge.
        /// </summary>
        private void AppendUserMessage(string text)
        {
            var border = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = Brush("#FFEFF6FF"),
                BorderBrush = Brush("#FFD4E6F6"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8, 8, 2, 8),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(24, 0, 4, 8),
                MaxWidth = 296
            };
            border.Child = CreateMessageTextBox(text, AiPanelStrings.UserMessageForeground);
            _messagesPanel.Children.Add(border);
            ScrollToEnd();
        }

        /// <summary>
        /// Builds an assistant bubble from the text, then an optional quick-action button, an
        /// optional locate button and an optional escalation button, in that order. The escalation
        /// button appears only when hideEscalateButton is false and escalateQuestion is non-blank.
        /// needsHumanSupport chooses between a prominent contact button and a small right-aligned
        /// escalate button, and both open the form with escalateQuestion and this bubble's text.
        /// </summary>
        private void AppendAssistantMessage(string text, bool isError, bool hideEscalateButton,
            string? escalateQuestion = null, string? highlightTarget = null, AiQuickActionInfo? quickAction = null, bool needsHumanSupport = false)
        {
            var message = new StackPanel();
            // isError picks the foreground string here and also switches the bubble's background
            // and border colours below.
            message.Children.Add(CreateMessageTextBox(text, isError ? AiPanelStrings.ShortAnswerForeground : AiPanelStrings.UserMessageForeground));
            // A quick action whose button text is blank gets no button.
            if (quickAction != null && !string.IsNullOrWhiteSpace(quickAction.ButtonText))
            {
                var actionButton = new Button
                {
                    Content = AiPanelStrings.DirectActionPrefix + quickAction.ButtonText,
                    Style = (Style)Resources["AiPrimaryButtonStyle"],
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                // The lambda captures quickAction, so each bubble's button raises the event with
                // its own action, even after later answers arrive.
                actionButton.Click += (_, _) => QuickActionRequested?.Invoke(quickAction);
                message.Children.Add(actionButton);
            }
            if (!string.IsNullOrWhiteSpace(highlightTarget))
            {
                var highlightButton = new Button
                {
                    Content = AiPanelStrings.LocateHighlight,
                    Style = (Style)Resources["AiSuggestionButtonStyle"],
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                // highlightTarget is captured per bubble and is known to be non-blank at this
                // point.
                highlightButton.Click += (_, _) => HighlightRequested?.Invoke(highlightTarget);
                message.Children.Add(highlightButton);
            }
            if (!hideEscalateButton && !string.IsNullOrWhiteSpace(escalateQuestion))
            {
                if (needsHumanSupport)
                {
                    var contactButton = new Button
                    {
                        Content = AiPanelStrings.PrimaryEscalate,
                        Style = (Style)Resources["AiSuggestionButtonStyle"],
                        Background = Brush("#FFF4F8FD"),
                        BorderBrush = Brush("#FFC9DCEF"),
                        Foreground = Brush("#FF26516F"),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 8, 0, 0)
                    };
                    contactButton.Click += (_, _) => ShowEscalationBox(escalateQuestion, text);
                    message.Children.Add(contactButton);
                }
                else
                {
                    var escalateButton = new Button
                    {
                        Content = AiPanelStrings.EscalateDeveloper,
                        Style = (Style)Resources["AiToolbarButtonStyle"],
                        FontSize = 11,
                        Foreground = Brush("#FF8A99AA"),
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 6, 0, 0)
                    };
                    escalateButton.Click += (_, _) => ShowEscalationBox(escalateQuestion, text);
                    message.Children.Add(escalateButton);
                }
            }

            // Assistant bubbles align left with a small bottom-left corner, mirroring the user
            // bubbles.
            var border = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brush(isError ? "#FFE9F5FF" : "#FFF7FAFE"),
                BorderBrush = Brush(isError ? "#FFB6DFF4" : "#FFDAE8F6"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8, 8, 8, 2),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 14, 8),
                MaxWidth = 308,
                Child = message
            };
            _messagesPanel.Children.Add(border);
            ScrollToEnd();
        }

        /// <summary>
        /// Uses a borderless, transparent, read-only TextBox instead of a TextBlock so the user can
        /// select and copy message text. The arrow cursor and hidden caret keep it looking like
        /// plain text.
        /// </summary>
        private TextBox CreateMessageTextBox(string text, string foreground)
        {
            var textBox = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                IsReadOnlyCaretVisible = false,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = Brush(foreground),
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Padding = new Thickness(0),
                Cursor = Cursors.Arrow
            };
            // Without this handler the text box would take wheel input over a bubble and the
            // transcript would not scroll.
            textBox.PreviewMouseWheel += TranscriptViewer_PreviewMouseWheel;
            return textBox;
        }

        /// <summary>
        /// Keeps _isBusy, the send button and the question box in step. When busy, it shows the
        /// given status text. When idle, it collapses the status bar if no usage text has arrived;
        /// otherwise it swaps in the default status text and keeps the bar visible so the remaining
        /// count stays on screen.
        /// </summary>
        private void UpdateStatus(bool busy, string statusText = "")
        {
            _isBusy = busy;
            _sendButton.IsEnabled = !busy;
            _questionTextBox.IsEnabled = !busy;
            if (busy)
            {
                _statusTextBlock.Text = statusText;
                _statusBorder.Visibility = Visibility.Visible;
                return;
            }

            if (string.IsNullOrEmpty(_usageTextBlock.Text))
            {
                _statusBorder.Visibility = Visibility.Collapsed;
                return;
            }

            _statusTextBlock.Text = AiPanelStrings.DefaultStatus;
            _statusBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Remembers which question and reply the escalation concerns, then shows the form with
        /// focus in the contact box. A later bubble's button simply overwrites both fields.
        /// </summary>
        private void ShowEscalationBox(string question, string lastReply)
        {
            _escalationQuestion = question;
            _escalationLastReply = lastReply;
            _escalationBorder.Visibility = Visibility.Visible;
            _contactTextBox.Focus();
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            await SendQuestionAsync();
        }

        /// <summary>
        /// Reads and trims the box, ignoring blank input and clicks made while busy. The box is
        /// cleared before the request starts, so afterwards the question survives only as the user
        /// bubble.
        /// </summary>
        private async Task SendQuestionAsync()
        {
            var question = _questionTextBox.Text.Trim();
            if (string.IsNullOrEmpty(question) || _isBusy)
            {
                return;
            }

            _questionTextBox.Clear();
            await SubmitQuestionAsync(question);
        }

        /// <summary>
        /// Shared by the send path and the welcome entries. It hides the welcome list and any open
        /// escalation form, shows the trimmed question as a user bubble, and marks the panel busy
        /// before awaiting the service.
        /// </summary>
        private async Task SubmitQuestionAsync(string? question)
        {
            if (_isBusy || string.IsNullOrWhiteSpace(question))
            {
                return;
            }

            _welcomePanel.Visibility = Visibility.Collapsed;
            _escalationBorder.Visibility = Visibility.Collapsed;

            var trimmedQuestion = question.Trim();
            AppendUserMessage(trimmedQuestion);
            // Entering the busy state before the await is what prevents a second question from
            // starting while this one is pending.
            UpdateStatus(true, AiPanelStrings.ThinkingStatus);

            try
            {
                // DataContext is cast with as, so a DataContext that is not a MainViewModel
                // reaches the service as null.
                var snapshot = AiSupportService.BuildProjectSnapshot(DataContext as MainViewModel);
                var result = await AiSupportService.AskAsync(trimmedQuestion, snapshot);
                if (!result.IsSuccess)
                {
                    // A failed result becomes an error bubble, using the default text when
                    // ErrorMessage is null, and still offers escalation for this question. The
                    // return inside try still runs the finally block.
                    AppendAssistantMessage(result.ErrorMessage ?? AiPanelStrings.DefaultErrorMessage, true, false, escalateQuestion: trimmedQuestion);
                    return;
                }

                // A negative RemainingToday leaves any earlier usage text in place; a value of 5
                // shows the remaining prefix followed by 5.
                if (result.RemainingToday >= 0)
                {
                    _usageTextBlock.Text = $"{AiPanelStrings.RemainingPrefix}{result.RemainingToday}";
                }

                AppendAssistantMessage(result.Reply, false, false, escalateQuestion: trimmedQuestion,
                    highlightTarget: result.HighlightTarget, quickAction: result.QuickAction,
                    needsHumanSupport: result.NeedsHumanSupport);
                // The highlight is requested immediately, in addition to being available through
                // the bubble's locate button.
                if (!string.IsNullOrWhiteSpace(result.HighlightTarget))
                {
                    HighlightRequested?.Invoke(result.HighlightTarget);
                }
            }
            finally
            {
                // Clears the busy state in every case, including after a failed result or an
                // exception from the service, and re-enables input.
                UpdateStatus(false);
            }
        }

        /// <summary>
        /// Validates the contact, saves it, then submits the remembered question and reply with a
        /// fresh project snapshot. The submit button is disabled and shows a progress caption while
        /// the request runs.
        /// </summary>
        private async void EscalateButton_Click(object sender, RoutedEventArgs e)
        {
            var contact = _contactTextBox.Text.Trim();
            // A blank contact stops here with an information box and focus returned to the contact
            // field; nothing is saved or sent.
            if (string.IsNullOrWhiteSpace(contact))
            {
                System.Windows.MessageBox.Show(AiPanelStrings.ContactRequiredMessage, AiPanelStrings.ContactRequiredTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                _contactTextBox.Focus();
                return;
            }

            // The contact is saved before the request, so it is kept for next time even if
            // submission fails.
            SaveContact(contact);
            _escalateButton.IsEnabled = false;
            _escalateButton.Content = AiPanelStrings.SubmittingEscalate;
            try
            {
                var snapshot = AiSupportService.BuildProjectSnapshot(DataContext as MainViewModel);
                var result = await AiSupportService.EscalateQuestionAsync(_escalationQuestion, contact, _escalationLastReply, snapshot);
                // On success the form closes and the service message is posted as a bubble without
                // an escalation button. On failure the form stays open with its contact text so
                // the user can retry.
                if (result.IsSuccess)
                {
                    _escalationBorder.Visibility = Visibility.Collapsed;
                    AppendAssistantMessage(result.Message, false, true);
                }
                else
                {
                    System.Windows.MessageBox.Show(result.ErrorMessage ?? AiPanelStrings.DefaultEscalateFailureMessage, AiPanelStrings.EscalateFailureTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                // Restores the button's state and caption in every case, including when the
                // request throws.
                _escalateButton.IsEnabled = true;
                _escalateButton.Content = AiPanelStrings.SubmitEscalate;
            }
        }

        /// <summary>
        /// Called from ShowWelcomePage. A missing file leaves the contact box unchanged, and file
        /// content is trimmed before it is shown.
        /// </summary>
        private void RestoreSavedContact()
        {
            try
            {
                if (File.Exists(SavedContactFilePath))
                {
                    _contactTextBox.Text = File.ReadAllText(SavedContactFilePath, System.Text.Encoding.UTF8).Trim();
                }
            }
            catch
            {
                // 读取失败忽略,让用户手动输入。
            }
        }

        /// <summary>
        /// Creates the per-user folder when it does not exist, then overwrites the file with the
        /// new contact.
        /// </summary>
        private static void SaveContact(string contact)
        {
            try
            {
                var directory = Path.GetDirectoryName(SavedContactFilePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(SavedContactFilePath, contact, System.Text.Encoding.UTF8);
            }
            catch
            {
                // 持久化失败不影响提交本身。
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Hides the form without clearing the contact text or the remembered question and reply.
        /// </summary>
        private void EscalationCancelButton_Click(object sender, RoutedEventArgs e)
        {
            _escalationBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The placeholder shows only while the box is completely empty, so whitespace alone hides
        /// it.
        /// </summary>
        private void QuestionTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _placeholderTextBlock.Visibility = string.IsNullOrEmpty(_questionTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Plain Enter sends; with either Shift key held the event passes through and the box
        /// inserts a line break. Enter is marked handled before the await so the newline never
        /// reaches the text.
        /// </summary>
        private async void QuestionTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
            {
                e.Handled = true;
                await SendQuestionAsync();
            }
        }
    }
}
