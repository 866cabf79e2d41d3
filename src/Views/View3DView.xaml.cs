/*
 * Runs the align-block and dock-block modes of the 3D view: one entry point follows the mouse, and
 * the other handles clicks. On hover, RunAlignBlockMode(mainView, screenPoint) hit-tests the
 * viewport, and HighlightAlignBlockFace works out which face of the hit block lies nearest the hit
 * point, stores that face's data in the _hovered* fields and draws a translucent preview quad over
 * it. On click, RunAlignBlockMode(mainView) reads those _hovered* fields, so a hover must come
 * before a click. The first click copies the hovered face into the _lastSelected* fields and keeps
 * it highlighted. The second click asks CalculateFaceAlignment for a new rotation and position of
 * the first block, checks the result for collisions, then applies it with an undo snapshot.
 * ResetAlignBlockState ends every attempt, whether it succeeded, failed or was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.ViewModels;

namespace DaltaZo.Views
{
    /// <summary>
    /// 3D View with interactive block manipulation.
    /// Handles block selection, dragging and face alignment.
    /// </summary>
    public partial class View3DView : System.Windows.Controls.UserControl
    {
        #region Alignment Block Mode Cache

        // Preview of the hovered face and highlight of the first selected face.
        private readonly ModelVisual3D _previewFaceVisual = new();
        /// <summary>
        /// Its Geometry doubles as the "a face is hovered" flag that the click handler tests. The
        /// first-selection highlight reuses the same mesh instance.
        /// </summary>
        private readonly GeometryModel3D _previewFaceRect = new();
        private readonly ModelVisual3D _lastSelectedFaceVisual = new();
        private readonly GeometryModel3D _lastSelectedFaceHighlight = new();

        // Block and face under the current hover point during alignment mode.
        private BlockModel _hoveredBlock;
        /// <summary>
        /// Face normal in the block's local, unrotated frame.
        /// </summary>
        private Vector3D _hoveredFaceNormal;
        /// <summary>
        /// Holds the face normal in world space, not a right vector. This is the value passed to
        /// CalculateFaceAlignment as the face normal.
        /// </summary>
        private Vector3D _hoveredFaceRight;
        /// <summary>
        /// Face center in block-local coordinates; CalculateFaceAlignment rotates it by the block's
        /// final rotation.
        /// </summary>
        private Point3D _hoveredFaceCenter;
        /// <summary>
        /// The same face center after the block's rotation and translation.
        /// </summary>
        private Point3D _hoveredFaceWorldCenter = new(0, 0, 0);

        // Block selected first for alignment, before the second block is selected.
        private BlockModel _lastSelectedFace;

        // Local/world metadata of the last selected face, used after the second block is selected.
        private Vector3D _lastSelectedFaceNormal;
        /// <summary>
        /// World-space normal of the first selected face, copied from _hoveredFaceRight on the
        /// first click.
        /// </summary>
        private Vector3D _lastSelectedFaceRight;
        private Point3D _lastSelectedFaceCenter;
        private Point3D _lastSelectedFaceWorldCenter;

        #endregion

        #region Drag Cache

        // Axis helpers for block dragging
        private readonly ModelVisual3D _dragAxisHelper;
        private readonly Dictionary<Visual3D, Vector3D> _dragAxisColors = new();

        // Axis preview for block position/rotation editing
        private readonly Dictionary<Visual3D, (GeometryModel3D Model, System.Windows.Media.Color BaseColor, System.Windows.Media.Color HighlightColor, string Axis)> _axisVisualInfo = new();
        private Visual3D _hoveredAxisVisual;
        private Vector3D _activeDragAxis;
        private Point3D _activeDragAxisPoint;
        private bool _axisDragActive = false;

        // Last selected block for drag
        private BlockModel _lastSelectedBlock;
        private Point _lastDragMouseLoc = new(0, 0);

        // Drag state: true while the user is actively pointer-dragging a block.
        private bool _isDragging;
        private bool _faceSelectionActive = false;
        private bool _dragMoved;
        private bool _dragStartedOnFace;

        private BlockModel _lastSelectedBlockForFaceSelection;
        private GeometryModel3D _selectedBlockModel;
        private Point3D _lastSelectedBlockPosition;
        private double _lastSelectedBlockRotationZ = 0;
        private Vector3D _faceRayDir;
        private Point3D _faceRayOrigin;
        private Point3D _suppressionLocalOffset = new(0, 0, 0);
        private Point3D _dragStartWorldPoint;

        private Material _originalMaterial = null;
        private double _lastSelectedFaceOffsetDistance = 0;

        #endregion

        #region Wall Placement Cache

        // Visual helper for wall placement marker
        private readonly LinesVisual3D _wallPointMarker;
        private readonly TranslateTransform3D _wallPointMarkerTransform;
        private Point3DCollection _wallPointPreviewBuffer;
        private readonly DiffuseMaterial _wallPointMarkerMaterial;

        private readonly List<BlockModel> _wallPlacementSightLines = new();
        private readonly Dictionary<GeometryModel3D, Material> _originalBlockMaterials = new();
        private bool _wallPlacementHighlightActive;

        // Wall border overlay
        private readonly System.Windows.Controls.Canvas _wallBorderOverlayCanvas;
        private readonly LinesVisual3D _wallPlacementOutlineVisual;
        private readonly List<(GeometryModel3D Model, Material Material)> _wallBorderHighlightedModels = new();
        private readonly List<WallBorderAnchorMarker> _wallBorderAnchorMarkers = new();
        private readonly List<WallWorkspaceBoundary> _wallWorkspaceBoundaryMarkers = new();

        private BlockModel _wallBayHoveredBlock;
        private ProjectDocument _lastRenderedProject;
        private int _lastRenderedProjectHash;

        #endregion

        #region Ruler Cache

        private Point3D? _rulerStartPoint;
        private Point3D? _rulerEndPoint;
        private Point3D? _rulerHoverPoint;
        private Point3D? _wallStartPoint;
        private Point3D? _wallEndPoint;
        private Point3D? _wallHoverPoint;
        private readonly LinesVisual3D _rulerLinesVisual;
        private readonly PointsVisual3D _rulerPointsVisual;

        #endregion

        #region Scene State

        private readonly Model3DGroup _stairFaceGeometryModels;

        // Building context and project state
        private DaltaZo.Services.StructuralAnalysis.BuildingStructuralReport _buildingReport;

        /// <summary>
        /// The align hover hit test skips this model and _highlightEnd, so they never count as a
        /// block face.
        /// </summary>
        private GeometryModel3D _highlightStart;
        private Material _highlightStartOriginalMaterial;
        private GeometryModel3D _highlightEnd;

        private readonly ModelVisual3D _stairPathVisual;
        private readonly Dictionary<GeometryModel3D, StairPathLine> _stairPathLineByModel = new();
        private StairPathLine _hoveredStairPathLine;
        private Point _stairBayFreezeMouse;
        private bool _stairBayFrozenChangedThisDrag;

        private readonly Model3DGroup _blockModelsGroup;
        private readonly Model3DGroup _highlightModelsGroup;
        private readonly Model3DGroup _previewModelsGroup;
        private readonly Model3DGroup _overlayModelsGroup;
        private readonly LinesVisual3D _stairOverlayVisual;
        private readonly LinesVisual3D _stairCornerOverlayVisual;
        private readonly Dictionary<GeometryModel3D, Material> _threeSectionHoverOriginalMaterials = new();

        private DaltaZo.Services.Rendering3D.Scene3DResult _lastSceneResult;
        /// <summary>
        /// Raised just before the align handlers assign mainView.SelectedItem, so the flag is
        /// already set when that selection change fires.
        /// </summary>
        private bool _suppressNextReloadFromSelectionChange;
        private bool _suppressReloadDuringCustomEdit;
        private ObservableCollection<CourseLayer> _courseLayers;
        private ObservableCollection<PlaneLayerGroup> _planeLayerGroups;

        #endregion

        /// <summary>
        /// Resets the align block hover preview and selection state.
        /// </summary>
        public void ResetAlignBlockState()
        {
            // Only the block references and the two geometries are cleared. The stored vectors and
            // centers stay, but a new first selection overwrites them. A null preview geometry
            // makes the next click count as empty space until a new hover rebuilds the quad.
            _lastSelectedFace = null;
            _hoveredBlock = null;
            _previewFaceRect.Geometry = null;
            _lastSelectedFaceHighlight.Geometry = null;
        }

        /// <summary>
        /// Hover handler. It returns false when neither align nor dock mode is on, so the caller
        /// can run its other handling. Otherwise it refreshes or clears the face preview and
        /// reports the event as used.
        /// </summary>
        private bool RunAlignBlockMode(MainViewModel mainView, Point screenPoint)
        {
            if (!mainView.IsAlignBlockActive && !mainView.IsDockBlockActive) return false;

            // Hit test to find hovered block
            BlockModel hoveredBlock = null;
            Point3D hoverHitPoint = new();
            MeshGeometry3D hoverMesh = null;

            // The callback stops at the first mesh hit that is not one of the overlay models, so
            // only the frontmost real surface counts. If FindBlockByFace returns null for that
            // mesh, the test still stops, and the preview is cleared below.
            VisualTreeHelper.HitTest(_viewport, null,
                result =>
                {
                    if (result is RayMeshGeometry3DHitTestResult hitResult &&
                        hitResult.ModelHit != _previewFaceRect &&
                        hitResult.ModelHit != _highlightStart &&
                        hitResult.ModelHit != _highlightEnd)
                    {
                        // Find the block this face belongs to
                        hoveredBlock = FindBlockByFace(hitResult.ModelHit);
                        hoverHitPoint = hitResult.PointHit;
                        hoverMesh = hitResult.MeshHit;
                        return HitTestResultBehavior.Stop;
                    }

                    return HitTestResultBehavior.Continue;
                },
                new PointHitTestParameters(screenPoint));

            if (hoveredBlock != null)
            {
                // Recomputes the face from the exact hit point and mesh on every mouse move. A
                // move to another face of the same block therefore updates the preview as well.
                HighlightAlignBlockFace(hoveredBlock, hoverHitPoint, hoverMesh);
            }
            else
            {
                _hoveredBlock = null;
                _previewFaceRect.Geometry = null;
            }

            return true; // Handled
        }

        /// <summary>
        /// Click handler. The first click records the source face. The second click moves and
        /// rotates that source block so its face lines up with the hovered face. The hovered block
        /// itself is never moved.
        /// </summary>
        private bool RunAlignBlockMode(MainViewModel mainView)
        {
            if (!mainView.IsAlignBlockActive && !mainView.IsDockBlockActive) return false;

            bool isDockMode = mainView.IsDockBlockActive;
            // Dock mode brings two faces together face to face, while align mode makes them
            // coplanar and facing the same way. The label prefixes every message and status text
            // below.
            string modeLabel = isDockMode ? UiText.AlignMode.DockBlockWallPanel : UiText.AlignMode.AlignBlockFace;

            // First click handler - select the first block
            if (_hoveredBlock == null || _previewFaceRect.Geometry == null) return true; // Click in empty space

            // First block selection
            if (_lastSelectedFace == null || _hoveredBlock == _lastSelectedFace)
            {
                // Clicking the already selected block again only replaces the stored face, so the
                // user can switch faces on the source block before picking a target.
                _lastSelectedFace = _hoveredBlock;
                _lastSelectedFaceNormal = _hoveredFaceNormal;
                _lastSelectedFaceRight = _hoveredFaceRight;
                _lastSelectedFaceCenter = _hoveredFaceCenter;
                _lastSelectedFaceWorldCenter = _hoveredFaceWorldCenter;

                // Highlight the selected face persistently
                var highlightMat = new DiffuseMaterial(ProjectConstants.GetBrush(ProjectConstants.Color3DStartFaceOrEdge, 190));
                _lastSelectedFaceHighlight.Material = highlightMat;
                _lastSelectedFaceHighlight.BackMaterial = highlightMat;
                // Safe to share: HighlightAlignBlockFace assigns a fresh mesh to the preview on
                // each hover rather than editing this one, so the highlight stays where it was
                // clicked.
                _lastSelectedFaceHighlight.Geometry = _previewFaceRect.Geometry;

                // Set before the assignment on the next line, so the selection change raised by
                // that assignment sees the flag.
                _suppressNextReloadFromSelectionChange = true;
                mainView.SelectedItem = _lastSelectedFace;
                mainView.StatusMessage = $"{modeLabel}: {UiText.Generic.FirstSelect}";
                return true;
            }

            // Second block selection - perform align or dock
            BlockModel source = _lastSelectedFace;

            // Compute alignment using the modular function
            bool alignSuccess = CalculateFaceAlignment(
                source,
                _lastSelectedFaceCenter,
                _lastSelectedFaceWorldCenter,
                _lastSelectedFaceRight,
                _hoveredFaceWorldCenter,
                _hoveredFaceRight,
                isDockMode,
                out Point3D newPos,
                out double newRotZ,
                out string alignError);

            // An orientation mismatch cancels the whole operation, including the first selection,
            // so the user starts over from step one.
            if (!alignSuccess)
            {
                MessageBox.Show(alignError, modeLabel, MessageBoxButton.OK, MessageBoxImage.Warning);
                ResetAlignBlockState();
                mainView.StatusMessage = $"{modeLabel} {UiText.Generic.Cancelled}";
                return true;
            }

            // Check for collision before applying
            double alignLength = source.Length > 0 ? source.Length : ProjectConstants.RegularBlockLength / 2;
            double alignWidth = source.Width > 0 ? source.Width : ProjectConstants.DefaultWallThickness;
            double alignHeight = source.Height > 0 ? source.Height : ProjectConstants.CourseHeight;

            // Zero or negative block dimensions fall back to the same defaults used for face
            // picking. The collision test then checks the block's box at the proposed pose.
            bool hasCollision = CheckDockCollision(newPos, newRotZ, alignLength, alignWidth, alignHeight, source);
            if (hasCollision)
            {
                MessageBox.Show(
                    UiText.AlignMode.DockCollisionFormat(modeLabel, UiText.Generic.Aborted),
                    UiText.AlignMode.DockCollisionDetectedTitle(modeLabel),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                ResetAlignBlockState();
                mainView.StatusMessage = $"{modeLabel} {UiText.Generic.Cancelled} - {UiText.Generic.CollisionDetected}";
                return true;
            }

            // Apply transform
            mainView.IsAutoRebuild = false;
            // The undo snapshot is taken before Position and RotationZ change, so an undo returns
            // the block to where it was before the align.
            mainView.SaveStateForUndo();

            source.RotationZ = newRotZ;
            source.Position = newPos;

            double currentHeight = source.Height > 0 ? source.Height : ProjectConstants.CourseHeight;
            double blockCourseHeight = currentHeight > 0 ? currentHeight : ProjectConstants.CourseHeight;
            // The course index comes from the new height. For example, Z = 40 with a block height
            // of 20 gives round(2) = 2, and a small negative Z clamps to course 0.
            source.CourseIndex = Math.Max(0, (int)Math.Round(newPos.Z / blockCourseHeight));
            // The moved block is locked and added to CustomBlocks if it is not already there, so
            // it is kept as its own entry in the project.
            source.IsLocked = true;

            if (mainView.CurrentProject?.CustomBlocks != null && !mainView.CurrentProject.CustomBlocks.Contains(source))
            {
                mainView.CurrentProject.CustomBlocks.Add(source);
            }

            // State is cleared before Refresh3DScene rebuilds the scene, so no stale preview or
            // highlight geometry survives the rebuild.
            ResetAlignBlockState();
            _suppressNextReloadFromSelectionChange = true;
            mainView.MarkAsModified();
            mainView.SelectedItem = source;
            mainView.Refresh3DScene();
            mainView.StatusMessage = isDockMode ? UiText.AlignMode.BlockDockedSuccess : UiText.AlignMode.BlockAlignedSuccess;

            return true; // Handled
        }

        /// <summary>
        /// Turns a world hit point into one of the six faces of the block's box. It stores that
        /// face's local normal, world normal and local and world centers, then builds a preview
        /// quad for it.
        /// </summary>
        private void HighlightAlignBlockFace(BlockModel block, Point3D hitPoint, MeshGeometry3D hitMesh = null)
        {
            var transform = new Transform3DGroup();
            transform.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), block.RotationZ)));
            transform.Children.Add(new TranslateTransform3D(block.Position.X, block.Position.Y, block.Position.Z));

            // The transform is rotation about Z by RotationZ degrees, then translation to
            // Position. If it cannot be inverted, the method returns and the old preview and hover
            // fields stay as they were.
            var inverse = transform.Inverse;
            if (inverse == null) return;
            Point3D localHit = inverse.Transform(hitPoint);

            double len = block.Length > 0 ? block.Length : ProjectConstants.RegularBlockLength / 2;
            double wid = block.Width > 0 ? block.Width : ProjectConstants.DefaultWallThickness;
            double hei = block.Height > 0 ? block.Height : ProjectConstants.CourseHeight;

            // For shapes other than Regular, a hit mesh whose Y extent is more than 1.1 times its
            // X extent is treated as turned. Length and width then swap, so the box used below
            // matches that mesh's footprint.
            bool isRotated = block.Shape != BlockShape.Regular && hitMesh != null &&
                             hitMesh.Bounds.SizeY > (hitMesh.Bounds.SizeX * 1.1);

            double dynLen = isRotated ? wid : len;
            double dynWid = isRotated ? len : wid;

            // Distance from the local hit point to each of the six planes of the box [0,dynLen] x
            // [0,dynWid] x [0,hei]. The nearest plane is taken as the face that was hit.
            double dL, dR, dF, dB, dT, dBt;
            dL = Math.Abs(localHit.X);
            dR = Math.Abs(dynLen - localHit.X);
            dF = Math.Abs(localHit.Y);
            dB = Math.Abs(dynWid - localHit.Y);
            dBt = Math.Abs(localHit.Z);
            dT = Math.Abs(hei - localHit.Z);

            // When two distances tie, the first match in the order left, right, front, back,
            // bottom, top wins. For example, with a 40x20x20 box and a local hit at (39,10,5), the
            // distances are 39, 1, 10, 10, 5 and 15, so the right face wins. Its normal is (1,0,0)
            // and its center is (40,10,10).
            double minDist = Math.Min(Math.Min(Math.Min(dL, dR), Math.Min(dF, dB)), Math.Min(dBt, dT));
            var corners = new Point3D[4];
            Vector3D localNormal;
            Point3D localCenter;

            if (minDist == dL) // Left face
            {
                corners[0] = new Point3D(0, 0, 0); corners[1] = new Point3D(0, dynWid, 0); corners[2] = new Point3D(0, dynWid, hei); corners[3] = new Point3D(0, 0, hei);
                localNormal = new Vector3D(-1, 0, 0);
                localCenter = new Point3D(0, dynWid / 2, hei / 2);
            }
            else if (minDist == dR) // Right face
            {
                corners[0] = new Point3D(dynLen, 0, 0); corners[1] = new Point3D(dynLen, dynWid, 0); corners[2] = new Point3D(dynLen, dynWid, hei); corners[3] = new Point3D(dynLen, 0, hei);
                localNormal = new Vector3D(1, 0, 0);
                localCenter = new Point3D(dynLen, dynWid / 2, hei / 2);
            }
            else if (minDist == dF) // Front face
            {
                corners[0] = new Point3D(0, 0, 0); corners[1] = new Point3D(dynLen, 0, 0); corners[2] = new Point3D(dynLen, 0, hei); corners[3] = new Point3D(0, 0, hei);
                localNormal = new Vector3D(0, -1, 0);
                localCenter = new Point3D(dynLen / 2, 0, hei / 2);
            }
            else if (minDist == dB) // Back face
            {
                corners[0] = new Point3D(0, dynWid, 0); corners[1] = new Point3D(dynLen, dynWid, 0); corners[2] = new Point3D(dynLen, dynWid, hei); corners[3] = new Point3D(0, dynWid, hei);
                localNormal = new Vector3D(0, 1, 0);
                localCenter = new Point3D(dynLen / 2, dynWid, hei / 2);
            }
            else if (minDist == dBt) // Bottom face
            {
                corners[0] = new Point3D(0, 0, 0); corners[1] = new Point3D(dynLen, 0, 0); corners[2] = new Point3D(dynLen, dynWid, 0); corners[3] = new Point3D(0, dynWid, 0);
                localNormal = new Vector3D(0, 0, -1);
                localCenter = new Point3D(dynLen / 2, dynWid / 2, 0);
            }
            else // Top face
            {
                corners[0] = new Point3D(0, 0, hei); corners[1] = new Point3D(dynLen, 0, hei); corners[2] = new Point3D(dynLen, dynWid, hei); corners[3] = new Point3D(0, dynWid, hei);
                localNormal = new Vector3D(0, 0, 1);
                localCenter = new Point3D(dynLen / 2, dynWid / 2, hei);
            }

            // Transforming the normal's tip and the origin and taking their difference cancels the
            // translation, leaving only the rotated normal. The normalize guards against a
            // near-zero length.
            var worldOrigin = transform.Transform(new Point3D(0, 0, 0));
            var worldNormal = transform.Transform(new Point3D(localNormal.X, localNormal.Y, localNormal.Z)) - worldOrigin;
            if (worldNormal.Length > 0.001) worldNormal.Normalize();

            // These fields are what the click handler copies into the first selection or passes to
            // CalculateFaceAlignment as the target.
            _hoveredBlock = block;
            _hoveredFaceNormal = localNormal;
            _hoveredFaceRight = worldNormal;
            _hoveredFaceCenter = localCenter;
            _hoveredFaceWorldCenter = transform.Transform(localCenter);

            // Offset slightly along normal to avoid z-fighting
            var offsetNormal = worldNormal * 2.0;
            // Each corner is pushed 2 units out along the world normal so the quad sits just in
            // front of the block surface instead of overlapping it. Triangles 0-1-2 and 0-2-3
            // cover the quad.
            var mesh = new MeshGeometry3D();
            mesh.Positions.Add(transform.Transform(corners[0]) + offsetNormal);
            mesh.Positions.Add(transform.Transform(corners[1]) + offsetNormal);
            mesh.Positions.Add(transform.Transform(corners[2]) + offsetNormal);
            mesh.Positions.Add(transform.Transform(corners[3]) + offsetNormal);
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(1); mesh.TriangleIndices.Add(2);
            mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(2); mesh.TriangleIndices.Add(3);

            // Front and back materials are both set, so the quad shows whichever way its winding
            // faces the camera.
            var highlightMat = new DiffuseMaterial(ProjectConstants.GetBrush(ProjectConstants.Color3DHoverFaceOrEdge, 145));
            _previewFaceRect.Material = highlightMat;
            _previewFaceRect.BackMaterial = highlightMat;
            _previewFaceRect.Geometry = mesh;
        }

        // --- Alignment Math ---

        private static bool CalculateFaceAlignment(
            BlockModel source,
            Point3D sourceLocalCenter, Point3D sourceWorldCenter, Vector3D sourceWorldNormal,
            Point3D targetWorldCenter, Vector3D targetWorldNormal,
            bool isDockMode,
            out Point3D newPosition, out double newRotationZ, out string error)
        {
            // Outputs start at the block's current pose, so a failed call leaves them unchanged
            // and reports the reason in error. Top and bottom faces only move the block in Z. Side
            // faces rotate the block about Z, then slide it along the target normal.
            newPosition = source.Position;
            newRotationZ = source.RotationZ;
            error = string.Empty;

            // --- Pure vertical alignment (top/bottom faces) ---
            bool sourceIsVertical = Math.Abs(sourceWorldNormal.Z) > 0.7;
            // A normal counts as vertical when its Z part is above 0.7 in size. Rotation happens
            // only about Z, so top and bottom faces give plus or minus 1 and side faces give 0.
            bool targetIsVertical = Math.Abs(targetWorldNormal.Z) > 0.7;

            if (sourceIsVertical != targetIsVertical)
            {
                error = UiText.AlignMode.MixedFaceOrientation;
                return false;
            }

            if (sourceIsVertical)
            {
                // Normals with the same Z sign mean two tops or two bottoms. Dock needs opposite
                // signs (a bottom on a top), and align needs the same sign.
                bool faceDirectionMatched = sourceWorldNormal.Z * targetWorldNormal.Z > 0;

                if (isDockMode && faceDirectionMatched)
                {
                    error = UiText.AlignMode.DockOppositeHorizontalFaces;
                    return false;
                }
                if (!isDockMode && !faceDirectionMatched)
                {
                    error = UiText.AlignMode.AlignSameHorizontalFaces;
                    return false;
                }

                // Only Z changes. For example, if the source bottom face sits at Z 0 and the
                // target top face at Z 20, the block rises by 20, keeping its X, Y and rotation.
                double zDiff = targetWorldCenter.Z - sourceWorldCenter.Z;
                double newZ = Math.Round(source.Position.Z + zDiff, 2);

                // Results down to -0.1 are taken as rounding noise and clamped to 0 below.
                // Anything lower is rejected.
                if (newZ < -0.1)
                {
                    error = UiText.AlignMode.BlockCannotGoBelowGround;
                    return false;
                }

                newPosition = new Point3D(source.Position.X, source.Position.Y, Math.Max(0, newZ));
                newRotationZ = source.RotationZ;
                return true;
            }

            // --- Horizontal alignment (vertical faces) ---
            var currentRightFlat = new Vector3D(sourceWorldNormal.X, sourceWorldNormal.Y, 0);
            var targetFacingOutFlat = new Vector3D(targetWorldNormal.X, targetWorldNormal.Y, 0);

            // Flattening onto the XY plane keeps only the horizontal direction of each side-face
            // normal before the angles are compared.
            if (currentRightFlat.Length < 0.001 || targetFacingOutFlat.Length < 0.001)
            {
                error = UiText.AlignMode.ZeroHorizontalNormal;
                return false;
            }
            currentRightFlat.Normalize();
            targetFacingOutFlat.Normalize();

            // Docking turns the source face to point into the target face, so the two faces meet.
            // Aligning turns it to point the same way as the target, so the faces become coplanar.
            Vector3D targetFacingInFlat = isDockMode ? -targetFacingOutFlat : targetFacingOutFlat;

            double angleCurrent = Math.Atan2(currentRightFlat.Y, currentRightFlat.X) * 180 / Math.PI;
            double angleTarget = Math.Atan2(targetFacingInFlat.Y, targetFacingInFlat.X) * 180 / Math.PI;

            // The turn is kept in (-180,180]. For example, a source normal at 0 degrees docking
            // onto a target normal at 0 degrees needs an inward direction of 180 degrees, giving
            // deltaRot = 180.
            double deltaRot = angleTarget - angleCurrent;
            while (deltaRot <= -180) deltaRot += 360;
            while (deltaRot > 180) deltaRot -= 360;

            double rawRotation = source.RotationZ + deltaRot;

            // The rotation is wrapped into [0,360).
            double finalRotationZ = rawRotation;
            while (finalRotationZ < 0) finalRotationZ += 360;
            while (finalRotationZ >= 360) finalRotationZ -= 360;

            // Snaps values within 0.01 of a whole degree. The % 360 turns a snap of 359.995 up to
            // 360 back into 0.
            if (Math.Abs(finalRotationZ - Math.Round(finalRotationZ)) < 0.01)
                finalRotationZ = Math.Round(finalRotationZ) % 360;

            var baseRotatedPos = source.Position;

            // The rotation turns about the block's local center instead of its origin, so the
            // block turns in place. For example, with length 40 and width 20, going from 0 to 180
            // degrees shifts Position by (40,20,0) so the center stays put.
            if (Math.Abs(deltaRot) > 0.01)
            {
                double len = source.Length > 0 ? source.Length : ProjectConstants.RegularBlockLength / 2;
                double wid = source.Width > 0 ? source.Width : ProjectConstants.DefaultWallThickness;
                double hei = source.Height > 0 ? source.Height : ProjectConstants.CourseHeight;
                var localCenter = new Point3D(len / 2, wid / 2, hei / 2);

                var rotCurrentZ = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), source.RotationZ));
                var rotatedWorldCenterCurrent = source.Position + (Vector3D)rotCurrentZ.Transform(localCenter);

                var rotTargetZ = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), finalRotationZ));
                baseRotatedPos = rotatedWorldCenterCurrent - (Vector3D)rotTargetZ.Transform(localCenter);
            }

            var rotFinal = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), finalRotationZ));
            // Where the selected face center lands after the new rotation, before any sliding.
            var rotatedSourceWorldCenter = baseRotatedPos + (Vector3D)rotFinal.Transform(sourceLocalCenter);

            // Projects the gap between the face centers onto the inward direction only, so the
            // block slides straight toward the target plane and keeps its sideways offset and
            // height. For example, a source face center at (40,10,10) and a target center at
            // (100,50,10) with direction (1,0,0) give a slide of 60 in X.
            double dot = Vector3D.DotProduct(targetWorldCenter - rotatedSourceWorldCenter, targetFacingInFlat);
            var offsetVec = targetFacingInFlat * dot;

            // Coordinates are rounded to two decimals.
            newPosition = new Point3D(
                Math.Round(baseRotatedPos.X + offsetVec.X, 2),
                Math.Round(baseRotatedPos.Y + offsetVec.Y, 2),
                Math.Round(baseRotatedPos.Z, 2));

            newRotationZ = finalRotationZ;

            return true;
        }
    }
}
