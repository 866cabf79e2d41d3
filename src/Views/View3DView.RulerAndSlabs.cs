/*
 * Runs a two-click ruler on the 3D view and rebuilds the floor-slab and roof meshes. Hover
 * hit-tests the viewport, snaps the cursor onto the nearest axis-aligned edge of the triangle
 * under it and draws a thin box along that edge. The first click freezes that box and the snapped
 * point. The second click measures from that point, reports the dominant axis span in a message
 * box and resets. UpdateFloorSlabs3DVisuals groups course visuals by plane, merges planes whose
 * vertical extents touch, and clears and refills _floorSlabsGroup with stacked slabs and an
 * optional roof on the top group.
 */
using HelixToolkit.Wpf;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Cad2D;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace DaltaZo.Views
{
    /// <summary>
    /// Index zakladky: 3D.
    /// </summary>
    public partial class View3DView : UserControl
    {
        /// <summary>
        /// Inicjuje miarke na powierzchni 3D
        /// </summary>
        /// <returns>true jesli uzyskano</returns>
        private bool HandleRulerPointSelection(MainViewModel vm)
        {
            // Returning false lets the caller treat the click some other way; true means the ruler
            // consumed it.
            if (!vm.IsRuler3DActive) return false;

            // Jeśli jeszcze nie mamy "czerwonej" płaszczyzny, to nic się nie dzieje.
            if (_hoverFaceOrEdgeModel.Geometry == null || !_rulerEdgeStart.HasValue || !_rulerEdgeEnd.HasValue || !_rulerFaceNormal.HasValue)
            {
                // Without a hover edge from HandleRulerHover the click is still consumed but
                // changes nothing, so the hover must run before clicks can do anything.
                return true;
            }

            // KLIK 1 (Zrzut info)
            if (!_rulerPointStart.HasValue)
            {
                // First click keeps the hover's snapped edge point as the measurement start.
                _rulerPointStart = _rulerFaceNormal;

                // The first edge is kept so the second click can test whether both edges are
                // parallel.
                _rulerGuideStart = _rulerEdgeStart;
                _rulerGuideEnd = _rulerEdgeEnd;

                // Freeze geometry
                _startFaceOrEdgeModel.Geometry = _hoverFaceOrEdgeModel.Geometry;
                // Alpha 200 keeps the frozen start highlight translucent, and the back material
                // makes it visible from either side.
                _startFaceOrEdgeModel.Material = new DiffuseMaterial(ProjectConstants.GetBrush(ProjectConstants.Color3DStartFaceOrEdge, 200));
                _startFaceOrEdgeModel.BackMaterial = (Material)_startFaceOrEdgeModel.Material!;

                // Clear old 2nd line
                _rulerSnapPoint.Points.Clear();
                // Removes the previous measurement segment, which stays drawn after each second
                // click.
                _rulerGuideLine.Points.Clear(); // Wyczyść podgląd
            }
            else
            {
                // KLIK 2 (Zrzut info + linia 3D)
                if (!_rulerGuideStart.HasValue || !_rulerGuideEnd.HasValue) return true;

                // The end is the point snapped by the latest hover, which may lie on a different
                // edge than the start.
                var start = _rulerPointStart.Value;
                var end = _rulerFaceNormal.Value;

                // Ustalenie kierunku
                var dir = _rulerGuideEnd.Value - _rulerGuideStart.Value;
                var edgeVec = _rulerEdgeEnd.Value - _rulerEdgeStart.Value;
                // Vectors of length 0.01 or less stay unnormalized, so their dot product rarely
                // passes the parallel test below.
                if (dir.Length > 0.01) dir.Normalize();
                if (edgeVec.Length > 0.01) edgeVec.Normalize();

                // For parallel edges the end slides back along the edge direction, leaving only
                // the gap between the edges. Example: start (0,0,0), edges along X, end
                // (300,50,0): t = 300, end becomes (0,50,0), so dy = 50 is measured.
                if (Math.Abs(Vector3D.DotProduct(dir, edgeVec)) > 0.99)
                {
                    double t = Vector3D.DotProduct(end - start, dir);
                    end -= (dir * t);
                }

                // Per-axis absolute spans; the largest one becomes the main result.
                double dx = Math.Abs(end.X - start.X);
                double dy = Math.Abs(end.Y - start.Y);
                double dz = Math.Abs(end.Z - start.Z);

                string axisStr;
                double result;

                // Ties go to X first, then Y, so equal dx and dy report X.
                if (dx >= dy && dx >= dz)
                {
                    axisStr = Locale.Current.MeasureMaxX;
                    result = dx;
                }
                else if (dy >= dx && dy >= dz)
                {
                    axisStr = Locale.Current.MeasureMaxY;
                    result = dy;
                }
                else
                {
                    axisStr = Locale.Current.MeasureMaxZ;
                    result = dz;
                }

                // Both endpoints are drawn as points and joined by the guide line, so the measured
                // segment stays visible after the dialog closes.
                _rulerSnapPoint.Color = ProjectConstants.GetColor(ProjectConstants.Color3DStartFaceOrEdge, Colors.Red);
                _rulerSnapPoint.Points.Clear();
                _rulerSnapPoint.Points.Add(start);
                _rulerSnapPoint.Points.Add(end);

                _rulerGuideLine.Color = ProjectConstants.GetColor(ProjectConstants.Color3DRulerLine, Colors.Magenta);
                _rulerGuideLine.Points.Clear();
                _rulerGuideLine.Points.Add(start);
                _rulerGuideLine.Points.Add(end);

                // The dominant span is rounded to 0.1 mm. Other axes are appended only when above
                // 0.1, and Z is added whenever it is not the dominant axis.
                string text = $"{Locale.Current.MeasureMax}{axisStr} ({Math.Round(result, 1)} {Locale.Current.Mm}";
                if (axisStr == Locale.Current.MeasureMaxX && dy > 0.1) text += $", {Locale.Current.MeasureMaxY} {Math.Round(dy, 1)} {Locale.Current.Mm}";
                if (axisStr == Locale.Current.MeasureMaxY && dx > 0.1) text += $", {Locale.Current.MeasureMaxX} {Math.Round(dx, 1)} {Locale.Current.Mm}";
                if (dz > 0.1 && axisStr != Locale.Current.MeasureMaxZ) text += $", {Locale.Current.MeasureMaxZ} {Math.Round(dz, 1)} {Locale.Current.Mm}";

                // The dialog is modal, so the reset below runs only after it is closed.
                MessageBox.Show(text, Locale.Current.MeasureTitle, MessageBoxButton.OK, MessageBoxImage.Information);

                // Reset
                _rulerPointStart = null;
                // Clearing the start and guide fields returns the ruler to its first-click state,
                // while the snap points and guide line stay on screen.
                _rulerGuideStart = null;
                _rulerGuideEnd = null;
                _startFaceOrEdgeModel.Geometry = null;
                // With the hover geometry cleared, the next click is ignored until the mouse moves
                // and a new edge is found.
                _hoverFaceOrEdgeModel.Geometry = null;
            }
            return true;
        }

        /// <summary>
        /// Hover handler that finds the edge under the cursor, fills _rulerEdgeStart, _rulerEdgeEnd
        /// and _rulerFaceNormal, and builds the hover box that a click later reads.
        /// </summary>
        private bool HandleRulerHover(MainViewModel vm, Point position)
        {
            if (!vm.IsRuler3DActive) return false;
            RayMeshGeometry3DHitTestResult? meshHitResult = null;
            // The callback stops at the first mesh hit and skips every other kind of hit result.
            VisualTreeHelper.HitTest(MainViewport, null, result =>
            {
                if (result is RayMeshGeometry3DHitTestResult ray)
                {
                    meshHitResult = ray;
                    return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(position));

            // Moving off every mesh removes the hover box and edge, but the stored start point is
            // kept.
            if (meshHitResult?.MeshHit == null)
            {
                ClearTemporaryRulerHover();
                return true;
            }

            // Musimy uzyskac Mesh + Transformation, by dowiedziec sie najblizszej krawedzi
            var mesh3D = meshHitResult.MeshHit;
            // Only the hit model's own Transform is applied; when ModelHit is not a
            // GeometryModel3D the identity is used.
            var transform = (meshHitResult.ModelHit as GeometryModel3D)?.Transform ?? Transform3D.Identity;

            var t0 = mesh3D.Positions[meshHitResult.VertexIndex1];
            var t1 = mesh3D.Positions[meshHitResult.VertexIndex2];
            var t2 = mesh3D.Positions[meshHitResult.VertexIndex3];

            // Mesh-space edges are used for the axis test, and world-space copies are used for
            // distances and drawing.
            var edges = new[] { t1 - t0, t2 - t1, t0 - t2 };
            var worldTri0 = transform.Transform(t0);
            var worldTri1 = transform.Transform(t1);
            var worldTri2 = transform.Transform(t2);

            var worldEdges = new[] {
                new[] { worldTri0, worldTri1 },
                new[] { worldTri1, worldTri2 },
                new[] { worldTri2, worldTri0 }
            };

            var hitPoint = meshHitResult.PointHit;

            int eIndex = -1;
            double minD = double.MaxValue;

            // Ignorujemy diagonale
            for (int e = 0; e < 3; e++)
            {
                var v = edges[e];
                if (v.Length < 1e-3) continue;
                v.Normalize();
                // A component above 0.99 accepts edges within about 8 degrees of an axis.
                bool isCardinal = Math.Abs(v.X) > 0.99 || Math.Abs(v.Y) > 0.99 || Math.Abs(v.Z) > 0.99;
                if (!isCardinal) continue;

                var p1 = worldEdges[e][0];
                var p2 = worldEdges[e][1];
                var worldVec = p2 - p1;
                if (worldVec.Length < 1e-3) continue;
                var d = Vector3D.CrossProduct(hitPoint - p1, worldVec).Length / worldVec.Length;

                if (d < minD)
                {
                    minD = d;
                    eIndex = e;
                }
            }

            // eIndex stays -1 when all three edges are diagonal or degenerate, and then the hover
            // is cleared.
            if (eIndex != -1)
            {
                var s = worldEdges[eIndex][0];
                var e = worldEdges[eIndex][1];
                var v = e - s;
                v.Normalize();
                // The hit is projected onto the infinite line through the edge, and dist is not
                // clamped, so the snapped point can fall outside the segment.
                var dist = Vector3D.DotProduct(hitPoint - s, v);
                _rulerFaceNormal = s + (v * dist);

                // Zapamietaj odcinek krawedzi, na ktorej jestesmy
                _rulerEdgeStart = s;
                _rulerEdgeEnd = e;

                // The box is rebuilt only for edges longer than 0.1; otherwise the snapped fields
                // update but the previous box geometry stays.
                if ((s - e).Length > 0.1)
                {
                    var v_ = e - s;
                    // A Z reference would give a zero cross product for a vertical edge, so X is
                    // used instead.
                    var ref_ = new Vector3D(0, 0, 1);
                    if (Math.Abs(Vector3D.DotProduct(v_, ref_) / v_.Length) > 0.99)
                    {
                        // Gdy krawedz jest pionowa, zmiana wektora odniesienia
                        ref_ = new Vector3D(1, 0, 0);
                    }

                    // side1 and side2_f are unit vectors perpendicular to the edge and to each
                    // other; scaled by 2.5 they give a 5 by 5 cross-section.
                    var side1 = Vector3D.CrossProduct(v_, ref_);
                    side1.Normalize();

                    var side2_f = Vector3D.CrossProduct(v_, side1);
                    side2_f.Normalize();

                    side1 *= 2.5;
                    side2_f *= 2.5;

                    // Corners 0 to 3 surround s and corners 4 to 7 surround e in the same order,
                    // which the index list below relies on.
                    var quad = new Point3D[]
                    {
                    s + side1 + side2_f,
                    s - side1 + side2_f,
                    s - side1 - side2_f,
                    s + side1 - side2_f,
                    e + side1 + side2_f,
                    e - side1 + side2_f,
                    e - side1 - side2_f,
                    e + side1 - side2_f
                    };

                    var _qMesh = new MeshGeometry3D();
                    foreach (var pt in quad) _qMesh.Positions.Add(pt);
                    // Twelve triangles: two for each of the four long sides, then one cap at s
                    // (3,2,1 / 3,1,0) and one at e (4,5,6 / 4,6,7).
                    foreach (var idx in new[] { 0, 1, 5, 0, 5, 4, 1, 2, 6, 1, 6, 5, 2, 3, 7, 2, 7, 6, 3, 0, 4, 3, 4, 7, 3, 2, 1, 3, 1, 0, 4, 5, 6, 4, 6, 7 })
                        _qMesh.TriangleIndices.Add(idx);

                    // One material is shared by front and back so the box shows from inside as
                    // well.
                    var m = new DiffuseMaterial(ProjectConstants.GetBrush(ProjectConstants.Color3DHoverFaceOrEdge, 200));
                    _hoverFaceOrEdgeModel.Material = m;
                    _hoverFaceOrEdgeModel.BackMaterial = m;
                    _hoverFaceOrEdgeModel.Geometry = _qMesh;
                }
            }
            else
            {
                ClearTemporaryRulerHover();
            }
            return true;
        }

        /// <summary>
        /// Resets only hover state; the first-click start point and guide edge survive so a pending
        /// measurement can continue.
        /// </summary>
        private void ClearTemporaryRulerHover()
        {
            _hoverFaceOrEdgeModel.Geometry = null;
            _rulerEdgeStart = null;
            _rulerEdgeEnd = null;
            _rulerFaceNormal = null;
        }

        /// <summary>
        /// Render 3D dachu wedlug typu: plaski lub spadzisty wzgledem obrysu zewnetrznego.
        /// </summary>
        private void Create3DRoofBasedOnType(RoofStructureType roofType, double roofSlopeDeg, FootprintGrid b, double baseY)
        {
            // Footprints narrower or shorter than 400 get no roof.
            if (b.TotalBounds2D.Width < 400 || b.TotalBounds2D.Height < 400) return;
            var topMesh = new MeshGeometry3D();
            var ribMesh = new MeshGeometry3D();
            // The outline path is taken only when there are arc walls and smooth outlines to
            // follow.
            bool hasArcRoof = b.HasArcWalls && b.SmoothOuterPolygons.Count > 0;

            if (roofType == RoofStructureType.FlatRoof)
            {
                if (hasArcRoof)
                {
                    // Dla obiektow z lukiem dach i zebra obrysowywane dokladnie, bez prostego bounding boxa.
                    foreach (var smooth in b.SmoothOuterPolygons)
                    {
                        // The rib is a solid band from baseY to baseY+160, and the top is a
                        // 420-high parapet ring inset 200 from the outline.
                        AppendSmoothRing(ribMesh, smooth, baseY, baseY + 160, inset: 0);
                        AppendSmoothRing(topMesh, smooth, baseY + 160, baseY + 160 + 420, inset: 200);
                    }
                }
                else
                {
                    // Without arcs, each merged rectangle gets a 160-thick rib board.
                    foreach (var r in b.MergedRects) AppendTowerRectangularSlabBoard(ribMesh, r.Left, r.Right, r.Top, r.Bottom, baseY, baseY + 160);

                    // Obrzeze dachu tylko wzdluz krawedzi zewnetrznych
                    foreach (var (p1, p2, dir) in b.OuterEdges)
                    {
                        // Each outer edge gets a 200-wide strip on the side dir points to.
                        // Example: a horizontal edge at y = 1000 with dir.Y > 0 yields y
                        // 1000..1200, and with dir.Y ≤ 0 it yields 800..1000.
                        double minX = Math.Min(p1.X, p2.X), maxX = Math.Max(p1.X, p2.X);
                        double minY = Math.Min(p1.Y, p2.Y), maxY = Math.Max(p1.Y, p2.Y);
                        if (Math.Abs(dir.Y) > 0.5) AppendTowerRectangularSlabBoard(topMesh, minX, maxX, dir.Y > 0 ? minY : minY - 200, dir.Y > 0 ? minY + 200 : minY, baseY + 160, baseY + 160 + 420);
                        else AppendTowerRectangularSlabBoard(topMesh, dir.X > 0 ? minX : minX - 200, dir.X > 0 ? minX + 200 : minX, minY, maxY, baseY + 160, baseY + 160 + 420);
                    }
                }
                // The flat roof returns here, so the slope code below runs only for pitched types.
                AppendJackMeshWithBrush(_floorSlabsGroup, topMesh, Color.FromArgb(190, 96, 125, 139));
                AppendJackMeshWithBrush(_floorSlabsGroup, ribMesh, Color.FromArgb(135, 120, 144, 156));
                return;
            }

            // The slope is clamped to 6..58 degrees and converted to radians; for example, 3
            // becomes 6 degrees, about 0.105 rad.
            double slope = Math.Clamp(roofSlopeDeg, 6, 58) * Math.PI / 180;
            if (roofType == RoofStructureType.PitchedSingleRoof)
            {
                BuildMonoPitchRoof(b, hasArcRoof, slope, 380, baseY, ribMesh, topMesh);
            }
            else
            {
                // Because of the short-circuit, the outline roof is tried only with arcs, and the
                // rectangular builder runs whenever it is skipped or returns false.
                bool handled = hasArcRoof && TryBuildOutlineRoof(
                    roofType,
                    slope,
                    380,
                    b,
                    baseY,
                    ribMesh,
                    topMesh);
                if (!handled) BuildRectangularRoofs(roofType, slope, 380, b, baseY, ribMesh, topMesh);
            }
            AppendJackMeshWithBrush(_floorSlabsGroup, topMesh, Color.FromArgb(220, 161, 102, 47));
            AppendJackMeshWithBrush(_floorSlabsGroup, ribMesh, Color.FromArgb(125, 158, 78, 54));
        }

        /// <summary>
        /// Dodaje do siatki bryle lub pierscien (przy wcieciu) wzdluz wygladzonego obrysu zewnetrznego.
        /// </summary>
        private void AppendSmoothRing(MeshGeometry3D mesh, IReadOnlyList<Point> sourceOuter, double z0, double z1, double inset)
        {
            (List<Point> outer, List<(int a, int b, int c)> triangles) = TriangulatePolygon(sourceOuter);
            // n counts the triangulated outline, which can differ from sourceOuter.
            int n = outer.Count;
            // Degenerate outlines add nothing to the mesh.
            if (n < 3 || triangles.Count == 0)
            {
                return;
            }

            // A near-zero inset gives a solid prism. The bottom cap uses a,c,b so it faces the
            // other way from the top cap a,b,c.
            if (inset <= 0.5)
            {
                int bottomStart = mesh.Positions.Count;
                for (int i = 0; i < n; i++) mesh.Positions.Add(new Point3D(outer[i].X, outer[i].Y, z0));
                int topStart = mesh.Positions.Count;
                for (int i = 0; i < n; i++) mesh.Positions.Add(new Point3D(outer[i].X, outer[i].Y, z1));
                foreach (var (a, b, c) in triangles)
                {
                    mesh.TriangleIndices.Add(bottomStart + a);
                    mesh.TriangleIndices.Add(bottomStart + c);
                    mesh.TriangleIndices.Add(bottomStart + b);
                    mesh.TriangleIndices.Add(topStart + a);
                    mesh.TriangleIndices.Add(topStart + b);
                    mesh.TriangleIndices.Add(topStart + c);
                }
                for (int i = 0; i < n; i++)
                {
                    // The modulo closes the loop; with n = 4 the last side joins vertex 3 back to
                    // vertex 0.
                    int j = (i + 1) % n;
                    AddQuad(
                        mesh,
                        new Point3D(outer[i].X, outer[i].Y, z0), new Point3D(outer[j].X, outer[j].Y, z0),
                        new Point3D(outer[j].X, outer[j].Y, z1), new Point3D(outer[i].X, outer[i].Y, z1));
                }
                return;
            }

            // A larger inset gives a hollow ring between the outline and an offset copy. inner[i]
            // is read for each i < n, so the offset must keep the vertex count, and the
            // triangulation is not used here.
            var inner = OffsetPolygon(outer, -inset);
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                var p0 = outer[i]; var p1 = outer[j];
                var i0 = inner[i]; var i1 = inner[j];
                // Each edge yields four quads: top band, bottom band, outer wall and inner wall.
                AddQuad(mesh, new Point3D(p0.X, p0.Y, z1), new Point3D(p1.X, p1.Y, z1), new Point3D(i1.X, i1.Y, z1), new Point3D(i0.X, i0.Y, z1)); // gorny scienny
                AddQuad(mesh, new Point3D(p1.X, p1.Y, z0), new Point3D(p0.X, p0.Y, z0), new Point3D(i0.X, i0.Y, z0), new Point3D(i1.X, i1.Y, z0)); // dolny scienny
                AddQuad(mesh, new Point3D(p0.X, p0.Y, z0), new Point3D(p1.X, p1.Y, z0), new Point3D(p1.X, p1.Y, z1), new Point3D(p0.X, p0.Y, z1)); // glowne zewnetrzne
                AddQuad(mesh, new Point3D(i1.X, i1.Y, z0), new Point3D(i0.X, i0.Y, z0), new Point3D(i0.X, i0.Y, z1), new Point3D(i1.X, i1.Y, z1)); // wewnetrzne zewnetrznie
            }
        }

        /// <summary>
        /// Odswieza wizualizacje 3D plyt stropowych i dachu.
        /// </summary>
        public void UpdateFloorSlabs3DVisuals()
        {
            // Clearing first means unchecking both boxes leaves no slabs behind.
            _floorSlabsGroup.Children.Clear();
            bool show3d = Show3DCheckBox?.IsChecked == true;
            bool showFlatRoof = ShowFlatRoof3DCheckBox?.IsChecked == true;
            if (!show3d && !showFlatRoof) return;
            if (_current3DResult == null || _current3DResult.PlaneCourseVisuals.Count == 0) return;
            if (DataContext is not MainViewModel vm || vm.CurrentProject == null) return;

            var doc = vm.CurrentProject;
            // Missing structural settings fall back to a fresh default object.
            var structural = doc.StructuralSettings ?? new ProjectStructuralSettings();
            var catalog = StructuralCatalogService.Instance;
            var availablePlanes = new List<(Guid PlaneId, HashSet<Guid> CourseIds, Rect3D BoundsWorld)>();
            // Listuje wszystkie plany, ktore mozna wyswietlic
            foreach (var planeGrp in _current3DResult.PlaneCourseVisuals.GroupBy(x => x.Key.Item1))
            {
                // Groups are keyed by plane id, and each starts as its own merge candidate holding
                // only that id.
                if (TryGetPlaneModelBounds(doc, planeGrp.Key, planeGrp, out Rect3D pb))
                    availablePlanes.Add((planeGrp.Key, new HashSet<Guid> { planeGrp.Key }, pb));
            }
            if (availablePlanes.Count == 0) return;

            // Sortowanie i scalenie planow lezacych blisko siebie w pionie
            availablePlanes.Sort((a, b) => a.BoundsWorld.Z.CompareTo(b.BoundsWorld.Z));
            var mergedPlanes = new List<(Guid Key, HashSet<Guid> Ids, Rect3D Rect)>();
            foreach (var p in availablePlanes)
            {
                if (mergedPlanes.Count == 0) mergedPlanes.Add(p);
                else
                {
                    var prev = mergedPlanes[^1];
                    // A plane joins the previous group when its bottom is within 25 of that
                    // group's top. Example: previous top 2800, so bottom 2820 merges and 2830
                    // starts a new group.
                    if (p.BoundsWorld.Z <= (prev.Rect.Z + prev.Rect.SizeZ + 25))
                    {
                        // Rect3D is a struct, so the unioned copy is written back in a new tuple;
                        // the HashSet is changed in place.
                        var nr = prev.Rect; nr.Union(p.BoundsWorld);
                        prev.Ids.UnionWith(p.CourseIds);
                        mergedPlanes[^1] = (prev.Key, prev.Ids, nr);
                    }
                    else mergedPlanes.Add(p);
                }
            }

            FootprintGrid? highestSlabInfo = null;
            FootprintGrid? previousSlabInfo = null;
            double lastTopZ = double.NaN;
            // The last merged group after sorting is the highest one and carries the roof.
            int highestMergedPlaneIndex = mergedPlanes.Count - 1;

            // Analiza zamknietych konturow projektu
            var analyzeR = ClosedContourAreaService.GetCachedOrAnalyze(doc);

            if (show3d)
            {
                for (int mIdx = 0; mIdx < mergedPlanes.Count; mIdx++)
                {
                    var (pKey, pIds, rectWorld) = mergedPlanes[mIdx];
                    var slab = catalog.GetSlabForPlane(pKey, structural);
                    // Slab thickness never drops below 20.
                    double dynamicSlabHeight = Math.Max(20, slab.SlabThicknessMm);

                    var lsList = CollectPlaneLineModels(doc, pIds);
                    var compList = FindFillEnclosures(doc, lsList, analyzeR);

                    // Ring slabs are added only when closed fill enclosures are found; on the
                    // first group lastTopZ is still NaN and previousSlabInfo is null.
                    if (compList.Count > 0) BuildReplicatedRingSlabs(compList, previousSlabInfo, lastTopZ, dynamicSlabHeight);
                    var branch = BuildHorizontalGridGeometry(doc, pIds, rectWorld, false);

                    if (mIdx == highestMergedPlaneIndex) highestSlabInfo = branch;

                    // Each slab sits directly on the top face of its merged group's bounds.
                    double botT = rectWorld.Z + rectWorld.SizeZ;
                    double topT = botT + dynamicSlabHeight;
                    var tMesh = new MeshGeometry3D(); var rMesh = new MeshGeometry3D();
                    BuildJackAndPaintShell(slab.SlabType, branch, botT, topT, tMesh, rMesh);
                    AppendJackPlateStandardizedSheet(_floorSlabsGroup, slab.SlabType, tMesh, rMesh);
                    // The footprint and top are carried to the next group for its ring slabs.
                    previousSlabInfo = branch;
                    lastTopZ = topT;
                }
            }

            if (showFlatRoof)
            {
                // The roof always uses the highest group; its footprint is rebuilt when slabs were
                // not drawn.
                var (_, roofIds, roofRect) = mergedPlanes[^1];
                if (highestSlabInfo == null) highestSlabInfo = BuildHorizontalGridGeometry(doc, roofIds, roofRect, false);
                var topSlabInfo = catalog.GetSlabForPlane(mergedPlanes[^1].Key, structural);
                // With slabs hidden, the roof sits directly on the walls because no slab thickness
                // is added.
                double hSl = show3d ? Math.Max(20, topSlabInfo.SlabThicknessMm) : 0.0;
                double roofTopZ = roofRect.Z + roofRect.SizeZ + hSl;
                // highestSlabInfo is assigned just above when null, which backs the null-forgiving
                // operator.
                Create3DRoofBasedOnType(structural.RoofType, structural.RoofSlopeDegrees, highestSlabInfo!, roofTopZ);
            }
        }

        private bool TryGetPlaneModelBounds(ProjectDocument doc, Guid pKey, IEnumerable<KeyValuePair<(Guid PlaneId, int Course), CourseVisualData>> planeGrp, out Rect3D rectWorld)
        {
            // Starts empty so the first accepted box becomes the bounds and later boxes are
            // unioned in.
            rectWorld = Rect3D.Empty;
            var lsList = CollectPlaneLineModels(doc, new HashSet<Guid> { pKey });
            // First try: block models whose parent line is on this plane and whose centre falls
            // inside the padded line bounds.
            if (lsList.Count > 0 && _current3DResult != null)
            {
                GetPaddedLineBounds(lsList, out double mpMinX, out double mpMaxX, out double mpMinY, out double mpMaxY);
                var models = new HashSet<Guid>(lsList.Select(l => l.Id));
                foreach (var pair in _current3DResult.ModelToBlockMap)
                {
                    if (!models.Contains(pair.Value.ParentLineId)) continue;
                    Rect3D bc = pair.Key.Bounds;
                    // Empty boxes and boxes 10 or less in height are skipped so flat pieces don't
                    // set the plane's extent.
                    if (bc.IsEmpty || bc.SizeZ <= 10) continue;
                    double cx = bc.X + bc.SizeX * 0.5;
                    double cy = bc.Y + bc.SizeY * 0.5;
                    if (cx < mpMinX || cx > mpMaxX || cy < mpMinY || cy > mpMaxY) continue;
                    if (rectWorld.IsEmpty) rectWorld = bc; else rectWorld.Union(bc);
                }
                if (!rectWorld.IsEmpty) return true;
            }
            // Fallback: union the course block bounds from the group itself, using the same height
            // filter.
            foreach (var entry in planeGrp)
            {
                if (entry.Value?.Blocks == null || entry.Value.Blocks.Bounds.IsEmpty || entry.Value.Blocks.Bounds.SizeZ <= 10) continue;
                if (rectWorld.IsEmpty) rectWorld = entry.Value.Blocks.Bounds; else rectWorld.Union(entry.Value.Blocks.Bounds);
            }
            return !rectWorld.IsEmpty;
        }

        private static List<LineModel> CollectPlaneLineModels(ProjectDocument doc, HashSet<Guid> planeIds)
        {
            var planes = doc.Planes;
            // Lines with an empty PlaneId are counted as belonging to the first plane, or to
            // Guid.Empty when there are no planes.
            Guid defaultPlaneId = planes == null ? Guid.Empty : planes.FirstOrDefault()?.Id ?? Guid.Empty;
            var linesById = new Dictionary<Guid, LineModel>();

            // Standalone lines are indexed first, and contour lines are added only for ids not yet
            // seen, so duplicates keep the standalone line.
            if (doc.Lines != null)
                foreach (var l in doc.Lines) if (l != null) linesById[l.Id] = l;

            if (doc.Contours != null)
                foreach (var c in doc.Contours)
                {
                    if (c?.Lines == null) continue;
                    foreach (var l in c.Lines) if (l != null && !linesById.ContainsKey(l.Id)) linesById[l.Id] = l;
                }

            // Filters by the resolved plane id, so planeIds can match default-plane lines through
            // their first-plane id.
            return linesById.Values.Where(l =>
                planeIds.Contains(l.PlaneId == Guid.Empty ? defaultPlaneId : l.PlaneId)).ToList();
        }
    }
}
