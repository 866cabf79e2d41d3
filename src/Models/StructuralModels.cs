/*
 * Holds the project-wide structural inputs for a masonry building: climate and seismic loads,
 * floor and roof build-up, bed-joint mortar, horizontal joint rebar and a concrete belt in
 * U-blocks. These are plain get/set properties over private fields with defaults, and setters
 * store values as given without checks. IsCourseBedJointReinforced is the one rule method: it
 * combines HorizontalRebarRule with the belt flag to decide, course by course, whether a bed joint
 * gets rebar. PlaneSlabOverrideItem holds slab settings for one plane and computes its own dead
 * load from slab type and thickness.
 */
using System;

namespace DaltaZo.Models
{
    public class ProjectStructuralSettings
    {
        /// <summary>
        /// Setting SelectedRegionId changes none of these fields, so callers must set the region
        /// name and each load separately.
        /// </summary>
        private string _regionName = "Хабаровский край";
        private double _snowLoadSgKPa = 1.00;
        private double _windLoadW0KPa = 0.38;
        /// <summary>
        /// IsCourseBedJointReinforced does not read this value; only EnableSeismicBeltInUBlocks
        /// affects the belt rule there.
        /// </summary>
        private int _seismicIntensityBalls = 8;
        private int _soilCategory = 2;

        private Guid? _selectedRegionId;

            /// <summary>Идентификатор климатического региона из ClimatePreset (null — ручной ввод).</summary>
            public Guid? SelectedRegionId
            {
                get => _selectedRegionId;
                set => _selectedRegionId = value;
            }

            /// <summary>Название выбранного региона.</summary>
            public string RegionName
            {
                get => _regionName;
                set => _regionName = value;
            }

            /// <summary>Расчетная снеговая нагрузка Sg, кПа.</summary>
            public double SnowLoadSgKPa
            {
                get => _snowLoadSgKPa;
                set => _snowLoadSgKPa = value;
            }

            /// <summary>Базовая ветровая нагрузка w0, кПа.</summary>
            public double WindLoadW0KPa
            {
                get => _windLoadW0KPa;
                set => _windLoadW0KPa = value;
            }

            /// <summary>Расчетная сейсмическая интенсивность, баллов.</summary>
            public int SeismicIntensityBalls
            {
                get => _seismicIntensityBalls;
                set => _seismicIntensityBalls = value;
            }

        /// <summary>Категория грунта.</summary>
        public int SoilCategory
        {
            get => _soilCategory;
            set => _soilCategory = value;
        }

        /// <summary>
        /// These are project-wide floor defaults. PlaneSlabOverrideItem keeps its own copies with
        /// the same defaults (monolithic, 160 mm, 1.5 kPa).
        /// </summary>
        private FloorSlabType _slabType = FloorSlabType.MonolithicConcrete;
        private double _monolithicSlabThicknessMm = 160;
        private double _liveFloorLoadKPa = 1.5;

        public FloorSlabType SlabType
        {
            get => _slabType;
            set => _slabType = value;
        }

        public double MonolithicSlabThicknessMm
        {
            get => _monolithicSlabThicknessMm;
            set => _monolithicSlabThicknessMm = value;
        }

        public double LiveFloorLoadKPa
        {
            get => _liveFloorLoadKPa;
            set => _liveFloorLoadKPa = value;
        }

        /// <summary>
        /// This field has no initializer, so RoofType starts as the zero value of
        /// RoofStructureType.
        /// </summary>
        private RoofStructureType _roofType;
        private double _roofSlopeDegrees = 25.0;
        private double _roofDeadLoadKPa = 0.65;

        public RoofStructureType RoofType
        {
            get => _roofType;
            set => _roofType = value;
        }

        public double RoofSlopeDegrees
        {
            get => _roofSlopeDegrees;
            set => _roofSlopeDegrees = value;
        }

        public double RoofDeadLoadKPa
        {
            get => _roofDeadLoadKPa;
            set => _roofDeadLoadKPa = value;
        }

        // ------ Вяжущие и швы кладки ------
        private Guid? _selectedMortarId;
        /// <summary>
        /// These joint values live independently of MortarCatalogItem; nothing in this class copies
        /// them from the catalog. Their bond defaults (0.20 and 0.25 MPa) differ from the catalog
        /// item defaults (0.18 and 0.24 MPa).
        /// </summary>
        private string _mortarName = "Клей минеральный CERESIT CT 225";
        private MortarJointType _jointType = MortarJointType.ThinBedMineralGlue;
        private double _jointThicknessMm = 2.5;
        private double _normalBondStrengthMPa = 0.20;
        private double _shearBondStrengthMPa = 0.25;
        private double _jointStiffnessFactor = 1.0;

        /// <summary>Идентификатор выбранного вяжущего (строка каталога). null — ручной ввод характеристик.</summary>
        public Guid? SelectedMortarId
        {
            get => _selectedMortarId;
            set => _selectedMortarId = value;
        }

        /// <summary>Название выбранного вяжущего.</summary>
        public string MortarName
        {
            get => _mortarName;
            set => _mortarName = value;
        }

        /// <summary>Тип шва кладки.</summary>
        public MortarJointType JointType
        {
            get => _jointType;
            set => _jointType = value;
        }

        /// <summary>Расчетная толщина горизонтального шва кладки, мм.</summary>
        public double JointThicknessMm
        {
            get => _jointThicknessMm;
            set => _jointThicknessMm = value;
        }

        /// <summary>Расчетное сцепление при нормальном внутреннем сдвиге fR,tn (ΦС), МПа.</summary>
        public double NormalBondStrengthMPa
        {
            get => _normalBondStrengthMPa;
            set => _normalBondStrengthMPa = value;
        }

        /// <summary>Расчетное сцепление при сдвиге от ветра fR,τn (Φсс), МПа.</summary>
        public double ShearBondStrengthMPa
        {
            get => _shearBondStrengthMPa;
            set => _shearBondStrengthMPa = value;
        }

        /// <summary>Поправочный коэффициент ΦжC на нелинейную деформативность шва.</summary>
        public double JointStiffnessFactor
        {
            get => _jointStiffnessFactor;
            set => _jointStiffnessFactor = value;
        }

        /// <summary>
        /// The default rule StandardEvery3rd reinforces courses 0, 3, 6 and so on, subject to the
        /// belt exception in IsCourseBedJointReinforced.
        /// </summary>
        private BedJointRebarRule _horizontalRebarRule = BedJointRebarRule.StandardEvery3rd;
        private Guid? _horizontalRebarId;
        private string _horizontalRebarName = "Арматура стеклопластиковая рифленая д=8";
        /// <summary>
        /// This field has no initializer and starts as the zero value of RebarMaterialKind. Nothing
        /// keeps the kind, name, strength and modulus consistent with each other.
        /// </summary>
        private RebarMaterialKind _horizontalRebarKind;
        private double _horizontalRebarDiameterMm = 8.0;
        private double _horizontalRebarStrengthMPa = 435.0;
        private double _horizontalRebarElasticModulusMPa = 200000.0;
        /// <summary>
        /// These values are stored as given, so a count of zero or less is accepted.
        /// </summary>
        private int _horizontalRebarCountPerRow = 2;
        private double _sillRebarExtensionMm = 500.0;
        private bool _cutGroovesForBedRebar = true;

        /// <summary>Правило армирования горизонтальных швов.</summary>
        public BedJointRebarRule HorizontalRebarRule
        {
            get => _horizontalRebarRule;
            set => _horizontalRebarRule = value;
        }

        /// <summary>Идентификатор стержня горизонтального армирования.</summary>
        public Guid? HorizontalRebarId
        {
            get => _horizontalRebarId;
            set => _horizontalRebarId = value;
        }

        /// <summary>Название и тип горизонтальной арматуры.</summary>
        public string HorizontalRebarName
        {
            get => _horizontalRebarName;
            set => _horizontalRebarName = value;
        }

        public RebarMaterialKind HorizontalRebarKind
        {
            get => _horizontalRebarKind;
            set => _horizontalRebarKind = value;
        }

        public double HorizontalRebarDiameterMm
        {
            get => _horizontalRebarDiameterMm;
            set => _horizontalRebarDiameterMm = value;
        }

        public double HorizontalRebarStrengthMPa
        {
            get => _horizontalRebarStrengthMPa;
            set => _horizontalRebarStrengthMPa = value;
        }

        public double HorizontalRebarElasticModulusMPa
        {
            get => _horizontalRebarElasticModulusMPa;
            set => _horizontalRebarElasticModulusMPa = value;
        }

        /// <summary>Количество стержней в ряду.</summary>
        public int HorizontalRebarCountPerRow
        {
            get => _horizontalRebarCountPerRow;
            set => _horizontalRebarCountPerRow = value;
        }

        /// <summary>Длина раскладки арматуры вдоль подоконного ряда, мм.</summary>
        public double SillRebarExtensionMm
        {
            get => _sillRebarExtensionMm;
            set => _sillRebarExtensionMm = value;
        }

        public bool CutGroovesForBedRebar
        {
            get => _cutGroovesForBedRebar;
            set => _cutGroovesForBedRebar = value;
        }

        /// <summary>
        /// Of the belt settings, IsCourseBedJointReinforced reads only this flag; the concrete and
        /// rebar values are just stored.
        /// </summary>
        private bool _enableSeismicBeltInUBlocks = true;
        private string _beltConcreteClass = "B15";
        private double _beltConcreteCompressiveMPa = 11.5;
        private double _beltConcreteElasticModulusMPa = 27500.0;
        private Guid? _beltLongitudinalRebarId;
        private string _beltRebarName = "Арматура А-500 С д=12";
        private RebarMaterialKind _beltRebarKind;
        private double _beltRebarDiameterMm = 12.0;
        private double _beltRebarStrengthMPa = 435.0;
        private double _beltRebarElasticModulusMPa = 200000.0;
        private int _beltLongitudinalBarCount = 4;
        private double _beltStirrupStepMm = 200.0;
        private double _beltStirrupDiameterMm = 6.0;

        /// <summary>Флаг использования монолитного пояса в теле У-блоков для сейсмостойких конструкций.</summary>
        public bool EnableSeismicBeltInUBlocks
        {
            get => _enableSeismicBeltInUBlocks;
            set => _enableSeismicBeltInUBlocks = value;
        }

        public string BeltConcreteClass
        {
            get => _beltConcreteClass;
            set => _beltConcreteClass = value;
        }

        public double BeltConcreteCompressiveMPa
        {
            get => _beltConcreteCompressiveMPa;
            set => _beltConcreteCompressiveMPa = value;
        }

        public double BeltConcreteElasticModulusMPa
        {
            get => _beltConcreteElasticModulusMPa;
            set => _beltConcreteElasticModulusMPa = value;
        }

        /// <summary>Идентификатор стержня продольного армирования пояса.</summary>
        public Guid? BeltLongitudinalRebarId
        {
            get => _beltLongitudinalRebarId;
            set => _beltLongitudinalRebarId = value;
        }

        public string BeltRebarName
        {
            get => _beltRebarName;
            set => _beltRebarName = value;
        }

        public RebarMaterialKind BeltRebarKind
        {
            get => _beltRebarKind;
            set => _beltRebarKind = value;
        }

        public double BeltRebarDiameterMm
        {
            get => _beltRebarDiameterMm;
            set => _beltRebarDiameterMm = value;
        }

        public double BeltRebarStrengthMPa
        {
            get => _beltRebarStrengthMPa;
            set => _beltRebarStrengthMPa = value;
        }

        public double BeltRebarElasticModulusMPa
        {
            get => _beltRebarElasticModulusMPa;
            set => _beltRebarElasticModulusMPa = value;
        }

        public int BeltLongitudinalBarCount
        {
            get => _beltLongitudinalBarCount;
            set => _beltLongitudinalBarCount = value;
        }

        public double BeltStirrupStepMm
        {
            get => _beltStirrupStepMm;
            set => _beltStirrupStepMm = value;
        }

        public double BeltStirrupDiameterMm
        {
            get => _beltStirrupDiameterMm;
            set => _beltStirrupDiameterMm = value;
        }

        /// <summary>
        /// Проверяет, должен ли быть армирован горизонтальный шов ряда с номером [courseIndex] с учетом правила армирования и сейсмического пояса.
        /// </summary>
        public bool IsCourseBedJointReinforced(int courseIndex, int totalCourses)
        {
            // This check runs before any rule, so index totalCourses - 1 and any higher index
            // return false. With totalCourses of 1 or less, every non-negative index is rejected.
            if (courseIndex >= totalCourses - 1) return false;

            // Спец правило пояса в У-блоках: ряд [courseIndex == totalCourses - 2] несет монолитный пояс
            if (EnableSeismicBeltInUBlocks && HorizontalRebarRule != BedJointRebarRule.EveryCourseSeismic && courseIndex == totalCourses - 2 && totalCourses <= 6)
            {
                // This exception applies only to walls of at most 6 courses and only when the rule
                // is not EveryCourseSeismic. For example, with 5 courses and StandardEvery3rd,
                // course 3 matches 3 % 3 == 0 but returns false here, leaving only course 0
                // reinforced. With 7 courses the check is skipped and course 5 follows the rule (5
                // % 3 = 2, so false).
                return false; // В этом ряду вместо арматуры шва будет монолитный пояс
            }

            // Every2ndCourse gives courses 0, 2, 4 and so on, and SillsAndFirstOnly returns true
            // only for course 0 because this method has no sill data. A negative courseIndex
            // passes the first check, and since C# remainders keep the sign, -3 % 3 is 0 and can
            // return true.
            switch (HorizontalRebarRule)
            {
                case BedJointRebarRule.None: return false;
                case BedJointRebarRule.SillsAndFirstOnly: return courseIndex == 0;
                case BedJointRebarRule.EveryCourseSeismic: return true;
                case BedJointRebarRule.Every2ndCourse: return courseIndex % 2 == 0;
                case BedJointRebarRule.StandardEvery3rd: return courseIndex % 3 == 0;
                // Any enum value not listed above falls back to reinforcing course 0 only.
                default: return courseIndex == 0;
            }
        }

        /// <summary>
        /// The copy is shallow, but every field is a value type, nullable Guid or immutable string,
        /// so changing the copy never affects the original.
        /// </summary>
        public ProjectStructuralSettings Clone()
        {
            return (ProjectStructuralSettings)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// PlaneId has no initializer, so it is Guid.Empty until it is set.
    /// </summary>
    public class PlaneSlabOverrideItem
    {
        public Guid PlaneId { get; set; }
        public FloorSlabType SlabType { get; set; } = FloorSlabType.MonolithicConcrete;
        public double SlabThicknessMm { get; set; } = 160.0;
        public double LiveLoadKPa { get; set; } = 1.5;

        /// <summary>
        /// Returns a dead load in kPa as a thickness-proportional term plus a fixed add-on chosen
        /// by slab type. There is no upper clamp, so the load grows linearly with thickness.
        /// </summary>
        public double CalculateDeadLoadKPa()
        {
            // Thickness is clamped to at least 20 mm, so zero, negative or tiny values give the 20
            // mm result; for monolithic that is 0.02 × 25 + 0.75 = 1.25.
            double tMm = Math.Max(20, SlabThicknessMm);
            double tM = tMm / 1000.0;
            // With the 160 mm default, monolithic gives 0.16 × 25 + 0.75 = 4.75, hollow-core gives
            // 0.16 / 0.22 × 3.2 + 0.75 ≈ 3.08, wooden beams give 0.16 / 0.20 × 1.5 + 0.45 = 1.65
            // and light steel gives 0.16 / 0.18 × 0.9 + 0.3 = 1.10. Any unlisted type returns 2.8
            // whatever the thickness.
            return SlabType switch
            {
                FloorSlabType.MonolithicConcrete => (tM * 25.0) + 0.75,
                FloorSlabType.HollowCoreSlabs => (tM / 0.22 * 3.2) + 0.75,
                FloorSlabType.WoodenBeams => (tM / 0.20 * 1.5) + 0.45,
                FloorSlabType.LightSteelOrTruss => (tM / 0.18 * 0.9) + 0.3,
                _ => 2.8
            };
        }
    }
}
