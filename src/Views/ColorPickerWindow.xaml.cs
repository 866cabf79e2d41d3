/*
 * Runs a WPF colour dialog whose single source of truth is the HSV triple _hue, _saturation and
 * _value. Every input (dragging the saturation/value canvas or the hue bar, RGB sliders or text,
 * HSV text, hex text, swatch clicks and the screen eyedropper) converts its colour into that
 * triple and then calls RefreshState. RefreshState derives SelectedColor and rewrites the other
 * controls while _isSuppressTextEvents keeps their change handlers from feeding back in. The
 * constructor parses the initial colour and fills the three swatch panels, and OnLoaded seeds the
 * HSV triple once the controls exist. A caller reads SelectedColor or SelectedColorHex after the
 * dialog closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DaltaZo.Views;

/// <summary>
/// 颜色选择器窗口（XAML 设计 + 代码逻辑）。
/// </summary>
public partial class ColorPickerWindow : Window
{
    #region 预设调色板

    /// <summary>
    /// Fixed palette of hex and display-name pairs; the name and hex together become each swatch's
    /// two-line tooltip.
    /// </summary>
    private static readonly (string Hex, string Name)[] _monacoColors = new[]
    {
        ("#1E1E1E", "VS 默认背景"), ("#FFFFFE", "纯白"), ("#569CD6", "Process名"),
        ("#C8C88C", "变量高亮"), ("#D19A66", "对象类型"), ("#DCDCAA", "函数调用"),
        ("#C586C0", "控制流代码"), ("#9CDCFE", "变量名"), ("#E7BA4F", "Action名"),
        ("#B5CEA8", "数值"), ("#CE9178", "字符串"), ("#6A9955", "注释"),
    };

    /// <summary>
    /// Standard palette, rendered in this order by BuildStandardSwatches.
    /// </summary>
    private static readonly string[] _standardColors = new[]
    {
        "#000000", "#808080", "#C0C0C0", "#FFFFFF", "#FF0000", "#60B0F0", "#FF00FF", "#F0EDE8",
        "#0000FF", "#00FFFF", "#00FF00", "#FFFF00", "#800000", "#FF6B6B", "#008080", "#808000",
        "#800080", "#FF00FF", "#400040", "#00FF00", "#004000", "#FF6600", "#663300", "#FFFF66",
        "#666600", "#6600FF", "#D4D4D4", "#B8E0A0", "#330066", "#FF0066", "#660033", "#4EC9B0",
        "#FFCCCC", "#90D0FF", "#CCCCFF", "#CCFFCC", "#FFFFCC", "#CCE5FF", "#F2E5FF", "#E5CCFF",
        "#264F78", "#FFE5CC",
    };

    /// <summary>
    /// Static, so one list is shared by every window in the process and additions survive closing
    /// the dialog; OnAddCustomClick keeps it most-recent-first and at most 14 entries.
    /// </summary>
    private static readonly List<string> _recentColors = new()
    {
        "#1E1E1E", "#569CD6", "#9CDCFE", "#CE9178", "#DCDCAA", "#C586C0", "#4EC9B0", "#D4D4D4", "#264F78", "#FF6B6B",
        "#60B0F0", "#90D0FF", "#B8E0A0", "#F0EDE8",
    };

    #endregion

    #region 字段

    /// <summary>
    /// Colour parsed from the constructor argument; the "original" swatch restores it and OnLoaded
    /// seeds the HSV state from it.
    /// </summary>
    private readonly Color _initialColor;
    /// <summary>
    /// Separate drag flags for the canvas and the hue bar, so a mouse move over one control does
    /// not update the other.
    /// </summary>
    private bool _isDraggingRing;
    private bool _isDraggingPanel;
    /// <summary>
    /// Guard for re-entrancy: while true, every change handler returns at once and RefreshState
    /// does nothing.
    /// </summary>
    private bool _isSuppressTextEvents;
    /// <summary>
    /// True between the eyedropper button click and a left click or Escape; the window-level mouse
    /// overrides only act while it is set.
    /// </summary>
    private bool _isEyedropperActive;

    // 颜色 HSV 状态
    private Color _selected;
    /// <summary>
    /// These starting values are overwritten in OnLoaded from the initial colour before any
    /// interaction.
    /// </summary>
    private double _hue = 210;
    private double _saturation = 0.05;
    private double _value = 0.9;

    #endregion

    #region 属性

    /// <summary>
    /// 用户最终选中的颜色。
    /// </summary>
    public Color SelectedColor
    {
        // Outside the constructor it is set only by RefreshState from HsvToColor, which uses
        // Color.FromRgb, so after load it is always fully opaque.
        get => _selected;
        private set => _selected = value;
    }

    /// <summary>
    /// 选中颜色的 #RRGGBB 字符串。
    /// </summary>
    public string SelectedColorHex => $"#{SelectedColor.R:X2}{SelectedColor.G:X2}{SelectedColor.B:X2}";

    #endregion

    #region 构造

    /// <summary>
    /// 创建颜色选择器。
    /// </summary>
    /// <param name="initialHex">初始颜色（#RRGGBB 或 #ARGB）。</param>
    public ColorPickerWindow(string? initialHex)
    {
        // InitializeComponent can raise TextChanged and ValueChanged while the XAML sets initial
        // values; suppressing them keeps those handlers from converting half-built control values.
        _isSuppressTextEvents = true;
        InitializeComponent();
        _isSuppressTextEvents = false;

        // A null, blank or unparseable argument falls back to #DCE1E6; an alpha channel is kept
        // here but is lost once the colour goes through HSV.
        _initialColor = ParseHexColor(initialHex, Color.FromRgb(0xDC, 0xE1, 0xE6));
        _selected = _initialColor;

        BuildSwatches();
        BuildStandardSwatches();
        BuildRecentSwatches();

        // Controls have no ActualWidth/ActualHeight until layout, so the HSV state and indicator
        // positions are set up in Loaded instead of here.
        Loaded += OnLoaded;
    }

    #endregion

    #region 事件处理

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 初始化当前颜色区域
        CurrentColorPreview.Background = new SolidColorBrush(_initialColor);
        CurrentColorPreviewText.Foreground = ReadableTextForLuminance(_initialColor);

        // Writes straight into the HSV fields; RefreshState then rebuilds every display from them.
        ColorToHsv(_initialColor, out _hue, out _saturation, out _value);
        RefreshState(refreshHexText: true, refreshRgb: true, refreshHsv: true);
    }

    // ---------- 色轮 ----------

    private void OnWheelMouseDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingRing = true;
        ColorWheelCanvas.CaptureMouse();
        UpdateFromWheel(e.GetPosition(ColorWheelCanvas));
    }

    private void OnWheelMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingRing) return;
        UpdateFromWheel(e.GetPosition(ColorWheelCanvas));
    }

    private void OnWheelMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingRing) return;
        _isDraggingRing = false;
        ColorWheelCanvas.ReleaseMouseCapture();
    }

    /// <summary>
    /// Maps the click into the canvas: x gives saturation 0→1 from left to right, and y gives value
    /// 1→0 from top to bottom. For a 200×200 canvas, a point at (50,150) gives saturation 0.25 and
    /// value 0.25. Math.Max(1, ...) avoids dividing by zero before layout, and the clamp keeps
    /// drags past the edges in range. Hue is left unchanged.
    /// </summary>
    private void UpdateFromWheel(Point pos)
    {
        double w = Math.Max(1, ColorWheelCanvas.ActualWidth);
        double h = Math.Max(1, ColorWheelCanvas.ActualHeight);
        _saturation = Math.Clamp(pos.X / w, 0, 1);
        _value = Math.Clamp(1 - pos.Y / h, 0, 1);
        RefreshState(true, true, true);
    }

    // ---------- 色相条 ----------

    private void OnHueMouseDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingPanel = true;
        HuePanel.CaptureMouse();
        UpdateFromHuePanel(e.GetPosition(HuePanel));
    }

    private void OnHueMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingPanel) return;
        UpdateFromHuePanel(e.GetPosition(HuePanel));
    }

    private void OnHueMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingPanel) return;
        _isDraggingPanel = false;
        HuePanel.ReleaseMouseCapture();
    }

    /// <summary>
    /// Maps the vertical position linearly to hue, so the top is 0 and the bottom is 360;
    /// HsvToColor treats 360 as 0, so both ends are red.
    /// </summary>
    private void UpdateFromHuePanel(Point pos)
    {
        double h = Math.Max(1, HuePanel.ActualHeight);
        _hue = Math.Clamp(pos.Y / h * 360.0, 0, 360);
        RefreshState(true, true, true);
    }

    // ---------- 取色器 ----------

    private void OnEyedropperClick(object sender, RoutedEventArgs e)
    {
        _isEyedropperActive = true;
        Cursor = Cursors.Cross;
        // Capturing the mouse on the window routes mouse moves and clicks here even when the
        // cursor is outside the dialog, so any screen pixel can be sampled.
        CaptureMouse();
        EyedropperHintText.Text = "当前处于取色模式，请点击屏幕上任意位置后按 Enter，进入此窗口后再取色也可以";
        EyedropperHintText.Foreground = new SolidColorBrush(Color.FromRgb(0x0D, 0x47, 0xA1));
    }

    /// <summary>
    /// While the eyedropper is active, every mouse move samples the pixel under the cursor and
    /// applies it as a live preview; that is why Escape still leaves the last hovered colour
    /// selected.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_isEyedropperActive) return;

        var color = CaptureScreenColor();
        ApplyExternalColor(color, updateHexText: true);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (!_isEyedropperActive) return;

        // 取色模式下按下：立即使用当前颜色并退出取色模式
        var color = CaptureScreenColor();
        ExitEyedropperMode();
        ApplyExternalColor(color, updateHexText: true);
        e.Handled = true;
    }

    /// <summary>
    /// Escape only leaves the mode; it does not restore the colour that was selected before the
    /// eyedropper started.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape && _isEyedropperActive)
        {
            ExitEyedropperMode();
            e.Handled = true;
        }
    }

    private void ExitEyedropperMode()
    {
        _isEyedropperActive = false;
        ReleaseMouseCapture();
        Cursor = Cursors.Arrow;
        EyedropperHintText.Text = "取色模式已退出，颜色已应用，可继续使用其他工具或点击 OK / Cancel";
        EyedropperHintText.Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
    }

    /// <summary>
    /// 通过 Win32 API 读取鼠标光标位置下的屏幕颜色。
    /// </summary>
    /// <returns>屏幕上当前鼠标位置下的颜色。读取失败时返回兜底灰色。</returns>
    private static Color CaptureScreenColor()
    {
        // The position is in screen pixels, which matches the screen device context obtained
        // below; if the cursor position can't be read, the fallback is light grey.
        if (!GetCursorPos(out POINT pt)) return Colors.LightGray;

        // A zero window handle gives the whole-screen device context; the finally block releases
        // it on every path, including the early error return.
        IntPtr hdc = GetDC(IntPtr.Zero);
        try
        {
            uint c = GetPixel(hdc, pt.X, pt.Y);
            // GetPixel returns 0xFFFFFFFF (CLR_INVALID) when the point cannot be read.
            if (c == 0xFFFFFFFF) return Colors.LightGray; // 错误
            // A GDI COLORREF is laid out as 0x00BBGGRR, so red is the low byte and blue is the
            // third.
            byte r = (byte)(c & 0xFF);
            byte g = (byte)((c >> 8) & 0xFF);
            byte b = (byte)((c >> 16) & 0xFF);
            return Color.FromRgb(r, g, b);
        }
        finally
        {
            ReleaseDC(IntPtr.Zero, hdc);
        }
    }

    // ---------- RGB / HSV 手动输入 ----------

    private void OnRgbSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // RefreshState sets the three sliders one after another; without this guard, setting the
        // red slider would fire here and read the green and blue sliders before they had been
        // updated.
        if (_isSuppressTextEvents) return;
        byte r = (byte)Math.Clamp(Math.Round(RedSlider.Value), 0, 255);
        byte g = (byte)Math.Clamp(Math.Round(GreenSlider.Value), 0, 255);
        byte b = (byte)Math.Clamp(Math.Round(BlueSlider.Value), 0, 255);

        var color = Color.FromRgb(r, g, b);
        ColorToHsv(color, out _hue, out _saturation, out _value);
        RefreshState(refreshHexText: true, refreshRgb: true, refreshHsv: true);
    }

    /// <summary>
    /// The null checks cover TextChanged firing during InitializeComponent before later-named
    /// controls are assigned. byte.TryParse rejects values such as "256", "-1" or an empty box, so
    /// nothing changes until all three fields are valid.
    /// </summary>
    private void OnRgbTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isSuppressTextEvents || RedText == null || GreenText == null || BlueText == null) return;
        if (!byte.TryParse(RedText.Text.Trim(), out byte r)) return;
        if (!byte.TryParse(GreenText.Text.Trim(), out byte g)) return;
        if (!byte.TryParse(BlueText.Text.Trim(), out byte b)) return;

        var color = Color.FromRgb(r, g, b);
        ColorToHsv(color, out _hue, out _saturation, out _value);
        // refreshRgb is false so the boxes the user is typing in are not rewritten, which would
        // move the caret or reformat input such as "007".
        RefreshState(refreshHexText: true, refreshRgb: false, refreshHsv: true);
    }

    private void OnHsvTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isSuppressTextEvents || HueText == null || SatText == null || ValText == null) return;
        // Parsed with the invariant culture, so a decimal point must be ".". Saturation and value
        // are entered as percentages, so "50" becomes 0.5, and out-of-range numbers are clamped
        // instead of rejected.
        if (!double.TryParse(HueText.Text.Trim(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double hue)) return;
        if (!double.TryParse(SatText.Text.Trim(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double sat)) return;
        if (!double.TryParse(ValText.Text.Trim(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out double val)) return;

        _hue = Math.Clamp(hue, 0, 360);
        _saturation = Math.Clamp(sat / 100.0, 0, 1);
        _value = Math.Clamp(val / 100.0, 0, 1);
        RefreshState(refreshHexText: true, refreshRgb: true, refreshHsv: false);
    }

    /// <summary>
    /// A missing "#" is added, so "569CD6" is accepted. Requiring exactly 7 characters means only
    /// the #RRGGBB form is taken here, and partial input such as "#56" is ignored until it is
    /// complete.
    /// </summary>
    private void OnHexTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isSuppressTextEvents) return;
        string text = HexText.Text.Trim();
        if (!text.StartsWith('#')) text = "#" + text;
        if (text.Length != 7) return;
        if (!TryParseHexColor(text, out var color)) return;

        ColorToHsv(color, out _hue, out _saturation, out _value);
        RefreshState(refreshHexText: false, refreshRgb: true, refreshHsv: true);
    }

    // ---------- 应用外部颜色 ----------

    private void ApplyExternalColor(Color color, bool updateHexText)
    {
        ColorToHsv(color, out _hue, out _saturation, out _value);
        RefreshState(updateHexText, true, true);
    }

    // ---------- 核心状态刷新 ----------

    private void RefreshState(bool refreshHexText, bool refreshRgb, bool refreshHsv)
    {
        // Returns early while a refresh is already running or during construction, and before the
        // named controls exist.
        if (_isSuppressTextEvents || ColorWheelCanvas == null || HuePanel == null || HueText == null || HexText == null) return;

        // Everything below assigns to controls whose change handlers would otherwise call back
        // into this method; the finally block makes sure the guard is cleared even if an
        // assignment throws.
        _isSuppressTextEvents = true;
        try
        {
            // 1) 主颜色
            SelectedColor = HsvToColor(_hue, _saturation, _value);

            // 2) 色轮背景色（基于 Hue 最亮 V=1）
            var pureHueBg = HsvToColor(_hue, 1, 1);
            ColorWheelCanvas.Background = new SolidColorBrush(pureHueBg);

            // 3) 色轮小圆点位置
            double dotX = _saturation * ColorWheelCanvas.ActualWidth;
            // Value 1 is at the top, matching UpdateFromWheel. The 7-unit offset shifts the dot's
            // top-left corner so the computed point is covered by the dot and not at its corner.
            double dotY = (1 - _value) * ColorWheelCanvas.ActualHeight;
            Canvas.SetLeft(ColorWheelDot, dotX - 7);
            Canvas.SetTop(ColorWheelDot, dotY - 7);

            // 4) 色相条位置
            double hueY = (_hue / 360.0) * HuePanel.ActualHeight;
            // Keeps the cursor inside the bar: for a 200-high panel and hue 360, hueY is 200 and
            // 196.5 is clamped to 193.
            Canvas.SetTop(HueCursor, Math.Clamp(hueY - 3.5, 0, Math.Max(0, HuePanel.ActualHeight - 7)));

            // 5) ColorPreviewRect & 预览文字前景色
            ColorPreviewRect.Background = new SolidColorBrush(SelectedColor);
            ColorPreviewText.Foreground = ReadableTextForLuminance(SelectedColor);

            // 6) RGB 显示
            RedSlider.Value = SelectedColor.R;
            GreenSlider.Value = SelectedColor.G;
            BlueSlider.Value = SelectedColor.B;

            if (refreshRgb)
            {
                RedText.Text = SelectedColor.R.ToString();
                GreenText.Text = SelectedColor.G.ToString();
                BlueText.Text = SelectedColor.B.ToString();
            }

            // 7) HSV 显示
            if (refreshHsv)
            {
                HueText.Text = Math.Round(_hue).ToString("0");
                SatText.Text = Math.Round(_saturation * 100).ToString("0");
                ValText.Text = Math.Round(_value * 100).ToString("0");
            }

            // 8) 更新 HexText
            if (refreshHexText)
            {
                HexText.Text = SelectedColorHex;
            }
        }
        finally
        {
            _isSuppressTextEvents = false;
        }
    }

    // ---------- 取色板 ----------

    private void OnOriginalSwatchClick(object sender, MouseButtonEventArgs e)
    {
        ApplyExternalColor(_initialColor, updateHexText: true);
    }

    /// <summary>
    /// Moving an existing entry to the front instead of duplicating it keeps each hex at most once;
    /// the oldest entries beyond 14 are dropped from the end.
    /// </summary>
    private void OnAddCustomClick(object sender, RoutedEventArgs e)
    {
        string hex = SelectedColorHex;
        _recentColors.Remove(hex);
        _recentColors.Insert(0, hex);
        // 上限 14 个
        while (_recentColors.Count > 14) _recentColors.RemoveAt(_recentColors.Count - 1);
        BuildRecentSwatches();
        EyedropperHintText.Text = $"已添加自定义颜色 {hex}";
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(SelectedColorHex);
        EyedropperHintText.Text = $"颜色 {SelectedColorHex} 已复制到剪贴板";
    }

    /// <summary>
    /// DialogResult can only be set on a window shown with ShowDialog; elsewhere WPF throws
    /// InvalidOperationException.
    /// </summary>
    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    // ---------- 构建调色板 ----------

    private void BuildSwatches()
    {
        // 清空已有面板
        WrapPanelCurrentPalette.Children.Clear();

        foreach (var (hex, name) in _monacoColors)
        {
            var color = ParseHexColor(hex, Colors.LightGray);
            var swatch = CreateSwatch(color, hex, name + "\n" + hex, 24);
            WrapPanelCurrentPalette.Children.Add(swatch);
        }
    }

    private void BuildStandardSwatches()
    {
        WrapPanelStandardColors.Children.Clear();
        foreach (string hex in _standardColors)
        {
            var color = ParseHexColor(hex, Colors.LightGray);
            var swatch = CreateSwatch(color, hex, "标准色: " + hex, 24);
            WrapPanelStandardColors.Children.Add(swatch);
        }
    }

    private void BuildRecentSwatches()
    {
        WrapPanelCustomColors.Children.Clear();
        foreach (string hex in _recentColors)
        {
            var color = ParseHexColor(hex, Colors.LightGray);
            var swatch = CreateSwatch(color, hex, "最近选择: " + hex, 24);
            WrapPanelCustomColors.Children.Add(swatch);
        }
    }

    /// <summary>
    /// The hex string is stored in Tag so that the shared click handler can recover the colour
    /// without keeping a separate lookup.
    /// </summary>
    private Border CreateSwatch(Color color, string adjacentHex, string tooltip, double size)
    {
        var b = new Border
        {
            Width = size,
            Height = size,
            Margin = new Thickness(2),
            CornerRadius = new CornerRadius(0),
            Background = new SolidColorBrush(color),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x8C, 0x96, 0xA0)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Tag = adjacentHex,
            ToolTip = tooltip,
        };

        b.MouseLeftButtonDown += OnSwatchMouseLeftButtonDown;

        return b;
    }

    /// <summary>
    /// With a double click, the first click has already applied the colour, and the second
    /// (ClickCount 2) confirms and closes the dialog.
    /// </summary>
    private void OnSwatchMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var border = sender as Border;
        if (border == null) return;
        string? hex = border.Tag as string;
        if (hex == null) return;

        var color = ParseHexColor(hex, Colors.LightGray);
        ApplyExternalColor(color, updateHexText: true);

        // 双击直接确认
        if (e.ClickCount == 2)
        {
            DialogResult = true;
            Close();
        }
    }

    #endregion

    #region Win32 API

    /// <summary>
    /// Sequential layout so the struct matches the two-int POINT that GetCursorPos fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT pt);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern uint GetPixel(IntPtr hdc, int x, int y);

    #endregion

    #region 静态辅助方法

    /// <summary>
    /// 将 #RGB / #ARGB / #RRGGBB 字符串解析为 <see cref="Color"/>。
    /// </summary>
    /// <param name="hex">16 进制颜色字符串，解析失败时返回 <paramref name="fallback"/>。</param>
    /// <param name="fallback">解析失败时的后备颜色。</param>
    /// <returns>解析得到的颜色，或 <paramref name="fallback"/>。</returns>
    public static Color ParseHexColor(string? hex, Color fallback)
    {
        // Thin wrapper so callers always get a Color; the fallback is returned for null, blank or
        // invalid input.
        return TryParseHexColor(hex, out var color) ? color : fallback;
    }

    private static bool TryParseHexColor(string? hex, out Color color)
    {
        color = Colors.LightGray;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        try
        {
            // WPF's ColorConverter accepts #RGB, #ARGB, #RRGGBB and #AARRGGBB, as well as named
            // colours such as "Red"; invalid text throws, which the catch turns into a false
            // result.
            var c = ColorConverter.ConvertFromString(hex.Trim());
            if (c is Color cc)
            {
                color = cc;
                return true;
            }
        }
        catch
        {
            // 回退到 false
        }
        return false;
    }

    /// <summary>
    /// Standard RGB to HSV conversion, giving hue in degrees [0,360) and saturation and value in
    /// [0,1]. For #569CD6 (86,156,214), max is blue at 0.839, min 0.337 and delta 0.502, so value
    /// 0.839, saturation 0.598 and hue 60·((0.337−0.612)/0.502+4) ≈ 207.2. Grey colours have delta
    /// 0 and get hue 0.
    /// </summary>
    private static void ColorToHsv(Color c, out double h, out double s, out double v)
    {
        double rn = c.R / 255.0;
        double gn = c.G / 255.0;
        double bn = c.B / 255.0;

        double max = Math.Max(rn, Math.Max(gn, bn));
        double min = Math.Min(rn, Math.Min(gn, bn));
        double delta = max - min;

        v = max;

        if (max <= 0.00001)
        {
            s = 0;
        }
        else
        {
            s = delta / max;
        }

        if (delta <= 0.00001)
        {
            h = 0;
        }
        else if (Math.Abs(max - rn) < 0.00001)
        {
            // C# % keeps the sign, so this branch can give a negative hue: (255,0,128) gives about
            // −30.1, which the final step turns into 329.9.
            h = 60 * (((gn - bn) / delta) % 6);
        }
        else if (Math.Abs(max - gn) < 0.00001)
        {
            h = 60 * (((bn - rn) / delta) + 2);
        }
        else
        {
            h = 60 * (((rn - gn) / delta) + 4);
        }

        if (h < 0) h += 360;
    }

    /// <summary>
    /// Inverse of ColorToHsv. The first line normalises any hue into [0,360), so −30 becomes 330
    /// and 360 becomes 0. Continuing the #569CD6 example, h≈207 lies in the 180–240 sector, and
    /// c≈0.502, x≈0.274, m≈0.337 give back (86,156,214).
    /// </summary>
    private static Color HsvToColor(double h, double s, double v)
    {
        h = ((h % 360) + 360) % 360;
        double c = v * s;
        double x = c * (1 - Math.Abs((h / 60.0 % 2) - 1));
        double m = v - c;

        double r1, g1, b1;

        if (h < 60) { r1 = c; g1 = x; b1 = 0; }
        else if (h < 120) { r1 = x; g1 = c; b1 = 0; }
        else if (h < 180) { r1 = 0; g1 = c; b1 = x; }
        else if (h < 240) { r1 = 0; g1 = x; b1 = c; }
        else if (h < 300) { r1 = x; g1 = 0; b1 = c; }
        else { r1 = c; g1 = 0; b1 = x; }

        byte r = (byte)Math.Clamp(Math.Round((r1 + m) * 255), 0, 255);
        byte g = (byte)Math.Clamp(Math.Round((g1 + m) * 255), 0, 255);
        byte b = (byte)Math.Clamp(Math.Round((b1 + m) * 255), 0, 255);

        return Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// 基于亮度选择高对比度文字颜色：亮背景黑字、暗背景白字。
    /// </summary>
    /// <param name="color">用于计算亮度（Rec.601 权重）的颜色。</param>
    /// <returns>高对比度的文字画刷，亮背景为黑色、暗背景为白色。</returns>
    private static Brush ReadableTextForLuminance(Color color)
    {
        // Rec.601 weighted brightness on a 0–255 scale. #569CD6 gives 25.7+91.6+24.4 ≈ 141.7, just
        // over 140, so it gets black text.
        double luminance = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
        // 阀值 140 偏向选择黑字，增加视觉对比度
        return luminance > 140 ? Brushes.Black : Brushes.White;
    }

    #endregion
}
