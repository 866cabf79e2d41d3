/*
 * Models one plan line as a bindable object: a wall of blocks, a balcony railing or an auxiliary
 * construction line between two nodes, with an optional arc bulge and a list of openings. Only
 * ids, settings and openings are saved to JSON. The node and plane references are excluded from
 * JSON and must be attached before any geometry is available; until then lengths, heights above
 * the plane and arc values fall back to zero or defaults. Setters normalize their input, update
 * fields that depend on it and raise change notifications for every computed property that reads
 * them. Changes to an arc's thickness, alignment, sagitta or radius are first checked against
 * every opening; a failing check shows a warning box and re-notifies the old value instead of
 * storing the new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Services;

namespace DaltaZo.Models;

/// <summary>
/// Notifications are raised by hand. A computed property refreshes in bindings only if its name
/// appears in one of the notify lists below, such as NotifyCourseHeightLayoutChanged or
/// NotifyArcChordAndLayoutDimensions, so a new dependent property needs its name added there.
/// </summary>
public class LineModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// When no name is passed, CallerMemberName fills in the calling property's name. Several calls
    /// pass string literals instead of nameof, which the compiler does not check, so renaming those
    /// properties means editing the literals by hand.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// A new Guid is assigned on construction; JSON deserialization overwrites it with the stored
    /// value.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Mark { get; set; } = string.Empty;
    /// <summary>
    /// Links to the plane and nodes are stored only as ids, because the object references below are
    /// not serialized.
    /// </summary>
    public Guid PlaneId { get; set; }
    public Guid StartNodeId { get; set; }
    public Guid EndNodeId { get; set; }

    /// <summary>
    /// Null after loading until other code attaches the plane; BaseElevationZ then reads 0.
    /// </summary>
    [JsonIgnore]
    public PlaneModel? Plane { get; set; }

    /// <summary>
    /// With either node null, Length, ChordLength and MidPoint give zero or a default point, and no
    /// arc metrics can be built.
    /// </summary>
    [JsonIgnore]
    public NodeModel? StartNode { get; set; }

    [JsonIgnore]
    public NodeModel? EndNode { get; set; }
    
    [JsonIgnore]
    public ObservableCollection<NodeModel> AttachedNodes { get; } = new();
    
    /// <summary>
    /// Openings are serialized. They are cleared when the line turns into a railing and moved
    /// proportionally when an arc change alters the span.
    /// </summary>
    public ObservableCollection<OpeningModel> Openings { get; set; } = new();

    [JsonIgnore]
    public double Length
    {
        get
        {
            if (StartNode == null || EndNode == null) return 0;
            double dX = EndNode.X - StartNode.X;
            double dY = EndNode.Y - StartNode.Y;
            return Math.Round(Math.Sqrt(dX * dX + dY * dY), 0);
        }
        set
        {
            // The setter keeps StartNode in place and slides EndNode along the current direction.
            // It does nothing without both nodes, for a value of zero or less, or for a change of
            // 0.1 or less.
            if (StartNode == null || EndNode == null || value <= 0) return;
            double dX = EndNode.X - StartNode.X;
            double dY = EndNode.Y - StartNode.Y;
            double currentLength = Math.Sqrt(dX * dX + dY * dY);
            
            // A chord of 0.01 or shorter has no usable direction, so it cannot be stretched.
            // Worked example: start (0,0), end (300,400), value 1000 gives a unit direction of
            // (0.6,0.8) and a new end at (600,800).
            if (currentLength > 0.01 && Math.Abs(currentLength - value) > 0.1)
            {
                EndNode.X = Math.Round(StartNode.X + (dX / currentLength) * value, 0);
                EndNode.Y = Math.Round(StartNode.Y + (dY / currentLength) * value, 0);
                
                // The field is written directly rather than through FixedLengthValue, whose setter
                // would call back into Length.
                if (IsFixedLength)
                {
                    _fixedLengthValue = value;
                    OnPropertyChanged(nameof(FixedLengthValue));
                }

                OnPropertyChanged(nameof(Length));
                NotifyArcChordAndLayoutDimensions();
            }
        }
    }

    private bool _isFixedLength;
    /// <summary>
    /// When the flag is switched on while no fixed value is stored (below 0.1), the current rounded
    /// Length is captured. The FixedLengthValue setter then sees no difference and leaves the nodes
    /// alone.
    /// </summary>
    public bool IsFixedLength
    {
        get => _isFixedLength;
        set
        {
            _isFixedLength = value;
            if (value && FixedLengthValue < 0.1)
            {
                FixedLengthValue = Length;
            }

            OnPropertyChanged(nameof(IsFixedLength));
        }
    }

    private double _fixedLengthValue;
    /// <summary>
    /// Storing a fixed value while the flag is on moves EndNode through the Length setter when the
    /// value differs from the rounded Length by more than 0.1. A value of zero or less is stored,
    /// but the Length setter ignores it.
    /// </summary>
    public double FixedLengthValue
    {
        get => _fixedLengthValue;
        set
        {
            _fixedLengthValue = value;
            OnPropertyChanged(nameof(FixedLengthValue));
            
            if (IsFixedLength && Math.Abs(Length - value) > 0.1)
            {
                Length = value;
            }
        }
    }

    /// <summary>
    /// The cached value holds the last masonry thickness of at least 150, so leaving railing mode
    /// can restore it.
    /// </summary>
    private WallBlockSystem _blockSystem = WallBlockSystem.Ralmebex;
    private double _cachedStraightRalmebexThickness;

    public WallBlockSystem BlockSystem
    {
        get => _blockSystem;
        // Steps run in a set order. Any height-leveling course is dropped, then thickness is
        // swapped for railing transitions using the previous system, and only then is the catalog
        // check run. That check may still replace the thickness with the catalog's first entry.
        set
        {
            if (_blockSystem != value)
            {
                var previous = _blockSystem;
                _blockSystem = value;
                // A RALMEBEX height-leveling course only exists for RALMEBEX walls, so its height is dropped
                // for any other system.
                if (_blockSystem != WallBlockSystem.Ralmebex && _ralmebexHeightLevelingCourseHeight > 0.1)
                {
                    _ralmebexHeightLevelingCourseHeight = 0;
                    OnPropertyChanged(nameof(RalmebexHeightLevelingCourseHeight));
                }

                SyncThicknessForBalconyRailingTransitions(previous, value);
                OnPropertyChanged(nameof(BlockSystem));
                OnPropertyChanged(nameof(BlockSystemIndex));
                ValidateThicknessFromCatalog();
            }
        }
    }

    [JsonIgnore]
    public int BlockSystemIndex
    {
        // The getter returns the enum's underlying value. The setter maps 1 to Ralmebex, 2 to
        // BalconyRailing and any other integer to MegaBlock.
        get => (int)_blockSystem;
        set
        {
            var newValue = value switch
            {
                1 => WallBlockSystem.Ralmebex,
                2 => WallBlockSystem.BalconyRailing,
                _ => WallBlockSystem.MegaBlock
            };
            if (_blockSystem != newValue)
                BlockSystem = newValue;
        }
    }
    
    /// <summary>
    /// A new list is built on each read. Railings get a copy of the fixed railing thicknesses;
    /// other systems get the catalog's list for the current BlockSystem.
    /// </summary>
    [JsonIgnore]
    public List<double> AvailableThicknesses =>
        IsBalconyRailing
            ? AvailableRailingThicknesses.ToList()
            : BlockCatalogService.Instance.GetAvailableWallThicknesses(BlockSystem);
    
    [JsonIgnore]
    public List<double> AvailableRalmebex300CourseHeights
        => BlockCatalogService.Instance.GetAvailableRalmebexSideCourseHeights(Thickness);

    /// <summary>
    /// True only for a Ralmebex wall within 1 mm of 300 for which the catalog offers more than one
    /// course height, that is, when there is a height to choose.
    /// </summary>
    [JsonIgnore]
    public bool IsRalmebex300Wall => BlockSystem == WallBlockSystem.Ralmebex && Math.Abs(Thickness - 300.0) < 1.0
                                && AvailableRalmebex300CourseHeights.Count > 1;

    private double _ralmebex300CourseHeight = ProjectConstants.RalmebexFlatCourseHeight;

    public double Ralmebex300CourseHeight
    {
        get => _ralmebex300CourseHeight;
        set
        {
            // Non-positive input falls back to the flat RALMEBEX course height. Other values are
            // rounded to 0.1.
            var normalized = value > 0 ? Math.Round(value, 1) : ProjectConstants.RalmebexFlatCourseHeight;
            // A change of 0.1 or less after rounding is ignored, and so is re-entering the current
            // value.
            if (Math.Abs(_ralmebex300CourseHeight - normalized) > 0.1)
            {
                _ralmebex300CourseHeight = normalized;
                // Any height-leveling course is cleared whenever the main course height changes.
                if (_ralmebexHeightLevelingCourseHeight > 0.1)
                {
                    _ralmebexHeightLevelingCourseHeight = 0;
                    OnPropertyChanged(nameof(RalmebexHeightLevelingCourseHeight));
                }

                OnPropertyChanged(nameof(Ralmebex300CourseHeight));
                NotifyCourseHeightLayoutChanged();
            }
        }
    }

    [JsonIgnore]
    private double PreferredRalmebexCourseHeight
    {
        get
        {
            // Any wall other than a 300 mm (within 1 mm) RALMEBEX wall passes 0.
            if (BlockSystem != WallBlockSystem.Ralmebex || Math.Abs(Thickness - 300.0) >= 1.0)
                return 0;
            return _ralmebex300CourseHeight > 0 ? _ralmebex300CourseHeight : ProjectConstants.RalmebexFlatCourseHeight;
        }
    }

    /// <summary>
    /// Обычный тип блока по высоте (высота каждого ряда, кроме верхнего).
    /// </summary>
    [JsonIgnore]
    public double UnitCourseHeight
    {
        // A railing counts as a single course whose height is the railing height. Every other wall
        // asks the catalog, using system, thickness and the preferred Ralmebex height.
        get
        {
            if (IsBalconyRailing)
                return RailingHeight;

            return BlockCatalogService.Instance.GetCourseHeightForWall(BlockSystem, Thickness, PreferredRalmebexCourseHeight);
        }
    }

    [JsonIgnore]
    public double TopCourseHeight
    {
        get
        {
            // Only a RALMEBEX wall with at least two courses can have a top course that differs from
            // the others.
            if (BlockSystem != WallBlockSystem.Ralmebex || CourseCount < 2)
                return UnitCourseHeight;

            // The catalog receives the unit height and returns the height of the last course.
            return BlockCatalogService.Instance.GetTopCourseHeightForWall(BlockSystem, Thickness, UnitCourseHeight);
        }
    }

    [JsonIgnore]
    public string CourseHeightDisplayText
    {
        // Heights that differ by 0.5 or less count as equal, so no top part is shown. With a
        // height-leveling course, the top part is added only for thickness of 250 or more, where
        // the leveling course sits below a separate top course.
        get
        {
            if (IsBalconyRailing)
            {
                return $"h/р {RailingHeight:0} мм";
            }

            if (HasRalmebexHeightLevelingCourse)
            {
                if (Math.Abs(TopCourseHeight - UnitCourseHeight) > 0.5 && Thickness >= 250.0)
                {
                    return $"h/р {UnitCourseHeight:0} мм + доборный {RalmebexHeightLevelingCourseHeight:0} мм (верх {TopCourseHeight:0} мм)";
                }

                return $"h/р {UnitCourseHeight:0} мм + доборный {RalmebexHeightLevelingCourseHeight:0} мм";
            }

            if (Math.Abs(TopCourseHeight - UnitCourseHeight) > 0.5)
            {
                return $"h/р {UnitCourseHeight:0} мм (верх {TopCourseHeight:0} мм)";
            }

            return $"h/р {UnitCourseHeight:0} мм";
        }
    }

    /// <summary>
    /// This is the shared refresh after thickness, course height or leveling height changes. It
    /// also refreshes the arc texts, because face radii and warnings depend on thickness and
    /// system.
    /// </summary>
    private void NotifyCourseHeightLayoutChanged()
    {
        NotifyArcChordAndLayoutDimensions();
        OnPropertyChanged(nameof(IsRalmebex300Wall));
        OnPropertyChanged(nameof(AvailableRalmebex300CourseHeights));
        OnPropertyChanged("RalmebexHeightLevelingCourseSlotHeight");
        OnPropertyChanged(nameof(UnitCourseHeight));
        OnPropertyChanged(nameof(TopCourseHeight));
        OnPropertyChanged(nameof(CourseHeightDisplayText));
        OnPropertyChanged("RalmebexMainCourseHeightsSummary");
        OnPropertyChanged(nameof(Height));
        OnPropertyChanged("RalmebexHeightPlannerSummary");
    }

    /// <summary>
    /// Проверяет, совместима ли текущая толщина с доступными толщинами каталога.
    /// </summary>
    public void ValidateThicknessFromCatalog()
    {
        var available = AvailableThicknesses;
        // Raised before the thickness may change, so a bound list holds the new options when
        // Thickness is re-notified.
        OnPropertyChanged(nameof(AvailableThicknesses));

        if (available.Count > 0 && !available.Any(t => Math.Abs(t - Thickness) < 0.5))
        {
            _thickness = IsBalconyRailing
                ? DefaultBalconyRailingThicknessMm
                : available[0];
        }

        // This is the same course-height check as in the Thickness setter. A 300 mm Ralmebex wall
        // whose stored course height is not offered for that thickness takes the first offered
        // height.
        if (BlockSystem == WallBlockSystem.Ralmebex && Math.Abs(_thickness - 300.0) < 1.0)
        {
            var courseHeights = AvailableRalmebex300CourseHeights;
            // For a 300 mm RALMEBEX wall, a course height not offered for that thickness is reset to
            // the first offered one.
            if (courseHeights.Count > 0 && !courseHeights.Any(h => Math.Abs(h - _ralmebex300CourseHeight) < 0.5))
            {
                _ralmebex300CourseHeight = courseHeights[0];
                OnPropertyChanged(nameof(Ralmebex300CourseHeight));
            }
        }

        // Raised on every call, even when nothing changed.
        OnPropertyChanged(nameof(Thickness));
        NotifyCourseHeightLayoutChanged();
    }
    
    private double _thickness = ProjectConstants.DefaultWallThickness;
    public double Thickness
    {
        get => _thickness;
        set
        {
            // Changes of 0.01 or less and values of zero or less are ignored. The new value is not
            // checked against the catalog here; only ValidateThicknessFromCatalog does that.
            if (Math.Abs(_thickness - value) > 0.01 && value > 0)
            {
                bool revert = false;
                // For an arc wall with openings, every opening is checked with the new thickness
                // before the value is stored. On failure a warning box is shown and the old value
                // is re-notified, so the bound editor shows it again.
                ApplyThicknessChangeSideEffects(value, _alignment, ref revert);
                if (revert)
                {
                    OnPropertyChanged(nameof(Thickness));
                    return;
                }

                _thickness = value;

                // A height-leveling course set for the previous thickness is cleared.
                if (_ralmebexHeightLevelingCourseHeight > 0.1)
                {
                    _ralmebexHeightLevelingCourseHeight = 0;
                    OnPropertyChanged(nameof(RalmebexHeightLevelingCourseHeight));
                }

                if (BlockSystem == WallBlockSystem.Ralmebex && Math.Abs(_thickness - 300.0) < 1.0)
                {
                    var courseHeights = AvailableRalmebex300CourseHeights;
                    if (courseHeights.Count > 0 && !courseHeights.Any(h => Math.Abs(h - _ralmebex300CourseHeight) < 0.5))
                    {
                        _ralmebex300CourseHeight = courseHeights[0];
                        OnPropertyChanged(nameof(Ralmebex300CourseHeight));
                    }
                }

                OnPropertyChanged(nameof(Thickness));
                NotifyCourseHeightLayoutChanged();
            }
        }
    }

    private int _courseCount = ProjectConstants.DefaultCourseCount;
    public int CourseCount
    {
        get => _courseCount;
        set
        {
            // Zero, negative and unchanged counts are ignored. The height-related notifications
            // match NotifyCourseHeightLayoutChanged minus the arc ones.
            if (_courseCount != value && value > 0)
            {
                _courseCount = value;
                OnPropertyChanged(nameof(CourseCount));
                OnPropertyChanged(nameof(UnitCourseHeight));
                OnPropertyChanged(nameof(TopCourseHeight));
                OnPropertyChanged(nameof(CourseHeightDisplayText));
                OnPropertyChanged("RalmebexMainCourseHeightsSummary");
                OnPropertyChanged(nameof(Height));
                OnPropertyChanged("RalmebexHeightPlannerSummary");
            }
        }
    }

    private double _levelingCourseHeight;
    public double LevelingCourseHeight
    {
        get => _levelingCourseHeight;
        set
        {
            // Zero or negative input clears the bottom leveling course; other values are rounded
            // to 0.1. Differences of 0.1 or less are ignored.
            var normalized = value > 0 ? Math.Round(value, 1) : 0;
            if (Math.Abs(_levelingCourseHeight - normalized) > 0.1)
            {
                _levelingCourseHeight = normalized;
                OnPropertyChanged(nameof(LevelingCourseHeight));
                OnPropertyChanged("RalmebexLevelingCourseSlotHeight");
                OnPropertyChanged(nameof(Height));
                OnPropertyChanged("RalmebexHeightPlannerSummary");
            }
        }
    }

    /// <summary>
    /// The bottom leveling course applies only to MegaBlock walls with a height above 1.0.
    /// GetCourseBlockSystem reports that course as Ralmebex.
    /// </summary>
    [JsonIgnore]
    public bool HasRalmebexLevelingCourse => _levelingCourseHeight > 1.0 && _blockSystem == WallBlockSystem.MegaBlock;

    private double _ralmebexHeightLevelingCourseHeight;

    public double RalmebexHeightLevelingCourseHeight
    {
        get => _ralmebexHeightLevelingCourseHeight;
        set
        {
            // Same normalization as LevelingCourseHeight; 0 removes the height-leveling course.
            var normalized = value > 0 ? Math.Round(value, 1) : 0;
            if (Math.Abs(_ralmebexHeightLevelingCourseHeight - normalized) > 0.1)
            {
                _ralmebexHeightLevelingCourseHeight = normalized;
                OnPropertyChanged(nameof(RalmebexHeightLevelingCourseHeight));
                NotifyCourseHeightLayoutChanged();
            }
        }
    }

    /// <summary>
    /// The course also needs at least two courses and a Ralmebex wall. BlockSystem, Thickness and
    /// Ralmebex300CourseHeight changes reset the height to 0.
    /// </summary>
    [JsonIgnore]
    public bool HasRalmebexHeightLevelingCourse =>
        _ralmebexHeightLevelingCourseHeight > 1.0
        && _blockSystem == WallBlockSystem.Ralmebex
        && _courseCount >= 2;

    /// <summary>
    /// Индекс доборного ряда (последний для 200 мм, предпоследний для 250/300 мм).
    /// </summary>
    [JsonIgnore]
    public int RalmebexHeightLevelingCourseIndex
    {
        // Returns -1 when there is no such course. Example with 5 courses: thickness 300 gives
        // index 3, under the top course; thickness 200 gives index 4, the last course.
        get
        {
            if (!HasRalmebexHeightLevelingCourse)
                return -1;
            if (Thickness >= 250.0)
                return CourseCount - 2;
            return CourseCount - 1;
        }
    }

    public bool IsRalmebexHeightLevelingCourse(int courseIndex)
    {
        return HasRalmebexHeightLevelingCourse && courseIndex == RalmebexHeightLevelingCourseIndex;
    }

    [JsonIgnore]
    public double Height
    {
        // The two leveling checks cannot both hold, since one needs MegaBlock and the other
        // Ralmebex. Example for a Ralmebex 300 wall, 5 courses, unit 250, leveling 100, top 250:
        // 3×250 + 100 + 250 = 1100. A MegaBlock wall with 5 courses, unit 500 and leveling 100
        // gives 100 + 4×500 = 2100.
        get
        {
            if (IsBalconyRailing)
                return RailingHeight;

            if (CourseCount <= 0)
                return 0;

            if (HasRalmebexLevelingCourse)
                return LevelingCourseHeight + (CourseCount - 1) * UnitCourseHeight;

            if (HasRalmebexHeightLevelingCourse)
            {
                var levelingHeight = RalmebexHeightLevelingCourseHeight;
                if (Thickness >= 250.0)
                {
                    return (CourseCount - 2) * UnitCourseHeight + levelingHeight + TopCourseHeight;
                }

                return (CourseCount - 1) * UnitCourseHeight + levelingHeight;
            }

            if (BlockSystem == WallBlockSystem.Ralmebex && CourseCount >= 2)
            {
                return (CourseCount - 1) * UnitCourseHeight + TopCourseHeight;
            }

            return CourseCount * UnitCourseHeight;
        }
    }

    /// <summary>
    /// Without an attached plane the base is 0, so absolute heights equal local ones.
    /// </summary>
    [JsonIgnore]
    public double BaseElevationZ => Plane?.ElevationZ ?? 0;

    [JsonIgnore]
    public double TopElevationZ => BaseElevationZ + Height;

    /// <summary>
    /// Высота ряда по индексу (0 — нижний; оба ряда доборного блока; последний обычный при RALMEBEX 250/300).
    /// </summary>
    public double GetCourseHeight(int courseIndex)
    {
        if (IsBalconyRailing)
            return RailingHeight;

        if (courseIndex == 0 && HasRalmebexLevelingCourse)
            return LevelingCourseHeight;

        if (HasRalmebexHeightLevelingCourse && courseIndex == RalmebexHeightLevelingCourseIndex)
            return RalmebexHeightLevelingCourseHeight;

        if (BlockSystem == WallBlockSystem.Ralmebex && CourseCount >= 2 && courseIndex == CourseCount - 1)
            return TopCourseHeight;

        return UnitCourseHeight;
    }

    /// <summary>
    /// Only the bottom leveling course of a MegaBlock wall differs from the wall's own system.
    /// </summary>
    public WallBlockSystem GetCourseBlockSystem(int courseIndex)
    {
        if (courseIndex == 0 && HasRalmebexLevelingCourse)
            return WallBlockSystem.Ralmebex;
        return BlockSystem;
    }

    /// <summary>
    /// Gives the bottom of a course relative to the plane. Index 0 or less and every railing index
    /// give 0. Indices at or past CourseCount continue upward in unit steps above Height for the
    /// two Ralmebex cases.
    /// </summary>
    public double GetCourseLocalBottomZ(int courseIndex)
    {
        if (courseIndex <= 0)
            return 0;

        if (IsBalconyRailing)
        {
            return 0;
        }

        if (HasRalmebexLevelingCourse)
        {
            return LevelingCourseHeight + (courseIndex - 1) * UnitCourseHeight;
        }

        if (HasRalmebexHeightLevelingCourse)
        {
            if (courseIndex >= CourseCount)
            {
                return Height + (courseIndex - CourseCount) * UnitCourseHeight;
            }

            // Example for thickness 300, 5 courses, unit 250, leveling 100: the leveling index is
            // 3, so course 3 starts at 750 and course 4 at 750 + 100 = 850.
            var leveling = RalmebexHeightLevelingCourseIndex;
            if (courseIndex <= leveling)
            {
                return courseIndex * UnitCourseHeight;
            }

            return leveling * UnitCourseHeight + RalmebexHeightLevelingCourseHeight + (courseIndex - leveling - 1) * UnitCourseHeight;
        }

        if (BlockSystem == WallBlockSystem.Ralmebex && CourseCount >= 2 && courseIndex >= CourseCount)
        {
            return Height + (courseIndex - CourseCount) * UnitCourseHeight;
        }

        return courseIndex * UnitCourseHeight;
    }

    public double GetCourseAbsoluteBottomZ(int courseIndex) => BaseElevationZ + GetCourseLocalBottomZ(courseIndex);
    
    private BlockAlignment _alignment = BlockAlignment.Exterior;
    public BlockAlignment Alignment
    {
        get => _alignment;
        // Uses the same revert pattern as Thickness. Arc openings are checked with the new
        // alignment and the current thickness before the value is stored.
        set
        {
            if (_alignment != value)
            {
                bool revert = false;
                ApplyThicknessChangeSideEffects(_thickness, value, ref revert);
                if (revert)
                {
                    OnPropertyChanged(nameof(Alignment));
                    return;
                }

                _alignment = value;
                OnPropertyChanged(nameof(Alignment));
                NotifyArcChordAndLayoutDimensions();
            }
        }
    }

    private bool _isVisible = true;
    public bool IsVisible
    {
        get => _isVisible;
        // Notifies even when the value is unchanged.
        set
        {
            _isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }

    private bool _isAuxiliary = false;
    public bool IsAuxiliary
    {
        get => _isAuxiliary;
        set
        {
            _isAuxiliary = value;
            OnPropertyChanged(nameof(IsAuxiliary));
        }
    }

    private AngularConstraint _angularType = AngularConstraint.None;
    public AngularConstraint AngularType
    {
        get => _angularType;
        // Also refreshes the two boolean views, which read AngularType.
        set
        {
            _angularType = value;
            OnPropertyChanged(nameof(AngularType));
            OnPropertyChanged(nameof(IsHorizontalConstraint));
            OnPropertyChanged(nameof(IsVerticalConstraint));
        }
    }

    [JsonIgnore]
    public bool IsHorizontalConstraint
    {
        get => AngularType == AngularConstraint.Horizontal;
        // Setting false always clears the constraint, even when the other direction was set. For
        // example, IsHorizontalConstraint = false while Vertical gives None.
        set => AngularType = value ? AngularConstraint.Horizontal : AngularConstraint.None;
    }

    [JsonIgnore]
    public bool IsVerticalConstraint
    {
        get => AngularType == AngularConstraint.Vertical;
        set => AngularType = value ? AngularConstraint.Vertical : AngularConstraint.None;
    }

    private Guid? _parallelToLineId;
    /// <summary>
    /// The referenced line id is saved, but the matching Has… flag is not. After loading, the flags
    /// read false while the ids are kept.
    /// </summary>
    public Guid? ParallelToLineId
    {
        get => _parallelToLineId;
        set
        {
            _parallelToLineId = value;
            OnPropertyChanged(nameof(ParallelToLineId));
        }
    }

    private bool _hasParallelConstraint;
    [JsonIgnore]
    public bool HasParallelConstraint
    {
        get => _hasParallelConstraint;
        set
        {
            _hasParallelConstraint = value;
            OnPropertyChanged(nameof(HasParallelConstraint));
        }
    }

    private Guid? _perpendicularToLineId;
    public Guid? PerpendicularToLineId
    {
        get => _perpendicularToLineId;
        set
        {
            _perpendicularToLineId = value;
            OnPropertyChanged(nameof(PerpendicularToLineId));
        }
    }

    private bool _hasPerpendicularConstraint;
    [JsonIgnore]
    public bool HasPerpendicularConstraint
    {
        get => _hasPerpendicularConstraint;
        set
        {
            _hasPerpendicularConstraint = value;
            OnPropertyChanged(nameof(HasPerpendicularConstraint));
        }
    }

    private Guid? _equalLengthToLineId;
    public Guid? EqualLengthToLineId
    {
        get => _equalLengthToLineId;
        set
        {
            _equalLengthToLineId = value;
            OnPropertyChanged(nameof(EqualLengthToLineId));
        }
    }

    private bool _hasEqualLengthConstraint;
    [JsonIgnore]
    public bool HasEqualLengthConstraint
    {
        get => _hasEqualLengthConstraint;
        set
        {
            _hasEqualLengthConstraint = value;
            OnPropertyChanged(nameof(HasEqualLengthConstraint));
        }
    }

    public const double DefaultBalconyRailingHeightMm = 1100.0;
    public const double DefaultBalconyRailingThicknessMm = 80.0;

    /// <summary>
    /// Railing thicknesses come from this fixed list, not from the catalog.
    /// </summary>
    private static readonly IReadOnlyList<double> _availableRailingThicknesses = [60.0, 80.0, 100.0, 120.0];

    public static IReadOnlyList<double> AvailableRailingThicknesses => _availableRailingThicknesses;

    private BalconyRailingStyle _railingStyle;
    public BalconyRailingStyle RailingStyle
    {
        get => _railingStyle;
        set
        {
            if (_railingStyle != value)
            {
                _railingStyle = value;
                OnPropertyChanged(nameof(RailingStyle));
                OnPropertyChanged(nameof(RailingStyleIndex));
            }
        }
    }

    [JsonIgnore]
    public int RailingStyleIndex
    {
        get => (int)_railingStyle;
        // Any value other than 1 or 2 maps to MetalBalusters.
        set
        {
            var newValue = value switch
            {
                1 => BalconyRailingStyle.TemperedGlass,
                2 => BalconyRailingStyle.HorizontalSlats,
                _ => BalconyRailingStyle.MetalBalusters
            };
            RailingStyle = newValue;
        }
    }

    private double _railingHeight = DefaultBalconyRailingHeightMm;
    public double RailingHeight
    {
        get => _railingHeight;
        set
        {
            // Input is clamped to 300–3500 and then rounded to 0.1. For example, 5000 becomes 3500
            // and 120 becomes 300.
            var normalized = Math.Round(Math.Clamp(value, 300.0, 3500.0), 1);
            if (Math.Abs(_railingHeight - normalized) > 0.1)
            {
                _railingHeight = normalized;
                OnPropertyChanged(nameof(RailingHeight));
                OnPropertyChanged(nameof(RailingHeightInput));
                OnPropertyChanged(nameof(Height));
                OnPropertyChanged("RalmebexHeightPlannerSummary");
            }
        }
    }

    [JsonIgnore]
    public string RailingHeightInput
    {
        get => Math.Round(_railingHeight, 0).ToString(CultureInfo.InvariantCulture);
        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                OnPropertyChanged(nameof(RailingHeightInput));
                return;
            }

            if (double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0)
            {
                RailingHeight = parsed;
                return;
            }

            OnPropertyChanged(nameof(RailingHeightInput));
        }
    }

    private BalconyRoofMode _railingRoofMode;
    public BalconyRoofMode RailingRoofMode
    {
        get => _railingRoofMode;
        set
        {
            if (_railingRoofMode != value)
            {
                _railingRoofMode = value;
                OnPropertyChanged(nameof(RailingRoofMode));
                OnPropertyChanged(nameof(RailingRoofModeIndex));
            }
        }
    }

    [JsonIgnore]
    public int RailingRoofModeIndex
    {
        get => (int)_railingRoofMode;
        // Any value other than 1 or 2 maps to Auto.
        set
        {
            var newValue = value switch
            {
                1 => BalconyRoofMode.WithRoof,
                2 => BalconyRoofMode.NoRoof,
                _ => BalconyRoofMode.Auto
            };
            RailingRoofMode = newValue;
        }
    }

    [JsonIgnore]
    public bool IsBalconyRailing => _blockSystem == WallBlockSystem.BalconyRailing;

    [JsonIgnore]
    public bool IsMasonryWall => _blockSystem != WallBlockSystem.BalconyRailing;

    [JsonIgnore]
    public string InspectorHeaderTitle => IsBalconyRailing ? "Балконное ограждение" : "Стена";

    /// <summary>
    /// Entering railing mode stores a thickness of 150 or more in the cache, sets 80 and removes
    /// all openings. Leaving it restores the cached value if it is at least 100, otherwise the
    /// default wall thickness. Example: 300 → railing 80 → back to 300. A wall under 150 leaves the
    /// earlier cached value in place. Moves between two non-railing systems leave thickness alone.
    /// </summary>
    internal void SyncThicknessForBalconyRailingTransitions(WallBlockSystem previous, WallBlockSystem next)
    {
        bool wasRailing = previous == WallBlockSystem.BalconyRailing;
        bool isRailing = next == WallBlockSystem.BalconyRailing;

        if (!wasRailing && isRailing)
        {
            if (_thickness >= 150.0)
            {
                _cachedStraightRalmebexThickness = _thickness;
            }

            // Written to the field, bypassing the Thickness setter and its arc-opening check.
            _thickness = DefaultBalconyRailingThicknessMm;
            if (Openings != null && Openings.Count > 0)
            {
                Openings.Clear();
            }
        }
        else if (wasRailing && !isRailing)
        {
            _thickness = _cachedStraightRalmebexThickness >= 100.0
                ? _cachedStraightRalmebexThickness
                : ProjectConstants.DefaultWallThickness;
        }

        OnPropertyChanged(nameof(IsBalconyRailing));
        OnPropertyChanged(nameof(IsMasonryWall));
        OnPropertyChanged(nameof(InspectorHeaderTitle));
        OnPropertyChanged(nameof(HasMegaBlockOnArcWarning));
    }

    /// <summary>
    /// The sagitta is signed, and its sign picks the side the arc bulges to; 0 means straight. The
    /// cached inward sign starts at 1.
    /// </summary>
    private double _arcSagitta;
    private int _cachedInwardSign = 1;

    public double ArcSagitta
    {
        get => _arcSagitta;
        set
        {
            // Magnitudes below 1.0 snap to a straight wall; others are rounded to 0.1. Changes of
            // 0.05 or less are ignored. No opening validation happens here; ArcSagittaInput,
            // ArcRadiusInput and TryFlipArcDirection validate before assigning.
            var normalized = Math.Abs(value) < 1.0 ? 0.0 : Math.Round(value, 1);
            if (Math.Abs(_arcSagitta - normalized) <= 0.05)
                return;

            // The span is read before the field changes, so openings can be scaled from the old
            // length to the new one.
            var previousSpan = WallSpanLength;
            _arcSagitta = normalized;
            // An arc cannot keep a horizontal or vertical constraint, so any such constraint is
            // cleared.
            if (Math.Abs(_arcSagitta) >= 1.0 && AngularType != AngularConstraint.None)
                AngularType = AngularConstraint.None;
            RemapOpeningsAfterArcRadiusChange(previousSpan);
            OnPropertyChanged(nameof(ArcSagitta));
            NotifyArcChordAndLayoutDimensions();
        }
    }

    /// <summary>
    /// Each opening keeps its centre at the same fraction of the span and stays inside the wall.
    /// Example: span 4000 → 5000, width 900 at distance 1000: centre 1450 → 1812.5, distance
    /// 1362.5, within [0, 4100].
    /// </summary>
    private void RemapOpeningsAfterArcRadiusChange(double previousSpan)
    {
        if (Openings == null || Openings.Count == 0 || StartNode == null || EndNode == null)
            return;

        double currentSpan = WallSpanLength;
        // Nothing moves when either span is 1 or less or when the span changes by 0.2 or less.
        if (previousSpan <= 1.0 || currentSpan <= 1.0 || Math.Abs(currentSpan - previousSpan) <= 0.2)
            return;

        double remapScale = currentSpan / previousSpan;
        foreach (var opening in Openings)
        {
            double oldCenterMm = opening.DistanceFromStart + opening.Width * 0.5;
            double newCenterMm = oldCenterMm * remapScale;
            double newDistanceFromStart = newCenterMm - opening.Width * 0.5;

            double maxDistance = Math.Max(0, currentSpan - opening.Width);
            opening.DistanceFromStart = Math.Round(Math.Clamp(newDistanceFromStart, 0, maxDistance), 1);
        }
    }

    /// <summary>
    /// Only arc walls with openings are checked; straight walls always accept the change. The first
    /// failing opening shows its warning and sets revert, and the caller then keeps its old value.
    /// </summary>
    private void ApplyThicknessChangeSideEffects(double newThickness, BlockAlignment newAlignment, ref bool revert)
    {
        if (StartNode == null || EndNode == null || Openings == null || Openings.Count == 0 || !IsArc)
            return;

        foreach (var opening in Openings)
        {
            var validation = ValidateOpeningOnThisWall(
                opening.Type,
                opening.Width,
                CachedInwardSign,
                _arcSagitta,
                newThickness,
                newAlignment);

            if (!validation.IsValid)
            {
                MessageBox.Show(validation.WarningMessage, "Проекция стены(Arc)", MessageBoxButton.OK, MessageBoxImage.Warning);
                revert = true;
                return;
            }
        }
    }

    /// <summary>
    /// Setting it raises no notification, so texts that depend on it refresh only at the next arc
    /// or layout notification.
    /// </summary>
    [JsonIgnore]
    public int CachedInwardSign
    {
        get => _cachedInwardSign;
        set => _cachedInwardSign = value;
    }

    /// <summary>
    /// Changes no state. Node coordinates are read on demand, so this raises the length and arc
    /// notifications that bindings need after the nodes have moved.
    /// </summary>
    public void RefreshArcCalculatedProperties()
    {
        OnPropertyChanged(nameof(Length));
        OnPropertyChanged(nameof(ArcLengthDisplay));
        NotifyArcChordAndLayoutDimensions();
    }

    private void NotifyArcChordAndLayoutDimensions()
    {
        OnPropertyChanged(nameof(IsArc));
        OnPropertyChanged(nameof(IsStraightWall));
        OnPropertyChanged(nameof(ArcLengthDisplay));
        OnPropertyChanged(nameof(ChordLength));
        OnPropertyChanged(nameof(WallSpanLength));
        OnPropertyChanged(nameof(ArcSweepDegrees));
        OnPropertyChanged(nameof(ArcSagittaInput));
        OnPropertyChanged(nameof(ArcRadiusInput));
        OnPropertyChanged(nameof(ArcOuterAndInnerLengthText));
        OnPropertyChanged(nameof(ArcFaceRadiiText));
        OnPropertyChanged(nameof(HasMegaBlockOnArcWarning));
    }

    /// <summary>
    /// Unlike Length, this value is not rounded.
    /// </summary>
    [JsonIgnore]
    public double ChordLength
    {
        get
        {
            if (StartNode == null || EndNode == null)
                return 0;
            var dx = EndNode.X - StartNode.X;
            var dy = EndNode.Y - StartNode.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }

    /// <summary>
    /// With both nodes present, the helper judges the sagitta against the chord. Without them, any
    /// sagitta of magnitude 1.0 or more counts as an arc.
    /// </summary>
    [JsonIgnore]
    public bool IsArc => StartNode != null && EndNode != null
        ? ArcGeometryHelper.IsSignificantArc(_arcSagitta, ChordLength)
        : Math.Abs(_arcSagitta) >= 1.0;

    [JsonIgnore]
    public bool IsStraightWall => !IsArc;

    /// <summary>
    /// Длина осевой линии стены (дуга при ненулевой стреле). Для прямой = длина хорды.
    /// </summary>
    [JsonIgnore]
    public double WallSpanLength
    {
        get
        {
            if (!TryGetArcMetrics(out var arc))
                return ChordLength;
            return arc.ArcLength;
        }
    }

    [JsonIgnore]
    public double ArcLengthDisplay
    {
        get
        {
            if (!TryGetArcMetrics(out var arc))
                return Length;
            return Math.Round(arc.ArcLength, 0);
        }
    }

    [JsonIgnore]
    public double ArcSweepDegrees
    {
        get
        {
            if (!TryGetArcMetrics(out var arc))
                return 0;
            return Math.Round(Math.Abs(arc.SweepAngleRad) * 180.0 / Math.PI, 1);
        }
    }

    [JsonIgnore]
    public double ArcSagittaInput
    {
        get => Math.Round(_arcSagitta, 0);
        set
        {
            var newSagitta = Math.Abs(value) < 1.0
                ? 0.0
                : ArcGeometryHelper.ClampSagittaToMaxSweep(
                    ChordLength,
                    Math.Round(value, 1),
                    300.0);

            if (!ValidateAllOpeningsForSagitta(newSagitta, CachedInwardSign, out var warning))
            {
                MessageBox.Show(warning, "Проекция стены(Arc)", MessageBoxButton.OK, MessageBoxImage.Warning);
                OnPropertyChanged(nameof(ArcSagittaInput));
                return;
            }

            ArcSagitta = newSagitta;
        }
    }

    [JsonIgnore]
    public double ArcRadiusInput
    {
        get
        {
            if (!TryGetArcMetrics(out var arc))
                return 0;
            return Math.Round(arc.Radius, 0);
        }
        set
        {
            var chord = ChordLength;
            // A chord shorter than 10 is ignored. A radius of zero or less makes the wall straight
            // through ArcSagittaInput.
            if (chord < 10)
                return;

            if (value <= 0)
            {
                ArcSagittaInput = 0;
                return;
            }

            // The radius may not be less than half the chord. Example: chord 3001 gives a minimum
            // of ⌈1500.5⌉ = 1501.
            var minRadius = Math.Ceiling(chord * 0.5);
            if (value < minRadius)
            {
                MessageBox.Show(
                    $"Минимальный радиус при текущей хорде без развёрнутого угла: {minRadius:0} мм (стрела ≥ 0.5D).",
                    "Проекция стены(Arc)",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                OnPropertyChanged(nameof(ArcRadiusInput));
                return;
            }

            // The new arc keeps the current bulge side, taken from the sagitta's sign rather than
            // CachedInwardSign, and the current large-arc choice.
            var inwardSign = _arcSagitta < -0.01 ? -1 : 1;
            var useLargeArc = TryGetArcMetrics(out var current) && current.IsLargeArc;
            var computedSagitta = ArcGeometryHelper.ComputeSagittaFromRadius(chord, value, inwardSign, useLargeArc);
            computedSagitta = ArcGeometryHelper.ClampSagittaToMaxSweep(
                chord,
                computedSagitta,
                300.0);

            if (!ValidateAllOpeningsForSagitta(computedSagitta, CachedInwardSign, out var warning))
            {
                MessageBox.Show(warning, "Проекция стены(Arc)", MessageBoxButton.OK, MessageBoxImage.Warning);
                OnPropertyChanged(nameof(ArcRadiusInput));
                return;
            }

            ArcSagitta = computedSagitta;
        }
    }

    [JsonIgnore]
    public string ArcOuterAndInnerLengthText
    {
        get
        {
            if (!TryGetArcMetrics(out var arc))
                return $"{Length:0} мм";

            var offsets = GetWallRadialOffsets(in arc, Thickness, Alignment, CachedInwardSign);
            var r1 = offsets.R1;
            var r2 = offsets.R2;
            var absSweep = Math.Abs(arc.SweepAngleRad);
            var lengthOuter = r2 * absSweep;
            var lengthInner = r1 * absSweep;
            return $"{lengthOuter:0} / {lengthInner:0} мм";
        }
    }

    [JsonIgnore]
    public string ArcFaceRadiiText
    {
        get
        {
            if (!TryGetArcMetrics(out var arc))
                return "—";

            var offsets = GetWallRadialOffsets(in arc, Thickness, Alignment, CachedInwardSign);
            var r1 = offsets.R1;
            var r2 = offsets.R2;
            return $"вн {r1:0} / нар {r2:0} мм";
        }
    }

    [JsonIgnore]
    public bool HasMegaBlockOnArcWarning =>
        IsArc && BlockSystem == WallBlockSystem.MegaBlock;

    /// <summary>
    /// Returns false without both nodes; otherwise the helper decides from the nodes and the
    /// current sagitta.
    /// </summary>
    public bool TryGetArcMetrics(out ArcCircleMetrics metrics)
    {
        metrics = default;
        if (StartNode == null || EndNode == null)
            return false;

        var start = new Point(StartNode.X, StartNode.Y);
        var end = new Point(EndNode.X, EndNode.Y);
        return ArcGeometryHelper.TryCreateMetrics(start, end, _arcSagitta, out metrics);
    }

    /// <summary>
    /// Радиусы внутренней и внешней лицевых граней стены по концентрической схеме (наружная/внутренняя стена).
    /// </summary>
    public static (double OuterCenterlineRadius, double InnerCenterlineRadius, double R1, double R2) GetWallRadialOffsets(
        in ArcCircleMetrics arc,
        double wallThicknessMm,
        BlockAlignment alignment,
        int inwardSign)
    {
        // Thickness is raised to at least 50. The wall faces lie at shift ± t/2 from the axis.
        // Example for t = 300 and sign 1: Exterior gives offsets 300 and 0, Interior 0 and −300,
        // any other alignment 150 and −150. R1 and R2 are sorted, so R1 is always the smaller face
        // radius.
        var t = Math.Max(50.0, wallThicknessMm);
        var sign = inwardSign >= 0 ? 1.0 : -1.0;
        var centerlineShift = alignment switch
        {
            BlockAlignment.Exterior => sign * (t / 2.0),
            BlockAlignment.Interior => -sign * (t / 2.0),
            _ => 0
        };

        var outerCenterlineRadius = centerlineShift + (t / 2.0);
        var innerCenterlineRadius = centerlineShift - (t / 2.0);
        var radiusOuter = arc.GetOffsetRadius(outerCenterlineRadius);
        var radiusInner = arc.GetOffsetRadius(innerCenterlineRadius);

        return (
            outerCenterlineRadius,
            innerCenterlineRadius,
            Math.Min(radiusOuter, radiusInner),
            Math.Max(radiusOuter, radiusInner));
    }

    /// <summary>
    /// Проверяет возможность проёма на этой дуге (прямолинейный фронтальный вырез).
    /// </summary>
    public ArcOpeningValidationResult ValidateOpeningOnThisWall(
        OpeningType openingType,
        double openingWidthMm,
        int? inwardSignOverride = null,
        double? sagittaOverride = null,
        double? thicknessOverride = null,
        BlockAlignment? alignmentOverride = null)
    {
        // The overrides let callers test a candidate sagitta, thickness, alignment or sign before
        // storing it; any override left null uses the current value.
        var sagitta = sagittaOverride ?? _arcSagitta;
        var thickness = thicknessOverride ?? Thickness;
        var alignment = alignmentOverride ?? Alignment;
        var inwardSign = inwardSignOverride ?? CachedInwardSign;

        if (StartNode == null || EndNode == null
            || !ArcGeometryHelper.TryCreateMetrics(
                new Point(StartNode.X, StartNode.Y),
                new Point(EndNode.X, EndNode.Y),
                sagitta,
                out var arc))
        {
            // With no nodes or no arc metrics the opening is reported valid, with the chord length
            // as the usable length.
            return new ArcOpeningValidationResult(true, ChordLength, 0, 0, 0, string.Empty);
        }

        return ArcGeometryHelper.ValidateStraightOpeningOnArc(
            in arc,
            thickness,
            alignment,
            inwardSign,
            openingType,
            openingWidthMm);
    }

    public bool ValidateAllOpeningsForSagitta(double candidateSagitta, int? inwardSignOverride, out string warningMessage)
    {
        warningMessage = string.Empty;
        // Returns true without checking when there are no openings or nodes, or when the candidate
        // is not a significant arc. Otherwise it stops at the first invalid opening and returns
        // its message. Current thickness and alignment are used.
        if (Openings == null || Openings.Count == 0 || StartNode == null || EndNode == null)
            return true;

        if (!ArcGeometryHelper.IsSignificantArc(candidateSagitta, ChordLength))
            return true;

        var inwardSign = inwardSignOverride ?? CachedInwardSign;
        foreach (var opening in Openings)
        {
            var validation = ValidateOpeningOnThisWall(
                opening.Type,
                opening.Width,
                inwardSign,
                candidateSagitta,
                Thickness,
                Alignment);

            if (!validation.IsValid)
            {
                warningMessage = validation.WarningMessage;
                return false;
            }
        }

        return true;
    }

    public bool TryFlipArcDirection(out string warningMessage)
    {
        warningMessage = string.Empty;
        // A straight wall reports success without changing anything.
        if (!IsArc)
            return true;

        // Flipping negates the sagitta, moving the bulge to the other side; the openings are
        // checked for that side before it is stored.
        var newSagitta = -_arcSagitta;
        if (!ValidateAllOpeningsForSagitta(newSagitta, CachedInwardSign, out warningMessage))
            return false;

        ArcSagitta = newSagitta;
        return true;
    }

    public void ResetArcToStraight()
    {
        // No validation is needed, since a straight wall always passes the opening checks.
        if (Math.Abs(_arcSagitta) > 0.001)
        {
            ArcSagitta = 0;
        }
    }

    /// <summary>Midpoint of the wall axis, on the arc for an arc wall; (0, 0) without both nodes.</summary>
    [JsonIgnore]
    public Point MidPoint
    {
        get
        {
            if (StartNode == null || EndNode == null) return default;
            if (TryGetArcMetrics(out var arc)) return arc.GetPointAtDistance(arc.ArcLength * 0.5);
            return new Point((StartNode.X + EndNode.X) * 0.5, (StartNode.Y + EndNode.Y) * 0.5);
        }
    }

    /// <summary>
    /// Auxiliary lines are construction lines; every other line is a wall.
    /// </summary>
    [JsonIgnore]
    public LineType LineType => IsAuxiliary ? LineType.Construction : LineType.Wall;

    /// <summary>A wall of blocks: neither a construction line nor a railing.</summary>
    [JsonIgnore]
    public bool IsWall => !IsAuxiliary && IsMasonryWall;

    /// <summary>A line without a body of blocks (a construction line).</summary>
    [JsonIgnore]
    public bool IsPhantomWall => IsAuxiliary;

    /// <summary>The line belongs to an outer-wall contour (set when the plan refreshes its links).</summary>
    [JsonIgnore]
    public bool IsPerimeter { get; set; }

    /// <summary>
    /// Yields lazily, start id first and then end id; attached nodes are not included.
    /// </summary>
    public IEnumerable<Guid> GetPathNodeIds()
    {
        yield return StartNodeId;
        yield return EndNodeId;
    }
}
