/*
 * Generates WPF triangle meshes and line-segment wireframes for blocks in several shapes: plain
 * boxes, rectangular blocks with a tenon or groove at each end, angle-cut trapezoid blocks, corner
 * blocks with an end tenon and a side groove, and open-channel variants of each. GetBeveledBlock
 * chooses a builder for a BlockModel from its angled cut and the channel flag, while
 * GetRegularBlock and GetCornerBlock also accept raw dimensions. Solid shapes with locks go
 * through CreateComplexGeometry, which extrudes a counterclockwise footprint and calls back to
 * tile its bottom and top. Channel builders size their walls and floor from the block and fall
 * back to a solid builder when it is too small.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Models;

namespace DaltaZo.Services.Rendering3D;

/// <summary>
/// Straight and trapezoid blocks put X along the length, Y across the width and Z up, while corner
/// blocks put X across the width and Y along the length. Quads are wound so that WPF's
/// counterclockwise front faces point out of the solid. Reversing the point order of any face below
/// turns that face inside out. Every BlockGeometryData.Wireframe is filled with points in
/// consecutive pairs, one pair per segment.
/// </summary>
public static class BlockMeshGenerator
{
    /// <summary>
    /// Resolves the model's height and end types, then picks a builder. Without an angled cut, the
    /// model's own edges and the channel flag go to GetRegularBlock. With an angled cut, a bevelled
    /// start or end is forced to a flat cut. Custom lock sizes of zero or below mean the
    /// ProjectConstants defaults.
    /// </summary>
    public static BlockGeometryData GetBeveledBlock(BlockModel block, bool hasUChannel = false, double customLockWidth = 0, double customLockDepth = 0)
    {
        double length = block.Length;
        double width = block.Width;
        // A model height of zero or below is replaced by ProjectConstants.CourseHeight before any
        // geometry is built.
        double height = block.Height > 0 ? block.Height : ProjectConstants.CourseHeight;

        if (!block.HasAngledCut)
        {
            return GetRegularBlock(length, width, height, block.IsTenonCutOff, block.LeftEdge, block.RightEdge, hasUChannel, customLockWidth, customLockDepth);
        }

        // The left edge becomes FlatCut when the start is bevelled, or when a tenon there is
        // marked as cut off. IsTenonCutOff only affects a tenon; a groove stays. The right edge
        // ignores IsTenonCutOff and changes only for an end bevel.
        var left = block.HasStartBevel ? EdgeTopology.FlatCut : (block.IsTenonCutOff && block.LeftEdge == EdgeTopology.Tenon ? EdgeTopology.FlatCut : block.LeftEdge);
        var right = block.HasEndBevel ? EdgeTopology.FlatCut : block.RightEdge;
        
        // The channel trapezoid takes only the model and its three dimensions, so the resolved
        // edge types and lock sizes apply only to the solid path below.
        if (hasUChannel) return GetTrapezoidUBlock(block, length, width, height);
        
        return GetTrapezoidBlock(block, length, width, height, left, right, customLockWidth, customLockDepth);
    }

    /// <summary>
    /// Builds a solid angle-cut block. For any Y, the model supplies the X of its start cut
    /// (GetStartXAt) and of its end cut (GetEndXAt), so the two long edges can differ in length.
    /// The lock band is centred in the width. The callback tiles the top and bottom with three
    /// trapezoid bands (below, inside and above that band) plus a rectangle for each tenon.
    /// </summary>
    private static BlockGeometryData GetTrapezoidBlock(BlockModel block, double length, double width, double height, EdgeTopology left, EdgeTopology right, double lockWidth, double lockDepth)
    {
        // 平面図で描画（XY平面）: X方向が長さ、Y方向が幅
        double xStart0 = block.GetStartXAt(0);
        // The cut positions are taken at both long edges, Y = 0 and Y = width; these four values
        // are the corners of the footprint.
        double xStartW = block.GetStartXAt(width);
        double xEnd0 = block.GetEndXAt(0);
        double xEndW = block.GetEndXAt(width);

        // With flat cuts at both ends, the footprint is just the four cut corners and one
        // trapezoid covers each face.
        if (left == EdgeTopology.FlatCut && right == EdgeTopology.FlatCut)
        {
            var plainOutline = new[]
            {
                new Point(xStart0, 0),
                new Point(xEnd0, 0),
                new Point(xEndW, width),
                new Point(xStartW, width)
            };
            return CreateComplexGeometry(plainOutline, height, (m, z, backSide) =>
                MakeTrapezoidQuad(m, xStart0, xEnd0, 0, xStartW, xEndW, width, z, backSide));
        }
        
        // Arguments of zero or below select the ProjectConstants lock defaults.
        double lw = lockWidth > 0 ? lockWidth : ProjectConstants.LockWidth;
        double ld = lockDepth > 0 ? lockDepth : ProjectConstants.LockDepth;

        // The lock width must leave at least 10 on each side; otherwise it becomes a third of the
        // width. Example: width 100 and lock width 90 gives 90 >= 80, so the lock width becomes
        // 33.33.
        if (lw >= width - 20) lw = width / 3;
        double minLength = Math.Min(xEnd0 - xStart0, xEndW - xStartW);
        // The depth is checked against the shorter long edge. Example: edge lengths 300 and 200
        // give 200, and a depth of 120 is at least 100, so it becomes max(10, min(30, 50)) = 30. A
        // shorter edge of 30 would give max(10, 7.5) = 10.
        if (ld >= minLength / 2) ld = Math.Max(10, Math.Min(30, minLength / 4));

        // ty and ly are the Y bounds of the lock band, centred in the width. Example: width 200
        // and lock width 60 give ty 70 and ly 130.
        double ty = (width - lw) / 2;
        double ly = ty + lw;
        
        // ロック位置でのカット面のX座標
        double xStartTy = block.GetStartXAt(ty);
        // Together with xStartTy, these locate where the start and end cuts cross the lock band's
        // edges; they bound the three tiling bands in the callback.
        double xStartLy = block.GetStartXAt(ly);
        double xEndTy = block.GetEndXAt(ty);
        double xEndLy = block.GetEndXAt(ly);
        
        // The footprint is walked counterclockwise as seen from +Z, starting along the Y = 0 edge.
        // GenerateWalls depends on this order to make the walls face outward.
        var outline = new List<Point> { 
            new Point(xStart0, 0),
            new Point(xEnd0, 0)
        };
        
        // 右エッジの処理
        if (right == EdgeTopology.Groove)
        {
            // A right groove is a rectangular notch cut in by ld; a tenon sticks out by ld. Both
            // are placed at X = length and X = length + ld. Their four points run in increasing Y
            // because the walk is moving from Y = 0 toward Y = width.
            outline.Add(new Point(length, ty));
            outline.Add(new Point(length - ld, ty));
            outline.Add(new Point(length - ld, ly));
            outline.Add(new Point(length, ly));
        }
        else if (right == EdgeTopology.Tenon)
        {
            outline.Add(new Point(length, ty));
            outline.Add(new Point(length + ld, ty));
            outline.Add(new Point(length + ld, ly));
            outline.Add(new Point(length, ly));
        }
        
        // The far long edge runs back from the end cut to the start cut at Y = width.
        outline.Add(new Point(xEndW, width));
        outline.Add(new Point(xStartW, width));

        // 左エッジの処理
        if (left == EdgeTopology.Tenon)
        {
            // On the left the walk heads back toward Y = 0, so the tenon or groove points run from
            // ly down to ty, at X = 0.
            outline.Add(new Point(0, ly));
            outline.Add(new Point(-ld, ly));
            outline.Add(new Point(-ld, ty));
            outline.Add(new Point(0, ty));
        }
        else if (left == EdgeTopology.Groove)
        {
            outline.Add(new Point(0, ly));
            outline.Add(new Point(ld, ly));
            outline.Add(new Point(ld, ty));
            outline.Add(new Point(0, ty));
        }
        // EdgeTopology.FlatCutの場合は何もしない

        var data = CreateComplexGeometry(outline.ToArray(), height, (m, z, backSide) => 
        {
            // The bands below and above the lock use the cut positions at their own Y bounds, so
            // both follow the angle of the cuts.
            MakeTrapezoidQuad(m, xStart0, xEnd0, 0, xStartTy, xEndTy, ty, z, backSide);
            MakeTrapezoidQuad(m, xStartLy, xEndLy, ly, xStartW, xEndW, width, z, backSide);

            // The middle band starts at ld for a left groove and ends at length - ld for a right
            // groove, leaving the notch open. Otherwise it follows the cuts at ty and ly.
            // MakeTrapezoidQuad drops it if neither of its rows has positive width.
            double centerStartTy = left == EdgeTopology.Groove ? ld : xStartTy;
            double centerStartLy = left == EdgeTopology.Groove ? ld : xStartLy;
            double centerEndTy = right == EdgeTopology.Groove ? length - ld : xEndTy;
            double centerEndLy = right == EdgeTopology.Groove ? length - ld : xEndLy;
            MakeTrapezoidQuad(m, centerStartTy, centerEndTy, ty, centerStartLy, centerEndLy, ly, z, backSide);

            // Tenons are rectangles outside the 0..length range and fill the protruding parts of
            // the footprint.
            if (left == EdgeTopology.Tenon)
            {
                MakeQuad(m, -ld, ty, 0, ly, z, backSide);
            }

            if (right == EdgeTopology.Tenon)
            {
                MakeQuad(m, length, ty, length + ld, ly, z, backSide);
            }
        });
        
        return data;
    }

    /// <summary>
    /// Adds one horizontal trapezoid at height z. Its bottom row runs xStart1..xEnd1 at y1 and its
    /// top row runs xStart2..xEnd2 at y2. When y2 &gt; y1 and the rows run in increasing X,
    /// backSide true gives an upward (+Z) normal and false gives a downward one.
    /// </summary>
    private static void MakeTrapezoidQuad(MeshGeometry3D m, double xStart1, double xEnd1, double y1, double xStart2, double xEnd2, double y2, double z, bool backSide)
    {
        // Skips a band thinner than 0.01 in Y, or one where both rows are empty or reversed. If
        // only one row is empty, the band is still drawn as a quad that collapses to a triangle.
        if (Math.Abs(y2 - y1) < 0.01) return;
        if (xEnd1 <= xStart1 + 0.01 && xEnd2 <= xStart2 + 0.01) return;

        Point3D p1 = new Point3D(xStart1, y1, z);
        Point3D p2 = new Point3D(xEnd1, y1, z);
        Point3D p3 = new Point3D(xEnd2, y2, z);
        Point3D p4 = new Point3D(xStart2, y2, z);

        // backSide true keeps the points counterclockwise seen from above; the else branch
        // reverses them.
        if (backSide)
        {
            AddQuad(m, p1, p2, p3, p4);
        }
        else
        {
            AddQuad(m, p1, p4, p3, p2);
        }
    }

    /// <summary>
    /// Builds a straight rectangular block with an optional tenon or groove at each end; by default
    /// the left end has a tenon and the right end a groove. A left tenon marked as cut off becomes
    /// flat, while a right tenon is never changed here. When the ends have locks, the lock is
    /// clamped and then either passed to the channel variant or extruded from a footprint by
    /// CreateComplexGeometry.
    /// </summary>
    public static BlockGeometryData GetRegularBlock(double length, double width, double height, bool isTenonCutOff = false, EdgeTopology leftEdge = EdgeTopology.Tenon, EdgeTopology rightEdge = EdgeTopology.Groove, bool hasUChannel = false, double customLockWidth = 0, double customLockDepth = 0)
    {
        var left = isTenonCutOff && leftEdge == EdgeTopology.Tenon ? EdgeTopology.FlatCut : leftEdge;
        var right = rightEdge;

        // Flat cuts at both ends mean there is no lock, so the box or channel-box builder is used
        // and the custom lock sizes are not looked at.
        if (left == EdgeTopology.FlatCut && right == EdgeTopology.FlatCut)
        {
            if (!hasUChannel) return GetRalmebexBlock(length, width, height);
            return GetRalmebexUBlock(length, width, height);
        }

        double lw = customLockWidth > 0 ? customLockWidth : ProjectConstants.LockWidth;
        double ld = customLockDepth > 0 ? customLockDepth : ProjectConstants.LockDepth;

        // The width rule matches the trapezoid path. The depth must be under half the length, or
        // it becomes min(30, length / 4) with no lower limit. Example: length 100 with depth 60
        // gives 25.
        if (lw >= width - 20) lw = width / 3;
        if (ld >= length / 2) ld = Math.Min(30, length / 4);

        // GetRegularUBlock receives the already clamped lw and ld and the resolved edges.
        if (hasUChannel) return GetRegularUBlock(length, width, height, left, right, lw, ld);

        double ty = (width - lw) / 2;
        double ly = ty + lw;

        // The footprint is counterclockwise seen from +Z: along Y = 0, up the right end, back
        // along Y = width, and down the left end.
        var outline = new List<Point> {
            new Point(0, 0),
            new Point(length, 0)
        };

        // A groove notches inward to length - ld between ty and ly; a tenon projects out to length
        // + ld over the same band.
        if (right == EdgeTopology.Groove)
        {
            outline.Add(new Point(length, ty));
            outline.Add(new Point(length - ld, ty));
            outline.Add(new Point(length - ld, ly));
            outline.Add(new Point(length, ly));
        }
        else if (right == EdgeTopology.Tenon)
        {
            outline.Add(new Point(length, ty));
            outline.Add(new Point(length + ld, ty));
            outline.Add(new Point(length + ld, ly));
            outline.Add(new Point(length, ly));
        }

        outline.Add(new Point(length, width));
        outline.Add(new Point(0, width));

        // The left points run from ly down to ty because the walk is heading back toward Y = 0.
        if (left == EdgeTopology.Tenon)
        {
            outline.Add(new Point(0, ly));
            outline.Add(new Point(-ld, ly));
            outline.Add(new Point(-ld, ty));
            outline.Add(new Point(0, ty));
        }
        else if (left == EdgeTopology.Groove)
        {
            outline.Add(new Point(0, ly));
            outline.Add(new Point(ld, ly));
            outline.Add(new Point(ld, ty));
            outline.Add(new Point(0, ty));
        }

        // The middle band is shortened by ld at each grooved end so the notch stays empty.
        // Example: length 400, ld 40, a left tenon and a right groove give a middle band from 0 to
        // 360.
        double centerStart = left == EdgeTopology.Groove ? ld : 0;
        double centerEnd = right == EdgeTopology.Groove ? length - ld : length;

        return CreateComplexGeometry(outline.ToArray(), height, (m, z, backSide) =>
        {
            // The two bands outside the lock band always span 0..length; only the middle band and
            // the tenons depend on the edges. Together they must tile exactly the outline passed
            // above, because GenerateWalls builds the sides from that outline alone.
            MakeQuad(m, 0, 0, length, ty, z, backSide);
            MakeQuad(m, 0, ly, length, width, z, backSide);

            // The middle band is left out when the groove allowances leave no positive span.
            if (centerEnd > centerStart)
            {
                MakeQuad(m, centerStart, ty, centerEnd, ly, z, backSide);
            }

            if (left == EdgeTopology.Tenon)
            {
                MakeQuad(m, -ld, ty, 0, ly, z, backSide);
            }

            if (right == EdgeTopology.Tenon)
            {
                MakeQuad(m, length, ty, length + ld, ly, z, backSide);
            }
        });
    }

    /// <summary>
    /// Builds an axis-aligned box from (0, 0, 0) to (length, width, height) out of six quads and
    /// its 12 edges, without going through CreateComplexGeometry.
    /// </summary>
    public static BlockGeometryData GetRalmebexBlock(double length, double width, double height)
    {
        BlockGeometryData data = new BlockGeometryData();
        var mesh = data.Mesh;
        
        Point3D p1 = new Point3D(0, 0, 0);
        Point3D p2 = new Point3D(length, 0, 0);
        Point3D p3 = new Point3D(length, width, 0);
        Point3D p4 = new Point3D(0, width, 0);
        
        Point3D p5 = new Point3D(0, 0, height);
        Point3D p6 = new Point3D(length, 0, height);
        Point3D p7 = new Point3D(length, width, height);
        Point3D p8 = new Point3D(0, width, height);

        // The bottom is listed clockwise seen from above so it faces -Z. The top and the four
        // sides are listed counterclockwise as seen from outside.
        AddQuad(mesh, p1, p4, p3, p2); 
        AddQuad(mesh, p5, p6, p7, p8); 
        AddQuad(mesh, p1, p2, p6, p5); 
        AddQuad(mesh, p2, p3, p7, p6); 
        AddQuad(mesh, p3, p4, p8, p7); 
        AddQuad(mesh, p4, p1, p5, p8); 

        // Add Wireframe lines (12 edges)
        AddLine(data.Wireframe, p1, p2);
        // Each AddLine call adds one segment: first the four bottom edges, then the four top
        // edges, then the four verticals.
        AddLine(data.Wireframe, p2, p3);
        AddLine(data.Wireframe, p3, p4);
        AddLine(data.Wireframe, p4, p1);
        
        AddLine(data.Wireframe, p5, p6);
        AddLine(data.Wireframe, p6, p7);
        AddLine(data.Wireframe, p7, p8);
        AddLine(data.Wireframe, p8, p5);
        
        AddLine(data.Wireframe, p1, p5);
        AddLine(data.Wireframe, p2, p6);
        AddLine(data.Wireframe, p3, p7);
        AddLine(data.Wireframe, p4, p8);

        return data;
    }

    /// <summary>
    /// Builds a corner block whose footprint has X across the width and Y along the length. A tenon
    /// centred in the width projects past Y = 0. A groove is cut into the left side (isLeft) or the
    /// right side, near the far end. isTenonCutOff removes the projection, and hasUChannel hands
    /// the work to GetCornerUBlock.
    /// </summary>
    public static BlockGeometryData GetCornerBlock(double length, double width, double height, bool isLeft, bool isMb400, bool isTenonCutOff = false, bool hasUChannel = false)
    {
        bool forceK = isTenonCutOff;
        double actualWidth = width;
        double actualLength = length;

        if (hasUChannel) return GetCornerUBlock(actualLength, actualWidth, height, isLeft, forceK);

        // 標準的な寸法取得（定数を流用）
        double lw = ProjectConstants.LockWidth >= actualWidth - 20 ? actualWidth / 3 : ProjectConstants.LockWidth;
        // The lock width follows the same rule as for straight blocks. The depth is capped at 45%
        // of the width; for example, width 60 caps it at 27.
        double ld = Math.Min(ProjectConstants.LockDepth, actualWidth * 0.45);
        
        // 中央基準のロック位置計算
        double offset = (actualWidth - lw) / 2;
        // tw and tLock are the X bounds of the tenon. tRemain..tTotal is the groove's Y span,
        // ending offset short of Y = length. Example: width 200, length 500 and lock width 60 give
        // tw 70, tLock 130, tRemain 370 and tTotal 430.
        double tw = (actualWidth - lw) / 2;
        double tLock = tw + lw;
        double tRemain = actualLength - offset - lw;
        double tTotal = actualLength - offset;

        // 先端のほぞ（切断時は張り出しなし）
        double apexDelta = forceK ? 0.0 : -ld;
        
        // The twelve points run counterclockwise from +Z, starting at the tenon's far corner. When
        // the tenon is cut off, apexDelta is 0, so points 0 and 1 coincide, as do points 10 and
        // 11. The 0.01 checks in CreateComplexGeometry and GenerateWalls then skip those
        // zero-length edges.
        Point[] outline = new Point[12];
        Action<MeshGeometry3D, double, bool> addFacesAction;

        if (isLeft)
        {
            // 左隅: 左側面に溝
            outline[0] = new Point(tLock, apexDelta);
            // For a left corner, the groove is cut in from X = 0 by ld between tRemain and tTotal,
            // so the walk goes in to X = ld and back out.
            outline[1] = new Point(tLock, 0);
            outline[2] = new Point(actualWidth, 0);
            outline[3] = new Point(actualWidth, actualLength);
            outline[4] = new Point(0, actualLength);
            outline[5] = new Point(0, tTotal);
            outline[6] = new Point(ld, tTotal);
            outline[7] = new Point(ld, tRemain);
            outline[8] = new Point(0, tRemain);
            outline[9] = new Point(0, 0);
            outline[10] = new Point(tw, 0);
            outline[11] = new Point(tw, apexDelta);

            addFacesAction = (m, z2, back) =>
            {
                // The footprint is tiled by the tenon (left out when cut off), the slab up to
                // tRemain, the groove band starting at X = ld, and the slab from tTotal to the
                // end.
                if (!forceK) MakeQuad(m, tw, -ld, tLock, 0, z2, back); // Apex
                MakeQuad(m, 0, 0, actualWidth, tRemain, z2, back);
                MakeQuad(m, ld, tRemain, actualWidth, tTotal, z2, back);
                MakeQuad(m, 0, tTotal, actualWidth, actualLength, z2, back);
            };
        }
        else
        {
            // 右隅: 右側面に溝
            outline[0] = new Point(tLock, apexDelta);
            outline[1] = new Point(tLock, 0);
            outline[2] = new Point(actualWidth, 0);
            // For a right corner, the same groove is cut in from X = width and reaches back to
            // width - ld.
            outline[3] = new Point(actualWidth, tRemain);
            outline[4] = new Point(actualWidth - ld, tRemain);
            outline[5] = new Point(actualWidth - ld, tTotal);
            outline[6] = new Point(actualWidth, tTotal);
            outline[7] = new Point(actualWidth, actualLength);
            outline[8] = new Point(0, actualLength);
            outline[9] = new Point(0, 0);
            outline[10] = new Point(tw, 0);
            outline[11] = new Point(tw, apexDelta);

            addFacesAction = (m, z2, back) =>
            {
                if (!forceK) MakeQuad(m, tw, -ld, tLock, 0, z2, back); // Apex
                MakeQuad(m, 0, 0, actualWidth, tRemain, z2, back);
                // Here the groove band stops at width - ld instead of starting at ld.
                MakeQuad(m, 0, tRemain, actualWidth - ld, tTotal, z2, back);
                MakeQuad(m, 0, tTotal, actualWidth, actualLength, z2, back);
            };
        }

        return CreateComplexGeometry(outline, height, addFacesAction);
    }

    // --- 内部幾何補助メソッド ---

    private static BlockGeometryData CreateComplexGeometry(Point[] footprint, double height, Action<MeshGeometry3D, double, bool> addFaces)
    {
        // Extrudes a footprint polygon into a prism of the given height. The callback must tile
        // the footprint with quads at the z it receives, passing its bool on as backSide. It is
        // called for the bottom at z = 0 facing down and for the top at z = height facing up.
        // Walls and edges come from the footprint alone, so a callback that does not cover the
        // same shape leaves holes or overlaps.
        BlockGeometryData data = new BlockGeometryData();
        
        // 上下フェイス (Zが0:下を向く=前面, Zがheight:上を向く=前面)
        addFaces(data.Mesh, 0, false);
        addFaces(data.Mesh, height, true);
        
        // 側面 (Wall)
        GenerateWalls(data.Mesh, footprint, height);

        // 稜線（Wireframe）を生成
        for (int i = 0; i < footprint.Length; i++)
        {
            // Each footprint edge adds three segments: its bottom copy, its top copy, and a
            // vertical at its first point. Every vertex begins one edge, so each vertex gets one
            // vertical.
            Point p1 = footprint[i];
            Point p2 = footprint[(i + 1) % footprint.Length];
            // Zero-length edges are skipped; the shared point still gets its vertical from the
            // following edge.
            if (Math.Abs(p1.X - p2.X) < 0.01 && Math.Abs(p1.Y - p2.Y) < 0.01) continue;
            // 底面
            data.Wireframe.Add(new Point3D(p1.X, p1.Y, 0));
            data.Wireframe.Add(new Point3D(p2.X, p2.Y, 0));
            // 上面
            data.Wireframe.Add(new Point3D(p1.X, p1.Y, height));
            data.Wireframe.Add(new Point3D(p2.X, p2.Y, height));
            // 垂直線
            data.Wireframe.Add(new Point3D(p1.X, p1.Y, 0));
            data.Wireframe.Add(new Point3D(p1.X, p1.Y, height));
        }

        return data;
    }

    /// <summary>
    /// Adds one vertical rectangle per footprint edge, from z = 0 to height. The points are ordered
    /// p1 low, p2 low, p2 high, p1 high. With a counterclockwise footprint each wall faces outward;
    /// a clockwise footprint would turn every wall inward.
    /// </summary>
    private static void GenerateWalls(MeshGeometry3D m, Point[] footprint, double height)
    {
        for (int i = 0; i < footprint.Length; i++)
        {
            Point p1 = footprint[i];
            Point p2 = footprint[(i + 1) % footprint.Length];
            if (Math.Abs(p1.X - p2.X) < 0.01 && Math.Abs(p1.Y - p2.Y) < 0.01) continue; // ゼロ壁はスキップ

            // Each wall appends four positions of its own instead of reusing a neighbour's; idx is
            // the first of them.
            int idx = m.Positions.Count;
            m.Positions.Add(new Point3D(p1.X, p1.Y, 0));
            m.Positions.Add(new Point3D(p2.X, p2.Y, 0));
            m.Positions.Add(new Point3D(p2.X, p2.Y, height));
            m.Positions.Add(new Point3D(p1.X, p1.Y, height));

            m.TriangleIndices.Add(idx); m.TriangleIndices.Add(idx+1); m.TriangleIndices.Add(idx+2);
            m.TriangleIndices.Add(idx); m.TriangleIndices.Add(idx+2); m.TriangleIndices.Add(idx+3);
        }
    }

    /// <summary>
    /// Adds an axis-aligned rectangle at height z from (x1, y1) to (x2, y2). With x1 &lt; x2 and y1
    /// &lt; y2, backSide true faces +Z and false faces -Z; swapping the corners along one axis
    /// flips that. Rectangles narrower than 0.01 in either direction are dropped.
    /// </summary>
    private static void MakeQuad(MeshGeometry3D m, double x1, double y1, double x2, double y2, double z, bool backSide)
    {
        if (Math.Abs(x2 - x1) < 0.01 || Math.Abs(y2 - y1) < 0.01) return;
        int idx = m.Positions.Count;
        m.Positions.Add(new Point3D(x1, y1, z));
        m.Positions.Add(new Point3D(x2, y1, z));
        m.Positions.Add(new Point3D(x2, y2, z));
        m.Positions.Add(new Point3D(x1, y2, z));

        // Triangles (0,1,2) and (0,2,3) run counterclockwise seen from above; the else branch
        // reverses both.
        if (backSide)
        {
            m.TriangleIndices.Add(idx); m.TriangleIndices.Add(idx + 1); m.TriangleIndices.Add(idx + 2);
            m.TriangleIndices.Add(idx); m.TriangleIndices.Add(idx + 2); m.TriangleIndices.Add(idx + 3);
        }
        else
        {
            m.TriangleIndices.Add(idx); m.TriangleIndices.Add(idx + 2); m.TriangleIndices.Add(idx + 1);
            m.TriangleIndices.Add(idx); m.TriangleIndices.Add(idx + 3); m.TriangleIndices.Add(idx + 2);
        }
    }


    /// <summary>
    /// Appends four positions and the triangles (0,1,2) and (0,2,3). Which side faces out depends
    /// only on the order of the points passed: counterclockwise as seen from the front.
    /// </summary>
    private static void AddQuad(MeshGeometry3D m, Point3D p1, Point3D p2, Point3D p3, Point3D p4)
    {
        int idx = m.Positions.Count;
        m.Positions.Add(p1); m.Positions.Add(p2); m.Positions.Add(p3); m.Positions.Add(p4);
        m.TriangleIndices.Add(idx); m.TriangleIndices.Add(idx + 1); m.TriangleIndices.Add(idx + 2);
        m.TriangleIndices.Add(idx); m.TriangleIndices.Add(idx + 2); m.TriangleIndices.Add(idx + 3);
    }

    /// <summary>
    /// Adds one segment as two consecutive points; the collection must stay in pairs for the
    /// segments to line up.
    /// </summary>
    private static void AddLine(Point3DCollection col, Point3D p1, Point3D p2)
    {
        col.Add(p1);
        col.Add(p2);
    }
    #region U-Channel Geometry

    /// <summary>
    /// Builds a straight box with an open channel along X and no lock, from 14 explicit quads. The
    /// side walls are wallThickness wide and the channel floor sits at beamDepth. A block too small
    /// for the channel falls back to GetRalmebexBlock.
    /// </summary>
    public static BlockGeometryData GetRalmebexUBlock(double length, double width, double height)
    {
        BlockGeometryData data = new BlockGeometryData();
        var mesh = data.Mesh;
        
        // Wall thickness and channel floor height
        double wallThickness = Math.Clamp(Math.Round(width * 0.25), 50, 90);
        // The wall is a quarter of the width and the floor 30% of the height, each rounded with
        // Math.Round's default round-half-to-even rule and then clamped. Example: width 250 gives
        // 62.5, rounded to 62; width 150 gives 38, raised to 50; height 240 gives 72.
        double beamDepth = Math.Clamp(Math.Round(height * 0.30), 60, 100);
        
        // Safety: If too small, switch to standard solid block
        if (width <= wallThickness * 2 + 20 || height <= beamDepth + 20)
        {
            // The channel must be more than 20 wide and more than 20 deep above the floor.
            // Example: width 100 gives walls of 50, and 100 <= 120, so the solid box is returned.
            return GetRalmebexBlock(length, width, height);
        }

        double innerY1 = wallThickness;
        double innerY2 = width - wallThickness;
        double webHeight = beamDepth;

        // Vertices
        // Bottom Face (Z=0)
        Point3D b1 = new Point3D(0, 0, 0);
        Point3D b2 = new Point3D(0, width, 0);
        Point3D b3 = new Point3D(length, width, 0);
        Point3D b4 = new Point3D(length, 0, 0);

        Point3D b5 = new Point3D(0, innerY1, 0);
        Point3D b6 = new Point3D(0, innerY2, 0);
        Point3D b7 = new Point3D(length, innerY1, 0);
        Point3D b8 = new Point3D(length, innerY2, 0);

        // Top Rim Face (Z=Height)
        Point3D t1 = new Point3D(0, 0, height);
        Point3D t2 = new Point3D(length, 0, height);
        Point3D t3 = new Point3D(length, innerY1, height);
        Point3D t4 = new Point3D(0, innerY1, height);

        Point3D t5 = new Point3D(0, innerY2, height);
        Point3D t6 = new Point3D(length, innerY2, height);
        Point3D t7 = new Point3D(length, width, height);
        Point3D t8 = new Point3D(0, width, height);

        // Channel Floor (Z=BeamDepth)
        Point3D m1 = new Point3D(0, innerY1, webHeight);
        Point3D m2 = new Point3D(length, innerY1, webHeight);
        Point3D m3 = new Point3D(length, innerY2, webHeight);
        Point3D m4 = new Point3D(0, innerY2, webHeight);

        // Faces
        // 1. Bottom
        AddQuad(mesh, b1, b2, b3, b4);

        // 2. Outer Side Walls
        AddQuad(mesh, b1, b4, t2, t1);
        AddQuad(mesh, b3, b2, t8, t7);

        // 3. Top Rims
        AddQuad(mesh, t1, t2, t3, t4);
        AddQuad(mesh, t5, t6, t7, t8);

        // 4. Inner Walls and Channel Floor
        AddQuad(mesh, t4, t3, m2, m1);
        // The channel floor lies at beamDepth between the inner walls; the inner walls run from
        // the rim top down to it.
        AddQuad(mesh, m1, m2, m3, m4);
        AddQuad(mesh, m4, m3, t6, t5);

        // 5. End Faces (X=0)
        AddQuad(mesh, b1, t1, t4, b5);
        // Each end face is split into three pieces: the two full-height wall sections and the part
        // below the floor between innerY1 and innerY2.
        AddQuad(mesh, b5, m1, m4, b6);
        AddQuad(mesh, b6, t5, t8, b2);

        // End Faces (X=length)
        AddQuad(mesh, b7, t3, t2, b4);
        AddQuad(mesh, b8, m3, m2, b7);
        AddQuad(mesh, b3, t7, t6, b8);


        // Add Wireframe lines (Outline + Inner Channel boundaries)
        var w = data.Wireframe;
        // Eight edges run along X: the two bottom edges, the two outer top edges, and the rim and
        // floor edges of each inner wall.
        AddLine(w, b1, b4); AddLine(w, b2, b3); AddLine(w, t1, t2); AddLine(w, t4, t3);
        AddLine(w, m1, m2); AddLine(w, m4, m3); AddLine(w, t5, t6); AddLine(w, t8, t7);
        
        // Front and back boundaries lines
        double[] facesY = { 0, length };
        // Each value in facesY is used as the X of one end, and eight segments trace that end's
        // U-shaped outline.
        foreach (double fy in facesY) {
            AddLine(w, new Point3D(fy, 0, 0), new Point3D(fy, width, 0));
            AddLine(w, new Point3D(fy, 0, 0), new Point3D(fy, 0, height));
            AddLine(w, new Point3D(fy, 0, height), new Point3D(fy, innerY1, height));
            AddLine(w, new Point3D(fy, innerY1, height), new Point3D(fy, innerY1, webHeight));
            AddLine(w, new Point3D(fy, innerY1, webHeight), new Point3D(fy, innerY2, webHeight));
            AddLine(w, new Point3D(fy, innerY2, webHeight), new Point3D(fy, innerY2, height));
            AddLine(w, new Point3D(fy, innerY2, height), new Point3D(fy, width, height));
            AddLine(w, new Point3D(fy, width, height), new Point3D(fy, width, 0));
        }

        return data;
    }

    /// <summary>
    /// Angle-cut block with an open channel and flat ends; no lock is drawn. The floor height range
    /// depends on IsRalmebex: 60–100 when it is set, otherwise 80–180.
    /// </summary>
    private static BlockGeometryData GetTrapezoidUBlock(BlockModel block, double length, double width, double height)
    {
        // Walls and floor are sized as in the straight channel box, except that when IsRalmebex is
        // unset the floor is clamped to the larger range.
        double wallThickness = Math.Clamp(Math.Round(width * 0.25), 50, 90);
        double beamDepth = block.IsRalmebex
            ? Math.Clamp(Math.Round(height * 0.30), 60, 100)
            : Math.Clamp(Math.Round(height * 0.30), 80, 180);

        // Safety: If too small, delegate to the solid trapezoid block
        if (width <= wallThickness * 2 + 20 || height <= beamDepth + 20)
        {
            // The fallback passes FlatCut at both ends and zero lock sizes, which
            // GetTrapezoidBlock turns into the plain four-point trapezoid.
            return GetTrapezoidBlock(block, length, width, height, EdgeTopology.FlatCut, EdgeTopology.FlatCut, 0, 0);
        }

        BlockGeometryData data = new BlockGeometryData();
        var mesh = data.Mesh;
        var w = data.Wireframe;

        double innerY1 = wallThickness;
        double innerY2 = width - wallThickness;
        double webHeight = beamDepth;

        // カット面のX座標（Y位置ごと）
        double startX0 = block.GetStartXAt(0);
        // These are the cut X positions at the four Y lines where the cross-section changes: outer
        // face, inner wall, inner wall, outer face. Each cut face is split along them so that it
        // follows the angled cut.
        double startX1 = block.GetStartXAt(innerY1);
        double startX2 = block.GetStartXAt(innerY2);
        double startXW = block.GetStartXAt(width);
        double endX0 = block.GetEndXAt(0);
        double endX1 = block.GetEndXAt(innerY1);
        double endX2 = block.GetEndXAt(innerY2);
        double endXW = block.GetEndXAt(width);

        // Bottom
        AddQuad(mesh, new Point3D(startX0, 0, 0), new Point3D(startXW, width, 0), new Point3D(endXW, width, 0), new Point3D(endX0, 0, 0));

        // Outer Side Walls
        AddQuad(mesh, new Point3D(startX0, 0, 0), new Point3D(endX0, 0, 0), new Point3D(endX0, 0, height), new Point3D(startX0, 0, height));
        // The side walls at Y = 0 and Y = width run between the cut positions at their own Y.
        AddQuad(mesh, new Point3D(endXW, width, 0), new Point3D(startXW, width, 0), new Point3D(startXW, width, height), new Point3D(endXW, width, height));

        // Top Rims
        AddQuad(mesh, new Point3D(startX0, 0, height), new Point3D(endX0, 0, height), new Point3D(endX1, innerY1, height), new Point3D(startX1, innerY1, height));
        AddQuad(mesh, new Point3D(startX2, innerY2, height), new Point3D(endX2, innerY2, height), new Point3D(endXW, width, height), new Point3D(startXW, width, height));

        // Inner Walls and Channel Floor
        AddQuad(mesh, new Point3D(startX1, innerY1, height), new Point3D(endX1, innerY1, height), new Point3D(endX1, innerY1, webHeight), new Point3D(startX1, innerY1, webHeight));
        // The floor quad uses the cut positions at the two inner wall lines, so it is itself a
        // trapezoid.
        AddQuad(mesh, new Point3D(startX1, innerY1, webHeight), new Point3D(endX1, innerY1, webHeight), new Point3D(endX2, innerY2, webHeight), new Point3D(startX2, innerY2, webHeight));
        AddQuad(mesh, new Point3D(startX2, innerY2, webHeight), new Point3D(endX2, innerY2, webHeight), new Point3D(endX2, innerY2, height), new Point3D(startX2, innerY2, height));

        // Start Cut Faces
        AddQuad(mesh, new Point3D(startX0, 0, 0), new Point3D(startX0, 0, height), new Point3D(startX1, innerY1, height), new Point3D(startX1, innerY1, 0));
        // The start cut faces are slanted quads: two full-height wall pieces and a middle piece
        // below the floor. The end cut faces use the same three pieces at the end positions, with
        // their point order reversed.
        AddQuad(mesh, new Point3D(startX1, innerY1, 0), new Point3D(startX1, innerY1, webHeight), new Point3D(startX2, innerY2, webHeight), new Point3D(startX2, innerY2, 0));
        AddQuad(mesh, new Point3D(startX2, innerY2, 0), new Point3D(startX2, innerY2, height), new Point3D(startXW, width, height), new Point3D(startXW, width, 0));

        // End Cut Faces
        AddQuad(mesh, new Point3D(endX1, innerY1, 0), new Point3D(endX1, innerY1, height), new Point3D(endX0, 0, height), new Point3D(endX0, 0, 0));
        AddQuad(mesh, new Point3D(endX2, innerY2, 0), new Point3D(endX2, innerY2, webHeight), new Point3D(endX1, innerY1, webHeight), new Point3D(endX1, innerY1, 0));
        AddQuad(mesh, new Point3D(endXW, width, 0), new Point3D(endXW, width, height), new Point3D(endX2, innerY2, height), new Point3D(endX2, innerY2, 0));

        // Wireframes
        AddLine(w, new Point3D(startX0, 0, 0), new Point3D(endX0, 0, 0));
        // Eight edges run from the start cut to the end cut, as in the straight channel box.
        AddLine(w, new Point3D(startXW, width, 0), new Point3D(endXW, width, 0));
        AddLine(w, new Point3D(startX0, 0, height), new Point3D(endX0, 0, height));
        AddLine(w, new Point3D(startX1, innerY1, height), new Point3D(endX1, innerY1, height));
        AddLine(w, new Point3D(startX1, innerY1, webHeight), new Point3D(endX1, innerY1, webHeight));
        AddLine(w, new Point3D(startX2, innerY2, webHeight), new Point3D(endX2, innerY2, webHeight));
        AddLine(w, new Point3D(startX2, innerY2, height), new Point3D(endX2, innerY2, height));
        AddLine(w, new Point3D(startXW, width, height), new Point3D(endXW, width, height));

        // Then the U-shaped outline of each cut face is added.
        AddTrapezoidEndWireframe(w, startX0, startX1, startX2, startXW, innerY1, innerY2, width, webHeight, height);
        AddTrapezoidEndWireframe(w, endX0, endX1, endX2, endXW, innerY1, innerY2, width, webHeight, height);

        return data;
    }

    /// <summary>
    /// Traces one cut face's profile at the four given X values with eight segments: the slanted
    /// bottom edge, each outer vertical, the two rim edges, the inner walls down to the floor, and
    /// the floor.
    /// </summary>
    private static void AddTrapezoidEndWireframe(Point3DCollection w, double x0, double x1, double x2, double xW, double innerY1, double innerY2, double width, double webHeight, double height)
    {
        AddLine(w, new Point3D(x0, 0, 0), new Point3D(xW, width, 0));
        AddLine(w, new Point3D(x0, 0, 0), new Point3D(x0, 0, height));
        AddLine(w, new Point3D(x0, 0, height), new Point3D(x1, innerY1, height));
        AddLine(w, new Point3D(x1, innerY1, height), new Point3D(x1, innerY1, webHeight));
        AddLine(w, new Point3D(x1, innerY1, webHeight), new Point3D(x2, innerY2, webHeight));
        AddLine(w, new Point3D(x2, innerY2, webHeight), new Point3D(x2, innerY2, height));
        AddLine(w, new Point3D(x2, innerY2, height), new Point3D(xW, width, height));
        AddLine(w, new Point3D(xW, width, height), new Point3D(xW, width, 0));
    }

    /// <summary>
    /// Builds a straight channel block with a tenon or groove at each end. The lock is only
    /// beamDepth tall, so it ends at the channel floor, and both rims run the full length with flat
    /// ends. Faces are listed by hand in five groups: bottom, upward faces, long walls, rim ends,
    /// and each end below the floor.
    /// </summary>
    private static BlockGeometryData GetRegularUBlock(double length, double width, double height, EdgeTopology left, EdgeTopology right, double lockWidth, double lockDepth)
    {
        BlockGeometryData data = new BlockGeometryData();
        var mesh = data.Mesh;
        var w = data.Wireframe;

        double ty = (width - lockWidth) / 2;
        double ly = ty + lockWidth;
        double wallThickness = Math.Clamp(Math.Round(width * 0.25), 50, 90);
        // The inner walls never cut into the lock band: innerY1 is at most ty and innerY2 at least
        // ly. Example: width 200 and lock width 60 give ty 70, ly 130 and wall 50, so innerY1 is
        // 50 and innerY2 is 150; a lock width of 120 gives ty 40, which pulls innerY1 down to 40.
        double innerY1 = Math.Min(wallThickness, ty);
        double innerY2 = Math.Max(width - wallThickness, ly);
        // The floor uses the 80–180 range here rather than the 60–100 of GetRalmebexUBlock; height
        // 240 gives 72, raised to 80.
        double beamDepth = Math.Clamp(Math.Round(height * 0.30), 80, 180);

        // Safety: If too small, delegate to standard blocks
        if (width <= innerY1 * 2 + 20 || height <= beamDepth + 20)
        {
            // Falls back to the solid locked block with the same edges and sizes. isTenonCutOff is
            // false because the left edge is already resolved, and hasUChannel is false so the
            // call cannot come back here.
            return GetRegularBlock(length, width, height, false, left, right, false, lockWidth, lockDepth);
        }

        // The strip between the inner walls is shortened by lockDepth at each grooved end. If that
        // leaves no positive span, it covers the whole length instead.
        double floorStart = left == EdgeTopology.Groove ? lockDepth : 0;
        double floorEnd = right == EdgeTopology.Groove ? length - lockDepth : length;
        if (floorEnd <= floorStart) { floorStart = 0; floorEnd = length; }

        // --- 1. Bottom ---
        MakeQuad(mesh, 0, 0, length, innerY1, 0, false);
        MakeQuad(mesh, 0, innerY2, length, width, 0, false);

        // At a grooved end, the bottom between innerY1 and innerY2 is split: the strips beside the
        // notch reach the end, while the notch itself (ty..ly) is left open.
        if (left == EdgeTopology.Groove)
        {
            MakeQuad(mesh, 0, innerY1, lockDepth, ty, 0, false);
            MakeQuad(mesh, 0, ly, lockDepth, innerY2, 0, false);
        }
        else if (left == EdgeTopology.Tenon)
        {
            // A tenon's bottom is the projecting rectangle beyond X = 0.
            MakeQuad(mesh, -lockDepth, ty, 0, ly, 0, false);
        }

        if (right == EdgeTopology.Groove)
        {
            MakeQuad(mesh, length - lockDepth, innerY1, length, ty, 0, false);
            MakeQuad(mesh, length - lockDepth, ly, length, innerY2, 0, false);
        }
        else if (right == EdgeTopology.Tenon)
        {
            MakeQuad(mesh, length, ty, length + lockDepth, ly, 0, false);
        }

        // The centre strip fills the rest of the region between the outer bottom strips.
        MakeQuad(mesh, floorStart, innerY1, floorEnd, innerY2, 0, false);

        // --- 2. Top Rims and Channel Floor ---
        MakeQuad(mesh, 0, 0, length, innerY1, height, true);
        // The upward faces are the rim tops at full height and everything between them at floor
        // height, including a tenon's top, so a tenon stands beamDepth high.
        MakeQuad(mesh, 0, innerY2, length, width, height, true);

        if (left == EdgeTopology.Groove)
        {
            MakeQuad(mesh, 0, innerY1, lockDepth, ty, beamDepth, true);
            MakeQuad(mesh, 0, ly, lockDepth, innerY2, beamDepth, true);
        }
        else if (left == EdgeTopology.Tenon)
        {
            MakeQuad(mesh, -lockDepth, ty, 0, ly, beamDepth, true);
        }

        if (right == EdgeTopology.Groove)
        {
            MakeQuad(mesh, length - lockDepth, innerY1, length, ty, beamDepth, true);
            MakeQuad(mesh, length - lockDepth, ly, length, innerY2, beamDepth, true);
        }
        else if (right == EdgeTopology.Tenon)
        {
            MakeQuad(mesh, length, ty, length + lockDepth, ly, beamDepth, true);
        }

        // The channel floor uses the same X bounds as the centre bottom strip.
        MakeQuad(mesh, floorStart, innerY1, floorEnd, innerY2, beamDepth, true);

        // --- 3. Outer and Inner Walls ---
        AddQuad(mesh, new Point3D(0, 0, 0), new Point3D(length, 0, 0), new Point3D(length, 0, height), new Point3D(0, 0, height));
        // Long walls: the outer faces at Y = 0 and Y = width span the full height, and the inner
        // faces at innerY1 and innerY2 run from the floor up to the rim.
        AddQuad(mesh, new Point3D(length, width, 0), new Point3D(0, width, 0), new Point3D(0, width, height), new Point3D(length, width, height));
        AddQuad(mesh, new Point3D(0, innerY1, height), new Point3D(length, innerY1, height), new Point3D(length, innerY1, beamDepth), new Point3D(0, innerY1, beamDepth));
        AddQuad(mesh, new Point3D(0, innerY2, beamDepth), new Point3D(length, innerY2, beamDepth), new Point3D(length, innerY2, height), new Point3D(0, innerY2, height));

        // End walls of the rims
        AddQuad(mesh, new Point3D(0, 0, 0), new Point3D(0, 0, height), new Point3D(0, innerY1, height), new Point3D(0, innerY1, 0));
        // The rim ends at X = 0 and X = length are full height and do not depend on the lock.
        AddQuad(mesh, new Point3D(0, innerY2, 0), new Point3D(0, innerY2, height), new Point3D(0, width, height), new Point3D(0, width, 0));
        AddQuad(mesh, new Point3D(length, innerY1, 0), new Point3D(length, innerY1, height), new Point3D(length, 0, height), new Point3D(length, 0, 0));
        AddQuad(mesh, new Point3D(length, width, 0), new Point3D(length, width, height), new Point3D(length, innerY2, height), new Point3D(length, innerY2, 0));

        // --- 4. Left End (X=0) below the channel ---
        if (left == EdgeTopology.FlatCut)
        {
            // A flat left end gets one face below the floor between the inner walls.
            AddQuad(mesh, new Point3D(0, innerY1, 0), new Point3D(0, innerY1, beamDepth), new Point3D(0, innerY2, beamDepth), new Point3D(0, innerY2, 0));
        }
        else if (left == EdgeTopology.Tenon)
        {
            // A left tenon gets flanks at X = 0 on either side of the band ty..ly, then the
            // tenon's two sides and its face at X = -lockDepth.
            AddQuad(mesh, new Point3D(0, innerY1, 0), new Point3D(0, innerY1, beamDepth), new Point3D(0, ty, beamDepth), new Point3D(0, ty, 0));
            AddQuad(mesh, new Point3D(0, ly, 0), new Point3D(0, ly, beamDepth), new Point3D(0, innerY2, beamDepth), new Point3D(0, innerY2, 0));
            AddQuad(mesh, new Point3D(-lockDepth, ty, 0), new Point3D(0, ty, 0), new Point3D(0, ty, beamDepth), new Point3D(-lockDepth, ty, beamDepth));
            AddQuad(mesh, new Point3D(0, ly, 0), new Point3D(-lockDepth, ly, 0), new Point3D(-lockDepth, ly, beamDepth), new Point3D(0, ly, beamDepth));
            AddQuad(mesh, new Point3D(-lockDepth, ty, 0), new Point3D(-lockDepth, ty, beamDepth), new Point3D(-lockDepth, ly, beamDepth), new Point3D(-lockDepth, ly, 0));
        }
        else if (left == EdgeTopology.Groove)
        {
            // A left groove gets the same flanks, then the groove's two sides and its back at X =
            // lockDepth.
            AddQuad(mesh, new Point3D(0, innerY1, 0), new Point3D(0, innerY1, beamDepth), new Point3D(0, ty, beamDepth), new Point3D(0, ty, 0));
            AddQuad(mesh, new Point3D(0, ly, 0), new Point3D(0, ly, beamDepth), new Point3D(0, innerY2, beamDepth), new Point3D(0, innerY2, 0));
            AddQuad(mesh, new Point3D(0, ty, 0), new Point3D(0, ty, beamDepth), new Point3D(lockDepth, ty, beamDepth), new Point3D(lockDepth, ty, 0));
            AddQuad(mesh, new Point3D(lockDepth, ly, 0), new Point3D(lockDepth, ly, beamDepth), new Point3D(0, ly, beamDepth), new Point3D(0, ly, 0));
            AddQuad(mesh, new Point3D(lockDepth, ty, 0), new Point3D(lockDepth, ty, beamDepth), new Point3D(lockDepth, ly, beamDepth), new Point3D(lockDepth, ly, 0));
        }

        // --- 5. Right End (X=length) below the channel ---
        if (right == EdgeTopology.FlatCut)
        {
            // The right end faces mirror the left ones, with mirrored point orders.
            AddQuad(mesh, new Point3D(length, innerY2, 0), new Point3D(length, innerY2, beamDepth), new Point3D(length, innerY1, beamDepth), new Point3D(length, innerY1, 0));
        }
        else if (right == EdgeTopology.Groove)
        {
            AddQuad(mesh, new Point3D(length, ty, 0), new Point3D(length, ty, beamDepth), new Point3D(length, innerY1, beamDepth), new Point3D(length, innerY1, 0));
            AddQuad(mesh, new Point3D(length, innerY2, 0), new Point3D(length, innerY2, beamDepth), new Point3D(length, ly, beamDepth), new Point3D(length, ly, 0));
            AddQuad(mesh, new Point3D(length - lockDepth, ty, 0), new Point3D(length - lockDepth, ty, beamDepth), new Point3D(length, ty, beamDepth), new Point3D(length, ty, 0));
            AddQuad(mesh, new Point3D(length, ly, 0), new Point3D(length, ly, beamDepth), new Point3D(length - lockDepth, ly, beamDepth), new Point3D(length - lockDepth, ly, 0));
            AddQuad(mesh, new Point3D(length - lockDepth, ly, 0), new Point3D(length - lockDepth, ly, beamDepth), new Point3D(length - lockDepth, ty, beamDepth), new Point3D(length - lockDepth, ty, 0));
        }
        else if (right == EdgeTopology.Tenon)
        {
            AddQuad(mesh, new Point3D(length, ty, 0), new Point3D(length, ty, beamDepth), new Point3D(length, innerY1, beamDepth), new Point3D(length, innerY1, 0));
            AddQuad(mesh, new Point3D(length, innerY2, 0), new Point3D(length, innerY2, beamDepth), new Point3D(length, ly, beamDepth), new Point3D(length, ly, 0));
            AddQuad(mesh, new Point3D(length, ty, 0), new Point3D(length + lockDepth, ty, 0), new Point3D(length + lockDepth, ty, beamDepth), new Point3D(length, ty, beamDepth));
            AddQuad(mesh, new Point3D(length + lockDepth, ly, 0), new Point3D(length, ly, 0), new Point3D(length, ly, beamDepth), new Point3D(length + lockDepth, ly, beamDepth));
            AddQuad(mesh, new Point3D(length + lockDepth, ly, 0), new Point3D(length + lockDepth, ly, beamDepth), new Point3D(length + lockDepth, ty, beamDepth), new Point3D(length + lockDepth, ty, 0));
        }

        // Wireframes
        AddLine(w, new Point3D(0, 0, 0), new Point3D(length, 0, 0));
        // Eight edges run along X, then six segments outline each end; the ends get no bottom or
        // floor segment.
        AddLine(w, new Point3D(0, width, 0), new Point3D(length, width, 0));
        AddLine(w, new Point3D(0, 0, height), new Point3D(length, 0, height));
        AddLine(w, new Point3D(0, innerY1, height), new Point3D(length, innerY1, height));
        AddLine(w, new Point3D(0, innerY1, beamDepth), new Point3D(length, innerY1, beamDepth));
        AddLine(w, new Point3D(0, innerY2, beamDepth), new Point3D(length, innerY2, beamDepth));
        AddLine(w, new Point3D(0, innerY2, height), new Point3D(length, innerY2, height));
        AddLine(w, new Point3D(0, width, height), new Point3D(length, width, height));

        double[] facesX = { 0, length };
        foreach (double fx in facesX) {
            AddLine(w, new Point3D(fx, 0, 0), new Point3D(fx, 0, height));
            AddLine(w, new Point3D(fx, 0, height), new Point3D(fx, innerY1, height));
            AddLine(w, new Point3D(fx, innerY1, height), new Point3D(fx, innerY1, beamDepth));
            AddLine(w, new Point3D(fx, innerY2, beamDepth), new Point3D(fx, innerY2, height));
            AddLine(w, new Point3D(fx, innerY2, height), new Point3D(fx, width, height));
            AddLine(w, new Point3D(fx, width, height), new Point3D(fx, width, 0));
        }

        return data;
    }

    /// <summary>
    /// Builds a corner block with a channel, using the same axes as GetCornerBlock. A main channel
    /// runs along Y from the tenon end, and a side branch opens through the grooved side between
    /// pocketStartY and pocketEndY. A tenon, when present, is beamDepth tall. The lock sizes come
    /// straight from ProjectConstants, without GetCornerBlock's clamping.
    /// </summary>
    private static BlockGeometryData GetCornerUBlock(double length, double width, double height, bool isLeft, bool forceK)
    {
        BlockGeometryData data = new BlockGeometryData();
        var mesh = data.Mesh;
        var w = data.Wireframe;

        double innerWidth = ProjectConstants.LockWidth;
        double lockDepth = ProjectConstants.LockDepth;
        
        // tw and ty both hold the tenon's low X; tRemain..tTotal is the groove's Y span, as in
        // GetCornerBlock.
        double tw = (width - innerWidth) / 2;
        double ty = (width - innerWidth) / 2;
        double ly = ty + innerWidth;
        double tRemain = length - tw - innerWidth;
        double tTotal = length - tw;
        double wallThickness = Math.Clamp(Math.Round(width * 0.25), 50, 90);
        // As in GetRegularUBlock, the inner walls stay outside the tenon band ty..ly.
        double innerX1 = Math.Min(wallThickness, ty);
        double innerX2 = Math.Max(width - wallThickness, ly);
        double beamDepth = Math.Clamp(Math.Round(height * 0.30), 80, 180);
        
        // The side branch extends past the groove span by ty - innerX1 at each end. It stops one
        // wall thickness short of Y = length and does not start below innerX1. Example: width 200,
        // length 500 and lock width 60 give ty 70, innerX1 50, tRemain 370 and tTotal 430, so
        // pocketStartY is 350 and pocketEndY is 450.
        double pocketEndY = Math.Min(length - wallThickness, tTotal + (ty - innerX1));
        double pocketStartY = Math.Max(innerX1, tRemain - (ty - innerX1));

        // Falls back to the solid corner block when the walls or the floor leave no room, or when
        // the branch or the groove would start too near Y = 0. That call passes hasUChannel false,
        // so it cannot come back here.
        if (width <= innerX1 * 2 + 20 || height <= beamDepth + 20 || pocketStartY <= 20 || tRemain <= 10)
        {
            return GetCornerBlock(length, width, height, isLeft, (width >= 400), forceK, false);
        }

        // --- 1. Bottom ---
        if (!forceK) MakeQuad(mesh, ty, -lockDepth, ly, 0, 0, false);
        // The bottom tiling matches GetCornerBlock: tenon, slab to tRemain, groove band, then slab
        // to the end.
        MakeQuad(mesh, 0, 0, width, tRemain, 0, false);
        
        if (isLeft)
        {
            MakeQuad(mesh, lockDepth, tRemain, width, tTotal, 0, false);
        }
        else
        {
            MakeQuad(mesh, 0, tRemain, width - lockDepth, tTotal, 0, false);
        }
        
        MakeQuad(mesh, 0, tTotal, width, length, 0, false);

        // --- 2. Top Rims ---
        MakeQuad(mesh, 0, pocketEndY, width, length, height, true);
        // The back rim above covers Y from pocketEndY to the end across the full width; the
        // tenon's top sits at floor height.
        if (!forceK) MakeQuad(mesh, ty, -lockDepth, ly, 0, beamDepth, true);

        if (isLeft)
        {
            // For a left corner, the right rim runs from Y = 0 to pocketEndY, while the left rim
            // stops at pocketStartY, leaving the branch open through X = 0.
            MakeQuad(mesh, innerX2, 0, width, pocketEndY, height, true);
            MakeQuad(mesh, 0, 0, innerX1, pocketStartY, height, true);

            // Channel floor
            MakeQuad(mesh, innerX1, 0, innerX2, pocketEndY, beamDepth, true);
            // The branch floor is split around the groove, whose span keeps X below lockDepth
            // clear.
            MakeQuad(mesh, 0, pocketStartY, innerX1, tRemain, beamDepth, true);
            MakeQuad(mesh, lockDepth, tRemain, innerX1, tTotal, beamDepth, true);
            MakeQuad(mesh, 0, tTotal, innerX1, pocketEndY, beamDepth, true);

            // Inner walls
            AddQuad(mesh, new Point3D(innerX2, 0, beamDepth), new Point3D(innerX2, 0, height), new Point3D(innerX2, pocketEndY, height), new Point3D(innerX2, pocketEndY, beamDepth));
            // These, with the wall above, are the inner faces that bound the channel: the back
            // rim's front face at pocketEndY, then the left rim's inner face and its end at
            // pocketStartY.
            AddQuad(mesh, new Point3D(innerX2, pocketEndY, beamDepth), new Point3D(innerX2, pocketEndY, height), new Point3D(0, pocketEndY, height), new Point3D(0, pocketEndY, beamDepth));
            AddQuad(mesh, new Point3D(innerX1, 0, height), new Point3D(innerX1, 0, beamDepth), new Point3D(innerX1, pocketStartY, beamDepth), new Point3D(innerX1, pocketStartY, height));
            AddQuad(mesh, new Point3D(0, pocketStartY, height), new Point3D(innerX1, pocketStartY, height), new Point3D(innerX1, pocketStartY, beamDepth), new Point3D(0, pocketStartY, beamDepth));

            // Outer walls
            AddQuad(mesh, new Point3D(width, 0, 0), new Point3D(width, length, 0), new Point3D(width, length, height), new Point3D(width, 0, height));
            AddQuad(mesh, new Point3D(width, length, 0), new Point3D(0, length, 0), new Point3D(0, length, height), new Point3D(width, length, height));
            AddQuad(mesh, new Point3D(0, pocketStartY, 0), new Point3D(0, 0, 0), new Point3D(0, 0, height), new Point3D(0, pocketStartY, height));
            AddQuad(mesh, new Point3D(0, length, 0), new Point3D(0, pocketEndY, 0), new Point3D(0, pocketEndY, height), new Point3D(0, length, height));
            // Below the floor, the face at X = 0 is closed on either side of the groove, from
            // pocketStartY to tRemain and from tTotal to pocketEndY; above the floor that span is
            // the open branch.
            AddQuad(mesh, new Point3D(0, tRemain, 0), new Point3D(0, pocketStartY, 0), new Point3D(0, pocketStartY, beamDepth), new Point3D(0, tRemain, beamDepth));
            AddQuad(mesh, new Point3D(0, pocketEndY, 0), new Point3D(0, tTotal, 0), new Point3D(0, tTotal, beamDepth), new Point3D(0, pocketEndY, beamDepth));

            // Groove on the left side
            AddQuad(mesh, new Point3D(0, tRemain, 0), new Point3D(0, tRemain, beamDepth), new Point3D(lockDepth, tRemain, beamDepth), new Point3D(lockDepth, tRemain, 0));
            // The groove's faces: its back at X = lockDepth and its end at tTotal, following its
            // end at tRemain.
            AddQuad(mesh, new Point3D(lockDepth, tRemain, 0), new Point3D(lockDepth, tRemain, beamDepth), new Point3D(lockDepth, tTotal, beamDepth), new Point3D(lockDepth, tTotal, 0));
            AddQuad(mesh, new Point3D(lockDepth, tTotal, 0), new Point3D(lockDepth, tTotal, beamDepth), new Point3D(0, tTotal, beamDepth), new Point3D(0, tTotal, 0));

            // Wireframe of the rims
            AddLine(w, new Point3D(0, 0, height), new Point3D(innerX1, 0, height));
            // The top outline has two parts: the left rim's rectangle, which this continues, and
            // then the right and back rims traced together as one L-shaped loop.
            AddLine(w, new Point3D(innerX1, 0, height), new Point3D(innerX1, pocketStartY, height));
            AddLine(w, new Point3D(innerX1, pocketStartY, height), new Point3D(0, pocketStartY, height));
            AddLine(w, new Point3D(0, pocketStartY, height), new Point3D(0, 0, height));
            AddLine(w, new Point3D(innerX2, 0, height), new Point3D(width, 0, height));
            AddLine(w, new Point3D(width, 0, height), new Point3D(width, length, height));
            AddLine(w, new Point3D(width, length, height), new Point3D(0, length, height));
            AddLine(w, new Point3D(0, length, height), new Point3D(0, pocketEndY, height));
            AddLine(w, new Point3D(0, pocketEndY, height), new Point3D(innerX2, pocketEndY, height));
            AddLine(w, new Point3D(innerX2, pocketEndY, height), new Point3D(innerX2, 0, height));

            // Wireframe of the channel
            AddLine(w, new Point3D(innerX1, 0, beamDepth), new Point3D(innerX1, pocketStartY, beamDepth));
            AddLine(w, new Point3D(innerX1, pocketStartY, beamDepth), new Point3D(0, pocketStartY, beamDepth));
            AddLine(w, new Point3D(innerX2, 0, beamDepth), new Point3D(innerX2, pocketEndY, beamDepth));
            AddLine(w, new Point3D(innerX2, pocketEndY, beamDepth), new Point3D(0, pocketEndY, beamDepth));
            AddLine(w, new Point3D(innerX1, pocketStartY, beamDepth), new Point3D(innerX1, pocketStartY, height));
            AddLine(w, new Point3D(innerX2, pocketEndY, beamDepth), new Point3D(innerX2, pocketEndY, height));
            AddLine(w, new Point3D(0, pocketStartY, beamDepth), new Point3D(0, pocketStartY, height));
            AddLine(w, new Point3D(0, pocketEndY, beamDepth), new Point3D(0, pocketEndY, height));
        }
        else
        {
            // The right corner mirrors the left: the left rim runs to pocketEndY and the right rim
            // stops at pocketStartY, so the branch opens through X = width.
            MakeQuad(mesh, 0, 0, innerX1, pocketEndY, height, true);
            MakeQuad(mesh, innerX2, 0, width, pocketStartY, height, true);

            // Channel floor
            MakeQuad(mesh, innerX1, 0, innerX2, pocketEndY, beamDepth, true);
            MakeQuad(mesh, innerX2, pocketStartY, width, tRemain, beamDepth, true);
            // Over the groove span, the branch floor leaves X above width - lockDepth clear.
            MakeQuad(mesh, innerX2, tRemain, width - lockDepth, tTotal, beamDepth, true);
            MakeQuad(mesh, innerX2, tTotal, width, pocketEndY, beamDepth, true);

            // Inner walls
            AddQuad(mesh, new Point3D(innerX1, 0, height), new Point3D(innerX1, 0, beamDepth), new Point3D(innerX1, pocketEndY, beamDepth), new Point3D(innerX1, pocketEndY, height));
            AddQuad(mesh, new Point3D(width, pocketEndY, beamDepth), new Point3D(width, pocketEndY, height), new Point3D(innerX1, pocketEndY, height), new Point3D(innerX1, pocketEndY, beamDepth));
            AddQuad(mesh, new Point3D(innerX2, 0, beamDepth), new Point3D(innerX2, 0, height), new Point3D(innerX2, pocketStartY, height), new Point3D(innerX2, pocketStartY, beamDepth));
            AddQuad(mesh, new Point3D(innerX2, pocketStartY, height), new Point3D(width, pocketStartY, height), new Point3D(width, pocketStartY, beamDepth), new Point3D(innerX2, pocketStartY, beamDepth));

            // Outer walls
            AddQuad(mesh, new Point3D(0, length, 0), new Point3D(0, 0, 0), new Point3D(0, 0, height), new Point3D(0, length, height));
            AddQuad(mesh, new Point3D(width, length, 0), new Point3D(0, length, 0), new Point3D(0, length, height), new Point3D(width, length, height));
            // The outer face at X = width is split around the branch and, below the floor, around
            // the groove.
            AddQuad(mesh, new Point3D(width, 0, 0), new Point3D(width, pocketStartY, 0), new Point3D(width, pocketStartY, height), new Point3D(width, 0, height));
            AddQuad(mesh, new Point3D(width, pocketEndY, 0), new Point3D(width, length, 0), new Point3D(width, length, height), new Point3D(width, pocketEndY, height));
            AddQuad(mesh, new Point3D(width, pocketStartY, 0), new Point3D(width, tRemain, 0), new Point3D(width, tRemain, beamDepth), new Point3D(width, pocketStartY, beamDepth));
            AddQuad(mesh, new Point3D(width, tTotal, 0), new Point3D(width, pocketEndY, 0), new Point3D(width, pocketEndY, beamDepth), new Point3D(width, tTotal, beamDepth));

            // Groove on the right side
            AddQuad(mesh, new Point3D(width, tRemain, 0), new Point3D(width - lockDepth, tRemain, 0), new Point3D(width - lockDepth, tRemain, beamDepth), new Point3D(width, tRemain, beamDepth));
            // The groove's back at X = width - lockDepth lies between its two end faces.
            AddQuad(mesh, new Point3D(width - lockDepth, tRemain, 0), new Point3D(width - lockDepth, tTotal, 0), new Point3D(width - lockDepth, tTotal, beamDepth), new Point3D(width - lockDepth, tRemain, beamDepth));
            AddQuad(mesh, new Point3D(width - lockDepth, tTotal, 0), new Point3D(width, tTotal, 0), new Point3D(width, tTotal, beamDepth), new Point3D(width - lockDepth, tTotal, beamDepth));

            // Wireframe of the rims
            AddLine(w, new Point3D(innerX2, 0, height), new Point3D(width, 0, height));
            AddLine(w, new Point3D(width, 0, height), new Point3D(width, pocketStartY, height));
            AddLine(w, new Point3D(width, pocketStartY, height), new Point3D(innerX2, pocketStartY, height));
            AddLine(w, new Point3D(innerX2, pocketStartY, height), new Point3D(innerX2, 0, height));
            AddLine(w, new Point3D(0, 0, height), new Point3D(innerX1, 0, height));
            AddLine(w, new Point3D(innerX1, 0, height), new Point3D(innerX1, pocketEndY, height));
            AddLine(w, new Point3D(innerX1, pocketEndY, height), new Point3D(width, pocketEndY, height));
            AddLine(w, new Point3D(width, pocketEndY, height), new Point3D(width, length, height));
            AddLine(w, new Point3D(width, length, height), new Point3D(0, length, height));
            AddLine(w, new Point3D(0, length, height), new Point3D(0, 0, height));

            // Wireframe of the channel
            AddLine(w, new Point3D(innerX2, 0, beamDepth), new Point3D(innerX2, pocketStartY, beamDepth));
            AddLine(w, new Point3D(innerX2, pocketStartY, beamDepth), new Point3D(width, pocketStartY, beamDepth));
            AddLine(w, new Point3D(innerX1, 0, beamDepth), new Point3D(innerX1, pocketEndY, beamDepth));
            AddLine(w, new Point3D(innerX1, pocketEndY, beamDepth), new Point3D(width, pocketEndY, beamDepth));
            AddLine(w, new Point3D(innerX2, pocketStartY, beamDepth), new Point3D(innerX2, pocketStartY, height));
            AddLine(w, new Point3D(innerX1, pocketEndY, beamDepth), new Point3D(innerX1, pocketEndY, height));
            AddLine(w, new Point3D(width, pocketStartY, beamDepth), new Point3D(width, pocketStartY, height));
            AddLine(w, new Point3D(width, pocketEndY, beamDepth), new Point3D(width, pocketEndY, height));
        }

        // --- 3. Front Face (Y=0) ---
        AddQuad(mesh, new Point3D(0, 0, 0), new Point3D(innerX1, 0, 0), new Point3D(innerX1, 0, height), new Point3D(0, 0, height));
        // At the front face (Y = 0), both rim sections are full height; the part between the inner
        // walls exists only below the floor.
        AddQuad(mesh, new Point3D(innerX2, 0, 0), new Point3D(width, 0, 0), new Point3D(width, 0, height), new Point3D(innerX2, 0, height));

        // A cut-off tenon leaves one flat face that closes the channel below the floor. Otherwise
        // the flanks beside the tenon are drawn, followed by the tenon's two sides and its tip at
        // Y = -lockDepth.
        if (forceK)
        {
            AddQuad(mesh, new Point3D(innerX1, 0, 0), new Point3D(innerX2, 0, 0), new Point3D(innerX2, 0, beamDepth), new Point3D(innerX1, 0, beamDepth));
        }
        else
        {
            // Tenon at the front
            AddQuad(mesh, new Point3D(innerX1, 0, 0), new Point3D(ty, 0, 0), new Point3D(ty, 0, beamDepth), new Point3D(innerX1, 0, beamDepth));
            AddQuad(mesh, new Point3D(ly, 0, 0), new Point3D(innerX2, 0, 0), new Point3D(innerX2, 0, beamDepth), new Point3D(ly, 0, beamDepth));
            AddQuad(mesh, new Point3D(ty, -lockDepth, 0), new Point3D(ty, -lockDepth, beamDepth), new Point3D(ty, 0, beamDepth), new Point3D(ty, 0, 0));
            AddQuad(mesh, new Point3D(ly, -lockDepth, 0), new Point3D(ly, -lockDepth, beamDepth), new Point3D(ty, -lockDepth, beamDepth), new Point3D(ty, -lockDepth, 0));
            AddQuad(mesh, new Point3D(ly, 0, 0), new Point3D(ly, 0, beamDepth), new Point3D(ly, -lockDepth, beamDepth), new Point3D(ly, -lockDepth, 0));
        }

        // --- 4. Outer Wireframe ---
        AddLine(w, new Point3D(0, 0, 0), new Point3D(0, 0, height));
        // The outer edges are the four corner verticals, the outline of the front channel opening,
        // and the bottom edges at X = 0, X = width and Y = length.
        AddLine(w, new Point3D(width, 0, 0), new Point3D(width, 0, height));
        AddLine(w, new Point3D(width, length, 0), new Point3D(width, length, height));
        AddLine(w, new Point3D(0, length, 0), new Point3D(0, length, height));
        AddLine(w, new Point3D(innerX1, 0, beamDepth), new Point3D(innerX1, 0, height));
        AddLine(w, new Point3D(innerX2, 0, beamDepth), new Point3D(innerX2, 0, height));
        AddLine(w, new Point3D(innerX1, 0, beamDepth), new Point3D(innerX2, 0, beamDepth));
        AddLine(w, new Point3D(0, 0, 0), new Point3D(0, length, 0));
        AddLine(w, new Point3D(width, 0, 0), new Point3D(width, length, 0));
        AddLine(w, new Point3D(0, length, 0), new Point3D(width, length, 0));

        return data;
    }
    #endregion
}
