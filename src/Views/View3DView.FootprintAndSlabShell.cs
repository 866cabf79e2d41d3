/*
 * Turns a grid of occupied plan cells into slab meshes for the 3D view, and handles the view's
 * rebar, stress-map, hazard and analysis controls. Sorted, de-duplicated coordinates become the
 * cell boundaries, and a bool mask marks which cells are occupied. From that mask the helpers
 * derive merged rectangles, boundary edges with normals, and a largest rectangle with leftover
 * wings. BuildJackAndPaintShell fills a cold and a warm mesh according to the slab type, and
 * AppendJackPlateStandardizedSheet then colours and freezes them into a model group. The event
 * handlers rerun the structural analysis, cache the report, and read it back when the mouse hovers
 * over a block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using DaltaZo.ViewModels;
using DaltaZo.Services.Rendering3D;
using DaltaZo.Services.StructuralAnalysis;
using DaltaZo.Models;

namespace DaltaZo.Views
{
    public partial class View3DView : global::System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Builds a one-cell grid for a plain rectangle. The four edges run head to tail around it,
        /// and each normal uses the same convention as ExtractGridEdges: the vector points toward
        /// the filled cell, so the min-Y edge gets (0, 1).
        /// </summary>
        private static FootprintGrid CreateSingleRectFootprint(Rect rect)
        {
            var fp = new FootprintGrid
            {
                Xs = new[] { rect.Left, rect.Right },
                Ys = new[] { rect.Top, rect.Bottom },
                Inside = new bool[,] { { true } },
                MergedRects = new List<Rect> { rect },
                OuterEdges = new List<(Point, Point, Vector)>
                {
                    (new Point(rect.Left, rect.Top), new Point(rect.Right, rect.Top), new Vector(0, 1)),
                    (new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom), new Vector(-1, 0)),
                    (new Point(rect.Right, rect.Bottom), new Point(rect.Left, rect.Bottom), new Vector(0, -1)),
                    (new Point(rect.Left, rect.Bottom), new Point(rect.Left, rect.Top), new Vector(1, 0))
                },
                MainCoreRect = rect,
                WingRects = new List<Rect>(),
                TotalBounds2D = rect
            };
            return fp;
        }

        /// <summary>
        /// Sorts the caller's list in place. A value is kept only if it lies more than tol above
        /// the last kept value, so a chain of close values collapses to its first member. For
        /// example, [0, 0.5, 1.0, 3] with tol 0.6 gives [0, 1.0, 3], because 1.0 is compared with 0
        /// and not with 0.5. An empty list gives an empty array.
        /// </summary>
        private static double[] GetSortedUniqueCoords(List<double> coords, double tol)
        {
            coords.Sort();
            List<double> unique = new List<double>();
            foreach (double c in coords)
            {
                if (unique.Count == 0 || Math.Abs(c - unique[unique.Count - 1]) > tol)
                    unique.Add(c);
            }
            return unique.ToArray();
        }

        /// <summary>
        /// Greedily splits the occupied cells into disjoint rectangles. Cells are scanned row by
        /// row (j is the Y index, i the X index). At each unclaimed occupied cell the run is
        /// widened to the right, then grown downward while every cell of the next row span is
        /// occupied and unclaimed. For an L of cells (0,0), (1,0) and (0,1), row 0 yields a width-2
        /// rectangle that cannot grow because (1,1) is empty, and (0,1) becomes a second rectangle.
        /// The xs and ys arrays must each be one longer than the matching dimension of inside.
        /// </summary>
        private static List<Rect> DecomposeInsideFootprintIntoRects(double[] xs, double[] ys, bool[,] inside)
        {
            int u = xs.Length - 1;
            int v = ys.Length - 1;
            bool[,] visited = new bool[u, v];
            List<Rect> rects = new List<Rect>();

            for (int j = 0; j < v; j++)
            {
                for (int i = 0; i < u; i++)
                {
                    // The visited check keeps a cell from being covered twice, so the rectangles
                    // never overlap.
                    if (inside[i, j] && !visited[i, j])
                    {
                        int width = 1;
                        while (i + width < u && inside[i + width, j] && !visited[i + width, j]) width++;

                        int height = 1;
                        while (j + height < v)
                        {
                            bool rowComplete = true;
                            for (int k = i; k < i + width; k++)
                            {
                                if (!inside[k, j + height] || visited[k, j + height])
                                {
                                    rowComplete = false;
                                    break;
                                }
                            }
                            if (!rowComplete) break;
                            height++;
                        }

                        for (int k = j; k < j + height; k++)
                        {
                            for (int m = i; m < i + width; m++)
                            {
                                visited[m, k] = true;
                            }
                        }

                        // xs[i + width] and ys[j + height] are the far boundaries of the last cell
                        // in the block, so the rectangle spans whole cells.
                        rects.Add(new Rect(new Point(xs[i], ys[j]), new Point(xs[i + width], ys[j + height])));
                    }
                }
            }
            return rects;
        }

        /// <summary>
        /// Finds every grid-line segment that has an occupied cell on exactly one side.
        /// Neighbouring segments with the same inside side are merged into one maximal edge. Cells
        /// beyond the grid count as empty, which is what the j &gt; 0, j &lt; v, i &gt; 0 and i
        /// &lt; u guards provide. Each normal points toward the occupied cell: (0, 1) when the cell
        /// at larger Y is the filled one, and (1, 0) when the cell at larger X is the filled one.
        /// </summary>
        private static List<(Point Start, Point End, Vector OutwardNormal)> ExtractGridEdges(double[] xs, double[] ys, bool[,] inside)
        {
            int u = xs.Length - 1;
            int v = ys.Length - 1;
            List<(Point, Point, Vector)> edges = new List<(Point, Point, Vector)>();

            // Scan horizontal edges
            for (int j = 0; j <= v; j++)
            {
                int i = 0;
                while (i < u)
                {
                    // The cell "above" is row j - 1, which has the smaller Y, and the cell "below"
                    // is row j. On the first and last grid lines, one of the two is outside the
                    // grid.
                    bool aboveInside = j > 0 && inside[i, j - 1];
                    bool belowInside = j < v && inside[i, j];
                    if (aboveInside != belowInside)
                    {
                        bool isTopSide = belowInside && !aboveInside;
                        int startI = i;
                        while (i + 1 < u)
                        {
                            bool nextAbove = j > 0 && inside[i + 1, j - 1];
                            bool nextBelow = j < v && inside[i + 1, j];
                            // The run ends when the next cell pair has no boundary, or when the
                            // filled side flips. A diagonal checkerboard corner is an example of
                            // the flip, and it produces two separate edges.
                            if (nextAbove == nextBelow) break;
                            bool nextIsTopSide = nextBelow && !nextAbove;
                            if (nextIsTopSide != isTopSide) break;
                            i++;
                        }
                        // i now indexes the last cell of the run, so the segment ends at xs[i +
                        // 1]. The following i++ moves past the run.
                        edges.Add((new Point(xs[startI], ys[j]), new Point(xs[i + 1], ys[j]), isTopSide ? new Vector(0, 1) : new Vector(0, -1)));
                        i++;
                    }
                    else
                    {
                        i++;
                    }
                }
            }

            // Scan vertical edges
            for (int i = 0; i <= u; i++)
            {
                int j = 0;
                while (j < v)
                {
                    bool leftInside = i > 0 && inside[i - 1, j];
                    bool rightInside = i < u && inside[i, j];
                    if (leftInside != rightInside)
                    {
                        bool isRightSide = rightInside && !leftInside;
                        int startJ = j;
                        // This mirrors the horizontal scan with rows and columns swapped: a run
                        // breaks when the next row has no boundary or its filled side changes.
                        while (j + 1 < v)
                        {
                            bool nextLeft = i > 0 && inside[i - 1, j + 1];
                            bool nextRight = i < u && inside[i, j + 1];
                            if (nextLeft == nextRight) break;
                            bool nextIsRightSide = nextRight && !nextLeft;
                            if (nextIsRightSide != isRightSide) break;
                            j++;
                        }
                        edges.Add((new Point(xs[i], ys[startJ]), new Point(xs[i], ys[j + 1]), isRightSide ? new Vector(1, 0) : new Vector(-1, 0)));
                        j++;
                    }
                    else
                    {
                        j++;
                    }
                }
            }
            return edges;
        }

        /// <summary>
        /// Finds the largest-area rectangle made only of occupied cells, then returns the cells
        /// left over as wing rectangles. For each top row j1, the bottom row j2 is extended
        /// downward. mask keeps the columns that are occupied in every row from j1 to j2, and each
        /// contiguous run of true values is a candidate sized in real coordinates. Example: with xs
        /// {0, 1000, 3000}, ys {0, 2000, 2500} and occupied cells (0,0), (1,0), (1,1), the best is
        /// 3000 × 2000 at rows 0 to 0. Cell (1,1) becomes one wing from (1000,2000) to (3000,2500).
        /// </summary>
        private static void ExtractMainRectAndWings(double[] xs, double[] ys, bool[,] inside, out Rect mainRect, out List<Rect> wings)
        {
            int u = xs.Length - 1;
            int v = ys.Length - 1;
            double maxArea = -1.0;
            // These defaults cover the whole grid. If no cell is occupied, maxArea stays -1, so
            // mainRect becomes the full grid bounds and the wing list comes back empty.
            int bestI1 = 0, bestI2 = u - 1, bestJ1 = 0, bestJ2 = v - 1;

            bool[] mask = new bool[u];
            for (int j1 = 0; j1 < v; j1++)
            {
                Array.Fill(mask, true);
                for (int j2 = j1; j2 < v; j2++)
                {
                    double hRow = ys[j2 + 1] - ys[j1];
                    bool anyInside = false;
                    int currentRunStart = -1;

                    for (int i = 0; i < u; i++)
                    {
                        mask[i] = mask[i] && inside[i, j2];
                        if (mask[i])
                        {
                            anyInside = true;
                            if (currentRunStart < 0) currentRunStart = i;
                        }
                        else
                        {
                            if (currentRunStart >= 0)
                            {
                                double area = (xs[i] - xs[currentRunStart]) * hRow;
                                // The strict > keeps the first rectangle found when two areas tie.
                                if (area > maxArea)
                                {
                                    maxArea = area;
                                    bestI1 = currentRunStart;
                                    bestI2 = i - 1;
                                    bestJ1 = j1;
                                    bestJ2 = j2;
                                }
                                currentRunStart = -1;
                            }
                        }
                    }
                    // Closes a run that reaches the last column; its right boundary is xs[u].
                    if (currentRunStart >= 0)
                    {
                        double area = (xs[u] - xs[currentRunStart]) * hRow;
                        if (area > maxArea)
                        {
                            maxArea = area;
                            bestI1 = currentRunStart;
                            bestI2 = u - 1;
                            bestJ1 = j1;
                            bestJ2 = j2;
                        }
                    }
                    // Once no column survives, extending further down cannot produce a rectangle,
                    // so the j2 loop stops early.
                    if (!anyInside) break;
                }
            }

            mainRect = new Rect(new Point(xs[bestI1], ys[bestJ1]), new Point(xs[bestI2 + 1], ys[bestJ2 + 1]));

            bool[,] remainder = new bool[u, v];
            for (int j = 0; j < v; j++)
            {
                for (int i = 0; i < u; i++)
                {
                    // A cell belongs to the remainder when it is occupied and lies outside the
                    // chosen main block of cells.
                    remainder[i, j] = inside[i, j] && !(i >= bestI1 && i <= bestI2 && j >= bestJ1 && j <= bestJ2);
                }
            }
            wings = DecomposeInsideFootprintIntoRects(xs, ys, remainder);
        }

        /// <summary>
        /// Even-odd ray test. A horizontal ray runs from p toward +X, and inside flips for each
        /// edge that straddles p.Y and crosses the ray. Null input or fewer than three points
        /// returns false. The straddle test guarantees that the two Y values differ, so the
        /// division never divides by zero. Points exactly on an edge can come out either way.
        /// </summary>
        private static bool IsPointInsidePolygon(Point p, IReadOnlyList<Point>? poly)
        {
            if (poly == null || poly.Count < 3) return false;
            bool inside = false;
            int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                if (poly[i].Y > p.Y != poly[j].Y > p.Y)
                {
                    if (p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                        inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// Appends slab geometry for one footprint to the cold and warm meshes. Which geometry
        /// depends on the floor type: monolithic concrete, hollow-core strips, or (for any other
        /// value) beams under a deck. Footprints under 300 in either plan dimension add nothing.
        /// squareLike picks the laying direction: when the core is no wider than it is tall, strips
        /// and beams are stacked along Y and each one runs along X.
        /// </summary>
        private void BuildJackAndPaintShell(FloorSlabType floorType, FootprintGrid fp, double shellColdZ, double shellWarmZ, MeshGeometry3D coldSolid, MeshGeometry3D warmSolid)
        {
            if (fp.TotalBounds2D.Width < 300 || fp.TotalBounds2D.Height < 300) return;
            // wd is the shell depth, floored at 20. It is read only by the beam branch, to size
            // the deck.
            double wd = Math.Max(20, shellWarmZ - shellColdZ);
            bool squareLike = fp.MainCoreRect.Width <= fp.MainCoreRect.Height;
            bool useSmoothWalls = fp.HasArcWalls && fp.SmoothOuterPolygons.Count > 0;

            if (floorType == FloorSlabType.MonolithicConcrete)
            {
                // When arc walls exist, smooth rings are tried first. The board fallback runs only
                // if coldSolid still holds no positions afterwards. That count covers the whole
                // mesh, including anything added before this call.
                if (useSmoothWalls)
                {
                    foreach (var outerPoly in fp.SmoothOuterPolygons)
                    {
                        AppendSmoothRing(coldSolid, outerPoly, shellColdZ, shellWarmZ, 0);
                        AppendSmoothRing(warmSolid, outerPoly, shellColdZ, shellWarmZ, 28);
                    }
                    if (coldSolid.Positions.Count > 0) return; // Smooth arch outer wall built successfully!
                }

                // Solid monolithic concrete: one slab board per merged footprint rectangle
                foreach (var rect in fp.MergedRects)
                {
                    AppendTowerRectangularSlabBoard(coldSolid, rect.Left, rect.Right, rect.Top, rect.Bottom, shellColdZ, shellWarmZ);
                }
                // Draw a 28 mm outer band along the exterior edges
                foreach (var outer in fp.OuterEdges)
                {
                    double minX = Math.Min(outer.Start.X, outer.End.X);
                    double maxX = Math.Max(outer.Start.X, outer.End.X);
                    double minY = Math.Min(outer.Start.Y, outer.End.Y);
                    double maxY = Math.Max(outer.Start.Y, outer.End.Y);
                    // The 28-wide band is placed on the side its normal points to. An edge at y =
                    // 0 with normal (0, 1) gets a band from y 0 to 28, and with normal (0, -1) it
                    // gets a band from -28 to 0. In the vertical case, oZ is the band's upper X
                    // bound.
                    if (Math.Abs(outer.OutwardNormal.Y) > 0.5) // Horizontal outer wall
                    {
                        double oY = outer.OutwardNormal.Y > 0 ? minY : minY - 28;
                        double oZ = outer.OutwardNormal.Y > 0 ? minY + 28 : minY;
                        AppendTowerRectangularSlabBoard(warmSolid, minX, maxX, oY, oZ, shellColdZ, shellWarmZ);
                    }
                    else // Vertical outer wall
                    {
                        double oX = outer.OutwardNormal.X > 0 ? minX : minX - 28;
                        double oZ = outer.OutwardNormal.X > 0 ? minX + 28 : minX;
                        AppendTowerRectangularSlabBoard(warmSolid, oX, oZ, minY, maxY, shellColdZ, shellWarmZ);
                    }
                }
                return;
            }

            if (floorType == FloorSlabType.HollowCoreSlabs)
            {
                if (squareLike)
                {
                    // Panels laid in rows along Y, each followed by a 35 mm joint strip
                    for (double y0 = fp.TotalBounds2D.Top; y0 < fp.TotalBounds2D.Bottom - 10; y0 += 1200)
                    {
                        double maxY = Math.Min(fp.TotalBounds2D.Bottom, y0 + 1200 - 35);
                        if (maxY > y0 + 40)
                        {
                            var runs = fp.GetSpansAlongX(y0, maxY, 0);
                            foreach (var (start, end) in runs)
                            {
                                // Each (start, end) pair from the span query becomes one board's X
                                // extent. The joint goes into the warm mesh and is inset 10 from
                                // both the bottom and the top.
                                AppendTowerRectangularSlabBoard(coldSolid, start, end, y0, maxY, shellColdZ, shellWarmZ);
                                if (maxY + 35 <= fp.TotalBounds2D.Bottom)
                                    AppendTowerRectangularSlabBoard(warmSolid, start, end, maxY, maxY + 35, shellColdZ + 10, shellWarmZ - 10);
                            }
                        }
                    }
                }
                else
                {
                    // This is the X-direction version of the strip loop above, used when the core
                    // is wider than it is tall.
                    for (double x0 = fp.TotalBounds2D.Left; x0 < fp.TotalBounds2D.Right - 10; x0 += 1200)
                    {
                        double maxX = Math.Min(fp.TotalBounds2D.Right, x0 + 1200 - 35);
                        if (maxX > x0 + 40)
                        {
                            var cols = fp.GetSpansAlongY(x0, maxX, 0);
                            foreach (var (start, end) in cols)
                            {
                                AppendTowerRectangularSlabBoard(coldSolid, x0, maxX, start, end, shellColdZ, shellWarmZ);
                                if (maxX + 35 <= fp.TotalBounds2D.Right)
                                    AppendTowerRectangularSlabBoard(warmSolid, maxX, maxX + 35, start, end, shellColdZ + 10, shellWarmZ - 10);
                            }
                        }
                    }
                }
                return;
            }

            // Beam floors: beams every 600 mm under a thin deck board.
            double slabDepthT = Math.Min(35.0, wd * 0.22);
            double slabXYCenter = shellWarmZ - slabDepthT;
            // This value is used as the beam's plan width across its run direction. It is 100 when
            // floorType equals the enum's default value, and 75 otherwise.
            double beamDepthMm = floorType == default(FloorSlabType) ? 100.0 : 75.0;
            if (squareLike)
            {
                // Beam centres start 100 in from the edge and repeat every 600 while they stay at
                // least 100 from the far edge. With Top 0 and Bottom 1500, the centres are 100,
                // 700 and 1300.
                for (double center = fp.TotalBounds2D.Top + 100.0; center <= fp.TotalBounds2D.Bottom - 100.0; center += 600.0)
                {
                    var spans = fp.GetSpansAlongX(center - beamDepthMm * 0.5, center + beamDepthMm * 0.5, 20);
                    foreach (var (start, end) in spans)
                    {
                        AppendTowerRectangularSlabBoard(coldSolid, start, end, center - beamDepthMm * 0.5, center + beamDepthMm * 0.5, shellColdZ, slabXYCenter);
                    }
                }
            }
            else
            {
                for (double center = fp.TotalBounds2D.Left + 100.0; center <= fp.TotalBounds2D.Right - 100.0; center += 600.0)
                {
                    var spans = fp.GetSpansAlongY(center - beamDepthMm * 0.5, center + beamDepthMm * 0.5, 20);
                    foreach (var (start, end) in spans)
                    {
                        AppendTowerRectangularSlabBoard(coldSolid, center - beamDepthMm * 0.5, center + beamDepthMm * 0.5, start, end, shellColdZ, slabXYCenter);
                    }
                }
            }

            double coreTopExclusiveXY = slabXYCenter;

            // The deck follows the smooth outline when arc walls exist. Otherwise it falls back to
            // one board per merged rectangle, which sits on top of the beams.
            if (useSmoothWalls)
            {
                foreach (var outerPoly in fp.SmoothOuterPolygons)
                {
                    AppendSmoothRing(warmSolid, outerPoly, coreTopExclusiveXY, shellWarmZ, 0);
                }
                if (warmSolid.Positions.Count > 0) return; // Smooth arch outer wall built successfully!
            }

            foreach (var rect in fp.MergedRects)
            {
                AppendTowerRectangularSlabBoard(warmSolid, rect.Left, rect.Right, rect.Top, rect.Bottom, coreTopExclusiveXY, shellWarmZ);
            }
        }

        /// <summary>
        /// Colours the two meshes according to the slab type. The first FromArgb argument is alpha.
        /// For the two concrete types the cold mesh is lighter and more transparent, while the two
        /// beam types reverse that. Any other type adds nothing, and the meshes are left unfrozen.
        /// </summary>
        private static void AppendJackPlateStandardizedSheet(Model3DGroup group, FloorSlabType type, MeshGeometry3D cold, MeshGeometry3D warm)
        {
            switch (type)
            {
                case FloorSlabType.MonolithicConcrete:
                    AppendJackMeshWithBrush(group, cold, Color.FromArgb(145, 144, 164, 174));
                    AppendJackMeshWithBrush(group, warm, Color.FromArgb(195, 84, 110, 122));
                    break;
                case FloorSlabType.HollowCoreSlabs:
                    AppendJackMeshWithBrush(group, cold, Color.FromArgb(155, 176, 190, 197));
                    AppendJackMeshWithBrush(group, warm, Color.FromArgb(205, 69, 90, 100));
                    break;
                case FloorSlabType.WoodenBeams:
                    AppendJackMeshWithBrush(group, cold, Color.FromArgb(220, 181, 126, 70));
                    AppendJackMeshWithBrush(group, warm, Color.FromArgb(85, 222, 184, 135));
                    break;
                case FloorSlabType.LightSteelOrTruss:
                    AppendJackMeshWithBrush(group, cold, Color.FromArgb(220, 96, 125, 139));
                    AppendJackMeshWithBrush(group, warm, Color.FromArgb(85, 176, 190, 197));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Appends four fresh vertices and two triangles, A-B-C and A-C-D, which share the A–C
        /// diagonal. Vertices are never shared with earlier geometry, and the facing follows the
        /// order of the arguments.
        /// </summary>
        private static void AppendJackPrismQuad(MeshGeometry3D mesh, Point3D pA, Point3D pB, Point3D pC, Point3D pD)
        {
            int bx = mesh.Positions.Count;
            mesh.Positions.Add(pA);
            mesh.Positions.Add(pB);
            mesh.Positions.Add(pC);
            mesh.Positions.Add(pD);
            mesh.TriangleIndices.Add(bx);
            mesh.TriangleIndices.Add(bx + 1);
            mesh.TriangleIndices.Add(bx + 2);
            mesh.TriangleIndices.Add(bx);
            mesh.TriangleIndices.Add(bx + 2);
            mesh.TriangleIndices.Add(bx + 3);
        }

        /// <summary>
        /// Appends three fresh vertices as one triangle, wound in the order the arguments are
        /// given.
        /// </summary>
        private static void AppendJackPrismTriangle(MeshGeometry3D mesh, Point3D pA, Point3D pB, Point3D pC)
        {
            int bx = mesh.Positions.Count;
            mesh.Positions.Add(pA);
            mesh.Positions.Add(pB);
            mesh.Positions.Add(pC);
            mesh.TriangleIndices.Add(bx);
            mesh.TriangleIndices.Add(bx + 1);
            mesh.TriangleIndices.Add(bx + 2);
        }

        /// <summary>
        /// Adds the eight corners of an axis-aligned box: bottom face at indices b to b+3 and top
        /// face at b+4 to b+7. The faces come from QuadIndicesFwd, offset by the mesh's earlier
        /// vertex count b, so several boxes can share one mesh.
        /// </summary>
        private static void AppendTowerRectangularSlabBoard(MeshGeometry3D mesh, double xMin, double xMax, double yMin, double yMax, double zB, double zT)
        {
            int b = mesh.Positions.Count;
            mesh.Positions.Add(new Point3D(xMin, yMin, zB)); mesh.Positions.Add(new Point3D(xMax, yMin, zB));
            mesh.Positions.Add(new Point3D(xMax, yMax, zB)); mesh.Positions.Add(new Point3D(xMin, yMax, zB));
            mesh.Positions.Add(new Point3D(xMin, yMin, zT)); mesh.Positions.Add(new Point3D(xMax, yMin, zT));
            mesh.Positions.Add(new Point3D(xMax, yMax, zT)); mesh.Positions.Add(new Point3D(xMin, yMax, zT));
            foreach (int idx in QuadIndicesFwd) mesh.TriangleIndices.Add(b + idx);
        }

        /// <summary>
        /// Null or empty meshes are skipped. The same material goes on both faces, so the surfaces
        /// show from either side. Freezing makes the mesh read-only, so every append must happen
        /// before this call.
        /// </summary>
        private static void AppendJackMeshWithBrush(Model3DGroup group, MeshGeometry3D? mesh, Color c)
        {
            if (mesh == null || mesh.Positions.Count == 0) return;
            var mat = new SolidColorBrush(c);
            if (mat.CanFreeze) mat.Freeze();
            var dm = new DiffuseMaterial(mat);
            if (dm.CanFreeze) dm.Freeze();
            if (mesh.CanFreeze) mesh.Freeze();
            var gm = new GeometryModel3D { Geometry = mesh, Material = dm, BackMaterial = dm };
            if (gm.CanFreeze) gm.Freeze();
            group.Children.Add(gm);
        }

        /// <summary>
        /// Builds one slab for each enclosure ring. A slab hangs below the ring's base, with
        /// thickness clamped to 160–220: a requested 250 becomes 220, and 100 becomes 160. A ring
        /// is skipped when a lower footprint exists, lowerTopZ is a number, the ring's base lies
        /// within 120 of that top, and the ring's sample point falls inside the footprint.
        /// </summary>
        private void BuildReplicatedRingSlabs(List<RailingEnclosure> rings, FootprintGrid? lowerFootprint, double lowerTopZ, double slabThickness)
        {
            var coldSolid = new MeshGeometry3D();
            var warmSolid = new MeshGeometry3D();
            double thickness = Math.Clamp(slabThickness, 160.0, 220.0);
            foreach (var ring in rings)
            {
                bool coveredByLower = lowerFootprint != null
                    && !double.IsNaN(lowerTopZ)
                    && Math.Abs(ring.BaseElevationZ - lowerTopZ) <= 120.0
                    && IsPointInsidePolygon(ring.InnerSamplePoint, lowerFootprint);
                if (coveredByLower) continue;

                double topZ = ring.BaseElevationZ;
                double bottomZ = topZ - thickness;
                AppendSmoothRing(coldSolid, ring.OuterPolygon, bottomZ, topZ, 0);
                AppendSmoothRing(warmSolid, ring.OuterPolygon, bottomZ, topZ, 28);
            }
            // Colours are added only when at least one ring produced geometry. They reuse the
            // monolithic concrete colours, with the cold alpha raised from 145 to 155.
            if (coldSolid.Positions.Count > 0)
            {
                AppendJackMeshWithBrush(_floorSlabsGroup, coldSolid, Color.FromArgb(155, 144, 164, 174));
                AppendJackMeshWithBrush(_floorSlabsGroup, warmSolid, Color.FromArgb(205, 84, 110, 122));
            }
        }

        /// <summary>
        /// Stores the checkbox state on the current project when one exists. The rebar and
        /// stress-map refreshes run either way.
        /// </summary>
        private void ShowRebarCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm && vm.CurrentProject != null)
            {
                vm.CurrentProject.ShowRebar3D = ShowRebarCheckBox.IsChecked == true;
            }
            RefreshRebar3D();
            RefreshStressMap3D();
        }

        /// <summary>
        /// IsLoaded filters out events raised before the control has loaded, such as those fired
        /// while XAML sets initial values.
        /// </summary>
        private void FloorSlabsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            UpdateFloorSlabs3DVisuals();
        }

        private void FloorSlabsCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            UpdateFloorSlabs3DVisuals();
        }

        /// <summary>
        /// Shows or hides the legend and info panels. When the stress map is switched on with a
        /// project present, it reruns the full analysis and caches the report for hover and refresh
        /// use. The three refreshes at the end run in every case.
        /// </summary>
        private void StressMapCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            bool showStress = StressMapCheckBox.IsChecked == true;
            StressLegendBorder.Visibility = showStress ? Visibility.Visible : Visibility.Collapsed;
            StressInfoBorder.Visibility = showStress ? Visibility.Visible : Visibility.Collapsed;
            if (showStress && DataContext is MainViewModel vm && vm.CurrentProject != null)
            {
                _cachedAnalysisReport = StructuralAnalysisEngine.RunFullAnalysis(vm.CurrentProject);
                // The marker count is halved with integer division, so 7 markers give 3.
                int hazardCount = _cachedAnalysisReport.HazardMarkers3D.Count / 2;
                StressInfoText.Text = d.uc.ihn()
                    + (_cachedAnalysisReport.MaxBuildingUtilizationRatio * 100.0).ToString(d.uc.hga())
                    + d.uc.iho()
                    + d.uc.ihp()
                    + _cachedAnalysisReport.OverloadedBlocksCount
                    + d.uc.ihq()
                    + d.uc.ihr()
                    + hazardCount
                    + d.uc.ihs();
            }
            UpdateFloorSlabs3DVisuals();
            RefreshStressMap3D();
            RefreshHazardMarkers3D();
        }

        private void StressMapModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            RefreshStressMap3D();
        }

        private void HazardMarkersCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            RefreshHazardMarkers3D();
        }

        /// <summary>
        /// Parses the selected item's string Tag into the mode enum, case-sensitively. A missing
        /// combo box, no selection, a non-string tag or a failed parse all fall back to MaxOverall.
        /// </summary>
        private StressMapDisplayMode GetSelectedStressMapMode()
        {
            if (StressMapModeComboBox?.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && Enum.TryParse(tag, out StressMapDisplayMode mode))
            {
                return mode;
            }
            return StressMapDisplayMode.MaxOverall;
        }

        /// <summary>
        /// Does nothing without a project. Otherwise it refreshes the cached report, redraws the
        /// slabs, and redraws the stress and hazard layers only while the stress map is on. It then
        /// shows the report as a modal dialog owned by the hosting window and blocks until that
        /// dialog closes.
        /// </summary>
        private void RunAnalysisButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.CurrentProject == null) return;

            _cachedAnalysisReport = StructuralAnalysisEngine.RunFullAnalysis(vm.CurrentProject);
            UpdateFloorSlabs3DVisuals();
            if (StressMapCheckBox.IsChecked == true)
            {
                RefreshStressMap3D();
                RefreshHazardMarkers3D();
            }
            var reportWindow = new StructuralReportWindow(vm.CurrentProject, _cachedAnalysisReport)
            {
                Owner = Window.GetWindow(this)
            };
            reportWindow.ShowDialog();
        }

        /// <summary>
        /// Shows the stress figures for the block under the cursor. It runs only while the stress
        /// map is on and both a scene and a cached report exist.
        /// </summary>
        private void Viewport_MouseMove(object sender, MouseEventArgs e)
        {
            if (StressMapCheckBox.IsChecked != true || _scene == null || _cachedAnalysisReport == null) return;

            Point position = e.GetPosition(MainViewport);
            var hits = Viewport3DHelper.FindHits(MainViewport.Viewport, position, null);
            if (hits == null || hits.Count == 0) return;

            // Hits are walked in the order returned, and the first one whose model maps to a block
            // with a result wins. If none match, the previous text stays. CourseIndex is shown
            // one-based.
            foreach (var hit in hits)
            {
                if (hit.Model is GeometryModel3D model
                    && _scene.ModelToBlockMap.TryGetValue(model, out BlockModel? block)
                    && _cachedAnalysisReport.BlockResults.TryGetValue(block.Id, out BlockStressResult? result))
                {
                    string seamNote = result.HasUnbondedSeamRisk ? d.uc.iht() : d.uc.hus();
                    StressInfoText.Text = d.uc.ibg()
                        + result.WallMark
                        + d.uc.ihu()
                        + (block.CourseIndex + 1)
                        + d.uc.hyk()
                        + result.ZoneTypeDescription
                        + seamNote
                        + d.uc.hqd()
                        + d.uc.ihv()
                        + (result.MaxUtilizationRatio * 100.0).ToString(d.uc.hga())
                        + d.uc.ihw()
                        + result.GoverningFactorName
                        + d.uc.ihx()
                        + d.uc.ihy()
                        + result.CompressiveStressMPa.ToString(d.uc.hgb())
                        + d.uc.ihz()
                        + result.AllowableCompressionMPa.ToString(d.uc.hgb())
                        + d.uc.iia()
                        + d.uc.iib()
                        + result.ShearStressMPa.ToString(d.uc.hgb())
                        + d.uc.ihz()
                        + result.AllowableShearMPa.ToString(d.uc.hgb())
                        + d.uc.iia()
                        + d.uc.iic()
                        + result.PrincipalTensileStressMPa.ToString(d.uc.hgb())
                        + d.uc.ihz()
                        + result.AllowableTensileMPa.ToString(d.uc.hgb())
                        + d.uc.iid();
                    return;
                }
            }
        }
    }
}
