/*
 * Drives the block-insert form and the PDF export commands of the main view model, plus several
 * project-editing helpers. For the insert form, RefreshInsertCatalogOptions refills the category
 * list from the block catalogue and resolves a category mark. UpdateAvailableWidthsForSelectedMark
 * then refills the widths, and ApplyItemToFormatTiles sets the allowed length range and step. For
 * corners, ApplyCornerOptionsForWidthAndMark derives the factory and cut lengths through
 * CornerCutService. The corner-cut toggle, cut length and block length keep each other in step,
 * and NotifyInsertCornerCutPropsChanged refreshes the derived offcut values. Each export command
 * asks for a file with SaveFileDialog, builds its data, calls DrawingPdfService and reports
 * success or the exception message in a message box.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Export;
using DaltaZo.Services.Persistence;
using DaltaZo.Views;
using DaltaZo.Constants;
using System.IO;
using Microsoft.Win32;

namespace DaltaZo.ViewModels
{
    /// <summary>
    /// ViewModel для главного окна (разбивка на Partial-классы в папке Main).
    /// </summary>
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// RefreshInsertCatalogOptions clears and refills this collection in place, so bindings
        /// keep the same instance.
        /// </summary>
        public ObservableCollection<string> AvailableInsertBlockCategories => insertCatalogNames;
        public ObservableCollection<int> AvailableInsertBlockWidths => insertCatalogLengths;

        /// <summary>
        /// For a corner insert, turning the cut on snaps the stored cut length and makes the block
        /// length equal to it, and turning it off restores the factory length. For a straight
        /// insert only the derived text and offcut notifications are raised.
        /// </summary>
        public bool InsertIsCornerCut
        {
            get => _insertIsCornerCut;
            set
            {
                if (SetProperty(ref _insertIsCornerCut, value))
                {
                    if (InsertIsCorner)
                    {
                        if (value)
                        {
                            // This assignment runs through the InsertCornerCutLength setter, which
                            // snaps again and may already set InsertBlockLength because
                            // _insertIsCornerCut is true at this point. The next line then sets it
                            // once more from the stored value.
                            InsertCornerCutLength = CornerCutService.SnapCutLength(
                                _insertCornerCutLength, _insertCornerMinCutLength, _insertCornerMaxCutLength);
                            InsertBlockLength = _insertCornerCutLength;
                        }
                        else
                        {
                            InsertBlockLength = _insertCornerFactoryLength;
                        }
                    }

                    NotifyInsertCornerCutPropsChanged();
                }
            }
        }

        /// <summary>
        /// A new factory length changes the offcut (factory minus cut), so the derived properties
        /// are notified.
        /// </summary>
        public double InsertCornerFactoryLength
        {
            get => _insertCornerFactoryLength;
            set
            {
                if (SetProperty(ref _insertCornerFactoryLength, value))
                    NotifyInsertCornerCutPropsChanged();
            }
        }

        /// <summary>
        /// Changing the minimum or maximum does not re-snap the current cut length.
        /// ApplyCornerOptionsForWidthAndMark reassigns InsertCornerCutLength after it changes both
        /// bounds.
        /// </summary>
        public double InsertCornerMinCutLength
        {
            get => _insertCornerMinCutLength;
            set => SetProperty(ref _insertCornerMinCutLength, value);
        }

        public double InsertCornerMaxCutLength
        {
            get => _insertCornerMaxCutLength;
            set => SetProperty(ref _insertCornerMaxCutLength, value);
        }

        public double InsertCornerCutLength
        {
            get => _insertCornerCutLength;
            set
            {
                // The stored cut length always comes from SnapCutLength, so it stays within
                // [_insertCornerMinCutLength, _insertCornerMaxCutLength] and on the snap grid.
                var snapped = CornerCutService.SnapCutLength(value, _insertCornerMinCutLength, _insertCornerMaxCutLength);
                // If the snapped value equals the stored one, SetProperty returns false. The else
                // branch still pulls the block length back when it has drifted by more than 0.01,
                // for example stored cut 1200 and block length 1500: setting 1200 again resets the
                // block length to 1200.
                if (SetProperty(ref _insertCornerCutLength, snapped))
                {
                    if (InsertIsCorner && _insertIsCornerCut)
                        InsertBlockLength = snapped;
                    NotifyInsertCornerCutPropsChanged();
                }
                else if (InsertIsCorner && _insertIsCornerCut
                    && Math.Abs(InsertBlockLength - snapped) > 0.01)
                {
                    InsertBlockLength = snapped;
                    NotifyInsertCornerCutPropsChanged();
                }
            }
        }

        public string InsertBlockComment
        {
            get => _insertBlockComment;
            // A null comment is stored as an empty string, so readers never see null.
            set => SetProperty(ref _insertBlockComment, value ?? string.Empty);
        }

        /// <summary>
        /// This value is a fixed 50, independent of InsertLengthStep, which ApplyItemToFormatTiles
        /// sets per catalogue item.
        /// </summary>
        public double InsertCornerLengthStep => 50;

        /// <summary>
        /// The offcut is zero unless a cut corner is being inserted. Otherwise it is the rounded
        /// difference, clamped at zero: factory 1800 and cut 1250 give 550.
        /// </summary>
        public double InsertCornerOffcutLength
        {
            get
            {
                if (!InsertIsCorner || !_insertIsCornerCut)
                    return 0;
                return Math.Max(0, Math.Round(_insertCornerFactoryLength - _insertCornerCutLength));
            }
        }

        /// <summary>
        /// Shows the stored cut length and the offcut with no decimals. It is refreshed only
        /// through NotifyInsertCornerCutPropsChanged.
        /// </summary>
        public string InsertCornerCutInfoText =>
            $"Резать на {_insertCornerCutLength:0} мм, " +
            $"отправить в переборку {InsertCornerOffcutLength:0} мм";

        [RelayCommand]
        private void OpenBlockCatalog()
        {
            // The catalogue dialog can change which items are enabled. After a confirmed close,
            // the insert options are rebuilt, the layout is rebuilt or the scene refreshed
            // depending on IsAutoRebuild, and the status reports the enabled item count.
            var dlg = new BlockCatalogWindow { Owner = Application.Current.MainWindow };
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                RefreshInsertCatalogOptions(InsertIsCorner);
                if (IsAutoRebuild) RebuildLayout(); else Refresh3DScene();
                StatusMessage = UiText.StatusBlocksSaved(
                    BlockCatalogService.Instance.Items.Count(x => x.IsEnabled));
            }
        }

        /// <summary>
        /// Экспортировать текущую развёртку в PDF
        /// </summary>
        [RelayCommand]
        private void ExportWallLayout()
        {
            // Export needs both a selected wall and a project. Otherwise the command does nothing
            // and shows no message.
            if (SelectedWallForLayout == null || CurrentProject == null)
                return;

            // Grouping must be initialized before SelectedWallElevationGroup is read, so that a
            // group's segments can be preferred over the segments resolved from the single line.
            EnsureWallGroupingInitialized();
            IReadOnlyList<LineModel> segmentsToExport = SelectedWallElevationGroup != null
                ? SelectedWallElevationGroup.Segments
                : ResolveWallSegmentsForLine(SelectedWallForLayout);
            // The segments are loaded into CurrentWallLayout itself, so the exported sheet is the
            // same layout object the view shows.
            CurrentWallLayout.LoadWallSegments(segmentsToExport, CurrentProject.Blocks, CurrentProject);

            // A wall without blocks is skipped silently, before any file dialog appears.
            if (CurrentWallLayout.Blocks.Count == 0)
                return;

            // The group's file-safe mark is used when present. Otherwise the wall mark (or
            // "Стена") is split on invalid file-name characters and rejoined with underscores, so
            // "A/1" becomes "A_1".
            string safeMark = SelectedWallElevationGroup?.FileSafeMark
                ?? string.Join("_", (SelectedWallForLayout.Mark ?? "Стена")
                    .Split(Path.GetInvalidFileNameChars()));

            var dlg = new SaveFileDialog
            {
                Filter = UiText.FilterPdf,
                FileName = $"Development_{safeMark}.pdf"
            };

            if (dlg.ShowDialog() == true)
            {
                // Any export exception is shown to the user and not rethrown, so the command
                // always returns normally.
                try
                {
                    var wallsToExport = new List<WallLayoutViewModel> { CurrentWallLayout };
                    var projectName = CurrentProject.ProjectName ?? "Проект";
                    DrawingPdfService.ExportWallsToPdf(dlg.FileName, wallsToExport, projectName);
                    MessageBox.Show(UiText.MsgWallExported, UiText.CaptionExport, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(UiText.ErrorPfx + ex.Message, UiText.CaptionError, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Экспортировать все развертки всех стен в одну PDF
        /// </summary>
        [RelayCommand]
        private void ExportAllWallLayouts()
        {
            // Nothing happens when the project has no walls or no project is loaded.
            if (ProjectWalls.Count == 0 || CurrentProject == null)
                return;

            // Only the suggested file name uses the sanitized project name. The PDF title below
            // uses the raw name, or the default when it is null.
            string projectName = string.Join("_", (CurrentProject.ProjectName ?? UiText.DefaultProjectName)
                .Split(Path.GetInvalidFileNameChars()));

            var dlg = new SaveFileDialog
            {
                Filter = UiText.FilterPdf,
                FileName = $"Развертки_{projectName}.pdf"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Each elevation group gets a fresh WallLayoutViewModel, so CurrentWallLayout
                    // is left untouched. Groups that produce no blocks are dropped, so the
                    // reported count can be smaller than the number of groups.
                    var groups = GetWallElevationGroupsForExport();
                    var walls = new List<WallLayoutViewModel>();
                    foreach (var group in groups)
                    {
                        var layoutVm = new WallLayoutViewModel();
                        layoutVm.LoadWallSegments(group.Segments, CurrentProject.Blocks, CurrentProject);
                        if (layoutVm.Blocks.Count > 0)
                            walls.Add(layoutVm);
                    }

                    var exportProjectName = CurrentProject.ProjectName ?? UiText.DefaultProjectName;
                    DrawingPdfService.ExportWallsToPdf(dlg.FileName, walls, exportProjectName);
                    MessageBox.Show(
                        UiText.MsgElevationGroupsExported(walls.Count),
                        UiText.CaptionExport,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(UiText.ErrorPfx + ex.Message, UiText.CaptionError, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Экспортировать план этажа в PDF (_PLAN2D.pdf) — вид сверху. Блоки текущего уровня.
        /// </summary>
        [RelayCommand]
        private void Export2DPlanToPdf()
        {
            // The plan export needs at least one block. The suggested file name is prefix +
            // project name + ".pdf", with a null name concatenated as empty.
            if (CurrentProject == null || CurrentProject.Blocks.Count == 0)
                return;

            var dlg = new SaveFileDialog
            {
                Filter = UiText.FilterPdf,
                FileName = UiText.Export2DPlanFilePrefix + CurrentProject.ProjectName + ".pdf"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Only course level 0 is passed, so this sheet shows the first course only.
                    var visibleLevels = new List<int> { 0 };
                    var projectName = CurrentProject.ProjectName ?? UiText.DefaultProjectName;
                    DrawingPdfService.Export2DPlanToPdf(dlg.FileName, CurrentProject, visibleLevels, projectName);
                    MessageBox.Show(UiText.MsgPlanExported, UiText.CaptionExport, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(UiText.ErrorPfx + ex.Message, UiText.CaptionError, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Экспортировать общий 2D план (PDF) — видимые уровни.
        /// </summary>
        [RelayCommand]
        private void Export3DPlanToPdf()
        {
            // This command uses the same file-name prefix as the single-level plan export, so both
            // suggest the same default name.
            if (CurrentProject == null || CurrentProject.Blocks.Count == 0)
                return;

            var dlg = new SaveFileDialog
            {
                Filter = UiText.FilterPdf,
                FileName = UiText.Export2DPlanFilePrefix + CurrentProject.ProjectName + ".pdf"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Blocks.Count is non-zero here, so Max has input. The level list runs from 0
                    // to the highest CourseIndex: a maximum of 3 gives levels 0, 1, 2 and 3, and
                    // the message reports 4.
                    int maxLevel = CurrentProject.Blocks.Max(b => b.CourseIndex);
                    var visibleLevels = Enumerable.Range(0, maxLevel + 1).ToList();
                    var projectName = CurrentProject.ProjectName ?? UiText.DefaultProjectName;
                    DrawingPdfService.Export2DPlanToPdf(dlg.FileName, CurrentProject, visibleLevels, projectName);
                    MessageBox.Show(
                        UiText.MsgPlanLevelsExported(visibleLevels.Count),
                        UiText.CaptionExport,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(UiText.ErrorPfx + ex.Message, UiText.CaptionError, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Экспортировать архитектурный план (PDF) — генеральный план.
        /// </summary>
        [RelayCommand]
        private void ExportArchitecturalPlanToPdf()
        {
            // The architectural plan is gated on nodes rather than blocks, so it can be exported
            // before any blocks exist.
            if (CurrentProject == null || CurrentProject.Nodes.Count == 0)
                return;

            var dlg = new SaveFileDialog
            {
                Filter = UiText.FilterPdf,
                FileName = UiText.ArchPlanFilePrefix + CurrentProject.ProjectName + ".pdf"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    var projectName = CurrentProject.ProjectName ?? UiText.DefaultProjectName;
                    DrawingPdfService.ExportArchitecturalPlanToPdf(dlg.FileName, CurrentProject, projectName);
                    MessageBox.Show(UiText.MsgArchPlanExported, UiText.CaptionExport, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(UiText.ErrorPfx + ex.Message, UiText.CaptionError, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        [RelayCommand]
        private void AddWall()
        {
            // Starts a straight-wall insert. The form is reset, auto rebuild is turned off, the
            // wall panel opens and the 3D view is shown.
            ClearNewBlockFlags();
            IsAutoRebuild = false;
            InsertIsCorner = false;
            InsertBlockComment = string.Empty;
            IsNewBlockWallPanelOpen = true;
            Set3DView();
        }

        [RelayCommand]
        private void AddCorner()
        {
            ClearNewBlockFlags();
            IsAutoRebuild = false;
            // InsertIsCorner is set before InsertIsCornerCut. If the cut was on, its setter then
            // restores the factory block length, because it only does so while InsertIsCorner is
            // true.
            InsertIsCorner = true;
            InsertIsCornerCut = false;
            InsertBlockComment = string.Empty;
            IsNewBlockCornerPanelOpen = true;
            Set3DView();
        }

        [RelayCommand]
        private void CreateNewBlock()
        {
            // Block creation has two steps. The first call closes the open panel and activates
            // placement. The wall panel is checked first, so if both panels are open only the wall
            // one is handled.
            if (IsNewBlockWallPanelOpen)
            {
                IsNewBlockWallPanelOpen = false;
                IsNewBlockWallActive = true;
                return;
            }

            if (IsNewBlockCornerPanelOpen)
            {
                IsNewBlockCornerPanelOpen = false;
                IsNewBlockCornerActive = true;
            }
        }

        private void NotifyInsertCornerCutPropsChanged()
        {
            // Both derived values depend on the cut length, the factory length and the cut mode,
            // so every change to those calls this method.
            OnPropertyChanged(nameof(InsertCornerCutInfoText));
            OnPropertyChanged(nameof(InsertCornerOffcutLength));
        }

        public void RefreshInsertCatalogOptions(bool forCorner)
        {
            // The current category is read before the list is cleared, so the previous choice can
            // be resolved against the refreshed list.
            string selected = InsertBlockCategory;
            IReadOnlyList<string> prefixes = BlockCatalogService.Instance.GetAvailableMarkPrefixes(forCorner);

            AvailableInsertBlockCategories.Clear();
            foreach (string mark in prefixes)
                AvailableInsertBlockCategories.Add(mark);

            // For a corner insert, the mark is resolved for the current side. For a wall insert, a
            // corner suffix is stripped or the default is chosen. A null selection is treated as
            // the default mark.
            string target = forCorner
                ? ResolveCornerCategoryMark(selected ?? UiText.DefaultBlockCategoryMark, InsertIsLeftCorner)
                : ResolveWallCategoryMark(selected ?? UiText.DefaultBlockCategoryMark);

            // _isRefreshingInsertCatalog is raised only while InsertBlockCategory is being assigned,
            // and the finally block clears it even if the setter throws.
            _isRefreshingInsertCatalog = true;
            try { InsertBlockCategory = target; }
            finally { _isRefreshingInsertCatalog = false; }

            // Widths depend on the category just assigned, so they are refreshed only after it is
            // set.
            UpdateAvailableWidthsForSelectedMark();
        }

        /// <summary>
        /// An empty preference yields Ralmebex plus the side suffix. Otherwise the last character
        /// is dropped when the mark ends with either corner suffix, and the side suffix is
        /// appended. A case-insensitive match returns the catalogue's spelling. If none matches,
        /// the first entry ending with the side suffix is used, and failing that the candidate is
        /// returned even though it is not in the list.
        /// </summary>
        private string ResolveCornerCategoryMark(string preferred, bool isLeftCorner)
        {
            string mark = isLeftCorner ? ProjectConstants.LeftCorner : ProjectConstants.RightCorner;
            if (string.IsNullOrWhiteSpace(preferred))
                return ProjectConstants.Ralmebex + mark;

            string trimmed = preferred.Trim();
            string category = trimmed;
            if (category.EndsWith(ProjectConstants.LeftCorner, StringComparison.OrdinalIgnoreCase)
                || category.EndsWith(ProjectConstants.RightCorner, StringComparison.OrdinalIgnoreCase))
                category = category[..^1];
            // Marks starting with Type2 or containing Kes are replaced by the Ralmebex category before
            // the side suffix is added.
            if (category.StartsWith(ProjectConstants.Type2, StringComparison.OrdinalIgnoreCase)
                || category.Contains(ProjectConstants.Kes, StringComparison.OrdinalIgnoreCase))
                category = ProjectConstants.Ralmebex;

            string candidate = category + mark;
            string? match = AvailableInsertBlockCategories.FirstOrDefault(x =>
                string.Equals(x, candidate, StringComparison.OrdinalIgnoreCase));
            if (match != null) return match;

            string? fallback = AvailableInsertBlockCategories.FirstOrDefault(x =>
                (isLeftCorner && x.EndsWith(ProjectConstants.LeftCorner, StringComparison.OrdinalIgnoreCase))
                || (!isLeftCorner && x.EndsWith(ProjectConstants.RightCorner, StringComparison.OrdinalIgnoreCase)));
            return fallback ?? candidate;
        }

        /// <summary>
        /// Tries, in order: an exact case-sensitive entry, the same mark without a trailing corner
        /// suffix (case-insensitive), the default mark, then the first entry. With an empty list it
        /// returns the default constant.
        /// </summary>
        private string ResolveWallCategoryMark(string preferred)
        {
            if (string.IsNullOrWhiteSpace(preferred))
                return AvailableInsertBlockCategories.FirstOrDefault() ?? UiText.DefaultBlockCategoryMark;

            string trimmed = preferred.Trim();
            if (AvailableInsertBlockCategories.Contains(trimmed))
                return trimmed;

            if (trimmed.EndsWith(ProjectConstants.LeftCorner, StringComparison.OrdinalIgnoreCase)
                || trimmed.EndsWith(ProjectConstants.RightCorner, StringComparison.OrdinalIgnoreCase))
            {
                string wallMark = trimmed[..^1];
                string? fallback = AvailableInsertBlockCategories.FirstOrDefault(x =>
                    string.Equals(x, wallMark, StringComparison.OrdinalIgnoreCase));
                if (fallback != null) return fallback;
            }

            return AvailableInsertBlockCategories.FirstOrDefault(x =>
                       string.Equals(x, UiText.DefaultBlockCategoryMark, StringComparison.OrdinalIgnoreCase))
                   ?? AvailableInsertBlockCategories.FirstOrDefault()
                   ?? UiText.DefaultBlockCategoryMark;
        }

        private void UpdateAvailableWidthsForSelectedMark()
        {
            if (string.IsNullOrWhiteSpace(InsertBlockCategory))
                return;

            // A non-positive width is treated as 400. The current width is kept if the mark offers
            // it, otherwise the first offered width is used, or 400 when none are offered. For
            // example, current 300 with offered [200, 400] becomes 200.
            int currentWidth = InsertBlockWidth > 0 ? InsertBlockWidth : 400;
            IReadOnlyList<int> widths =
                BlockCatalogService.Instance.GetAvailableWidthsForMark(InsertBlockCategory, InsertIsCorner);

            AvailableInsertBlockWidths.Clear();
            foreach (int width in widths)
                AvailableInsertBlockWidths.Add(width);

            int selectedWidth = AvailableInsertBlockWidths.Contains(currentWidth)
                ? currentWidth
                : AvailableInsertBlockWidths.FirstOrDefault(400);

            InsertBlockWidth = selectedWidth;
            // Width and mark are now final, so the length range, step and corner options are
            // recomputed from the catalogue.
            ApplyItemToFormatTiles();
        }

        /// <summary>
        /// Takes the corner cut parameters for the current width and item (null when the catalogue
        /// has none) and applies them to both the corner-cut fields and the general block length
        /// range.
        /// </summary>
        private void ApplyCornerOptionsForWidthAndMark(BlockCatalogItem? item)
        {
            CornerCutParameters cut = CornerCutService.CalculateParameters(InsertBlockWidth, item);

            InsertCornerFactoryLength = cut.FactoryLength;

            // When the range grows, the maximum is raised before the minimum. Otherwise the
            // minimum is set first. Given a valid old range and a valid new range, every
            // intermediate pair keeps minimum ≤ maximum.
            if (cut.MaxCutLength > _insertCornerMaxCutLength)
            {
                InsertCornerMaxCutLength = cut.MaxCutLength;
                InsertCornerMinCutLength = cut.MinCutLength;
            }
            else
            {
                InsertCornerMinCutLength = cut.MinCutLength;
                InsertCornerMaxCutLength = cut.MaxCutLength;
            }

            InsertLengthStep = cut.StepMm;
            // An existing positive cut length is kept but snapped into the new range. A zero cut
            // length takes the default from the parameters. The setter then snaps it again against
            // the bounds already stored.
            double targetCut = _insertCornerCutLength > 0
                ? CornerCutService.SnapCutLength(_insertCornerCutLength, cut.MinCutLength, cut.MaxCutLength)
                : cut.DefaultCutLength;

            InsertCornerCutLength = targetCut;

            // The block length may run from the minimum cut up to the factory length. It equals
            // the cut length in cut mode and the factory length otherwise.
            InsertMinBlockLength = cut.MinCutLength;
            InsertMaxBlockLength = cut.FactoryLength;
            InsertBlockLength = InsertIsCornerCut ? _insertCornerCutLength : cut.FactoryLength;

            NotifyInsertCornerCutPropsChanged();
        }

        private void ApplyItemToFormatTiles()
        {
            // Nothing is applied until both a category and a positive width are set.
            string categoryMark = InsertBlockCategory ?? string.Empty;
            if (string.IsNullOrWhiteSpace(categoryMark) || InsertBlockWidth <= 0)
                return;

            var catalog = BlockCatalogService.Instance;
            BlockShapeType requestedShape = InsertIsCorner
                ? (InsertIsLeftCorner ? BlockShapeType.CornerLeft : BlockShapeType.CornerRight)
                : BlockShapeType.Straight;

            // For corners, the mark is re-resolved for the current side, so the filter compares
            // against the exact left or right mark.
            string exactMark = InsertIsCorner
                ? ResolveCornerCategoryMark(categoryMark, InsertIsLeftCorner)
                : categoryMark;

            // Items are matched only by shape and mark prefix, not by width. The list is sorted by
            // length, then height, both descending, so the first item is the longest and the last
            // is the shortest.
            var compatible = catalog.GetActiveItems()
                .Where(x => x.Shape == requestedShape
                    && string.Equals(x.MarkPrefix, exactMark, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.Length)
                .ThenByDescending(x => x.Height)
                .ToList();

            if (compatible.Count > 0)
            {
                var maxLengthItem = compatible[0];
                var minLengthItem = compatible[^1];
                if (InsertIsCorner)
                {
                    // Corner inserts always take their cut parameters from the longest matching
                    // item.
                    ApplyCornerOptionsForWidthAndMark(maxLengthItem);
                }
                else
                {
                    bool allowOnSiteCut = compatible.Any(x => x.AllowOnSiteCutting);
                    if (allowOnSiteCut)
                    {
                        // When any matching item allows on-site cutting, the range comes from the
                        // longest item that does not, or from the longest item overall. The
                        // minimum is at least 50, the step falls back to 100, and the current
                        // length is clamped. For example, MinFactoryLength 30 and Length 1200 give
                        // the range 50..1200.
                        var baseItem = compatible.FirstOrDefault(x => !x.AllowOnSiteCutting) ?? maxLengthItem;
                        InsertMinBlockLength = Math.Max(50, baseItem.MinFactoryLength);
                        InsertMaxBlockLength = baseItem.Length;
                        InsertLengthStep = baseItem.LengthStep > 0 ? baseItem.LengthStep : 100;
                        InsertBlockLength = Math.Clamp(InsertBlockLength, InsertMinBlockLength, InsertMaxBlockLength);
                    }
                    else
                    {
                        // Without on-site cutting, the range spans the shortest to the longest
                        // catalogue length, with a step of 100. The block length resets to the
                        // longest item.
                        InsertMinBlockLength = minLengthItem.AllowOnSiteCutting
                            ? Math.Max(50, minLengthItem.MinCutLength)
                            : minLengthItem.Length;
                        InsertMaxBlockLength = maxLengthItem.Length;
                        InsertLengthStep = 100;
                        InsertBlockLength = maxLengthItem.Length;
                    }
                }
                return;
            }

            if (InsertIsCorner)
            {
                // A corner with no matching catalogue items still gets cut parameters, computed
                // without an item.
                ApplyCornerOptionsForWidthAndMark(null);
                return;
            }

            // Without catalogue items, Type2 marks use the Ralmebex length with a 50 mm step and reset
            // to full length. Other marks are clamped to the regular block length with a 100 mm
            // step.
            if (categoryMark.StartsWith(ProjectConstants.Type2, StringComparison.OrdinalIgnoreCase))
            {
                InsertMinBlockLength = ProjectConstants.MinCutLength;
                InsertMaxBlockLength = ProjectConstants.RalmebexBlockLength;
                InsertLengthStep = 50;
                InsertBlockLength = ProjectConstants.RalmebexBlockLength;
            }
            else
            {
                InsertMinBlockLength = ProjectConstants.MinCutLength;
                InsertMaxBlockLength = ProjectConstants.RegularBlockLength;
                InsertLengthStep = 100;
                InsertBlockLength = Math.Clamp(InsertBlockLength, InsertMinBlockLength, InsertMaxBlockLength);
            }
        }

        /// <summary>
        /// Помечает проект как изменённый.
        /// </summary>
        public void MarkAsModified() => IsModified = true;

        /// <summary>
        /// Сохраняет текущее состояние проекта в стек Undo перед критическим изменением.
        /// </summary>
        public void SaveStateForUndo()
        {
            // Takes an undo snapshot of the current project. With no project loaded it does
            // nothing. Call it before mutating the project so the snapshot holds the earlier
            // state.
            if (CurrentProject != null)
            {
                _undoRedoManager.SaveState(CurrentProject);
            }
        }

        /// <summary>
        /// Универсальный метод для принудительного обновления 3D-сцены.
        /// </summary>
        public void Refresh3DScene()
        {
            // The refresh raises the CurrentProject change once (the reference is unchanged), so
            // bindings and the views re-read the project once.
            RefreshLayoutsAndSpecifications(true);
        }

        public Guid GetContourPlaneId(ContourModel? contour)
        {
            // Returns the contour's own plane when set. Otherwise it takes the plane of the first
            // line that has one and writes it back onto the contour. Failing that, it returns the
            // project's first plane, or Guid.Empty.
            if (contour == null) return Guid.Empty;

            if (contour.PlaneId != Guid.Empty) return contour.PlaneId;

            var firstLine = contour.Lines?.FirstOrDefault(l => l.PlaneId != Guid.Empty);
            if (firstLine != null)
            {
                contour.PlaneId = firstLine.PlaneId;
                contour.Plane = firstLine.Plane;
                return contour.PlaneId;
            }

            return CurrentProject?.Planes.FirstOrDefault()?.Id ?? Guid.Empty;
        }

        public void CreateNodeAt(double x, double y)
        {
            // Coordinates are rounded to 0.1 before the node is added to the active plane. The
            // select tool is then executed after the node is placed.
            if (ActivePlane == null) return; // Защита от фантомных узлов

            var newNode = new NodeModel
            {
                X = Math.Round(x, 1),
                Y = Math.Round(y, 1),
                PlaneId = ActivePlane.Id,
                Plane = ActivePlane
            };
            CurrentProject.Nodes.Add(newNode);
            MarkAsModified();
            SelectToolCommand.Execute(null);
        }

        public void TryAddLineToContour(LineModel clickedLine)
        {
            // Clicking a line toggles its membership: the line is removed if it is already in the
            // contour and added otherwise.
            if (!IsContourBuildModeActive || clickedLine == null) return;

            if (SelectedItem is ContourModel contour)
            {
                // A contour with no plane adopts the plane of the clicked line. Lines without a
                // plane are accepted into any contour.
                if (contour.PlaneId == Guid.Empty && clickedLine.PlaneId != Guid.Empty)
                {
                    contour.PlaneId = clickedLine.PlaneId;
                    contour.Plane = clickedLine.Plane;
                }
                else if (contour.PlaneId != Guid.Empty && clickedLine.PlaneId != Guid.Empty && contour.PlaneId != clickedLine.PlaneId)
                {
                    // Нельзя объединять линии с разных плоскостей в один контур
                    return;
                }

                SaveStateForUndo();
                if (contour.Lines.Remove(clickedLine)) { }
                else contour.Lines.Add(clickedLine);

                // Closure is re-evaluated after every toggle. A closed contour ends build mode
                // further down.
                contour.ValidateClosure();

                if (contour.Lines.Count > 0)
                {
                    // The intersection check only warns the user. The toggled line stays in the
                    // contour.
                    var intersectedContour = CurrentProject?.Contours.FirstOrDefault(c => c != contour && c.IsIntersectsWith(contour));
                    if (intersectedContour != null)
                    {
                        MessageBox.Show(
                            $"Обнаружено пересечение со стеной '{intersectedContour.Name}'.\nПересекающиеся стены создают излишние блоки и ведут к нарушению геометрии.",
                            "Внимание: пересечение стен",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                MarkAsModified();

                if (contour.IsClosed) IsContourBuildModeActive = false;
                // Layouts and specifications are refreshed after every accepted toggle, whether or
                // not the contour is closed.
                RefreshLayoutsAndSpecifications(true);
            }
        }

        /// <summary>
        /// Поворачивает существующий блок на 90 градусов.
        /// </summary>
        public void RotateBlock(BlockModel? block)
        {
            // Rotating a block turns off auto rebuild, takes an undo snapshot, locks the block and
            // adds it once to CustomBlocks before changing its geometry.
            if (block == null || CurrentProject == null) return;
            IsAutoRebuild = false; SaveStateForUndo(); block.IsLocked = true;
            if (!CurrentProject.CustomBlocks.Contains(block)) CurrentProject.CustomBlocks.Add(block);
            var dims = CornerCutService.GetBlockLocalSizeXY(block); 
            double w = dims.SizeX; 
            double l = dims.SizeY;
            double angleRad = block.RotationZ * Math.PI / 180.0;
            // (dx, dy) is the half-size vector (w/2, l/2) rotated by the current angle, which is
            // the offset from Position to the block centre. Shifting Position by (dx + dy, dy −
            // dx) keeps that centre fixed after a +90° turn. For w = 400, l = 1200 at 0°, dx = 200
            // and dy = 600, so Position moves by (800, 400).
            double dx = (w / 2.0) * Math.Cos(angleRad) - (l / 2.0) * Math.Sin(angleRad);
            double dy = (w / 2.0) * Math.Sin(angleRad) + (l / 2.0) * Math.Cos(angleRad);
            block.Position = new Point3D(Math.Round(block.Position.X + dx + dy, 2), Math.Round(block.Position.Y + dy - dx, 2), block.Position.Z);
            // A single subtraction keeps the angle below 360 when it starts in [0, 360), so 270
            // becomes 0.
            block.RotationZ += 90; if (block.RotationZ >= 360) block.RotationZ -= 360;
            // After rotating, the block is reattached to the nearest wall and plane, then the
            // project is marked modified and the scene is refreshed.
            CornerCutService.AttachBlockToNearestWallAndPlane(block, CurrentProject);
            MarkAsModified(); Refresh3DScene();
        }

        public void SyncLineWithContours(LineModel updatedLine)
        {
            // Every contour entry with the same Id but a different instance is replaced by the
            // updated line, across all contours.
            if (CurrentProject?.Contours == null || updatedLine == null) return;
            bool foundInContour = false;
            foreach (var c in CurrentProject.Contours)
            {
                if (c.Lines == null) continue;
                for (int i = 0; i < c.Lines.Count; i++)
                {
                    if (c.Lines[i].Id == updatedLine.Id)
                    {
                        if (!ReferenceEquals(c.Lines[i], updatedLine)) c.Lines[i] = updatedLine;
                        foundInContour = true;
                    }
                }
            }
            // A line used by a contour triggers a rebuild or a scene refresh, depending on
            // IsAutoRebuild. A free balcony railing line only refreshes the scene. Any other line
            // changes nothing.
            if (foundInContour)
            {
                if (IsAutoRebuild) RebuildLayout(); else Refresh3DScene();
            }
            else if (updatedLine.IsBalconyRailing)
            {
                Refresh3DScene();
            }
        }
    }
}
