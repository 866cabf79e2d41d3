/*
 * Recolors the rendered blocks of the current 3D scene for stress heatmap and reinforcement views,
 * builds a translucent preview of the block about to be inserted, and draws reinforcement bars and
 * hazard markers as glowing tube meshes. Block models are looked up through the scene's
 * model-to-block map, and their first-seen materials are kept in _originalMaterials so any view
 * can be switched back off. The analysis report is computed lazily by
 * UpdateStructuralAnalysisVisualization and cached in _cachedAnalysisReport, which
 * UpdateCriticalPointsVisualization only reads, so hazards appear only after the heatmap pass has
 * run. Selection highlighting saves a model's material in HighlightSelection and restores it in
 * ClearSelectionHighlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using DaltaZo.ViewModels;
using DaltaZo.Services;
using DaltaZo.Services.Rendering3D;
using DaltaZo.Services.StructuralAnalysis;
using DaltaZo.Constants;
using DaltaZo.Models;

namespace DaltaZo.Views;

/// <summary>
/// 3D-вид здания и интерактивное управление блоками
/// </summary>
public partial class View3DView : UserControl
{
    // The catalog's block marks (PctText): a corner mark is a series mark plus the side letter.
    private const string DefaultBlockCategory = UiText.DefaultBlockCategoryMark;
    private const string LeftCornerSuffix = ProjectConstants.LeftCorner;
    private const string RightCornerSuffix = ProjectConstants.RightCorner;
    /// <summary>
    /// The U marker is used both as a substring test on categories and as the prefix of U corner
    /// marks.
    /// </summary>
    private const string UChannelMarker = PctText.SpecialMarkU;
    private const string UCornerMarkPrefix = PctText.SpecialMarkU;
    private const string StarterMarkPrefix = PctText.MegaBlockRegularMark;
    private const string RalmebexMarkPrefix = PctText.RalmebexSeries;
    /// <summary>
    /// Matched as a substring anywhere in a regular block's category to flag it as reinforced
    /// before any catalog lookup.
    /// </summary>
    private const string ReinforcedMarker = ProjectConstants.Kes;

    // --- FULL 3D STRUCTURAL ANALYSIS VISUALIZATION (HEATMAPS & HAZARDS) ---

    private void UpdateStructuralAnalysisVisualization()
    {
        // Without a scene there is nothing to tint, and the analysis report is not computed
        // either.
        if (_currentScene == null)
        {
            return;
        }

        bool isRebarActive = BtnToggleRebarVisualization.IsChecked == true;
        bool isHeatmapActive = BtnToggleStructuralHeatmap.IsChecked == true;
        var stressMapMode = GetSelectedStressMapMode();

        // The analysis runs only when the heatmap is on and no report is cached; once set, this
        // method reuses the report on every later call and does not recompute it.
        if (isHeatmapActive && _cachedAnalysisReport == null && DataContext is MainViewModel vm && vm.CurrentProject != null)
        {
            _cachedAnalysisReport = StructuralAnalysisEngine.RunFullAnalysis(vm.CurrentProject);
        }

        foreach (var kvp in _currentScene.ModelToBlockMap)
        {
            if (kvp.Key is not GeometryModel3D geoModel) continue;
            var block = kvp.Value;

            // The material is captured the first time this method sees the model, before this
            // method overwrites it, so later tinted materials are never recorded as the original.
            if (!_originalMaterials.ContainsKey(geoModel))
            {
                _originalMaterials[geoModel] = geoModel.Material;
            }

            // With both views off, front and back faces get the saved material back; a model with
            // no saved material keeps whatever it has.
            if (!isRebarActive && !isHeatmapActive)
            {
                // Restore original visual color
                if (_originalMaterials.TryGetValue(geoModel, out var origMat) && origMat != null)
                {
                    geoModel.Material = origMat;
                    geoModel.BackMaterial = origMat;
                }
            }
            else
            {
                // Apply Heatmap colors if active
                Color stressColor = Color.FromRgb(210, 215, 220); // Default cold concrete gray/white
                
                // A block absent from the report falls to the else branch and keeps its own color
                // rather than a heat color.
                if (isHeatmapActive && _cachedAnalysisReport != null && _cachedAnalysisReport.BlockResults.TryGetValue(block.Id, out var blockRes))
                {
                    stressColor = blockRes.GetHeatmapColorForMode(stressMapMode);
                }
                else
                {
                    // Without heatmap colors keep the block's own color instead of solid #D2D7DC.
                    if (_originalMaterials.TryGetValue(geoModel, out var origMatRef) && origMatRef is DiffuseMaterial origDiff)
                    {
                        // Only a solid brush yields one color; any other brush leaves the default
                        // gray.
                        if (origDiff.Brush is SolidColorBrush scb)
                        {
                            stressColor = scb.Color;
                        }
                    }
                }

                // Semi-transparent blocks while reinforcement is shown
                if (isRebarActive)
                {
                    // Alpha is 115 of 255 with the heatmap on and 55 without, so bars show through
                    // more when only reinforcement is on. Example: heatmap off, block color
                    // (200,100,50) gives ARGB (55,200,100,50).
                    var tintMat = new DiffuseMaterial(new SolidColorBrush(Color.FromArgb(isHeatmapActive ? (byte)115 : (byte)55, stressColor.R, stressColor.G, stressColor.B)));
                    geoModel.Material = tintMat;
                    // Keep reinforcement readable from any camera angle.
                    geoModel.BackMaterial = null;
                }
                else
                {
                    // Full solid heatmap material on single-sided meshes to avoid backward mesh tint artifacts
                    var heatMat = new DiffuseMaterial(new SolidColorBrush(stressColor));
                    // The same material goes on both faces, so back faces show the heat color too.
                    geoModel.Material = heatMat;
                    geoModel.BackMaterial = heatMat;
                }
            }
        }
    }

    /// <summary>
    /// Turns the view model's insert settings into a mark, role, shape and flags, and returns the
    /// matching active catalog item or null. Every out value is assigned on both the corner and the
    /// regular path; when no item matches, they come only from string tests on the category.
    /// </summary>
    private static BlockCatalogItem? GetBlockRenderParameters(MainViewModel vm, out string effectiveType, out BlockRole effectiveRole, out BlockShapeType effectiveShape, out bool effectiveHasUChannel, out bool effectiveIsReinforced, out bool isRalmebexBlock)
    {
        string category = (vm.InsertBlockCategory ?? DefaultBlockCategory).Trim();
        // A zero or negative width falls back to the default wall thickness; this width is then
        // matched against catalog widths with a tolerance under 1 mm.
        double width = vm.InsertBlockWidth > 0 ? vm.InsertBlockWidth : ProjectConstants.DefaultWallThickness;

        if (vm.InsertIsCorner)
        {
            string sideSuffix = vm.InsertIsLeftCorner ? LeftCornerSuffix : RightCornerSuffix;
            BlockShapeType cornerShape = vm.InsertIsLeftCorner ? BlockShapeType.CornerLeft : BlockShapeType.CornerRight;
            string baseCategory = category;
            // Exactly one trailing character is removed when the category ends with either side
            // suffix, so a category already marked for a side is rebuilt with the side now chosen.
            if (baseCategory.EndsWith(LeftCornerSuffix, StringComparison.OrdinalIgnoreCase) || baseCategory.EndsWith(RightCornerSuffix, StringComparison.OrdinalIgnoreCase))
            {
                baseCategory = baseCategory.Substring(0, baseCategory.Length - 1);
            }

            BlockRole cornerRole;
            string cornerMark;
            // The U test comes first, so a category holding the U marker becomes a U-belt corner
            // even if it also starts with the starter prefix.
            if (baseCategory.Contains(UChannelMarker, StringComparison.OrdinalIgnoreCase))
            {
                cornerRole = BlockRole.UShapeBelt;
                cornerMark = UCornerMarkPrefix + sideSuffix;
                effectiveHasUChannel = true;
            }
            else if (baseCategory.StartsWith(StarterMarkPrefix, StringComparison.OrdinalIgnoreCase))
            {
                cornerRole = BlockRole.Starter;
                cornerMark = StarterMarkPrefix + sideSuffix;
                effectiveHasUChannel = false;
            }
            else
            {
                cornerRole = BlockRole.Wall;
                // A blank base category is replaced by the default mark before the side suffix is
                // appended.
                cornerMark = (!string.IsNullOrWhiteSpace(baseCategory) ? baseCategory : DefaultBlockCategory) + sideSuffix;
                effectiveHasUChannel = false;
            }

            effectiveShape = cornerShape;
            effectiveRole = cornerRole;
            effectiveType = cornerMark;
            // Corner blocks are never reported as RALMEBEX or reinforced.
            effectiveIsReinforced = false;
            isRalmebexBlock = false;

            var items = BlockCatalogService.Instance.GetActiveItems();
            // Three lookups in falling priority: same shape and exact mark; same shape, role and
            // width; then same role and width in any shape. Width 300 matches a 300.4 item but not
            // a 301 one, since a difference of exactly 1 fails.
            var cornerItem = items.FirstOrDefault(i => i.Shape == cornerShape && string.Equals(i.MarkPrefix, cornerMark, StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault(i => i.Shape == cornerShape && i.Role == cornerRole && Math.Abs(i.Width - width) < 1)
                ?? items.FirstOrDefault(i => i.Role == cornerRole && Math.Abs(i.Width - width) < 1);

            if (cornerItem != null)
            {
                effectiveHasUChannel = cornerItem.HasUChannel;
                effectiveRole = cornerItem.Role;
                // The catalog mark is taken only from an item of the corner shape; the last
                // fallback may return another shape, and then the built corner mark stays.
                if (cornerItem.Shape == cornerShape && !string.IsNullOrWhiteSpace(cornerItem.MarkPrefix))
                {
                    effectiveType = cornerItem.MarkPrefix;
                }
            }
            return cornerItem;
        }

        // Regular path: the category itself is the mark, and the flags come from prefix and
        // substring tests until a catalog match overrides them.
        effectiveShape = BlockShapeType.Regular;
        effectiveType = category;
        isRalmebexBlock = category.StartsWith(RalmebexMarkPrefix, StringComparison.OrdinalIgnoreCase);
        effectiveHasUChannel = category.Contains(UChannelMarker, StringComparison.OrdinalIgnoreCase);
        effectiveIsReinforced = category.Contains(ReinforcedMarker, StringComparison.OrdinalIgnoreCase);

        // The U-channel test wins over the starter test, as on the corner path.
        if (effectiveHasUChannel)
            effectiveRole = BlockRole.UShapeBelt;
        else if (category.StartsWith(StarterMarkPrefix, StringComparison.OrdinalIgnoreCase))
            effectiveRole = BlockRole.Starter;
        else
            effectiveRole = BlockRole.Wall;

        // Needs both an exact mark and a width within 1 mm; a match replaces the string-derived
        // system, U-channel, reinforcement and role values with the item's own.
        var item = BlockCatalogService.Instance.GetActiveItems()
            .FirstOrDefault(i => string.Equals(i.MarkPrefix, category, StringComparison.OrdinalIgnoreCase) && Math.Abs(i.Width - width) < 1);

        if (item != null)
        {
            isRalmebexBlock = item.BlockSystem == WallBlockSystem.Ralmebex;
            effectiveHasUChannel = item.HasUChannel;
            effectiveIsReinforced = item.IsReinforcedLintel;
            effectiveRole = item.Role;
        }
        return item;
    }

    // --- PHANTOM PREVIEW BLOCK ENGINE ---
    private void UpdatePhantomBlockVisualization()
    {
        // Rebuilds the translucent preview mesh whenever the insert settings change, keeping its
        // placement transform.
        if (DataContext is not MainViewModel vm || HelixViewport == null) return;

        // Only show phantom block if actively placing or hovering
        bool showWall = vm.IsNewBlockWallActive;
        bool showCorner = vm.IsNewBlockCornerActive;

        // With neither mode active, the visual is detached and the model dropped, so the next
        // activation starts with no saved transform.
        if (!showWall && !showCorner)
        {
            if (HelixViewport.Children.Contains(_phantomBlockVisual))
            {
                HelixViewport.Children.Remove(_phantomBlockVisual);
            }
            _phantomBlockVisual.Content = null;
            _phantomBlockModel = null;
            return;
        }

        // A blank category leaves the existing preview as it is.
        if (string.IsNullOrWhiteSpace(vm.InsertBlockCategory)) return;

        string effectiveType;
        BlockRole effectiveRole;
        BlockShapeType effectiveShape;
        bool effectiveHasUChannel, isRalmebexBlock, effectiveIsReinforced;
        
        var params_ = GetBlockRenderParameters(vm, out effectiveType, out effectiveRole, out effectiveShape, out effectiveHasUChannel, out effectiveIsReinforced, out isRalmebexBlock);

        double wallThickness = vm.InsertBlockWidth > 0 ? vm.InsertBlockWidth : ProjectConstants.DefaultWallThickness;
        // Length comes from the view model first, then the catalog item, then the RALMEBEX or regular
        // default.
        double length = vm.InsertBlockLength > 0 ? vm.InsertBlockLength : (params_ != null && params_.Length > 0 ? params_.Length : (isRalmebexBlock ? ProjectConstants.RalmebexBlockLength : ProjectConstants.RegularBlockLength));
        // Height comes from the catalog item if positive, otherwise from the course height of the
        // block system.
        double height = params_ != null && params_.Height > 0 ? params_.Height : (isRalmebexBlock ? ProjectConstants.RalmebexCourseHeight : ProjectConstants.CourseHeight);

        // Phantom color at alpha 160, on both faces.
        var phantomMat = new DiffuseMaterial(ProjectConstants.GetBrush(ProjectConstants.Color3DPhantomBlock, 160));
        BlockGeometryData geoData;

        if (vm.InsertIsCorner)
        {
            var cornerParams = CornerCutService.CalculateParameters(vm.InsertBlockWidth, params_);
            // When cutting, the requested length is snapped into the catalog's allowed range;
            // otherwise the factory length is used.
            double cutLen = vm.InsertIsCornerCut ? CornerCutService.SnapCutLength(vm.InsertCornerCutLength, cornerParams.MinCutLength, cornerParams.MaxCutLength) : cornerParams.FactoryLength;
            // The mesh gets a cut only if it removes at least 1 mm. Example: factory 600 and
            // snapped 599.5 differ by 0.5, so an uncut mesh of length 599.5 is built.
            bool cut = vm.InsertIsCornerCut && (cornerParams.FactoryLength - cutLen) >= 1;
            geoData = BlockMeshGenerator.GetCornerBlock(cutLen, wallThickness, height, vm.InsertIsLeftCorner, wallThickness >= 400, cut, effectiveHasUChannel);
        }
        else if (isRalmebexBlock)
        {
            if (effectiveHasUChannel)
                geoData = BlockMeshGenerator.GetRalmebexUBlock(length, wallThickness, height);
            else
                geoData = BlockMeshGenerator.GetRalmebexBlock(length, wallThickness, height);
        }
        else
        {
            // Without a catalog item, the regular block gets a tenon on the left and a groove on
            // the right.
            var le = params_?.LeftEdge ?? EdgeTopology.Tenon;
            var re = params_?.RightEdge ?? EdgeTopology.Groove;
            geoData = BlockMeshGenerator.GetRegularBlock(length, wallThickness, height, false, le, re, effectiveHasUChannel, ProjectConstants.LockWidth, ProjectConstants.LockDepth);
        }

        // The previous model's transform is carried onto the new one, so rebuilding the mesh does
        // not move the preview.
        var matrix = _phantomBlockModel?.Transform;

        _phantomBlockModel = new GeometryModel3D
        {
            Geometry = geoData.Mesh,
            Material = phantomMat,
            BackMaterial = phantomMat
        };

        if (matrix != null) _phantomBlockModel.Transform = matrix;
        _phantomBlockVisual.Content = _phantomBlockModel;

        // The visual is added only once, however often the mesh is rebuilt.
        if (!HelixViewport.Children.Contains(_phantomBlockVisual))
        {
            HelixViewport.Children.Add(_phantomBlockVisual);
        }
    }

    /// <summary>
    /// Returns a block's geometry bounds without its model transform, matched by reference or by
    /// Id. The first rendered model with non-empty bounds wins; otherwise a box at the origin is
    /// built from the block's catalog size and height.
    /// </summary>
    private Rect3D GetBlockLocalBounds(BlockModel block)
    {
        // Fetch geometry bounds directly from the rendered model
        if (_currentScene != null)
        {
            foreach (var kvp in _currentScene.ModelToBlockMap)
            {
                if (ReferenceEquals(kvp.Value, block) || kvp.Value.Id == block.Id)
                {
                    if (kvp.Key is GeometryModel3D gm && gm.Geometry != null && !gm.Geometry.Bounds.IsEmpty)
                    {
                        return gm.Geometry.Bounds;
                    }
                }
            }
        }

        // Fallback to catalog dimensions if not rendered
        var (localX, localY) = CornerCutService.GetBlockLocalSizeXY(block);
        // A zero or negative height falls back to one course.
        double localH = block.Height > 0 ? block.Height : ProjectConstants.CourseHeight;
        return new Rect3D(0, 0, 0, localX, localY, localH);
    }

    /// <summary>
    /// The previous highlight is cleared first, so only one model is highlighted and its material
    /// is restored before this one's is saved.
    /// </summary>
    private void HighlightSelection(GeometryModel3D model)
    {
        ClearSelectionHighlight();
        _selectedModel = model;
        _savedSelectedMaterial = model.Material;

        var yellowMat = new MaterialGroup();
        if (_savedSelectedMaterial != null) yellowMat.Children.Add(_savedSelectedMaterial);
        // The emissive overlay is layered over the original material inside a group, so the
        // block's own color still shows under the highlight.
        yellowMat.Children.Add(new EmissiveMaterial(ProjectConstants.GetBrush(ProjectConstants.Color3DSelectedBlock, 110)));

        model.Material = yellowMat;

        // Do NOT wrap single-sided mesh in MaterialGroup BackMaterial to prevent mesh distortion!
        // Keep direct BackMaterial supported by mesh generation.

        if (!_isPlacingWallHover && !_isPlacingCornerHover)
        {
            // The gizmo is shown only when no wall or corner placement hover is in progress.
            ShowSelectionGizmo(model);
        }
    }

    private void ClearSelectionHighlight()
    {
        // The gizmo is removed even when no material is saved; the material is restored only when
        // both a model and its saved material exist.
        RemoveSelectionGizmo();
        if (_selectedModel != null && _savedSelectedMaterial != null)
        {
            _selectedModel.Material = _savedSelectedMaterial;
        }
        _selectedModel = null;
        _savedSelectedMaterial = null;
    }

    private void ApplyBlockGeometry(BlockModel block, GeometryModel3D model)
    {
        // Rotate(block.RotationZ about Z-axis), then Translate(block.Position)
        var group = new Transform3DGroup();
        // Transform3DGroup applies children in order, so the block turns about its own origin
        // before moving; the other order would swing it around the world origin. The angle is in
        // degrees, so RotationZ 90 maps local X onto world Y.
        group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), block.RotationZ)));
        group.Children.Add(new TranslateTransform3D(block.Position.X, block.Position.Y, block.Position.Z));
        model.Transform = group;
    }

    private void UpdateRebarVisualizationLayer()
    {
        // Cleared before the toggle check, so switching reinforcement off removes the old bars.
        _rebarModelGroup.Children.Clear();
        if (BtnToggleRebarVisualization.IsChecked != true) return;
        if (DataContext is not MainViewModel vm || vm.CurrentProject == null) return;

        // The layout is regenerated from the project on every call; nothing is cached.
        var summary = RebarLayoutGenerator.GenerateProjectRebar(vm.CurrentProject);
        if (summary.Segments3D.Count == 0) return;

        // One mesh per color, so each category becomes a single model instead of one model per
        // bar.
        var meshRebar6 = new MeshGeometry3D();
        var meshRebar8 = new MeshGeometry3D();
        var meshFrame5 = new MeshGeometry3D();
        var meshStirrup4 = new MeshGeometry3D();
        var meshMetalLintel = new MeshGeometry3D();

        foreach (var seg in summary.Segments3D)
        {
            // Stirrups use twice the diameter, at least 14, halved; other bars use 2.4 times, at
            // least 22, halved. Example: an 8 mm bar gives 19.2, raised to 22, radius 11; a 12 mm
            // bar gives radius 14.4.
            double radius = seg.IsStirrup ? Math.Max(14, seg.DiameterMm * 2.0) / 2.0 : Math.Max(22, seg.DiameterMm * 2.4) / 2.0;
            // Flags are tested in order, so a segment with several flags goes to the first match;
            // lintels use a fixed radius of 22 with four sides.
            if (seg.IsSteelAngleLintel)
            {
                BuildTubeSegment(meshMetalLintel, seg.Start, seg.End, 22.0, 4);
            }
            else if (seg.IsStirrup)
            {
                BuildTubeSegment(meshStirrup4, seg.Start, seg.End, radius, 6);
            }
            else if (seg.IsBeltRebar)
            {
                BuildTubeSegment(meshFrame5, seg.Start, seg.End, radius, 8);
            }
            else
            {
                if (seg.MaterialKind == RebarMaterialKind.Rebar6 || seg.MaterialKind == RebarMaterialKind.Rebar8)
                    BuildTubeSegment(meshRebar8, seg.Start, seg.End, radius, 8);
                else
                    BuildTubeSegment(meshRebar6, seg.Start, seg.End, radius, 8);
            }
        }

        // Empty meshes are skipped by AddMeshModel, so unused categories add no model.
        AddMeshModel(_rebarModelGroup, meshRebar6, Color.FromRgb(255, 61, 0));    // Orange-red (#FF3D00) bars
        AddMeshModel(_rebarModelGroup, meshRebar8, Color.FromRgb(0, 230, 118));   // Green (#00E676) bars
        AddMeshModel(_rebarModelGroup, meshFrame5, Color.FromRgb(213, 0, 0));     // Crimson Red (#D50000) belt reinforcement
        AddMeshModel(_rebarModelGroup, meshStirrup4, Color.FromRgb(255, 214, 0)); // Vivid Amber (#FFD600) transverse stirrups
        AddMeshModel(_rebarModelGroup, meshMetalLintel, Color.FromRgb(0, 176, 255)); // Electric Blue (#00B0FF) steel angle lintels
    }

    /// <summary>
    /// Appends an open tube with no end caps to a shared mesh, so many segments can live in one
    /// geometry. Segments shorter than 0.1 are skipped.
    /// </summary>
    private static void BuildTubeSegment(MeshGeometry3D mesh, Point3D start, Point3D end, double radius, int sides)
    {
        var dir = end - start;
        if (dir.Length < 0.1) return;
        dir.Normalize();

        // The helper axis is chosen away from the direction so the cross product cannot vanish: Z
        // unless the segment is nearly vertical, then X.
        Vector3D arbitrary = Math.Abs(dir.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(1, 0, 0);
        var right = Vector3D.CrossProduct(dir, arbitrary);
        right.Normalize();
        // The direction, right and up vectors are mutually perpendicular, so every ring point lies
        // exactly radius away from the axis.
        var up = Vector3D.CrossProduct(dir, right);
        up.Normalize();

        // New indices are offset by the vertices already in the mesh, so earlier segments are
        // untouched.
        int baseIndex = mesh.Positions.Count;

        // Each side adds a pair: vertex 2i on the start ring, 2i+1 on the end ring.
        for (int i = 0; i < sides; i++)
        {
            double theta = 2.0 * Math.PI * i / sides;
            double cos = Math.Cos(theta);
            double sin = Math.Sin(theta);

            var offset = (right * cos + up * sin) * radius;

            var p0 = start + offset;
            var p1 = end + offset;

            mesh.Positions.Add(p0);
            mesh.Positions.Add(p1);
        }

        for (int i = 0; i < sides; i++)
        {
            // Wraps the last side back to the first; with 4 sides, side 3 joins side 0.
            int next = (i + 1) % sides;

            int v0 = baseIndex + (2 * i);
            int v1 = baseIndex + (2 * i) + 1;
            int v2 = baseIndex + (2 * next) + 1;
            int v3 = baseIndex + (2 * next);

            // Each side becomes a quad of two triangles sharing the v0 to v2 diagonal.
            mesh.TriangleIndices.Add(v0);
            mesh.TriangleIndices.Add(v1);
            mesh.TriangleIndices.Add(v2);

            mesh.TriangleIndices.Add(v0);
            mesh.TriangleIndices.Add(v2);
            mesh.TriangleIndices.Add(v3);
        }
    }

    /// <summary>
    /// Draws a crack as three tubes with kinks at one and two thirds, raised and lowered by 35
    /// along Z. Example: (0,0,0) to (300,0,0) bends at (99,0,35) and (198,0,-35). Segments shorter
    /// than 10 draw nothing.
    /// </summary>
    private static void BuildCrackSegment(MeshGeometry3D mesh, Point3D start, Point3D end, double radius)
    {
        var dir = end - start;
        if (dir.Length < 10) return;

        // Jagged line: two kinks shifted up and down along Z
        var p0 = start;
        var p1 = start + dir * 0.33 + new Vector3D(0, 0, 35);
        var p2 = start + dir * 0.66 + new Vector3D(0, 0, -35);
        var p3 = end;

        BuildTubeSegment(mesh, p0, p1, radius, 6);
        BuildTubeSegment(mesh, p1, p2, radius, 6);
        BuildTubeSegment(mesh, p2, p3, radius, 6);
    }

    /// <summary>
    /// Diffuse plus emissive at alpha 150 keeps tubes bright on the unlit side; the same group
    /// covers both faces.
    /// </summary>
    private static void AddMeshModel(Model3DGroup parent, MeshGeometry3D mesh, Color color)
    {
        if (mesh == null || mesh.Positions.Count == 0) return;

        var materialGroup = new MaterialGroup();
        materialGroup.Children.Add(new DiffuseMaterial(new SolidColorBrush(color)));
        materialGroup.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(150, color.R, color.G, color.B))));

        var model = new GeometryModel3D
        {
            Geometry = mesh,
            Material = materialGroup,
            BackMaterial = materialGroup
        };

        parent.Children.Add(model);
    }

    /// <summary>
    /// Needs the heatmap and hazard toggles on and a report filled by
    /// UpdateStructuralAnalysisVisualization, so that method must run first; a missing hazard
    /// button counts as off.
    /// </summary>
    private void UpdateCriticalPointsVisualization()
    {
        _hazardModelGroup.Children.Clear();
        if (BtnToggleStructuralHeatmap.IsChecked != true ||
            BtnToggleHazardMarkers?.IsChecked != true ||
            _cachedAnalysisReport == null ||
            _cachedAnalysisReport.HazardMarkers3D.Count == 0)
        {
            return;
        }

        var meshSeam = new MeshGeometry3D();
        var meshCrack = new MeshGeometry3D();
        var meshLintel = new MeshGeometry3D();
        var meshBearing = new MeshGeometry3D();

        foreach (var hp in _cachedAnalysisReport.HazardMarkers3D)
        {
            // Half the marker thickness, at least 14: a 20 mm marker gives 10, raised to 14.
            double radius = Math.Max(14, hp.RadiusOrThicknessMm / 2.0);
            // Marker kinds not listed here produce no geometry.
            switch (hp.Kind)
            {
                case HazardMarkerKind.SeamSeparation:
                case HazardMarkerKind.CornerUnbondedJoint:
                case HazardMarkerKind.FoundationDpcSlip:
                    BuildTubeSegment(meshSeam, hp.StartPoint, hp.EndPoint, radius, 8);
                    break;
                case HazardMarkerKind.DiagonalCrack:
                    BuildCrackSegment(meshCrack, hp.StartPoint, hp.EndPoint, radius * 0.9);
                    break;
                case HazardMarkerKind.LintelBendingBreak:
                case HazardMarkerKind.PierOverload:
                    BuildTubeSegment(meshLintel, hp.StartPoint, hp.EndPoint, radius * 1.15, 8);
                    break;
                case HazardMarkerKind.BearingCrushZone:
                    BuildTubeSegment(meshBearing, hp.StartPoint, hp.EndPoint, radius * 1.1, 8);
                    break;
            }
        }

        AddMeshModel(_hazardModelGroup, meshSeam, Color.FromRgb(224, 64, 251));    // Vivid Magenta joint separation
        AddMeshModel(_hazardModelGroup, meshCrack, Color.FromRgb(255, 23, 68));    // Red crack lines
        AddMeshModel(_hazardModelGroup, meshLintel, Color.FromRgb(255, 145, 0));   // Amber lintel and pier overload zones
        AddMeshModel(_hazardModelGroup, meshBearing, Color.FromRgb(255, 145, 0));  // Amber bearing zones
    }
}
