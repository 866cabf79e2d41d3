/*
 * Lets the user browse and edit the block catalog held by BlockCatalogService, with a grid of
 * catalog items and an editor panel bound by hand to whichever item is selected. Selecting a row
 * runs LoadEditor, which copies every item property into the controls while _loading is set. The
 * change handlers copy control values back into the selected item, refresh the grid and call
 * SaveToDefaultFile. Density and strength combos are filled from StructuralCatalogService, and
 * picking a grade or class asks the item to apply that catalog entry before the dependent fields
 * are reloaded. Toolbar buttons add, duplicate, delete, clear, import and export items and keep
 * the selection and count text in step.
 */
using Microsoft.Win32;
using DaltaZo.Models;
using DaltaZo.Services;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DaltaZo.Views;

public partial class BlockCatalogWindow : Window
{
    private readonly BlockCatalogService _catalogService = BlockCatalogService.Instance;
    private readonly StructuralCatalogService _structuralCatalog = StructuralCatalogService.Instance;
    /// <summary>
    /// The item the editor currently shows and writes into; null when no row is selected, and every
    /// editing handler returns early in that case.
    /// </summary>
    private BlockCatalogItem? _selected;
    /// <summary>
    /// Set while code is filling controls from the item, so the change handlers ignore the events
    /// those assignments raise instead of writing half-loaded values back and saving on every
    /// control.
    /// </summary>
    private bool _loading;

    public BlockCatalogWindow()
    {
        InitializeComponent();

        DensityCombo.ItemsSource = _structuralCatalog.ConcreteDensityGrades;
        StrengthCombo.ItemsSource = _structuralCatalog.ConcreteStrengthClasses;
        CatalogGrid.ItemsSource = _catalogService.Items;
        CatalogPathText.Text = @"📁 Файл каталога по умолчанию: " + _catalogService.DefaultCatalogFilePath;

        RefreshCountText();

        // Selecting the first row raises SelectionChanged, which sets _selected and loads the
        // editor; with an empty catalog nothing is selected and the editor keeps its initial
        // state.
        if (_catalogService.Items.Count > 0)
            CatalogGrid.SelectedIndex = 0;
    }

    private void OpenCatalogColorPicker_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not null)
            OpenSeriesColorPicker(_selected);
    }

    private void CatalogGridColorSwatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a swatch whose DataContext is a catalog item is handled, so clicks on anything else
        // fall through to the grid.
        if ((sender as FrameworkElement)?.DataContext is BlockCatalogItem item)
        {
            // Selecting the row first makes SelectionChanged load this item into the editor, so
            // the editor swatch updated after the picker belongs to the same item.
            CatalogGrid.SelectedItem = item;
            OpenSeriesColorPicker(item);
            // Marks the click handled so the grid does not process it as well.
            e.Handled = true;
        }
    }

    private void OpenSeriesColorPicker(BlockCatalogItem item)
    {
        var dialog = new ColorPickerWindow(item.ColorHex) { Owner = this };
        // A cancelled or closed picker leaves the item's color untouched and skips the save.
        if (dialog.ShowDialog() != true)
            return;

        item.ColorHex = dialog.SelectedColorHex;
        ApplyColorSwatch(item.ColorHex);
        // Refresh makes the grid re-read ColorHex, so row swatches show the new color.
        CatalogGrid.Items.Refresh();
        _catalogService.SaveToDefaultFile();
    }

    private void ApplyColorSwatch(string? hex)
    {
        // A hex string that does not parse falls back to the light grey 220,225,230, so the swatch
        // is never empty.
        var color = ColorPickerWindow.ParseHexColor(hex, Color.FromRgb(220, 225, 230));
        ColorSwatchBorder.Background = new SolidColorBrush(color);
        // The label is rebuilt from the parsed color, not copied from the stored string, so it
        // always shows #RRGGBB without alpha; for example a stored "#80FF0000" would show as
        // "#FF0000".
        ColorHexLabel.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    private void RefreshCountText()
    {
        var total = _catalogService.Items.Count;
        // Counts items whose IsEnabled is set, giving for example "3 / 5" when three of five are
        // enabled.
        var enabled = _catalogService.Items.Count(x => x.IsEnabled);
        CountText.Text = $"Видов в каталоге: {enabled} / {total} (доступных для подбора / всего)";
    }

    private void CatalogGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selected = CatalogGrid.SelectedItem as BlockCatalogItem;
        // When the selection is cleared the editor is disabled but its controls keep the last
        // item's values.
        EditorPanel.IsEnabled = _selected != null;

        if (_selected != null)
            LoadEditor(_selected);
    }

    private void LoadEditor(BlockCatalogItem item)
    {
        // Guards direct callers; the selection handler already checks for null before calling.
        if (item == null)
            return;

        _loading = true;

        EnabledCheckBox.IsChecked = item.IsEnabled;
        SelectByTag(BlockSystemCombo, item.BlockSystem.ToString());
        SeriesNameBox.Text = item.SeriesName;
        MarkPrefixBox.Text = item.MarkPrefix;
        DescriptionBox.Text = item.Description;
        SelectByTag(RoleCombo, item.Role.ToString());
        SelectByTag(ShapeCombo, item.Shape.ToString());
        // Numbers are written with the invariant culture and up to three decimals, for example
        // 2400 as "2400" and 2.5 as "2.5", matching the dot-based parsing in
        // PropertyBox_TextChanged.
        WidthBox.Text = item.Width.ToString("0.###", CultureInfo.InvariantCulture);
        HeightBox.Text = item.Height.ToString("0.###", CultureInfo.InvariantCulture);
        LengthBox.Text = item.Length.ToString("0.###", CultureInfo.InvariantCulture);
        SelectByTag(LengthModeCombo, item.LengthMode.ToString());
        MinLengthBox.Text = item.MinFactoryLength.ToString("0.###", CultureInfo.InvariantCulture);
        LengthStepBox.Text = item.LengthStep.ToString("0.###", CultureInfo.InvariantCulture);
        // The step options only matter for the stepped-range supply mode, so they are hidden for
        // every other mode.
        SteppedOptionsPanel.Visibility = item.LengthMode == BlockLengthSupplyMode.SteppedRange
            ? Visibility.Visible
            : Visibility.Collapsed;
        LayOnSideCheck.IsChecked = item.AllowLayOnSide;
        SelectByTag(PricingModeCombo, item.PricingMode.ToString());
        PriceBox.Text = item.Price.ToString("0.##", CultureInfo.InvariantCulture);
        ApplyPriceDisplay(item);

        // Runs while _loading is already true; LoadDensityEditor restores that value on exit, so
        // suppression stays on until the end of this method.
        LoadDensityEditor(item);

        SelectByTag(LeftEdgeCombo, item.LeftEdge.ToString());
        SelectByTag(RightEdgeCombo, item.RightEdge.ToString());
        OnSiteCuttingCheck.IsChecked = item.AllowOnSiteCutting;
        DoubleOffcutCheck.IsChecked = item.AllowDoubleFlatOffcuts;
        MinCutLengthBox.Text = item.MinCutLength.ToString("0.###", CultureInfo.InvariantCulture);
        ApplyColorSwatch(item.ColorHex);

        HasUChannelCheck.IsChecked = item.HasUChannel;
        ReinforcedLintelCheck.IsChecked = item.IsReinforcedLintel;
        MaxLintelLoadBox.Text = item.MaxLintelLoadKnPerM.ToString("0.###", CultureInfo.InvariantCulture);
        // The lintel load field is shown only for reinforced-lintel items.
        ReinforcedLintelPanel.Visibility = item.IsReinforcedLintel
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Cleared only after every control is filled, so later user edits reach the change
        // handlers.
        _loading = false;
    }

    /// <summary>Заполняет поля свойств блока по маркам ГОСТ и прочности класса В</summary>
    private void LoadDensityEditor(BlockCatalogItem item, bool updateDensityCombo = true, bool updateStrengthCombo = true)
    {
        // Saves the caller's flag so a call from LoadEditor leaves _loading true, while a call
        // from a handler returns it to false.
        var previousLoading = _loading;
        _loading = true;

        if (updateDensityCombo)
        {
            var densityMatch = _structuralCatalog.FindDensityGrade(item.DensityMark);
            // Setting SelectedItem raises DensityCombo_SelectionChanged, which returns at once
            // because _loading is true here.
            DensityCombo.SelectedItem = densityMatch;
            // A mark with no matching grade leaves no selected item and puts the raw mark in the
            // combo text, so unknown marks are still shown.
            if (densityMatch == null)
                DensityCombo.Text = item.DensityMark;
        }

        if (updateStrengthCombo)
        {
            var strengthMatch = _structuralCatalog.FindStrengthClass(item.StrengthClass);
            StrengthCombo.SelectedItem = strengthMatch;
            if (strengthMatch == null)
                StrengthCombo.Text = item.StrengthClass;
        }

        // Density is shown with no decimals, strengths with one, modulus with none and
        // conductivity with three; parsing in PropertyBox_TextChanged accepts these forms back.
        DensityKgBox.Text = item.DensityKgPerM3.ToString("0", CultureInfo.InvariantCulture);
        CompressiveBox.Text = item.CompressiveStrengthMPa.ToString("0.0", CultureInfo.InvariantCulture);
        TensileBox.Text = item.TensileStrengthMPa.ToString("0.0", CultureInfo.InvariantCulture);
        ElasticBox.Text = item.ElasticModulusMPa.ToString("0", CultureInfo.InvariantCulture);
        ThermalBox.Text = item.ThermalConductivity.ToString("0.000", CultureInfo.InvariantCulture);
        UpdateCalculatedStats(item);

        _loading = previousLoading;
    }

    private void UpdateCalculatedStats(BlockCatalogItem item)
    {
        // Weight is taken at the item's nominal Length, so the figure is for one block of catalog
        // length.
        var weightKg = item.CalculateBlockWeightKg(item.Length);
        var volumeM3 = item.SingleBlockVolumeM3;
        CalcStatsText.Text = $"Масса: {weightKg:0.##} кг | Объём: {volumeM3:0.0000} м³";
    }

    private void ApplyPriceDisplay(BlockCatalogItem item)
    {
        var volume = item.SingleBlockVolumeM3;

        // The VAT row appears only when prices are set to include VAT, and then shows the VAT
        // portion of the entered price per piece or per cubic meter to match the pricing mode.
        if (PricingSettings.IsVatIncluded)
        {
            VatRateStatRow.Visibility = Visibility.Visible;
            VatRateStatText.Text =
                $"Ставка НДС: {PricingSettings.VatRatePercent:0.#}% от цены без НДС (введена в цену)";

            var vatAmount = PricingSettings.CalculateIncludedVat(item.Price);
            var unitSuffix = item.PricingMode == BlockPricingMode.PerPiece ? "шт." : "м³";
            VatAmountText.Text = $"{PricingSettings.FormatMoney(vatAmount)} ₽/{unitSuffix}";
        }
        else
        {
            VatRateStatRow.Visibility = Visibility.Collapsed;
        }

        if (item.PricingMode == BlockPricingMode.PerPiece)
        {
            PriceUnitLabel.Text = "₽ за штуку";
            // A zero price or zero volume shows only the volume, which also keeps the division
            // away from a zero divisor.
            if (item.Price > 0 && volume > 0)
            {
                // Per-piece price is turned into a price per cubic meter: a price of 500 with a
                // volume of 0.06 gives 500 / 0.06 = 8333.33.
                var impliedPerCube = Math.Round(item.Price / volume, 2);
                PriceInfoText.Text =
                    $"{PricingSettings.FormatMoney(item.Price)} ₽/шт · В объёмном выражении: {PricingSettings.FormatMoney(impliedPerCube)} ₽/м³ " +
                    $"(объём 1 блока {volume:0.0000} м³)";
            }
            else
            {
                PriceInfoText.Text = $"Объём выбранного блока: {volume:0.0000} м³";
            }

            // Returns so the per-cubic-meter branch below does not overwrite the labels.
            return;
        }

        PriceUnitLabel.Text = "₽ за м³";
        if (item.Price > 0 && volume > 0)
        {
            // Per-cubic-meter price is turned into a cost per block: a price of 5000 with a volume
            // of 0.06 gives 300.
            var perBlock = Math.Round(volume * item.Price, 2);
            PriceInfoText.Text =
                $"Одна штука обойдётся в {PricingSettings.FormatMoney(perBlock)} ₽ (объём {volume:0.0000} м³)";
        }
        else
        {
            PriceInfoText.Text = $"Объём выбранного блока: {volume:0.0000} м³";
        }
    }

    private void DensityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _selected == null) return;

        // Typed text that does not match a list entry gives no ConcreteDensityGradeItem; that case
        // is handled in DensityCombo_LostFocus.
        if (DensityCombo.SelectedItem is not ConcreteDensityGradeItem grade)
            return;

        _selected.ApplyDensityMarkFromCatalog(grade.DensityMark, true);
        // The density combo already shows the chosen grade, so only the strength combo and the
        // numeric fields are reloaded from the item.
        LoadDensityEditor(_selected, updateDensityCombo: false, updateStrengthCombo: true);
        CatalogGrid.Items.Refresh();
        _catalogService.SaveToDefaultFile();
    }

    private void DensityCombo_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading || _selected == null) return;

        // Both sides are normalized and compared without case, so retyping the same mark in
        // another form leaves the item as it is and skips the save.
        var inputMark = StructuralCatalogService.NormalizeDensityMarkCode(DensityCombo.Text);
        var currentMark = StructuralCatalogService.NormalizeDensityMarkCode(_selected.DensityMark);
        if (string.Equals(inputMark, currentMark, StringComparison.OrdinalIgnoreCase))
            return;

        // The normalized text is applied, and both combos are reloaded so a mark now found in the
        // list becomes the selected entry.
        _selected.ApplyDensityMarkFromCatalog(inputMark, true);
        LoadDensityEditor(_selected, updateDensityCombo: true, updateStrengthCombo: true);
        CatalogGrid.Items.Refresh();
        _catalogService.SaveToDefaultFile();
    }

    private void StrengthCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || _selected == null) return;

        if (StrengthCombo.SelectedItem is not ConcreteStrengthClassItem strength)
            return;

        _selected.ApplyStrengthClassFromCatalog(strength.StrengthClass);
        // Neither combo needs reloading after a list pick: the strength combo already shows the
        // choice and this path does not apply a density mark.
        LoadDensityEditor(_selected, updateDensityCombo: false, updateStrengthCombo: false);
        CatalogGrid.Items.Refresh();
        _catalogService.SaveToDefaultFile();
    }

    private void StrengthCombo_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loading || _selected == null) return;

        // Same normalize-and-compare rule as the density text, so an unchanged class leads to no
        // write and no save.
        var inputClass = StructuralCatalogService.NormalizeStrengthClassCode(StrengthCombo.Text);
        var currentClass = StructuralCatalogService.NormalizeStrengthClassCode(_selected.StrengthClass);

        if (string.Equals(inputClass, currentClass, StringComparison.OrdinalIgnoreCase))
            return;

        _selected.ApplyStrengthClassFromCatalog(inputClass);
        // Reloading the strength combo turns typed text into the matching list entry when one
        // exists.
        LoadDensityEditor(_selected, updateDensityCombo: false, updateStrengthCombo: true);
        CatalogGrid.Items.Refresh();
        _catalogService.SaveToDefaultFile();
    }

    private void ApplyDensityPreset_Click(object sender, RoutedEventArgs e)
    {
        // This button is not gated by _loading, only by having a selected item.
        if (_selected == null) return;

        // Empty or blank combo text falls back to the item's current mark, so the button then
        // reapplies the existing mark's catalog values.
        var mark = string.IsNullOrWhiteSpace(DensityCombo.Text)
            ? _selected.DensityMark
            : DensityCombo.Text.Trim();

        _selected.ApplyDensityMarkFromCatalog(mark, true);
        LoadDensityEditor(_selected, updateDensityCombo: true, updateStrengthCombo: true);
        CatalogGrid.Items.Refresh();
        _catalogService.SaveToDefaultFile();
    }

    /// <summary>
    /// Shared handler that writes every editor control back into the selected item in one pass,
    /// whichever control changed, then refreshes the grid and count and saves.
    /// </summary>
    private void PropertyBox_TextChanged(object sender, RoutedEventArgs e)
    {
        if (_loading || _selected == null)
            return;

        _selected.IsEnabled = EnabledCheckBox.IsChecked == true;

        // Enum-backed combos carry the enum name in each item's Tag; a missing or unparsable tag
        // leaves the item's current value in place.
        if (BlockSystemCombo.SelectedItem is ComboBoxItem systemItem &&
            Enum.TryParse<WallBlockSystem>(systemItem.Tag?.ToString(), out var blockSystem))
        {
            _selected.BlockSystem = blockSystem;
        }

        _selected.SeriesName = SeriesNameBox.Text.Trim();
        _selected.MarkPrefix = MarkPrefixBox.Text.Trim();
        _selected.Description = DescriptionBox.Text.Trim();

        if (RoleCombo.SelectedItem is ComboBoxItem roleItem &&
            Enum.TryParse<BlockRole>(roleItem.Tag?.ToString(), out var role))
        {
            _selected.Role = role;
        }

        if (ShapeCombo.SelectedItem is ComboBoxItem shapeItem &&
            Enum.TryParse<BlockShapeType>(shapeItem.Tag?.ToString(), out var shape))
        {
            _selected.Shape = shape;
        }

        // Commas become dots so both "2,5" and "2.5" parse as 2.5 with the invariant culture; text
        // that fails to parse or is zero or negative is ignored and the item keeps its previous
        // value.
        if (double.TryParse(WidthBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var width) && width > 0)
            _selected.Width = width;
        if (double.TryParse(HeightBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var height) && height > 0)
            _selected.Height = height;
        if (double.TryParse(LengthBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var length) && length > 0)
            _selected.Length = length;

        if (LengthModeCombo.SelectedItem is ComboBoxItem lengthModeItem &&
            Enum.TryParse<BlockLengthSupplyMode>(lengthModeItem.Tag?.ToString(), out var lengthMode))
        {
            _selected.LengthMode = lengthMode;
            // The stepped options panel follows the mode live, as in LoadEditor.
            SteppedOptionsPanel.Visibility = lengthMode == BlockLengthSupplyMode.SteppedRange
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        if (double.TryParse(MinLengthBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var minLength) && minLength > 0)
            _selected.MinFactoryLength = minLength;
        if (double.TryParse(LengthStepBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var lengthStep) && lengthStep > 0)
            _selected.LengthStep = lengthStep;

        _selected.AllowLayOnSide = LayOnSideCheck.IsChecked == true;

        if (PricingModeCombo.SelectedItem is ComboBoxItem pricingModeItem &&
            Enum.TryParse<BlockPricingMode>(pricingModeItem.Tag?.ToString(), out var pricingMode))
        {
            _selected.PricingMode = pricingMode;
        }

        // Zero is accepted as a price, unlike the dimensions; the value is rounded to two
        // decimals, so 12.345 is stored as 12.35.
        if (double.TryParse(PriceBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var price) && price >= 0)
            _selected.Price = Math.Round(price, 2);

        // Runs after price and mode are written so the price text reflects both new values.
        ApplyPriceDisplay(_selected);

        if (double.TryParse(DensityKgBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var densityKg) && densityKg > 0)
            _selected.DensityKgPerM3 = densityKg;
        if (double.TryParse(CompressiveBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var compressive) && compressive > 0)
            _selected.CompressiveStrengthMPa = compressive;
        if (double.TryParse(TensileBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var tensile) && tensile > 0)
            _selected.TensileStrengthMPa = tensile;
        if (double.TryParse(ElasticBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var elastic) && elastic > 0)
            _selected.ElasticModulusMPa = elastic;
        // Conductivity is rounded to three decimals, matching the "0.000" display in
        // LoadDensityEditor.
        if (double.TryParse(ThermalBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var thermal) && thermal > 0)
            _selected.ThermalConductivity = Math.Round(thermal, 3);

        // Recalculated after dimensions and density are written, so weight and volume use the new
        // values.
        UpdateCalculatedStats(_selected);

        if (LeftEdgeCombo.SelectedItem is ComboBoxItem leftItem &&
            Enum.TryParse<EdgeTopology>(leftItem.Tag?.ToString(), out var leftEdge))
        {
            _selected.LeftEdge = leftEdge;
        }

        if (RightEdgeCombo.SelectedItem is ComboBoxItem rightItem &&
            Enum.TryParse<EdgeTopology>(rightItem.Tag?.ToString(), out var rightEdge))
        {
            _selected.RightEdge = rightEdge;
        }

        _selected.AllowOnSiteCutting = OnSiteCuttingCheck.IsChecked == true;
        _selected.AllowDoubleFlatOffcuts = DoubleOffcutCheck.IsChecked == true;

        // Zero is a valid minimum cut length, so only negative or unparsable input is ignored.
        if (double.TryParse(MinCutLengthBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var minCut) && minCut >= 0)
            _selected.MinCutLength = minCut;

        _selected.HasUChannel = HasUChannelCheck.IsChecked == true;

        // The previous flag is kept so the modulus bump below runs only when the lintel option is
        // switched on, not on every later edit.
        var previousLintel = _selected.IsReinforcedLintel;
        _selected.IsReinforcedLintel = ReinforcedLintelCheck.IsChecked == true;
        ReinforcedLintelPanel.Visibility = _selected.IsReinforcedLintel
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Turning the reinforced lintel on with a modulus under 3500 raises it to 1.6 times,
        // rounded to the nearest 10, but not below 3500: 2000 becomes max(3200, 3500) = 3500, and
        // 3000 becomes 4800.
        if (!previousLintel && _selected.IsReinforcedLintel && _selected.ElasticModulusMPa < 3500)
        {
            // This overrides any modulus read from ElasticBox earlier in this same pass.
            _selected.ElasticModulusMPa = Math.Max(Math.Round(_selected.ElasticModulusMPa * 1.6 / 10) * 10, 3500);
            // The flag wraps the text update so writing the new modulus into ElasticBox does not
            // re-enter this handler.
            _loading = true;
            ElasticBox.Text = _selected.ElasticModulusMPa.ToString("0", CultureInfo.InvariantCulture);
            _loading = false;
        }

        if (double.TryParse(MaxLintelLoadBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var lintelLoad) && lintelLoad > 0)
            _selected.MaxLintelLoadKnPerM = lintelLoad;

        CatalogGrid.Items.Refresh();
        RefreshCountText();
        _catalogService.SaveToDefaultFile();
    }

    private void AddNew_Click(object sender, RoutedEventArgs e)
    {
        var item = new BlockCatalogItem
        {
            SeriesName = "Новый блок",
            MarkPrefix = "X",
            Description = "Пользовательский типоразмер",
            Width = 300,
            Height = 600,
            Length = 2400,
            LengthMode = BlockLengthSupplyMode.FixedLength,
            PricingMode = BlockPricingMode.PerCubicMeter,
            Price = 0,
            LeftEdge = EdgeTopology.Tenon,
            RightEdge = EdgeTopology.Groove
        };

        // Density and strength values are filled from the preset before the item is added, so the
        // first editor load already shows them.
        item.ApplyGostStrengthPreset("М150", "B2.5");
        _catalogService.Items.Add(item);
        // Selecting the new item loads it into the editor through SelectionChanged.
        CatalogGrid.SelectedItem = item;
        CatalogGrid.ScrollIntoView(item);
        RefreshCountText();
        _catalogService.SaveToDefaultFile();
    }

    private void DuplicateBlockType_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null)
            return;

        var copy = _selected.Clone();
        // The clone gets a fresh Id so the two entries do not share an Id, and the
        // restored-from-project flag is cleared so the copy counts as a plain catalog entry.
        copy.Id = Guid.NewGuid();
        copy.IsRestoredFromProject = false;
        copy.Description += " (копия)";
        _catalogService.Items.Add(copy);
        CatalogGrid.SelectedItem = copy;
        CatalogGrid.ScrollIntoView(copy);
        RefreshCountText();
        _catalogService.SaveToDefaultFile();
    }

    private void DeletePanel_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null) return;

        var result = MessageBox.Show(
            $"Удалить типоразмер панели «{_selected.CatalogDisplayName}»?\n\n{_selected.Description}",
            "Подтверждение",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // The index is read before removal so the selection can stay at the same position:
            // deleting the last of five items at index 4 leaves four items, and the clamp selects
            // index 3.
            var idx = CatalogGrid.SelectedIndex;
            _catalogService.Items.Remove(_selected);
            RefreshCountText();
            _catalogService.SaveToDefaultFile();
            // With an empty catalog no index is set.
            if (_catalogService.Items.Count > 0)
                CatalogGrid.SelectedIndex = Math.Clamp(idx, 0, _catalogService.Items.Count - 1);
        }
    }

    private void ClearCatalog_Click(object sender, RoutedEventArgs e)
    {
        if (_catalogService.Items.Count == 0)
        {
            MessageBox.Show(
                "Каталог уже пуст.",
                "Каталог блоков",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            $"Удалить все {_catalogService.Items.Count} типоразмеров из каталога?\n\nЭто действие нельзя отменить.",
            "Подтверждение",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
            return;

        // Selection is cleared and the editor disabled before clearing, so no handler writes into
        // an item that has been removed.
        _selected = null;
        CatalogGrid.SelectedItem = null;
        EditorPanel.IsEnabled = false;

        _catalogService.ClearCatalog();
        CatalogGrid.Items.Refresh();
        RefreshCountText();
    }

    private void AddStandardPreset_Click(object sender, RoutedEventArgs e)
    {
        _catalogService.AddStandardFactoryPreset();
        CatalogGrid.Items.Refresh();
        RefreshCountText();

        // The first row is selected only when nothing is selected yet, so an existing selection is
        // kept.
        if (CatalogGrid.SelectedItem == null && _catalogService.Items.Count > 0)
            CatalogGrid.SelectedIndex = 0;

        MessageBox.Show(
            "В каталог добавлен типовой комплект заводских блоков 400×250×денсит. 2600/2700 " +
            "(отдельная наружная стена, отдельная внутренняя стена и один перегородочный блок); " +
            "две разновидности 2600 используют разные алгоритмы разбиения. " +
            "Цена добавлена только за заведомо незаполненные записи с нулевой стоимостью.",
            "Каталог блоков",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void ExportCatalog_Click(object sender, RoutedEventArgs e)
    {
        // An empty catalog stops here, before the save dialog opens.
        if (_catalogService.Items.Count == 0)
        {
            MessageBox.Show(
                "В каталоге нет типоразмеров для экспорта.",
                "Экспорт каталога",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Экспорт каталога блоков",
            Filter = "Каталог блоков (*.psbcat)|*.psbcat",
            DefaultExt = ".psbcat",
            FileName = "ralmebex-block-catalog"
        };

        if (dialog.ShowDialog() != true)
            return;

        // Any failure while exporting is reported in a message box, and the window stays open.
        try
        {
            _catalogService.ExportCatalogToFile(dialog.FileName);
            MessageBox.Show(
                $"Каталог сохранён: {_catalogService.Items.Count} типоразмеров в файл\n{dialog.FileName}",
                "Экспорт каталога",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Не удалось экспортировать каталог: {ex.Message}",
                "Ошибка",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ImportCatalog_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Импорт каталога блоков",
            Filter = "Каталог блоков (*.psbcat)|*.psbcat|Все файлы (*.*)|*.*",
            DefaultExt = ".psbcat"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // With an empty catalog there is nothing to merge with, so the file replaces the
            // catalog without asking.
            var merge = false;
            if (_catalogService.Items.Count > 0)
            {
                var imgResult = MessageBox.Show(
                    "В каталоге уже есть типоразмеры.\n\n" +
                    "«Да» — заменить весь каталог файлом\n" +
                    "«Нет» — добавить только новые виды\n" +
                    "«Отмена» — не импортировать",
                    "Импорт каталога",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (imgResult == MessageBoxResult.Cancel)
                    return;

                // "Yes" replaces the catalog and "No" merges; Cancel has already returned above.
                merge = imgResult == MessageBoxResult.No;
            }

            // The return value is the imported count reported to the user, not the catalog size
            // after a merge.
            var imported = _catalogService.ImportCatalogFromFile(dialog.FileName, replaceExisting: !merge);
            CatalogGrid.Items.Refresh();
            RefreshCountText();

            // After import the first row is selected so the editor shows a loaded item.
            if (_catalogService.Items.Count > 0)
                CatalogGrid.SelectedIndex = 0;

            MessageBox.Show(
                $"Загружено типоразмеров: {imported}.",
                "Импорт каталога",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Не удалось импортировать каталог: {ex.Message}",
                "Ошибка",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ApplyAndClose_Click(object sender, RoutedEventArgs e)
    {
        // Saves once more before closing, then sets DialogResult to true so the caller of
        // ShowDialog sees the window was accepted.
        _catalogService.SaveToDefaultFile();
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Selects the first ComboBoxItem whose Tag equals the text, ignoring case; if none matches,
    /// the combo keeps whatever it had selected before.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }
}
