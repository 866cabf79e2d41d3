/*
 * Drives a dialog that edits a project's structural settings and the shared material catalogs,
 * then writes the results back into the project. The constructor binds catalog lists to combo
 * boxes and grids, builds one selector entry per plane sorted by elevation, loads the stored
 * settings into the controls and shows a summary. Handlers copy catalog values into the settings
 * object and the text boxes while _isInitializing is raised, so the selection changes they cause
 * themselves are ignored by other handlers. SyncUiToSettings parses the text boxes back into the
 * settings and per-plane slab entries. Catalog edits are saved at once, and the calculate button
 * syncs, restacks plane elevations, saves and closes.
 */
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Rendering3D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Globalization;

namespace DaltaZo.Views;

public partial class StructuralSetupWindow : Window
{
    /// <summary>
    /// Catalog taken from the static Instance; the bound grids edit its lists directly, and each
    /// add, remove or reset below is saved to the default file straight away.
    /// </summary>
    private readonly StructuralCatalogService _catalogService = StructuralCatalogService.Instance;
    private readonly ProjectDocument _project;
    /// <summary>
    /// The very object stored in _project.StructuralSettings, so every write to it changes the
    /// project too, and RebarLayoutGenerator, which receives _project, sees those writes.
    /// </summary>
    private readonly ProjectStructuralSettings _settings;
    /// <summary>
    /// Planes sorted by ascending ElevationZ; the index order matches the entries of
    /// PlaneSelectorComboBox, so index 0 is the lowest plane and ^1 the highest.
    /// </summary>
    private List<PlaneModel> _orderedPlanes = new();
    /// <summary>
    /// Plane whose slab values the slab controls show; Guid.Empty stands for the whole building
    /// when the project has no planes, and then no per-plane slab entry is written.
    /// </summary>
    private Guid _selectedStructurePlaneId = Guid.Empty;
    /// <summary>
    /// Raised while code sets controls itself; the handlers return early while it is true, which
    /// stops a programmatic selection or text change from re-entering sync and recalculation
    /// midway.
    /// </summary>
    private bool _isInitializing;

    public StructuralSetupWindow(ProjectDocument project)
    {
        InitializeComponent();
        _project = project;
        // The ??= both creates default settings for a project that has none and stores them in the
        // project, so later edits land in the project.
        _settings = _project.StructuralSettings ??= new ProjectStructuralSettings();

        // Order matters: catalogs must be bound before selections can pick items from them, and
        // the plane tab must set _selectedStructurePlaneId before InitializeSelections loads that
        // plane's slab values.
        BindLookupsAndCatalogs();
        InitializePlaneStructureTab();
        InitializeSelections();
        RecalculateSummary();
    }

    /// <summary>
    /// Both rebar combo boxes and the rebar grid share one list, so a bar added in the grid can be
    /// picked for both bed-joint and belt rebar.
    /// </summary>
    private void BindLookupsAndCatalogs()
    {
        RegionComboBox.ItemsSource = _catalogService.Regions;
        MortarComboBox.ItemsSource = _catalogService.Mortars;
        HorizontalRebarComboBox.ItemsSource = _catalogService.Rebars;
        BeltRebarComboBox.ItemsSource = _catalogService.Rebars;
        ConcreteDensityGradesGrid.ItemsSource = _catalogService.ConcreteDensityGrades;
        ConcreteStrengthClassesGrid.ItemsSource = _catalogService.ConcreteStrengthClasses;
        RebarCatalogGrid.ItemsSource = _catalogService.Rebars;
        MortarCatalogGrid.ItemsSource = _catalogService.Mortars;
        RegionsCatalogGrid.ItemsSource = _catalogService.Regions;
    }

    /// <summary>
    /// Resets only the two concrete lists to the standard presets; rebars, mortars and regions are
    /// left as they are, and nothing changes unless the user answers Yes.
    /// </summary>
    private void ResetBlockConstructorLibrary(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Это действие перезапишет металлы и бетоны элементов на стандартные значения по ГОСТ и СНиП. Продолжить?",
            "Сброс справочника блоков",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        // Clearing first means the lists end up holding only what AddStandardConcreteGostPresets
        // adds.
        _catalogService.ConcreteDensityGrades.Clear();
        _catalogService.ConcreteStrengthClasses.Clear();
        _catalogService.AddStandardConcreteGostPresets();
        _catalogService.SaveToDefaultFile();

        // Refresh re-reads the bound lists so the grids show the reloaded rows.
        ConcreteDensityGradesGrid.Items.Refresh();
        ConcreteStrengthClassesGrid.Items.Refresh();
    }

    /// <summary>
    /// Adds a placeholder grade with fixed starting values, selects and scrolls to it so the user
    /// can edit it in the grid, then saves the catalog.
    /// </summary>
    private void AddConcreteDensityGrade(object sender, RoutedEventArgs e)
    {
        var newItem = new ConcreteDensityGradeItem
        {
            DensityMark = "D650",
            DensityKgPerM3 = 650.0,
            DefaultStrengthClass = "B5",
            BaseElasticModulusMPa = 2_400.0,
            ThermalConductivityDry = 0.16,
            PoissonRatio = 0.20,
            Description = "Пользовательская плотность"
        };

        _catalogService.ConcreteDensityGrades.Add(newItem);
        ConcreteDensityGradesGrid.SelectedItem = newItem;
        ConcreteDensityGradesGrid.ScrollIntoView(newItem);
        _catalogService.SaveToDefaultFile();
    }

    /// <summary>
    /// Removal needs a selected row and at least two entries, so this handler never empties the
    /// list; the first-item fallbacks in InitializeSelections rely on there being something to
    /// pick.
    /// </summary>
    private void RemoveConcreteDensityGrade(object sender, RoutedEventArgs e)
    {
        if (ConcreteDensityGradesGrid.SelectedItem is ConcreteDensityGradeItem selected && _catalogService.ConcreteDensityGrades.Count > 1)
        {
            _catalogService.ConcreteDensityGrades.Remove(selected);
            _catalogService.SaveToDefaultFile();
        }
    }

    private void AddConcreteStrengthClass(object sender, RoutedEventArgs e)
    {
        var newItem = new ConcreteStrengthClassItem
        {
            StrengthClass = "B5",
            CompressiveStrengthMPa = 1.8,
            TensileStrengthMPa = 0.25,
            FlexuralTensileStrengthMPa = 0.52,
            ReferenceElasticModulusMPa = 2_400.0,
            Description = "Пользовательский класс прочности"
        };

        _catalogService.ConcreteStrengthClasses.Add(newItem);
        ConcreteStrengthClassesGrid.SelectedItem = newItem;
        ConcreteStrengthClassesGrid.ScrollIntoView(newItem);
        _catalogService.SaveToDefaultFile();
    }

    /// <summary>
    /// Same rule as for density grades: a selected row and at least two classes are required before
    /// one is removed and the catalog saved.
    /// </summary>
    private void RemoveConcreteStrengthClass(object sender, RoutedEventArgs e)
    {
        if (ConcreteStrengthClassesGrid.SelectedItem is ConcreteStrengthClassItem selected && _catalogService.ConcreteStrengthClasses.Count > 1)
        {
            _catalogService.ConcreteStrengthClasses.Remove(selected);
            _catalogService.SaveToDefaultFile();
        }
    }

    private void AddRebarCatalogItem(object sender, RoutedEventArgs e)
    {
        var newItem = new RebarCatalogItem
        {
            Name = "Пользовательский пруток",
            MaterialKind = RebarMaterialKind.CustomRebar,
            StandardCode = "GOST 5781",
            DiameterMm = 10.0,
            DesignTensileStrengthMPa = 500.0,
            ElasticModulusMPa = 150_000.0,
            WeightKgPerMeter = 0.5,
            Description = "Пользовательский материал"
        };
        // Runs after the initializer, so the area is derived from the 10 mm diameter just set.
        newItem.RecalculateAreaFromDiameter();

        _catalogService.Rebars.Add(newItem);
        RebarCatalogGrid.SelectedItem = newItem;
        RebarCatalogGrid.ScrollIntoView(newItem);
        _catalogService.SaveToDefaultFile();
    }

    /// <summary>
    /// At least one bar is kept, which also keeps both rebar combo boxes with an item to fall back
    /// on.
    /// </summary>
    private void RemoveRebarCatalogItem(object sender, RoutedEventArgs e)
    {
        if (RebarCatalogGrid.SelectedItem is RebarCatalogItem selected && _catalogService.Rebars.Count > 1)
        {
            _catalogService.Rebars.Remove(selected);
            _catalogService.SaveToDefaultFile();
        }
    }

    private void AddMortarCatalogItem(object sender, RoutedEventArgs e)
    {
        var newItem = new MortarCatalogItem
        {
            Name = "Пользовательский материал",
            JointType = MortarJointType.CustomCompound,
            GradeCode = "M100",
            JointThicknessMm = 2.0,
            NormalBondStrengthMPa = 0.22,
            ShearBondStrengthMPa = 0.28,
            ConsumptionPerM2Kg = 3.0,
            Description = "Пользовательский материал"
        };

        _catalogService.Mortars.Add(newItem);
        MortarCatalogGrid.SelectedItem = newItem;
        MortarCatalogGrid.ScrollIntoView(newItem);
        _catalogService.SaveToDefaultFile();
    }

    /// <summary>
    /// Same minimum-of-one rule; the mortar combo box shares this list.
    /// </summary>
    private void RemoveMortarCatalogItem(object sender, RoutedEventArgs e)
    {
        if (MortarCatalogGrid.SelectedItem is MortarCatalogItem selected && _catalogService.Mortars.Count > 1)
        {
            _catalogService.Mortars.Remove(selected);
            _catalogService.SaveToDefaultFile();
        }
    }

    private void AddRegionCatalogItem(object sender, RoutedEventArgs e)
    {
        var newItem = new RegionClimateItem
        {
            RegionName = "Новый регион",
            SnowZoneCode = "Свой п. 5",
            SnowLoadSgKPa = 1.5,
            WindZoneCode = "Свой п. 11",
            WindLoadW0KPa = 0.3,
            SeismicIntensityBalls = 7,
            DefaultSoilCategory = 2,
            Notes = "Пользовательский регион"
        };

        _catalogService.Regions.Add(newItem);
        RegionsCatalogGrid.SelectedItem = newItem;
        RegionsCatalogGrid.ScrollIntoView(newItem);
        _catalogService.SaveToDefaultFile();
    }

    /// <summary>
    /// Same minimum-of-one rule; the region combo box shares this list.
    /// </summary>
    private void RemoveRegionCatalogItem(object sender, RoutedEventArgs e)
    {
        if (RegionsCatalogGrid.SelectedItem is RegionClimateItem selected && _catalogService.Regions.Count > 1)
        {
            _catalogService.Regions.Remove(selected);
            _catalogService.SaveToDefaultFile();
        }
    }

    /// <summary>
    /// Fills the plane selector from the project's planes sorted by elevation, storing each plane's
    /// Id as a string in Tag for the selection handler to parse back.
    /// </summary>
    private void InitializePlaneStructureTab()
    {
        _isInitializing = true;

        PlaneSelectorComboBox.Items.Clear();

        // A null or empty plane list yields an empty _orderedPlanes, which the other methods treat
        // as the no-planes case.
        _orderedPlanes = _project.Planes != null && _project.Planes.Count > 0
            ? _project.Planes.OrderBy(p => p.ElevationZ).ToList()
            : new List<PlaneModel>();

        if (_orderedPlanes.Count == 0)
        {
            // Single whole-building entry tagged with Guid.Empty; the selection handler parses it
            // back to Guid.Empty, so slab edits then go only to the global settings.
            PlaneSelectorComboBox.Items.Add(new ComboBoxItem { Content = "Стройка (вся)", Tag = Guid.Empty.ToString() });
            PlaneSelectorComboBox.SelectedIndex = 0;
            _selectedStructurePlaneId = Guid.Empty;
        }
        else
        {
            for (int i = 0; i < _orderedPlanes.Count; i++)
            {
                var plane = _orderedPlanes[i];
                // Labels go by position: with three planes index 0 gets (Цоколь), index 1 gets
                // (Этаж 2) and index 2 gets (Кровля); with a single plane neither end label
                // applies, so it reads (Этаж 1).
                string levelLabel = (i == _orderedPlanes.Count - 1 && _orderedPlanes.Count > 1) ? " (Кровля)" 
                                   : (i == 0 && _orderedPlanes.Count > 1) ? " (Цоколь)" 
                                   : $" (Этаж {i + 1})";

                var item = new ComboBoxItem
                {
                    Content = $"Этаж {i + 1}: {plane.Name}{levelLabel}",
                    Tag = plane.Id.ToString()
                };
                PlaneSelectorComboBox.Items.Add(item);
            }
            // Starts on the lowest plane, matching the _selectedStructurePlaneId set next.
            PlaneSelectorComboBox.SelectedIndex = 0;
            _selectedStructurePlaneId = _orderedPlanes[0].Id;
        }

        _isInitializing = false;
    }

    /// <summary>
    /// Copies stored settings into the controls with the guard raised, so the selection handlers do
    /// not overwrite the settings with catalog defaults while values are being loaded.
    /// </summary>
    private void InitializeSelections()
    {
        _isInitializing = true;

        // Region lookup falls back in order: the stored id, then the stored name ignoring case,
        // then the first catalog entry; it stays null only when the catalog is empty.
        var selectedRegion = _catalogService.Regions.FirstOrDefault(IsSelectedRegion)
                           ?? _catalogService.Regions.FirstOrDefault(MatchesSelectedRegionName)
                           ?? _catalogService.Regions.FirstOrDefault();
        RegionComboBox.SelectedItem = selectedRegion;
        // Values are written with invariant culture, so decimals show a point; TryParseDouble
        // reads back either a point or a comma.
        SnowLoadTextBox.Text = _settings.SnowLoadSgKPa.ToString("F2", CultureInfo.InvariantCulture);
        WindLoadTextBox.Text = _settings.WindLoadW0KPa.ToString("F2", CultureInfo.InvariantCulture);
        SelectByTagValue(SeismicIntensityComboBox, _settings.SeismicIntensityBalls.ToString());
        SelectByTagValue(SoilCategoryComboBox, _settings.SoilCategory.ToString());

        // The slab controls show the selected plane's entry rather than the global slab fields.
        LoadPlaneParameters(_selectedStructurePlaneId);

        // SelectByTagValue compares the enum name from ToString with the item Tags, so those Tags
        // must be the exact enum names (case ignored).
        SelectByTagValue(RoofTypeComboBox, _settings.RoofType.ToString());
        ApplyRoofTypeUi(_settings.RoofType);
        RoofSlopeTextBox.Text = _settings.RoofSlopeDegrees.ToString("F0", CultureInfo.InvariantCulture);
        RoofDeadLoadTextBox.Text = _settings.RoofDeadLoadKPa.ToString("F2", CultureInfo.InvariantCulture);

        var selectedMortar = _catalogService.Mortars.FirstOrDefault(IsSelectedMortar)
                           ?? _catalogService.Mortars.FirstOrDefault(MatchesSelectedMortarName)
                           ?? _catalogService.Mortars.FirstOrDefault();
        MortarComboBox.SelectedItem = selectedMortar;
        JointThicknessTextBox.Text = _settings.JointThicknessMm.ToString("F1", CultureInfo.InvariantCulture);
        JointNormalBondTextBox.Text = _settings.NormalBondStrengthMPa.ToString("F2", CultureInfo.InvariantCulture);
        JointShearBondTextBox.Text = _settings.ShearBondStrengthMPa.ToString("F2", CultureInfo.InvariantCulture);

        SelectByTagValue(HorizontalRebarRuleComboBox, _settings.HorizontalRebarRule.ToString());
        // Horizontal rebar falls back to the first bar whose diameter is within 0.5 mm of 8 before
        // the plain first entry, e.g. 8.4 qualifies but 8.5 does not; the belt lookup below does
        // the same around 12.
        var selectedHorizontalRebar = _catalogService.Rebars.FirstOrDefault(IsSelectedHorizontalRebar)
                                   ?? _catalogService.Rebars.FirstOrDefault(MatchesSelectedHorizontalRebarName)
                                   ?? _catalogService.Rebars.FirstOrDefault(r => Math.Abs(r.DiameterMm - 8.0) < 0.5)
                                   ?? _catalogService.Rebars.FirstOrDefault();
        HorizontalRebarComboBox.SelectedItem = selectedHorizontalRebar;
        HorizontalRebarCountTextBox.Text = _settings.HorizontalRebarCountPerRow.ToString();
        HorizontalRebarStrengthTextBox.Text = _settings.HorizontalRebarStrengthMPa.ToString("F0", CultureInfo.InvariantCulture);
        HorizontalRebarEaTextBox.Text = _settings.HorizontalRebarElasticModulusMPa.ToString("F0", CultureInfo.InvariantCulture);
        CutGroovesCheckBox.IsChecked = _settings.CutGroovesForBedRebar;

        EnableSeismicBeltCheckBox.IsChecked = _settings.EnableSeismicBeltInUBlocks;
        var selectedBeltRebar = _catalogService.Rebars.FirstOrDefault(IsSelectedBeltRebar)
                              ?? _catalogService.Rebars.FirstOrDefault(MatchesSelectedBeltRebarName)
                              ?? _catalogService.Rebars.FirstOrDefault(r => Math.Abs(r.DiameterMm - 12.0) < 0.5)
                              ?? _catalogService.Rebars.FirstOrDefault();
        BeltRebarComboBox.SelectedItem = selectedBeltRebar;
        SelectByTagValue(BeltConcreteClassComboBox, _settings.BeltConcreteClass);
        BeltLongitudinalBarCountTextBox.Text = _settings.BeltLongitudinalBarCount.ToString();
        BeltStirrupStepTextBox.Text = _settings.BeltStirrupStepMm.ToString("F0", CultureInfo.InvariantCulture);
        ShowRebar3DCheckBox.IsChecked = _project.ShowRebar3D;

        _isInitializing = false;
    }

    /// <summary>
    /// Only writes the slab controls; it changes SlabTypeComboBox, so callers raise _isInitializing
    /// first, otherwise SlabTypeComboBox_OnSelectionChanged would replace the loaded thickness and
    /// live load with type defaults.
    /// </summary>
    private void LoadPlaneParameters(Guid planeId)
    {
        var slabItem = _catalogService.GetSlabForPlane(planeId, _settings);
        
        SelectByTagValue(SlabTypeComboBox, slabItem.SlabType.ToString());
        ApplySlabTypeUi(slabItem.SlabType);
        SlabThicknessTextBox.Text = slabItem.SlabThicknessMm.ToString("F0", CultureInfo.InvariantCulture);
        LiveLoadTextBox.Text = slabItem.LiveLoadKPa.ToString("F2", CultureInfo.InvariantCulture);
    }

    private void PlaneSelectorComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;

        SyncUiToSettings(); // Сохраняем данные текущего этажа перед переключением
        
        // This runs after the sync above because SyncUiToSettings stores the text boxes under the
        // current id; reversing the order would save the old plane's values onto the new plane. A
        // tag that does not parse as a Guid falls back to the whole-building case.
        if (Guid.TryParse(GetSelectedTag(PlaneSelectorComboBox), out var planeId))
        {
            _selectedStructurePlaneId = planeId;
        }
        else
        {
            _selectedStructurePlaneId = Guid.Empty;
        }

        // Guarded so the slab type change made by LoadPlaneParameters does not overwrite the
        // loaded values with defaults.
        _isInitializing = true;
        LoadPlaneParameters(_selectedStructurePlaneId);
        _isInitializing = false;
        RecalculateSummary();
    }

    /// <summary>
    /// On a user change of slab type, replaces the thickness and live load text with type defaults,
    /// then stores them for the current plane and recalculates.
    /// </summary>
    private void SlabTypeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;

        if (!Enum.TryParse(GetSelectedTag(SlabTypeComboBox), out FloorSlabType selectedSlab)) return;

        _isInitializing = true;
        ApplySlabTypeUi(selectedSlab);

        double thickness;
        double liveLoad;

        // Default thickness in mm by type; a type not listed gets 160, the same as monolithic.
        switch (selectedSlab)
        {
            case FloorSlabType.MonolithicConcrete:
                thickness = 160.0;
                break;
            case FloorSlabType.HollowCoreSlabs:
                thickness = 220.0;
                break;
            case FloorSlabType.WoodenBeams:
                thickness = 200.0;
                break;
            case FloorSlabType.LightSteelOrTruss:
                thickness = 180.0;
                break;
            default:
                thickness = 160.0;
                break;
        }

        // Автоматическая подсказка временной нагрузки
        var isTopFloor = _orderedPlanes.Count > 1 && _orderedPlanes[^1].Id == _selectedStructurePlaneId;
        // isTopFloor needs at least two planes and the current one being the highest; e.g. a
        // monolithic slab on the highest of three planes gets 0.70 kPa and on the lowest 1.50,
        // while LightSteelOrTruss gets 0.70 on any plane.
        liveLoad = (selectedSlab == FloorSlabType.LightSteelOrTruss || (isTopFloor && selectedSlab == FloorSlabType.MonolithicConcrete))
            ? 0.7 // Чердак
            : 1.50; // Жилые этажи

        SlabThicknessTextBox.Text = thickness.ToString("F0", CultureInfo.InvariantCulture);
        LiveLoadTextBox.Text = liveLoad.ToString("F2", CultureInfo.InvariantCulture);

        // Any change handler guarded by the flag ignored the text set above; the explicit calls
        // below store and summarise the new values once.
        _isInitializing = false;
        SyncUiToSettings();
        RecalculateSummary();
    }

    /// <summary>
    /// Writes the roof type and its default slope and dead load straight into settings and mirrors
    /// them in the text boxes; the later sync re-reads the same values and, for FlatRoof, forces
    /// the slope to 0.
    /// </summary>
    private void RoofTypeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;

        if (!Enum.TryParse(GetSelectedTag(RoofTypeComboBox), out RoofStructureType selectedRoof)) return;

        _isInitializing = true;
        _settings.RoofType = selectedRoof;
        ApplyRoofTypeUi(selectedRoof);

        double slopeDegrees;
        double deadLoad;

        // A roof type not listed defaults to 28° and 0.60 kPa.
        switch (selectedRoof)
        {
            case RoofStructureType.GableRoof:
                slopeDegrees = 30.0;
                deadLoad = 0.60;
                break;
            case RoofStructureType.HipRoof:
                slopeDegrees = 25.0;
                deadLoad = 0.75;
                break;
            case RoofStructureType.PitchedSingleRoof:
                slopeDegrees = 12.0;
                deadLoad = 0.50;
                break;
            case RoofStructureType.FlatRoof:
                slopeDegrees = 0.0;
                deadLoad = 1.20;
                break;
            default:
                slopeDegrees = 28.0;
                deadLoad = 0.60;
                break;
        }

        _settings.RoofSlopeDegrees = slopeDegrees;
        _settings.RoofDeadLoadKPa = deadLoad;

        RoofSlopeTextBox.Text = slopeDegrees.ToString("F0", CultureInfo.InvariantCulture);
        RoofDeadLoadTextBox.Text = deadLoad.ToString("F2", CultureInfo.InvariantCulture);

        _isInitializing = false;
        SyncUiToSettings();
        RecalculateSummary();
    }

    /// <summary>
    /// Applies a chosen region's climate values to both the settings and the controls; an empty or
    /// non-region selection is ignored. Settings are written directly, so no sync call follows.
    /// </summary>
    private void RegionComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || RegionComboBox.SelectedItem is not RegionClimateItem region) return;

        // Guarded so selecting the seismic and soil items below does not trigger another handler's
        // sync halfway through.
        _isInitializing = true;
        _settings.SelectedRegionId = region.Id;
        _settings.RegionName = region.RegionName;
        _settings.SnowLoadSgKPa = region.SnowLoadSgKPa;
        _settings.WindLoadW0KPa = region.WindLoadW0KPa;
        _settings.SeismicIntensityBalls = region.SeismicIntensityBalls;
        _settings.SoilCategory = region.DefaultSoilCategory;

        SnowLoadTextBox.Text = region.SnowLoadSgKPa.ToString("F2", CultureInfo.InvariantCulture);
        WindLoadTextBox.Text = region.WindLoadW0KPa.ToString("F2", CultureInfo.InvariantCulture);
        SelectByTagValue(SeismicIntensityComboBox, region.SeismicIntensityBalls.ToString());
        SelectByTagValue(SoilCategoryComboBox, region.DefaultSoilCategory.ToString());

        _isInitializing = false;
        RecalculateSummary();
    }

    /// <summary>
    /// Copies the chosen mortar's joint values into settings and text boxes; an empty selection is
    /// ignored.
    /// </summary>
    private void MortarComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || MortarComboBox.SelectedItem is not MortarCatalogItem mortar) return;

        _isInitializing = true;
        _settings.SelectedMortarId = mortar.Id;
        _settings.MortarName = mortar.Name;
        _settings.JointType = mortar.JointType;
        _settings.JointThicknessMm = mortar.JointThicknessMm;
        _settings.NormalBondStrengthMPa = mortar.NormalBondStrengthMPa;
        _settings.ShearBondStrengthMPa = mortar.ShearBondStrengthMPa;
        // The stiffness factor has no text box, so this handler is the only place in this window
        // that sets it.
        _settings.JointStiffnessFactor = mortar.StiffnessFactor;

        JointThicknessTextBox.Text = mortar.JointThicknessMm.ToString("F1", CultureInfo.InvariantCulture);
        JointNormalBondTextBox.Text = mortar.NormalBondStrengthMPa.ToString("F2", CultureInfo.InvariantCulture);
        JointShearBondTextBox.Text = mortar.ShearBondStrengthMPa.ToString("F2", CultureInfo.InvariantCulture);

        // Для пены арматуру укладывают только в пропиленные пазы
        if (mortar.JointType == MortarJointType.PolyurethaneFoam)
        {
            // Both the setting and the check box are set, so later syncs from the check box keep
            // it true unless the user unticks it.
            _settings.CutGroovesForBedRebar = true;
            CutGroovesCheckBox.IsChecked = true;
        }

        _isInitializing = false;
        RecalculateSummary();
    }

    /// <summary>
    /// Only strength and modulus have text boxes; id, name, kind and diameter are set only here,
    /// and the per-row count text is left as it was.
    /// </summary>
    private void HorizontalRebarComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || HorizontalRebarComboBox.SelectedItem is not RebarCatalogItem rebar) return;

        _isInitializing = true;
        _settings.HorizontalRebarId = rebar.Id;
        _settings.HorizontalRebarName = rebar.Name;
        _settings.HorizontalRebarKind = rebar.MaterialKind;
        _settings.HorizontalRebarDiameterMm = rebar.DiameterMm;
        _settings.HorizontalRebarStrengthMPa = rebar.DesignTensileStrengthMPa;
        _settings.HorizontalRebarElasticModulusMPa = rebar.ElasticModulusMPa;

        HorizontalRebarStrengthTextBox.Text = rebar.DesignTensileStrengthMPa.ToString("F0", CultureInfo.InvariantCulture);
        HorizontalRebarEaTextBox.Text = rebar.ElasticModulusMPa.ToString("F0", CultureInfo.InvariantCulture);

        _isInitializing = false;
        RecalculateSummary();
    }

    /// <summary>
    /// Copies the chosen bar's properties into the belt settings; it changes no controls, so it
    /// runs without raising the guard.
    /// </summary>
    private void BeltRebarComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing || BeltRebarComboBox.SelectedItem is not RebarCatalogItem rebar) return;

        _settings.BeltLongitudinalRebarId = rebar.Id;
        _settings.BeltRebarName = rebar.Name;
        _settings.BeltRebarKind = rebar.MaterialKind;
        _settings.BeltRebarDiameterMm = rebar.DiameterMm;
        _settings.BeltRebarStrengthMPa = rebar.DesignTensileStrengthMPa;
        _settings.BeltRebarElasticModulusMPa = rebar.ElasticModulusMPa;
        RecalculateSummary();
    }

    /// <summary>
    /// Sets only the hint text for a slab type; the null check makes it return if the text element
    /// is not yet assigned, for instance during a selection event raised while the XAML is still
    /// loading.
    /// </summary>
    private void ApplySlabTypeUi(FloorSlabType typeForFloors)
    {
        if (TemporaryDetailsText is null) return;
        TemporaryDetailsText.Text = typeForFloors switch
        {
            FloorSlabType.MonolithicConcrete => "Типовая толщина: 100–180 мм; Объем/масса: F_conc = S_m²·t/1000, M = F·γ.",
            FloorSlabType.HollowCoreSlabs => "Типовая толщина: 220 мм; Объем/масса: V = S - пазы. Нагрузка = (γ_бетона·V + 0.8·M_плит)·1.15.",
            FloorSlabType.WoodenBeams => "Толщина перекрытия (h=250 мм): lub+t = h·1.25 с округлением вверх. Объем = S_lub² · t.",
            FloorSlabType.LightSteelOrTruss => "Настройка светлых конструкций стен и покрытия (ЛСТК/Кровля).",
            _ => "Настройка типа перекрытия."
        };
    }

    /// <summary>
    /// Disables slope input for flat roofs and sets the two hint texts; it returns without change
    /// if any of the three elements is still null.
    /// </summary>
    private void ApplyRoofTypeUi(RoofStructureType roofType)
    {
        if (RoofGeometryHintText is null || RoofTypeDetailsText is null || RoofSlopeTextBox is null) return;

        var isFlat = roofType == RoofStructureType.FlatRoof;
        RoofSlopeTextBox.IsEnabled = !isFlat;
        RoofGeometryHintText.Text = isFlat
            ? "Плоская кровля выбрана. Углы ската отключены, снеговая и кровельная нагрузки пересчитаны по Таблице 5.3."
            : "Пользовательский ввод. При выборе фигуры раскрываются штаты углов ската и кровельного слоя.";

        RoofTypeDetailsText.Text = roofType switch
        {
            RoofStructureType.GableRoof => "Ветровая зона ξ = 1 (угол > 30°). Снеговая масштаб: βh = 1 - 2(b+2H)/2L.",
            RoofStructureType.HipRoof => "Ветровая зона ξ = 0.75 (угол 25–30°). ЛСТК Г-образный профиль с КНАУФ листами.",
            RoofStructureType.PitchedSingleRoof => "Ветровая зона ξ = 0.5 (угол < 25°). Легкая кровля и минимальный снег.",
            RoofStructureType.FlatRoof => "Плоская кровля (0°). Максимальная ветровая ξ = 1.2. Снеговая масштаб βh = 1.",
            _ => "Настройка геометрии кровли."
        };
    }

    /// <summary>
    /// Shared handler for controls without their own logic: stores all inputs and refreshes the
    /// summary, skipped while code itself is setting controls.
    /// </summary>
    private void CommonSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        SyncUiToSettings();
        RecalculateSummary();
    }

    /// <summary>
    /// Unparseable or out-of-range numbers leave the previous setting in place, except slab
    /// thickness and live load, which fall back to the global slab values and are still written for
    /// the plane.
    /// </summary>
    private void SyncUiToSettings()
    {
        // Регион и климат
        if (TryParseDouble(SnowLoadTextBox.Text, out var snow)) _settings.SnowLoadSgKPa = snow;
        if (TryParseDouble(WindLoadTextBox.Text, out var wind)) _settings.WindLoadW0KPa = wind;

        if (int.TryParse(GetSelectedTag(SeismicIntensityComboBox), out var intensity))
            _settings.SeismicIntensityBalls = intensity;
        if (int.TryParse(GetSelectedTag(SoilCategoryComboBox), out var category))
            _settings.SoilCategory = category;

        // Конструктив текущей плоскости
        var selectedSlab = Enum.TryParse(GetSelectedTag(SlabTypeComboBox), out FloorSlabType parsedSlab) ? parsedSlab : _settings.SlabType;
        // E.g. an empty or "0" thickness text gives the global MonolithicSlabThicknessMm, while
        // "180,5" gives 180.5 through TryParseDouble.
        double thicknessMm = TryParseDouble(SlabThicknessTextBox.Text, out var t) && t > 0 ? t : _settings.MonolithicSlabThicknessMm;
        double liveLoad = TryParseDouble(LiveLoadTextBox.Text, out var ld) && ld >= 0 ? ld : _settings.LiveFloorLoadKPa;

        // Whole-building mode (Guid.Empty) keeps no per-plane entry; only the global fields below
        // are updated.
        if (_selectedStructurePlaneId != Guid.Empty)
        {
            _catalogService.SetSlabForPlane(_selectedStructurePlaneId, selectedSlab, thicknessMm, liveLoad);
        }

        // Глобальные настройки отражают параметры первого этажа (по умолчанию)
        if (_orderedPlanes.Count <= 1 || _orderedPlanes[0].Id == _selectedStructurePlaneId)
        {
            // With zero or one plane the condition always holds, so the global fields follow
            // whatever the slab controls show.
            _settings.SlabType = selectedSlab;
            _settings.MonolithicSlabThicknessMm = thicknessMm;
            _settings.LiveFloorLoadKPa = liveLoad;
        }

        // Кровля
        if (Enum.TryParse(GetSelectedTag(RoofTypeComboBox), out RoofStructureType selectedRoof))
            _settings.RoofType = selectedRoof;
            
        // For a flat roof the parsed slope is discarded and 0 stored, matching the disabled slope
        // box; RoofType is set just above, so this check sees the current selection.
        if (TryParseDouble(RoofSlopeTextBox.Text, out var slope))
            _settings.RoofSlopeDegrees = _settings.RoofType == RoofStructureType.FlatRoof ? 0.0 : slope;

        if (TryParseDouble(RoofDeadLoadTextBox.Text, out var roofDead)) _settings.RoofDeadLoadKPa = roofDead;

        // Клеи
        if (TryParseDouble(JointThicknessTextBox.Text, out var joint) && joint >= 0) _settings.JointThicknessMm = joint;
        // Joint thickness accepts zero but both bond strengths must be positive; a rejected value
        // leaves the earlier setting.
        if (TryParseDouble(JointNormalBondTextBox.Text, out var normalBond) && normalBond > 0) _settings.NormalBondStrengthMPa = normalBond;
        if (TryParseDouble(JointShearBondTextBox.Text, out var shearBond) && shearBond > 0) _settings.ShearBondStrengthMPa = shearBond;

        // Арматура
        if (Enum.TryParse(GetSelectedTag(HorizontalRebarRuleComboBox), out BedJointRebarRule rule))
            _settings.HorizontalRebarRule = rule;
        // A count below one bar per row is rejected and the previous count kept.
        if (int.TryParse(HorizontalRebarCountTextBox.Text, out var rebarCount) && rebarCount >= 1)
            _settings.HorizontalRebarCountPerRow = rebarCount;
        if (TryParseDouble(HorizontalRebarStrengthTextBox.Text, out var rs) && rs > 0) _settings.HorizontalRebarStrengthMPa = rs;
        if (TryParseDouble(HorizontalRebarEaTextBox.Text, out var ea) && ea > 0) _settings.HorizontalRebarElasticModulusMPa = ea;

        // Пазы и пояса
        _settings.CutGroovesForBedRebar = CutGroovesCheckBox.IsChecked ?? false;
        // A check box in the indeterminate (null) state counts as unticked.
        _settings.EnableSeismicBeltInUBlocks = EnableSeismicBeltCheckBox.IsChecked ?? false;

        // Логика расчёта прочностных характеристик бетона пояса по выбранному классу
        string? selectedBeltConcrete = GetSelectedTag(BeltConcreteClassComboBox);
        // A null tag (nothing selected) leaves both belt concrete fields unchanged; otherwise the
        // strength follows the class, e.g. "B12,5" gives 14.5 MPa and any class not listed gives
        // 11.5. The match is case-sensitive and uses the comma spelling.
        if (selectedBeltConcrete is not null)
        {
            _settings.BeltConcreteClass = selectedBeltConcrete;
            _settings.BeltConcreteCompressiveMPa = selectedBeltConcrete switch
            {
                "B7,5" => 8.5,
                "B10"  => 11.5,
                "B12,5"=> 14.5,
                "B15"  => 17.0,
                _      => 11.5
            };
        }
        // At least two longitudinal bars and a stirrup step of at least 50 mm are required;
        // smaller values are ignored.
        if (int.TryParse(BeltLongitudinalBarCountTextBox.Text, out var cnt) && cnt >= 2) _settings.BeltLongitudinalBarCount = cnt;
        if (TryParseDouble(BeltStirrupStepTextBox.Text, out var step) && step >= 50) _settings.BeltStirrupStepMm = step;
    }

    /// <summary>
    /// Builds the three summary texts from rebar totals generated for the whole project plus slab
    /// and roof loads worked out here; it only reads settings, so callers store edited text first.
    /// </summary>
    private void RecalculateSummary()
    {
        var summary = RebarLayoutGenerator.GenerateProjectRebar(_project);

        // Найдём слой для текущей плоскости в каталоге
        var currentSlab = _catalogService.GetSlabForPlane(_selectedStructurePlaneId, _settings);
        // Dead load comes from the current plane's slab entry, so switching planes changes this
        // figure.
        double currentDeadLoad = currentSlab.CalculateDeadLoadKPa();

        double roofSlope = _settings.RoofType == RoofStructureType.FlatRoof ? 0.0 : _settings.RoofSlopeDegrees;
        // beta_h is 1 up to 30°, 0 from 60° and linear in between, e.g. 45° gives (60 − 45) / 30 =
        // 0.5; a flat roof always gets 1.
        double beta_h = roofSlope <= 30.0 ? 1.0 :
                        (roofSlope >= 60.0 ? 0.0 : (60.0 - roofSlope) / 30.0);
        // Worked example: dead 0.60 kPa and snow 1.50 kPa at 45° give 0.60 · 1.15 + 1.50 · 0.5 ·
        // 1.4 = 0.69 + 1.05 = 1.74 kPa.
        double roofLoad = (_settings.RoofDeadLoadKPa * 1.15) + (_settings.SnowLoadSgKPa * beta_h * 1.4);

        // A zero groove-cutting total shows a fixed note instead of a length.
        string grooveCuttingNotes = summary.GrooveCuttingTotalMeters > 0
            ? $"Требуется {summary.GrooveCuttingTotalMeters:F0} пог.м. вертикального пропила горизонтального стержня в основании кладочных шлицев поясов."
            : "Пазопиление в базовом варианте отключено (используется Вариант Б: горизонтальная арматура в шве)";

        HorizontalRebarSummaryText.Text = 
            $"Горизонтальный прут «{_settings.HorizontalRebarName}»: {summary.BedRebarTotalMeters:F1} пог.м., масса арматуры: {summary.BedRebarTotalWeightKg:F1} кг. " +
            $"Распил: {grooveCuttingNotes}";

        // With the belt disabled the belt concrete and bar figures are left out; the slab and roof
        // parts appear in both cases.
        BeltSummaryText.Text = _settings.EnableSeismicBeltInUBlocks
            ? $"Бетон {_settings.BeltConcreteClass}: {summary.SeismicBeltConcreteVolumeM3:F2} м³ объем " +
              $"(Ø12 {summary.BeltMainRebarTotalMeters:F1} пог.м. pcs, стремена Ø6 A240 с шагом 300 мм). " +
              $"Монолитное перекрытие {currentSlab.SlabThicknessMm:F0} мм: нагрузка {currentDeadLoad:F2} кПа. " +
              $"Кровля на стены: {roofLoad:F2} кПа."
            : $"Монолитное перекрытие {currentSlab.SlabThicknessMm:F0} мм: нагрузка {currentDeadLoad:F2} кПа. " +
              $"Кровля на стены: {roofLoad:F2} кПа.";

        // Foam joints are reported in cans, other joint types in kilograms and 25-kg bags, all
        // counts taken from the generated summary.
        JointsSummaryText.Text = _settings.JointType == MortarJointType.PolyurethaneFoam
            ? $"Клей {_settings.MortarName}: {summary.PolyurethaneFoamCans} банок пены."
            : $"Клей {_settings.MortarName}: {summary.MortarTotalKg:F0} кг.\nРасчетно в 25-кг мешках ≈ {summary.MortarBags25Kg} шт.";
    }

    // Пересчитывает отметки плоскостей по высоте стен и толщине перекрытий и смещает блоки верхних этажей.
    private void UpdatePlanesElevationOffsets()
    {
        // Needs at least two planes, since each pass moves the plane above the current one.
        if (_project.Planes == null || _project.Planes.Count < 2) return;

        // Строим карту линий, чтобы быстро находить родительскую контурную плоскость для каждого блока
        var allLines = new List<LineModel>();
        // Lines are gathered from the project list and from every contour, each Id kept once; this
        // also keeps ToDictionary below from meeting a repeated key.
        var addedLineIds = new HashSet<Guid>();
        
        if (_project.Lines != null)
        {
            foreach (var line in _project.Lines)
            {
                if (line != null && addedLineIds.Add(line.Id))
                    allLines.Add(line);
            }
        }
        
        if (_project.Contours != null)
        {
            foreach (var contour in _project.Contours.Where(c => c?.Lines != null))
            {
                foreach (var line in contour.Lines)
                {
                    if (line != null && addedLineIds.Add(line.Id))
                        allLines.Add(line);
                }
            }
        }

        // Maps a line Id to its PlaneId so a block's plane can be found through its ParentLineId.
        var lineToPlaneMap = allLines.ToDictionary(l => l.Id, l => l.PlaneId);

        var orderedPlanes = _project.Planes.OrderBy(p => p.ElevationZ).ToList();
        // Elevations captured before any change: blocks are compared against these original
        // heights even after planes have moved.
        var planeElevations = orderedPlanes.ToDictionary(p => p.Id, p => p.ElevationZ);

        // Works upward pair by pair; the plane moved in one pass is the lower plane of the next,
        // so its new ElevationZ feeds the next result and shifts cascade up the stack.
        for (int i = 0; i < orderedPlanes.Count - 1; i++)
        {
            var component = orderedPlanes[i];     // Текущий этаж
            var slab = orderedPlanes[i + 1];      // Плоскость над ним

            // Получаем тип и толщину плиты для конкретно этой плоскости из каталога
            var slabItem = _catalogService.GetSlabForPlane(component.Id, _settings);
            // Thickness comes from the lower plane's slab entry and is at least 20 mm, e.g. a
            // stored 0 becomes 20.
            double floorThickness = Math.Max(20.0, slabItem.SlabThicknessMm);

            // Найдём линии-стены на этой плоскости
            var wallLinesOnPlane = allLines.Where(l => l.PlaneId == component.Id).ToList();
            // Wall height is the tallest line on the lower plane, or 0 if that plane has no lines.
            double wallHeightOnPlane = wallLinesOnPlane.Count > 0 ? wallLinesOnPlane.Max(l => l.Height) : 0.0;

            // Фолбэк: если высота компонентов не задана или равна 0 для данного этажа, 
            // пробуем вычислить фактическую высоту стены из Z-координат размещенных на нем блоков
            if (wallHeightOnPlane <= 10 && _project.Blocks != null)
            {
                // Only blocks whose parent line maps to the lower plane count; the height spans
                // from the lowest block base to the highest top, a block without a positive Height
                // being taken as 300 tall, e.g. blocks at Z 0 and 2700 without height give 3000.
                var blocksOnPlane = _project.Blocks
                    .Where(b => b.ParentLineId != Guid.Empty &&
                                lineToPlaneMap.TryGetValue(b.ParentLineId, out var blockPlaneId) &&
                                blockPlaneId == component.Id)
                    .ToList();
                if (blocksOnPlane.Count > 0)
                {
                    double minZ = blocksOnPlane.Min(b => b.Position.Z);
                    double maxZ = blocksOnPlane.Max(b => b.Position.Z + (b.Height > 0 ? b.Height : 300.0));
                    wallHeightOnPlane = maxZ - minZ;
                }
            }

            // Высота стен этажа не определена — отметку следующей плоскости не меняем
            if (wallHeightOnPlane <= 10)
            {
                continue;
            }

            double currentSlabZ = planeElevations[slab.Id];
            // E.g. lower plane at 0, wall height 2800 and slab 160 give 2960, rounded to 0.1; with
            // the upper plane previously at 3000, deltaZ is −40.
            double newSlabZ = Math.Round(component.ElevationZ + wallHeightOnPlane + floorThickness, 1);
            double deltaZ = newSlabZ - currentSlabZ;
            
            // The plane is moved even for a tiny deltaZ; only the block shift below uses the 0.5
            // threshold.
            slab.ElevationZ = newSlabZ;

            // Смещаем все блоки, которые находятся ВЫШЕ бывшей отметки перекрытия
            if (Math.Abs(deltaZ) >= 0.5 && _project.Blocks != null)
            {
                // Upper bound for blocks without a parent line is the original elevation of the
                // plane two above, or no bound for the topmost plane.
                double nextPlaneZ = i + 2 < orderedPlanes.Count ? planeElevations[orderedPlanes[i + 2].Id] : double.MaxValue;
                
                foreach (var block in _project.Blocks)
                {
                    // A block belongs to the moved plane if its parent line maps to it, or,
                    // without a parent line, if its Z lies from 50 below the old slab elevation up
                    // to 50 below the next plane; e.g. with old slab 3000 and next plane 6000,
                    // such a block at 2960 moves and one at 5960 does not.
                    bool isInThisFloor = (block.ParentLineId != Guid.Empty && 
                                          lineToPlaneMap.TryGetValue(block.ParentLineId, out var mappedPlaneId) && 
                                          mappedPlaneId == slab.Id) 
                                      || (block.ParentLineId == Guid.Empty && 
                                          block.Position.Z >= currentSlabZ - 50.0 && 
                                          block.Position.Z < nextPlaneZ - 50.0);

                    if (isInThisFloor)
                    {
                        // Parented blocks lying more than 50 below the old slab elevation stay
                        // where they are; blocks without a parent already passed this test above.
                        if (block.Position.Z >= currentSlabZ - 50.0)
                        {
                            // Point3D is a value type, so the position is reassigned whole,
                            // keeping X and Y and adding deltaZ to Z.
                            block.Position = new Point3D(block.Position.X, block.Position.Y, block.Position.Z + deltaZ);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sync comes first so the elevation pass reads the slab thicknesses just typed; the catalog is
    /// then saved and the window closed with a positive result.
    /// </summary>
    private void Calculate_Click(object sender, RoutedEventArgs e)
    {
        SyncUiToSettings();
        UpdatePlanesElevationOffsets();
        _project.ShowRebar3D = ShowRebar3DCheckBox.IsChecked == true;

        _catalogService.SaveToDefaultFile();

        if (Owner is not null)
        {
            // The first View3DView found depth-first under the owner window is refreshed; if none
            // is found, or it has no RefreshViewport method, nothing happens.
            var view = FindVisualChild<View3DView>(Owner);
            if (view is not null)
            {
                // Обновляем 3D-вид через reflection
                var method = typeof(View3DView).GetMethod("RefreshViewport", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                method?.Invoke(view, null);
            }
        }

        // Setting DialogResult reports success to whoever opened the window with ShowDialog.
        DialogResult = true;
        Close();
    }

    /// <summary>The first element of type T in the visual tree under obj (obj itself included).</summary>
    private static T? FindVisualChild<T>(DependencyObject? obj) where T : DependencyObject
    {
        // Search is depth-first, so a match deep inside an earlier child wins over one in a later
        // sibling; a null start returns null.
        if (obj == null) return null;
        if (obj is T t) return t;
        int cnt = System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj);
        for (int i = 0; i < cnt; i++)
        {
            var res = FindVisualChild<T>(System.Windows.Media.VisualTreeHelper.GetChild(obj, i));
            if (res != null) return res;
        }
        return null;
    }

    private static bool TryParseDouble(string? text, out double value)
    {
        // Commas become points first, so both "2,5" and "2.5" parse to 2.5 under invariant
        // culture; null text yields false.
        return double.TryParse(text?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    private static void SelectByTagValue(ComboBox comboBox, string targetTag)
    {
        // Only ComboBoxItem entries are checked; with no match the current selection is left
        // unchanged.
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), targetTag, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                break;
            }
        }
    }

    private static string? GetSelectedTag(ComboBox comboBox)
    {
        // Returns null when nothing is selected or the item has no Tag; callers treat that as a
        // failed parse or as no value.
        return (comboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString();
    }

    /// <summary>
    /// These predicates feed the fallback chains in InitializeSelections: the stored id is tried
    /// first, then the stored name ignoring case.
    /// </summary>
    private bool IsSelectedRegion(RegionClimateItem item)
    {
        return item.Id == _settings.SelectedRegionId;
    }

    private bool MatchesSelectedRegionName(RegionClimateItem item)
    {
        return string.Equals(item.RegionName, _settings.RegionName, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsSelectedMortar(MortarCatalogItem item)
    {
        return item.Id == _settings.SelectedMortarId;
    }

    private bool MatchesSelectedMortarName(MortarCatalogItem item)
    {
        return string.Equals(item.Name, _settings.MortarName, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsSelectedHorizontalRebar(RebarCatalogItem item)
    {
        return item.Id == _settings.HorizontalRebarId;
    }

    private bool MatchesSelectedHorizontalRebarName(RebarCatalogItem item)
    {
        return string.Equals(item.Name, _settings.HorizontalRebarName, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsSelectedBeltRebar(RebarCatalogItem item)
    {
        return item.Id == _settings.BeltLongitudinalRebarId;
    }

    private bool MatchesSelectedBeltRebarName(RebarCatalogItem item)
    {
        return string.Equals(item.Name, _settings.BeltRebarName, StringComparison.OrdinalIgnoreCase);
    }
}
