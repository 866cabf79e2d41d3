/*
 * Joins wall lines that meet almost in line at straight nodes, tee junctions or crossings into one
 * virtual line, so that blocks can be laid along the whole run, and then maps the blocks and
 * warehouse records back to the real wall segments. BuildChains finds a main pair at each eligible
 * node through TryCollectMainPair and CanFormStraightPair. It walks from chain-end lines through
 * the paired nodes, and TryCreateChain builds and registers each virtual line with the shared
 * CourseLayoutController. BuildChains also changes the end-node entries of the shared topology
 * map. The other public methods then swap segments for virtual lines in line lists, contour paths
 * and block parents before layout. RemapBlocksAndWarehouseToSegments acts only on blocks whose
 * parent is a virtual line id, such as those moved by BindBlocksToVirtualChains, and reverses that
 * mapping.
 */
using DaltaZo.Models;
using DaltaZo.Services.Rendering3D;

namespace DaltaZo.Services.MasonryGeneration;

/// <summary>
/// 过渡墙链：把在直线节点、三通或四通处共线相接的多段墙线串成一条虚拟线，
/// 砌块按整条虚拟线排布，完成后再把砌块与仓库记录映射回实际墙段。
/// </summary>
public static class TransitWallChainService
{
    /// <summary>
    /// 从拓扑图构建过渡链集合。每个可成对的节点记录其两条主墙与分支线，
    /// 再从只挂一个节点的链端线出发逐节点串联。
    /// </summary>
    public static List<TransitWallChain> BuildChains(
        ProjectDocument project,
        BuildingTopologyMap topologyMap,
        CourseLayoutController layoutController)
    {
        // Any null argument yields an empty list rather than an exception.
        var chains = new List<TransitWallChain>();
        if (project == null || topologyMap == null || layoutController == null) return chains;

        // Only contours with two or more lines are kept, and a null Contours collection gives an
        // empty list. The list is read only later, to decide whether a chain is enclosed by a
        // contour.
        var topRowStartContours = project.Contours?
            .Where(c => c != null && c.Lines != null && c.Lines.Count >= 2)
            .OrderBy(c => c.ContourType)
            .ThenBy(c => c.OrderInType)
            .ToList() ?? [];

        // ========== 阶段 1：收集各节点的主墙对 ==========
        var teeBranches = new Dictionary<Guid, TeeBranchPair>();
        // 邻段映射：lineId → 它所挂的节点和节点另一侧的主墙
        var lineToTeeChain = new Dictionary<Guid, List<(Guid NodeId, LineModel Adjacent)>>();
        // Each main line gets one entry per paired node it touches. A line with paired nodes at
        // both ends gets two entries and lies inside a chain, while a line with one entry is a
        // chain end.
        foreach (var (nodeId, topology) in topologyMap.NodeTopologies)
        {
            if (topology.Node == null) continue;
            // 已咬合的三通/四通不参与
            if ((topology.Type == JunctionType.TeeJunction || topology.Type == JunctionType.CrossX)
                && topology.Node.IsTeeInterlocked) continue;

            // When this returns true, both main lines are non-null, which is why they are
            // dereferenced with the null-forgiving operator below.
            if (TryCollectMainPair(topology.Node, topology, project, layoutController,
                    out var mainLineA, out var mainLineB, out var branchLines))
            {
                teeBranches[nodeId] = new TeeBranchPair(topology.Node, mainLineA!, mainLineB!, branchLines);
                if (!lineToTeeChain.TryGetValue(mainLineA!.Id, out var listA))
                    lineToTeeChain[mainLineA.Id] = listA = [];
                listA.Add((nodeId, mainLineB!));
                if (!lineToTeeChain.TryGetValue(mainLineB!.Id, out var listB))
                    lineToTeeChain[mainLineB.Id] = listB = [];
                listB.Add((nodeId, mainLineA));
            }
        }

        // No node formed a pair, so there is nothing to chain.
        if (lineToTeeChain.Count == 0) return chains;

        // ========== 阶段 2：从链端线出发串联 ==========
        var processedLineIds = new HashSet<Guid>();
        // Walks start only from lines with exactly one entry. A closed ring in which every line
        // has two entries has no such line, so it never becomes a chain.
        foreach (var (lineId, entries) in lineToTeeChain)
        {
            // 只从挂一个节点的链端线出发
            if (entries.Count != 1 || processedLineIds.Contains(lineId)) continue;

            var firstTee = teeBranches[entries[0].NodeId];
            var startLine = firstTee.LineA.Id == lineId ? firstTee.LineA : firstTee.LineB;
            // startNode is the far end of the start line, away from the first paired node. For a
            // line from P to N1, where N1 is the paired node, startNode is P.
            var startNode = startLine.StartNodeId == entries[0].NodeId ? startLine.EndNode! : startLine.StartNode!;

            var lines = new List<LineModel> { startLine };
            var interiorNodes = new List<NodeModel>();
            var interiorBranches = new List<TransitInteriorTeeBranch>();
            processedLineIds.Add(startLine.Id);

            // During the walk, currentNodeId is the paired node just crossed and nextLine is the
            // main line on its far side.
            var currentNodeId = entries[0].NodeId;
            var nextLine = entries[0].Adjacent;
            // The walk stops as soon as it reaches a line already taken, so no line ends up in two
            // chains.
            while (!processedLineIds.Contains(nextLine.Id))
            {
                var tee = teeBranches[currentNodeId];
                interiorNodes.Add(tee.Node);
                foreach (var bl in tee.BranchLines)
                    interiorBranches.Add(new TransitInteriorTeeBranch(tee.Node, bl));

                lines.Add(nextLine);
                processedLineIds.Add(nextLine.Id);

                // If nextLine has no entries, its far end is not a paired node and the chain ends
                // with this line.
                if (!lineToTeeChain.TryGetValue(nextLine.Id, out var neighbors)) break;

                // Picks the entry for the node at the other end of nextLine. If there is none, the
                // default tuple has a null Adjacent and the walk stops.
                var next = neighbors.FirstOrDefault(x => x.NodeId != currentNodeId);
                if (next.Adjacent == null) break;

                currentNodeId = next.NodeId;
                nextLine = next.Adjacent;
            }

            // A single line means the walk never ran. This guard also ensures interiorNodes is
            // non-empty before interiorNodes[^1] is read below.
            if (lines.Count < 2) continue;

            var lastLine = lines[^1];
            // endNode is the end of the last line away from the last interior node, just as
            // startNode was found for the first line.
            var endNode = lastLine.StartNodeId == interiorNodes[^1].Id ? lastLine.EndNode! : lastLine.StartNode!;
            // 首尾重合的闭合回环不成链
            if (endNode.Id == startNode.Id) continue;

            // 链所在轮廓还含有链外砌体墙时，视为被轮廓包围
            var chainLineIds = lines.Select(l => l.Id).ToHashSet();
            // The chain counts as enclosed when some contour contains one of its lines together
            // with a masonry wall outside the chain. RewriteContourPath reads this flag when a
            // path has a single step.
            var hasEnclosingContour = topRowStartContours.Any(c => c.Lines != null
                && c.Lines.Any(l => l != null && chainLineIds.Contains(l.Id))
                && c.Lines.Any(l => l != null && l.IsMasonryWall && !chainLineIds.Contains(l.Id)));

            // Returns null when the chain endpoints almost coincide.
            var chain = TryCreateChain(startNode, endNode, lines, interiorNodes, interiorBranches,
                hasEnclosingContour, layoutController);
            if (chain != null)
            {
                chains.Add(chain);
                // Only the shared topology map is changed here. The walk itself reads
                // lineToTeeChain, so later iterations of this loop are not affected.
                RemapTopologyToVirtual(topologyMap, chain);
            }
        }

        // Absorbing branches needs another chain to point at, so a single chain is left as it is.
        if (chains.Count > 1)
            AbsorbChainInteriorTees(chains);

        return chains;
    }

    /// <summary>
    /// 取节点处的主墙对：直线节点取两条邻线，三通取共线主墙对，四通取轮廓等级最优、较厚较长的一对；其余为分支线。
    /// </summary>
    private static bool TryCollectMainPair(
        NodeModel node,
        NodeTopologyInfo topology,
        ProjectDocument project,
        CourseLayoutController layoutController,
        out LineModel? mainA,
        out LineModel? mainB,
        out List<LineModel> branchLines)
    {
        // The out values are set first, so a false return leaves both lines null and an empty
        // branch list.
        mainA = null; mainB = null;
        branchLines = [];

        var connected = topology.ConnectedLines;

        if (topology.Type == JunctionType.Straight && connected.Count == 2)
        {
            if (!CanFormStraightPair(node, connected[0], connected[1], layoutController)) return false;
            mainA = connected[0];
            mainB = connected[1];
            return true;
        }

        if (topology.Type == JunctionType.TeeJunction && connected.Count == 3)
        {
            // At a tee, the resolver chooses the pair, and that pair must still pass the same
            // straight-pair tests as a plain straight node.
            if (!TopRowUBlockMiterResolver.TrySelectStraightMainPairAtTee(node, connected, project,
                    out var lineA, out var lineB, out var branch))
                return false;
            if (!CanFormStraightPair(node, lineA, lineB, layoutController)) return false;
            mainA = lineA;
            mainB = lineB;
            branchLines = [branch!];
            return true;
        }

        if (topology.Type == JunctionType.CrossX && connected.Count == 4)
        {
            // All six unordered pairs of the four lines are tested, and only pairs that pass are
            // kept as candidates.
            var candidates = new List<(LineModel A, LineModel B, int Rank, double Thickness, double SpanLength)>();
            for (var i = 0; i < 4; i++)
            {
                for (var j = i + 1; j < 4; j++)
                {
                    var a = connected[i];
                    var b = connected[j];
                    if (!CanFormStraightPair(node, a, b, layoutController)) continue;
                    // A pair's rank is the larger of its two contour ranks, and lower ranks sort
                    // first. So a passing pair ranked 1 beats a pair ranked 2, whatever their
                    // thickness.
                    var rank = Math.Max(
                        TopRowUBlockMiterResolver.GetWallContourRank(a, project),
                        TopRowUBlockMiterResolver.GetWallContourRank(b, project));
                    // Only line a's thickness is stored, since a passing pair already agrees
                    // within 0.5. SpanLength is the sum of both wall spans.
                    candidates.Add((a, b, rank, a.Thickness, a.WallSpanLength + b.WallSpanLength));
                }
            }
            if (candidates.Count == 0) return false;

            // 轮廓等级优先，其次取较厚、较长的一对
            var best = candidates
                .OrderBy(p => p.Rank)
                .ThenByDescending(p => p.Thickness)
                .ThenByDescending(p => p.SpanLength)
                .First();
            mainA = best.A;
            mainB = best.B;
            // The two lines not in the chosen pair become branches.
            branchLines = connected.Where(l => l.Id != best.A.Id && l.Id != best.B.Id).ToList();
            return true;
        }

        // Any other junction type, or a line count that does not match the type, gives no pair.
        return false;
    }

    /// <summary>
    /// 两条墙线能否在节点处连成一道直墙：同为可见砌体直墙、参数一致、方向相反且对齐偏移一致。
    /// </summary>
    private static bool CanFormStraightPair(NodeModel node, LineModel? a, LineModel? b, CourseLayoutController layoutController)
    {
        // Thickness and the course heights must agree within 0.5, while block system, plane and
        // course count must match exactly.
        if (a == null || b == null || a.Id == b.Id
            || !a.IsVisible || !b.IsVisible
            || a.IsAuxiliary || b.IsAuxiliary
            || !a.IsMasonryWall || !b.IsMasonryWall
            || a.IsArc || b.IsArc
            || a.StartNode == null || a.EndNode == null || b.StartNode == null || b.EndNode == null
            || a.BlockSystem != b.BlockSystem
            || a.PlaneId != b.PlaneId
            || Math.Abs(a.Thickness - b.Thickness) > 0.5
            || a.CourseCount != b.CourseCount
            || Math.Abs(a.UnitCourseHeight - b.UnitCourseHeight) > 0.5
            || Math.Abs(a.TopCourseHeight - b.TopCourseHeight) > 0.5
            || Math.Abs(a.LevelingCourseHeight - b.LevelingCourseHeight) > 0.5
            || Math.Abs(a.RalmebexHeightLevelingCourseHeight - b.RalmebexHeightLevelingCourseHeight) > 0.5)
            return false;

        // 两线自节点进墙方向须近乎相反
        var rayA = ArcCornerResolver.GetRayFromNodeIntoWall(a, node);
        var rayB = ArcCornerResolver.GetRayFromNodeIntoWall(b, node);
        // The dot product must be at most -0.995, so the rays point almost opposite each other.
        // For unit rays, that means an angle of at least about 174 degrees. Rays of near-zero
        // length are rejected.
        if (rayA.LengthSquared <= 1e-6 || rayB.LengthSquared <= 1e-6
            || rayA.X * rayB.X + rayA.Y * rayB.Y > -0.995)
            return false;

        // 对齐偏移换算到同一走向后须一致
        var axisX = -rayA.X;
        var axisY = -rayA.Y;
        // Each line's alignment offset is measured along its own start-to-end direction.
        // Multiplying by ±1 puts both offsets on the shared axis. For example, A along the axis
        // with offset 10 and B drawn reversed with offset -10 both become 10, so they match within
        // 1.0.
        var signA = (a.EndNode.X - a.StartNode.X) * axisX + (a.EndNode.Y - a.StartNode.Y) * axisY >= 0 ? 1.0 : -1.0;
        var signB = (b.EndNode.X - b.StartNode.X) * axisX + (b.EndNode.Y - b.StartNode.Y) * axisY >= 0 ? 1.0 : -1.0;
        return Math.Abs(signA * layoutController.GetWallAlignmentOffset(a)
                        - signB * layoutController.GetWallAlignmentOffset(b)) <= 1.0;
    }

    /// <summary>
    /// 由串联好的墙线建链：逐段累计链上距离、合并洞口，生成虚拟线并注册到排布控制器。
    /// </summary>
    private static TransitWallChain? TryCreateChain(
        NodeModel startNode,
        NodeModel endNode,
        List<LineModel> lines,
        List<NodeModel> interiorNodes,
        List<TransitInteriorTeeBranch> interiorBranches,
        bool hasEnclosingContour,
        CourseLayoutController layoutController)
    {
        var dx = endNode.X - startNode.X;
        var dy = endNode.Y - startNode.Y;
        // The chain length is the straight distance between the end nodes, not the sum of the
        // segment lengths. The two agree closely because the segments are almost collinear.
        var chainLength = Math.Sqrt(dx * dx + dy * dy);
        if (chainLength <= 1.0) return null; // 端点几乎重合

        var unitX = dx / chainLength;
        var unitY = dy / chainLength;

        // 虚拟线的进墙方向取首段在起点一侧的方向
        var firstLine = lines[0];
        var firstEndIsStart = firstLine.StartNodeId == startNode.Id;
        var firstInwardSign = layoutController.GetWallInwardSign(firstLine.Id);
        // The inward sign of the first line is relative to its own direction. It is kept when that
        // line starts at the chain's start node and negated otherwise, so it is stated along the
        // chain direction.
        var firstInwardAlongAxis = firstEndIsStart ? firstInwardSign : -firstInwardSign;

        var segments = new List<TransitWallSegmentInfo>();
        var mergedOpenings = new List<OpeningModel>();
        var accumulated = 0.0;
        var mergedNode = startNode;
        // Each segment is measured from the node reached so far to its far node, and that far node
        // becomes the next starting point. Lengths 3000 and 2000 give segment ranges [0,3000] and
        // [3000,5000] on the chain.
        foreach (var line in lines)
        {
            var startsAtM = line.StartNodeId == mergedNode.Id;
            var farNode = startsAtM ? line.EndNode! : line.StartNode!;
            var len = Math.Sqrt(Math.Pow(farNode.X - mergedNode.X, 2) + Math.Pow(farNode.Y - mergedNode.Y, 2));
            var blockEnd = accumulated + len;

            segments.Add(new TransitWallSegmentInfo(line, startsAtM, accumulated, blockEnd));

            if (line.Openings != null)
            {
                foreach (var op in line.Openings)
                {
                    // In a segment drawn along the chain, an opening keeps its offset. In a
                    // reversed segment, it is mirrored inside the segment range. Range [3000,5000]
                    // with an opening at 500 and width 900 gives 5000-1400 = 3600, so the opening
                    // spans 3600 to 4500.
                    var placedDist = startsAtM
                        ? accumulated + op.DistanceFromStart
                        : blockEnd - (op.DistanceFromStart + op.Width);
                    mergedOpenings.Add(new OpeningModel
                    {
                        Id = op.Id,
                        Type = op.Type,
                        DoorKind = op.DoorKind,
                        Width = op.Width,
                        Height = op.Height,
                        Elevation = op.Elevation,
                        DistanceFromStart = Math.Max(0, placedDist)
                    });
                }
            }

            accumulated = blockEnd;
            mergedNode = farNode;
        }

        // 虚拟线参数继承首段
        var content = string.Join("", lines.Select(l => l.Mark));
        var rep = firstLine;

        // A new line with a fresh Id spans the chain's end nodes. It takes its wall parameters
        // from the first segment, since every pair along the chain already agreed on them within
        // tolerance.
        var virtualLine = new LineModel
        {
            Id = Guid.NewGuid(),
            Mark = content,
            PlaneId = rep.PlaneId,
            Plane = rep.Plane,
            StartNodeId = startNode.Id,
            StartNode = startNode,
            EndNodeId = endNode.Id,
            EndNode = endNode,
            BlockSystem = rep.BlockSystem,
            Ralmebex300CourseHeight = rep.Ralmebex300CourseHeight,
            Thickness = rep.Thickness,
            CourseCount = rep.CourseCount,
            LevelingCourseHeight = rep.LevelingCourseHeight,
            RalmebexHeightLevelingCourseHeight = rep.RalmebexHeightLevelingCourseHeight,
            Alignment = rep.Alignment,
            IsVisible = true,
            IsAuxiliary = false
        };

        // The merged openings are ordered by their distance along the chain.
        virtualLine.Openings = new System.Collections.ObjectModel.ObservableCollection<OpeningModel>(
            mergedOpenings.OrderBy(o => o.DistanceFromStart));

        // The virtual line is registered with the layout controller, together with its inward sign
        // along the chain direction.
        layoutController.RegisterVirtualLine(virtualLine, firstInwardAlongAxis);

        return new TransitWallChain(
            virtualLine, startNode, endNode,
            unitX, unitY, chainLength,
            segments, interiorNodes, interiorBranches, hasEnclosingContour);
    }

    /// <summary>
    /// 把链两端节点拓扑中的首段/末段换成虚拟线。
    /// </summary>
    private static void RemapTopologyToVirtual(BuildingTopologyMap topologyMap, TransitWallChain chain)
    {
        if (topologyMap.NodeTopologies.TryGetValue(chain.StartNode.Id, out var sTopo))
        {
            // Only the two end nodes are changed. Interior nodes keep their original lines, and
            // each end node's entry for the first or last segment becomes the virtual line.
            var idx = sTopo.ConnectedLines.FindIndex(l => l.Id == chain.Segments[0].SegmentLine.Id);
            if (idx >= 0) sTopo.ConnectedLines[idx] = chain.VirtualLine;
        }
        if (topologyMap.NodeTopologies.TryGetValue(chain.EndNode.Id, out var eTopo))
        {
            var idx = eTopo.ConnectedLines.FindIndex(
                l => l.Id == chain.Segments[^1].SegmentLine.Id);
            if (idx >= 0) eTopo.ConnectedLines[idx] = chain.VirtualLine;
        }
    }

    /// <summary>
    /// 链内节点的分支线若本身是另一条链的段，且该链以此节点为端点，则改为指向那条链的虚拟线。
    /// </summary>
    private static void AbsorbChainInteriorTees(List<TransitWallChain> chains)
    {
        foreach (var chain in chains)
        {
            for (var i = 0; i < chain.InteriorBranches.Count; i++)
            {
                var info = chain.InteriorBranches[i];
                // The owner is another chain that ends at this tee node and has this branch line
                // as one of its segments. Segments are never replaced, so this lookup gives the
                // same result in any iteration order.
                var owner = chains.FirstOrDefault(c =>
                    c != chain
                    && (c.StartNode.Id == info.TeeNode.Id || c.EndNode.Id == info.TeeNode.Id)
                    && c.Segments.Any(s => s.SegmentLine.Id == info.BranchLine.Id));
                if (owner != null)
                    chain.InteriorBranches[i] = new TransitInteriorTeeBranch(info.TeeNode, owner.VirtualLine);
            }
        }
    }

    /// <summary>
    /// 去掉已并入链的原始墙段，追加各链的虚拟线。
    /// </summary>
    public static List<LineModel> BuildEffectiveLineList(
        List<LineModel> rawLines,
        IReadOnlyList<TransitWallChain> chains)
    {
        // With no chains, the caller's own list is returned as it is.
        if (chains.Count == 0) return rawLines;

        var segmentLineIds = chains
            .SelectMany(c => c.Segments.Select(s => s.SegmentLine.Id))
            .ToHashSet();
        // The result is a new list: raw lines that are not chain segments, followed by one virtual
        // line per chain, in chain order.
        var result = rawLines.Where(l => !segmentLineIds.Contains(l.Id)).ToList();
        foreach (var chain in chains)
            result.Add(chain.VirtualLine);
        return result;
    }

    /// <summary>
    /// 对指定皮数：把链内节点标记为已处理，并为链内分支线设置抵靠虚拟墙的端部切角或偏移。
    /// </summary>
    public static void ApplyInteriorNodesForCourse(
        IReadOnlyList<TransitWallChain> chains,
        int courseIndex,
        HashSet<Guid> processedNodes,
        CourseLayoutController layoutController)
    {
        foreach (var chain in chains)
        {
            // Chains whose course count does not reach this course are skipped.
            if (courseIndex >= chain.VirtualLine.CourseCount) continue;

            // Interior nodes are added to the caller's set, so that each course treats them as
            // already handled.
            foreach (var node in chain.InteriorNodes)
                processedNodes.Add(node.Id);

            // The normal (UnitY, -UnitX) is the chain direction turned a quarter turn clockwise.
            var normalX = chain.UnitY;
            var normalY = -chain.UnitX;
            var chainOffset = layoutController.GetWallAlignmentOffset(chain.VirtualLine);
            var halfThickness = chain.VirtualLine.Thickness / 2.0;

            foreach (var branch in chain.InteriorBranches)
            {
                if (courseIndex >= branch.BranchLine.CourseCount
                    || branch.BranchLine.StartNode == null
                    || branch.BranchLine.EndNode == null)
                    continue;

                // atStart says which end of the branch line sits at the tee node.
                var atStart = branch.BranchLine.StartNodeId == branch.TeeNode.Id;
                var ray = ArcCornerResolver.GetRayFromNodeIntoWall(branch.BranchLine, branch.TeeNode);
                // alongChain is the absolute cosine between the branch ray and the chain axis. A
                // value of 0.04 lies about 2.3 degrees off perpendicular for unit rays, so square
                // branches skip the bevel attempt.
                var alongChain = Math.Abs(ray.X * chain.UnitX + ray.Y * chain.UnitY);

                // 弧线或斜交分支：尝试按斜切抵靠虚拟墙
                if ((branch.BranchLine.IsArc || alongChain > 0.04)
                    && ArcCornerResolver.TrySolveButtAgainstTransitWall(
                        branch.TeeNode, branch.BranchLine, chain.VirtualLine,
                        layoutController.GetWallAlignmentOffset(branch.BranchLine), chainOffset, out var cut)
                    && cut.BevelInsetMm >= 1.0)
                {
                    // The bevel cut is used only when the solver succeeds with an inset of at
                    // least 1.0. Otherwise the code falls through to the plain offset below.
                    var isUBelt = TopRowUBlockMiterResolver.ResolveDesiredCourseRole(
                        branch.BranchLine, courseIndex, layoutController.Project) == BlockRole.UShapeBelt;
                    layoutController.SetAngledNodeCut(branch.BranchLine.Id, courseIndex, atStart, cut,
                        AngledJointStrategy.Overlap, cut.CutAngleDeg, false, isUBelt, true, true, true, false);
                    continue;
                }

                // 其余按虚拟墙外皮退让
                var cosine = ray.X * normalX + ray.Y * normalY;
                // A cosine below 0.1 in magnitude is replaced by 1, which keeps the division below
                // from producing a huge offset.
                if (Math.Abs(cosine) < 0.1) cosine = 1.0;
                // The two chain faces lie at chainOffset ± halfThickness along the normal.
                // Dividing by the cosine gives distances along the branch ray, and the larger one,
                // clamped at zero, is the face on the branch's side. With offset 50 and thickness
                // 200, cosine 1 gives 150 and cosine -1 gives 50.
                var offset = Math.Max(0, Math.Max((chainOffset + halfThickness) / cosine,
                    (chainOffset - halfThickness) / cosine));
                layoutController.SetNodeOffset(branch.BranchLine.Id, courseIndex, atStart, offset, true, false);
            }
        }
    }

    /// <summary>
    /// 段落沿虚拟链的走向：与链方向同向时 <c>StartNode→EndNode</c>，否则反向。
    /// </summary>
    internal static ContourStep ChainStepOf(TransitWallChain chain, NodeModel fromNode, NodeModel toNode)
    {
        // The direction is forward when the from-to vector projects non-negatively on the chain
        // axis. The step always spans the whole chain from end to end, whatever fromNode and
        // toNode are.
        var forward = (toNode.X - fromNode.X) * chain.UnitX + (toNode.Y - fromNode.Y) * chain.UnitY >= 0;
        return new ContourStep
        {
            Line = chain.VirtualLine,
            From = forward ? chain.StartNode : chain.EndNode,
            To = forward ? chain.EndNode : chain.StartNode
        };
    }

    /// <summary>
    /// 把轮廓路径中首尾相接、属于同一过渡链的各段替换为一段虚拟链步骤；
    /// 其间的阳台栏杆线一并跨过。
    /// </summary>
    public static List<ContourStep> RewriteContourPath(
        List<ContourStep> rawPath,
        IReadOnlyList<TransitWallChain> chains)
    {
        // The input list itself is returned when there is nothing to rewrite.
        if (chains.Count == 0 || rawPath.Count == 0) return rawPath;

        // ContourStep.Line.Id → 所属过渡链
        var lineIdToChain = new Dictionary<Guid, TransitWallChain>();
        // If a segment line appeared in several chains, the last chain would win.
        foreach (var chain in chains)
            foreach (var seg in chain.Segments)
                lineIdToChain[seg.SegmentLine.Id] = chain;

        if (rawPath.Count == 1)
        {
            if (!lineIdToChain.TryGetValue(rawPath[0].Line.Id, out var chain))
                return rawPath;
            // 被轮廓包围的链不单独成路径
            if (chain.HasEnclosingLoopContour)
                return [];
            return [ChainStepOf(chain, rawPath[0].From, rawPath[0].To)];
        }

        // 闭合路径若首尾都落在同一链上，先旋转到链外的第一段，避免链被首尾拆开
        var orderedPath = new List<ContourStep>(rawPath);
        // A path counts as closed when it has more than two steps and its last step ends where its
        // first step starts.
        if (orderedPath.Count > 2 && orderedPath[^1].To.Id == orderedPath[0].From.Id)
        {
            var chain = lineIdToChain.GetValueOrDefault(orderedPath[0].Line.Id)
                        ?? lineIdToChain.GetValueOrDefault(orderedPath[^1].Line.Id);
            if (chain != null
                && (orderedPath[0].Line.IsBalconyRailing
                    || lineIdToChain.GetValueOrDefault(orderedPath[0].Line.Id) == chain)
                && (orderedPath[^1].Line.IsBalconyRailing
                    || lineIdToChain.GetValueOrDefault(orderedPath[^1].Line.Id) == chain))
            {
                // Finds the first step that is neither a railing nor part of this chain. If every
                // step is chain or railing, the result is -1 and no rotation happens. For example,
                // [C, X, Y, C] with C in the chain becomes [X, Y, C, C], so the two C steps become
                // adjacent.
                var chainStart = orderedPath.FindIndex(s =>
                    !s.Line.IsBalconyRailing
                    && (!lineIdToChain.TryGetValue(s.Line.Id, out var sc) || sc != chain));
                if (chainStart > 0)
                {
                    var rotated = new List<ContourStep>();
                    rotated.AddRange(orderedPath.Skip(chainStart));
                    rotated.AddRange(orderedPath.Take(chainStart));
                    orderedPath = rotated;
                }
            }
        }

        var result = new List<ContourStep>(orderedPath.Count);
        var i = 0;
        while (i < orderedPath.Count)
        {
            if (!lineIdToChain.TryGetValue(orderedPath[i].Line.Id, out var c))
            {
                result.Add(orderedPath[i++]);
                continue;
            }

            // 向后吸纳相接的同链段，阳台栏杆线可跨过，其他线即停止
            var last = i;
            var j = i + 1;
            // Absorbing continues only while each step starts at the node where the previous step
            // ended.
            while (j < orderedPath.Count && orderedPath[j - 1].To.Id == orderedPath[j].From.Id)
            {
                if (lineIdToChain.TryGetValue(orderedPath[j].Line.Id, out var nextC) && nextC == c)
                {
                    last = j++;
                    continue;
                }
                if (!orderedPath[j].Line.IsBalconyRailing) break;
                j++;
            }

            var fromNode = orderedPath[i].From;
            var toNode = orderedPath[last].To;
            result.Add(ChainStepOf(c, fromNode, toNode));
            i = last + 1;
        }

        return result;
    }

    /// <summary>标记指定线为已处理；若它属于某条链，连同该链虚拟线与全部段一并标记。</summary>
    public static void MarkLineAndChainMembersProcessed(
        Guid lineId,
        IReadOnlyList<TransitWallChain> chains,
        HashSet<Guid> processedSet)
    {
        // The given line is always added, even when it belongs to no chain.
        processedSet.Add(lineId);
        // A match on either the virtual line id or any segment id marks the whole chain.
        foreach (var chain in chains)
            if (chain.VirtualLine.Id == lineId || chain.Segments.Any(s => s.SegmentLine.Id == lineId))
            {
                processedSet.Add(chain.VirtualLine.Id);
                foreach (var seg in chain.Segments)
                    processedSet.Add(seg.SegmentLine.Id);
            }
    }

    /// <summary>
    /// 把父线为链段的未锁定砌块改挂到该链的虚拟线。
    /// </summary>
    public static void BindBlocksToVirtualChains(
        IReadOnlyList<TransitWallChain> chains,
        List<BlockModel> blocks)
    {
        if (chains.Count == 0 || blocks.Count == 0) return;
        // The index maps each segment line id to its chain. Blocks whose parent is not a segment
        // are left alone.
        var segIndex = new Dictionary<Guid, TransitWallChain>();
        foreach (var chain in chains)
            foreach (var seg in chain.Segments)
                segIndex[seg.SegmentLine.Id] = chain;
        foreach (var block in blocks)
        {
            if (block.IsLocked) continue; // 锁定砌块保持原父线
            if (!segIndex.TryGetValue(block.ParentLineId, out var seg)) continue;
            block.ParentLineId = seg.VirtualLine.Id;
        }
    }

    /// <summary>
    /// 把挂在虚拟线上的砌块按中心位置改挂回实际墙段，并同步仓库条目的
    /// <c>UsedInLineId</c> 与 <see cref="WarehouseItem.SourceInfo"/> 的来源线。
    /// </summary>
    public static void RemapBlocksAndWarehouseToSegments(
        IReadOnlyList<TransitWallChain> chains,
        List<BlockModel> blocks,
        Services.Rendering3D.ProjectWarehouse? warehouse)
    {
        if (chains.Count == 0)
            return;

        // The lookup is keyed by virtual line id, so only blocks and records that point at a
        // virtual line are changed.
        var chainLookup = chains.ToDictionary(static ch => ch.VirtualLine.Id);
        var blockLookup = new Dictionary<Guid, BlockModel>();
        // The blocks found on each virtual line are collected here, before their parents change,
        // so that warehouse items can later be matched to them.
        var virtualStructuralByPair = new Dictionary<Guid, List<BlockModel>>();

        foreach (var block in blocks)
        {
            if (chainLookup.TryGetValue(block.ParentLineId, out var chain))
            {
                if (!virtualStructuralByPair.TryGetValue(chain.VirtualLine.Id, out var virtualLineBlocks))
                    virtualStructuralByPair[chain.VirtualLine.Id] = virtualLineBlocks = [];
                virtualLineBlocks.Add(block);

                // The block moves to the segment under its centre, and its plane follows that
                // segment.
                var owner = ChainSegmentForBlock(chain, block);
                block.ParentLineId = owner.Id;
                block.PlaneId = owner.PlaneId;
            }
            // Every block is indexed after any remap, so ParentLineId read through this lookup is
            // already the segment.
            blockLookup[block.Id] = block;
        }

        // Blocks are remapped even when there is no warehouse.
        if (warehouse == null)
            return;

        foreach (var item in warehouse.GetAllItems())
        {
            if (item.UsedInLineId.HasValue && chainLookup.TryGetValue(item.UsedInLineId.Value, out var chain))
            {
                // The item takes the new parent segment of its used block, or falls back to the
                // chain's first segment.
                item.UsedInLineId = item.UsedInBlockId is { } wuBlockId
                                    && blockLookup.TryGetValue(wuBlockId, out var wuBlock)
                    ? wuBlock.ParentLineId
                    : chain.Segments[0].SegmentLine.Id;
            }

            if (item.SourceInfo is not { } si
                || !chainLookup.TryGetValue(si.SourceLineId, out var sourceChain))
                continue;

            // A known source block gives its segment directly.
            if (si.SourceBlockId is { } sbBlockId
                && blockLookup.TryGetValue(sbBlockId, out var srcBlock))
            {
                si.SourceLineId = ParentLineIdOf(srcBlock);
                continue;
            }

            // A chain with no blocks falls back to its first segment.
            if (!virtualStructuralByPair.TryGetValue(sourceChain.VirtualLine.Id, out var structuralBlocks))
            {
                si.SourceLineId = sourceChain.Segments[0].SegmentLine.Id;
                continue;
            }

            // Without a recorded source block, the item is matched to the first non-offcut block
            // in the same course whose rounded factory length minus laid length is within 2.5 of
            // the item length. For example, factory 600 minus laid 400 gives 200, which matches an
            // item of length 199.
            var mostLikely = structuralBlocks.FirstOrDefault(b =>
                !b.IsOffcut
                && b.CourseIndex == si.SourceCourseIndex
                && Math.Abs(Math.Round(b.FactoryLength - b.Length) - item.Length) <= 2.5);
            if (mostLikely != null)
            {
                si.SourceBlockId = mostLikely.Id;
                si.SourceLineId = mostLikely.ParentLineId;
                continue;
            }

            si.SourceLineId = sourceChain.Segments[0].SegmentLine.Id;
        }
    }

    private static LineModel ChainSegmentForBlock(TransitWallChain chain, BlockModel block)
    {
        // The centre is Position plus the half extents rotated by RotationZ degrees. Corner shapes
        // swap the roles of length and width.
        var cosA = Math.Cos(block.RotationZ * Math.PI / 180);
        var sinA = Math.Sin(block.RotationZ * Math.PI / 180);
        var centerX = block.Position.X + (0.5 * (block.Shape == Models.BlockShapeType.CornerLeft || block.Shape == Models.BlockShapeType.CornerRight ? block.Width : block.Length)) *
            cosA - (0.5 * (block.Shape == Models.BlockShapeType.CornerLeft || block.Shape == Models.BlockShapeType.CornerRight ? block.Length : block.Width)) * sinA;
        var centerY = block.Position.Y + (0.5 * (block.Shape == Models.BlockShapeType.CornerLeft || block.Shape == Models.BlockShapeType.CornerRight ? block.Width : block.Length)) *
            sinA + (0.5 * (block.Shape == Models.BlockShapeType.CornerLeft || block.Shape == Models.BlockShapeType.CornerRight ? block.Length : block.Width)) * cosA;

        // The centre is projected onto the chain axis, measured from the chain start node.
        var chainDistanceAlongAxis = (centerX - chain.StartNode.X) * chain.UnitX
            + (centerY - chain.StartNode.Y) * chain.UnitY;

        foreach (var segment in chain.Segments)
        {
            // The first segment whose end distance, plus 0.5, reaches the projection wins. With
            // segments ending at 3000 and 5000, a centre at 3000.3 goes to the first segment and
            // one at 3001 to the second. Negative projections go to the first segment, and
            // projections past the end go to the last.
            if (chainDistanceAlongAxis <= segment.EndDistOnChain + 0.5)
                return segment.SegmentLine;
        }

        return chain.Segments[^1].SegmentLine;
    }

    internal static Guid ParentLineIdOf(BlockModel block)
    {
        return block.ParentLineId;
    }

    /// <summary>节点处的主墙对与分支线。</summary>
    private sealed record TeeBranchPair(
        NodeModel Node,
        LineModel LineA,
        LineModel LineB,
        List<LineModel> BranchLines);
}
