/*
 * Splits one wall line into two at a node and merges two aligned walls meeting at a node into one,
 * keeping openings, contours, dimension anchors and parallel/perpendicular references consistent.
 * SplitLine removes the original line and inserts two halves at its old index, moving its opening
 * objects between them by position. TryMergeCollinearWallsAtNode does the reverse: it picks a
 * dominant line by score, checks direction alignment or arc compatibility, builds one line
 * spanning the two far nodes, shifts openings, redirects references, and finally passes the shared
 * node to RemoveNodeIfUnused. CanMergeLine runs the same geometric test without changing anything,
 * and the last three methods call split or merge after node edits and snapping.
 */
using DaltaZo.Core.Models;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services.Cad2D;
using DaltaZo.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using AngularType = DaltaZo.Models.AngularConstraint;

namespace DaltaZo.Views;

public partial class CadCanvas : Canvas
{
    /// <summary>
    /// Returns (null, null) when an endpoint or the node is missing, (line, null) when the line is
    /// left whole, and the two new halves otherwise. On success the original line is removed from
    /// the project and its OpeningModel objects are moved into the halves with rewritten distances.
    /// </summary>
    private (LineModel? NewLine1, LineModel? NewLine2) SplitLine(LineModel line, NodeModel newNode, ProjectDocument project)
    {
        // Endpoints come from the navigation properties first, with a lookup by id in
        // project.Nodes when a reference is not populated.
        var startNode = line.StartNode ?? project.Nodes.FirstOrDefault(n => n.Id == line.StartNodeId);
        var endNode = line.EndNode ?? project.Nodes.FirstOrDefault(n => n.Id == line.EndNodeId);

        if (startNode == null || endNode == null || newNode == null)
            return (null, null);

        // Узел из другой плоскости линию не разбивает.
        if (!IsPlaneMatch(line.PlaneId, newNode.PlaneId, project))
        {
            return (line, null);
        }

        // Узел совпадает с концом линии — разбивать нечего.
        if (newNode.Id == startNode.Id || newNode.Id == endNode.Id)
        {
            return (line, null);
        }

        double leftArcSagitta = 0.0;
        double rightArcSagitta = 0.0;
        double totalLength;
        double splitLength;
        // On the arc path lengths are measured along the arc; on the straight path they are chord
        // distances.
        bool isArcSplit = line.TryGetArcMetrics(out var splitMetrics);

        if (isArcSplit)
        {
            // ComputeSplitArcs projects the node onto the arc and yields each half's sagitta and
            // the left arc length; if it fails the line stays whole.
            if (!ArcGeometryHelper.ComputeSplitArcs(in splitMetrics, new Point(newNode.X, newNode.Y), out leftArcSagitta, out rightArcSagitta, out var leftArcLength, out var projectedPoint))
                return (line, null);

            // The node is moved onto the projected point, rounded to 0.1 (e.g. 123.456 becomes
            // 123.5); a locked axis keeps its coordinate even if that leaves the node off the arc.
            if (!newNode.IsLockedX) newNode.X = Math.Round(projectedPoint.X, 1);
            if (!newNode.IsLockedY) newNode.Y = Math.Round(projectedPoint.Y, 1);

            totalLength = splitMetrics.ArcLength;
            splitLength = leftArcLength;
        }
        else
        {
            // The node is not projected onto a straight line; its plain distance to the start
            // becomes the split position.
            double pointToStart = Math.Sqrt(Math.Pow(newNode.X - startNode.X, 2) + Math.Pow(newNode.Y - startNode.Y, 2));
            double pointToEnd = Math.Sqrt(Math.Pow(newNode.X - endNode.X, 2) + Math.Pow(newNode.Y - endNode.Y, 2));
            totalLength = Math.Sqrt(Math.Pow(endNode.X - startNode.X, 2) + Math.Pow(endNode.Y - startNode.Y, 2));

            // Если узел слишком близко к концу, не разбиваем
            if (pointToStart <= 1.5 || pointToEnd <= 1.5 || totalLength <= 2.0) 
                return (line, null);

            splitLength = pointToStart;
        }

        // Clamped so that a split position beyond the line's length gives 0 rather than a negative
        // remainder, e.g. total 100 and split 103 give 0.
        double remainingLength = Math.Max(0.0, totalLength - splitLength);

        // Both halves share this plane, falling back from the start node's plane to the line's,
        // then to the first project plane.
        var commonPlane = startNode.Plane ?? line.Plane ?? project.Planes.FirstOrDefault();

        // The first half runs from the original start to the new node, so positions along it equal
        // positions along the original.
        var newLine1 = new LineModel
        {
            StartNodeId = startNode.Id,
            EndNodeId = newNode.Id,
            StartNode = startNode,
            EndNode = newNode,
            PlaneId = startNode.PlaneId,
            Plane = commonPlane,
            Openings = new System.Collections.ObjectModel.ObservableCollection<OpeningModel>() // Новые линии начинаются с чистого листа
        };

        newLine1.AttachedNodes.Add(startNode);
        newLine1.AttachedNodes.Add(newNode);
        // The sagitta below is assigned after the property copy, so each half keeps its own value
        // and not the original's.
        TryCopyLineProperties(line, newLine1);
        
        // У каждой половины дуги своя стрела прогиба
        if (isArcSplit)
        {
            newLine1.ArcSagitta = leftArcSagitta;
        }

        var newLine2 = new LineModel
        {
            StartNodeId = newNode.Id,
            EndNodeId = endNode.Id,
            StartNode = newNode,
            EndNode = endNode,
            PlaneId = startNode.PlaneId,
            Plane = commonPlane,
            Openings = new System.Collections.ObjectModel.ObservableCollection<OpeningModel>()
        };

        newLine2.AttachedNodes.Add(newNode);
        newLine2.AttachedNodes.Add(endNode);
        TryCopyLineProperties(line, newLine2);

        if (isArcSplit)
        {
            newLine2.ArcSagitta = rightArcSagitta;
        }

        // Распределяем проемы
        if (line.Openings != null && line.Openings.Count > 0)
        {
            // ToList takes a snapshot; the same opening instances are reassigned, not copied.
            foreach (var op in line.Openings.ToList())
            {
                // An opening goes to the first half when its centre lies at or before the split
                // point plus 0.5. Example: split at 300, opening at 250 with width 100 has centre
                // 300, goes to half 1 and is clamped to at most 200 so it fits; at 260 it goes to
                // half 2 with distance 260 - 300 = -40 clamped to 0.
                if (op.DistanceFromStart + op.Width * 0.5 <= splitLength + 0.5)
                {
                    op.DistanceFromStart = Math.Clamp(op.DistanceFromStart, 0, Math.Max(0, splitLength - op.Width));
                    newLine1.Openings.Add(op);
                }
                else
                {
                    op.DistanceFromStart = Math.Clamp(op.DistanceFromStart - splitLength, 0, Math.Max(0, remainingLength - op.Width));
                    newLine2.Openings.Add(op);
                }
            }
        }

        // Заменяем линию на две в коллекции
        var lineIndex = project.Lines.IndexOf(line);
        RemoveLineFromProject(project, line, false, null);

        if (lineIndex >= 0 && lineIndex <= project.Lines.Count)
        {
            project.Lines.Insert(lineIndex, newLine1);
            project.Lines.Insert(lineIndex + 1, newLine2);
        }
        else
        {
            project.Lines.Add(newLine1);
            project.Lines.Add(newLine2);
        }
        
        // In each contour that held the old line, the two halves replace it in the contour's
        // traversal order.
        if (project.Contours != null)
        {
            foreach (var contour in project.Contours)
            {
                if (contour.Lines != null)
                {
                    int idx = -1;
                    for (int i = 0; i < contour.Lines.Count; i++)
                    {
                        if (contour.Lines[i].Id == line.Id)
                        {
                            idx = i;
                            break;
                        }
                    }
                    if (idx >= 0)
                    {
                        // Если предыдущий сегмент контура примыкает к концу линии,
                        // контур обходит линию в обратном направлении.
                        bool isReverse = false;
                        if (contour.Lines.Count > 1)
                        {
                            // The previous segment wraps around, so at index 0 of a four-line
                            // contour it is index 3.
                            var prevLine = contour.Lines[(idx - 1 + contour.Lines.Count) % contour.Lines.Count];
                            // If the previous segment touches the old end node, the contour enters
                            // this line from its end, so the half ending at endNode must come
                            // first.
                            if (prevLine.StartNodeId == endNode.Id || prevLine.EndNodeId == endNode.Id)
                            {
                                isReverse = true;
                            }
                        }

                        contour.Lines.RemoveAt(idx);
                        
                        if (isReverse)
                        {
                            contour.Lines.Insert(idx, newLine2);
                            contour.Lines.Insert(idx + 1, newLine1);
                        }
                        else
                        {
                            contour.Lines.Insert(idx, newLine1);
                            contour.Lines.Insert(idx + 1, newLine2);
                        }
                        
                        // Closure is rechecked after each contour is edited.
                        contour.ValidateClosure();
                    }
                }
            }
        }

        // Переносим привязки размеров на новые линии
        if (project.Dimensions != null)
        {
            // For each dimension end anchored to the old line, this decides which half now carries
            // it.
            foreach (var dim in project.Dimensions)
            {
                bool isStartOnLine = dim.StartWallLineId == line.Id;
                bool isEndOnLine = dim.EndWallLineId == line.Id;

                if (isStartOnLine)
                {
                    // An anchor belongs to the second half when its element is the old end node or
                    // an opening moved there; otherwise it does when its element is neither the
                    // start node nor a first-half opening and its point lies farther from the line
                    // start than splitLength.
                    bool isOnLine2 = dim.StartElementId == endNode.Id || newLine2.Openings.Any(op => op.Id == dim.StartElementId);
                    if (!isOnLine2)
                    {
                        Point startPt = new Point(dim.StartX, dim.StartY);
                        isOnLine2 = dim.StartElementId != startNode.Id
                            && !newLine1.Openings.Any(op => op.Id == dim.StartElementId)
                            && DistanceFromLineStart(line, startPt) > splitLength;
                    }

                    dim.StartWallLineId = isOnLine2 ? newLine2.Id : newLine1.Id;
                    // Phantom wall face anchors are re-pointed at the start node of the chosen
                    // half.
                    if (dim.StartAnchorKind == DimensionAnchorKind.PhantomWallFace)
                    {
                        dim.StartElementId = isOnLine2 ? newLine2.StartNodeId : newLine1.StartNodeId;
                    }
                }

                if (isEndOnLine)
                {
                    bool isOnLine2 = dim.EndElementId == endNode.Id || newLine2.Openings.Any(op => op.Id == dim.EndElementId);
                    if (!isOnLine2)
                    {
                        Point endPt = new Point(dim.EndX, dim.EndY);
                        isOnLine2 = dim.EndElementId != startNode.Id
                            && !newLine1.Openings.Any(op => op.Id == dim.EndElementId)
                            && DistanceFromLineStart(line, endPt) > splitLength;
                    }

                    dim.EndWallLineId = isOnLine2 ? newLine2.Id : newLine1.Id;
                    if (dim.EndAnchorKind == DimensionAnchorKind.PhantomWallFace)
                    {
                        dim.EndElementId = isOnLine2 ? newLine2.StartNodeId : newLine1.StartNodeId;
                    }
                }
            }
        }

        return (newLine1, newLine2);
    }

    /// <summary>
    /// Попытка найти и выполнить слияние двух коллинеарных и однотипных стен, сходящихся в этом узле.
    /// В случае успеха старая связка стен удаляется (узел — если к нему не примыкают фантомные стены), а создается одна длинная стена.
    /// </summary>
    /// <param name="sharedNode">Общий узел, на котором происходит слияние.</param>
    /// <param name="project">Текущий проект.</param>
    /// <param name="allowHeterogeneousMerge">Если true, не требует совпадения толщины, системы блоков, высоты ряда и стиля ограждения.</param>
    /// <returns>True, если слияние успешно выполнено; иначе false.</returns>
    public bool TryMergeCollinearWallsAtNode(NodeModel sharedNode, ProjectDocument project, bool allowHeterogeneousMerge = false)
    {
        // Fails without changes on a null node or a project without lines.
        if (sharedNode == null || project?.Lines == null)
        {
            return false;
        }

        // Phantom walls do not count toward the two walls being merged, but they stay in
        // incidentLines for scoring the dominant line.
        var incidentLines = GetProjectLines(project)
            .Where(l => l.StartNodeId == sharedNode.Id || l.EndNodeId == sharedNode.Id)
            .ToList();
        var mergeLines = incidentLines
            .Where(l => !l.IsPhantomWall)
            .ToList();

        if (mergeLines.Count != 2)
        {
            return false;
        }

        var lineA = mergeLines[0];
        var lineB = mergeLines[1];

        // Условия: обе линии принадлежат одной плоскости и одинакового типа (обе обычные прямые или обе дуги)
        if (!IsPlaneMatch(lineA.PlaneId, lineB.PlaneId, project) || lineA.IsArc != lineB.IsArc)
        {
            return false;
        }

        // Для слипания однотипных элементов свойства толщины, блочности, конструктива и стилистики должны совпадать в пределах погрешности.
        if (!allowHeterogeneousMerge)
        {
            // Thickness and course height may differ by up to 1.0 (e.g. 200 and 200.8 pass);
            // railing style is compared only when lineA is a railing.
            if (Math.Abs(lineA.Thickness - lineB.Thickness) > 1.0 ||
                lineA.BlockSystem != lineB.BlockSystem ||
                Math.Abs(lineA.UnitCourseHeight - lineB.UnitCourseHeight) > 1.0 ||
                (lineA.IsBalconyRailing && lineA.RailingStyle != lineB.RailingStyle))
            {
                return false;
            }
        }

        // The far end of each line is found by reference first, then by id lookup.
        var otherNodeA = lineA.StartNodeId == sharedNode.Id ? lineA.EndNode : lineA.StartNode;
        if (otherNodeA == null)
        {
            otherNodeA = project.Nodes.FirstOrDefault(n => n.Id == (lineA.StartNodeId == sharedNode.Id ? lineA.EndNodeId : lineA.StartNodeId));
        }
        var otherNodeB = lineB.StartNodeId == sharedNode.Id ? lineB.EndNode : lineB.StartNode;
        if (otherNodeB == null)
        {
            otherNodeB = project.Nodes.FirstOrDefault(n => n.Id == (lineB.StartNodeId == sharedNode.Id ? lineB.EndNodeId : lineB.StartNodeId));
        }

        // Two lines joining the same two nodes would collapse into a zero-length line, so that
        // case is refused.
        if (otherNodeA == null || otherNodeB == null || otherNodeA.Id == otherNodeB.Id)
        {
            return false;
        }

        // The merged line keeps the dominant line's direction. dominantLine and subordinateLine
        // are the segments that come first and second along the merged line, from farNode through
        // sharedNode to incidentFarNode, so dominantLine can be the non-dominant one.
        var dominant = ChooseDominantMergeLine(lineA, otherNodeA, lineB, otherNodeB, incidentLines);
        var subordinate = ReferenceEquals(dominant, lineA) ? lineB : lineA;
        bool keepDirection = ReferenceEquals(dominant, lineA)
            ? lineA.StartNodeId == otherNodeA.Id
            : lineB.StartNodeId == sharedNode.Id;
        var farNode = keepDirection ? otherNodeA : otherNodeB;
        var incidentFarNode = keepDirection ? otherNodeB : otherNodeA;
        var dominantLine = keepDirection ? lineA : lineB;
        var subordinateLine = keepDirection ? lineB : lineA;

        // A flag is true when that segment runs opposite to the merged direction; its openings,
        // sagitta and dimension sides are then mirrored.
        bool reverseFarOpenings = dominantLine.StartNodeId != farNode.Id;
        bool reverseIncidentOpenings = subordinateLine.StartNodeId != sharedNode.Id;

        // Дополнительная проверка коллинеарности/касательности: cos угла между направлениями
        // должен быть не меньше 0.995 (~6°).
        // Иначе «короб» (две стены под 90°) склеивался в один силуэтный профиль.
        bool mergedArc = lineA.IsArc && lineB.IsArc;
        double mergedArcSagitta = 0.0;

        if (mergedArc)
        {
            // Sagittas are negated for reversed segments so both are taken in the merged line's
            // direction before the merged arc is computed.
            double sagittaViaFarNode = reverseFarOpenings ? -dominantLine.ArcSagitta : dominantLine.ArcSagitta;
            double sagittaViaIncident = reverseIncidentOpenings ? -subordinateLine.ArcSagitta : subordinateLine.ArcSagitta;

            if (!ArcGeometryHelper.TryComputeMergedArcSagitta(
                    new Point(farNode.X, farNode.Y), new Point(sharedNode.X, sharedNode.Y), sagittaViaFarNode,
                    new Point(incidentFarNode.X, incidentFarNode.Y), sagittaViaIncident,
                    out mergedArcSagitta))
            {
                return false;
            }
        }
        else
        {
            // A points from farNode to the shared node and B from the shared node to the other far
            // node; their normalized dot product is the cosine of the turn, 1 for a straight
            // continuation, 0 at 90° and -1 for a fold-back.
            double dxA = sharedNode.X - farNode.X;
            double dyA = sharedNode.Y - farNode.Y;
            double lenA = Math.Sqrt(dxA * dxA + dyA * dyA);
            double dxB = incidentFarNode.X - sharedNode.X;
            double dyB = incidentFarNode.Y - sharedNode.Y;
            double lenB = Math.Sqrt(dxB * dxB + dyB * dyB);

            // Segments shorter than 1.0 are refused, which also keeps the divisions away from zero
            // length.
            if (lenA < 1.0 || lenB < 1.0)
            {
                return false;
            }

            const double MergeAlignmentMinCosine = 0.995;
            if ((dxA / lenA) * (dxB / lenB) + (dyA / lenA) * (dyB / lenB) < MergeAlignmentMinCosine)
            {
                return false;
            }
        }

        // These span lengths set where the second segment's openings start and how reversed
        // openings are mirrored.
        double lengthA = dominantLine.WallSpanLength;
        double lengthB = subordinateLine.WallSpanLength;

        var commonPlane = dominant.Plane ?? farNode.Plane ?? project.Planes.FirstOrDefault();
        // The merged line takes the dominant line's plane id unless it is Guid.Empty, in which
        // case the far node's is used.
        var mergedLine = new LineModel
        {
            StartNodeId = farNode.Id,
            EndNodeId = incidentFarNode.Id,
            StartNode = farNode,
            EndNode = incidentFarNode,
            PlaneId = dominant.PlaneId != Guid.Empty ? dominant.PlaneId : farNode.PlaneId,
            Plane = commonPlane,
            Openings = new System.Collections.ObjectModel.ObservableCollection<OpeningModel>()
        };

        mergedLine.AttachedNodes.Add(farNode);
        mergedLine.AttachedNodes.Add(incidentFarNode);
        
        // Наследуем свойства от доминирующей линии
        TryCopyLineProperties(dominant, mergedLine);

        // A merged arc gets the computed sagitta; a straight merge takes the subordinate's angular
        // type when the copied type is Oblique and the subordinate's is not.
        if (mergedArc)
        {
            mergedLine.ArcSagitta = mergedArcSagitta;
        }
        else if (mergedLine.AngularType == AngularType.Oblique && subordinate.AngularType != AngularType.Oblique)
        {
            mergedLine.AngularType = subordinate.AngularType;
        }

        // When the copied properties make the merged line a railing, no openings are carried over.
        if (!mergedLine.IsBalconyRailing)
        {
            // Перенос проемов первой склеиваемой линии
            if (dominantLine.Openings != null)
            {
                foreach (var op in dominantLine.Openings)
                {
                    // Reversed openings are mirrored: length 400, opening at 50 with width 100
                    // becomes 400 - 50 - 100 = 250, floored at 0.
                    op.DistanceFromStart = reverseFarOpenings
                        ? Math.Max(0.0, lengthA - op.DistanceFromStart - op.Width)
                        : op.DistanceFromStart;
                    mergedLine.Openings.Add(op);
                }
            }

            // Перенос проемов второй склеиваемой линии (со смещением)
            if (subordinateLine.Openings != null)
            {
                foreach (var op in subordinateLine.Openings)
                {
                    double shiftedDistance = reverseIncidentOpenings
                        ? Math.Max(0.0, lengthB - op.DistanceFromStart - op.Width)
                        : op.DistanceFromStart;
                    // Second-segment openings are offset by the first segment's length, e.g. 400 +
                    // 30 = 430.
                    op.DistanceFromStart = lengthA + shiftedDistance;
                    mergedLine.Openings.Add(op);
                }
            }
        }

        // Переносим привязки параллельности и перпендикулярности на новую линию
        if (!mergedArc)
        {
            // The dominant line's reference wins over the subordinate's, and a reference to either
            // merged segment is dropped so the new line cannot point at a removed line.
            mergedLine.ParallelToLineId = dominant.ParallelToLineId ?? subordinate.ParallelToLineId;
            if (mergedLine.ParallelToLineId == lineA.Id || mergedLine.ParallelToLineId == lineB.Id)
            {
                mergedLine.ParallelToLineId = null;
            }
            mergedLine.PerpendicularToLineId = dominant.PerpendicularToLineId ?? subordinate.PerpendicularToLineId;
            if (mergedLine.PerpendicularToLineId == lineA.Id || mergedLine.PerpendicularToLineId == lineB.Id)
            {
                mergedLine.PerpendicularToLineId = null;
            }

            // Other lines constrained to either old segment are redirected to the merged line.
            foreach (var line in project.Lines)
            {
                if (line.Id == lineA.Id || line.Id == lineB.Id)
                {
                    continue;
                }

                if (line.ParallelToLineId == lineA.Id || line.ParallelToLineId == lineB.Id)
                {
                    line.ParallelToLineId = mergedLine.Id;
                }

                if (line.PerpendicularToLineId == lineA.Id || line.PerpendicularToLineId == lineB.Id)
                {
                    line.PerpendicularToLineId = mergedLine.Id;
                }
            }
        }

        // Заменяем две линии на одну длинную в коллекции
        var lineAIndex = project.Lines.IndexOf(dominantLine);
        RemoveLineFromProject(project, dominantLine, false, null);
        RemoveLineFromProject(project, subordinateLine, false, null);
        if (lineAIndex >= 0 && lineAIndex <= project.Lines.Count)
        {
            project.Lines.Insert(lineAIndex, mergedLine);
        }
        else
        {
            project.Lines.Add(mergedLine);
        }

        // Обновляем ссылки в контурах
        if (project.Contours != null)
        {
            // The first occurrence of either segment is replaced in place, then every other
            // occurrence of either segment or of the merged line is removed, walking backward so
            // removals do not shift unvisited indices.
            foreach (var contour in project.Contours)
            {
                if (contour.Lines != null)
                {
                    int index = -1;
                    for (int i = 0; i < contour.Lines.Count; i++)
                    {
                        if (contour.Lines[i].Id == lineA.Id || contour.Lines[i].Id == lineB.Id)
                        {
                            index = i;
                            break;
                        }
                    }
                    if (index >= 0)
                    {
                        contour.Lines[index] = mergedLine;
                        // Убираем вторую линию слипания и повторы новой линии
                        for (int i = contour.Lines.Count - 1; i >= 0; i--)
                        {
                            if (i != index && (contour.Lines[i].Id == lineA.Id || contour.Lines[i].Id == lineB.Id || contour.Lines[i].Id == mergedLine.Id))
                            {
                                contour.Lines.RemoveAt(i);
                            }
                        }
                        contour.ValidateClosure();
                    }
                }
            }
        }

        // Обновляем привязки размеров
        if (project.Dimensions != null)
        {
            // Iterates over a snapshot of the dimensions.
            foreach (var dim in project.Dimensions.ToList())
            {
                if (dim.StartWallLineId == lineA.Id || dim.StartWallLineId == lineB.Id)
                {
                    // The side sign is flipped when the segment the anchor was on ran opposite to
                    // the merged line.
                    bool flipSide = dim.StartWallLineId == dominantLine.Id ? reverseFarOpenings : reverseIncidentOpenings;
                    dim.StartWallLineId = mergedLine.Id;
                    if (flipSide)
                    {
                        dim.StartWallSideSign = -dim.StartWallSideSign;
                    }
                    // Start anchors on the shared node move to farNode and end anchors to
                    // incidentFarNode, so no dimension keeps pointing at a node that may be
                    // deleted.
                    if (dim.StartElementId == sharedNode.Id)
                    {
                        dim.StartElementId = farNode.Id;
                    }
                }
                else if (dim.StartElementId == sharedNode.Id && dim.StartAnchorKind == DimensionAnchorKind.ClassicNode)
                {
                    dim.StartElementId = farNode.Id;
                }

                if (dim.EndWallLineId == lineA.Id || dim.EndWallLineId == lineB.Id)
                {
                    bool flipSide = dim.EndWallLineId == dominantLine.Id ? reverseFarOpenings : reverseIncidentOpenings;
                    dim.EndWallLineId = mergedLine.Id;
                    if (flipSide)
                    {
                        dim.EndWallSideSign = -dim.EndWallSideSign;
                    }
                    if (dim.EndElementId == sharedNode.Id)
                    {
                        dim.EndElementId = incidentFarNode.Id;
                    }
                }
                else if (dim.EndElementId == sharedNode.Id && dim.EndAnchorKind == DimensionAnchorKind.ClassicNode)
                {
                    dim.EndElementId = incidentFarNode.Id;
                }
            }
        }

        // Удаляем общий узел, если на него не ссылаются фантомные стены
        RemoveNodeIfUnused(sharedNode, project);
        return true;
    }

    /// <summary>
    /// Scores come from ComputeMergeLineScore with the other line's id and all incident lines; ties
    /// go to lineA.
    /// </summary>
    private static LineModel ChooseDominantMergeLine(LineModel lineA, NodeModel otherNodeA, LineModel lineB, NodeModel otherNodeB, List<LineModel> incidentLines)
    {
        var scoreA = ComputeMergeLineScore(lineA, otherNodeA, lineB.Id, incidentLines);
        var scoreB = ComputeMergeLineScore(lineB, otherNodeB, lineA.Id, incidentLines);

        return scoreB > scoreA ? lineB : lineA;
    }

    /// <summary>
    /// Удаляет узел без линий; если в узле сходятся ровно две линии, пробует слить их в одну.
    /// </summary>
    private void CleanupOrMergeNode(NodeModel node, ProjectDocument project)
    {
        var incidentLines = GetProjectLines(project)
            .Where(l => l.StartNodeId == node.Id || l.EndNodeId == node.Id)
            .ToList();

        if (incidentLines.Count == 0)
        {
            project.Nodes.Remove(node);
            return;
        }

        if (incidentLines.Count == 2)
        {
            // The count here includes phantom walls while the merge counts only non-phantom ones;
            // the merge result is ignored and it may still refuse.
            TryMergeCollinearWallsAtNode(node, project, false);
        }
    }

    /// <summary>
    /// Проверяет, можно ли слить два однотипных сегмента, сходящихся в узле connecting,
    /// в единый сегмент без разрыва топологии.
    /// </summary>
    private static bool CanMergeLine(LineModel segA, LineModel segB, NodeModel connecting, ProjectDocument project)
    {
        if (!IsPlaneMatch(segA.PlaneId, segB.PlaneId, project) || segA.IsArc != segB.IsArc)
        {
            return false;
        }

        var farA = segA.StartNodeId == connecting.Id ? segA.EndNode : segA.StartNode;
        if (farA == null)
        {
            farA = project.Nodes.FirstOrDefault(n => n.Id == (segA.StartNodeId == connecting.Id ? segA.EndNodeId : segA.StartNodeId));
        }

        var farB = segB.StartNodeId == connecting.Id ? segB.EndNode : segB.StartNode;
        if (farB == null)
        {
            farB = project.Nodes.FirstOrDefault(n => n.Id == (segB.StartNodeId == connecting.Id ? segB.EndNodeId : segB.StartNodeId));
        }

        if (farA == null || farB == null || farA.Id == farB.Id)
        {
            return false;
        }

        if (segA.IsArc && segB.IsArc)
        {
            // Sagittas are signed in the far-A to connecting to far-B direction, the same
            // normalization as in TryMergeCollinearWallsAtNode.
            double sagittaA = segA.StartNodeId == farA.Id ? segA.ArcSagitta : -segA.ArcSagitta;
            double sagittaB = segB.StartNodeId == connecting.Id ? segB.ArcSagitta : -segB.ArcSagitta;

            return ArcGeometryHelper.TryComputeMergedArcSagitta(
                new Point(farA.X, farA.Y), new Point(connecting.X, connecting.Y), sagittaA,
                new Point(farB.X, farB.Y), sagittaB,
                out _);
        }

        double dxA = connecting.X - farA.X;
        double dyA = connecting.Y - farA.Y;
        double lenA = Math.Sqrt(dxA * dxA + dyA * dyA);

        double dxB = farB.X - connecting.X;
        double dyB = farB.Y - connecting.Y;
        double lenB = Math.Sqrt(dxB * dxB + dyB * dyB);

        if (lenA < 1.0 || lenB < 1.0)
        {
            return false;
        }

        // Проекция векторов соединения должна подтверждать коллинеарность
        const double MergeAlignmentMinCosine = 0.995;
        double cos = (dxA / lenA) * (dxB / lenB) + (dyA / lenA) * (dyB / lenB);
        // The comparison is strict, so a cosine of exactly 0.995 passes in
        // TryMergeCollinearWallsAtNode but not here.
        return cos > MergeAlignmentMinCosine;
    }

    /// <summary>
    /// Splits the line at the node only when both ends are populated and the planes match, then
    /// refreshes rendering; the halves returned by SplitLine are not used.
    /// </summary>
    private void AutoArrangeAtNode(LineModel? line, NodeModel? node, MainViewModel vm)
    {
        if (line?.StartNode == null || line.EndNode == null || node == null || vm.CurrentProject == null)
        {
            return;
        }

        if (!IsPlaneMatch(line.PlaneId, node.PlaneId, vm.CurrentProject))
        {
            return;
        }

        SplitLine(line, node, vm.CurrentProject);
        UpdateFloorAwareRendering(vm.CurrentProject);
    }

    /// <summary>
    /// Looks for the nearest snap at the node's current position in the current view and, on a line
    /// or midpoint snap to a different line in the same plane, splits that line at the node.
    /// </summary>
    private void EvaluateSnapping(NodeModel node, MainViewModel vm)
    {
        if (vm.CurrentProject == null)
        {
            return;
        }

        var snapPt = new Point(node.X, node.Y);
        var snapResult = FindNearestSnap(snapPt, _currentView, vm.CurrentProject);

        if (snapResult.Type is SnapType.Line or SnapType.Midpoint)
        {
            var targetLine = snapResult.SnappedItem as LineModel;
            if (targetLine != null &&
                IsPlaneMatch(targetLine.PlaneId, node.PlaneId, vm.CurrentProject) &&
                targetLine.StartNodeId != node.Id &&
                targetLine.EndNodeId != node.Id)
            {
                SplitLine(targetLine, node, vm.CurrentProject);
                UpdateFloorAwareRendering(vm.CurrentProject);
            }
        }
    }
}
