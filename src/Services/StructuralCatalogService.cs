/*
 * Keeps the structural catalogs (concrete density grades, concrete strength classes, mortars,
 * rebars and climate regions) plus per-plane slab overrides in memory, and stores them together as
 * one indented JSON file in the user's application-data folder. One lazily created instance loads
 * that file when it is constructed, and LoadOrInitializeDefaults then tops up sparse catalogs with
 * built-in presets through the Ensure helpers. Those helpers add an entry only when no entry with
 * the same key is already present. Concrete lookups compare codes through the Normalize helpers,
 * so marks typed with Cyrillic letters, spaces or bare numbers still match stored codes. Edits
 * made through SetSlabForPlane or the collections reach disk only when SaveToDefaultFile runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using DaltaZo.Models;

namespace DaltaZo.Services;

public class StructuralCatalogService
{
    /// <summary>
    /// Lazy in its default thread-safe mode builds the instance once, on the first read of
    /// Instance, so the constructor's folder creation and file load happen at that moment rather
    /// than when the type loads. The constructor is public, so code can still create more
    /// instances, and each of them loads the file on its own.
    /// </summary>
    private static readonly Lazy<StructuralCatalogService> _instance = new Lazy<StructuralCatalogService>(() => new StructuralCatalogService());
    public static StructuralCatalogService Instance => _instance.Value;

    private readonly JsonSerializerOptions _serializerOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(
            System.Text.Unicode.UnicodeRanges.BasicLatin, 
            System.Text.Unicode.UnicodeRanges.Cyrillic)
    };

    // === НОВЫЕ ПАРАМЕТРЫ СПРАВОЧНИКОВ ===
    public void AddStandardConcreteGostPresets()
    {
        // Справочник по плотностям (ГОСТ 25192-2012): кг/м3, сопротивляемость теплопроводности бетона (Вт/м·°С) и базовые граничные прочности
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D150", DensityKgPerM3 = 150, DefaultStrengthClass = "B0.35", BaseElasticModulusMPa = 220, ThermalConductivityDry = 0.052, PoissonRatio = 0.20, Description = "Ячеистый (аэроблочный), ГОСТ 31359" });
        // Each call adds its row only when no grade with the same normalized mark exists. An entry
        // loaded from the file with mark D175 therefore keeps its own values, and only absent
        // marks are appended, in the order written here. The method does not save; callers decide
        // when to persist.
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D175", DensityKgPerM3 = 175, DefaultStrengthClass = "B0.35", BaseElasticModulusMPa = 280, ThermalConductivityDry = 0.056, PoissonRatio = 0.20, Description = "Ячеистый (аэроблочный), ГОСТ 31359" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D200", DensityKgPerM3 = 200, DefaultStrengthClass = "B0.55", BaseElasticModulusMPa = 360, ThermalConductivityDry = 0.060, PoissonRatio = 0.20, Description = "Ячеистый (аэроблочный), ГОСТ 31359" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D225", DensityKgPerM3 = 225, DefaultStrengthClass = "B0.55", BaseElasticModulusMPa = 440, ThermalConductivityDry = 0.065, PoissonRatio = 0.20, Description = "Ячеистый (аэроблочный), ГОСТ 31359" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D250", DensityKgPerM3 = 250, DefaultStrengthClass = "B0.75", BaseElasticModulusMPa = 550, ThermalConductivityDry = 0.070, PoissonRatio = 0.20, Description = "Ячеистый (аэроблочный), ГОСТ 31359" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D300", DensityKgPerM3 = 300, DefaultStrengthClass = "B1", BaseElasticModulusMPa = 750, ThermalConductivityDry = 0.085, PoissonRatio = 0.20, Description = "Ячеистый (Кладка из бетонных камней, тяжёлый бетон моно-/кладка)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D350", DensityKgPerM3 = 350, DefaultStrengthClass = "B1", BaseElasticModulusMPa = 950, ThermalConductivityDry = 0.095, PoissonRatio = 0.20, Description = "Крупнопористый бетон (дорожные/тротуарные плиты)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D400", DensityKgPerM3 = 400, DefaultStrengthClass = "B1.5", BaseElasticModulusMPa = 1150, ThermalConductivityDry = 0.105, PoissonRatio = 0.20, Description = "Камни пустотные, стеновые, бетонные панели (без лицевой отделки + заполнитель D400)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D450", DensityKgPerM3 = 450, DefaultStrengthClass = "B1.5", BaseElasticModulusMPa = 1350, ThermalConductivityDry = 0.115, PoissonRatio = 0.20, Description = "Камни пустотные, стеновые, бетонные панели (без лицевой отделки + заполнитель D400)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D500", DensityKgPerM3 = 500, DefaultStrengthClass = "B2", BaseElasticModulusMPa = 1650, ThermalConductivityDry = 0.125, PoissonRatio = 0.20, Description = "Камни пустотные, стеновые, бетонные панели (без лицевой отделки + заполнитель D400)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D550", DensityKgPerM3 = 550, DefaultStrengthClass = "B2", BaseElasticModulusMPa = 1850, ThermalConductivityDry = 0.135, PoissonRatio = 0.20, Description = "Камни пустотные, стеновые, бетонные панели (без лицевой отделки + заполнитель D400)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D600", DensityKgPerM3 = 600, DefaultStrengthClass = "B2.5", BaseElasticModulusMPa = 2100, ThermalConductivityDry = 0.145, PoissonRatio = 0.20, Description = "Строительный бетон (плоские плиты перекрытий/лестниц)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D700", DensityKgPerM3 = 700, DefaultStrengthClass = "B3.5", BaseElasticModulusMPa = 2700, ThermalConductivityDry = 0.175, PoissonRatio = 0.20, Description = "Бетонные кольца и оголовки рассечек / акустический бетон" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D800", DensityKgPerM3 = 800, DefaultStrengthClass = "B5", BaseElasticModulusMPa = 3500, ThermalConductivityDry = 0.21, PoissonRatio = 0.20, Description = "Бетон защитный (дорожный, фасадный отделочный, B20 дорожного исполнения)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D900", DensityKgPerM3 = 900, DefaultStrengthClass = "B5", BaseElasticModulusMPa = 4100, ThermalConductivityDry = 0.24, PoissonRatio = 0.20, Description = "Жаростойкий бетон (теплоизоляция, керамзитоперлит, смеси дорожные)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D1000", DensityKgPerM3 = 1000, DefaultStrengthClass = "B7.5", BaseElasticModulusMPa = 4800, ThermalConductivityDry = 0.280, PoissonRatio = 0.20, Description = "Жаростойкий бетон (теплоизоляция, керамзитоперлит, смеси дорожные)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D1100", DensityKgPerM3 = 1100, DefaultStrengthClass = "B7.5", BaseElasticModulusMPa = 5600, ThermalConductivityDry = 0.32, PoissonRatio = 0.20, Description = "Жаростойкий легковесный бетон (жаростойкие плиты D800, условно-легкий)" });
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D1200", DensityKgPerM3 = 1200, DefaultStrengthClass = "B10", BaseElasticModulusMPa = 6800, ThermalConductivityDry = 0.36, PoissonRatio = 0.20, Description = "Жаростойкий бетон (теплоизоляция, керамзитоперлит, смеси дорожные)" });
        // This is the last of 19 density presets. LoadOrInitializeDefaults calls this method
        // whenever fewer than 15 grades are loaded, so a file holding 14 grades gets its missing
        // marks back.
        EnsureDensityGrade(new ConcreteDensityGradeItem { DensityMark = "D1400", DensityKgPerM3 = 1400, DefaultStrengthClass = "B12.5", BaseElasticModulusMPa = 9000, ThermalConductivityDry = 0.44, PoissonRatio = 0.20, Description = "Тяжелый бетон (высокоплотный, сталефибробетон, конструкции из монолита)" });

        // Справочник по классам прочности (ГОСТ 25192-2012): сжатие, осевое растяжение, растяжение при изгибе
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B0.35", CompressiveStrengthMPa = 0.27, TensileStrengthMPa = 0.05, FlexuralTensileStrengthMPa = 0.09, ReferenceElasticModulusMPa = 250, Description = "Строительный (малоэтажные строения под устройство пола)" });
        // Thirteen strength classes are added here. Every DefaultStrengthClass used by the density
        // rows above names one of them, so once this method has run, FindStrengthClass finds a
        // class for each preset grade.
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B0.55", CompressiveStrengthMPa = 0.38, TensileStrengthMPa = 0.06, FlexuralTensileStrengthMPa = 0.12, ReferenceElasticModulusMPa = 400, Description = "Строительный (малоэтажные строения под устройство пола)" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B0.75", CompressiveStrengthMPa = 0.56, TensileStrengthMPa = 0.09, FlexuralTensileStrengthMPa = 0.16, ReferenceElasticModulusMPa = 600, Description = "Пешеходный тротуарный, прокладка кабелей связи, ограждения" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B1", CompressiveStrengthMPa = 0.75, TensileStrengthMPa = 0.11, FlexuralTensileStrengthMPa = 0.2, ReferenceElasticModulusMPa = 1100, Description = "Тротуарный, покрытие дорожек, сплошные блоки легкого бетона" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B1.5", CompressiveStrengthMPa = 1.05, TensileStrengthMPa = 0.15, FlexuralTensileStrengthMPa = 0.28, ReferenceElasticModulusMPa = 1450, Description = "Тротуарный, пустотные плиты легкого бетона" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B2", CompressiveStrengthMPa = 1.3, TensileStrengthMPa = 0.19, FlexuralTensileStrengthMPa = 0.37, ReferenceElasticModulusMPa = 1800, Description = "Покрытия проезжей части, комнатные плиты, легкий бетон" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B2.5", CompressiveStrengthMPa = 1.5, TensileStrengthMPa = 0.22, FlexuralTensileStrengthMPa = 0.46, ReferenceElasticModulusMPa = 2100, Description = "Покрытия проезжей части, межкомнатные плиты (без отделки)" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B3.5", CompressiveStrengthMPa = 2.1, TensileStrengthMPa = 0.29, FlexuralTensileStrengthMPa = 0.6, ReferenceElasticModulusMPa = 2700, Description = "Каркасные пролеты, перемычки, лестничные марши" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B5", CompressiveStrengthMPa = 3.0, TensileStrengthMPa = 0.4, FlexuralTensileStrengthMPa = 0.8, ReferenceElasticModulusMPa = 3500, Description = "Тяжелый дорожный бетон, цоколи, накид для основ" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B7.5", CompressiveStrengthMPa = 4.5, TensileStrengthMPa = 0.55, FlexuralTensileStrengthMPa = 1.05, ReferenceElasticModulusMPa = 4800, Description = "Жаростойкий бетон (теплоизоляция, керамзитоперлит, смеси дорожные)" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B10", CompressiveStrengthMPa = 6.0, TensileStrengthMPa = 0.7, FlexuralTensileStrengthMPa = 1.3, ReferenceElasticModulusMPa = 6800, Description = "Железобетон под покрытия/перекрытия жилья и офисов" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B12.5", CompressiveStrengthMPa = 7.5, TensileStrengthMPa = 0.82, FlexuralTensileStrengthMPa = 1.5, ReferenceElasticModulusMPa = 9000, Description = "Тяжелый моно-бетон кабельных колодцев, тяжелый легкий бетон" });
        EnsureStrengthClass(new ConcreteStrengthClassItem { StrengthClass = "B15", CompressiveStrengthMPa = 8.5, TensileStrengthMPa = 0.9, FlexuralTensileStrengthMPa = 1.65, ReferenceElasticModulusMPa = 11500, Description = "Железобетон цокольных плит перекрытий и жилищных фундаментов" });
    }

    /// <summary>
    /// Set once in the constructor and read by both load and save; a different file cannot be
    /// chosen after construction.
    /// </summary>
    public string DefaultFilePath { get; }

    /// <summary>
    /// The catalogs are get-only collections, so a reload clears and refills the same instances in
    /// place. Bound views then see Clear and Add notifications instead of a new collection.
    /// </summary>
    public ObservableCollection<ConcreteDensityGradeItem> ConcreteDensityGrades { get; } = new ObservableCollection<ConcreteDensityGradeItem>();
    public ObservableCollection<ConcreteStrengthClassItem> ConcreteStrengthClasses { get; } = new ObservableCollection<ConcreteStrengthClassItem>();
    public ObservableCollection<MortarCatalogItem> Mortars { get; } = new ObservableCollection<MortarCatalogItem>();
    public ObservableCollection<RebarCatalogItem> Rebars { get; } = new ObservableCollection<RebarCatalogItem>();
    public ObservableCollection<RegionClimateItem> Regions { get; } = new ObservableCollection<RegionClimateItem>();
    /// <summary>
    /// Unlike the catalogs, this is a plain List with a public setter, so changes raise no
    /// notifications. Assigning a new list changes which instance GetSlabForPlane and
    /// SetSlabForPlane read and SaveToDefaultFile writes.
    /// </summary>
    public List<PlaneSlabOverrideItem> PlaneSlabOverrides { get; set; } = new List<PlaneSlabOverrideItem>();

    public StructuralCatalogService()
    {
        // The path is the per-user application-data folder plus a fixed subfolder. CreateDirectory
        // is needed because File.WriteAllText in SaveToDefaultFile does not create missing
        // folders.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DaltaZo");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        DefaultFilePath = Path.Combine(folder, "StructuralCatalogs.json");

        // Loading runs inside the constructor, so creating the instance can read the file and,
        // when presets are added to a readable or missing file, write it too.
        LoadOrInitializeDefaults();
    }

    /// <summary>
    /// A reload replaces the collections only when the file exists and parses to a non-null object.
    /// Otherwise the in-memory entries stay, and only missing presets are added. A file that fails to
    /// read or parse is left untouched: the presets then fill the catalog in memory only.
    /// </summary>
    public void LoadOrInitializeDefaults()
    {
        // True only when the concrete presets were added and no later step has already saved; it
        // decides the final save below.
        bool initGostData = false;
        // Set when reading or parsing throws. It blocks every save in this method, so a damaged
        // file is never replaced by the preset-only catalog.
        bool readFailed = false;

        // With no file yet, the collections keep whatever they already hold; on first start they
        // are empty, so every preset branch below runs and the result is saved.
        if (File.Exists(DefaultFilePath))
        {
            try
            {
                string jsonText = File.ReadAllText(DefaultFilePath);
                // Any exception from the file read or the JSON parse lands in the catch below.
                // Collections are cleared and refilled one at a time, so a throw partway through
                // leaves the collections handled before it already replaced.
                var dto = JsonSerializer.Deserialize<StructuralCatalogStorageDto>(jsonText, _serializerOptions);
                // A file containing only the JSON literal null gives a null object. In that case
                // nothing is cleared and readFailed stays false, so the presets added below are
                // saved over that file.
                if (dto != null)
                {
                    ConcreteDensityGrades.Clear();
                    // A missing or null list here leaves the collection empty, and the count
                    // checks below then refill it with presets.
                    if (dto.ConcreteDensityGrades != null)
                        foreach (var item in dto.ConcreteDensityGrades)
                            ConcreteDensityGrades.Add(item);

                    ConcreteStrengthClasses.Clear();
                    if (dto.ConcreteStrengthClasses != null)
                        foreach (var item in dto.ConcreteStrengthClasses)
                            ConcreteStrengthClasses.Add(item);

                    Mortars.Clear();
                    foreach (var item in dto.Mortars)
                        Mortars.Add(item);

                    Rebars.Clear();
                    foreach (var item in dto.Rebars)
                        Rebars.Add(item);

                    Regions.Clear();
                    foreach (var item in dto.Regions)
                        Regions.Add(item);

                    PlaneSlabOverrides.Clear();
                    if (dto.PlaneSlabOverrides != null)
                        foreach (var item in dto.PlaneSlabOverrides)
                            PlaneSlabOverrides.Add(item);
                }
            }
            catch (Exception)
            {
                // Игнорируем ошибки чтения, если файл поврежден, но не перезаписываем его
                readFailed = true;
            }
        }

        // The concrete catalogs use minimum counts rather than emptiness. For example, 18 grades
        // and 13 classes add nothing, while 14 grades trigger a pass that appends only the missing
        // marks.
        if (ConcreteDensityGrades.Count < 15 || ConcreteStrengthClasses.Count < 10)
        {
            AddStandardConcreteGostPresets();
            initGostData = true;
        }

        // When this branch runs, AddStandardGostPresets performs the save itself unless reading
        // failed. That save writes every collection, so it also stores any concrete presets added
        // just above, and initGostData is cleared to avoid writing twice.
        if (Mortars.Count == 0 || Rebars.Count == 0 || Regions.Count == 0)
        {
            AddStandardGostPresets(!readFailed);
            initGostData = false; // сохранение уже выполняется в пресетах
        }

        // Reached with initGostData true only when the concrete presets were added and the mortar,
        // rebar and region catalogs were all non-empty.
        if (initGostData && !readFailed)
        {
            SaveToDefaultFile();
        }
    }

    public void SaveToDefaultFile()
    {
        // Each collection is copied with ToList, so the serializer reads a fixed snapshot rather
        // than the live collections.
        var dto = new StructuralCatalogStorageDto
        {
            ConcreteDensityGrades = ConcreteDensityGrades.ToList(),
            ConcreteStrengthClasses = ConcreteStrengthClasses.ToList(),
            Mortars = Mortars.ToList(),
            Rebars = Rebars.ToList(),
            Regions = Regions.ToList(),
            PlaneSlabOverrides = PlaneSlabOverrides.ToList()
        };

        string json = JsonSerializer.Serialize(dto, _serializerOptions);
        // Rewrites the whole file on each call. There is no try/catch here, so IO errors propagate
        // to whoever called save, including LoadOrInitializeDefaults through the preset methods.
        File.WriteAllText(DefaultFilePath, json);
    }

    public static string NormalizeDensityMarkCode(string? rawMark)
    {
        // Null, empty or whitespace-only input maps to D600, which is itself one of the preset
        // marks.
        if (string.IsNullOrWhiteSpace(rawMark)) return "D600";
        // ToUpperInvariant also upper-cases Cyrillic, so a lowercase Cyrillic д becomes Д and is
        // then swapped for Latin D. For example, " д 500" becomes "D500".
        string result = rawMark.Trim().ToUpperInvariant().Replace('Д', 'D').Replace(" ", "");
        // A bare positive number gains the prefix. NumberStyles.Any with the invariant culture
        // accepts group separators, so "1,000" parses as 1000 and becomes "D1000", and " 600 "
        // becomes "D600". Non-numeric text without the prefix, and zero or negative numbers, are
        // returned as cleaned text.
        if (!result.StartsWith("D") && double.TryParse(result, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val) && val > 0)
        {
            return $"D{val:F0}";
        }
        return result;
    }

    public static string NormalizeStrengthClassCode(string? rawClass)
    {
        // Empty input maps to B2.5, one of the preset classes.
        if (string.IsNullOrWhiteSpace(rawClass)) return "B2.5";
        // The Cyrillic В, Latin B after upper-casing, and a decimal comma are all unified. For
        // example, "в 3,5" becomes "B3.5". Because the comma is replaced before parsing, "1,000"
        // becomes "1.000" and so reads as 1, not 1000.
        string result = rawClass.Trim().ToUpperInvariant().Replace('В', 'B').Replace(',', '.').Replace(" ", "");
        if (!result.StartsWith("B") && double.TryParse(result, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val) && val > 0)
        {
            // The "0.###" format drops trailing zeros, so "0.350" becomes "B0.35" and "7.50"
            // becomes "B7.5". Input that already starts with B is not reformatted this way;
            // FindStrengthClass covers that case numerically.
            return "B" + val.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
        return result;
    }

    public ConcreteDensityGradeItem? FindDensityGrade(string? rawMark)
    {
        string normalized = NormalizeDensityMarkCode(rawMark);
        // Both the query and every stored mark are normalized before comparing, on each call, so
        // the lookup scans the whole list. There is no numeric fallback: "D0600" does not match
        // "D600", and no match returns null.
        return ConcreteDensityGrades.FirstOrDefault(x => string.Equals(NormalizeDensityMarkCode(x.DensityMark), normalized, StringComparison.OrdinalIgnoreCase));
    }

    public ConcreteStrengthClassItem? FindStrengthClass(string? rawClass)
    {
        string normalized = NormalizeStrengthClassCode(rawClass);
        // The first pass compares normalized codes as text, which catches spelling variants such
        // as "в2,5" for B2.5.
        var exact = ConcreteStrengthClasses.FirstOrDefault(x => string.Equals(NormalizeStrengthClassCode(x.StrengthClass), normalized, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        // The second pass is needed because codes that already start with B keep their digits
        // unchanged; for example, "B0.350" misses "B0.35" as text.
        if (normalized.StartsWith("B") && double.TryParse(normalized.Substring(1), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double bVal))
        {
            return ConcreteStrengthClasses.FirstOrDefault(x => 
            {
                string cls = NormalizeStrengthClassCode(x.StrengthClass);
                // Stored codes are parsed the same way and match when their values differ by less
                // than 0.01. So "B2.50" finds B2.5, and the first qualifying entry in collection
                // order wins.
                return cls.StartsWith("B") && double.TryParse(cls.Substring(1), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val) && Math.Abs(val - bVal) < 0.01;
            });
        }

        return null;
    }

    public PlaneSlabOverrideItem GetSlabForPlane(Guid planeId, ProjectStructuralSettings fallbackSettings)
    {
        // Guid.Empty is never looked up, so it always gets fallback values even if an override
        // with an empty id exists in the list.
        if (planeId != Guid.Empty)
        {
            var found = PlaneSlabOverrides.FirstOrDefault(x => x.PlaneId == planeId);
            if (found != null)
            {
                // The stored item itself is returned, so changes to it alter the override that
                // SaveToDefaultFile writes.
                return found;
            }
        }

        // The fallback item is built fresh on each call and never added to PlaneSlabOverrides.
        // Thickness is raised to at least 20, so a project value of 0 gives 20 mm. The live load
        // is copied without a lower bound, unlike in SetSlabForPlane.
        return new PlaneSlabOverrideItem
        {
            PlaneId = planeId,
            SlabType = fallbackSettings.SlabType,
            SlabThicknessMm = Math.Max(20, fallbackSettings.MonolithicSlabThicknessMm),
            LiveLoadKPa = fallbackSettings.LiveFloorLoadKPa
        };
    }

    public void SetSlabForPlane(Guid planeId, FloorSlabType slabType, double thicknessMm, double liveLoadKPa)
    {
        // An empty id is ignored without an error, which matches GetSlabForPlane never looking
        // such ids up.
        if (planeId == Guid.Empty) return;
        var found = PlaneSlabOverrides.FirstOrDefault(x => x.PlaneId == planeId);
        if (found == null)
        {
            // A new override gets only its id here; its values are filled by the assignments
            // below, so a new and an existing override end in the same state.
            found = new PlaneSlabOverrideItem { PlaneId = planeId };
            PlaneSlabOverrides.Add(found);
        }
        found.SlabType = slabType;
        // The same 20 mm floor applies here as in the fallback. A live load below zero is stored
        // as 0; for example, thickness 10 and load -1.5 are saved as 20 and 0. This method does
        // not save to disk.
        found.SlabThicknessMm = Math.Max(20, thicknessMm);
        found.LiveLoadKPa = Math.Max(0, liveLoadKPa);
    }

    private void EnsureDensityGrade(ConcreteDensityGradeItem item)
    {
        // The key is the normalized mark, so an incoming "D600" is treated as already present when
        // the list holds "д600".
        string normalized = NormalizeDensityMarkCode(item.DensityMark);
        if (!ConcreteDensityGrades.Any(x => string.Equals(NormalizeDensityMarkCode(x.DensityMark), normalized, StringComparison.OrdinalIgnoreCase)))
        {
            ConcreteDensityGrades.Add(item);
        }
    }

    private void EnsureStrengthClass(ConcreteStrengthClassItem item)
    {
        string normalized = NormalizeStrengthClassCode(item.StrengthClass);
        if (!ConcreteStrengthClasses.Any(x => string.Equals(NormalizeStrengthClassCode(x.StrengthClass), normalized, StringComparison.OrdinalIgnoreCase)))
        {
            ConcreteStrengthClasses.Add(item);
        }
    }

    private void EnsureMortar(MortarCatalogItem item)
    {
        // Mortars, rebars and regions are matched by name only: a case-insensitive exact
        // comparison with no trimming or normalization. A name that differs by one space is
        // therefore added as a new entry.
        if (!Mortars.Any(x => string.Equals(x.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
        {
            Mortars.Add(item);
        }
    }

    private void EnsureRebar(RebarCatalogItem item)
    {
        if (!Rebars.Any(x => string.Equals(x.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
        {
            Rebars.Add(item);
        }
    }

    private void EnsureRegion(RegionClimateItem item)
    {
        // The first entry stored under a name wins, and presets never overwrite its fields.
        if (!Regions.Any(x => string.Equals(x.RegionName, item.RegionName, StringComparison.OrdinalIgnoreCase)))
        {
            Regions.Add(item);
        }
    }

    /// <summary>
    /// Unlike the concrete presets, this method ends with a save unless save is false. It adds only
    /// names not already present, so rerunning it adds nothing once every name exists.
    /// </summary>
    public void AddStandardGostPresets(bool save = true)
    {
        // 1. Кладочные смеси / Связующие растворы
        EnsureMortar(new MortarCatalogItem
        {
            Name = "Минеральный клей для тонкошовной кладки М10",
            JointType = MortarJointType.ThinBedMineralGlue,
            GradeCode = "М10",
            JointThicknessMm = 2.5,
            CompressiveStrengthMPa = 10.0,
            NormalBondStrengthMPa = 0.20,
            ShearBondStrengthMPa = 0.25,
            FrictionCoefficient = 0.7,
            StiffnessFactor = 1.0,
            MaxAllowedSeismicIntensity = 8,
            ConsumptionPerM2Kg = 3.5,
            Description = "Варианты сейсмической стойкости (ГОСТ 33520-2015). Подходит для стен до 35 см."
        });
        // Presets that share a name with an existing entry are skipped, so values edited in the
        // file stay in place across later preset passes.
        EnsureMortar(new MortarCatalogItem
        {
            Name = "Минеральный клей для тонкошовной кладки М15",
            JointType = MortarJointType.ThinBedMineralGlue,
            GradeCode = "М15",
            JointThicknessMm = 2.5,
            CompressiveStrengthMPa = 15.0,
            NormalBondStrengthMPa = 0.28,
            ShearBondStrengthMPa = 0.34,
            FrictionCoefficient = 0.75,
            StiffnessFactor = 1.05,
            MaxAllowedSeismicIntensity = 9,
            ConsumptionPerM2Kg = 3.8,
            Description = "Улучшенная адгезия и тип бетонных блоков. Высокая устойчивость 8-9 баллов."
        });
        // This foam preset is the only mortar preset that sets FoamMetersPerCan, and its
        // ConsumptionPerM2Kg is zero.
        EnsureMortar(new MortarCatalogItem
        {
            Name = "Строительный пол-урон (ПУ-950/ПУ-1000) клеевая пена",
            JointType = MortarJointType.PolyurethaneFoam,
            GradeCode = "ПУ-950",
            JointThicknessMm = 1.0,
            CompressiveStrengthMPa = 2.5,
            NormalBondStrengthMPa = 0.16,
            ShearBondStrengthMPa = 0.18,
            FrictionCoefficient = 0.55,
            StiffnessFactor = 0.85,
            MaxAllowedSeismicIntensity = 7,
            ConsumptionPerM2Kg = 0.0,
            FoamMetersPerCan = 40.0,
            Description = "Ориентировочные метры кладки. Не требует раскладки раствора. До 7 баллов."
        });
        EnsureMortar(new MortarCatalogItem
        {
            Name = "Кладочный кладочный раствор М75 (1:3)",
            JointType = MortarJointType.CementSandMortar,
            GradeCode = "М75",
            JointThicknessMm = 10.0,
            CompressiveStrengthMPa = 7.5,
            NormalBondStrengthMPa = 0.12,
            ShearBondStrengthMPa = 0.18,
            FrictionCoefficient = 0.70,
            StiffnessFactor = 0.90,
            MaxAllowedSeismicIntensity = 8,
            ConsumptionPerM2Kg = 18.0,
            Description = "Понижающий коэффициент от CORT-геометрии до 8 баллов (ГОСТ 33520-2015)."
        });
        EnsureMortar(new MortarCatalogItem
        {
            Name = "Кладочный раствор М100 (1:2)",
            JointType = MortarJointType.CementSandMortar,
            GradeCode = "М10",
            JointThicknessMm = 10.0,
            CompressiveStrengthMPa = 10.0,
            NormalBondStrengthMPa = 0.15,
            ShearBondStrengthMPa = 0.22,
            FrictionCoefficient = 0.70,
            StiffnessFactor = 0.92,
            MaxAllowedSeismicIntensity = 8,
            ConsumptionPerM2Kg = 18.0,
            Description = "Базовая прочность стыков, арматурные сетки в серединном шве."
        });

        // 2. Армирующие элементы (ГОСТ 34520-1 / ГОСТ 4323 / ГОСТ 31657/31658/31659)
        EnsureRebar(new RebarCatalogItem
        {
            Name = "Арматура АIII 6 мм",
            MaterialKind = RebarMaterialKind.SteelRibbed,
            StandardCode = "ГОСТ 34528",
            DiameterMm = 6.0,
            CrossSectionAreaMm2 = 28.3,
            DesignTensileStrengthMPa = 210.0,
            ShearStirrupStrengthMPa = 170.0,
            ElasticModulusMPa = 200000.0,
            BondEfficiencyFactor = 0.85,
            AllowInBeamsAndSeismicBelt = true,
            WeightKgPerMeter = 0.222,
            Description = "Выпуски узловая стесационка (ширма) из ребристой 6 мм А500С, l = 550 мм."
        });
        // Rebar presets are keyed by Name alone. Two entries with the same diameter but different
        // names, such as a steel bar and a composite bar of 8 mm, are both kept.
        EnsureRebar(new RebarCatalogItem
        {
            Name = "Арматура АIII 8 мм",
            MaterialKind = RebarMaterialKind.SteelRibbed,
            StandardCode = "ГОСТ 34528",
            DiameterMm = 8.0,
            CrossSectionAreaMm2 = 50.3,
            DesignTensileStrengthMPa = 435.0,
            ShearStirrupStrengthMPa = 300.0,
            ElasticModulusMPa = 200000.0,
            BondEfficiencyFactor = 1.0,
            AllowInBeamsAndSeismicBelt = true,
            WeightKgPerMeter = 0.395,
            Description = "Фронтальные элементы армопояса, связи армопояса, хомуты К-270."
        });
        EnsureRebar(new RebarCatalogItem
        {
            Name = "Арматура АIII 10 мм",
            MaterialKind = RebarMaterialKind.SteelRibbed,
            StandardCode = "ГОСТ 34528",
            DiameterMm = 10.0,
            CrossSectionAreaMm2 = 78.5,
            DesignTensileStrengthMPa = 435.0,
            ShearStirrupStrengthMPa = 300.0,
            ElasticModulusMPa = 200000.0,
            BondEfficiencyFactor = 1.0,
            AllowInBeamsAndSeismicBelt = true,
            WeightKgPerMeter = 0.617,
            Description = "Контурные стержни опирания плит, усиленный фронтальный сварной пояс."
        });
        EnsureRebar(new RebarCatalogItem
        {
            Name = "Арматура АIII 12 мм",
            MaterialKind = RebarMaterialKind.SteelRibbed,
            StandardCode = "ГОСТ 34528",
            DiameterMm = 12.0,
            CrossSectionAreaMm2 = 113.1,
            DesignTensileStrengthMPa = 435.0,
            ShearStirrupStrengthMPa = 300.0,
            ElasticModulusMPa = 200000.0,
            BondEfficiencyFactor = 1.0,
            AllowInBeamsAndSeismicBelt = true,
            WeightKgPerMeter = 0.888,
            Description = "Сечения перемычек, лестничных маршей, каркаса защемлени."
        });
        EnsureRebar(new RebarCatalogItem
        {
            Name = "Стержень композитный АСП 8 мм (БСФ)",
            MaterialKind = RebarMaterialKind.FiberglassComposite,
            StandardCode = "ГОСТ 31657",
            DiameterMm = 8.0,
            CrossSectionAreaMm2 = 50.3,
            DesignTensileStrengthMPa = 750.0,
            ShearStirrupStrengthMPa = 150.0,
            ElasticModulusMPa = 50000.0,
            BondEfficiencyFactor = 0.8,
            AllowInBeamsAndSeismicBelt = false,
            WeightKgPerMeter = 0.085,
            Description = "Стекловолоконный композит. Не нагревается, не ломается при морозах до -179/-40 °C."
        });
        EnsureRebar(new RebarCatalogItem
        {
            Name = "Стержень композитный АСП 10 мм (БСФ)",
            MaterialKind = RebarMaterialKind.FiberglassComposite,
            StandardCode = "ГОСТ 31657",
            DiameterMm = 10.0,
            CrossSectionAreaMm2 = 78.5,
            DesignTensileStrengthMPa = 750.0,
            ShearStirrupStrengthMPa = 150.0,
            ElasticModulusMPa = 50000.0,
            BondEfficiencyFactor = 0.8,
            AllowInBeamsAndSeismicBelt = true,
            WeightKgPerMeter = 0.125,
            Description = "Класстерный А400 ГОСТ 31658. В анизоморфном сопротивлении z = 0.2."
        });
        // The mesh and bar presets share the same RebarCatalogItem fields, with MaterialKind
        // telling them apart.
        EnsureRebar(new RebarCatalogItem
        {
            Name = "Сетка 040×40",
            MaterialKind = RebarMaterialKind.SteelWireMesh,
            StandardCode = "ГОСТ 6727",
            DiameterMm = 4.0,
            CrossSectionAreaMm2 = 12.6,
            DesignTensileStrengthMPa = 360.0,
            ShearStirrupStrengthMPa = 250.0,
            ElasticModulusMPa = 200000.0,
            BondEfficiencyFactor = 0.95,
            AllowInBeamsAndSeismicBelt = false,
            WeightKgPerMeter = 0.350,
            Description = "Расчетная линейная плотность стержня в одном слое: 0.08 кг/узел/м"
        });
        EnsureRebar(new RebarCatalogItem
        {
            Name = "Сетка 020×20",
            MaterialKind = RebarMaterialKind.BasaltComposite,
            StandardCode = "ТУ 2296-001-40784004-2002",
            DiameterMm = 2.0,
            CrossSectionAreaMm2 = 15.0,
            DesignTensileStrengthMPa = 600.0,
            ShearStirrupStrengthMPa = 120.0,
            ElasticModulusMPa = 70000.0,
            BondEfficiencyFactor = 0.85,
            AllowInBeamsAndSeismicBelt = false,
            WeightKgPerMeter = 0.090,
            Description = "Штаты лапки с шагом 100×180 и 200×100. Ок. 0.09 кг/ст./м. Прочность 500 МПа max."
        });

        // 3. Климато-сейсмические и ветровые регионы РФ (СП 131.13330.2020 / ГОСТ 31937-2024)
        EnsureRegion(new RegionClimateItem
        {
            RegionName = "Москва и Санкт-Петербург / Ноги",
            SnowZoneCode = "III",
            SnowLoadSgKPa = 1.0,
            WindZoneCode = "I",
            WindLoadW0KPa = 0.38,
            SeismicIntensityBalls = 8,
            DefaultSoilCategory = 2,
            Notes = "Зона проектирования. СП 131.13330.2020."
        });
        // Region names are compared whole, so "Тюмень" and "Тюмень / Ноябрьск" count as two
        // separate regions.
        EnsureRegion(new RegionClimateItem
        {
            RegionName = "Тюмень",
            SnowZoneCode = "III",
            SnowLoadSgKPa = 1.0,
            WindZoneCode = "III",
            WindLoadW0KPa = 0.30,
            SeismicIntensityBalls = 8,
            DefaultSoilCategory = 2,
            Notes = "Столь климат Тюмень. СП 131.13330.2020."
        });
        EnsureRegion(new RegionClimateItem
        {
            RegionName = "Сочи",
            SnowZoneCode = "I",
            SnowLoadSgKPa = 0.5,
            WindZoneCode = "III",
            WindLoadW0KPa = 0.30,
            SeismicIntensityBalls = 7,
            DefaultSoilCategory = 2,
            Notes = "Климатические условия Сочи СП 131.13330."
        });
        EnsureRegion(new RegionClimateItem
        {
            RegionName = "Красноярск",
            SnowZoneCode = "IV",
            SnowLoadSgKPa = 2.0,
            WindZoneCode = "I",
            WindLoadW0KPa = 0.38,
            SeismicIntensityBalls = 6,
            DefaultSoilCategory = 2,
            Notes = "Климатические условия Красноярска СП 131.13330."
        });
        EnsureRegion(new RegionClimateItem
        {
            RegionName = "Тюмень / Ноябрьск",
            SnowZoneCode = "I",
            SnowLoadSgKPa = 1.5,
            WindZoneCode = "I",
            WindLoadW0KPa = 0.38,
            SeismicIntensityBalls = 6,
            DefaultSoilCategory = 2,
            Notes = "Для расчета герметизации стыков в зоне III ДСП изменяйте шаг поправки lambda."
        });
        EnsureRegion(new RegionClimateItem
        {
            RegionName = "Ростов-на-Дону",
            SnowZoneCode = "I",
            SnowLoadSgKPa = 1.5,
            WindZoneCode = "I",
            WindLoadW0KPa = 0.23,
            SeismicIntensityBalls = 5,
            DefaultSoilCategory = 2,
            Notes = "Климатические условия Ростов-на-Дону СП 131.13330."
        });
        EnsureRegion(new RegionClimateItem
        {
            RegionName = "Новосибирск",
            SnowZoneCode = "I",
            SnowLoadSgKPa = 1.5,
            WindZoneCode = "III",
            WindLoadW0KPa = 0.30,
            SeismicIntensityBalls = 6,
            DefaultSoilCategory = 2,
            Notes = "Климатические условия Новосибирска СП 131.13330."
        });
        EnsureRegion(new RegionClimateItem
        {
            RegionName = "Владивосток",
            SnowZoneCode = "III",
            SnowLoadSgKPa = 1.0,
            WindZoneCode = "V",
            WindLoadW0KPa = 0.60,
            SeismicIntensityBalls = 8,
            DefaultSoilCategory = 2,
            Notes = "Климатические условия Владивостока СП 131.13330."
        });
        EnsureRegion(new RegionClimateItem
        {
            RegionName = "Норильск",
            SnowZoneCode = "V",
            SnowLoadSgKPa = 3.0,
            WindZoneCode = "V",
            WindLoadW0KPa = 0.73,
            SeismicIntensityBalls = 9,
            DefaultSoilCategory = 2,
            Notes = "Климатические условия Норильска СП 131.13330."
        });

        // The save writes every collection, including any concrete presets added earlier in the
        // same load. When a read has failed, LoadOrInitializeDefaults passes false here.
        if (save) SaveToDefaultFile();
    }
}
