/*
 * Holds the main view model's bindable UI state and a static check for whether two masonry wall
 * segments continue each other. The fields use CommunityToolkit's ObservableProperty, which
 * generates public properties that raise change notifications, so the view binds to tool toggles,
 * panel visibility, messages and block-insertion parameters. IsLineConnectedCollinear compares
 * endpoints in 2D with a 5-unit tolerance. It accepts a shared joint only when the other ends
 * differ, and then either tests straight segments for opposite directions or delegates curvature
 * matching for arcs to ArcGeometryHelper.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Helpers;
using DaltaZo.Models;

namespace DaltaZo.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Returns true only for two masonry walls of the same kind, straight or arc, that meet at one
    /// end within 5 units. Straight walls must also run on in a line, and arcs must merge into a
    /// single arc.
    /// </summary>
    private static bool IsLineConnectedCollinear(LineModel line1, LineModel line2)
    {
        if (!line1.IsMasonryWall || !line2.IsMasonryWall)
            return false;
        if (line1.StartNode == null || line1.EndNode == null || line2.StartNode == null || line2.EndNode == null)
            return false;
        // An empty PlaneId on either line skips the plane comparison, so unassigned lines may join
        // lines on any plane.
        if (line1.PlaneId != Guid.Empty && line2.PlaneId != Guid.Empty && line1.PlaneId != line2.PlaneId)
            return false;

        // A straight wall and an arc are never treated as continuing each other.
        if (line1.IsArc != line2.IsArc)
            return false;

        var p1s = new Point(line1.StartNode.X, line1.StartNode.Y);
        var p1e = new Point(line1.EndNode.X, line1.EndNode.Y);
        var p2s = new Point(line2.StartNode.X, line2.StartNode.Y);
        var p2e = new Point(line2.EndNode.X, line2.EndNode.Y);

        var p1 = new[] { p1s, p1e };
        var p2 = new[] { p2s, p2e };

        for (var i1 = 0; i1 < 2; i1++)
        {
            for (var i2 = 0; i2 < 2; i2++)
            {
                // All four endpoint pairings are tried, and the first pair within 5 units decides
                // the result.
                if ((p1[i1] - p2[i2]).Length > 5.0)
                    continue;

                var p1Other = i1 == 0 ? p1e : p1s;
                var p2Other = i2 == 0 ? p2e : p2s;

                // If the far ends also coincide, the lines share both ends, so they are duplicates
                // or form a closed pair rather than a continuation.
                if ((p1Other - p2Other).Length <= 5.0)
                    return false;

                if (line1.IsArc && line2.IsArc)
                {
                    // Each sagitta is negated when its line runs opposite to the chain p1Other →
                    // joint → p2Other, so both signs refer to the same direction of travel.
                    var s1 = i1 == 1 ? line1.ArcSagitta : -line1.ArcSagitta;
                    var s2 = i2 == 0 ? line2.ArcSagitta : -line2.ArcSagitta;

                    // Only the success flag matters here, so the merged sagitta is discarded.
                    return ArcGeometryHelper.TryComputeMergedArcSagitta(p1Other, p1[i1], s1, p2Other, s2, out _);
                }
                else if (!line1.IsArc && !line2.IsArc)
                {
                    var v1x = p1Other.X - p1[i1].X;
                    var v1y = p1Other.Y - p1[i1].Y;
                    var v2x = p2Other.X - p2[i2].X;
                    var v2y = p2Other.Y - p2[i2].Y;

                    var mag1 = Math.Sqrt(v1x * v1x + v1y * v1y);
                    var mag2 = Math.Sqrt(v2x * v2x + v2y * v2y);

                    // Vectors of 1 unit or less are skipped because their direction is unreliable.
                    if (mag1 > 1.0 && mag2 > 1.0)
                    {
                        // With line1 (0,0)-(100,0) and line2 (100,0)-(200,0), the vectors from the
                        // joint are (-100,0) and (100,0), so cos = -1. A threshold of -0.998
                        // allows about 3.6° deviation from a straight 180°.
                        var cos = (v1x * v2x + v1y * v2y) / (mag1 * mag2);
                        if (cos <= -0.998)
                            return true;
                    }
                }
            }
        }

        // Reached when no endpoints coincide or a straight pair bends too much.
        return false;
    }

    [ObservableProperty] private bool _isAiAssistantVisible;
    [ObservableProperty] private bool _isNewArcToolActive;

    /// <summary>
    /// ProjectName and the window title (its "*") depend on this flag and are re-raised with it.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(ProjectName), nameof(WindowTitle))] private bool _isModified;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private string _optimizerMessage;

    /// <summary>
    /// IsLayoutScrollSuppressed and IsPlaneBarVisible depend on the current view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLayoutScrollSuppressed), nameof(IsPlaneBarVisible))]
    private object _currentView;

    [ObservableProperty]
    private bool _is3DMode;

    [ObservableProperty]
    private object? _currentInspectorView;



    [ObservableProperty] private bool _isRuler3DActive;
    [ObservableProperty] private bool _isNewNodeToolActive;
    [ObservableProperty] private bool _isNewLineToolActive;
    [ObservableProperty] private bool _isNewRectToolActive;
    [ObservableProperty] private bool _isContourBuildModeActive;
    [ObservableProperty] private bool _isNewWindowToolActive;
    [ObservableProperty] private bool _isNewDoorToolActive;
    [ObservableProperty] private bool _isNewGateToolActive;
    [ObservableProperty] private bool _isNewEmptyOpeningToolActive;
    [ObservableProperty] private bool _isConstraintVerticalActive;
    [ObservableProperty] private bool _isConstraintHorizontalActive;
    [ObservableProperty] private bool _isConstraintPerpendActive;
    [ObservableProperty] private bool _isConstraintParallelActive;
    [ObservableProperty] private bool _isConstraintEqualActive;
    [ObservableProperty] private bool _isConstraintOnLineActive;
    [ObservableProperty] private bool _areConstraintsVisible;
    [ObservableProperty] private bool _isRemoveConstraintActive;
    [ObservableProperty] private bool _isDimensionToolActive;

    [ObservableProperty] private bool _isMove3DActive;
    [ObservableProperty] private bool _isRotate3DActive;

    [ObservableProperty]
    private bool _isAlignBlockActive;

    [ObservableProperty] private bool _isDockBlockActive;

    // BlockWall
    [ObservableProperty] private bool _isNewBlockWallActive;
    [ObservableProperty] private bool _isNewBlockCornerActive;

    [ObservableProperty]
    private bool _isNewBlockWallPanelOpen;
    [ObservableProperty]
    private bool _isNewBlockCornerPanelOpen;
    /// <summary>
    /// These parameters configure block insertion for the wall and corner panels. Only the length
    /// has a default (400); the others start at zero, false or null.
    /// </summary>
    [ObservableProperty]
    private int _insertBlockWidth;

    [ObservableProperty]
    private double _insertBlockLength = 400;

    [ObservableProperty]
    private double _insertMinBlockLength;

    [ObservableProperty]
    private double _insertMaxBlockLength;

    [ObservableProperty]
    private double _insertLengthStep;

    [ObservableProperty]
    private bool _insertIsCorner;
    [ObservableProperty]
    private bool _insertIsLeftCorner;

    [ObservableProperty]
    private string _insertBlockCategory;
}
