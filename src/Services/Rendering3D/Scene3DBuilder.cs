/*
 * Turns a project document into WPF 3D content: wall lines become paired blueprint points, blocks
 * become placed meshes, and, when the project enables it, wall openings become placed models.
 * BuildScene does everything in one pass. It first gathers lines through ResolveLinks and
 * ExtractAllWallLines, then picks a plane for each line and block, so each model is filed both by
 * course index and by a (plane, course) pair. The Scene3DResult also collects maps from each
 * geometry model back to its block or opening. Openings need course 0 to exist in CourseVisuals,
 * so BuildScene creates it before adding any opening.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;

namespace DaltaZo.Services.Rendering3D;

/// <summary>
/// Has no fields, so each BuildScene call builds a fresh result from the project alone.
/// </summary>
public class Scene3DBuilder
{
    /// <summary>
    /// A null project gives an empty result. Building changes the project: its links are resolved
    /// and each block's PlaneId is overwritten with the plane chosen for it.
    /// </summary>
    public Scene3DResult BuildScene(ProjectDocument project)
    {
        var result = new Scene3DResult();
        if (project == null)
        {
            return result;
        }

        // Called before any line is read; the loops below skip lines whose StartNode or EndNode is
        // still null after it.
        project.ResolveLinks();
        var defaultPlane = project.GetActivePlane();
        // The fallback is the first listed plane; the active plane's Id is used only when the
        // plane list is empty. Lines and blocks without a usable plane land here.
        var baseFallbackPlaneId = project.Planes.FirstOrDefault()?.Id ?? defaultPlane.Id;
        // A stored PlaneId that is empty or missing from this set is treated as unassigned.
        var validPlaneIds = project.Planes.Select(p => p.Id).ToHashSet();

        var allLines = ExtractAllWallLines(project);
        // ExtractAllWallLines keeps one line per Id, so ToDictionary cannot meet a duplicate key.
        var lineLookup = allLines.ToDictionary(l => l.Id);

        // Blueprint points form a line list: each segment adds its two endpoints in order, to the
        // global list and to its plane's list.
        foreach (var line in allLines)
        {
            if (line.StartNode == null || line.EndNode == null)
            {
                continue;
            }

            // A line keeps its own plane only if that plane exists; otherwise it goes to the
            // fallback plane.
            var targetPlaneId = line.PlaneId != Guid.Empty && validPlaneIds.Contains(line.PlaneId)
                ? line.PlaneId
                : baseFallbackPlaneId;
            if (!result.PlaneBlueprintPoints.TryGetValue(targetPlaneId, out var planePoints))
            {
                planePoints = new Point3DCollection();
                result.PlaneBlueprintPoints[targetPlaneId] = planePoints;
            }

            var baseZ = line.BaseElevationZ;

            // Arcs become a polyline. n sampled points give n-1 segments and 2(n-1) points, with
            // inner points repeated; fewer than two samples add nothing.
            if (line.TryGetArcMetrics(out var arcMetrics))
            {
                var arcPts = ArcGeometryHelper.SampleArcPoints(arcMetrics, 0.0, 5.0);
                for (var i = 0; i < arcPts.Count - 1; i++)
                {
                    var p1 = new Point3D(arcPts[i].X, arcPts[i].Y, baseZ);
                    var p2 = new Point3D(arcPts[i + 1].X, arcPts[i + 1].Y, baseZ);
                    result.BlueprintPoints.Add(p1);
                    result.BlueprintPoints.Add(p2);
                    planePoints.Add(p1);
                    planePoints.Add(p2);
                }
            }
            else
            {
                // A straight line adds a single segment at its base elevation.
                var p1 = new Point3D(line.StartNode.X, line.StartNode.Y, baseZ);
                var p2 = new Point3D(line.EndNode.X, line.EndNode.Y, baseZ);
                result.BlueprintPoints.Add(p1);
                result.BlueprintPoints.Add(p2);
                planePoints.Add(p1);
                planePoints.Add(p2);
            }
        }

        foreach (var block in project.Blocks)
        {
            var targetPlaneId = ResolveBlockPlaneId(block, project, lineLookup, validPlaneIds, baseFallbackPlaneId);
            // Written back to the block, so later readers of the project see the resolved plane.
            block.PlaneId = targetPlaneId;

            BlockGeometryData? geo = null;
            var catalogItem = BlockCatalogService.Instance.MatchBlockModel(block);
            // A matched catalog entry decides whether the U channel is modelled; the block's role
            // decides only when there is no match.
            var hasUShape = catalogItem?.HasUChannel ?? block.Role == BlockRole.UShapeBelt;

            // Only Rectangle and the two corner shapes produce geometry. Any other shape leaves
            // geo null, and the block gets no model and no map entry.
            if (block.Shape == BlockShapeType.Rectangle)
            {
                if (block.HasAngledCut)
                {
                    // Angled blocks skip the edge adjustments below; the beveled generator
                    // receives the whole block.
                    geo = BlockMeshGenerator.GetBeveledBlock(block, hasUShape, ProjectConstants.LockWidth, ProjectConstants.LockDepth);
                }
                else
                {
                    // Regular C-Block - 對接面(對齊端，左緣）為方型橋截，且 RALMEBEX 類型兩端均為方型
                    var leftEdge = block.IsRalmebex ? EdgeTopology.FlatCut : block.LeftEdge;
                    // RALMEBEX blocks keep both edges flat, because the checks below only rewrite
                    // Tenon or Groove edges.
                    var rightEdge = block.IsRalmebex ? EdgeTopology.FlatCut : block.RightEdge;

                    // If it's a structural bond block with note "補插" or BlockBond CutOff property
                    if (block.IsTenonCutOff || (block.Note?.Contains("補插", StringComparison.OrdinalIgnoreCase) ?? false))
                    {
                        // Only a left tenon is flattened; a left groove or flat edge stays as it
                        // is.
                        if (leftEdge == EdgeTopology.Tenon)
                        {
                            leftEdge = EdgeTopology.FlatCut;
                        }
                    }

                    // "割斷（不凹）"：砍斷不凹的建材，右端槽口改為方型
                    bool isUncutTroughNote = block.Note?.Contains("割斷（不凹）", StringComparison.OrdinalIgnoreCase) ?? false;
                    // Only a right groove is flattened. This check is independent of the tenon
                    // check, so both ends can be flattened on the same block.
                    if (isUncutTroughNote)
                    {
                        if (rightEdge == EdgeTopology.Groove)
                        {
                            rightEdge = EdgeTopology.FlatCut;
                        }
                    }

                    // IsTenonCutOff is passed on here as well, even though a left tenon may
                    // already have been flattened above.
                    geo = BlockMeshGenerator.GetRegularBlock(
                        block.Length,
                        block.Width,
                        block.Height,
                        block.IsTenonCutOff,
                        leftEdge,
                        rightEdge,
                        hasUShape,
                        ProjectConstants.LockWidth,
                        ProjectConstants.LockDepth);
                }
            }
            else if (block.Shape == BlockShapeType.CornerLeft)
            {
                // The fourth argument selects the left-hand variant. The fifth is true when Width
                // is 400 or more.
                geo = BlockMeshGenerator.GetCornerBlock(block.Length, block.Width, block.Height, true, (block.Width >= 400), block.IsTenonCutOff, hasUShape);
            }
            else if (block.Shape == BlockShapeType.CornerRight)
            {
                geo = BlockMeshGenerator.GetCornerBlock(block.Length, block.Width, block.Height, false, (block.Width >= 400), block.IsTenonCutOff, hasUShape);
            }

            if (geo != null)
            {
                // Rotation comes first, so the mesh turns about its own origin and then moves to
                // Position. Swapping the order would swing it about the world origin. RotationZ is
                // in degrees, as AxisAngleRotation3D expects.
                var transforms = new Transform3DGroup();
                transforms.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), block.RotationZ)));
                transforms.Children.Add(new TranslateTransform3D(block.Position.X, block.Position.Y, block.Position.Z));

                var mat = GetColorFromCategory(block, catalogItem);

                // Using the same material as BackMaterial keeps faces visible from both sides.
                var model = new GeometryModel3D(geo.Mesh, mat)
                {
                    BackMaterial = mat,
                    Transform = transforms
                };

                // Lets a geometry model be looked up back to its block.
                result.ModelToBlockMap[model] = block;

                // Course groups are created on first use and are keyed by course index across all
                // planes.
                if (!result.CourseVisuals.TryGetValue(block.CourseIndex, out var courseData))
                {
                    courseData = new CourseVisualData();
                    result.CourseVisuals[block.CourseIndex] = courseData;
                }

                // The same model instance also goes into the (plane, course) group below, so both
                // collections hold it.
                courseData.Blocks.Children.Add(model);

                var planeCourseKey = (targetPlaneId, block.CourseIndex);
                if (!result.PlaneCourseVisuals.TryGetValue(planeCourseKey, out var planeCourseData))
                {
                    planeCourseData = new CourseVisualData();
                    result.PlaneCourseVisuals[planeCourseKey] = planeCourseData;
                }

                planeCourseData.Blocks.Children.Add(model);

                // Wireframe points pass through the same transform group, so stored wireframes are
                // in world coordinates and match the placed mesh.
                foreach (var wirePoint in geo.Wireframe)
                {
                    var transformedWirePoint = transforms.Transform(wirePoint);
                    courseData.Wireframes.Add(transformedWirePoint);
                    planeCourseData.Wireframes.Add(transformedWirePoint);
                }
            }
        }

        if (project.ShowOpenings3D)
        {
            // AddOpeningModel indexes CourseVisuals[0] directly, so that entry must exist before
            // any opening is added, even when no block sits on course 0.
            if (!result.CourseVisuals.ContainsKey(0))
            {
                result.CourseVisuals[0] = new CourseVisualData();
            }

            // The contour analysis gives, for each wall, the sign that points toward the inside of
            // its closed area.
            var contourAnalysis = ClosedContourAreaService.GetCachedOrAnalyze(project);
            foreach (var line in allLines)
            {
                if (line.IsBalconyRailing || line.StartNode == null || line.EndNode == null || line.Openings == null || line.Openings.Count == 0)
                {
                    continue;
                }

                var inwardSign = contourAnalysis.GetWallInwardSign(line.Id);
                // Thickness below 50 is raised to 50 for placement.
                var thickness = Math.Max(50.0, line.Thickness);
                // This is the shift of the wall centre from the drawn line. Exterior shifts it
                // inward by half the thickness, Interior shifts it the other way, and any other
                // alignment keeps the line as the centre.
                var wallOffset = line.Alignment switch
                {
                    BlockAlignment.Exterior => inwardSign * (thickness / 2.0),
                    BlockAlignment.Interior => -inwardSign * (thickness / 2.0),
                    _ => 0.0
                };
                var baseZ = line.BaseElevationZ;
                var targetPlaneId = line.PlaneId != Guid.Empty && validPlaneIds.Contains(line.PlaneId)
                    ? line.PlaneId
                    : baseFallbackPlaneId;

                // Openings always go into course 0 of their plane, whatever their elevation.
                var planeCourseKey = (targetPlaneId, 0);
                if (!result.PlaneCourseVisuals.TryGetValue(planeCourseKey, out var courseData))
                {
                    courseData = new CourseVisualData();
                    result.PlaneCourseVisuals[planeCourseKey] = courseData;
                }

                // Arc walls are placed by their own method and never reach the straight-wall code
                // below.
                if (line.TryGetArcMetrics(out var arcMetrics))
                {
                    AppendArcOpeningMeshes(in arcMetrics, line, inwardSign, thickness, wallOffset, baseZ, courseData, result);
                    continue;
                }

                var dirX = line.EndNode.X - line.StartNode.X;
                var dirY = line.EndNode.Y - line.StartNode.Y;
                var length = Math.Sqrt((dirX * dirX) + (dirY * dirY));
                // A zero-length line has no direction and would divide by zero, so it is skipped.
                if (length == 0)
                {
                    continue;
                }

                dirX /= length;
                dirY /= length;
                // (dirY, -dirX) is the direction turned a quarter turn clockwise in the XY plane.
                var normalX = dirY;
                var normalY = -dirX;
                // Example with thickness 200 and inwardSign 1: normalOffset is 0 for Exterior (100
                // - 100), -200 for Interior (-100 - 100) and -100 for a centred wall.
                var normalOffset = wallOffset - (inwardSign * (thickness / 2.0));
                // Multiplying both parts by inwardSign turns the heading by 180 degrees when the
                // sign is -1. The result is in degrees.
                var angle = Math.Atan2(dirY * inwardSign, dirX * inwardSign) * 180.0 / Math.PI;

                foreach (var op in line.Openings)
                {
                    if (op.Type == OpeningType.Empty)
                    {
                        continue;
                    }

                    // Openings are placed by their centre: DistanceFromStart 1000 with Width 900
                    // puts the centre 1450 along the wall.
                    var alongDistance = op.DistanceFromStart + (op.Width / 2.0);
                    var cx = line.StartNode.X + (dirX * alongDistance) + (normalX * normalOffset);
                    var cy = line.StartNode.Y + (dirY * alongDistance) + (normalY * normalOffset);
                    // Opening elevation is relative to the line's base elevation.
                    var cz = baseZ + op.Elevation;

                    var openingModel = OpeningMeshGenerator.BuildOpening(op);
                    if (openingModel == null || openingModel.Children.Count == 0)
                    {
                        continue;
                    }

                    var transforms = new Transform3DGroup();
                    // Same rotate-then-translate order as for blocks.
                    transforms.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), angle)));
                    transforms.Children.Add(new TranslateTransform3D(cx, cy, cz));
                    openingModel.Transform = transforms;

                    AddOpeningModel(openingModel, op, courseData, result);
                }
            }
        }

        // Railings are built last, from the project itself rather than the lines gathered here,
        // with the same plane ids and fallback.
        result.PlaneRailings = BalconyRailingMeshGenerator.BuildProjectRailings(project, validPlaneIds, baseFallbackPlaneId);
        return result;
    }

    /// <summary>
    /// Chooses a plane in this order: the block's own valid PlaneId, its parent line's valid
    /// PlaneId, a match by elevation, and finally the fallback.
    /// </summary>
    private static Guid ResolveBlockPlaneId(
        BlockModel block,
        ProjectDocument project,
        System.Collections.Generic.Dictionary<Guid, LineModel> lineLookup,
        System.Collections.Generic.HashSet<Guid> validPlaneIds,
        Guid fallbackPlaneId)
    {
        if (block.PlaneId != Guid.Empty && validPlaneIds.Contains(block.PlaneId))
        {
            return block.PlaneId;
        }

        // The parent's plane is used only if the parent is among the gathered lines and its own
        // PlaneId is valid; a parent that fell back is not followed.
        if (block.ParentLineId != Guid.Empty &&
            lineLookup.TryGetValue(block.ParentLineId, out var parentLine) &&
            parentLine.PlaneId != Guid.Empty &&
            validPlaneIds.Contains(parentLine.PlaneId))
        {
            return parentLine.PlaneId;
        }

        // Elevation matching runs only with more than one plane; with a single plane, the fallback
        // passed from BuildScene is already that plane.
        if (project.Planes != null && project.Planes.Count > 1)
        {
            // Picks the highest plane at or below the block, with 5 units of tolerance. With
            // planes at 0 and 3000, a block at Z 2998 matches 3000 (2998 + 5 ≥ 3000), while one at
            // 2990 matches 0. If every plane is above the block, the fallback is used.
            var nearestPlane = project.Planes
                .Where(p => p.ElevationZ <= block.Position.Z + 5.0)
                .OrderByDescending(p => p.ElevationZ)
                .FirstOrDefault();
            if (nearestPlane != null)
            {
                return nearestPlane.Id;
            }
        }

        return fallbackPlaneId;
    }

    /// <summary>
    /// Takes project lines first, then each contour's lines, and skips null collections. The first
    /// occurrence of each Id is kept, in that order.
    /// </summary>
    private static System.Collections.Generic.List<LineModel> ExtractAllWallLines(ProjectDocument project)
    {
        var lines = new System.Collections.Generic.List<LineModel>();
        var seenIds = new System.Collections.Generic.HashSet<Guid>();

        if (project.Lines != null)
        {
            foreach (var line in project.Lines)
            {
                // HashSet.Add returns false for an Id already seen, which drops duplicates.
                if (seenIds.Add(line.Id))
                {
                    lines.Add(line);
                }
            }
        }

        if (project.Contours != null)
        {
            foreach (var contour in project.Contours)
            {
                if (contour.Lines != null)
                {
                    foreach (var line in contour.Lines)
                    {
                        if (seenIds.Add(line.Id))
                        {
                            lines.Add(line);
                        }
                    }
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// The wallZ parameter receives the wall offset from BuildScene. It is used to get the centre
    /// radius from which the inner and outer radii are measured.
    /// </summary>
    private static void AppendArcOpeningMeshes(in ArcCircleMetrics arc, LineModel line, int inwardSign, double thickness, double wallZ, double baseElevationZ, CourseVisualData courseData, Scene3DResult result)
    {
        var centerOffsetRadius = arc.GetOffsetRadius(wallZ);
        // The inner radius is kept at 20 or more.
        var innerRadius = Math.Max(20.0, centerOffsetRadius - (thickness * 0.5));
        var outerRadius = centerOffsetRadius + (thickness * 0.5);

        foreach (var op in line.Openings)
        {
            // On arcs, openings 10 wide or less are also skipped, unlike on straight walls.
            if (op.Type == OpeningType.Empty || op.Width <= 10)
            {
                continue;
            }

            var openingModel = OpeningMeshGenerator.BuildOpening(op);
            if (openingModel == null || openingModel.Children.Count == 0)
            {
                continue;
            }

            // Arc wall openings are curved: the projected panel on the wall is a horizontal chord.
            // Keep the panel itself linear, then reconcile it with the curved reveal.
            var centerDistance = Math.Clamp(op.DistanceFromStart + (op.Width * 0.5), 0.0, arc.ArcLength);
            // The centre distance is clamped to the arc, so an opening that runs past either end
            // still lands on the wall.
            var openingAngle = arc.GetAngleAtDistance(centerDistance);
            // This is half the angle the opening spans: half-width over radius (radius at least
            // 50), kept between 0.001 and 0.45π radians.
            var halfSweep = Math.Clamp((op.Width * 0.5) / Math.Max(50.0, arc.Radius), 0.001, Math.PI * 0.45);

            // Nominal panel depth: 200 for gates, 150 otherwise.
            var thicknessT = op.Type == OpeningType.Gate ? 200.0 : 150.0;
            var maxProjectionDepth = Math.Min(outerRadius - 5.0, centerOffsetRadius * Math.Sin(halfSweep));
            // This is the distance from the arc centre to a chord of the outer circle with
            // half-length maxProjectionDepth, never less than innerRadius. Example: radius and
            // centre radius 3000, thickness 200, a 900-wide window: inner 2900, outer 3100,
            // halfSweep 0.15, maxProjectionDepth about 448.3, chordDepth about 3067.4.
            var chordDepth = Math.Sqrt(Math.Max(innerRadius * innerRadius, outerRadius * outerRadius - (maxProjectionDepth * maxProjectionDepth)));
            var chordRoom = Math.Max(40.0, chordDepth - innerRadius - 12.0);
            // chordRoom is at least 40, so depthScale is at least 0.2 for gates and about 0.27
            // otherwise. In the example, chordRoom is 155.4, which exceeds 150, so depthScale
            // stays 1.
            var depthScale = Math.Min(1.0, chordRoom / thicknessT);
            var visualDepth = thicknessT * depthScale;
            // r1 and r2 keep the panel centre 4 units clear of the inner face and of the chord,
            // and r2 never drops below r1. Example continued: r1 2979, r2 about 2988.4, meanRadius
            // about 2983.7.
            var r1 = innerRadius + (visualDepth * 0.5) + 4.0;
            var r2 = Math.Max(r1, chordDepth - (visualDepth * 0.5) - 4.0);
            var meanRadius = (r1 + r2) * 0.5;
            // Stretches the flat panel to the chord width at meanRadius, limited to 0.75–1.25.
            // Example continued: 2 × 2983.7 × tan 0.15 ≈ 901.9, which over 900 gives about 1.002.
            var widthScaleX = Math.Clamp((2.0 * meanRadius * Math.Tan(halfSweep)) / op.Width, 0.75, 1.25);

            var cx = arc.Center.X + (meanRadius * Math.Cos(openingAngle));
            var cy = arc.Center.Y + (meanRadius * Math.Sin(openingAngle));
            var cz = baseElevationZ + op.Elevation;
            var (tx, ty) = arc.GetTangentAtAngle(openingAngle);
            // Orientation follows the arc tangent and flips by 180 degrees when inwardSign is -1,
            // as on straight walls.
            var angle = Math.Atan2(ty * inwardSign, tx * inwardSign) * 180.0 / Math.PI;

            var transforms = new Transform3DGroup();
            // A scale is added only when a factor differs from 1 by more than 0.005, so the
            // example's 1.002 and 1 add none. Scaling comes before rotation, so it acts on the
            // panel's own X and Y axes.
            if (Math.Abs(widthScaleX - 1.0) > 0.005 || Math.Abs(depthScale - 1.0) > 0.005)
            {
                transforms.Children.Add(new ScaleTransform3D(widthScaleX, depthScale, 1.0));
            }

            transforms.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), angle)));
            transforms.Children.Add(new TranslateTransform3D(cx, cy, cz));
            openingModel.Transform = transforms;

            AddOpeningModel(openingModel, op, courseData, result);
        }
    }

    /// <summary>
    /// Puts each opening group into global course 0 and into its plane's course 0 group, then maps
    /// its parts back to the opening.
    /// </summary>
    private static void AddOpeningModel(Model3DGroup openingModel, OpeningModel op, CourseVisualData courseData, Scene3DResult result)
    {
        // Register to global blueprint CourseVisual (Course 0)
        result.CourseVisuals[0].Blocks.Children.Add(openingModel);
        // Also add to the plane course visual
        courseData.Blocks.Children.Add(openingModel);
        RegisterOpeningModels(openingModel, result, op);
    }

    /// <summary>
    /// Walks the model tree and maps every GeometryModel3D leaf to the opening, so any leaf can be
    /// looked up back to it. Other Model3D kinds are ignored.
    /// </summary>
    private static void RegisterOpeningModels(Model3D model, Scene3DResult result, OpeningModel op)
    {
        if (model is GeometryModel3D geomModel)
        {
            result.ModelToOpeningMap[geomModel] = op;
        }
        else if (model is Model3DGroup group)
        {
            foreach (var child in group.Children)
            {
                RegisterOpeningModels(child, result, op);
            }
        }
    }

    /// <summary>
    /// Picks a material in this order: locked, catalog color for uncut blocks, reinforced,
    /// RALMEBEX, then display-name prefix. Each rule has its own color for cut blocks.
    /// </summary>
    private static DiffuseMaterial GetColorFromCategory(BlockModel block, DaltaZo.Models.BlockCatalogItem? catalogItem)
    {
        // A block counts as cut when it differs from its factory length by 1 or more after
        // rounding. Factory 600 with length 590 gives 10 and counts; length 599.6 rounds to 0 and
        // does not. A FactoryLength of 0 or less turns this test off.
        var calculatedCut = block.FactoryLength > 0 ? Math.Round(block.FactoryLength - block.Length) : 0;
        // Angled cuts, tenon cut-offs and any of the listed note substrings also make a block
        // count as cut.
        var isActuallyCut = block.HasAngledCut || calculatedCut >= 1.0 || block.IsTenonCutOff ||
            (!string.IsNullOrEmpty(block.Note) && (
            block.Note.Contains("割", StringComparison.OrdinalIgnoreCase) ||
            block.Note.Contains("C斷", StringComparison.OrdinalIgnoreCase) ||
            block.Note.Contains("割丁", StringComparison.OrdinalIgnoreCase) ||
            block.Note.Contains("割T", StringComparison.OrdinalIgnoreCase) ||
            block.Note.Contains("割Z", StringComparison.OrdinalIgnoreCase) ||
            block.Note.Contains("割U", StringComparison.OrdinalIgnoreCase) ||
            block.Note.Contains("割L", StringComparison.OrdinalIgnoreCase) ||
            block.Note.Contains("割D", StringComparison.OrdinalIgnoreCase)));

        // A locked block gets this color no matter what the other rules say.
        if (block.IsLocked)
        {
            return new DiffuseMaterial(ProjectConstants.GetBrush(ProjectConstants.Color3DLockedBlock));
        }

        // ── Catalog-driven color (高優先度，適用於所有已知建材) ──────────────
        // 先依砍角切斷與否選擇顏色
        if (!isActuallyCut && catalogItem != null && !string.IsNullOrWhiteSpace(catalogItem.ColorHex))
        {
            // 嘗試解析目錄中的專屬顏色
            try
            {
                // An exception while parsing the catalog string is swallowed, and so is a result
                // that is not a Color; the rules below then decide.
                var parsed = ColorConverter.ConvertFromString(catalogItem.ColorHex);
                if (parsed is System.Windows.Media.Color catalogColor)
                {
                    return new DiffuseMaterial(new SolidColorBrush(catalogColor));
                }
            }
            catch { /* 忽略無效顏色值，繼續 fallback */ }
        }

        // A null display name becomes empty, so the StartsWith checks below cannot throw.
        var displayName = block.DisplayName ?? "";

        // Reinforced (圈梁)
        if (block.IsReinforced || displayName.StartsWith("圈", StringComparison.OrdinalIgnoreCase))
        {
            // Cut reinforced blocks use the configured cut-lintel color; uncut U-shape belts get
            // Crimson and other uncut ones Red.
            var color = isActuallyCut
                ? ProjectConstants.GetColor(ProjectConstants.Color3DCutLintelBlock, System.Windows.Media.Colors.Crimson)
                : (block.Role == BlockRole.UShapeBelt ? System.Windows.Media.Colors.Crimson : System.Windows.Media.Colors.Red);
            return new DiffuseMaterial(new SolidColorBrush(color));
        }

        // RALMEBEX (現澆帶)
        if (block.IsRalmebex || displayName.StartsWith("Ｐ", StringComparison.OrdinalIgnoreCase))
        {
            // A RALMEBEX block counts as U-shaped by its role, its catalog U channel or its
            // display-name prefix.
            if (block.Role == BlockRole.UShapeBelt || catalogItem?.HasUChannel == true || displayName.StartsWith("Ｕ", StringComparison.OrdinalIgnoreCase))
            {
                return new DiffuseMaterial(new SolidColorBrush(isActuallyCut ? ProjectConstants.GetColor(ProjectConstants.Color3DCutCornerAndRalmebexU, System.Windows.Media.Colors.HotPink) : System.Windows.Media.Colors.MediumPurple));
            }
            // Uncut RALMEBEX blocks on course 0 get a darker shade than those on higher courses.
            return new DiffuseMaterial(new SolidColorBrush(isActuallyCut ? ProjectConstants.GetColor(ProjectConstants.Color3DCutRalmebexBlock, System.Windows.Media.Colors.Goldenrod) : (block.CourseIndex == 0 ? System.Windows.Media.Color.FromRgb(195, 185, 165) : System.Windows.Media.Color.FromRgb(235, 225, 205))));
        }

        // ── MegaBlock 各款定色 ─────────────────────────

        // 黃色 (Yellow)
        var colorYellow   = ProjectConstants.GetColor(ProjectConstants.Color3DCutMegaBlockCorner, System.Windows.Media.Colors.Yellow);
        // HotPink
        var colorHotPink  = ProjectConstants.GetColor(ProjectConstants.Color3DCutCornerAndRalmebexU, System.Windows.Media.Colors.HotPink);
        // MediumVioletRed
        var colorCrimson  = ProjectConstants.GetColor(ProjectConstants.Color3DCutMegaBlockU, System.Windows.Media.Colors.MediumVioletRed);
        // 柳橙 (DarkOrange)
        var colorOrangeRed = ProjectConstants.GetColor(ProjectConstants.Color3DCutMegaBlockStarter, System.Windows.Media.Colors.DarkOrange);
        // 深橘色 (Orange)
        var colorOrange   = ProjectConstants.GetColor(ProjectConstants.Color3DCutMegaBlockWall, System.Windows.Media.Colors.Orange);

        // Default when no prefix matches: Gray if uncut, the cut-wall color if cut.
        var colorFallbackCut = isActuallyCut ? colorOrange : System.Windows.Media.Colors.Gray;

        // Prefixes are tested in order and the first match wins. Reinforced and RALMEBEX blocks
        // have already returned and never reach these checks.
        if (displayName.StartsWith("順打", StringComparison.OrdinalIgnoreCase))
        {
            colorFallbackCut = isActuallyCut ? colorYellow : System.Windows.Media.Colors.SteelBlue;
        }
        else if (displayName.StartsWith("反打", StringComparison.OrdinalIgnoreCase))
        {
            colorFallbackCut = isActuallyCut ? colorYellow : System.Windows.Media.Colors.SeaGreen;
        }
        else if (displayName.StartsWith("右Ｕ", StringComparison.OrdinalIgnoreCase) || displayName.StartsWith("左Ｕ", StringComparison.OrdinalIgnoreCase))
        {
            colorFallbackCut = isActuallyCut ? colorHotPink : System.Windows.Media.Colors.MediumOrchid;
        }
        else if (displayName.StartsWith("右Ｌ", StringComparison.OrdinalIgnoreCase) || displayName.StartsWith("左Ｌ", StringComparison.OrdinalIgnoreCase))
        {
            colorFallbackCut = isActuallyCut ? colorHotPink : System.Windows.Media.Colors.DarkViolet;
        }
        else if (displayName.StartsWith("Ｕ", StringComparison.OrdinalIgnoreCase))
        {
            colorFallbackCut = isActuallyCut ? colorCrimson : System.Windows.Media.Colors.MediumPurple;
        }
        else if (displayName.StartsWith("柳", StringComparison.OrdinalIgnoreCase))
        {
            colorFallbackCut = isActuallyCut ? colorOrangeRed : System.Windows.Media.Color.FromRgb(150, 150, 150);
        }
        else if (displayName.StartsWith("半", StringComparison.OrdinalIgnoreCase))
        {
            colorFallbackCut = isActuallyCut ? colorYellow : System.Windows.Media.Colors.LightSkyBlue;
        }
        else if (displayName.StartsWith("五分塊", StringComparison.OrdinalIgnoreCase))
        {
            colorFallbackCut = isActuallyCut ? colorYellow : System.Windows.Media.Colors.LightGreen;
        }
        else if (displayName.StartsWith("綠磚", StringComparison.OrdinalIgnoreCase) || displayName.StartsWith("綠", StringComparison.OrdinalIgnoreCase))
        {
            colorFallbackCut = isActuallyCut ? colorOrange : System.Windows.Media.Color.FromRgb(220, 225, 230);
        }

        // A single brush is created per call, after the chain has settled the color.
        return new DiffuseMaterial(new SolidColorBrush(colorFallbackCut));
    }
}
