/*
 * Sizes corner blocks cut from a factory length, places them in a project, links point blocks to
 * the nearest wall line and floor plane, and feeds their offcuts into a warehouse.
 * CalculateParameters and SnapCutLength fix the allowed cut range on a 50 mm grid.
 * CreateInsertedCornerBlock uses that range, builds the note, then calls
 * AttachBlockToNearestWallAndPlane. Attachment measures from the block's 2D center to each
 * straight or arc line, shifted by the wall's alignment offset, and keeps the closest line within
 * a search radius. The warehouse methods attach unlinked blocks first so offcuts carry the right
 * wall, course and plane, and SyncWarehouseOffcutsNow rebuilds the view model's stock from the
 * final blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;
using DaltaZo.Services.Rendering3D;
using DaltaZo.ViewModels;

namespace DaltaZo.Services
{
    public static class CornerCutService
    {
        /// <summary>
        /// Grid step for cut lengths. AttachBlockToNearestWallAndPlane also reuses it as the
        /// vertical tolerance above and below a wall.
        /// </summary>
        public const double CutStepMm = 50.0;
        /// <summary>
        /// ExtractCustomCommentOnly matches this case-insensitively, and the \d+ lets any
        /// millimetre count match.
        /// </summary>
        private const string TenonCutNotePattern = @"подрезка блока на \d+мм со стороны шипа";

        /// <summary>
        /// Derives the factory length, the minimum and maximum cut and a suggested cut, all on the
        /// CutStepMm grid. Example with a catalog item of length 600, MinCutLength 250 and
        /// blockWidth 300: minCut = ceil(300/50)*50 = 300, maxCut = floor(550/50)*50 = 550,
        /// suggested = clamp(600-200, 300, 550) = 400.
        /// </summary>
        public static CornerCutParameters CalculateParameters(int blockWidth, BlockCatalogItem? catalogItem = null)
        {
            // A zero or negative width falls back to the default wall thickness, which then also
            // drives the 400 mm threshold below.
            var wallThickness = blockWidth > 0 ? blockWidth : ProjectConstants.DefaultWallThickness;
            // The catalog length wins when it is positive; otherwise the corner length is chosen
            // by wall thickness, with 400 and up taking the 400 constant.
            double factory = catalogItem != null && catalogItem.Length > 0 ? Math.Round(catalogItem.Length) : (wallThickness >= 400 ? ProjectConstants.CornerBlockLength400 : ProjectConstants.CornerBlockLength300);
            // The minimum cut is never below the wall thickness and is rounded up to the next 50
            // mm step.
            double minCut = Math.Ceiling(Math.Max(wallThickness, catalogItem != null && catalogItem.MinCutLength > 0 ? catalogItem.MinCutLength : ProjectConstants.MinCutLength) / CutStepMm) * CutStepMm;
            // The maximum leaves at least one 50 mm step trimmed off the factory length, rounded
            // down.
            double maxCut = Math.Floor((factory - CutStepMm) / CutStepMm) * CutStepMm;
            // A short factory block can make the range empty. Pinning maxCut to minCut keeps
            // Math.Clamp from throwing, since it rejects a min greater than its max.
            if (maxCut < minCut) maxCut = minCut;

            // Suggests a 200 mm trim, kept inside the allowed range.
            double suggested = Math.Clamp(factory - 200, minCut, maxCut);
            suggested = SnapCutLength(suggested, minCut, maxCut);
            return new CornerCutParameters(factory, minCut, maxCut, CutStepMm, suggested);
        }

        /// <summary>
        /// Rounds to the nearest 50 mm and clamps to the range, so 437 becomes 450. Math.Round uses
        /// banker's rounding, so 425 (8.5 steps) becomes 400 and 475 (9.5 steps) becomes 500.
        /// </summary>
        public static double SnapCutLength(double requestedLength, double minLength, double maxLength)
        {
            // A collapsed or inverted range returns the minimum instead of calling Clamp, which
            // would throw when the max is below the min.
            if (maxLength <= minLength) return minLength;
            return Math.Clamp(Math.Round(requestedLength / CutStepMm) * CutStepMm, minLength, maxLength);
        }

        /// <summary>
        /// Возвращает истинные габаритные размеры блока относительно его локального центра.
        /// [SizeX, SizeY]. Ориентация блока через RotationZ вращает их в глобальном пространстве.
        /// </summary>
        public static (double SizeX, double SizeY) GetBlockLocalSizeXY(BlockModel block)
        {
            // A zero or negative length or width is replaced by half a regular block length or the
            // default wall thickness.
            double L = block.Length > 0 ? block.Length : ProjectConstants.RegularBlockLength / 2.0;
            double W = block.Width > 0 ? block.Width : ProjectConstants.DefaultWallThickness;

            // Обычная прямая плита (RalmebexStandardFlat): Длина вдоль оси X (SizeX = L), Толщина вдоль оси Y (SizeY = W)
            if (block.Shape == BlockShapeType.RalmebexStandardFlat)
            {
                return (SizeX: L, SizeY: W);
            }
            
            // Чашка / Угловая подрезка: Длина вдоль оси Y! (SizeX = W, SizeY = L)
            return (SizeX: W, SizeY: L);
        }

        /// <summary>
        /// Joins an automatic offcut note with the user's own text. With factory 600 and actual 400
        /// the offcut is 200 and the result is "~200мм"; with user text "X" it becomes "~200мм |
        /// X". An offcut under 1 mm after rounding gives no automatic part, and null is returned
        /// when both parts are empty.
        /// </summary>
        public static string? BuildCornerNote(double factoryLength, double actualLength, string? userComment)
        {
            double offcutLength = Math.Round(factoryLength - actualLength);
            string? autoCutNote = offcutLength >= 1.0 ? $"~{offcutLength:F0}мм" : null;

            // Strips a tenon-cut template from the user comment so it is not carried into the
            // note.
            string userCommentOnly = ExtractCustomCommentOnly(userComment);
            
            if (!string.IsNullOrEmpty(autoCutNote) && !string.IsNullOrEmpty(userCommentOnly))
            {
                return $"{autoCutNote} | {userCommentOnly}";
            }
            if (!string.IsNullOrEmpty(autoCutNote)) return autoCutNote;
            if (!string.IsNullOrEmpty(userCommentOnly)) return userCommentOnly;
            return null;
        }

        /// <summary>
        /// Returns an empty string, not null, for null or whitespace input, so callers can test the
        /// result with IsNullOrEmpty.
        /// </summary>
        public static string ExtractCustomCommentOnly(string? rawNote)
        {
            if (string.IsNullOrWhiteSpace(rawNote)) return string.Empty;
            // Удаляем шаблонную информацию о подрезке со стороны шипа
            string cleaned = System.Text.RegularExpressions.Regex.Replace(rawNote, TenonCutNotePattern, string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // After the template is removed, leftover separators and spaces at either end are
            // trimmed, so "| note ;" becomes "note".
            return cleaned.Trim().Trim('|', '+', ',', ';', ' ');
        }

        /// <summary>
        /// Создает объект закладного угла без обращения к складу.
        /// Геометрически закрепляет блок на стену и этаж.
        /// </summary>
        public static BlockModel CreateInsertedCornerBlock(
            ProjectDocument project,
            BlockCatalogItem catalogItem,
            string resolvedMarkPrefix,
            BlockRole resolvedRole,
            BlockShapeType resolvedShape,
            int blockWidth,
            double blockHeight,
            double selectedLength,
            bool isCutCorner,
            string? userComment,
            Point3D position,
            double rotationZ)
        {
            // The parameters come from the same catalog item, so the snap below uses its length
            // and minimum cut.
            var parameters = CalculateParameters(blockWidth, catalogItem);
            double factoryLength = parameters.FactoryLength;
            // The caller's cut length is re-snapped to the grid and the range. An uncut corner
            // keeps the full factory length.
            double actualLength = isCutCorner ? SnapCutLength(selectedLength, parameters.MinCutLength, parameters.MaxCutLength) : factoryLength;
            
            double offcutLength = Math.Round(factoryLength - actualLength);
            // The tenon-cut flag is set only for a cut corner that actually loses at least 1 mm.
            bool isTenonCutOffLocal = isCutCorner && offcutLength >= 1.0;

            // Catalog edges take precedence. Without a catalog item, a left corner gets a flat cut
            // on the left, a right corner gets one on the right, and every other side gets a
            // groove.
            var leftEdge = catalogItem?.LeftEdge ?? (resolvedShape == BlockShapeType.CornerLeft ? EdgeTopology.FlatCut : EdgeTopology.Groove);
            var rightEdge = catalogItem?.RightEdge ?? (resolvedShape == BlockShapeType.CornerRight ? EdgeTopology.FlatCut : EdgeTopology.Groove);

            // First course guess from height: Z 750 with height 250 gives course 3, and a zero
            // height gives 0. AttachBlockToNearestWallAndPlane replaces it when a wall line is
            // found.
            int courseIndex = blockHeight > 0.0
                ? Math.Max(0, (int)Math.Round(position.Z / blockHeight))
                : 0;

            // IsLocked is set, which makes RegisterLockedBlockOffcutsInWarehouse register this
            // block's offcut.
            var insertedBlock = new BlockModel
            {
                CatalogItemId = catalogItem?.Id,
                CustomMarkPrefix = resolvedMarkPrefix,
                Position = position,
                BlockSystem = catalogItem?.BlockSystem ?? WallBlockSystem.MegaBlock,
                Width = blockWidth,
                Length = actualLength,
                Height = blockHeight,
                FactoryLength = factoryLength,
                CourseIndex = courseIndex,
                Role = resolvedRole,
                IsReinforced = false,
                Shape = resolvedShape,
                LeftEdge = leftEdge,
                RightEdge = rightEdge,
                RotationZ = rotationZ,
                IsTenonCutOff = isTenonCutOffLocal,
                IsLocked = true,
                Note = BuildCornerNote(factoryLength, actualLength, userComment)
            };

            // Attaching runs after Position, Width, Height and Shape are set, because the search
            // reads them.
            AttachBlockToNearestWallAndPlane(insertedBlock, project);
            return insertedBlock;
        }

        /// <summary>
        /// Автоматическая привязка (attach) точечного блока к ближайшей стене/контуру и этажу.
        /// </summary>
        public static void AttachBlockToNearestWallAndPlane(BlockModel block, ProjectDocument project)
        {
            // Finds the closest eligible wall line to the block's 2D center and copies its line,
            // plane and course onto the block. With no match, only an empty PlaneId is filled from
            // the active plane, and ParentLineId is left as it was.
            if (block == null || project == null) return;

            var allLines = GetAllProjectLines(project);
            // The contour analysis supplies each wall's inward side, which turns the alignment
            // into a signed offset.
            var analysis = ClosedContourAreaService.GetCachedOrAnalyze(project);

            var blockCenter2D = GetBlockCenter2D(block);
            
            LineModel? bestLine = null;
            double minDistance = double.MaxValue;

            foreach (var line in allLines)
            {
                // Railings and lines lacking either node are skipped.
                if (line.IsBalconyRailing || line.StartNode == null || line.EndNode == null) continue;

                double lineZ = line.BaseElevationZ;
                // A line lower than one course is still treated as one course tall for the height
                // test.
                double lineTopZ = lineZ + Math.Max(line.Height, ProjectConstants.CourseHeight);

                // Вертикальный фильтр: блок должен находиться в Z-диапазоне стены
                if (block.Position.Z < lineZ - CutStepMm || block.Position.Z > lineTopZ + CutStepMm) continue;

                int inwardSign = analysis.GetWallInwardSign(line.Id);
                // Exterior shifts the reference by half the thickness along the inward sign, and
                // Interior by half the opposite way. Any other alignment measures from the axis
                // itself.
                double offsetMm = line.Alignment switch
                {
                    BlockAlignment.Exterior => inwardSign * (line.Thickness / 2.0),
                    BlockAlignment.Interior => -inwardSign * (line.Thickness / 2.0),
                    _ => 0.0
                };

                // For a 300 mm block on a 400 mm wall the radius is 550 mm. Lines farther away are
                // ignored, and the radius also limits the arc projection.
                double searchRadius = Math.Max(block.Width, line.Thickness) + 150.0;
                double dist = DistanceToLine(line, blockCenter2D, offsetMm, searchRadius);
                // Strict less-than keeps the first of equally close lines.
                if (dist <= searchRadius && dist < minDistance)
                {
                    minDistance = dist;
                    bestLine = line;
                }
            }

            if (bestLine != null)
            {
                block.ParentLineId = bestLine.Id;
                block.PlaneId = bestLine.PlaneId;
                // The course index is recomputed from the chosen line's courses, overriding any
                // earlier guess.
                block.CourseIndex = ComputeCourseIndex(bestLine, block.Position.Z, block.Height);
            }
            else
            {
                // Фоллбэк: если линия не найдена, привязываем к активному этажу
                if (block.PlaneId == Guid.Empty)
                {
                    block.PlaneId = project.GetActivePlane().Id;
                }
            }
        }

        /// <summary>
        /// For a flat slab with an angled cut, the center is the mean of the first four world
        /// outline points. Otherwise Position is treated as a corner and the half sizes are rotated
        /// by RotationZ in degrees: at 90° with sizes 300 by 600, the center is Position plus
        /// (-300, 150).
        /// </summary>
        private static Point GetBlockCenter2D(BlockModel block)
        {
            if (block.Shape == BlockShapeType.RalmebexStandardFlat && block.HasAngledCut)
            {
                var pts = block.GetWorldOutlinePoints();
                return new Point((pts[0].X + pts[1].X + pts[2].X + pts[3].X) / 4.0, (pts[0].Y + pts[1].Y + pts[2].Y + pts[3].Y) / 4.0);
            }

            var (sX, sY) = GetBlockLocalSizeXY(block);
            double rad = block.RotationZ * Math.PI / 180.0;
            return new Point(
                block.Position.X + sX * 0.5 * Math.Cos(rad) - sY * 0.5 * Math.Sin(rad),
                block.Position.Y + sX * 0.5 * Math.Sin(rad) + sY * 0.5 * Math.Cos(rad)
            );
        }

        /// <summary>
        /// Returns the distance from the point to the line's reference, which is the axis or the
        /// axis shifted by offsetMm. For arcs, the projected distance is compared with the offset.
        /// If the projection fails within radiusLimit, the nearer of the two offset end points is
        /// used instead.
        /// </summary>
        private static double DistanceToLine(LineModel line, Point point, double offsetMm, double radiusLimit)
        {
            if (line.TryGetArcMetrics(out var metrics))
            {
                if (ArcGeometryHelper.TryProjectOntoArc(in metrics, point, radiusLimit, out _, out var arcDist, out _))
                {
                    return Math.Abs(arcDist - offsetMm);
                }
                var p1 = metrics.GetPointAtAngle(metrics.StartAngleRad, offsetMm);
                var p2 = metrics.GetPointAtAngle(metrics.EndAngleRad, offsetMm);
                return Math.Min((point - p1).Length, (point - p2).Length);
            }

            var p1_flat = new Point(line.StartNode.X, line.StartNode.Y);
            var p2_flat = new Point(line.EndNode.X, line.EndNode.Y);
            
            var p1_exact = p1_flat;
            var p2_exact = p2_flat;

            double centerDist = DistanceToSegment(point, p1_exact, p2_exact);
            // Offsets under 1 mm, and segments under 1 mm long, use the axis distance alone.
            if (Math.Abs(offsetMm) < 1.0) return centerDist;

            double dx = p2_exact.X - p1_exact.X;
            double dy = p2_exact.Y - p1_exact.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1.0) return centerDist;

            // (dy, -dx)/len is the right-hand normal of the start-to-end direction. For a line
            // along +X it is (0, -1), so a positive offset moves toward -Y.
            double nx = dy / len;
            double ny = -dx / len;

            var p1o = new Point(p1_exact.X + nx * offsetMm, p1_exact.Y + ny * offsetMm);
            var p2o = new Point(p2_exact.X + nx * offsetMm, p2_exact.Y + ny * offsetMm);

            // The smaller of the axis and offset distances is returned, so a block near either the
            // axis or the aligned face matches.
            return Math.Min(centerDist, DistanceToSegment(point, p1o, p2o));
        }

        /// <summary>
        /// Picks the course whose bottom is nearest the block's Z, accepted only within 65% of the
        /// larger of the unit course height and the block height (162.5 mm for 250). Otherwise, or
        /// when there are no courses, it divides the height above the line base by the unit height
        /// (or the block height), rounds, and clamps at 0.
        /// </summary>
        private static int ComputeCourseIndex(LineModel line, double blockZ, double blockHeight)
        {
            if (line.CourseCount > 0)
            {
                int bestRow = 0;
                double bestDist = double.MaxValue;
                for (int k = 0; k < line.CourseCount; k++)
                {
                    double d = Math.Abs(blockZ - line.GetCourseAbsoluteBottomZ(k));
                    if (d < bestDist)
                    {
                        bestDist = d;
                        bestRow = k;
                    }
                }

                if (bestDist <= Math.Max(line.UnitCourseHeight, blockHeight) * 0.65)
                    return bestRow;
            }

            // For instance, Z 1000 on base 0 with unit height 300 gives round(3.33) = 3.
            double refH = line.UnitCourseHeight > 0 ? line.UnitCourseHeight : blockHeight;
            return refH > 0 ? Math.Max(0, (int)Math.Round((blockZ - line.BaseElevationZ) / refH)) : 0;
        }

        /// <summary>
        /// Первоначальное наполнение динамического склада блоками и обрезками.
        /// Для всех блоков с IsLocked == true регистрирует обрезки и отмечает использованные позиции склада.
        /// </summary>
        public static void RegisterLockedBlockOffcutsInWarehouse(ProjectDocument project, ProjectWarehouse warehouse)
        {
            // Nothing happens without custom blocks or a warehouse.
            if (project?.CustomBlocks == null || warehouse == null) return;

            var wallMarks = ProjectWarehouse.BuildWallMarksMap(project);
            var projectPlaneNames = project.Planes != null ? project.Planes.ToDictionary(p => p.Id) : new Dictionary<Guid, PlaneModel>();
            // Plane name for blocks whose PlaneId is empty or not found among the project planes.
            string currentPlaneName = project.GetActivePlane().Name;

            // Only locked blocks are used, in ascending course order. OrderBy is stable, so blocks
            // on the same course keep their list order.
            var orderedBlocks = project.CustomBlocks.Where(b => b.IsLocked).OrderBy(b => b.CourseIndex).ToList();

            // 1. Сначала регистрируем обрезки от целых блоков (!b.IsOffcut)
            foreach (var block in orderedBlocks.Where(b => !b.IsOffcut))
            {
                // Linking first lets the offcut carry the block's wall and plane.
                if (block.ParentLineId == Guid.Empty) AttachBlockToNearestWallAndPlane(block, project);

                // Angled blocks are rounded up after dropping 0.15 mm, so 399.1 becomes 399 but
                // 399.2 becomes 400; other blocks round to nearest. Blocks of 0.5 mm or less get
                // no offcut.
                double blockActualLen = block.HasAngledCut ? Math.Ceiling(block.Length - 0.15) : Math.Round(block.Length);
                if (blockActualLen <= 0.5) continue;

                double transWidth = Math.Round(block.Width > 0 ? block.Width : ProjectConstants.DefaultWallThickness);
                double transHeight = Math.Round(block.Height > 0 ? block.Height : ProjectConstants.CourseHeight);

                bool isRALMEBEX = block.IsRalmebex;
                // Wall mark "00" is used when the block's line has no mark.
                string targetWallMark = wallMarks.TryGetValue(block.ParentLineId, out string? mappedWall) && !string.IsNullOrWhiteSpace(mappedWall)
                    ? mappedWall : "00";
                string targetPlaneName = (block.PlaneId != Guid.Empty && projectPlaneNames.TryGetValue(block.PlaneId, out var planeModel)) ? planeModel.Name : currentPlaneName;

                // A block already tied to a stock item re-takes a matching user catalog block.
                // WarehouseItemId is overwritten with the result, so a failed take clears it and
                // the block falls through to the catalog path below.
                if (block.WarehouseItemId.HasValue)
                {
                    var specItem = warehouse.TryTakeUserCatalogBlock(blockActualLen, transWidth, transHeight, block.BlockSystem, block.Role, block.Shape, block.IsReinforced, block.CourseIndex, block.ParentLineId, true);
                    block.WarehouseItemId = specItem?.Id;
                    if (specItem != null)
                    {
                        // The stock length becomes the factory length, and the remainder (600 -
                        // 400 = 200 mm, for example) is registered as an offcut. The continue
                        // below skips the catalog path.
                        block.FactoryLength = specItem.Length;
                        double trans = Math.Round(specItem.Length - blockActualLen);
                        if (trans >= 1.0)
                        {
                            // The offcut's cut end is always flat. A RALMEBEX offcut is flat on both
                            // ends, and other systems keep the stock item's right edge.
                            var cutLeft = EdgeTopology.FlatCut;
                            var cutRight = isRALMEBEX ? EdgeTopology.FlatCut : specItem.RightEdge;
                            string cutReason = isRALMEBEX ? "Обрезок от ПГБ по месту" : "Обрезок от МегаБлока по месту";
                            if (block.HasAngledCut) cutReason += " (с наклонным столом подрезки)";
                            
                            warehouse.AddDynamicOffcut(trans, transWidth, block.CourseIndex, cutLeft, cutRight, block.ParentLineId, cutReason, isRALMEBEX ? WallBlockSystem.Ralmebex : WallBlockSystem.MegaBlock, transHeight, specItem.SourceBlockName, targetWallMark, block.Role, targetPlaneName, block.Id);
                        }
                        continue;
                    }
                }

                // The catalog match supplies the orderable length and the U-channel flag used
                // below.
                var catItem = BlockCatalogService.Instance.MatchBlockModel(block);
                if (isRALMEBEX)
                {
                    // The stored factory length is kept only if it is not shorter than the actual
                    // length. Otherwise the catalog's orderable length or the RALMEBEX default is used.
                    double factoryLenRALMEBEX = block.FactoryLength > 0 && Math.Round(block.FactoryLength) >= blockActualLen
                        ? Math.Round(block.FactoryLength)
                        : (catItem != null ? Math.Round(catItem.GetOrderableFactoryLength(blockActualLen)) : Math.Round(ProjectConstants.RalmebexBlockLength));

                    block.FactoryLength = factoryLenRALMEBEX;
                    double transRALMEBEX = Math.Round(factoryLenRALMEBEX - blockActualLen);
                    if (transRALMEBEX >= 1.0)
                    {
                        string specName = ProjectWarehouse.GetSpecificationBlockName(block);
                        // A U-belt role or a catalog item with a U channel selects the U-block
                        // reason text, and an angled cut selects the angled-table variant.
                        string offcutReason = block.Role == BlockRole.UShapeBelt || catItem?.HasUChannel == true
                            ? (block.HasAngledCut ? "Обрезок VПГБ з/б (наклонный стол)" : "Обрезок VПГБ з/б по месту")
                            : (block.HasAngledCut ? "Обрезок ПГБ III вида (наклонный стол)" : "Обрезок ПГБ III вида");
                        warehouse.AddDynamicOffcut(transRALMEBEX, transWidth, block.CourseIndex, EdgeTopology.FlatCut, EdgeTopology.FlatCut, block.ParentLineId, offcutReason, WallBlockSystem.Ralmebex, transHeight, specName, targetWallMark, block.Role, targetPlaneName, block.Id);
                    }
                }
                else
                {
                    // A stored factory length no shorter than the actual length is kept; otherwise
                    // the catalog's orderable length is used, else the warehouse fallback for this
                    // width.
                    double factoryLenMB = block.FactoryLength > 0 && Math.Round(block.FactoryLength) >= blockActualLen
                        ? Math.Round(block.FactoryLength)
                        : (catItem != null ? Math.Round(catItem.GetOrderableFactoryLength(blockActualLen)) : ProjectWarehouse.GetFallbackFactoryLength(block, blockActualLen, transWidth));

                    block.FactoryLength = factoryLenMB;
                    double transMB = Math.Round(factoryLenMB - blockActualLen);
                    if (transMB >= 1.0)
                    {
                        string specName = ProjectWarehouse.GetSpecificationBlockName(block);
                        // Edges and reason text come from ProjectWarehouse.GetOffcutEdges rather
                        // than being fixed as flat.
                        var (cutL, cutR, cutReason) = ProjectWarehouse.GetOffcutEdges(block);
                        warehouse.AddDynamicOffcut(transMB, transWidth, block.CourseIndex, cutL, cutR, block.ParentLineId, cutReason, WallBlockSystem.MegaBlock, transHeight, specName, targetWallMark, block.Role, targetPlaneName, block.Id);
                    }
                }
            }

            // 2. Для уложенных обрезков (b.IsOffcut) отмечаем соответствующие позиции склада как использованные
            foreach (var block in orderedBlocks.Where(b => b.IsOffcut))
            {
                if (block.ParentLineId == Guid.Empty) AttachBlockToNearestWallAndPlane(block, project);

                // A placed offcut claims the first in-stock, non-user item of the same system and
                // width within 1 mm whose source block ID equals its own, or whose length is
                // within 2 mm. This runs only after every whole block has registered its offcut. A
                // claimed item becomes Used, so a later block cannot claim it again.
                var catItem = warehouse.GetAllItems().FirstOrDefault(it =>
                    !it.IsUserInventory &&
                    it.Status == WarehouseItemStatus.InStock &&
                    it.BlockSystem == block.BlockSystem &&
                    Math.Abs(it.Width - block.Width) < 1.0 &&
                    ((it.SourceInfo?.SourceBlockId != null && block.SourceInfo?.SourceBlockId != null && it.SourceInfo.SourceBlockId == block.SourceInfo.SourceBlockId) ||
                     Math.Abs(it.Length - block.Length) <= 2.0));

                if (catItem != null)
                {
                    catItem.Status = WarehouseItemStatus.Used;
                    catItem.UsedInBlockId = block.Id;
                    catItem.UsedInCourseIndex = block.CourseIndex;
                    catItem.UsedInLineId = block.ParentLineId;
                    block.WarehouseItemId = catItem.Id;
                }
            }
        }

        /// <summary>Returns true when a block was re-attached to another wall or plane.</summary>
        public static bool SyncWarehouseOffcutsNow(ProjectDocument project, WarehouseViewModel warehouseVm)
        {
            // Returns false without doing anything when Blocks is null or there is no view model.
            if (project?.Blocks == null || warehouseVm == null) return false;
            bool moved = false;

            if (project.CustomBlocks != null)
            {
                // Every custom block is re-attached and counted as moved if its line or plane
                // changed.
                foreach (var block in project.CustomBlocks)
                {
                    var (lineId, planeId) = (block.ParentLineId, block.PlaneId);
                    AttachBlockToNearestWallAndPlane(block, project);
                    moved |= block.ParentLineId != lineId || block.PlaneId != planeId;
                }
            }
            // Regular blocks are attached only when unlinked, and count as moved when they gain a
            // line.
            foreach (var block in project.Blocks.Where(b => b.ParentLineId == Guid.Empty))
            {
                AttachBlockToNearestWallAndPlane(block, project);
                moved |= block.ParentLineId != Guid.Empty;
            }

            // Attachment runs first so the rebuild sees the updated line and plane IDs. The view
            // model's stock is copied into a fresh warehouse, offcuts are rebuilt from the final
            // blocks, and the result is copied back before the specification reloads.
            var warehouse = new ProjectWarehouse();
            warehouseVm.ExportToCoreWarehouse(warehouse);

            warehouse.RebuildDynamicOffcutsFromFinalBlocks(project.Blocks, project);
            warehouseVm.ImportFromCoreWarehouse(warehouse);
            warehouseVm.LoadProjectSpecification(project);
            return moved;
        }

        /// <summary>
        /// Collects project lines and then contour lines, deduplicated by ID so a line found in
        /// both places is measured once. Null lines are skipped.
        /// </summary>
        private static List<LineModel> GetAllProjectLines(ProjectDocument project)
        {
            var result = new List<LineModel>();
            var added = new HashSet<Guid>();
            if (project.Lines != null)
            {
                foreach (var line in project.Lines)
                {
                    if (line != null && added.Add(line.Id)) result.Add(line);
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
                            if (line != null && added.Add(line.Id)) result.Add(line);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Projects the point onto the segment with t clamped to [0, 1]. For a(0,0), b(10,0) and
        /// p(15,3), t = 1.5 clamps to 1, the nearest point is (10,0) and the distance is √34 ≈
        /// 5.83. A segment shorter than 1e-6 on both axes returns the distance to a.
        /// </summary>
        private static double DistanceToSegment(Point p, Point a, Point b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            if (Math.Abs(dx) < 0.000001 && Math.Abs(dy) < 0.000001) return (p - a).Length;
            double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy);
            t = Math.Clamp(t, 0.0, 1.0);
            double cx = a.X + t * dx;
            double cy = a.Y + t * dy;
            return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
        }
    }
}
