/*
 * Handles block interaction in the 3D viewport: moving a block with a live preview and committing
 * it, the context-menu delete, move and rotate actions, telling a click from a camera drag,
 * keyboard shortcuts, Ctrl/Shift multi-selection highlighting, and the overlay that links a
 * selected block to its offcuts. A move starts in OnMoveBlockMenuClick, which records the block,
 * its start position, its scene geometry and that geometry's material. UpdateMovingBlockPreview
 * then redraws the block as _editorBlockPosition changes, and CommitMovingBlock writes the result
 * back and rebuilds the scene. The highlight methods share _highlightOriginalMaterials, which maps
 * each highlighted geometry to the material to put back. ShowOffcutLinksForGeometry collects
 * outlines and label items that RenderOffcutOverlay draws, and it draws them again on camera or
 * size changes.
 */
using HelixToolkit.Wpf;
using DaltaZo.Constants;
using DaltaZo.Controls;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DaltaZo.Views
{
    public partial class View3DView : UserControl
    {
        /// <summary>
        /// 🔹 Обновляет предпросмотр переносимого блока: позицию, границы и материал
        /// </summary>
        private void UpdateMovingBlockPreview()
        {
            // There is nothing to preview until the move menu has started a move and the block's
            // geometry has been found in the scene map.
            if (_movingBlock == null || _movingGeometry == null)
                return;

            // This restores the materials of linked geometries and empties the offcut overlay, so
            // links drawn for the earlier selection do not remain while the block is dragged.
            ClearOffcutLinks();

            // Zero or negative dimensions fall back to defaults only for the placement check
            // below; length falls back to half a regular block. ApplyBlockGeometry still receives
            // the block itself.
            double length = _movingBlock.Length > 0 ? _movingBlock.Length : ProjectConstants.RegularBlockLength / 2;
            double width = _movingBlock.Width > 0 ? _movingBlock.Width : ProjectConstants.DefaultWallThickness;
            double height = _movingBlock.Height > 0 ? _movingBlock.Height : ProjectConstants.CourseHeight;

            // The model's position follows the editor position on every update, so the block data
            // already holds the drop point when CommitMovingBlock runs.
            _movingBlock.Position = _editorBlockPosition;
            ApplyBlockGeometry(_movingBlock, _movingGeometry);
            UpdateMoveGuides(_movingBlock);

            // 🔑 Границы сдвигаются относительно стартовой позиции
            Vector3D offset = _editorBlockPosition - _movingBlockStartPosition;
            // The bounds lines were drawn once at the start position, so they are moved by a
            // translation instead of being rebuilt. For example, a start of (0,0,0) and an editor
            // position of (250,0,200) give an offset of (250,0,200).
            _blockBoundsTranslation.OffsetX = offset.X;
            _blockBoundsTranslation.OffsetY = offset.Y;
            _blockBoundsTranslation.OffsetZ = offset.Z;

            // When placement is allowed, the block shows _okMaterial. Otherwise it goes back to
            // the material captured when the move began, so the colour switches back and forth as
            // the block crosses valid and invalid spots.
            if (IsPlacementAllowed(_editorBlockPosition, _movingBlock.RotationZ, length, width, height, _movingBlock, null))
            {
                _movingGeometry.Material = _okMaterial;
                return;
            }

            // If no original material was captured, the block keeps whatever material it last had.
            if (_movingOriginalMaterial != null)
                _movingGeometry.Material = _movingOriginalMaterial;
        }

        /// <summary>
        /// Сбрасывает линии границ перемещения; при необходимости восстанавливает прежние границы
        /// </summary>
        private void ResetBlockBoundsPreview(bool restorePreviousBounds)
        {
            // The move outline is emptied and the translation is zeroed, so the next bounds
            // preview starts from a zero offset.
            _blockBoundsVisual.Points = new Point3DCollection();
            _blockBoundsTranslation.OffsetX = 0;
            _blockBoundsTranslation.OffsetY = 0;
            _blockBoundsTranslation.OffsetZ = 0;

            // _preMovePoints holds the selection outline from before the move. It is restored only
            // on request, but it is dropped either way, so a later reset cannot bring back stale
            // points.
            if (restorePreviousBounds && _preMovePoints != null)
                _selectedBlockBoundsVisual.Points = _preMovePoints;

            _preMovePoints = null;
        }

        private void OnViewportPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var vm = DataContext as MainViewModel;
            // The event is marked handled only when a move was actually finished, so ordinary
            // clicks still reach the viewport.
            if (TryFinishBlockMove(vm))
                e.Handled = true;
        }

        /// <summary>
        /// 🔑 Фиксирует переносимый блок на новом месте и перестраивает сцену
        /// </summary>
        private void CommitMovingBlock(MainViewModel vm)
        {
            if (_movingBlock == null)
                return;

            // The course index comes from Z divided by the block height and rounded. For example,
            // Z 600 with height 200 gives 3, and Z 290 gives round(1.45) = 1. A negative Z is
            // clamped to course 0.
            double height = _movingBlock.Height > 0 ? _movingBlock.Height : ProjectConstants.CourseHeight;
            _movingBlock.CourseIndex = Math.Max(0, (int)Math.Round(_movingBlock.Position.Z / height));
            _movingBlock.IsLocked = true;

            if (vm?.CurrentProject != null)
            {
                // The block is added to CustomBlocks only if it is missing, so moving the same
                // block again does not duplicate it. If CustomBlocks is null, this step is
                // skipped.
                if (vm.CurrentProject.CustomBlocks != null && !vm.CurrentProject.CustomBlocks.Contains(_movingBlock))
                    vm.CurrentProject.CustomBlocks.Add(_movingBlock);

                CornerCutService.AttachBlockToNearestWallAndPlane(_movingBlock, vm.CurrentProject);
            }

            // The reference is kept before the fields are cleared, because ReselectBlock needs the
            // block after the rebuild.
            BlockModel movedBlock = _movingBlock;

            // All drag, pan and move flags are cleared before the rebuild, because the mouse
            // handlers return early while any of them is set.
            _isDraggingBlock = false;
            _inLockedView = false;
            _isLockedPanning = false;
            _isMoving = false;
            _movingBlock = null;
            _movingGeometry = null;
            // Passing false means the pre-move outline is discarded; the selection is rebuilt by
            // ReselectBlock after the scene refresh instead.
            ResetBlockBoundsPreview(false);

            if (vm != null)
            {
                // The flag is set before Refresh3DScene, so the rebuild it triggers sees it.
                _keepSelectionOnRebuild = true;
                vm.MarkAsModified();
                vm.Refresh3DScene();
                ReselectBlock(movedBlock, vm);
            }
        }

        private void OnViewportPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // While dragging, panning or moving, the press position is not recorded;
            // OnViewportMouseUp ignores the same states.
            if (_isDraggingBlock || _isLockedPanning || _isMoving)
                return;

            _mouseDownPos = e.GetPosition(HelixViewport);
        }

        private void OnViewportMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks are ignored until a scene has been built, because hit handling relies on
            // _sceneResult.
            if (_sceneResult == null || _isDraggingBlock || _isLockedPanning || _isMoving)
                return;

            Point position = e.GetPosition(HelixViewport);

            // Если мышь сдвинулась — это не щелчок, а вращение камеры
            if (Math.Abs(position.X - _mouseDownPos.X) > 5 || Math.Abs(position.Y - _mouseDownPos.Y) > 5)
                return;

            // A click counts only if the pointer moved at most 5 px on each axis. A press at
            // (100,100) and a release at (104,103) is a click; a release at (107,100) is treated
            // as camera rotation and ignored.
            HandleViewportClick(position);
        }

        private void OnDeleteBlockMenuClick(object sender, RoutedEventArgs e)
        {
            if (_clickedBlockModel != null)
            {
                if (DataContext is MainViewModel vm)
                {
                    // The menu target is cleared only when a MainViewModel was available to delete
                    // it.
                    vm.DeleteCommand(_clickedBlockModel);
                    _clickedBlockModel = null;
                }
            }
        }

        private void OnMoveBlockMenuClick(object sender, RoutedEventArgs e)
        {
            if (_clickedBlockModel != null)
            {
                if (DataContext is MainViewModel vm)
                {
                    // Auto-rebuild is turned off and the undo state is saved before anything
                    // changes, so undo returns to the layout from before the move.
                    vm.IsAutoRebuild = false;
                    vm.SaveStateForUndo();
                    ClearOffcutLinks();

                    _movingBlock = _clickedBlockModel;
                    _isMoving = true;
                    // The start, editor and last positions all begin equal and the delta is zero,
                    // so the first preview offset is (0,0,0).
                    _movingBlockStartPosition = _movingBlock.Position;
                    _editorBlockPosition = _movingBlock.Position;
                    _lastMovePosition = _movingBlock.Position;
                    _moveDelta = new Vector3D(0, 0, 0);

                    ShowBlockBoundsPreview(_movingBlock, _movingBlockStartPosition);

                    if (_sceneResult != null)
                    {
                        // This is a linear scan by value to find the block's geometry, and the
                        // first match wins. If nothing matches, _movingGeometry and
                        // _movingOriginalMaterial keep their earlier values.
                        foreach (var pair in _sceneResult.ModelToBlockMap)
                        {
                            if (pair.Value == _movingBlock)
                            {
                                _movingGeometry = pair.Key as GeometryModel3D;
                                _movingOriginalMaterial = _movingGeometry?.Material;
                                break;
                            }
                        }
                    }

                    // The target is cleared so a later menu action cannot act on this block again.
                    _clickedBlockModel = null;
                }
            }
        }

        private void OnRotateBlockZMenuClick(object sender, RoutedEventArgs e)
        {
            if (_clickedBlockModel != null)
            {
                if (DataContext is MainViewModel vm)
                {
                    // The target is copied and cleared before rotating, so the rotation works on a
                    // local reference and the menu target is not reused.
                    BlockModel block = _clickedBlockModel;
                    _clickedBlockModel = null;
                    RotateBlockAroundCenterZ(block, vm);
                }
            }
        }

        private void OnRotateBlockXYMenuClick(object sender, RoutedEventArgs e)
        {
            if (_clickedBlockModel != null)
            {
                if (DataContext is MainViewModel vm)
                {
                    BlockModel block = _clickedBlockModel;
                    _clickedBlockModel = null;
                    RotateRalmebexBlockAlongAxisXY(block, vm);
                }
            }
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            // The control becomes focusable and takes keyboard focus on hover, so OnPreviewKeyDown
            // receives keys without a click first.
            Focusable = true;
            Keyboard.Focus(this);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            if (DataContext is not MainViewModel vm)
                return;

            // Escape clears the single highlight, the align and ruler tool states, and switches
            // back to the select tool.
            if (e.Key == Key.Escape)
            {
                ClearSelectionHighlight();
                ResetAlignBlockState();
                ResetRuler3DState();
                vm.SelectToolCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // Ctrl+Z — отмена
            if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Modifiers are compared with ==, so Ctrl+Shift+Z does not match here and falls
                // through to redo. The key is marked handled even when there is nothing to undo.
                if (vm.UndoCommand.CanExecute(null))
                    vm.UndoCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // Ctrl+Y или Ctrl+Shift+Z — повтор
            if ((e.Key == Key.Y && Keyboard.Modifiers == ModifierKeys.Control) ||
                (e.Key == Key.Z && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)))
            {
                // The key is consumed even when nothing can be redone.
                if (vm.RedoCommand.CanExecute(null))
                    vm.RedoCommand.Execute(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// 🔹 Мульти-выбор через Ctrl/Shift + щелчок. Возвращает true, если щелчок обработан.
        /// </summary>
        private bool TryToggleMultiSelection(MainViewModel vm, BlockModel block, GeometryModel3D geometry)
        {
            // Without Ctrl or Shift, or while the move or rotate tool is active, this returns
            // false and the click goes to normal selection. HasFlag means combinations such as
            // Ctrl+Alt also count.
            if (!(Keyboard.Modifiers.HasFlag(ModifierKeys.Control) || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                || vm.IsMove3DActive || vm.IsRotate3DActive)
                return false;

            // With a modifier held but no block hit, the click is consumed and the group is left
            // unchanged.
            if (block == null || geometry == null)
                return true;

            // Первый мульти-выбор: добавляем уже выделенный блок в группу
            if (_selectedBlocks.Count == 0)
            {
                // On the first modifier click, the block that is already single-selected joins the
                // group. Its single highlight is cleared first, so Ctrl-clicking a second block
                // produces a group of two.
                var selectedBlock = vm.SelectedItem as BlockModel;
                if (selectedBlock != null && _sceneResult != null)
                {
                    var entry = _sceneResult.ModelToBlockMap.FirstOrDefault(pair => pair.Value == selectedBlock);
                    if (entry.Key is GeometryModel3D selectedGeometry)
                    {
                        ClearSelectionHighlight();
                        AddToMultiSelection(selectedBlock, selectedGeometry);
                    }
                }
            }

            // A click toggles membership: clicking a grouped block removes it and clicking any
            // other block adds it.
            if (_selectedBlocks.Contains(block))
                RemoveFromMultiSelection(block);
            else
                AddToMultiSelection(block, geometry);

            // The inspector receives the current group and a callback. The callback rebuilds the
            // scene and only then reapplies the group highlight, so the highlight lookup uses the
            // scene map as it stands after the rebuild.
            vm.UpdateMultiSelectionInspector(_selectedBlocks, () =>
            {
                vm.Refresh3DScene();
                ReapplyMultiSelectionHighlight();
            });
            return true;
        }

        private void AddToMultiSelection(BlockModel block, GeometryModel3D geometry)
        {
            if (!_selectedBlocks.Contains(block))
                _selectedBlocks.Add(block);

            // The original material is recorded only the first time, so highlighting twice never
            // saves the highlight material as the "original".
            if (!_highlightOriginalMaterials.ContainsKey(geometry))
            {
                _highlightOriginalMaterials[geometry] = geometry.Material;
                geometry.Material = _selectionHighlightMaterial;
            }
        }

        private void RemoveFromMultiSelection(BlockModel block)
        {
            _selectedBlocks.Remove(block);

            if (_sceneResult != null)
            {
                // FirstOrDefault on the map returns a pair with a null key when no entry matches,
                // so the type check fails and no material changes. A geometry that is not in the
                // saved-material map is left untouched.
                var entry = _sceneResult.ModelToBlockMap.FirstOrDefault(pair => pair.Value == block);
                if (entry.Key is GeometryModel3D geometry && _highlightOriginalMaterials.TryGetValue(geometry, out Material original))
                {
                    geometry.Material = original;
                    _highlightOriginalMaterials.Remove(geometry);
                }
            }
        }

        private void ClearMultiSelection()
        {
            // Geometries whose saved material was null keep their current material.
            foreach (var pair in _highlightOriginalMaterials)
            {
                if (pair.Value != null)
                    pair.Key.Material = pair.Value;
            }

            _highlightOriginalMaterials.Clear();
            _selectedBlocks.Clear();
        }

        /// <summary>
        /// Повторно подсвечивает группу после перестроения сцены
        /// </summary>
        private void ReapplyMultiSelectionHighlight()
        {
            // Old entries are cleared first and new ones are recorded from the current map, so
            // restores act on the geometries now in the scene. If the scene is null or the group
            // is empty, the block list is kept but nothing is highlighted.
            _highlightOriginalMaterials.Clear();
            if (_sceneResult == null || _selectedBlocks.Count == 0)
                return;

            // A hash set makes each membership test constant-time during the scan over every model
            // in the scene.
            var selected = _selectedBlocks.ToHashSet();
            foreach (var pair in _sceneResult.ModelToBlockMap)
            {
                if (selected.Contains(pair.Value) && pair.Key is GeometryModel3D geometry)
                {
                    _highlightOriginalMaterials[geometry] = geometry.Material;
                    geometry.Material = _selectionHighlightMaterial;
                }
            }
        }

        /// <summary>
        /// Однократно добавляет линии связей обрезков и слой подписей поверх вьюпорта
        /// </summary>
        private void EnsureOffcutOverlayLayer()
        {
            // _isStandardView works as a run-once guard. It is set on the first call made while
            // the viewport exists, so the overlay is added and the events are subscribed only
            // once.
            if (_isStandardView || HelixViewport == null)
                return;

            _isStandardView = true;

            if (!HelixViewport.Children.Contains(_offcutLinksVisual))
                HelixViewport.Children.Add(_offcutLinksVisual);

            if (HelixViewport.Parent is Grid grid && !grid.Children.Contains(_toolbarCanvas))
            {
                // When the viewport sits in a Grid, the label canvas is inserted right after it so
                // it draws on top; otherwise the canvas is appended.
                int index = grid.Children.IndexOf(HelixViewport);
                if (index >= 0 && index + 1 <= grid.Children.Count)
                    grid.Children.Insert(index + 1, _toolbarCanvas);
                else
                    grid.Children.Add(_toolbarCanvas);
            }

            // The overlay is redrawn whenever the camera or the viewport size changes, so it
            // follows the new projection.
            HelixViewport.CameraChanged += OnViewportCameraOrSizeChanged;
            HelixViewport.SizeChanged += OnViewportCameraOrSizeChanged;
        }

        private void OnViewportCameraOrSizeChanged(object sender, EventArgs e)
        {
            // A redraw happens only while an overlay block is set and there are items.
            // ClearOffcutLinks nulls the block, so a cleared overlay stays empty.
            if (_offcutOverlayBlock != null)
            {
                if (_offcutOverlayBounds.Count > 0 || _offcutOverlayVectors.Count > 0)
                    RenderOffcutOverlay();
            }
        }

        private void ClearOffcutLinks()
        {
            foreach (var (geometry, originalMaterial) in _offcutModifiedGeometries)
            {
                if (originalMaterial != null)
                    geometry.Material = originalMaterial;
            }

            // Clearing the items and the block reference together keeps
            // OnViewportCameraOrSizeChanged from redrawing old links.
            _offcutModifiedGeometries.Clear();
            _offcutLinksVisual.Points = new Point3DCollection();
            _offcutOverlayBounds.Clear();
            _offcutOverlayVectors.Clear();
            _offcutOverlayBlock = null;
            _toolbarCanvas.Children.Clear();
        }

        /// <summary>
        /// 🔑 Показывает связи обрезков выбранного блока: куда ушёл обрезок, на склад или в отход, и откуда взят сам обрезок
        /// </summary>
        private void ShowOffcutLinksForGeometry(GeometryModel3D geometry)
        {
            // The old links are cleared before any early return, so clicking empty space or an
            // unknown geometry removes the previous overlay.
            EnsureOffcutOverlayLayer();
            ClearOffcutLinks();

            if (geometry == null || _sceneResult == null)
                return;

            if (!_sceneResult.ModelToBlockMap.TryGetValue(geometry, out BlockModel block) || block == null)
                return;

            var vm = DataContext as MainViewModel;
            if (vm == null || vm.CurrentProject?.Blocks == null || vm.CurrentProject.Blocks.Count == 0)
                return;

            ProjectDocument project = vm.CurrentProject;

            // Склад обрезков пуст — синхронизируем один раз на состояние проекта
            if (vm.WarehouseVM != null && vm.WarehouseVM.ProjectOffcuts.Count == 0)
            {
                // Syncing happens only while the warehouse list is empty, and only when the
                // project or its block count changed since the last sync. For example, after a
                // sync at 120 blocks that finds no offcuts, further clicks do not sync again until
                // the count changes or another project is loaded.
                if (_lastOffcutWarehouseProject != project || _lastOffcutWarehouseCount != project.Blocks.Count)
                {
                    _lastOffcutWarehouseProject = project;
                    _lastOffcutWarehouseCount = project.Blocks.Count;
                    CornerCutService.SyncWarehouseOffcutsNow(project, vm.WarehouseVM);
                }
            }

            ObservableCollection<DynamicOffcutViewModel> offcuts = vm.WarehouseVM?.ProjectOffcuts;
            if (offcuts == null)
                return;

            // This index is used for lookups by Id; if two blocks share an Id, the later one wins.
            var blocksById = new Dictionary<Guid, BlockModel>();
            foreach (var projectBlock in project.Blocks)
                blocksById[projectBlock.Id] = projectBlock;

            // Each colour is read from settings, with the given RGB as the fallback.
            Color linkColor = ProjectConstants.GetColor(ProjectConstants.Color3DOffcutLinkLine, Color.FromRgb(0, 230, 118));
            Color linkedBlockColor = ProjectConstants.GetColor(ProjectConstants.Color3DOffcutLinkedBlock, Color.FromRgb(0, 229, 255));
            Color warehouseColor = ProjectConstants.GetColor(ProjectConstants.Color3DOffcutWarehouseBadge, Color.FromRgb(255, 179, 0));
            Color scrapColor = ProjectConstants.GetColor(ProjectConstants.Color3DOffcutScrapBadge, Color.FromRgb(255, 82, 82));
            var linkPoints = new Point3DCollection();

            // Each offcut falls into one of three cases: used in a wall, scrapped, or kept in the
            // warehouse. Only the first case can add an outline and a link line.
            foreach (var offcut in FindOffcutsFromBlock(block, offcuts, project))
            {
                if (offcut.IsUsedInWall)
                {
                    BlockModel usedInBlock = FindBlockUsingOffcut(block, offcut, blocksById, project.Blocks);
                    // If the receiving block is missing or is the source block itself, only a text
                    // label is added, with no outline or bounds line.
                    if (usedInBlock != null && usedInBlock.Id != block.Id)
                    {
                        AppendBlockOutline(usedInBlock, linkPoints);
                        // The link is measured from the source block to the block that received
                        // the offcut.
                        var (start, end, normal, distance) = GetOffcutLinkGeometry(block, usedInBlock, project);
                        _offcutOverlayBounds.Add(new OffcutBounds3DOverlayItem(start, end, normal, distance));

                        // A suffix is added when the receiving block is not displayed. Plane text
                        // is added only when it contains '→'.
                        string hiddenSuffix = IsBlockDisplayed(usedInBlock) ? string.Empty : d.uc.igr();
                        string planeSuffix = !string.IsNullOrWhiteSpace(offcut.PlaneText) && offcut.PlaneText.Contains('→')
                            ? d.uc.hid() + offcut.PlaneText + d.uc.hie()
                            : string.Empty;

                        _offcutOverlayVectors.Add(new OffcutVector3DOverlayItem(
                            d.uc.igs() + offcut.Length.ToString(d.uc.hga()) + d.uc.igt(),
                            d.uc.igu() + offcut.DestinationRow + d.uc.igv() + offcut.DestinationWallMark + planeSuffix + hiddenSuffix,
                            linkColor));
                    }
                    else
                    {
                        _offcutOverlayVectors.Add(new OffcutVector3DOverlayItem(
                            d.uc.igs() + offcut.Length.ToString(d.uc.hga()) + d.uc.igt(),
                            d.uc.igu() + offcut.DestinationRow + d.uc.igv() + offcut.DestinationWallMark,
                            linkColor));
                    }
                }
                else if (offcut.IsScrapped)
                {
                    _offcutOverlayVectors.Add(new OffcutVector3DOverlayItem(
                        d.uc.igw() + offcut.Length.ToString(d.uc.hga()) + d.uc.igx(),
                        offcut.StatusText + d.uc.iel() + offcut.SourceText,
                        scrapColor));
                }
                else
                {
                    _offcutOverlayVectors.Add(new OffcutVector3DOverlayItem(
                        d.uc.igy() + offcut.Length.ToString(d.uc.hga()) + d.uc.igz(),
                        offcut.SourceText + d.uc.iha() + offcut.LeftEdgeText + d.uc.ihb() + offcut.RightEdgeText,
                        warehouseColor));
                }
            }

            // Сам блок — обрезок: показываем, из какого блока он взят
            if (block.IsOffcut)
            {
                // This handles the reverse direction: for a block that is itself an offcut, the
                // code finds its offcut record and its source block.
                DynamicOffcutViewModel originOffcut = FindOffcutForBlock(block, offcuts);
                BlockModel sourceBlock = FindOffcutSourceBlock(block, originOffcut, blocksById, project.Blocks);
                if (sourceBlock != null && sourceBlock.Id != block.Id)
                {
                    AppendBlockOutline(sourceBlock, linkPoints);
                    var (start, end, normal, distance) = GetOffcutLinkGeometry(sourceBlock, block, project);
                    _offcutOverlayBounds.Add(new OffcutBounds3DOverlayItem(start, end, normal, distance));

                    // The wall and row come from the offcut record when it has them. Otherwise
                    // they are derived from the source block, and the row number is CourseIndex +
                    // 1, so course 0 shows as row 1.
                    string wallMark = originOffcut?.SourceWallMark ?? GetWallMark(sourceBlock, project);
                    string row = originOffcut?.SourceRow ?? d.uc.iba() + (sourceBlock.CourseIndex + 1);
                    string hiddenSuffix = IsBlockDisplayed(sourceBlock) ? string.Empty : d.uc.igr();

                    _offcutOverlayVectors.Add(new OffcutVector3DOverlayItem(
                        d.uc.ihc() + block.Length.ToString(d.uc.hga()) + d.uc.hnq(),
                        d.uc.ihd() + sourceBlock.SpecificationBaseName + d.uc.hid() + row + d.uc.igv() + wallMark + d.uc.hie() + hiddenSuffix,
                        linkedBlockColor));
                }
            }

            // If nothing was found, the link visual stays empty and _offcutOverlayBlock stays
            // null, so camera changes do not redraw anything.
            if (_offcutOverlayBounds.Count == 0 && _offcutOverlayVectors.Count == 0)
                return;

            _offcutLinksVisual.Color = linkedBlockColor;
            _offcutLinksVisual.Points = linkPoints;
            // The block is set before rendering because the redraw handler checks it.
            _offcutOverlayBlock = block;
            RenderOffcutOverlay();
        }

        /// <summary>
        /// Обрезки, полученные из блока; если прямой связи нет — ищем по ряду, стене и длине остатка
        /// </summary>
        private static List<DynamicOffcutViewModel> FindOffcutsFromBlock(BlockModel block, IList<DynamicOffcutViewModel> offcuts, ProjectDocument project)
        {
            // A direct link by SourceBlockId is tried first, and every such offcut is returned.
            var fromBlock = offcuts.Where(o => o.SourceBlockId == block.Id).ToList();
            if (fromBlock.Count > 0)
                return fromBlock;

            // As a fallback, the expected offcut length is the nominal length minus the actual
            // length, rounded. For example, nominal 600 and actual 450 give 150, which matches an
            // offcut from the same row and wall whose length is strictly between 149 and 151. A
            // full-length block gives 0 and returns an empty list.
            double fullLength = GetNominalBlockLength(block);
            double expectedLength = Math.Round(fullLength - block.Length);
            if (expectedLength < 1)
                return new List<DynamicOffcutViewModel>();

            string row = d.uc.iba() + (block.CourseIndex + 1);
            string wallMark = GetWallMark(block, project);

            var match = offcuts.FirstOrDefault(o =>
                o.SourceRow == row &&
                o.SourceWallMark == wallMark &&
                Math.Abs(o.Length - expectedLength) < 1);
            if (match == null)
                return new List<DynamicOffcutViewModel>();

            // Only the first match of the fallback search is returned.
            return new List<DynamicOffcutViewModel> { match };
        }

        /// <summary>
        /// Обрезок, уложенный в данный блок
        /// </summary>
        private static DynamicOffcutViewModel FindOffcutForBlock(BlockModel block, IList<DynamicOffcutViewModel> offcuts)
        {
            // An explicit UsedInBlockId wins. The fallback matches by destination row and by
            // length within 1, ignores the wall, and returns the first hit.
            var usedHere = offcuts.FirstOrDefault(o => o.UsedInBlockId == block.Id);
            if (usedHere != null)
                return usedHere;

            string row = d.uc.iba() + (block.CourseIndex + 1);
            return offcuts.FirstOrDefault(o => o.DestinationRow == row && Math.Abs(o.Length - block.Length) < 1);
        }

        /// <summary>
        /// Блок, в который уложен обрезок
        /// </summary>
        private static BlockModel FindBlockUsingOffcut(BlockModel sourceBlock, DynamicOffcutViewModel offcut, Dictionary<Guid, BlockModel> blocksById, IList<BlockModel> blocks)
        {
            // If the stored Id is not found in the project, the search below is used instead.
            if (offcut.UsedInBlockId.HasValue)
            {
                if (blocksById.TryGetValue(offcut.UsedInBlockId.Value, out BlockModel usedBlock))
                    return usedBlock;
            }

            // The fallback looks for an offcut block cut from this source whose length is within 1
            // of the offcut's length, and returns the first one.
            return blocks.FirstOrDefault(b =>
                b.IsOffcut &&
                b.SourceInfo?.SourceBlockId == sourceBlock.Id &&
                Math.Abs(b.Length - offcut.Length) < 1);
        }

        /// <summary>
        /// Исходный блок, из которого вырезан обрезок
        /// </summary>
        private static BlockModel FindOffcutSourceBlock(BlockModel offcutBlock, DynamicOffcutViewModel originOffcut, Dictionary<Guid, BlockModel> blocksById, IList<BlockModel> blocks)
        {
            // The block's own SourceInfo takes precedence over the offcut record's source Id.
            Guid? sourceId = offcutBlock.SourceInfo?.SourceBlockId ?? originOffcut?.SourceBlockId;
            if (sourceId.HasValue && blocksById.TryGetValue(sourceId.Value, out BlockModel sourceBlock))
                return sourceBlock;

            // As a last resort, the first block on the recorded source line that is not an offcut
            // is returned.
            if (offcutBlock.SourceInfo != null && offcutBlock.SourceInfo.SourceLineId != Guid.Empty)
                return blocks.FirstOrDefault(b => !b.IsOffcut && b.ParentLineId == offcutBlock.SourceInfo.SourceLineId);

            return null;
        }
    }
}
