/*
 * Holds one wall opening's type, door classification and dimensions as an observable object for
 * data binding. The door checks, the label and Position are computed on each read from Type,
 * DoorKind, Width and DistanceFromStart, so the setters of Type, DoorKind and Width raise change
 * notifications for the computed names that depend on them. Every setter goes through SetProperty,
 * so writing the value already stored raises nothing.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DaltaZo.Models
{
    /// <summary>
    /// 開口部モデル
    /// </summary>
    public partial class OpeningModel : ObservableObject
    {
        /// <summary>
        /// 一意のID
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        private OpeningType _type;

        /// <summary>
        /// 開口部のタイプ（窓、ドア、ゲート、空き）
        /// </summary>
        public OpeningType Type
        {
            get => _type;
            set
            {
                // SetProperty returns true only when the stored value actually changed. IsDoor is
                // announced only here because neither DoorKind nor Width feeds it.
                if (SetProperty(ref _type, value))
                {
                    OnPropertyChanged(nameof(IsDoor));
                    OnPropertyChanged(nameof(TypeName));
                    OnPropertyChanged(nameof(IsDoubleLeafDoor));
                    OnPropertyChanged(nameof(IsAsymmetricDoubleDoor));
                }
            }
        }

        private DoorKind _doorKind = DoorKind.Interior;

        /// <summary>
        /// ドアの分類
        /// </summary>
        public DoorKind DoorKind
        {
            get => _doorKind;
            set
            {
                // The index wrapper, the label and both double-door checks all read DoorKind, so
                // bound controls are told to refresh them together.
                if (SetProperty(ref _doorKind, value))
                {
                    OnPropertyChanged(nameof(DoorKindIndex));
                    OnPropertyChanged(nameof(TypeName));
                    OnPropertyChanged(nameof(IsDoubleLeafDoor));
                    OnPropertyChanged(nameof(IsAsymmetricDoubleDoor));
                }
            }
        }

        /// <summary>
        /// 分類コンボボックス (0=室内 / 1=バルコニー / 2=その他) との双方向バインド用ラッパー
        /// </summary>
        public int DoorKindIndex
        {
            get => (int)DoorKind;
            set
            {
                // Out-of-range combo box input is pinned before the cast, so 5 becomes 2 and -1
                // becomes 0. Assigning through DoorKind then raises that property's notifications.
                int clamped = Math.Clamp(value, 0, 2);
                DoorKind = (DoorKind)clamped;
            }
        }

        /// <summary>ドアタイプ判定用ヘルパー</summary>
        public bool IsDoor => Type == OpeningType.Door;

        /// <summary>
        /// 折れ戸タイプ判定用ヘルパー（引違い扱いとなる 1200mm 以上）
        /// </summary>
        public bool IsDoubleLeafDoor => IsDoor && Width >= 1200.0;

        /// <summary>
        /// 非対称（吹き違い）引違い設計の判定用ヘルパー
        /// (1200mm 以上 1450mm 未満の引違い寸法)
        /// </summary>
        public bool IsAsymmetricDoubleDoor
        {
            get
            {
                if (!IsDoor) return false;
                // Only Interior doors qualify. A balcony or other door between 1200 and 1450 falls
                // back to the plain double-leaf form.
                if ((int)DoorKind != (int)global::DaltaZo.Models.DoorKind.Interior) return false;
                return Width >= 1200.0 && Width < 1450.0;
            }
        }

        /// <summary>
        /// 開口部の表示ラベル
        /// </summary>
        public string TypeName
        {
            get
            {
                // Window labels key on Width alone: 1700 gives the four-pane sash, 1690 gives
                // sliding, and exactly 1000 or less gives crescent because the test is strictly
                // greater than 1000.
                return Type switch
                {
                    OpeningType.Window => Width >= 1700.0 ? "窓 (サッシ4連)" : (Width > 1000.0 ? "窓 (引き違い戸)" : "窓 (クレセント)"),
                    OpeningType.Door => GetDoorTypeName(),
                    OpeningType.Gate => "ゲート (新設駐車場等)",
                    OpeningType.Empty => "空き (設備穴などのむき出し)",
                    _ => "なし"
                };
            }
        }

        private string GetDoorTypeName()
        {
            string kind = DoorKind switch
            {
                global::DaltaZo.Models.DoorKind.Interior => "室内ドア",
                global::DaltaZo.Models.DoorKind.Balcony => "バルコニードア",
                _ => "玄関ドア"
            };
            // The form is chosen in order. Under 1200 it is single swing. From 1200 the asymmetric
            // check decides: Interior 1260 gives 引違い(非対称), while Interior 1690 or Balcony 1260
            // gives 引違い/折れ戸.
            string form = !IsDoubleLeafDoor
                ? "片開き"
                : (IsAsymmetricDoubleDoor ? "引違い(非対称)" : "引違い/折れ戸");
            return kind + " (" + form;
        }

        private double _width;

        /// <summary>
        /// 開口幅 (mm) - 1260, 1690, 2135, 730等
        /// </summary>
        public double Width
        {
            get => _width;
            set
            {
                // Width feeds the window label and both double-door checks, so they are
                // re-announced whenever it changes.
                if (SetProperty(ref _width, value))
                {
                    OnPropertyChanged(nameof(TypeName));
                    OnPropertyChanged(nameof(IsDoubleLeafDoor));
                    OnPropertyChanged(nameof(IsAsymmetricDoubleDoor));
                }
            }
        }

        private double _height;

        /// <summary>
        /// 開口高さ (mm1800 / 1892など)
        /// </summary>
        public double Height
        {
            get => _height;
            // No computed property reads Height, so only its own name is raised.
            set => SetProperty(ref _height, value);
        }

        private double _elevation = 0.0;

        /// <summary>
        /// 開口の足元レベル(建築内法高さ、mm) - 開口下端が建築FL + Elevation にあることを示す。
        /// </summary>
        public double Elevation
        {
            get => _elevation;
            set => SetProperty(ref _elevation, value);
        }

        private double _distanceFromStart = 0.0;

        /// <summary>
        /// 親線の始点節点から開口芯までの水平距離 (mm)。
        /// </summary>
        public double DistanceFromStart
        {
            get => _distanceFromStart;
            // Position adds half the Width to this value, so 500 with Width 730 gives 865.
            // Position is computed on read and left out of JSON.
            set => SetProperty(ref _distanceFromStart, value);
        }

        /// <summary>Centre of the opening along the wall.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public double Position => DistanceFromStart + Width / 2.0;

        /// <summary>Sideways reach of the drawn door leaf; its sign sets the side the door swings to.</summary>
        public double DoorSwingMm { get; set; }
    }
}
