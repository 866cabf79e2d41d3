/*
 * Tracks the state of masonry generation for each wall line and each course. For every (line,
 * course) pair it holds the taken stretches along the wall, the offsets at the wall's start and
 * end, the angled-cut data at each end, and every block generated so far. When it is built, it
 * gathers the project's flat lines and contour lines and works out each wall's inward sign from
 * closed cycles of walls. Generation code then sets end offsets and cuts, registers spans and
 * blocks, and asks for free spans and seam positions. These queries only see what was registered
 * before them, so the order of calls decides the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaZo.Models;
using DaltaZo.Constants;
using DaltaZo.Services.Cad2D;
using DaltaZo.Helpers;

namespace DaltaZo.Services.MasonryGeneration
{
    /// <summary>
    /// Класс для отслеживания занятых участков на каждом ряду кладки.
    /// Предотвращает перекладку блоков друг поверх друга.
    /// </summary>
    public class CourseLayoutController
    {
        /// <summary>
        /// The constructor reads the Lines and Contours of this project once and dereferences the
        /// project without a null check.
        /// </summary>
        private readonly ProjectDocument _project;
        /// <summary>
        /// Built once in the constructor by AnalyzeAndCache. GetWallInwardSign falls back to it
        /// whenever this class holds no non-zero sign for a line.
        /// </summary>
        private readonly ProjectContourAnalysisResult _contourAnalysis;

        // Хранит занятые участки: ключ = (LineID, CourseIndex), значение = список (Start, End)
        private readonly Dictionary<(Guid lineId, int courseIndex), List<(double start, double end)>> _occupiedSpans
            = new Dictionary<(Guid, int), List<(double, double)>>();

        // Хранит все сгенерированные блоки для поиска вертикальных швов
        private readonly List<BlockModel> _generatedBlocks = new List<BlockModel>();

        // Все линии проекта (плоские + вложенные в контуры)
        private readonly Dictionary<Guid, LineModel> _allLines
            = new Dictionary<Guid, LineModel>();

        /// <summary>
        /// Angled-cut data for each wall end in each course; the bool in the key is true for the
        /// start node. Only SetAngledNodeCut writes it, and a later call with the same key replaces
        /// the earlier entry.
        /// </summary>
        private readonly Dictionary<(Guid lineId, int courseIndex, bool isStartNode), AngledNodeCutInfo> _angledNodeCuts
            = new Dictionary<(Guid, int, bool), AngledNodeCutInfo>();

        /// <summary>
        /// Inward sign (+1 or -1) for each line id, relative to the direction in which that line is
        /// drawn. AssignWallInwardSignsFromContours fills it on a first-writer-wins basis.
        /// RegisterVirtualLine overwrites it whenever it is given a non-zero sign.
        /// </summary>
        private readonly Dictionary<Guid, int> _wallInwardSigns = new Dictionary<Guid, int>();
        /// <summary>
        /// A (start, end) offset pair for each line and course. SetNodeOffset writes one side at a
        /// time, and a side that was never set reads as 0.
        /// </summary>
        private readonly Dictionary<(Guid lineId, int courseIndex), (double, double)> _nodeOffsets = new();

        // Набор ключей (LineId, CourseIndex, IsStartNode), для которых смещение узла задано явно.
        private readonly HashSet<(Guid lineId, int courseIndex, bool isStartNode)> _lockedNodeOffsets
            = new HashSet<(Guid, int, bool)>();
        // Ключи, для которых смещение было задано как торцевое (стыковое) соединение.
        private readonly HashSet<(Guid lineId, int courseIndex, bool isStartNode)> _lockedButtJoints
            = new HashSet<(Guid, int, bool)>();
        // Ключи узлов, помеченных как L-угол ПСБ.
        private readonly HashSet<(Guid lineId, int courseIndex, bool isStartNode)> _lockedRalmebexLCorners
            = new HashSet<(Guid, int, bool)>();

        public ProjectDocument Project => _project;

        /// <summary>
        /// Stores the cut for one wall end and, unless applyNodeOffset is false, turns
        /// cut.TipAxisOffsetMm into that end's node offset. isButtJoint and isRalmebexLCorner only
        /// take effect through that offset call, so with applyNodeOffset false they are ignored.
        /// </summary>
        public void SetAngledNodeCut(Guid lineId, int courseIndex, bool isStartNode,
            AngledWallCut cut, AngledJointStrategy strategy,
            double turnAngleDeg, bool requiresCornerReinforcement = false,
            bool isUShapeBelt = false,
            bool needsRowBlockBevel = true,
            bool applyNodeOffset = true,
            bool isButtJoint = false,
            bool isRalmebexLCorner = false)
        {
            // A null cut leaves everything unchanged, including the node offset.
            if (cut == null) return;

            // The indexer replaces any cut already stored for the same line, course and end.
            _angledNodeCuts[(lineId, courseIndex, isStartNode)] = new AngledNodeCutInfo
            {
                Cut = cut,
                Strategy = strategy,
                TurnAngleDeg = turnAngleDeg,
                RequiresCornerReinforcement = requiresCornerReinforcement,
                IsUShapeBelt = isUShapeBelt,
                NeedsRowBlockBevel = needsRowBlockBevel
            };

            if (applyNodeOffset)
            {
                // This also locks the node in HasNodeOffset, so a tip offset of 0 still counts as
                // explicitly set.
                SetNodeOffset(lineId, courseIndex, isStartNode, cut.TipAxisOffsetMm,
                    isButtJoint: isButtJoint, isRalmebexLCorner: isRalmebexLCorner);
            }
        }

        public bool TryGetAngledNodeCut(Guid lineId, int courseIndex, bool isStartNode,
            out AngledNodeCutInfo? cutInfo)
        {
            // Returns false with cutInfo null when no cut has been stored for that end and course.
            return _angledNodeCuts.TryGetValue((lineId, courseIndex, isStartNode), out cutInfo);
        }

        /// <summary>
        /// Проверяет наличие наклонного среза на узле
        /// </summary>
        public bool HasAngledNodeCut(Guid lineId, int courseIndex, bool isStartNode)
        {
            return _angledNodeCuts.ContainsKey((lineId, courseIndex, isStartNode));
        }

        /// <summary>
        /// Проверяет, требует ли наклонный срез на узле скоса блока ряда.
        /// </summary>
        public bool HasPendingRowBevel(Guid lineId, int courseIndex, bool isStartNode)
        {
            // Returns false both when no cut is stored and when the stored cut has
            // NeedsRowBlockBevel false. GetFreeSpansWithAngledEnds uses this result to pick its
            // path.
            return _angledNodeCuts.TryGetValue((lineId, courseIndex, isStartNode), out var cutInfo)
                && cutInfo.NeedsRowBlockBevel;
        }

        /// <summary>
        /// Проверяет, что в узле сходятся только две указанные стены:
        /// другие видимые стены той же плоскости к узлу не примыкают.
        /// </summary>
        public bool IsTwoWallCornerNode(
            NodeModel node,
            LineModel lineA,
            LineModel lineB)
        {
            // lineA and lineB are not null-checked and are dereferenced right below.
            if (node == null) return false;

            // A corner that involves a balcony railing never counts as a two-wall corner.
            if (lineA.IsBalconyRailing || lineB.IsBalconyRailing) return false;

            foreach (var otherLine in _allLines.Values)
            {
                // Invisible, auxiliary and railing lines never count as a third wall at the node.
                if (otherLine == null || !otherLine.IsVisible || otherLine.IsAuxiliary || otherLine.IsBalconyRailing)
                    continue;

                if (otherLine.Id == lineA.Id || otherLine.Id == lineB.Id)
                    continue;

                // Lines on another plane are skipped only when both plane ids are non-empty; an
                // empty id on either side keeps the line in the check.
                if (node.PlaneId != Guid.Empty && otherLine.PlaneId != Guid.Empty && otherLine.PlaneId != node.PlaneId)
                    continue;

                // Если другая стена подходит к этому же узлу — не угол
                if (otherLine.StartNodeId == node.Id || otherLine.EndNodeId == node.Id)
                {
                    return false;
                }

                // Fallback на координаты
                if (otherLine.StartNode != null && Math.Abs(otherLine.StartNode.X - node.X) <= 2.0 &&
                    Math.Abs(otherLine.StartNode.Y - node.Y) <= 2.0)
                {
                    return false;
                }
                if (otherLine.EndNode != null && Math.Abs(otherLine.EndNode.X - node.X) <= 2.0 &&
                    Math.Abs(otherLine.EndNode.Y - node.Y) <= 2.0)
                {
                    return false;
                }
            }

            // Reached only when no other qualifying wall touches the node. The method does not
            // check that lineA and lineB themselves end at this node.
            return true;
        }

        /// <summary>
        /// Возвращает свободные интервалы ряда с учётом наклонных срезов на концах.
        /// </summary>
        public List<(double start, double end)> GetFreeSpansWithAngledEnds(Guid lineId, int courseIndex,
            double lineLength, double zLevel, double courseHeight,
            double startOffset, double endOffset)
        {
            // When neither end has a pending bevel, the result is identical to GetFreeSpans.
            // Otherwise the same subtraction runs, but the end limits are computed differently.
            var hasStartBevel = HasPendingRowBevel(lineId, courseIndex, true);
            var hasEndBevel = HasPendingRowBevel(lineId, courseIndex, false);

            if (!hasStartBevel && !hasEndBevel)
            {
                return GetFreeSpans(lineId, courseIndex, lineLength, zLevel, courseHeight, startOffset, endOffset);
            }

            // Offsets of 0 are returned for both ends when SetNodeOffset was never called for this
            // line and course.
            var (nodeStart, nodeEnd) = GetNodeOffsets(lineId, courseIndex);

            // На концах с наклонным срезом нет отдельного торцевого блока.
            // Новый ряд начинается/заканчивается смещением узлового стыка.
            var adjustedStart = hasStartBevel && Math.Abs(startOffset) < 0.1
                ? nodeStart
                : Math.Max(startOffset, nodeStart);
            // At a bevelled end whose caller offset is within 0.1 of zero, the node offset is used
            // as it is, even when negative. For example, startOffset 0 and nodeStart -50 give a
            // span starting 50 before the line start, whereas the Max on the other branch would
            // clamp it to 0.
            var adjustedEnd = hasEndBevel && Math.Abs(endOffset) < 0.1
                ? nodeEnd
                : Math.Max(endOffset, nodeEnd);

            var spanStart = adjustedStart;
            // The end limit is measured back from the line length. For example, lineLength 3000,
            // adjustedStart 250 and adjustedEnd 125 give the span (250, 2875).
            var spanEnd = lineLength - adjustedEnd;

            // A span of 0.1 or less, including an inverted one, means the course has no room and
            // yields an empty list.
            if (spanEnd - spanStart <= 0.1)
                return new List<(double, double)>();

            var occupiedSpans = new List<(double start, double end)>();
            // The stored spans are copied into a new list, so the openings added below never leak
            // into the registered spans.
            if (_occupiedSpans.TryGetValue((lineId, courseIndex), out var occ))
                occupiedSpans.AddRange(occ);

            // For a line id this class does not know, openings are skipped but registered spans
            // still apply.
            if (_allLines.TryGetValue(lineId, out var line) && line.Openings != null)
            {
                double bottomLevel = zLevel;
                double topLevel = zLevel + courseHeight;
                foreach (var op in line.Openings)
                {
                    double opBottom = op.Elevation;
                    double opTop = op.Elevation + op.Height;

                    // Only openings that cover the whole course height, within 0.1, block the span
                    // here. Openings that cover only part of the height are left to
                    // HasPartialOpeningOverlap.
                    if (opBottom <= bottomLevel + 0.1 && opTop >= topLevel - 0.1)
                    {
                        occupiedSpans.Add((op.DistanceFromStart, op.DistanceFromStart + op.Width));
                    }
                }
            }

            // Each taken span is cut out of every current free piece in turn, so the taken spans
            // need not be sorted or disjoint.
            var freeSpans = new List<(double start, double end)> { (spanStart, spanEnd) };

            foreach (var occupied in occupiedSpans)
            {
                var occStart = occupied.start;
                var occEnd = occupied.end;

                var newFreeSpans = new List<(double start, double end)>();
                foreach (var free in freeSpans)
                {
                    var freeStart = free.start;
                    var freeEnd = free.end;

                    // Pieces that only touch within 0.1 are kept whole. For example, free (250,
                    // 2875) with taken (0, 250.05) is left unchanged.
                    if (occEnd <= freeStart + 0.1 || occStart >= freeEnd - 0.1)
                    {
                        newFreeSpans.Add((freeStart, freeEnd));
                    }
                    else
                    {
                        // Splits the piece around the taken span. For example, free (250, 2875)
                        // with taken (1000, 1600) becomes (250, 1000) and (1600, 2875), while
                        // taken (0, 300) leaves only (300, 2875).
                        if (occStart > freeStart + 0.1)
                            newFreeSpans.Add((freeStart, occStart));
                        if (occEnd < freeEnd - 0.1)
                            newFreeSpans.Add((occEnd, freeEnd));
                    }
                }
                freeSpans = newFreeSpans;
            }

            // Drops slivers of 0.1 or less and sorts the pieces by start, because splitting can
            // leave them out of order.
            return freeSpans
                .Where(s => s.end - s.start > 0.1)
                .OrderBy(s => s.start)
                .ToList();
        }

        /// <summary>
        /// Форматирует заметку для спецификации о наклонном срезе.
        /// </summary>
        public static string FormatAngledCutNote(AngledNodeCutInfo cutInfo)
        {
            // cutInfo and its Cut are not null-checked.
            var cut = cutInfo.Cut;
            // The angle is rounded to a whole number with invariant culture, so 134.6 becomes
            // "135" whatever the user's locale.
            var angleText = cut.CutAngleDeg.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);

            // П-образный пояс
            if (cutInfo.IsUShapeBelt)
            {
                // The U-shaped belt is checked first, so it wins over every strategy.
                return $"Наклонный срез {angleText}°: П-образный пояс (излом)";
            }

            if (cutInfo.Strategy == AngledJointStrategy.Miter)
            {
                if (!cutInfo.RequiresCornerReinforcement)
                {
                    return $"Наклонный срез {angleText}°: разметка/обрез";
                }

                // Miter cuts produce one of two notes, depending on whether corner reinforcement
                // is required.
                return $"Наклонный срез {angleText}°: разметка + дополнительный рез";
            }

            // Every strategy other than Miter falls through to the cut type, and whether the cut
            // runs through the whole wall picks the note.
            if (!cut.IsThroughWall)
            {
                return $"Наклонный срез {angleText}°: СПСА-срез, 2 стороны";
            }

            return $"Наклонный срез {angleText}°: СПСА-срез";
        }

        /// <summary>
        /// Order matters here: all lines must be collected before the signs are derived, and the
        /// signs must exist before they are cached on the lines.
        /// </summary>
        public CourseLayoutController(ProjectDocument project)
        {
            _project = project;
            // project is dereferenced here and below without a null check.
            _contourAnalysis = ClosedContourAreaService.AnalyzeAndCache(project);

            // Заполняем словарь всех доступных линий (плоские стены)
            if (_project.Lines != null)
            {
                foreach (var line in _project.Lines)
                {
                    // Flat lines go in first. A contour line with the same id replaces the flat
                    // line's object.
                    _allLines[line.Id] = line;
                }
            }

            // Добавляем линии из контуров
            if (_project.Contours != null)
            {
                foreach (var contour in _project.Contours)
                {
                    if (contour.Lines != null)
                    {
                        foreach (var line in contour.Lines)
                        {
                            _allLines[line.Id] = line;
                        }
                    }
                }
            }

            // Глобальное распознавание наружных и внутренних стен
            AssignWallInwardSignsFromContours();

            // Расставляем CachedInwardSign после вывода знаков.
            foreach (var linePair in _allLines)
            {
                // Writes the sign onto the shared LineModel objects, so the project's own lines
                // are changed as a side effect.
                linePair.Value.CachedInwardSign = GetWallInwardSign(linePair.Key);
            }
        }

        /// <summary>
        /// Makes an extra line visible to free spans, openings, seams and corner checks; an
        /// existing entry with the same id is replaced. A non-zero inwardSign overwrites any
        /// derived sign, while 0 keeps the current entry or the contour-analysis fallback.
        /// </summary>
        public void RegisterVirtualLine(LineModel virtualLine, int inwardSign)
        {
            if (virtualLine == null) return;
            _allLines[virtualLine.Id] = virtualLine;

            // Для виртуальных линий выставляем знак сразу.
            if (inwardSign != 0)
                _wallInwardSigns[virtualLine.Id] = inwardSign;
            virtualLine.CachedInwardSign = GetWallInwardSign(virtualLine.Id);
        }

        public int GetWallInwardSign(Guid lineId)
        {
            // A stored 0 counts as no sign and falls through to the contour analysis.
            return _wallInwardSigns.TryGetValue(lineId, out var sign) && sign != 0
                ? sign
                : _contourAnalysis.GetWallInwardSign(lineId);
        }

        public double GetWallAlignmentOffset(LineModel line)
        {
            var inwardSign = GetWallInwardSign(line.Id);

            // For example, thickness 300 with inward sign -1 gives -150 for Exterior and +150 for
            // Interior. Any other alignment, or a sign of 0, gives 0.
            return line.Alignment switch
            {
                BlockAlignment.Exterior => inwardSign * (line.Thickness / 2.0),
                BlockAlignment.Interior => -inwardSign * (line.Thickness / 2.0),
                _ => 0
            };
        }

        /// <summary>
        /// Three passes feed MergeWallInwardSigns, where the first writer wins, so the pass order
        /// sets the priority. The passes are: masonry walls of each contour, then all masonry walls
        /// of each plane followed by that plane's MegaBlock walls, then each contour again
        /// including non-masonry lines. Later passes only fill lines that are still unsigned.
        /// </summary>
        private void AssignWallInwardSignsFromContours()
        {
            _wallInwardSigns.Clear();

            // Contours with fewer than two lines can never form a cycle and are skipped.
            var rootContours = (_project.Contours ?? [])
                .Where(contour => contour?.Lines != null && contour.Lines.Count >= 2)
                .OrderBy(contour => contour.Lines.Any(line => line != null && line.IsBalconyRailing) ? 1 : 0)
                .ThenBy(contour => contour.ContourType)
                .ThenBy(contour => contour.OrderInType)
                .ToList();

            foreach (var contour in rootContours)
            {
                var contourLines = contour.Lines
                    .Where(line => line != null && line.IsVisible && !line.IsAuxiliary && line.IsMasonryWall)
                    .ToList();

                if (TryBuildCyclicWallInwardSigns(contourLines, out var contourSigns))
                {
                    MergeWallInwardSigns(contourSigns);
                }
            }

            // A plane whose walls form more than one closed loop, or meet at a T-junction, fails
            // the single-cycle test, and this pass then gives none of its walls a sign.
            foreach (var group in _allLines.Values
                         .Where(line => line != null && line.IsVisible && !line.IsAuxiliary && line.IsMasonryWall)
                         .GroupBy(line => line.PlaneId))
            {
                if (TryBuildCyclicWallInwardSigns(group.ToList(), out var physicalSigns))
                {
                    MergeWallInwardSigns(physicalSigns);
                }

                // Отдельный обход стен из мегаблоков внутри той же плоскости
                if (TryBuildCyclicWallInwardSigns(
                        group.Where(line => line.BlockSystem == WallBlockSystem.MegaBlock).ToList(),
                        out var megaBlockSigns))
                {
                    MergeWallInwardSigns(megaBlockSigns);
                }
            }

            // This last pass also accepts non-masonry lines, so a contour whose masonry walls
            // alone did not close a loop can still sign them.
            foreach (var contour in rootContours)
            {
                var contourLines = contour.Lines
                    .Where(line => line != null && line.IsVisible && !line.IsAuxiliary)
                    .ToList();

                if (TryBuildCyclicWallInwardSigns(contourLines, out var contourSigns))
                {
                    MergeWallInwardSigns(contourSigns);
                }
            }
        }

        /// <summary>
        /// Succeeds only when the lines, after dangling edges are cut away, form exactly one simple
        /// closed loop with an area of at least 500 mm² (a doubled area of 1000). Each line in that
        /// loop then gets +1 or -1. Lines that were pruned away get no entry.
        /// </summary>
        private static bool TryBuildCyclicWallInwardSigns(
            IReadOnlyList<LineModel> lines,
            out Dictionary<Guid, int> wallInwardSigns)
        {
            wallInwardSigns = new Dictionary<Guid, int>();

            // Lines without both nodes are dropped, and repeated ids are kept only once.
            var wallLines = lines
                .Where(line => line?.StartNode != null && line.EndNode != null)
                .GroupBy(line => line.Id)
                .Select(group => group.First())
                .ToList();

            if (wallLines.Count < 2)
                return false;

            var points = new List<(double X, double Y)>();
            var edges = new List<(LineModel Line, int From, int To)>(wallLines.Count);

            // Merges endpoints within 1.5 on each axis into one vertex, and the first stored point
            // that matches wins. This lets walls whose ends do not meet exactly still join into a
            // loop.
            int GetOrCreateNodeIndex(NodeModel node)
            {
                for (var i = 0; i < points.Count; i++)
                {
                    if (Math.Abs(points[i].X - node.X) <= 1.5 &&
                        Math.Abs(points[i].Y - node.Y) <= 1.5)
                    {
                        return i;
                    }
                }

                points.Add((node.X, node.Y));
                return points.Count - 1;
            }

            foreach (var line in wallLines)
            {
                var from = GetOrCreateNodeIndex(line.StartNode!);
                var to = GetOrCreateNodeIndex(line.EndNode!);
                // A line whose two ends fall into the same vertex has no direction in the loop and
                // is skipped.
                if (from != to)
                    edges.Add((line, from, to));
            }

            if (edges.Count < 2)
                return false;

            // Отсекаем висячие рёбра, пока не останется только замкнутая часть графа
            var remaining = Enumerable.Range(0, edges.Count).ToHashSet();
            var pruned = true;
            // Each round recounts vertex degrees over the edges that remain and removes every edge
            // that touches a vertex of degree below 2. For example, a triangle with a stub
            // attached loses the stub in the first round and stops after the second round finds no
            // more to remove.
            while (pruned && remaining.Count >= 2)
            {
                pruned = false;
                var degree = new Dictionary<int, int>();
                foreach (var edgeIndex in remaining)
                {
                    var (_, from, to) = edges[edgeIndex];
                    degree[from] = degree.GetValueOrDefault(from) + 1;
                    degree[to] = degree.GetValueOrDefault(to) + 1;
                }

                var leaves = remaining
                    .Where(edgeIndex => degree[edges[edgeIndex].From] < 2 || degree[edges[edgeIndex].To] < 2)
                    .ToList();

                if (leaves.Count > 0)
                {
                    foreach (var edgeIndex in leaves)
                    {
                        remaining.Remove(edgeIndex);
                    }
                    pruned = true;
                }
            }

            if (remaining.Count < 2)
                return false;

            // Цикл из двух прямых отрезков не имеет площади
            if (remaining.Count == 2)
            {
                var pair = remaining.Select(edgeIndex => edges[edgeIndex].Line).ToList();
                if (!pair[0].IsArc && !pair[1].IsArc)
                    return false;
            }

            var adjacency = new Dictionary<int, List<int>>();
            foreach (var edgeIndex in remaining)
            {
                var (_, from, to) = edges[edgeIndex];
                if (!adjacency.TryGetValue(from, out var fromList))
                {
                    fromList = new List<int>();
                    adjacency[from] = fromList;
                }
                if (!adjacency.TryGetValue(to, out var toList))
                {
                    toList = new List<int>();
                    adjacency[to] = toList;
                }

                fromList.Add(edgeIndex);
                toList.Add(edgeIndex);
            }

            // Обход возможен только для простого цикла: у каждой вершины ровно два ребра
            if (adjacency.Values.Any(list => list.Count != 2))
                return false;

            // The walk may start from whichever edge the set yields first, because the result
            // depends only on the sign of the area, not on the starting point.
            var firstEdge = remaining.First();
            var startNode = edges[firstEdge].From;
            var currentNode = startNode;
            var visited = new HashSet<int>();
            var walk = new List<(LineModel Line, double X1, double Y1, double X2, double Y2, bool Forward)>();

            while (visited.Count < remaining.Count)
            {
                // The defaultValue overload of FirstOrDefault returns -1 when every edge at this
                // vertex has been used.
                var nextEdge = adjacency[currentNode].FirstOrDefault(edgeIndex => !visited.Contains(edgeIndex), -1);
                if (nextEdge < 0)
                    break;

                visited.Add(nextEdge);
                var (line, from, to) = edges[nextEdge];
                // An edge walked from its own start node counts as forward, which ties the sign to
                // the direction in which each line was drawn.
                var forward = currentNode == from;
                var nextNode = forward ? to : from;
                walk.Add((line, points[currentNode].X, points[currentNode].Y, points[nextNode].X, points[nextNode].Y, forward));
                currentNode = nextNode;

                if (currentNode == startNode)
                    break;
            }

            // A walk that returns to its start without using every edge means there are several
            // disjoint loops. For example, two separate rooms make this check fail.
            if (currentNode != startNode || visited.Count != remaining.Count)
                return false;

            // Удвоенная ориентированная площадь обхода с учётом сегментов дуг
            double doubledArea = 0;
            foreach (var step in walk)
            {
                // Shoelace sum of doubled area. For example, the square
                // (0,0)→(1000,0)→(1000,1000)→(0,1000) gives 0 + 1e6 + 1e6 + 0 = 2e6, which is
                // positive for counter-clockwise order in standard axes.
                doubledArea += step.X1 * step.Y2 - step.X2 * step.Y1;
                if (step.Line.TryGetArcMetrics(out var arcMetrics))
                {
                    // An arc adds its segment area beyond the chord, doubled to match the sum. Its
                    // sign is flipped when the arc is walked against its own direction.
                    var segment = 2.0 * arcMetrics.SignedSegmentAreaMm2;
                    doubledArea += step.Forward ? segment : -segment;
                }
            }

            if (Math.Abs(doubledArea) < 1000.0)
                return false;

            // For the counter-clockwise square above, orientationSign is -1, so every wall walked
            // forward gets -1 and a wall drawn against the walk gets +1.
            var orientationSign = doubledArea > 0 ? -1 : 1;
            foreach (var step in walk)
            {
                wallInwardSigns[step.Line.Id] = orientationSign * (step.Forward ? 1 : -1);
            }

            return true;
        }

        /// <summary>
        /// Updates one end and keeps the other. For example, (120, 80) with the end set to 40
        /// becomes (120, 40), and a missing entry with the start set to 60 becomes (60, 0).
        /// </summary>
        public void SetNodeOffset(Guid lineId, int courseIndex, bool isStartNode, double offset,
            bool isButtJoint = false, bool isRalmebexLCorner = false)
        {
            var key = (lineId, courseIndex);
            double?
                currentStart = null,
                currentEnd = null;

            if (_nodeOffsets.TryGetValue(key, out var current))
            {
                currentStart = current.Item1;
                currentEnd = current.Item2;
            }

            if (isStartNode)
                _nodeOffsets[key] = (offset, currentEnd ?? 0);
            else
                _nodeOffsets[key] = (currentStart ?? 0, offset);

            // Отмечаем узел как заданный явно, а также тип соединения.
            var lockKey = (lineId, courseIndex, isStartNode);
            // These flag sets only grow. A later call with isButtJoint or isRalmebexLCorner false
            // overwrites the offset but does not clear a flag set earlier.
            _lockedNodeOffsets.Add(lockKey);
            // The joint type is recorded per end and course, using the same key as the lock.
            if (isButtJoint)
                _lockedButtJoints.Add(lockKey);
            if (isRalmebexLCorner)
                _lockedRalmebexLCorners.Add(lockKey);
        }

        /// <summary>
        /// Проверяет, задано ли смещение узла явно.
        /// </summary>
        public bool HasNodeOffset(Guid lineId, int courseIndex, bool isStartNode)
        {
            // True after any SetNodeOffset call for this end, even with offset 0, which
            // GetNodeOffsets alone cannot tell apart from an end that was never set.
            return _lockedNodeOffsets.Contains((lineId, courseIndex, isStartNode));
        }

        /// <summary>
        /// Проверяет, задан ли узел как торцевое (стыковое) соединение.
        /// </summary>
        public bool IsButtJointNode(Guid lineId, int courseIndex, bool isStartNode)
        {
            return _lockedButtJoints.Contains((lineId, courseIndex, isStartNode));
        }

        public bool IsRalmebexLCornerNode(Guid lineId, int courseIndex, bool isStartNode)
        {
            return _lockedRalmebexLCorners.Contains((lineId, courseIndex, isStartNode));
        }

        public (double startOffset, double endOffset) GetNodeOffsets(Guid lineId, int courseIndex)
        {
            // Returns (0, 0) for an unknown line or course.
            return _nodeOffsets.TryGetValue((lineId, courseIndex), out var offsets)
                ? offsets
                : (0, 0);
        }

        /// <summary>
        /// Регистрирует занятый участок на ряду (добавляет, не перезаписывает)
        /// </summary>
        public void RegisterOccupiedSpan(Guid lineId, int courseIndex, double start, double end)
        {
            // Order is normalised, so (900, 400) is stored as (400, 900). Spans of 0.1 or less are
            // ignored.
            var a = Math.Min(start, end);
            var b = Math.Max(start, end);
            if (b - a <= 0.1) return;

            var key = (lineId, courseIndex);
            if (!_occupiedSpans.TryGetValue(key, out List<(double start, double end)>? value))
            {
                value = new List<(double, double)>();
                _occupiedSpans[key] = value;
            }

            // Overlapping spans are stored as separate entries and never merged. Free-span
            // subtraction and seam de-duplication cope with the overlap.
            value.Add((a, b));
        }

        public void RegisterBlock(BlockModel? block)
        {
            if (block != null)
            {
                // In this class, only the seam methods read the registered blocks.
                _generatedBlocks.Add(block);
            }
        }

        /// <summary>
        /// Возвращает список свободных интервалов на ряду с учётом занятых участков и проёмов.
        /// </summary>
        public List<(double start, double end)> GetFreeSpans(Guid lineId, int courseIndex,
            double lineLength, double zLevel, double courseHeight,
            double startOffset, double endOffset)
        {
            // Both ends are clamped by the larger of the caller's offset and the node offset. For
            // example, lineLength 6000, startOffset 0, nodeStart 150, endOffset 200 and nodeEnd
            // 100 give the span (150, 5800).
            var (nodeStart, nodeEnd) = GetNodeOffsets(lineId, courseIndex);
            var adjustedStart = Math.Max(startOffset, nodeStart);
            var adjustedEnd = lineLength - Math.Max(endOffset, nodeEnd);

            if (adjustedEnd - adjustedStart <= 0.1)
                return new List<(double, double)>();

            var occupiedSpans = new List<(double start, double end)>();
            if (_occupiedSpans.TryGetValue((lineId, courseIndex), out var occ))
                occupiedSpans.AddRange(occ);

            // Учитываем проёмы в стене для текущего ряда
            if (_allLines.TryGetValue(lineId, out var line) && line.Openings != null)
            {
                double bottomLevel = zLevel;
                double topLevel = zLevel + courseHeight;
                foreach (var op in line.Openings)
                {
                    double opBottom = op.Elevation;
                    double opTop = op.Elevation + op.Height;

                    // Если проём полностью покрывает высоту ряда
                    if (opBottom <= bottomLevel + 0.1 && opTop >= topLevel - 0.1)
                    {
                        // The span runs from DistanceFromStart over Width, on the same along-wall
                        // axis as the registered spans.
                        occupiedSpans.Add((op.DistanceFromStart, op.DistanceFromStart + op.Width));
                    }
                }
            }

            // Начинаем поиск свободных участков
            var freeSpans = new List<(double start, double end)> { (adjustedStart, adjustedEnd) };

            foreach (var occupied in occupiedSpans)
            {
                var occStart = occupied.start;
                var occEnd = occupied.end;

                var newFreeSpans = new List<(double start, double end)>();
                foreach (var free in freeSpans)
                {
                    var freeStart = free.start;
                    var freeEnd = free.end;

                    // Taken spans that only touch a free piece within 0.1 leave it whole, matching
                    // the tolerance in GetFreeSpansWithAngledEnds.
                    if (occEnd <= freeStart + 0.1 || occStart >= freeEnd - 0.1)
                    {
                        newFreeSpans.Add((freeStart, freeEnd));
                    }
                    else
                    {
                        if (occStart > freeStart + 0.1)
                            newFreeSpans.Add((freeStart, occStart));
                        if (occEnd < freeEnd - 0.1)
                            newFreeSpans.Add((occEnd, freeEnd));
                    }
                }
                freeSpans = newFreeSpans;
            }

            return freeSpans
                .Where(s => s.end - s.start > 0.1)
                .OrderBy(s => s.start)
                .ToList();
        }

        /// <summary>
        /// Определяет, есть ли на участке ряда проём, который пересекает ряд по высоте,
        /// но не покрывает его целиком.
        /// </summary>
        public bool HasPartialOpeningOverlap(Guid lineId, double spanStart, double spanEnd, double zLevel, double courseHeight)
        {
            // Returns false for an unknown line or one without openings.
            if (!_allLines.TryGetValue(lineId, out var line) || line.Openings == null || line.Openings.Count == 0)
                return false;

            var a = Math.Min(spanStart, spanEnd);
            var b = Math.Max(spanStart, spanEnd);
            double bottomLevel = zLevel;
            double topLevel = zLevel + courseHeight;

            foreach (var op in line.Openings)
            {
                double opStart = op.DistanceFromStart;
                double opEnd = op.DistanceFromStart + op.Width;
                double opBottom = op.Elevation;
                double opTop = op.Elevation + op.Height;

                // Проём пересекается по горизонтали с участком блока
                if (Math.Max(a, opStart) >= Math.Min(b, opEnd) - 1.0)
                    continue;

                // Есть вертикальное пересечение с рядом
                bool verticalOverlap = opBottom < topLevel - 1.0 && opTop > bottomLevel + 1.0;

                // Проём покрывает всю высоту ряда
                bool coversEntireCourse = opBottom <= bottomLevel + 0.1 && opTop >= topLevel - 0.1;

                // Returns on the first opening that crosses the course height by more than 1.0
                // without covering it within 0.1. For example, a course from 0 to 250 with an
                // opening whose elevation is 100 counts.
                if (verticalOverlap && !coversEntireCourse)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Возвращает список координат вдоль стены всех вертикальных швов на ряду.
        /// Включает границы зарегистрированных блоков и занятых участков.
        /// </summary>
        public List<double> GetCourseSeams(Guid lineId, int courseIndex)
        {
            var seams = new List<double>();

            // A negative course or an unknown line gives an empty list.
            if (courseIndex < 0 || !_allLines.TryGetValue(lineId, out var line))
                return seams;

            if (line.StartNode == null || line.EndNode == null)
                return seams;

            // Arc walls measure seams as distance along the arc, so they go through a separate
            // routine.
            if (line.TryGetArcMetrics(out var arcMetrics))
            {
                AddArcCourseSeams(lineId, courseIndex, arcMetrics, seams);
                return seams;
            }

            var dirX = line.EndNode.X - line.StartNode.X;
            var dirY = line.EndNode.Y - line.StartNode.Y;
            var lineLength = Math.Sqrt(dirX * dirX + dirY * dirY);

            if (lineLength <= 0.1)
                return seams;

            dirX /= lineLength;
            dirY /= lineLength;

            // Fallback length, used only for blocks whose Length is not positive.
            var blockHalfLength = line.BlockSystem == WallBlockSystem.Ralmebex
                ? ProjectConstants.RalmebexBlockLength
                : ProjectConstants.RegularBlockLength / 2.0;

            // 1. Собираем швы от границ блоков вдоль стены
            foreach (var block in _generatedBlocks)
            {
                if (block.CourseIndex != courseIndex || block.ParentLineId != lineId)
                    continue;

                var bLength = block.Length > 0 ? block.Length : blockHalfLength;
                var bWidth = block.Width > 0 ? block.Width : line.Thickness;

                // Rebuilds the block's footprint: the local box starts at the block's corner, is
                // rotated by RotationZ in degrees about Z, and is then moved to Position.
                var localTransform = new System.Windows.Media.Media3D.Transform3DGroup();
                localTransform.Children.Add(new System.Windows.Media.Media3D.RotateTransform3D(
                    new System.Windows.Media.Media3D.AxisAngleRotation3D(
                        new System.Windows.Media.Media3D.Vector3D(0, 0, 1),
                        block.RotationZ)));
                localTransform.Children.Add(new System.Windows.Media.Media3D.TranslateTransform3D(
                    block.Position.X, block.Position.Y, 0));

                var localPts = new[]
                {
                    localTransform.Transform(new System.Windows.Media.Media3D.Point3D(0, 0, 0)),
                    localTransform.Transform(new System.Windows.Media.Media3D.Point3D(bLength, 0, 0)),
                    localTransform.Transform(new System.Windows.Media.Media3D.Point3D(bLength, bWidth, 0)),
                    localTransform.Transform(new System.Windows.Media.Media3D.Point3D(0, bWidth, 0))
                };

                double minV = double.MaxValue, maxV = double.MinValue;
                foreach (var pt in localPts)
                {
                    // Projects each corner onto the wall axis, measured from the start node. For
                    // example, on a wall along X from (0,0), a block at (600, 50) with rotation 0
                    // and length 600 gives seams at 600 and 1200, and with rotation 180 it gives 0
                    // and 600.
                    double u = (pt.X - line.StartNode!.X) * dirX + (pt.Y - line.StartNode.Y) * dirY;
                    if (u < minV) minV = u;
                    if (u > maxV) maxV = u;
                }

                AddUniqueSeam(seams, minV);
                AddUniqueSeam(seams, maxV);
            }

            // 2. Добавляем границы занятых участков
            if (_occupiedSpans.TryGetValue((lineId, courseIndex), out var spans))
            {
                // Ends of registered spans are added as seams, even for spans that have no block.
                foreach (var span in spans)
                {
                    AddUniqueSeam(seams, span.start);
                    AddUniqueSeam(seams, span.end);
                }
            }

            seams.Sort();
            return seams;
        }

        private void AddArcCourseSeams(
            Guid lineId,
            int courseIndex,
            ArcCircleMetrics arcMetrics,
            List<double> seams)
        {
            // Maps each outline point to a distance along the arc, measured from its start. The
            // polar angle is shifted so the arc's middle lands at π, giving a signed offset from
            // the middle. That offset is oriented by SagittaSign, scaled by the radius, and moved
            // by half the arc length.
            var midAngle = arcMetrics.StartAngleRad + 0.5 * arcMetrics.SweepAngleRad;

            foreach (var block in _generatedBlocks)
            {
                if (block.CourseIndex != courseIndex || block.ParentLineId != lineId)
                    continue;

                var worldPoints = block.GetWorldOutlinePoints();
                var minAngle = double.MaxValue;
                var maxAngle = double.MinValue;

                foreach (var point in worldPoints)
                {
                    var pointAngle = Math.Atan2(point.Y - arcMetrics.Center.Y, point.X - arcMetrics.Center.X);
                    // C# % keeps the sign of the dividend, so negative results are brought back
                    // into [0, 2π) on the next line.
                    var relativeAngle = (pointAngle - midAngle + Math.PI) % (2.0 * Math.PI);
                    if (relativeAngle < 0)
                        relativeAngle += 2.0 * Math.PI;

                    var localU = (relativeAngle - Math.PI) * arcMetrics.SagittaSign;
                    // For example, with radius 5000 and arc length 3000, a point at the mid angle
                    // gives 1500, and a point 0.1 rad further in the SagittaSign direction gives
                    // 2000.
                    var metricU = 0.5 * arcMetrics.ArcLength + arcMetrics.Radius * localU;
                    if (metricU < minAngle) minAngle = metricU;
                    if (metricU > maxAngle) maxAngle = metricU;
                }

                // A block whose points all map to one value adds no seams.
                if (minAngle < maxAngle)
                {
                    AddUniqueSeam(seams, minAngle);
                    AddUniqueSeam(seams, maxAngle);
                }
            }

            if (_occupiedSpans.TryGetValue((lineId, courseIndex), out var spans))
            {
                foreach (var span in spans)
                {
                    AddUniqueSeam(seams, span.start);
                    AddUniqueSeam(seams, span.end);
                }
            }

            seams.Sort();
        }

        private static void AddUniqueSeam(List<double> seams, double value)
        {
            // Rounds to 0.1 and skips values within 1.0 of a stored seam, so the first arrival
            // wins. For example, with 600.0 stored, 600.74 is dropped and 601.2 is added.
            var rounded = Math.Round(value, 1);
            if (!seams.Any(s => Math.Abs(s - rounded) < 1.0))
            {
                seams.Add(rounded);
            }
        }

        /// <summary>
        /// Переносит найденные знаки внутрь в общий словарь.
        /// Стены с уже проставленным знаком не перезаписываются.
        /// </summary>
        private void MergeWallInwardSigns(Dictionary<Guid, int> wallInwardSigns)
        {
            foreach (var kvp in wallInwardSigns)
            {
                // Only the key is checked; TryBuildCyclicWallInwardSigns only produces +1 or -1.
                if (!_wallInwardSigns.ContainsKey(kvp.Key))
                    _wallInwardSigns[kvp.Key] = kvp.Value;
            }
        }
    }
}
