/*
 * Lets the user edit the global project settings and display colours, then write them back through
 * ProjectConstants, PricingSettings and AngledCornerSettings. LoadCurrentValues copies the stored
 * values into the controls and rebuilds the colour rows. Edits stay in the controls and in the
 * per-row ColorSettingRow records until ApplyButton_Click validates every numeric field, writes
 * all values back in one pass and saves. If the grid step differs from the value it had when the
 * window opened, OfferSnapRealignment looks up the owner window's open document through reflection
 * and warns about geometry that no longer falls on the new grid; it does not move anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DaltaZo.Constants;
using DaltaZo.Models;

namespace DaltaZo.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Grid step read once in the constructor. ApplyButton_Click compares against this value, so a
    /// change made by ResetButton_Click is still measured from the step the window opened with.
    /// </summary>
    private readonly double _originalGridStep;
    /// <summary>
    /// One record per colour swatch, filled by AddColorRow. ApplyButton_Click walks this list to
    /// push each chosen hex value into its ProjectConstants property.
    /// </summary>
    private readonly List<ColorSettingRow> _colorRows = new();

    public SettingsWindow()
    {
        InitializeComponent();

        // Must be captured before the user can edit anything, because ApplyButton_Click uses it as
        // the baseline for the grid-change warning.
        _originalGridStep = ProjectConstants.GridStep;

        // The item sources are assigned before LoadCurrentValues so that setting SelectedItem or
        // SelectedValue there can find a matching entry in each list.
        WallThicknessComboBox.ItemsSource = ProjectConstants.AvailableWallThicknesses;
        CourseCountComboBox.ItemsSource = ProjectConstants.AvailableCourseCounts;
        CornerModeComboBox.ItemsSource = AngledCornerSettings.AvailableMegaBlockModes;

        LoadCurrentValues();
    }

    private void LoadCurrentValues()
    {
        // INVARIANT CULTURE kullanıyoruz (yazı yazarken virgül/nokta karmaşasına düşmemek için).
        GridStepTextBox.Text = ProjectConstants.GridStep.ToString(CultureInfo.InvariantCulture);
        // Every number is written with InvariantCulture so the text round-trips through
        // TryParsePositiveDouble and TryParseNonNegativeDouble, which also parse with
        // InvariantCulture.
        MaxUndoStepsTextBox.Text = ProjectConstants.MaxUndoSteps.ToString(CultureInfo.InvariantCulture);
        // SelectedItem is matched against the list by equality. If the stored thickness or course
        // count is not in its list, nothing is selected, and ApplyButton_Click then keeps the old
        // value.
        WallThicknessComboBox.SelectedItem = ProjectConstants.DefaultWallThickness;
        CourseCountComboBox.SelectedItem = ProjectConstants.DefaultCourseCount;

        CourseHeightTextBox.Text = ProjectConstants.CourseHeight.ToString(CultureInfo.InvariantCulture);
        LockWidthTextBox.Text = ProjectConstants.LockWidth.ToString(CultureInfo.InvariantCulture);
        LockDepthTextBox.Text = ProjectConstants.LockDepth.ToString(CultureInfo.InvariantCulture);
        MinCutLengthTextBox.Text = ProjectConstants.MinCutLength.ToString(CultureInfo.InvariantCulture);
        MinimumSeamOverlapTextBox.Text = ProjectConstants.MinimumSeamOverlap.ToString(CultureInfo.InvariantCulture);
        RalmebexMinimumSeamOverlapTextBox.Text = ProjectConstants.RalmebexMinimumSeamOverlap.ToString(CultureInfo.InvariantCulture);
        LintelSupportOverlapTextBox.Text = ProjectConstants.LintelSupportOverlap.ToString(CultureInfo.InvariantCulture);

        // Uses SelectedValue rather than SelectedItem. ApplyButton_Click reads it back and only
        // saves it when it is a MegaBlockAngledJointMode.
        CornerModeComboBox.SelectedValue = AngledCornerSettings.MegaBlockJointMode;
        MiterTopRowUBlocksCheckBox.IsChecked = ProjectConstants.MiterTopRowUBlocksWhenNoCornerU;
        AllowDoubleFlatOffcutsCheckBox.IsChecked = ProjectConstants.AllowDoubleFlatOffcuts;
        AllowLocklessOffcutPairingCheckBox.IsChecked = ProjectConstants.AllowLocklessOffcutPairing;
        AllowLayoutOverWideOpeningsCheckBox.IsChecked = ProjectConstants.AllowLayoutOverWideOpenings;
        EliminateOffcutRemnantsCheckBox.IsChecked = ProjectConstants.EliminateOffcutRemnants;
        OfferRalmebexHeightLevelingCheckBox.IsChecked = ProjectConstants.OfferRalmebexHeightLevelingCourse;

        DefaultWindowWidthTextBox.Text = ProjectConstants.DefaultWindowWidth.ToString(CultureInfo.InvariantCulture);
        DefaultWindowHeightTextBox.Text = ProjectConstants.DefaultWindowHeight.ToString(CultureInfo.InvariantCulture);
        DefaultWindowElevationTextBox.Text = ProjectConstants.DefaultWindowElevation.ToString(CultureInfo.InvariantCulture);

        DefaultDoorWidthTextBox.Text = ProjectConstants.DefaultDoorWidth.ToString(CultureInfo.InvariantCulture);
        DefaultDoorHeightTextBox.Text = ProjectConstants.DefaultDoorHeight.ToString(CultureInfo.InvariantCulture);
        DefaultDoorElevationTextBox.Text = ProjectConstants.DefaultDoorElevation.ToString(CultureInfo.InvariantCulture);

        DefaultGateWidthTextBox.Text = ProjectConstants.DefaultGateWidth.ToString(CultureInfo.InvariantCulture);
        DefaultGateHeightTextBox.Text = ProjectConstants.DefaultGateHeight.ToString(CultureInfo.InvariantCulture);
        DefaultGateElevationTextBox.Text = ProjectConstants.DefaultGateElevation.ToString(CultureInfo.InvariantCulture);

        DefaultEmptyOpeningWidthTextBox.Text = ProjectConstants.DefaultEmptyOpeningWidth.ToString(CultureInfo.InvariantCulture);
        DefaultEmptyOpeningHeightTextBox.Text = ProjectConstants.DefaultEmptyOpeningHeight.ToString(CultureInfo.InvariantCulture);
        DefaultEmptyOpeningElevationTextBox.Text = ProjectConstants.DefaultEmptyOpeningElevation.ToString(CultureInfo.InvariantCulture);

        // Fiyat paneli — VAT anahtarı.
        IsVatIncludedCheckBox.IsChecked = PricingSettings.IsVatIncluded;

        // KDV oranı yüzde olarak girilebilir.
        VatRateTextBox.Text = PricingSettings.VatRatePercent.ToString(d.uc.hgi(), CultureInfo.InvariantCulture);

        // Called directly because setting IsChecked to the value it already has raises no change
        // event, so the panel's visibility would otherwise be left as declared in XAML.
        UpdateVatRatePanelVisibility();

        // Rebuilt on every load so the swatches show the current ProjectConstants colours,
        // including after ResetButton_Click.
        BuildColorSections();
    }

    private void IsVatIncludedCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        // Keeps the VAT rate panel in step with the check box as it is toggled.
        UpdateVatRatePanelVisibility();
    }

    private void UpdateVatRatePanelVisibility()
    {
        // The handler can run before this named element exists, for example if the check box
        // changes while InitializeComponent is still loading. Returning here is harmless because
        // LoadCurrentValues sets the visibility afterwards.
        if (VatRatePanel == null)
        {
            return;
        }

        // IsChecked is a nullable bool, so the indeterminate state (null) counts as unchecked and
        // hides the panel.
        bool isVisible = IsVatIncludedCheckBox.IsChecked == true;
        VatRatePanel.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------------
    // RENK BÖLÜMLERİ — 2B, 3B ve PLAN.
    // ------------------------------------------------------------------
    private void BuildColorSections()
    {
        // The record list and all four panels are cleared first, so rebuilding after a reset
        // replaces the rows instead of appending duplicates.
        _colorRows.Clear();
        Panel2DColors.Children.Clear();
        Panel3DColors.Children.Clear();
        Panel3DClipperColors.Children.Clear();
        PanelPlanColors.Children.Clear();

        // ---------------- 2B TASARIM ----------------
        AddColorRow(Panel2DColors, d.uc.hlc(), d.uc.hld(),
            ProjectConstants.Color2DWallNormal, v => ProjectConstants.Color2DWallNormal = v);
        // Each row gets the current colour and a setter lambda. The lambda is only invoked from
        // ApplyButton_Click, so picking a colour changes nothing in ProjectConstants until Apply.
        AddColorRow(Panel2DColors, d.uc.hle(), d.uc.hlf(),
            ProjectConstants.Color2DBalconyRailing, v => ProjectConstants.Color2DBalconyRailing = v);
        AddColorRow(Panel2DColors, d.uc.hlg(), d.uc.hlh(),
            ProjectConstants.Color2DWallSelected, v => ProjectConstants.Color2DWallSelected = v);
        AddColorRow(Panel2DColors, d.uc.hli(), d.uc.hlj(),
            ProjectConstants.Color2DWallHovered, v => ProjectConstants.Color2DWallHovered = v);
        AddColorRow(Panel2DColors, d.uc.hlk(), d.uc.hll(),
            ProjectConstants.Color2DActiveContour, v => ProjectConstants.Color2DActiveContour = v);
        AddColorRow(Panel2DColors, d.uc.hlm(), d.uc.hln(),
            ProjectConstants.Color2DNodeNormal, v => ProjectConstants.Color2DNodeNormal = v);
        AddColorRow(Panel2DColors, d.uc.hlo(), d.uc.hlp(),
            ProjectConstants.Color2DDimensionNormal, v => ProjectConstants.Color2DDimensionNormal = v);
        AddColorRow(Panel2DColors, d.uc.hlq(), d.uc.hlr(),
            ProjectConstants.Color2DDimensionSelected, v => ProjectConstants.Color2DDimensionSelected = v);
        AddColorRow(Panel2DColors, d.uc.hls(), d.uc.hlt(),
            ProjectConstants.Color2DSnapMarker, v => ProjectConstants.Color2DSnapMarker = v, isLast: true);

        // ---------------- 3B — kesim blokları ----------------
        AddColorRow(Panel3DColors, d.uc.hlu(), d.uc.hlv(),
            ProjectConstants.Color3DCutMegaBlockWall, v => ProjectConstants.Color3DCutMegaBlockWall = v);
        AddColorRow(Panel3DColors, d.uc.hlw(), d.uc.hlx(),
            ProjectConstants.Color3DCutMegaBlockStarter, v => ProjectConstants.Color3DCutMegaBlockStarter = v);
        AddColorRow(Panel3DColors, d.uc.hly(), d.uc.hlz(),
            ProjectConstants.Color3DCutMegaBlockCorner, v => ProjectConstants.Color3DCutMegaBlockCorner = v);
        AddColorRow(Panel3DColors, d.uc.hma(), d.uc.hmb(),
            ProjectConstants.Color3DCutMegaBlockU, v => ProjectConstants.Color3DCutMegaBlockU = v);
        AddColorRow(Panel3DColors, d.uc.hmc(), d.uc.hmd(),
            ProjectConstants.Color3DCutCornerAndRalmebexU, v => ProjectConstants.Color3DCutCornerAndRalmebexU = v);
        AddColorRow(Panel3DColors, d.uc.hme(), d.uc.hmf(),
            ProjectConstants.Color3DCutRalmebexBlock, v => ProjectConstants.Color3DCutRalmebexBlock = v);
        AddColorRow(Panel3DColors, d.uc.hmg(), d.uc.hmh(),
            ProjectConstants.Color3DCutLintelBlock, v => ProjectConstants.Color3DCutLintelBlock = v);
        // isLast drops the bottom divider of the final row in each panel. That gives 9 rows in the
        // 2D panel, 8 here, 9 in the highlights panel and 3 in the plan panel.
        AddColorRow(Panel3DColors, d.uc.hmi(), d.uc.hmj(),
            ProjectConstants.Color3DLockedBlock, v => ProjectConstants.Color3DLockedBlock = v, isLast: true);

        // ---------------- 3B — vurgular ve işaretler ----------------
        AddColorRow(Panel3DClipperColors, d.uc.hmk(), d.uc.hml(),
            ProjectConstants.Color3DSelectedBlock, v => ProjectConstants.Color3DSelectedBlock = v);
        AddColorRow(Panel3DClipperColors, d.uc.hmm(), d.uc.hmn(),
            ProjectConstants.Color3DOffcutLinkedBlock, v => ProjectConstants.Color3DOffcutLinkedBlock = v);
        AddColorRow(Panel3DClipperColors, d.uc.hmo(), d.uc.hmp(),
            ProjectConstants.Color3DOffcutLinkLine, v => ProjectConstants.Color3DOffcutLinkLine = v);
        AddColorRow(Panel3DClipperColors, d.uc.hmq(), d.uc.hmr(),
            ProjectConstants.Color3DOffcutWarehouseBadge, v => ProjectConstants.Color3DOffcutWarehouseBadge = v);
        AddColorRow(Panel3DClipperColors, d.uc.hms(), d.uc.hmt(),
            ProjectConstants.Color3DOffcutScrapBadge, v => ProjectConstants.Color3DOffcutScrapBadge = v);
        AddColorRow(Panel3DClipperColors, d.uc.hmu(), d.uc.hmv(),
            ProjectConstants.Color3DPhantomBlock, v => ProjectConstants.Color3DPhantomBlock = v);
        AddColorRow(Panel3DClipperColors, d.uc.hmw(), d.uc.hmx(),
            ProjectConstants.Color3DHoverFaceOrEdge, v => ProjectConstants.Color3DHoverFaceOrEdge = v);
        AddColorRow(Panel3DClipperColors, d.uc.hmy(), d.uc.hmz(),
            ProjectConstants.Color3DStartFaceOrEdge, v => ProjectConstants.Color3DStartFaceOrEdge = v);
        AddColorRow(Panel3DClipperColors, d.uc.hna(), d.uc.hnb(),
            ProjectConstants.Color3DRulerLine, v => ProjectConstants.Color3DRulerLine = v, isLast: true);

        // ---------------- PLAN ----------------
        AddColorRow(PanelPlanColors, d.uc.hnc(), d.uc.hnd(),
            ProjectConstants.ColorPlanCutBlockOutline, v => ProjectConstants.ColorPlanCutBlockOutline = v);
        AddColorRow(PanelPlanColors, d.uc.hne(), d.uc.hnf(),
            ProjectConstants.ColorPlanCutBlockFill, v => ProjectConstants.ColorPlanCutBlockFill = v);
        AddColorRow(PanelPlanColors, d.uc.hng(), d.uc.hnh(),
            ProjectConstants.ColorPlanScheduleHighlight, v => ProjectConstants.ColorPlanScheduleHighlight = v, isLast: true);
    }

    /// <summary>
    /// Builds one label-plus-swatch row in host and registers its ColorSettingRow. Clicking the
    /// swatch opens the picker for that record only.
    /// </summary>
    private void AddColorRow(Panel host, string key, string title, string currentHex,
        Action<string> applyToConstants, bool isLast = false)
    {
        // The bottom border of 1 acts as a divider between rows. It is 0 when isLast is true.
        var row = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6)),
            BorderThickness = new Thickness(0, 0, 0, isLast ? 0 : 1),
            Padding = new Thickness(0, 5, 0, 5)
        };

        var grid = new Grid();
        // The star column lets the wrapping title take the remaining width, while the Auto column
        // sizes to the 22-pixel swatch.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var label = new TextBlock
        {
            Text = title,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 0);

        // Colors.Gray is passed as the fallback colour for ParseHexColor.
        var normalizedColor = ColorPickerWindow.ParseHexColor(currentHex, Colors.Gray);
        // Only R, G and B are formatted, so CurrentHex is always six hex digits with no alpha. For
        // example, a colour of (255, 0, 16) becomes "#FF0010". This normalised string, not the
        // original currentHex, is what Apply later writes back.
        string normalizedHex = $"#{normalizedColor.R:X2}{normalizedColor.G:X2}{normalizedColor.B:X2}";

        // Swatch — dikdörtgen.
        var swatch = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(0),
            Background = new SolidColorBrush(normalizedColor),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B)),
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = d.uc.hni()
        };

        // The record is captured by the click lambda below, so each swatch edits its own record
        // even though all rows share this method.
        var rowRecord = new ColorSettingRow
        {
            Key = key,
            Title = title,
            CurrentHex = normalizedHex,
            SwatchBorder = swatch,
            ApplyToConstants = applyToConstants
        };

        // The hover highlight and the leave handler use fixed colours, and the leave colour equals
        // the initial border colour, so the swatch returns to its original look.
        swatch.MouseEnter += (_, _) => swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(0x19, 0x76, 0xD2));
        swatch.MouseLeave += (_, _) => swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
        swatch.MouseLeftButtonDown += (_, _) => OpenColorPickerDialog(rowRecord);

        Grid.SetColumn(swatch, 1);

        // The order of _colorRows matches the order of the rows on screen, which is also the order
        // in which Apply invokes the setters.
        _colorRows.Add(rowRecord);

        grid.Children.Add(label);
        grid.Children.Add(swatch);
        row.Child = grid;
        host.Children.Add(row);
    }

    private void OpenColorPickerDialog(ColorSettingRow row)
    {
        // The picker starts from the row's current hex value and is owned by this window, so it
        // opens as a modal child of the settings dialog.
        var picker = new ColorPickerWindow(row.CurrentHex)
        {
            Owner = this,
            Title = row.Title
        };

        // ShowDialog returns a nullable bool. Only an explicit true updates the row; cancelling or
        // closing the picker leaves both CurrentHex and the swatch unchanged.
        if (picker.ShowDialog() == true)
        {
            row.CurrentHex = picker.SelectedColorHex;
            // Only the swatch and the record change here. ProjectConstants is written later, in
            // ApplyButton_Click.
            row.SwatchBorder.Background = new SolidColorBrush(picker.SelectedColor);
        }
    }

    /// <summary>Tüm renkleri varsayılana döndürür.</summary>
    private void ResetColorsButton_Click(object sender, RoutedEventArgs e)
    {
        // Unlike swatch edits, this writes the default colours into ProjectConstants immediately,
        // before Apply. The rebuild that follows then reads those values back into new swatches.
        ProjectConstants.ResetColorsToDefaults();
        BuildColorSections();
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes leaves all settings untouched.
        if (MessageBox.Show(d.uc.hnj(),
                           d.uc.hnk(),
                           MessageBoxButton.YesNo,
                           MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Resets project constants, pricing and angled-corner settings in that order. Pricing and
        // angled-corner settings are saved here; the ProjectConstants values are saved only if the
        // user later presses Apply.
        ProjectConstants.ResetToDefaults();

        // Grid aralığı da varsayılana döner.
        ProjectConstants.GridStep = 100;

        // Fiyat ayarları da varsayılana döner.
        PricingSettings.IsVatIncluded = false;
        PricingSettings.VatRatePercent = 20;
        // VAT is switched off, so once LoadCurrentValues runs, UpdateVatRatePanelVisibility
        // collapses the rate panel.
        PricingSettings.Save();

        // Açılı köşe ayarları da sıfırlanır.
        AngledCornerSettings.ResetToDefaults();
        AngledCornerSettings.Save();

        // Reloads every control from the reset values and rebuilds the colour rows, discarding any
        // unapplied edits.
        LoadCurrentValues();
    }

    /// <summary>
    /// Validates all input before writing anything, then writes all settings, saves, and closes
    /// with DialogResult true.
    /// </summary>
    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // The chain short-circuits at the first bad field. Widths, heights and lengths must be
        // greater than 0; elevations may be 0. The undo count must parse with int.TryParse and be
        // at least 1. VAT must be between 0 and 100 inclusive, so "18,5" is accepted as 18.5 but
        // "101" is rejected.
        if (!TryParsePositiveDouble(GridStepTextBox.Text, out double newGridStep)
            || !int.TryParse(MaxUndoStepsTextBox.Text, out int newMaxUndo) || newMaxUndo <= 0
            || !TryParsePositiveDouble(CourseHeightTextBox.Text, out double newCourseHeight)
            || !TryParsePositiveDouble(LockWidthTextBox.Text, out double newLockWidth)
            || !TryParsePositiveDouble(LockDepthTextBox.Text, out double newLockDepth)
            || !TryParsePositiveDouble(MinCutLengthTextBox.Text, out double newMinCut)
            || !TryParsePositiveDouble(MinimumSeamOverlapTextBox.Text, out double newMinimumSeamOverlap)
            || !TryParsePositiveDouble(RalmebexMinimumSeamOverlapTextBox.Text, out double newRalmebexMinimumSeamOverlap)
            || !TryParsePositiveDouble(LintelSupportOverlapTextBox.Text, out double newLintelSupportOverlap)
            || !TryParsePositiveDouble(DefaultWindowWidthTextBox.Text, out double newDefaultWindowWidth)
            || !TryParsePositiveDouble(DefaultWindowHeightTextBox.Text, out double newDefaultWindowHeight)
            || !TryParseNonNegativeDouble(DefaultWindowElevationTextBox.Text, out double newDefaultWindowElevation)
            || !TryParsePositiveDouble(DefaultDoorWidthTextBox.Text, out double newDefaultDoorWidth)
            || !TryParsePositiveDouble(DefaultDoorHeightTextBox.Text, out double newDefaultDoorHeight)
            || !TryParseNonNegativeDouble(DefaultDoorElevationTextBox.Text, out double newDefaultDoorElevation)
            || !TryParsePositiveDouble(DefaultGateWidthTextBox.Text, out double newDefaultGateWidth)
            || !TryParsePositiveDouble(DefaultGateHeightTextBox.Text, out double newDefaultGateHeight)
            || !TryParseNonNegativeDouble(DefaultGateElevationTextBox.Text, out double newDefaultGateElevation)
            || !TryParsePositiveDouble(DefaultEmptyOpeningWidthTextBox.Text, out double newDefaultEmptyWidth)
            || !TryParsePositiveDouble(DefaultEmptyOpeningHeightTextBox.Text, out double newDefaultEmptyHeight)
            || !TryParseNonNegativeDouble(DefaultEmptyOpeningElevationTextBox.Text, out double newDefaultEmptyElevation)
            // VAT oranı: 0–100 aralığı %; virgül/nokta her ikisini de kabul eder.
            || !TryParseNonNegativeDouble(VatRateTextBox.Text, out double newVatRatePercent)
            || newVatRatePercent > 100)
        {
            // A single warning covers every invalid field, and the early return leaves all
            // settings as they were.
            MessageBox.Show(
                d.uc.hnl(),
                d.uc.hnm(),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Grid aralığı değiştiyse mevcut elemanların yeni ızgaraya uyup uymadığını bildir.
        if (Math.Abs(newGridStep - _originalGridStep) > 0.01)
        {
            // The 0.01 tolerance ignores tiny floating-point differences. This call only shows a
            // modal warning; nothing has been assigned yet, and assignment continues after the
            // user closes the message.
            OfferSnapRealignment(_originalGridStep, newGridStep);
        }

        ProjectConstants.GridStep = newGridStep;
        ProjectConstants.MaxUndoSteps = newMaxUndo;

        // Assigned only when a double is selected. With no selection, the existing default wall
        // thickness is kept; the course count below follows the same rule.
        if (WallThicknessComboBox.SelectedItem is double wt)
        {
            ProjectConstants.DefaultWallThickness = wt;
        }

        if (CourseCountComboBox.SelectedItem is int cc)
        {
            ProjectConstants.DefaultCourseCount = cc;
        }

        ProjectConstants.CourseHeight = newCourseHeight;
        ProjectConstants.LockWidth = newLockWidth;
        ProjectConstants.LockDepth = newLockDepth;
        ProjectConstants.MinCutLength = newMinCut;
        ProjectConstants.MinimumSeamOverlap = newMinimumSeamOverlap;
        ProjectConstants.RalmebexMinimumSeamOverlap = newRalmebexMinimumSeamOverlap;
        ProjectConstants.LintelSupportOverlap = newLintelSupportOverlap;
        ProjectConstants.MiterTopRowUBlocksWhenNoCornerU = MiterTopRowUBlocksCheckBox.IsChecked == true;
        ProjectConstants.AllowDoubleFlatOffcuts = AllowDoubleFlatOffcutsCheckBox.IsChecked == true;
        ProjectConstants.AllowLocklessOffcutPairing = AllowLocklessOffcutPairingCheckBox.IsChecked == true;
        ProjectConstants.AllowLayoutOverWideOpenings = AllowLayoutOverWideOpeningsCheckBox.IsChecked == true;
        ProjectConstants.EliminateOffcutRemnants = EliminateOffcutRemnantsCheckBox.IsChecked == true;
        ProjectConstants.OfferRalmebexHeightLevelingCourse = OfferRalmebexHeightLevelingCheckBox.IsChecked == true;

        ProjectConstants.DefaultWindowWidth = newDefaultWindowWidth;
        ProjectConstants.DefaultWindowHeight = newDefaultWindowHeight;
        ProjectConstants.DefaultWindowElevation = newDefaultWindowElevation;

        ProjectConstants.DefaultDoorWidth = newDefaultDoorWidth;
        ProjectConstants.DefaultDoorHeight = newDefaultDoorHeight;
        ProjectConstants.DefaultDoorElevation = newDefaultDoorElevation;

        ProjectConstants.DefaultGateWidth = newDefaultGateWidth;
        ProjectConstants.DefaultGateHeight = newDefaultGateHeight;
        ProjectConstants.DefaultGateElevation = newDefaultGateElevation;

        ProjectConstants.DefaultEmptyOpeningWidth = newDefaultEmptyWidth;
        ProjectConstants.DefaultEmptyOpeningHeight = newDefaultEmptyHeight;
        ProjectConstants.DefaultEmptyOpeningElevation = newDefaultEmptyElevation;

        // Fiyat ayarları kaydedilir.
        PricingSettings.IsVatIncluded = IsVatIncludedCheckBox.IsChecked == true;
        PricingSettings.VatRatePercent = newVatRatePercent;
        PricingSettings.Save();

        // The corner mode is saved only when the selection is a MegaBlockAngledJointMode value, so
        // an empty selection leaves both the setting and its saved state unchanged.
        if (CornerModeComboBox.SelectedValue is MegaBlockAngledJointMode selectedCornerMode)
        {
            AngledCornerSettings.MegaBlockJointMode = selectedCornerMode;
            AngledCornerSettings.Save();
        }

        // Tüm renkleri ProjectConstants'a yansıt.
        foreach (var row in _colorRows)
        {
            // Runs each row's setter lambda from AddColorRow, which copies the chosen hex into its
            // ProjectConstants colour property.
            row.ApplyToConstants(row.CurrentHex);
        }

        // Saved after all numeric, boolean and colour values are assigned, so the save includes
        // every change made above.
        ProjectConstants.Save();

        // Setting DialogResult tells the caller of ShowDialog that the settings were applied.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Eski adıma göre hizalanmış elemanların yeni adımla uyuşmadığını tespit edip
    /// kullanıcıyı bilgilendirir. <b>Eleman koordinatları değiştirilmez</b>.
    /// </summary>
    private void OfferSnapRealignment(double oldStep, double newStep)
    {
        // Steps of 1 or less are skipped, which also keeps IsCoordinateOffGrid from dividing by
        // zero or by a near-zero step.
        if (newStep <= 1)
        {
            return;
        }

        // Prefers the owner window and falls back to the application's main window. Without a
        // DataContext there is no document to inspect.
        Window? parent = Owner ?? Application.Current?.MainWindow;
        object? vm = parent?.DataContext;

        if (vm == null)
        {
            return;
        }

        // Takes the first public property whose declared type is exactly ProjectDocument. A
        // property declared as a subtype or as object does not match, and if several match, the
        // winner depends on the order GetProperties returns them.
        ProjectDocument? currentDocument = vm.GetType()
            .GetProperties()
            .FirstOrDefault(p => p.PropertyType == typeof(ProjectDocument))
            ?.GetValue(vm) as ProjectDocument;

        if (currentDocument == null)
        {
            return;
        }

        // Lines are collected from the contours first and then from the document's own line list.
        // The HashSet of Ids ensures a line present in both is checked only once.
        var visibleContourLines = new List<LineModel>();
        var seenLines = new HashSet<Guid>();

        if (currentDocument.Contours != null)
        {
            foreach (var contour in currentDocument.Contours)
            {
                if (contour?.Lines == null)
                {
                    continue;
                }

                foreach (var line in contour.Lines)
                {
                    // Hidden and auxiliary lines are excluded. seenLines.Add returns false for an
                    // Id already taken, which is what removes duplicates.
                    if (line != null && line.IsVisible && !line.IsAuxiliary && seenLines.Add(line.Id))
                    {
                        visibleContourLines.Add(line);
                    }
                }
            }
        }

        // If no visible line is found in either source, there is nothing to report and no warning
        // is shown.
        if (currentDocument.Lines != null)
        {
            foreach (var line in currentDocument.Lines)
            {
                if (line != null && line.IsVisible && !line.IsAuxiliary && seenLines.Add(line.Id))
                {
                    visibleContourLines.Add(line);
                }
            }
        }

        if (visibleContourLines.Count == 0)
        {
            return;
        }

        // Builds a node lookup by Id, keeping the first node when Ids repeat. A null node list
        // gives an empty map, so lines without node references are skipped below.
        var nodeById = currentDocument.Nodes?
            .Where(n => n is not null)
            .GroupBy(n => n.Id)
            .ToDictionary(g => g.Key, g => g.First())
            ?? new Dictionary<Guid, NodeModel>();

        var mismatches = new List<string>();
        var seenNodes = new HashSet<Guid>();

        foreach (var line in visibleContourLines)
        {
            // Arcs and RALMEBEX lines are skipped entirely, including their nodes and openings.
            if (line.IsArc || line.BlockSystem == MegaBlockSystemKind.RalmebexBlock)
            {
                continue; // RALMEBEX blokları step ızgarasına uymayabilir, atla.
            }

            // A direct node reference is preferred; otherwise the Id is looked up in nodeById.
            NodeModel? start = line.StartNode
                ?? (nodeById.TryGetValue(line.StartNodeId, out NodeModel? s) ? s : null);
            NodeModel? end = line.EndNode
                ?? (nodeById.TryGetValue(line.EndNodeId, out NodeModel? e) ? e : null);

            if (start == null || end == null)
            {
                continue;
            }

            // The line's Mark labels its messages, and blank marks are replaced by a value from
            // d.uc.
            string markPrefix = !string.IsNullOrWhiteSpace(line.Mark) ? line.Mark : d.uc.hnn();

            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            // Euclidean length of the segment. For example, nodes (0,0) and (300,400) give 500,
            // which is on a 100 grid but off a 200 grid.
            double length = Math.Sqrt(dx * dx + dy * dy);

            if (IsCoordinateOffGrid(length, newStep))
            {
                mismatches.Add($"{markPrefix}{d.uc.hno()}{length:F0}{d.uc.hnq()}");
            }

            // seenNodes makes a node shared by two lines produce at most one message, and a node
            // is off-grid if either coordinate is.
            foreach (var nodeRef in new[] { start, end })
            {
                if (!seenNodes.Add(nodeRef.Id))
                {
                    continue;
                }

                if (IsCoordinateOffGrid(nodeRef.X, newStep) || IsCoordinateOffGrid(nodeRef.Y, newStep))
                {
                    mismatches.Add($"{d.uc.hnr()}{nodeRef.X:F0}{d.uc.hns()}{nodeRef.Y:F0}{d.uc.hnt()}");
                }
            }

            // Openings are tested on their distance from the line start and their width, both
            // against the new step.
            if (line.Openings != null)
            {
                foreach (var opening in line.Openings)
                {
                    if (IsCoordinateOffGrid(opening.DistanceFromStart, newStep)
                     || IsCoordinateOffGrid(opening.Width, newStep))
                    {
                        string openingTypeLabel = string.IsNullOrWhiteSpace(opening.TypeName)
                            ? d.uc.hnu()
                            : opening.TypeName;
                        mismatches.Add($"{markPrefix} {openingTypeLabel}{d.uc.hnv()}{opening.DistanceFromStart:F0}{d.uc.hnw()}{opening.Width:F0}{d.uc.hnx()}");
                    }
                }
            }
        }

        // No mismatch means no message at all.
        if (mismatches.Count == 0)
        {
            return;
        }

        // At most six entries are listed. With ten mismatches, six are shown and the overflow text
        // carries the remaining count of 4.
        string preview = string.Join(d.uc.hny(), mismatches.Take(6));
        string overflow = mismatches.Count > 6 ? $"{d.uc.hnz()}{mismatches.Count - 6}{d.uc.hoa()}" : string.Empty;

        string message =
            $"{d.uc.hob()}{oldStep:F0}{d.uc.hoc()}{newStep:F0}{d.uc.hod()}" +
            $"{d.uc.hoe()}{newStep:F0}{d.uc.hof()}" +
            $"{d.uc.hog()}{preview}{overflow}{d.uc.hoh()}" +
            $"{d.uc.hoi()}" +
            $"{d.uc.hoj()}";

        // The warning is informational only; the user has a single OK button and the new step is
        // applied either way.
        MessageBox.Show(this, message, d.uc.hok(), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Rounds the value to the nearest multiple of step and reports it as off-grid when it differs
    /// by more than 0.5. With step 100, 1234 snaps to 1200 and is off-grid, while 1200.3 is
    /// on-grid. Math.Round rounds midpoints to even, so 250 snaps to 200, a difference of 50 that
    /// is reported.
    /// </summary>
    private static bool IsCoordinateOffGrid(double value, double step)
    {
        double snapped = Math.Round(value / step) * step;
        return Math.Abs(value - snapped) > 0.5;
    }

    /// <summary>
    /// Trims the text and turns commas into dots before parsing with InvariantCulture, so "1,5" and
    /// "1.5" both give 1.5. The result must be greater than 0.
    /// </summary>
    private static bool TryParsePositiveDouble(string raw, out double value)
    {
        return double.TryParse(raw.Trim().Replace(',', '.'),
                               System.Globalization.NumberStyles.Float,
                               CultureInfo.InvariantCulture,
                               out value) && value > 0;
    }

    /// <summary>
    /// Same parsing as TryParsePositiveDouble, but 0 is also accepted.
    /// </summary>
    private static bool TryParseNonNegativeDouble(string raw, out double value)
    {
        return double.TryParse(raw.Trim().Replace(',', '.'),
                               System.Globalization.NumberStyles.Float,
                               CultureInfo.InvariantCulture,
                               out value) && value >= 0;
    }

    /// <summary>
    /// Holds the editable state of one colour swatch. CurrentHex is the only settable member
    /// because the picker replaces it, while the title, swatch and setter stay fixed for the row's
    /// lifetime.
    /// </summary>
    private sealed class ColorSettingRow
    {
        public required string Key { get; init; }
        public required string Title { get; init; }
        public required string CurrentHex { get; set; }
        public required Border SwatchBorder { get; init; }
        public required Action<string> ApplyToConstants { get; init; }
    }
}
