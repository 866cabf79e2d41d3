/*
 * Describes one wall plane, with its name, origin in 3D space, local axes and display flags, and
 * raises PropertyChanged for bound UI. ElevationZ and DisplayTitle have no storage of their own.
 * Both are computed from _origin, and DisplayTitle also reads _name, so the Name, Origin,
 * RelationMode and ElevationZ setters also announce these computed names. Normal, AxisX, AxisY and
 * ParentPlaneId are plain auto-properties that raise no notification. Each notifying setter stays
 * silent when the new value equals the stored one.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows.Media.Media3D;

namespace DaltaZo.Models
{
    /// <summary>
    /// 一つの壁平面（ローカル3D平面）を表すモデル
    /// </summary>
    public class PlaneModel : INotifyPropertyChanged
    {
        /// <summary>プロパティ変更の通知ハンドラ</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>プロパティ変更を通知する</summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // Callers pass explicit nameof values for dependent names. When the argument is
            // omitted, CallerMemberName fills in the calling member's name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// 一意のID
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        private string _name = "新規平面";
        /// <summary>
        /// 平面のローカル表示名 (例: 「1FL平面」)
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                // DisplayTitle embeds Name, so both are announced after a real change.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                    OnPropertyChanged(nameof(DisplayTitle));
                }
            }
        }

        private Point3D _origin = new Point3D(0, 0, 0);
        /// <summary>
        /// 平面の原点座標（w3d空間内での絶対座標、メートル単位）。
        /// <para>
        /// <c>Z</c> はFL平面の高さ。
        /// </para>
        /// </summary>
        public Point3D Origin
        {
            get => _origin;
            set
            {
                // Point3D inequality compares X, Y and Z. Any change re-announces ElevationZ and
                // DisplayTitle, even when only X or Y moved.
                if (_origin != value)
                {
                    _origin = value;
                    OnPropertyChanged(nameof(Origin));
                    OnPropertyChanged(nameof(ElevationZ));
                    OnPropertyChanged(nameof(DisplayTitle));
                }
            }
        }

        /// <summary>
        /// FL平面の高さ Z (m)。<c>Origin.Z</c> に対する名前付きアクセサで、別フィールドではない。
        /// </summary>
        [JsonIgnore]
        public double ElevationZ
        {
            // The value is rounded to one decimal with the default to-even rule, so Z 2.96 reads
            // as 3.0 and Z 0.25 reads as 0.2.
            get => Math.Round(_origin.Z, 1);
            set
            {
                // Writes within 0.05 of the current Z are ignored, so 3.04 against 3.0 changes
                // nothing. A larger change rebuilds _origin with the same X and Y. Because the
                // field is written directly, the Origin notifications the Origin setter would
                // raise are raised here by hand.
                if (Math.Abs(_origin.Z - value) > 0.05)
                {
                    _origin = new Point3D(_origin.X, _origin.Y, value);
                    OnPropertyChanged(nameof(ElevationZ));
                    OnPropertyChanged(nameof(Origin));
                    OnPropertyChanged(nameof(DisplayTitle));
                }
            }
        }

        private PlaneRelationMode _relationMode;
        /// <summary>
        /// 他の平面に対する関係モード（自身が親か、親の天井を参照するか等）
        /// </summary>
        public PlaneRelationMode RelationMode
        {
            get => _relationMode;
            set
            {
                // DisplayTitle is re-announced as well, so title bindings refresh whenever the
                // mode changes.
                if (_relationMode != value)
                {
                    _relationMode = value;
                    OnPropertyChanged(nameof(RelationMode));
                    OnPropertyChanged(nameof(DisplayTitle));
                }
            }
        }

        /// <summary>
        /// 親平面のID（パラペット等を属させるためのネスト構造用）
        /// </summary>
        public Guid? ParentPlaneId { get; set; }

        private bool _isAutoElevation;
        /// <summary>
        /// 面高が自動で決定されるかどうかのフラグ
        /// </summary>
        public bool IsAutoElevation
        {
            get => _isAutoElevation;
            set
            {
                // Only this flag's own name is raised, and no computed property reads it.
                if (_isAutoElevation != value)
                {
                    _isAutoElevation = value;
                    OnPropertyChanged(nameof(IsAutoElevation));
                }
            }
        }

        /// <summary>
        /// This flag is enabled by default, as are the two display flags below.
        /// </summary>
        private bool _useRalmebexLevelingCourse = true;
        /// <summary>
        /// RALMEBEX 本体メンテホール脚注の自動適用を有効/無効にするフラグ。
        /// </summary>
        public bool UseRalmebexLevelingCourse
        {
            get => _useRalmebexLevelingCourse;
            set
            {
                if (_useRalmebexLevelingCourse != value)
                {
                    _useRalmebexLevelingCourse = value;
                    OnPropertyChanged(nameof(UseRalmebexLevelingCourse));
                }
            }
        }

        private bool _isVisibleIn3D = true;
        /// <summary>
        /// 平面の 3D 上の表示/非表示フラグ
        /// </summary>
        public bool IsVisibleIn3D
        {
            get => _isVisibleIn3D;
            set
            {
                if (_isVisibleIn3D != value)
                {
                    _isVisibleIn3D = value;
                    OnPropertyChanged(nameof(IsVisibleIn3D));
                }
            }
        }

        private bool _showUnderlayIn2D = true;
        /// <summary>
        /// 下層レベルの2D下図表示を有効にするかどうかのフラグ
        /// </summary>
        public bool ShowUnderlayIn2D
        {
            get => _showUnderlayIn2D;
            set
            {
                if (_showUnderlayIn2D != value)
                {
                    _showUnderlayIn2D = value;
                    OnPropertyChanged(nameof(ShowUnderlayIn2D));
                }
            }
        }

        /// <summary>
        /// このローカル平面自体の向き（法線ベクトル N_local）
        /// </summary>
        public Vector3D Normal { get; set; } = new Vector3D(0, 0, 1);

        /// <summary>
        /// このローカル平面内で定義される「左右X」の単位ベクトル A_local
        /// </summary>
        public Vector3D AxisX { get; set; } = new Vector3D(1, 0, 0);

        /// <summary>
        /// このローカル平面内で定義される「天地方向・奥行Y」の単位ベクトル B_local
        /// </summary>
        public Vector3D AxisY { get; set; } = new Vector3D(0, 1, 0);

        /// <summary>
        /// UIのコンボボックスに表示する平面ヘッダー・ラベル文字列
        /// </summary>
        [JsonIgnore]
        public string DisplayTitle
        {
            get
            {
                // The title uses the rounded ElevationZ. A plane named 1FL平面 with Z 3.04 gives
                // "1FL平面 (上階層3.00m)". Z 0.04 rounds to 0.0, which is not above zero, so the title
                // shows 地階層.
                string modeStr = ElevationZ > 0 ? "上階層" : "地階層";
                return $"{Name} ({modeStr}{ElevationZ:F2}m)";
            }
        }

        /// <summary>Level of the plane's bottom.</summary>
        [JsonIgnore]
        public double BottomLevelMm => ElevationZ;
    }
}
