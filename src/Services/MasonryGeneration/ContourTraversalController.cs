/*
 * Turns a contour into an ordered walk of wall steps for one masonry course, where each step gives
 * a line and the nodes it leaves from and arrives at. GetPath first has the contour order its
 * lines. It then reverses the walk on odd courses, so successive courses run in opposite
 * directions, and orients each line so that consecutive steps share a node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.MasonryGeneration;

namespace DaltaZo.Services.MasonryGeneration
{
    public class ContourStep
    {
        public LineModel Line { get; set; } = default!;
        public NodeModel From { get; set; } = default!;
        public NodeModel To { get; set; } = default!;
    }

    public class ContourTraversalController
    {
        /// <summary>
        /// Возвращает упорядоченный список шагов (линий) контура для текущего ряда,
        /// гарантируя последовательность топологии (ориентацию линий).
        /// </summary>
        public List<ContourStep> GetPath(ContourModel contour, int courseIndex)
        {
            var path = new List<ContourStep>();
            if (contour?.Lines == null || contour.Lines.Count == 0)
                return path;

            // Топологическая сортировка линий контура
            contour.SortLinesSequentially();

            // Odd indices such as 3, and negative odd ones such as -1, reverse the order; courses
            // 0 and 2 keep it.
            bool isReverse = courseIndex % 2 != 0;
            var displayLines = (isReverse ? contour.Lines.AsEnumerable().Reverse() : contour.Lines).Where(l => l != null).ToList();

            NodeModel? currentStart = null;
            for (int i = 0; i < displayLines.Count; i++)
            {
                var dl = displayLines[i];
                // Lines missing a node are skipped without changing currentStart, so the next line
                // is still matched against the last node reached.
                if (dl.StartNode == null || dl.EndNode == null) continue;

                NodeModel current, nextNode;
                // If the line touches the node where the previous step ended, the walk continues
                // through that node, whichever way the line is stored.
                if (currentStart != null && (dl.StartNodeId == currentStart.Id || dl.EndNodeId == currentStart.Id))
                {
                    // Продолжаем в том же направлении
                    current = currentStart;
                    nextNode = dl.StartNodeId == current.Id ? dl.EndNode : dl.StartNode;
                }
                else
                {
                    // Ориентация по общему узлу со следующей линией
                    if (i + 1 < displayLines.Count)
                    {
                        var nextLine = displayLines[i + 1];
                        // When the chain is broken, as it is for the first line, the step is
                        // oriented to end at the node this line shares with the next one. For
                        // example, if dl's start equals the next line's end, the step runs from
                        // dl's end to dl's start.
                        bool dlIsStartLine = dl.StartNodeId == nextLine.StartNodeId || dl.StartNodeId == nextLine.EndNodeId;
                        bool dlIsEndLine = dl.EndNodeId == nextLine.StartNodeId || dl.EndNodeId == nextLine.EndNodeId;

                        if (dlIsStartLine && !dlIsEndLine)
                        {
                            nextNode = dl.StartNode;
                            current = dl.EndNode;
                        }
                        else if (dlIsEndLine && !dlIsStartLine)
                        {
                            nextNode = dl.EndNode;
                            current = dl.StartNode;
                        }
                        else
                        {
                            // If both ends or neither end is shared with the next line, the stored
                            // direction is used, flipped on reversed courses.
                            current = isReverse ? dl.EndNode : dl.StartNode;
                            nextNode = isReverse ? dl.StartNode : dl.EndNode;
                        }
                    }
                    else
                    {
                        current = isReverse ? dl.EndNode : dl.StartNode;
                        nextNode = isReverse ? dl.StartNode : dl.EndNode;
                    }
                }

                path.Add(new ContourStep { Line = dl, From = current, To = nextNode });
                // The end of this step becomes the anchor that the next line is matched against.
                currentStart = nextNode;
            }
            return path;
        }
    }
}
