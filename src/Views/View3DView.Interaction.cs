/*
 * Handles pointer interaction with blocks in the 3D viewport and builds the meshes for the
 * interaction arrows and arcs. Mouse down hit-tests the viewport and either consumes the click in
 * a mode handler, starts an axis drag or a free drag, rotates a block, or changes the selection.
 * Mouse move reads the drag fields that mouse down set, and updates the preview or the hover
 * state. Two maps are shared across these methods and rebuilt by _UpdateInteractionGizmo:
 * _gizmoAxisMap links axis models to local axis vectors, and _interactionHoverModels links
 * hoverable parts to a tuple of model, normal color, hover color and status text. Every block edit
 * turns off IsAutoRebuild and calls SaveStateForUndo before it changes any block field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using DaltaZo.Models;
using DaltaZo.Constants;
using DaltaZo.ViewModels;

namespace DaltaZo.Views
{
    public partial class View3DView
    {
        /// <summary>
        /// Layers a diffuse fill in the given color with an emissive copy at 45% of its alpha, so
        /// the part glows slightly. For example, alpha 255 gives an emissive alpha of (byte)114.75,
        /// which is 114. The same builder serves both the normal and the hover look; only the color
        /// passed in differs.
        /// </summary>
        private static MaterialGroup CreateInteractionHoverMaterial(Color color)
        {
            var materials = new MaterialGroup();
            materials.Children.Add(new DiffuseMaterial(new SolidColorBrush(color)));
            materials.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb((byte)(color.A * 0.45), color.R, color.G, color.B))));
            return materials;
        }

        /// <summary>
        /// Returns true while the pointer is over a registered hover part. When there is no view
        /// model, neither rotate nor move mode is on, or no parts are registered, it clears any
        /// leftover highlight first, so the glow does not outlive the mode.
        /// </summary>
        private bool _UpdateInteractionHover(Point pos, MainViewModel? vm)
        {
            var hoveredParent = (GeometryModel3D?)null;
            if (vm == null || (!vm.IsRotate3DActive && !vm.IsMove3DActive) || _interactionHoverModels.Count == 0)
            {
                _ClearInteractionHover();
                return false;
            }

            // Hits on geometry outside the hover map return Continue, so a gizmo part behind a
            // block in front of it can still be found. The first registered part along the ray
            // stops the test.
            VisualTreeHelper.HitTest(MainViewport, 
                null, 
                result =>
                {
                    if (result is RayMeshGeometry3DHitTestResult meshResult && meshResult.ModelHit is GeometryModel3D hitPart)
                    {
                        if (_interactionHoverModels.ContainsKey(hitPart))
                        {
                            hoveredParent = hitPart;
                            return HitTestResultBehavior.Stop;
                        }
                    }
                    return HitTestResultBehavior.Continue;
                }, 
                new PointHitTestParameters(pos));

            // The pointer is over the same part as before, or still over none, so nothing is
            // repainted. This avoids rebuilding a material on every mouse move.
            if (ReferenceEquals(hoveredParent, _interactionHoverCurrentModel))
            {
                return hoveredParent != null;
            }

            // The previous part is restored before the new one is painted, so at most one part
            // shows the hover material at a time.
            _ClearInteractionHover();

            if (hoveredParent != null && _interactionHoverModels.TryGetValue(hoveredParent, out var info))
            {
                _interactionHoverCurrentModel = hoveredParent;
                // Item3 is the hover color, and Item4 is the hint text shown in the status bar
                // while hovering.
                info.Item1.Material = CreateInteractionHoverMaterial(info.Item3);
                MainViewport.Cursor = Cursors.Hand;
                vm.StatusMessage = info.Item4;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Repaints the current part with its normal color (Item2) and forgets it. The cursor is
        /// reset only if it is the Hand cursor that hover set, so a cursor set by another mode is
        /// left alone.
        /// </summary>
        private void _ClearInteractionHover()
        {
            if (_interactionHoverCurrentModel != null && _interactionHoverModels.TryGetValue(_interactionHoverCurrentModel, out var info))
            {
                info.Item1.Material = CreateInteractionHoverMaterial(info.Item2);
            }
            _interactionHoverCurrentModel = null;

            if (MainViewport != null && MainViewport.Cursor == Cursors.Hand)
            {
                MainViewport.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Adds 90 degrees to RotationZ and moves the block so the center of its local bounds stays
        /// at the same world point. Example: bounds from (0,0) sized 100 by 20 give the center
        /// (50,10). At 0 degrees and position (0,0), the world center is (50,10). At 90 degrees,
        /// the center rotates to (-10,50), so the new position is (60,-40). Z is kept, because a
        /// turn about Z does not change it.
        /// </summary>
        public void RotateBlockAroundCenterZ(BlockModel block, MainViewModel vm)
        {
            if (block == null || vm == null) return;
            
            // Поворот на 90° вокруг центра габаритов блока: позиция корректируется так, чтобы центр остался на месте.
            var bounds = GetBlockLocalBounds(block);
            var center = new Point3D(bounds.X + bounds.SizeX * 0.5, bounds.Y + bounds.SizeY * 0.5, bounds.Z + bounds.SizeZ * 0.5);
            var oldRt = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), block.RotationZ));
            var originalWorldCenter = block.Position + (Vector3D)oldRt.Transform(center);

            // The angle is kept in [0, 360). For example, 270 becomes 0 and -180 becomes 270. A
            // value within 0.01 of a whole degree snaps to it, so repeated turns do not build up
            // drift like 89.996.
            double newRotZ = (block.RotationZ + 90.0) % 360.0;
            if (newRotZ < 0) newRotZ += 360.0;
            if (Math.Abs(newRotZ - Math.Round(newRotZ)) < 0.01) newRotZ = Math.Round(newRotZ) % 360.0;

            var newRt = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), newRotZ));
            var newOffset = (Vector3D)newRt.Transform(center);
            var newPos = originalWorldCenter - newOffset;

            // The undo snapshot is taken before any field changes, so undo brings back the
            // position and angle from before the rotation.
            vm.IsAutoRebuild = false;
            vm.SaveStateForUndo();
            
            block.RotationZ = newRotZ;
            // X and Y are rounded to two decimals to keep the stored coordinates tidy.
            block.Position = new Point3D(Math.Round(newPos.X, 2), Math.Round(newPos.Y, 2), block.Position.Z);

            // The block is locked and added to CustomBlocks. The Contains check prevents a
            // duplicate entry when the same block is rotated again.
            block.IsLocked = true;
            if (vm.CurrentProject?.CustomBlocks != null && !vm.CurrentProject.CustomBlocks.Contains(block))
            {
                vm.CurrentProject.CustomBlocks.Add(block);
            }

            // The block is reselected only after the scene refresh, so the gizmo is built for the
            // new orientation.
            _is3DSceneDirty = true;
            vm.MarkAsModified();
            vm.Refresh3DScene();
            _OpenBlockPropertiesWindow(block, vm);

            vm.StatusMessage = string.Format(global::DaltaZo.Language.Strings.Keys["Status_BlockRotated"], newRotZ);
        }

        /// <summary>
        /// Swaps the cross-section width and height of a block that is flagged IsRalmebex or whose
        /// BlockSystem matches that system. Any other block only gets a status message and stays
        /// unchanged. A zero or negative width or height is replaced by its project default before
        /// the swap.
        /// </summary>
        public void RotateRalmebexBlockAlongAxisXY(BlockModel block, MainViewModel vm)
        {
            if (block == null || vm == null) return;
            var isRalmebexWall = block.IsRalmebex || block.BlockSystem == global::DaltaZo.Models.WallBlockSystem.Ralmebex;
            if (!isRalmebexWall)
            {
                vm.StatusMessage = global::DaltaZo.Language.Strings.Keys["Status_RalmebexRotationOnlyForRalmebexWall"];
                return;
            }

            var width = block.Width > 0 ? block.Width : ProjectConstants.DefaultWallThickness;
            var height = block.Height > 0 ? block.Height : ProjectConstants.RalmebexCourseHeight;

            double newWidth = height;
            double newHeight = width;
            // When width and height differ by less than 1 unit, a plain swap would change nothing.
            // Instead, the block toggles between the two course heights. A block at the flat
            // height becomes regular-height with flat width, and any other block becomes
            // flat-height with regular width.
            if (Math.Abs(newWidth - width) < 1.0)
            {
                // Квадратное сечение: переключаем между обычной и плоской высотой ряда
                var isFlat = Math.Abs(height - ProjectConstants.RalmebexFlatCourseHeight) < 1.0;
                newHeight = isFlat ? ProjectConstants.RalmebexCourseHeight : ProjectConstants.RalmebexFlatCourseHeight;
                newWidth = isFlat ? ProjectConstants.RalmebexFlatCourseHeight : ProjectConstants.RalmebexCourseHeight;
            }

            // The shift of (width - newWidth)/2 runs along the block's local Y axis, which is
            // (-sin, cos) in world terms. Example: width 300 and height 200 at 0 degrees give
            // newWidth 200 and a shift of 50, so Y grows by 50. At 90 degrees, X shrinks by 50
            // instead. Results are rounded to one decimal.
            double angle = block.RotationZ * Math.PI / 180.0;
            double cosA = Math.Cos(angle);
            double sinA = Math.Sin(angle);

            // Сдвиг по локальной оси Y блока на (width - newWidth) / 2.0
            double shift = (width - newWidth) / 2.0;
            var newPos = new Point3D(
                Math.Round(block.Position.X - sinA * shift, 1),
                Math.Round(block.Position.Y + cosA * shift, 1),
                block.Position.Z
            );

            vm.IsAutoRebuild = false;
            vm.SaveStateForUndo();

            block.Width = newWidth;
            block.Height = newHeight;
            block.Position = newPos;
            block.IsLocked = true;

            // A wide result (newWidth greater than newHeight) controls both the note marker and
            // which status text is shown.
            var isWideLayout = newWidth > newHeight;
            AddOrUpdateRalmebexRotationMark(block, isWideLayout);

            if (vm.CurrentProject?.CustomBlocks != null && !vm.CurrentProject.CustomBlocks.Contains(block))
            {
                vm.CurrentProject.CustomBlocks.Add(block);
            }

            _is3DSceneDirty = true;
            vm.MarkAsModified();
            vm.Refresh3DScene();
            _OpenBlockPropertiesWindow(block, vm);

            // The third format argument supplies two line breaks for the localized text to place.
            vm.StatusMessage = !isWideLayout
                ? string.Format(global::DaltaZo.Language.Strings.Keys["Status_RalmebexRotateHorizontal"], newWidth, newHeight, $"{System.Environment.NewLine}{System.Environment.NewLine}")
                : string.Format(global::DaltaZo.Language.Strings.Keys["Status_RalmebexRotateVertical"], newWidth, newHeight, $"{System.Environment.NewLine}{System.Environment.NewLine}");
        }

        /// <summary>
        /// Clears the highlight, then highlights the first GeometryModel3D in the scene map that
        /// holds this block. The block's gizmo parts are discarded and rebuilt. It is called after
        /// Refresh3DScene in both rotation methods.
        /// </summary>
        private void _OpenBlockPropertiesWindow(BlockModel block, MainViewModel vm)
        {
            // Reset highlight and reselect the block so the gizmo is rebuilt for its new orientation.
            ClearSelectionHighlight();

            if (_sceneBuildResult != null)
            {
                foreach (var kvp in _sceneBuildResult.ModelToBlockMap)
                {
                    // Matching by Id as well as by reference finds the block even when the map
                    // holds a different instance with the same Id.
                    if (ReferenceEquals(kvp.Value, block) || kvp.Value.Id == block.Id)
                    {
                        if (kvp.Key is GeometryModel3D geom)
                        {
                            HighlightSelection(geom);
                            break;
                        }
                    }
                }
            }

            // Setting SelectedItem to null first means the next assignment is a real change, even
            // if this block was already selected.
            vm.SelectedItem = null;
            vm.SelectedItem = block;

            // Both gizmo maps are emptied before the rebuild, so stale axis and hover entries
            // cannot point at discarded models.
            _gizmoVisual.Children.Clear();
            _gizmoAxisMap.Clear();
            _interactionHoverModels.Clear();
            _UpdateInteractionGizmo();
        }

        /// <summary>
        /// Rebuilds Note as a list. It splits on commas, trims, and drops empty entries and any
        /// entry starting with "L:" (case-insensitive). A wide layout then puts the rotation marker
        /// first. The entries are joined with the string stored under the separator key, and an
        /// empty list leaves Note null. Example: "L:x, A, B" with a wide layout becomes the marker,
        /// A and B.
        /// </summary>
        private static void AddOrUpdateRalmebexRotationMark(BlockModel block, bool isWideLayout)
        {
            var notes = string.IsNullOrWhiteSpace(block.Note)
                ? new List<string>()
                : block.Note.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(x => !x.StartsWith("L:", StringComparison.OrdinalIgnoreCase)).ToList();

            if (isWideLayout)
            {
                notes.Insert(0, global::DaltaZo.Language.Strings.Keys["RalmebexBlockRotated"]);
            }

            block.Note = notes.Count > 0 ? string.Join(global::DaltaZo.Language.Strings.Keys[".f6f8d070"], notes) : null;
        }

        /// <summary>
        /// Builds a flat arrow slab lying in the plane of axis and sideDir, with thickness along
        /// their cross product. The shaft has full width `width`, and the triangular head is 1.84
        /// times `width` across. The head length is the smaller of 45% of length and 1.35 times
        /// width, and the shaft is at least 20 long. Example: length 200 and width 20 give a head
        /// of 27 and a shaft of 173. Length 30 gives a head of 13.5, but the shaft is held at 20.
        /// </summary>
        private static MeshGeometry3D _CreateRulerArrowMesh(Point3D origin, Vector3D axis, Vector3D sideDir, double length, double width, double thickness)
        {
            MeshGeometry3D arrow = new MeshGeometry3D();
            // Vector3D is a struct, so normalizing these parameters does not affect the caller's
            // vectors.
            axis.Normalize();
            sideDir.Normalize();
            Vector3D circleNormal = System.Windows.Media.Media3D.Vector3D.CrossProduct(axis, sideDir);
            circleNormal.Normalize();
            
            double shaftHalfWidth = width * 0.5;
            double headHalfWidth = width * 0.92;
            double shortenedLength = Math.Min(length * 0.45, width * 1.35);
            double shaftLength = Math.Max(20.0, length - shortenedLength);
            
            double halfThickness = thickness * 0.5;
            Vector3D faceOffset = circleNormal * halfThickness;
            Vector3D reverseFaceOffset = -circleNormal * halfThickness;
            
            Point3D shaftBottom = origin + axis * shaftLength;
            Point3D shaftTop = origin + axis * length;

            Point3D faceK1 = origin + sideDir * shaftHalfWidth;
            Point3D faceK2 = origin - sideDir * shaftHalfWidth;
            Point3D faceK3 = shaftBottom - sideDir * shaftHalfWidth;
            Point3D faceK4 = shaftBottom + sideDir * shaftHalfWidth;
            Point3D faceS1 = shaftBottom - sideDir * headHalfWidth;
            Point3D faceS2 = shaftBottom + sideDir * headHalfWidth;

            // The front and back caps list their corners in opposite order, so each one faces
            // outward along its own normal.
            AddRectangleFace(arrow, faceK1 + faceOffset, faceK2 + faceOffset, faceK3 + faceOffset, faceK4 + faceOffset, circleNormal);
            AddRectangleFace(arrow, faceK2 + reverseFaceOffset, faceK1 + reverseFaceOffset, faceK4 + reverseFaceOffset, faceK3 + reverseFaceOffset, -circleNormal);
            AddTriangleFace(arrow, faceS2 + faceOffset, faceS1 + faceOffset, shaftTop + faceOffset, circleNormal);
            AddTriangleFace(arrow, faceS1 + reverseFaceOffset, faceS2 + reverseFaceOffset, shaftTop + reverseFaceOffset, -circleNormal);

            // These points run once around the arrow outline: across the base, along one shaft
            // edge, out to the head, through the tip and back. Each edge, including the wrap from
            // the last point to the first, becomes a side wall. For this order, the cross product
            // of the edge with the normal points outward.
            Point3D[] sidePoints = new Point3D[] { faceK1, faceK2, faceK3, faceS1, shaftTop, faceS2, faceK4 };

            for (int sideIndex = 0; sideIndex < sidePoints.Length; sideIndex++)
            {
                Point3D sideStart = sidePoints[sideIndex];
                Point3D sideEnd = sidePoints[(sideIndex + 1) % sidePoints.Length];
                Vector3D edgeDir = sideEnd - sideStart;
                // Edges shorter than 0.01 are skipped, because their normal could not be
                // normalized.
                if (edgeDir.Length < 0.01)
                {
                    continue;
                }

                Vector3D sideOutward = System.Windows.Media.Media3D.Vector3D.CrossProduct(edgeDir, circleNormal);
                sideOutward.Normalize();
                AddRectangleFace(arrow, 
                    sideStart + reverseFaceOffset,
                    sideEnd + reverseFaceOffset,
                    sideEnd + faceOffset,
                    sideStart + faceOffset,
                    sideOutward);
            }

            return arrow;
        }

        /// <summary>
        /// Appends, without clearing the mesh, a flat ring band centered on `radius` with width
        /// `width`, running from startAngleDeg to endAngleDeg in the plane of axisU and axisV. Each
        /// end has an arrowhead that points along the arc. Angles are measured from axisU toward
        /// axisV. Several arcs can share one mesh. `segments` must be at least 1, because each
        /// sample divides by it.
        /// </summary>
        private static void _AppendRingArc(MeshGeometry3D mesh, Point3D center, Vector3D axisU, Vector3D axisV, double radius, double width, double thickness, double startAngleDeg, double endAngleDeg, int segments)
        {
            axisU.Normalize();
            axisV.Normalize();
            Vector3D ringNormal = System.Windows.Media.Media3D.Vector3D.CrossProduct(axisU, axisV);
            ringNormal.Normalize();

            double halfWidth = width * 0.5;
            // The inner band edge never goes below radius 15, and the inner edge of each head
            // never goes below 5. This keeps small rings from folding through the center.
            double innerRadius = Math.Max(15.0, radius - halfWidth);
            double outerRadius = radius + halfWidth;
            double headHalfWidth = width * 0.92;
            double headInnerRadius = Math.Max(5.0, radius - headHalfWidth);
            double headOuterRadius = radius + headHalfWidth;

            // Угловая длина наконечников на концах дуги
            double headAngleDeg = width * 1.35 / radius * (180.0 / Math.PI);
            // The head angle converts the arc length 1.35 times width into degrees at this radius.
            // Example: width 20 and radius 200 give 0.135 rad, about 7.73 degrees, taken off each
            // end of the band.
            double meshStart = startAngleDeg + headAngleDeg;
            double meshEnd = endAngleDeg - headAngleDeg;
            
            // Защита от слишком маленькой дуги
            if (meshEnd <= meshStart + 4.0)
            {
                // When 4 degrees or less of band would remain, the band shrinks to 4 degrees
                // around the midpoint, while the tips stay at the original ends. Example: 0 to 10
                // degrees with 7.73-degree heads gives a band from 3 to 7.
                double mid = (startAngleDeg + endAngleDeg) * 0.5;
                meshStart = mid - 2.0;
                meshEnd = mid + 2.0;
            }

            double halfThickness = thickness * 0.5;
            Vector3D faceOffset = ringNormal * halfThickness;
            Vector3D reverseFaceOffset = -ringNormal * halfThickness;

            // Углы (в радианах)
            double startAngleRad = startAngleDeg * Math.PI / 180.0;
            double endAngleRad = endAngleDeg * Math.PI / 180.0;
            double meshStartRad = meshStart * Math.PI / 180.0;
            double meshEndRad = meshEnd * Math.PI / 180.0;

            // Внутренняя и внешняя кромки основной дуги
            Point3D[] mainInnerPts = new Point3D[segments + 1];
            Point3D[] mainOuterPts = new Point3D[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                double t = i / (double)segments;
                double currentRad = meshStartRad + (meshEndRad - meshStartRad) * t;
                Vector3D dir = axisU * Math.Cos(currentRad) + axisV * Math.Sin(currentRad);
                
                mainInnerPts[i] = center + dir * innerRadius;
                mainOuterPts[i] = center + dir * outerRadius;
            }

            // Наконечники на концах дуги
            Vector3D dirStart = axisU * Math.Cos(meshStartRad) + axisV * Math.Sin(meshStartRad);
            Vector3D dirStartTip = axisU * Math.Cos(startAngleRad) + axisV * Math.Sin(startAngleRad);
            Point3D startHeadInner = center + dirStart * headInnerRadius;
            Point3D startHeadOuter = center + dirStart * headOuterRadius;
            Point3D startTip = center + dirStartTip * radius;

            Vector3D dirEnd = axisU * Math.Cos(meshEndRad) + axisV * Math.Sin(meshEndRad);
            Vector3D dirEndTip = axisU * Math.Cos(endAngleRad) + axisV * Math.Sin(endAngleRad);
            Point3D endHeadInner = center + dirEnd * headInnerRadius;
            Point3D endHeadOuter = center + dirEnd * headOuterRadius;
            Point3D endTip = center + dirEndTip * radius;

            // Each segment gets a front quad and a back quad. The back one is wound in reverse so
            // it faces along -ringNormal.
            for (int i = 0; i < segments; i++)
            {
                // Лицевая поверхность (+faceOffset)
                AddRectangleFace(mesh, mainInnerPts[i] + faceOffset, mainOuterPts[i] + faceOffset, mainOuterPts[i + 1] + faceOffset, mainInnerPts[i + 1] + faceOffset, ringNormal);
                // Обратная поверхность (-faceOffset)
                AddRectangleFace(mesh, mainInnerPts[i] + reverseFaceOffset, mainInnerPts[i + 1] + reverseFaceOffset, mainOuterPts[i + 1] + reverseFaceOffset, mainOuterPts[i] + reverseFaceOffset, -ringNormal);
            }

            // Лицевая и обратная плоскости наконечников
            AddTriangleFace(mesh, startHeadOuter + faceOffset, startHeadInner + faceOffset, startTip + faceOffset, ringNormal);
            AddTriangleFace(mesh, startHeadInner + reverseFaceOffset, startHeadOuter + reverseFaceOffset, startTip + reverseFaceOffset, -ringNormal);
            AddTriangleFace(mesh, endHeadInner + faceOffset, endHeadOuter + faceOffset, endTip + faceOffset, ringNormal);
            AddTriangleFace(mesh, endHeadOuter + reverseFaceOffset, endHeadInner + reverseFaceOffset, endTip + reverseFaceOffset, -ringNormal);

            // Боковые стенки по всему контуру дуги с наконечниками
            var outline = new List<Point3D>(segments * 2 + 10);
            for (int i = 0; i <= segments; i++)
            {
                outline.Add(mainOuterPts[i]);
            }
            outline.Add(endHeadOuter);
            outline.Add(endTip);
            outline.Add(endHeadInner);
            for (int i = segments; i >= 0; i--)
            {
                outline.Add(mainInnerPts[i]);
            }
            outline.Add(startHeadInner);
            outline.Add(startTip);
            outline.Add(startHeadOuter);

            for (int i = 0; i < outline.Count; i++)
            {
                Point3D p1 = outline[i];
                Point3D p2 = outline[(i + 1) % outline.Count];
                Vector3D dir = p2 - p1;
                if (dir.Length < 0.01) continue;
                Vector3D outward = System.Windows.Media.Media3D.Vector3D.CrossProduct(dir, ringNormal);
                outward.Normalize();
                AddRectangleFace(mesh, p1 + reverseFaceOffset, p2 + reverseFaceOffset, p2 + faceOffset, p1 + faceOffset, outward);
            }
        }

        /// <summary>
        /// Appends four new vertices that all share one flat normal, plus the triangles (p1,p2,p3)
        /// and (p1,p3,p4). Vertices are never shared with other faces, so edges stay sharp. The
        /// caller's point order sets which side faces front.
        /// </summary>
        private static void AddRectangleFace(MeshGeometry3D geometry, Point3D p1, Point3D p2, Point3D p3, Point3D p4, Vector3D normal)
        {
            int start = geometry.Positions.Count;
            geometry.Positions.Add(p1);
            geometry.Positions.Add(p2);
            geometry.Positions.Add(p3);
            geometry.Positions.Add(p4);

            geometry.Normals.Add(normal);
            geometry.Normals.Add(normal);
            geometry.Normals.Add(normal);
            geometry.Normals.Add(normal);

            geometry.TriangleIndices.Add(start);
            geometry.TriangleIndices.Add(start + 1);
            geometry.TriangleIndices.Add(start + 2);
            geometry.TriangleIndices.Add(start);
            geometry.TriangleIndices.Add(start + 2);
            geometry.TriangleIndices.Add(start + 3);
        }

        /// <summary>
        /// Same as AddRectangleFace, for a single triangle with a flat normal.
        /// </summary>
        private static void AddTriangleFace(MeshGeometry3D geometry, Point3D p1, Point3D p2, Point3D p3, Vector3D normal)
        {
            int start = geometry.Positions.Count;
            geometry.Positions.Add(p1);
            geometry.Positions.Add(p2);
            geometry.Positions.Add(p3);

            geometry.Normals.Add(normal);
            geometry.Normals.Add(normal);
            geometry.Normals.Add(normal);

            geometry.TriangleIndices.Add(start);
            geometry.TriangleIndices.Add(start + 1);
            geometry.TriangleIndices.Add(start + 2);
        }

        /// <summary>
        /// The Contains checks mean a repeated Loaded event does not add the same visual twice. The
        /// dimension materials are created only while the line material is still null, so they are
        /// set up once.
        /// </summary>
        private void _OnViewportLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            _rootModel.Transform = _sceneTransform;
            if (!MainViewport.Children.Contains(_rootModel))
            {
                MainViewport.Children.Add(_rootModel);
            }
            if (!MainViewport.Children.Contains(_gizmoVisual))
            {
                MainViewport.Children.Add(_gizmoVisual);
            }
            if (!MainViewport.Children.Contains(_dragFilmModel))
            {
                MainViewport.Children.Add(_dragFilmModel);
            }
            if (!MainViewport.Children.Contains(_stretchDragVisual))
            {
                MainViewport.Children.Add(_stretchDragVisual);
            }

            if (_dimMainLineModel.Material == null)
            {
                _dimMainLineModel.Material = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(140, 50, 255, 50)));
                _dimMainLineModel.BackMaterial = _dimMainLineModel.Material;
                _dimMainLineVisual.Content = _dimMainLineModel;

                _dimMainArrowsModel.Material = new DiffuseMaterial(new SolidColorBrush(
                    Color.FromArgb(160, 50, 150, 255)));
                _dimMainArrowsModel.BackMaterial = _dimMainArrowsModel.Material;
                _dimMainArrowsVisual.Content = _dimMainArrowsModel;
            }
            if (!MainViewport.Children.Contains(_dimMainLineVisual))
                MainViewport.Children.Add(_dimMainLineVisual);
            if (!MainViewport.Children.Contains(_dimMainArrowsVisual))
                MainViewport.Children.Add(_dimMainArrowsVisual);

            _UpdateWallDragDimensions();

            // Unsubscribing before subscribing leaves exactly one handler, however often the view
            // is loaded.
            if (DataContext is MainViewModel viewModel)
            {
                viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                viewModel.PropertyChanged += OnViewModelPropertyChanged;
                
                // Если блоков ещё нет, но есть линии или контуры — строим раскладку
                if (viewModel.IsAutoRebuild && viewModel.CurrentProject != null)
                {
                    // An empty Blocks list with lines or contours present triggers a layout build,
                    // but only when auto rebuild is on.
                    if (viewModel.CurrentProject.Blocks != null && viewModel.CurrentProject.Blocks.Count == 0)
                    {
                        if ((viewModel.CurrentProject.Lines != null && viewModel.CurrentProject.Lines.Count > 0) ||
                            (viewModel.CurrentProject.Contours != null && viewModel.CurrentProject.Contours.Count > 0))
                        {
                            viewModel.RebuildLayout();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Changes to the project or to either max step depth discard all gizmo and hover parts and
        /// rebuild them. A project change with nothing selected also drops the selection highlight.
        /// The depth-view properties refresh the visualization status. Turning the ruler off resets
        /// its state.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.Project) || 
                e.PropertyName == nameof(MainViewModel.RalmebexMaxStepDepth) || 
                e.PropertyName == nameof(MainViewModel.FloorMaxStepDepth))
            {
                if (e.PropertyName == nameof(MainViewModel.Project))
                {
                    var viewModel = sender as MainViewModel;
                    if (viewModel != null && viewModel.SelectedItem == null)
                    {
                        ClearSelectionHighlight();
                    }
                }
                _gizmoVisual.Children.Clear();
                _gizmoAxisMap.Clear();
                _interactionHoverModels.Clear();
                _interactionHoverCurrentModel = null;
                _UpdateInteractionGizmo();
            }
            
            if (e.PropertyName == nameof(MainViewModel.Is3DDepthNumberVisible) ||
                e.PropertyName == nameof(MainViewModel.BlocksByAxisX) || 
                e.PropertyName == nameof(MainViewModel.BlocksByAxisY) || 
                e.PropertyName == nameof(MainViewModel.BlocksByLevelZ) ||
                e.PropertyName == nameof(MainViewModel.Rebuild3DDepthScaleEligibilityProperty) ||
                e.PropertyName == nameof(MainViewModel.ProjectHas3DDepthContent))
            {
                _UpdateDynamicVisualizationStatus();
            }

            if (e.PropertyName == nameof(MainViewModel.IsRuler3DActive))
            {
                var viewModel = DataContext as MainViewModel;
                if (viewModel != null && !viewModel.IsRuler3DActive)
                {
                    ResetRuler3DState();
                }
            }

            if (e.PropertyName == nameof(MainViewModel.IsAlignBlockActive) || 
                e.PropertyName == nameof(MainViewModel.IsDockBlockActive))
            {
                // The align state is reset on any toggle of align or dock. While either mode is
                // on, the highlight and gizmo are removed and not rebuilt, so the gizmo cannot
                // take clicks meant for that mode.
                ResetAlignBlockState();
                var vm = DataContext as MainViewModel;
                if (vm != null)
                {
                    if (vm.IsAlignBlockActive || vm.IsDockBlockActive)
                    {
                        ClearSelectionHighlight();
                        _gizmoVisual.Children.Clear();
                        _gizmoAxisMap.Clear();
                        _interactionHoverModels.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Gives the click to the first handler that claims it: wall stretch, then ruler, then
        /// align mode, then finishing a block placement. After that it hit-tests the scene and
        /// offers the hit to wall drag. If no handler claims it, the click falls through to gizmo
        /// axes, blocks, or empty space.
        /// </summary>
        private void OnViewportMouseDown(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as MainViewModel;
            Point pos = e.GetPosition(MainViewport);

            if (vm != null && ProcessCoTWallStretchMouseDown(vm))
            {
                e.Handled = true;
                return;
            }

            if (vm != null && HandleRulerPointSelection(vm))
            {
                e.Handled = true;
                return;
            }

            if (vm != null && RunAlignBlockMode(vm))
            {
                e.Handled = true;
                return;
            }

            if (_sceneBuildResult == null) return;

            // Завершение размещения блока
            if (_isPlacingBlock && _draggedBlock != null)
            {
                _CompleteBlockPlacement(vm);
                e.Handled = true;
                return;
            }

            GeometryModel3D? hitAxisModel = null;
            Vector3D hitAxis = default;
            Point3D axisHitPoint = default;
            BlockModel? hitBlock = null;
            Point3D blockHitPoint = default;
            GeometryModel3D? hitBlockModel = null;

            // Gizmo axes are checked before blocks for the same hit model. The first axis or block
            // along the ray stops the test, so a gizmo drawn in front of its block wins.
            VisualTreeHelper.HitTest(MainViewport, 
                null, 
                result =>
                {
                    if (result is RayMeshGeometry3DHitTestResult meshResult && meshResult.ModelHit is GeometryModel3D hitPart)
                    {
                        if (_gizmoAxisMap.TryGetValue(hitPart, out hitAxis))
                        {
                            hitAxisModel = hitPart;
                            axisHitPoint = meshResult.PointHit;
                            return HitTestResultBehavior.Stop;
                        }

                        if (_sceneBuildResult.ModelToBlockMap.TryGetValue(hitPart, out var block))
                        {
                            hitBlock = block;
                            hitBlockModel = hitPart;
                            blockHitPoint = meshResult.PointHit;
                            return HitTestResultBehavior.Stop;
                        }
                    }
                    return HitTestResultBehavior.Continue;
                }, 
                new PointHitTestParameters(pos));

            if (vm != null && ProcessWallDrag(vm, hitBlock, hitBlockModel))
            {
                _ClearWallHoverHighlight();
                e.Handled = true;
                return;
            }

            // From here the selection highlight and hover state are rebuilt from scratch. The
            // highlight is cleared even if there is no view model.
            ClearSelectionHighlight();
            _ClearHoverState();
            if (vm == null) return;

            // Клик по оси гизмо выбранного блока
            if (hitAxisModel != null && vm.SelectedItem is BlockModel selectedBlock)
            {
                // Move mode rotates the local axis by the block's RotationZ into world space. It
                // records the start position and hit anchor, and links the drag to the first scene
                // model holding the block. The undo snapshot is taken on mouse down, even if the
                // pointer then does not move.
                if (vm.IsMove3DActive)
                {
                    _isAxisDragging = true;
                    _isAxisDragMoved = false;
                    Vector3D localAxis = hitAxis;
                    var rotation = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), selectedBlock.RotationZ));
                    Vector3D worldAxis = rotation.Transform(localAxis);
                    if (worldAxis.Length > 0.001)
                    {
                        worldAxis.Normalize();
                    }
                    _axisDragDirection = worldAxis;
                    _axisDragStartPosition = selectedBlock.Position;
                    _dragOriginalPosition = selectedBlock.Position;
                    _dragCurrentPosition = selectedBlock.Position;
                    _axisDragAnchor = axisHitPoint;
                    _draggedBlock = selectedBlock;
                    foreach (var kvp in _sceneBuildResult.ModelToBlockMap)
                    {
                        if (ReferenceEquals(kvp.Value, selectedBlock))
                        {
                            _draggedModel = kvp.Key as GeometryModel3D;
                            if (_draggedModel != null)
                            {
                                HighlightSelection(_draggedModel);
                            }
                            _draggedOriginalMaterial = _draggedModel?.Material;
                            break;
                        }
                    }
                    _BeginDragPreview(selectedBlock, _dragOriginalPosition);
                    // _axisDragStartT is the starting projection parameter. Mouse move subtracts
                    // it, so the block moves only by how far the pointer has travelled along the
                    // axis.
                    _axisDragStartT = GetProjectionT(pos, _axisDragAnchor, _axisDragDirection);
                    vm.IsAutoRebuild = false;
                    vm.SaveStateForUndo();
                }
                else if (vm.IsRotate3DActive)
                {
                    _is3DSceneDirty = true;
                    // An axis with a dominant X component flips a RALMEBEX block between its sections;
                    // any other axis rotates about Z.
                    if (Math.Abs(hitAxis.X) > 0.5)
                    {
                        RotateRalmebexBlockAlongAxisXY(selectedBlock, vm);
                    }
                    else
                    {
                        RotateBlockAroundCenterZ(selectedBlock, vm);
                    }
                }
                e.Handled = true;
                return;
            }

            // Клик по блоку
            if (hitBlock != null && hitBlockModel != null)
            {
                bool wasSelected = ReferenceEquals(vm.SelectedItem, hitBlock);
                _is3DSceneDirty = true;
                HighlightSelection(hitBlockModel);
                vm.SelectedItem = hitBlock;
                // Move mode only arms the free drag. Mouse move starts the preview and takes the
                // undo snapshot once the pointer passes a 5-unit threshold.
                if (vm.IsMove3DActive)
                {
                    _isBlockDragging = true;
                    _isBlockDragStarted = false;
                    _draggedBlock = hitBlock;
                    _draggedModel = hitBlockModel;
                    _dragOriginalPosition = _draggedBlock.Position;
                    _draggedOriginalMaterial = _draggedModel.Material;
                    _dragCurrentPosition = _draggedBlock.Position;
                    _dragPlanePoint = blockHitPoint;
                    Vector3D rayDirection = MainViewport.Camera?.LookDirection ?? new Vector3D(0, 0, -1);
                    rayDirection.Negate();
                    // The pointer is projected onto the plane through the hit point, facing the
                    // camera. The stored offset from the block position stops the block from
                    // jumping so its origin sits under the cursor. If the projection fails, the
                    // offset is zero.
                    Point3D? grabPoint = Viewport3DHelper.UnProject(MainViewport.Viewport, pos, _dragPlanePoint, rayDirection);
                    _dragGrabOffset = grabPoint.HasValue ? grabPoint.Value - _dragOriginalPosition : new Vector3D(0, 0, 0);
                    _UpdateInteractionGizmo();
                }
                else if (vm.IsRotate3DActive)
                {
                    // In rotate mode, the first click only selects the block and shows a hint, and
                    // a second click on the already selected block rotates it.
                    if (wasSelected)
                    {
                        RotateBlockAroundCenterZ(hitBlock, vm);
                    }
                    else
                    {
                        _UpdateInteractionGizmo();
                        var isRalmebexWall = hitBlock.IsRalmebex || hitBlock.BlockSystem == global::DaltaZo.Models.WallBlockSystem.Ralmebex;
                        vm.StatusMessage = isRalmebexWall
                            ? global::DaltaZo.Language.Strings.Keys["Status_RalmebexBlockSelectedForRotation"]
                            : global::DaltaZo.Language.Strings.Keys["Status_BlockSelectedForRotation"];
                    }
                }
                e.Handled = true;
                return;
            }

            // A click on empty space clears the selection only when a block is selected. Other
            // kinds of selected item are kept.
            if (vm.SelectedItem is BlockModel)
            {
                vm.SelectedItem = null;
            }
        }

        /// <summary>
        /// Hover is updated only while no drag is active, so the gizmo glow does not flicker during
        /// a drag. The mode handlers then get the move in the same order as in mouse down. Block
        /// moves need a target, which only mouse down or placement sets.
        /// </summary>
        private void OnViewportMouseMove(object sender, MouseEventArgs e)
        {
            if (MainViewport.Viewport == null || MainViewport.Camera == null) return;

            Point pos = e.GetPosition(MainViewport);
            var vm = DataContext as MainViewModel;
            if (vm != null)
            {
                if (vm.IsRotate3DActive || vm.IsMove3DActive)
                {
                    if (!_isBlockDragging && !_isAxisDragging)
                    {
                        _UpdateInteractionHover(pos, vm);
                    }
                }
            }

            if (vm != null && ProcessCoTWallStretchMouseMove(vm, pos)) return;
            if (vm != null && HandleRulerHover(vm, pos)) return;
            if (vm != null && RunAlignBlockMode(vm, pos)) return;

            if (_draggedBlock == null || _draggedModel == null) return;

            // Перемещение вдоль оси гизмо
            if (_isAxisDragging)
            {
                // The distance is measured along the axis from the starting projection. Example: a
                // start of 120 and a current value of 180 move the block 60 units along the axis.
                // Past 5 units, the drag counts as moved, and Z never drops below 0.
                double distance = GetProjectionT(pos, _axisDragAnchor, _axisDragDirection) - _axisDragStartT;
                if (Math.Abs(distance) > 5.0)
                {
                    _isAxisDragMoved = true;
                }
                Point3D newPos = _axisDragStartPosition + _axisDragDirection * distance;
                if (newPos.Z < 0)
                {
                    newPos.Z = 0;
                }
                _dragCurrentPosition = newPos;
                _UpdateDragPreview();
                return;
            }

            // Свободное перемещение блока с привязкой высоты к рядам
            if (_isBlockDragging || _isPlacingBlock)
            {
                // The free drag uses the camera-facing plane through the first hit point. X and Y
                // follow the pointer minus the grab offset.
                Vector3D rayDirection = MainViewport.Camera.LookDirection;
                rayDirection.Negate();
                Point3D? planeHit = Viewport3DHelper.UnProject(MainViewport.Viewport, pos, _dragPlanePoint, rayDirection);
                if (planeHit.HasValue)
                {
                    double newX = planeHit.Value.X - _dragGrabOffset.X;
                    double newY = planeHit.Value.Y - _dragGrabOffset.Y;
                    double courseHeight = _draggedBlock.Height > 0 ? _draggedBlock.Height : ProjectConstants.CourseHeight;
                    // Z snaps to whole courses of the block height, or of the default course
                    // height, and never goes below 0. Example: height 250 at Z 380 gives 1.52,
                    // which rounds to 2, so Z is 500. Math.Round sends exact halves to the even
                    // number.
                    double newZ = Math.Max(0, Math.Round(planeHit.Value.Z / courseHeight) * courseHeight);
                    // The drag starts only after a move of more than 5 units on any axis. The
                    // preview and undo snapshot are taken then, so a plain click adds no undo
                    // entry. Placement mode skips the threshold and follows the pointer at once.
                    if (!_isBlockDragStarted)
                    {
                        if (Math.Abs(newX - _dragOriginalPosition.X) > 5.0 ||
                            Math.Abs(newY - _dragOriginalPosition.Y) > 5.0 ||
                            Math.Abs(newZ - _dragOriginalPosition.Z) > 5.0)
                        {
                            _isBlockDragStarted = true;
                            _BeginDragPreview(_draggedBlock, _dragOriginalPosition);
                            if (vm != null)
                            {
                                vm.IsAutoRebuild = false;
                                vm.SaveStateForUndo();
                            }
                        }
                    }
                    if (_isBlockDragStarted || _isPlacingBlock)
                    {
                        _dragCurrentPosition = new Point3D(newX, newY, newZ);
                        _UpdateDragPreview();
                    }
                }
            }
        }
    }
}
