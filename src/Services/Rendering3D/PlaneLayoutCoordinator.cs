/*
 * Finds Ralmebex masonry walls whose height does not line up with the tallest wall on the same
 * plane and, after one Yes/No message box, adds a leveling course to them; it also positions
 * blocks on their plane and course heights and offers small plane and course queries. The offer
 * pass merges project and contour lines, deduplicates them by Id, groups them by PlaneId, and
 * looks up fitting course heights in the block catalog. On Yes, every copy of a changed line is
 * updated and the project recalculates its elevations. On No, each offer's signature goes into a
 * static map so the same offer is not shown again. ResolveLinks runs before any plane or link data
 * is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Models;
using DaltaZo.Services;

namespace DaltaZo.Services.Rendering3D
{
    public static class PlaneLayoutCoordinator
    {
        public static void PrepareProjectPlanes(ProjectDocument project)
        {
            // A null project is ignored. Otherwise only the project's links are resolved; nothing
            // else is prepared here.
            if (project == null) return;
            project.ResolveLinks();
        }

        /// <summary>
        /// Maps a line Id to the signature of the offer the user declined. Being static, it lasts
        /// for the life of the process and is shared by every project. An entry is removed when its
        /// offer is accepted, and the whole map is cleared when the feature switch is off.
        /// </summary>
        private static readonly Dictionary<Guid, string> _dismissedRalmebexLevelingOffers = new();

        /// <summary>
        /// Holds one pending offer. Signature is the key compared against the dismissed map; the
        /// other fields feed the message text and the values written back on acceptance.
        /// </summary>
        private readonly record struct RalmebexLevelingOffer(
            LineModel Line,
            string WallLabel,
            string PlaneName,
            double CurrentHeight,
            double TargetHeight,
            int NewCourseCount,
            double LevelingHeight,
            string SuggestedBlockName,
            string Signature);

        /// <summary>
        /// Returns true only when the user accepted and at least one line was changed. Every other
        /// path, including declining, returns false.
        /// </summary>
        public static bool PromptAndApplyRalmebexHeightLevelingCoursesIfNeeded(ProjectDocument project)
        {
            if (project == null) return false;

            // With the switch off, all remembered dismissals are dropped, so turning it back on
            // shows every offer again.
            if (!ProjectConstants.OfferRalmebexHeightLevelingCourse)
            {
                _dismissedRalmebexLevelingOffers.Clear();
                return false;
            }

            project.ResolveLinks();
            var wallMarksMap = ProjectWarehouse.BuildWallMarksMap(project);

            // Lines from project.Lines come before contour lines, and only the first object seen
            // for each Id is kept.
            var walls = GetAllContinuousWallLines(project)
                .Where(l => !l.IsAuxiliary && l.IsMasonryWall)
                .ToList();

            // There has to be a taller wall to level against, so one wall overall, or one wall on
            // a plane (checked below), gives no offer.
            if (walls.Count < 2)
                return false;

            // ToDictionary throws if two planes share an Id.
            var planesById = project.Planes?.ToDictionary(p => p.Id) ?? new();
            var selectedPlane = project.GetActivePlane();

            var offers = new List<RalmebexLevelingOffer>();

            foreach (var planeGroup in walls.GroupBy(w => w.PlaneId))
            {
                var planeWalls = planeGroup.ToList();
                if (planeWalls.Count < 2)
                    continue;

                // The target is the tallest MegaBlock wall on the plane when there is one,
                // otherwise the tallest wall of any system. Example: MegaBlock at 2900 and
                // Ralmebex at 3000 gives a target of 2900.
                var megaBlockWalls = planeWalls.Where(l => l.BlockSystem == WallBlockSystem.MegaBlock).ToList();
                double tallestHeight = megaBlockWalls.Count > 0
                    ? megaBlockWalls.Max(l => l.Height)
                    : planeWalls.Max(l => l.Height);

                if (tallestHeight <= 1.0)
                    continue;

                // The plane name falls back to the active plane's name and then to a fixed label.
                // It is used only in the message.
                var planeName = planesById.TryGetValue(planeGroup.Key, out var plane)
                    ? plane.Name
                    : selectedPlane?.Name ?? "Текущий";

                foreach (var line in planeWalls)
                {
                    if (line.BlockSystem != WallBlockSystem.Ralmebex)
                        continue;

                    if (line.HasRalmebexHeightLevelingCourse)
                        continue;

                    // Heights are compared with a 1 mm tolerance throughout, so a wall within 1 mm
                    // of the target is treated as already level.
                    if (Math.Abs(line.Height - tallestHeight) < 1.0)
                        continue;

                    double unitHeight = line.UnitCourseHeight;
                    double topHeight = line.TopCourseHeight;

                    if (unitHeight <= 1.0)
                        continue;

                    // Walls 250 or thicker subtract the top course before the divisibility test;
                    // thinner walls test the whole target. The same 250 threshold picks the hint
                    // text below.
                    double remainder = line.Thickness >= 250
                        ? tallestHeight - topHeight
                        : tallestHeight;

                    // Skips walls whose courses already divide the target. Example: target 3000,
                    // top 200, unit 250 gives 2800 % 250 = 50, so the wall goes on; a remainder of
                    // 2750 would give 0 and skip it.
                    if (remainder >= 0 && Math.Abs(remainder % unitHeight) < 1.0)
                        continue;

                    var availableHeights = GetSortedHeightSuggestions(line.Thickness, unitHeight);
                    if (availableHeights.Count == 0)
                        continue;

                    // Only one of these is positive: gapToTarget when the wall is lower than the
                    // target, overshoot when it is higher.
                    double gapToTarget = Math.Round(tallestHeight - line.Height, 1);
                    double overshoot = Math.Round(line.Height - tallestHeight, 1);

                    int newCourseCount = 0;
                    double levelingHeight = 0.0;
                    string suggestedBlockName = string.Empty;

                    // A wall short by less than one unit gets one extra course of the gap's
                    // height. Example: height 2800, target 2900, unit 250 gives gap 100, so a
                    // suggested height within 1 mm of 100 makes CourseCount + 1.
                    if (gapToTarget > 1.0 && gapToTarget < unitHeight - 1.0)
                    {
                        var match = availableHeights.FirstOrDefault(c => Math.Abs(c.height - gapToTarget) <= 1.0);
                        // FirstOrDefault on the tuple list gives (0, null) when nothing matches,
                        // and this height test is how that case is detected.
                        if (match.height > 1.0)
                        {
                            newCourseCount = line.CourseCount + 1;
                            levelingHeight = match.height;
                            suggestedBlockName = match.name;
                        }
                    }
                    else if (overshoot > 1.0 && overshoot < unitHeight - 1.0 && line.CourseCount >= 2)
                    {
                        // A wall taller than the target keeps its course count, and one course is
                        // replaced by a shorter one of unit minus overshoot. Example: height 3000,
                        // target 2900, unit 250 gives overshoot 100 and lowGap 150. At least two
                        // courses are required.
                        double lowGap = Math.Round(unitHeight - overshoot, 1);
                        var matchLow = availableHeights.FirstOrDefault(c => Math.Abs(c.height - lowGap) <= 1.0);
                        if (matchLow.height > 1.0)
                        {
                            newCourseCount = line.CourseCount;
                            levelingHeight = matchLow.height;
                            suggestedBlockName = matchLow.name;
                        }
                    }

                    // Reached with levelingHeight 0 when neither branch found a matching catalog
                    // height.
                    if (levelingHeight <= 1.0 || newCourseCount < 2) continue;

                    // The signature joins every input that shaped the offer. If any of them
                    // changes, a dismissed offer is shown again.
                    var signature = $"{line.CourseCount}|{unitHeight}|{topHeight}|{line.Thickness}|{tallestHeight}|{levelingHeight}";
                    if (_dismissedRalmebexLevelingOffers.TryGetValue(line.Id, out var dismissedSig) && dismissedSig == signature)
                        continue;

                    // The wall mark from the warehouse map is preferred; otherwise the label is
                    // built from the line length rounded to whole units.
                    var wallLabel = wallMarksMap.TryGetValue(line.Id, out var lap) && !string.IsNullOrWhiteSpace(lap)
                        ? lap
                        : $"Стена {line.Length:0}";

                    offers.Add(new RalmebexLevelingOffer(
                        line,
                        wallLabel,
                        planeName,
                        line.Height,
                        tallestHeight,
                        newCourseCount,
                        levelingHeight,
                        suggestedBlockName,
                        signature));
                }
            }

            if (offers.Count == 0)
                return false;

            // All offers across all planes are put into a single message, so the answer below
            // covers every one of them at once.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("В проекте обнаружены разноуровневые плоскости:");
            sb.AppendLine();

            foreach (var o in offers)
            {
                string item77Hint = o.Line.Thickness >= 250
                    ? "✅ Услада 7.7 (дополнительные консольные элементы не требуются)"
                    : "⚠ Услада 7.7 (100 мм) не предусмотрена, для её замены требуется дополнительный консоль с 3-мя положительными пазосоставными";

                sb.AppendLine($"• Стена: {o.WallLabel} (плоскость: {o.PlaneName}), текущая высота: {o.CurrentHeight:0.0} мм, целевая: {o.TargetHeight:0.0} мм.");
                sb.AppendLine($"  Рекомендуем выравнивающий ряд высотой {o.LevelingHeight:0.0} мм: {o.SuggestedBlockName} {item77Hint}, укладка новых рядов до {o.TargetHeight:0.0} мм: {o.NewCourseCount} рядов кладки.");
            }

            sb.AppendLine();
            sb.Append("Изменить количество рядов и добавить выравнивающий ряд в В.Е.Д.? (да/нет)");

            // Yes applies every offer. Any other result, including closing the box, is treated as
            // declining them all.
            if (MessageBox.Show(sb.ToString(), "Строить с выравнивающим рядом?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                foreach (var o in offers)
                {
                    // Each line is changed first and its copies are synced next; elevations are
                    // recalculated once, after all lines hold their new values.
                    _dismissedRalmebexLevelingOffers.Remove(o.Line.Id);
                    o.Line.CourseCount = o.NewCourseCount;
                    o.Line.RalmebexHeightLevelingCourseHeight = o.LevelingHeight;
                    ApplySteppedCourseCountForLink(project, o.Line);
                }

                project.RecalculatePlaneElevationsAndLeveling();
                return true;
            }

            // Stores each signature so the same offers stay hidden until their inputs change.
            foreach (var o in offers)
            {
                _dismissedRalmebexLevelingOffers[o.Line.Id] = o.Signature;
            }

            return false;
        }

        /// <summary>
        /// Builds a map from height, rounded to 0.1, to a label, then returns it sorted ascending,
        /// so the caller's FirstOrDefault picks the lowest height within tolerance. Catalog
        /// side-course heights are added first and win on equal keys. Active regular, non-lintel
        /// Ralmebex wall items are added next: standing upright when their width equals the
        /// thickness, or laid flat when allowed and their height equals the thickness, in which
        /// case their width becomes the course height.
        /// </summary>
        private static List<(double height, string name)> GetSortedHeightSuggestions(double thickness, double currentUnit)
        {
            var catalog = BlockCatalogService.Instance;
            var suggestions = new Dictionary<double, string>();

            foreach (var std in catalog.GetAvailableRalmebexSideCourseHeights(thickness))
            {
                // A height equal to the current unit cannot level anything, so it is excluded.
                if (std <= 1.0 || Math.Abs(std - currentUnit) < 1.0)
                    continue;

                var item = catalog.ResolveCatalogItemForGenerator(
                    WallBlockSystem.Ralmebex,
                    thickness,
                    BlockRole.Wall,
                    BlockShapeType.Regular,
                    isReinforcedLintel: false,
                    preferredCourseHeight: std);

                // Without a resolved catalog item, the label is built from the standard block
                // length, the thickness and the height.
                var label = item == null
                    ? $"Услада 7.7 ({ProjectConstants.RalmebexBlockLength:0.0}x{thickness:0.0}x{std:0.0})"
                    : $"{item.MarkPrefix} {item.Length:0.0}x{item.Height:0.0}x{item.Width:0.0}";

                // Plain assignment, so a later side-course height that rounds to the same key
                // replaces the earlier label.
                suggestions[Math.Round(std, 1)] = label;
            }

            foreach (var item in catalog.GetActiveItems())
            {
                if (item.BlockSystem != WallBlockSystem.Ralmebex || 
                    item.IsReinforcedLintel || 
                    item.Role != BlockRole.Wall ||
                    item.Shape != BlockShapeType.Regular)
                    continue;

                if (Math.Abs(item.Width - thickness) < 1.0 && Math.Abs(item.Height - currentUnit) > 1.0)
                {
                    double h = Math.Round(item.Height, 1);
                    // Items never overwrite a label already present, whether from side courses or
                    // from an earlier item.
                    if (!suggestions.ContainsKey(h))
                    {
                        suggestions[h] = $"{item.MarkPrefix} {item.Length:0.0}x{item.Height:0.0}x{item.Width:0.0}";
                    }
                }
                else if (item.AllowLayOnSide && Math.Abs(item.Height - thickness) < 1.0 && Math.Abs(item.Width - currentUnit) > 1.0)
                {
                    double w = Math.Round(item.Width, 1);
                    if (!suggestions.ContainsKey(w))
                    {
                        suggestions[w] = $"{item.MarkPrefix} {item.Length:0.0}x{item.Height:0.0}x{item.Width:0.0} (плашмя)";
                    }
                }
            }

            return suggestions
                .OrderBy(kv => kv.Key)
                .Select(kv => (kv.Key, kv.Value))
                .ToList();
        }

        /// <summary>
        /// The same wall can exist as separate objects sharing one Id, in project.Lines and in
        /// contours. Only the first of them was collected and changed, so the others are given the
        /// same course count and leveling height here.
        /// </summary>
        private static void ApplySteppedCourseCountForLink(ProjectDocument project, LineModel targetLine)
        {
            if (project.Lines != null)
            {
                foreach (var line in project.Lines.Where(l => l.Id == targetLine.Id && !ReferenceEquals(l, targetLine)))
                {
                    line.CourseCount = targetLine.CourseCount;
                    line.RalmebexHeightLevelingCourseHeight = targetLine.RalmebexHeightLevelingCourseHeight;
                }
            }

            if (project.Contours != null)
            {
                foreach (var contour in project.Contours)
                {
                    if (contour.Lines != null)
                    {
                        foreach (var line in contour.Lines.Where(l => l.Id == targetLine.Id && !ReferenceEquals(l, targetLine)))
                        {
                            line.CourseCount = targetLine.CourseCount;
                            line.RalmebexHeightLevelingCourseHeight = targetLine.RalmebexHeightLevelingCourseHeight;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns at most one object per Id, with project-level lines taking precedence over
        /// contour lines. Null entries are skipped.
        /// </summary>
        private static List<LineModel> GetAllContinuousWallLines(ProjectDocument project)
        {
            var lines = new List<LineModel>();
            var seenLineIds = new HashSet<Guid>();

            if (project.Lines != null)
            {
                foreach (var l in project.Lines)
                {
                    if (l != null && seenLineIds.Add(l.Id))
                    {
                        lines.Add(l);
                    }
                }
            }

            if (project.Contours != null)
            {
                foreach (var contour in project.Contours)
                {
                    if (contour.Lines != null)
                    {
                        foreach (var l in contour.Lines)
                        {
                            if (l != null && seenLineIds.Add(l.Id))
                            {
                                lines.Add(l);
                            }
                        }
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Orders contours by the BaseElevationZ of their first line; a contour with no lines sorts
        /// as elevation 0. OrderBy is stable, so contours at equal elevation keep their input
        /// order.
        /// </summary>
        public static List<ContourModel> SortContoursByPlaneElevation(IEnumerable<ContourModel> contours)
        {
            if (contours == null) return new List<ContourModel>();

            return contours
                .OrderBy(c => c.Lines.FirstOrDefault()?.BaseElevationZ ?? 0.0)
                .ToList();
        }

        /// <summary>
        /// Plane Ids are compared only when both are set. If either is empty, the block is treated
        /// as being on the same plane.
        /// </summary>
        public static bool IsLockedBlockOnSamePlane(BlockModel lockedBlock, LineModel line)
        {
            if (lockedBlock == null || line == null) return false;

            if (lockedBlock.PlaneId != Guid.Empty && line.PlaneId != Guid.Empty)
            {
                return lockedBlock.PlaneId == line.PlaneId;
            }

            return true;
        }

        /// <summary>
        /// Balcony railing lines never count as Ralmebex, whatever their course systems are.
        /// </summary>
        public static bool IsRalmebexCourse(LineModel line, int courseIndex)
        {
            if (line == null || line.IsBalconyRailing)
                return false;

            return line.GetCourseBlockSystem(courseIndex) == WallBlockSystem.Ralmebex;
        }

        /// <summary>
        /// A masonry line counts when its main system is Ralmebex or when it has a leveling course,
        /// even if the rest of the wall uses another system.
        /// </summary>
        public static bool HasAnyRalmebexCourses(IEnumerable<LineModel> lines)
        {
            if (lines == null) return false;
            return lines.Any(l => l.IsMasonryWall && (l.BlockSystem == WallBlockSystem.Ralmebex || l.HasRalmebexLevelingCourse));
        }

        /// <summary>
        /// Uses the first masonry line, or else the first line, as the reference. reverseParity
        /// adds one, which flips odd and even course indices.
        /// </summary>
        public static int GetTraversalCourseIndex(ContourModel contour, int courseIndex, bool reverseParity)
        {
            var firstLine = contour?.Lines.FirstOrDefault(l => l != null && l.IsMasonryWall) 
                         ?? contour?.Lines.FirstOrDefault();
            
            int steppedAbsoluteIndex = GetSteppedAbsoluteCourseIndex(firstLine, courseIndex);
            
            return reverseParity ? steppedAbsoluteIndex + 1 : steppedAbsoluteIndex;
        }

        /// <summary>
        /// On stepped-level planes, the course index becomes an absolute index counted from Z = 0.
        /// Example: absolute bottom 1500 with unit 250 gives 6. Other planes return the index
        /// unchanged.
        /// </summary>
        private static int GetSteppedAbsoluteCourseIndex(LineModel? line, int courseIndex)
        {
            if (line == null) return courseIndex;
            if (line.Plane == null || line.Plane.RelationMode != PlaneRelationMode.SteppedLevel)
                return courseIndex;

            double courseH = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : ProjectConstants.CourseHeight;
            return (int)Math.Round(line.GetCourseAbsoluteBottomZ(courseIndex) / courseH);
        }

        /// <summary>
        /// If two lines share an Id, the last one wins. Locked blocks, and blocks whose parent line
        /// is not in the list, are left untouched.
        /// </summary>
        public static void ApplyPlaneAndCourseElevations(List<BlockModel> blocks, List<LineModel> allLines)
        {
            if (blocks == null || blocks.Count == 0 || allLines == null || allLines.Count == 0) return;

            var lineLookup = new Dictionary<Guid, LineModel>();
            foreach (var line in allLines)
            {
                lineLookup[line.Id] = line;
            }

            foreach (var block in blocks)
            {
                if (block.IsLocked) continue;

                if (lineLookup.TryGetValue(block.ParentLineId, out var line))
                {
                    ApplyElevationForBlock(block, line);
                }
            }
        }

        /// <summary>
        /// Copies the plane Id from the line and then handles the two cases. A leveling-course
        /// block is rebuilt at its course bottom. Any other block keeps its offset within its
        /// course, re-based onto the absolute course bottom.
        /// </summary>
        private static void ApplyElevationForBlock(BlockModel block, LineModel line)
        {
            int courseIdx = block.CourseIndex;
            double courseAbsoluteBottomZ = line.GetCourseAbsoluteBottomZ(courseIdx);
            double courseHeight = line.GetCourseHeight(courseIdx);
            
            // Course 0 is the RALMEBEX leveling course whenever the line has one.
            bool isRalmebexLevelingBlock = courseIdx == 0 && line.HasRalmebexLevelingCourse;

            block.PlaneId = line.PlaneId;

            if (isRalmebexLevelingBlock)
            {
                // A leveling block always becomes Ralmebex, takes its course's height, gets flat
                // cut ends, and sits exactly on the course bottom.
                block.BlockSystem = WallBlockSystem.Ralmebex;
                block.Height = courseHeight;
                block.LeftEdge = EdgeTopology.FlatCut;
                block.RightEdge = EdgeTopology.FlatCut;
                block.Position = new Point3D(block.Position.X, block.Position.Y, courseAbsoluteBottomZ);

                // The catalog id changes only when a match is found; otherwise the previous id
                // stays.
                var matched = BlockCatalogService.Instance.MatchBlockModel(block);
                if (matched != null)
                {
                    block.CatalogItemId = matched.Id;
                }

                var levelingNote = $"ВЫР.РЯД Услада 7.7 {courseHeight:0.0}";
                // The leveling note is appended only if neither marker is already in the note, so
                // running this again does not repeat it.
                if (string.IsNullOrWhiteSpace(block.Note))
                {
                    block.Note = levelingNote;
                }
                else if (!block.Note.Contains("ВЫР.РЯД", StringComparison.OrdinalIgnoreCase) &&
                         !block.Note.Contains("выравнивающий ряд", StringComparison.OrdinalIgnoreCase))
                {
                    block.Note = block.Note + "; " + levelingNote;
                }
            }
            else
            {
                // A GOST wall block directly above a leveling course becomes a starter block.
                if (courseIdx == 1 && line.HasRalmebexLevelingCourse && block.BlockSystem == WallBlockSystem.Gost &&
                    block.Role == BlockRole.Wall)
                {
                    block.Role = BlockRole.Starter;
                }

                // The unit height falls back to the line's unit height, then to the Ralmebex or
                // standard course constant. It only sets the tolerance window below.
                double unitHeight = courseHeight > 0 ? courseHeight :
                                    (line.UnitCourseHeight > 0 ? line.UnitCourseHeight :
                                    (block.IsRalmebex ? ProjectConstants.RalmebexCourseHeight : ProjectConstants.CourseHeight));

                double localBottomZ = line.GetCourseLocalBottomZ(courseIdx);

                double targetZoffset = 0.0;
                // Keeps the block's offset within its course. Z is local on the first pass and
                // already absolute on a later pass; of the readings that fit the course, the
                // smaller offset wins, so the plane elevation is applied once. Anything farther
                // away snaps to the course bottom.
                // Example: local bottom 400, absolute 1400, Z 450, unit 200 gives an offset of 50
                // and a new Z of 1450.
                double absOffset = block.Position.Z - courseAbsoluteBottomZ;
                double localOffset = block.Position.Z - localBottomZ;
                // The absolute reading must sit at or above the course bottom, within 0.5. The
                // local reading may fall on either side of the local bottom.
                bool absFits = absOffset > -0.5 && absOffset < (unitHeight - 0.5);
                bool localFits = Math.Abs(localOffset) < (unitHeight - 0.5);
                if (absFits && (!localFits || Math.Abs(absOffset) <= Math.Abs(localOffset)))
                {
                    targetZoffset = absOffset;
                }
                else if (localFits)
                {
                    targetZoffset = localOffset;
                }

                // When neither reading fits, the offset stays 0 and the block lands on the course
                // bottom; Z is rounded to 0.1.
                block.Position = new Point3D(block.Position.X, block.Position.Y, Math.Round(courseAbsoluteBottomZ + targetZoffset, 1));
            }
        }
    }
}
