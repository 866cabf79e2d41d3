/*
 * Builds an unrolled elevation of one wall for a WPF view from the wall's line segments and the
 * project's blocks. LoadWall resolves the segment group and the project through the two delegates,
 * and then LoadWallSegments keeps its inputs so that BuildAsync can rerun it later. A straight
 * wall is projected onto one axis found by BuildWallPca, with BuildWallPieces and
 * GetBlockOpticalProjectionBounds. An arc wall goes through LoadArcWallMounted, which measures
 * positions by arc length. Both paths fill Openings, then end in BuildCalloutPass, which turns
 * block pieces into BlockDisplayItem sketches and numbered legend entries. ApplyCalloutSelection
 * is the single place that changes the selected legend entry and its block highlights, and it
 * raises CalloutSelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using DaltaZo.Constants;
using DaltaZo.Helpers;
using DaltaZo.Models;
using DaltaZo.Services;
using DaltaZo.Services.Export;
using DaltaZo.Views;

namespace DaltaZo.ViewModels;

/// <summary>Представление вертикальной развёртки одной стены для WallView.</summary>
public class WallLayoutViewModel : ObservableObject
{
    /// <summary>Сегменты одной смонтированной стены (ломаная): главное ребро + примыкающие без проёма.</summary>
    public Func<LineModel, IReadOnlyList<LineModel>>? SegmentGroupResolver { get; set; }

    /// <summary>Текущий открытый проект для корректной геометрии смонтированных линий.</summary>
    public Func<ProjectDocument?>? ProjectProvider { get; set; }

    /// <summary>Заголовок развёртки: плоскость, марки, система блоков, толщины и радиус дуги.</summary>
    private static string BuildWallTitle(List<LineModel> segments)
    {
        // Only the first segment decides the plane prefix and whether the arc form of the title is
        // used. Callers pass a non-empty list, because LoadWallSegments returns before this point
        // when no segments remain.
        var first = segments[0];
        // If every segment is RALMEBEX or every segment is MegaBlock, that system is named. Any other
        // mix gets the single-strip word.
        var system = segments.All(l => l.BlockSystem == WallBlockSystem.Ralmebex)
            ? Strings.WordRalmebex
            : segments.All(l => l.BlockSystem == WallBlockSystem.MegaBlock)
                ? Strings.WordMegablock
                : Strings.WordSingleStrip;
        // A plane with no name, or a segment with no plane, adds no prefix.
        var planePrefix = !string.IsNullOrWhiteSpace(first.Plane?.Name)
            ? first.Plane!.Name + Strings.SegmentDash
            : string.Empty;
        // Marks are joined in segment order and blank marks are skipped. If no mark is left, the
        // NotLinked text is used instead.
        var marks = string.Join(Strings.ListSep,
            segments.Select(l => l.Mark).Where(m => !string.IsNullOrWhiteSpace(m)));
        if (string.IsNullOrWhiteSpace(marks)) marks = Strings.NotLinked;
        // Thicknesses are rounded to whole units and repeats are dropped, keeping first-seen
        // order. For example, 300, 300.4 and 200 give "300" and "200" joined by ThicknessSep.
        var thicknesses = string.Join(Strings.ThicknessSep,
                segments.Select(l => (int)Math.Round(l.Thickness)).Distinct().ToList())
            + Strings.ThicknessMmSuffix;
        // An arc wall gets the arc wording and appends the radius with no decimals, so a radius of
        // 4999.6 prints as 5000.
        if (first.TryGetArcMetrics(out var metrics))
            return $"{Strings.WordArcApprox}{planePrefix}{marks}{Strings.CommentParenOpen}{system}{Strings.TitleFieldSep}{thicknesses}{Strings.WordRadius}{metrics.Radius:F0}{Strings.RadiusMmSuffix}";
        return $"{Strings.WallTitlePrefix}{planePrefix}{marks}{Strings.CommentParenOpen}{system}{Strings.TitleFieldSep}{thicknesses}{Strings.CommentParenClose}";
    }

    /// <summary>Ось развёртки прямой стены: крайние точки сегментов вдоль первого сегмента; у края плана ось согласуется с его центром.</summary>
    private static (Point PosA, Point PosB, double Dx, double Dy, double WallLen) BuildWallPca(
        List<LineModel> segments,
        ProjectDocument? project)
    {
        // The axis direction is taken from the first segment alone, running from its start node to
        // its end node.
        var p0 = segments[0];
        var vx0 = p0.EndNode!.X - p0.StartNode!.X;
        var vy0 = p0.EndNode.Y - p0.StartNode.Y;
        var l0 = Math.Sqrt(vx0 * vx0 + vy0 * vy0);
        // A first segment shorter than 0.1 returns a zero length. LoadWallSegments then stops
        // because wallLen is 0.5 or less.
        if (l0 <= 0.1)
            return (default, default, 1, 0, 0);

        // This is the unit direction vector, so a dot product with it gives a distance along the
        // axis.
        double dx = vx0 / l0;
        double dy = vy0 / l0;
        // Projections are measured from the first segment's start point. Only differences between
        // them are used later, so the choice of origin does not change the span.
        var o = new Point(p0.StartNode!.X, p0.StartNode!.Y);
        // The sentinels let the first endpoint seen set both the minimum and the maximum.
        double srcMin = double.MaxValue;
        double srcMax = double.MinValue;
        Point posA = o;
        Point posB = o;

        foreach (var seg in segments)
        {
            // Every endpoint of every segment is tested. posA becomes the endpoint with the
            // smallest projection and posB the one with the largest. Because the comparisons are
            // strict, the first endpoint seen wins a tie.
            foreach (var q in new[]
                     {
                         new Point(seg.StartNode!.X, seg.StartNode.Y),
                         new Point(seg.EndNode!.X, seg.EndNode.Y)
                     })
            {
                // This is the scalar projection of the point onto the unit axis, measured from o.
                var proj = (q.X - o.X) * dx + (q.Y - o.Y) * dy;
                if (proj < srcMin)
                {
                    srcMin = proj;
                    posA = q;
                }

                if (proj > srcMax)
                {
                    srcMax = proj;
                    posB = q;
                }
            }
        }

        // The orientation check runs only when the project has at least three nodes. Otherwise the
        // axis keeps the direction of the first segment.
        if (project?.Nodes is { Count: >= 3 } nodes)
        {
            var plane = segments[0].PlaneId;
            // Nodes on the wall's own plane are preferred. If that plane has fewer than three
            // nodes, every node of the project is used.
            var planeNodes = nodes.Where(n => n.PlaneId == plane).ToList();
            if (planeNodes.Count < 3)
                planeNodes = nodes.ToList();

            // The bounding box of those nodes stands for the plan outline.
            var pxMin = planeNodes.Min(n => n.X);
            var pxMax = planeNodes.Max(n => n.X);
            var pyMin = planeNodes.Min(n => n.Y);
            var pyMax = planeNodes.Max(n => n.Y);
            // This is the midpoint of the wall's extreme endpoints.
            var mx = (posA.X + posB.X) * 0.5;
            var my = (posA.Y + posB.Y) * 0.5;
            const double endBand = 500;

            // Only a wall whose midpoint lies within 500 units of any side of the bounding box is
            // checked, so inner walls keep their direction.
            if (Math.Abs(mx - pxMin) < endBand || Math.Abs(mx - pxMax) < endBand ||
                Math.Abs(my - pyMin) < endBand || Math.Abs(my - pyMax) < endBand)
            {
                var cx = (pxMin + pxMax) * 0.5;
                var cy = (pyMin + pyMax) * 0.5;
                // cross is the signed distance from the box centre to the midpoint along the left
                // normal (-dy, dx). For example, with axis (1,0) and the midpoint 800 below the
                // centre, cross is -800. The axis is then reversed, so the left normal points away
                // from the centre.
                var cross = -dy * (mx - cx) + dx * (my - cy);
                if (cross < -endBand)
                {
                    (posA, posB) = (posB, posA);
                    dx = -dx;
                    dy = -dy;
                }
            }
        }

        // Span between the extreme endpoints measured along the axis, e.g. (0,0) to (3000,4000) on that axis gives 5000.
        var len = srcMax - srcMin;
        // Reversing the axis swaps the two ends but does not change the span, so len from the
        // original projections stays valid. posA is the origin for every later projection on the
        // straight path.
        return (posA, posB, dx, dy, len);
    }

    /// <summary>Эскиз одного блока на развёртке стены.</summary>
    private static BlockDisplayItem BuildBlockDisplayItem(
        BlockModel b, bool isOwn,
        double xPos, double localZ, double top, double width, double blockHeight)
    {
        // A block counts as RALMEBEX if either its flag or its block system says so.
        var isRalmebex = b.IsRalmebex || b.BlockSystem == WallBlockSystem.Ralmebex;
        // A null note is treated as an empty string, so the string checks below never see null.
        var noteText = b.Note?.Trim() ?? string.Empty;
        var hasUserComment = HasUserComment(noteText);
        // The catalog match is used only to find a factory length when the block has none of its
        // own.
        var catalogItem = BlockCatalogService.Instance.MatchBlockModel(b);
        // The factory length is chosen in this order: the block's own FactoryLength if it is
        // positive, then the catalog's orderable length, then a constant. The constant depends on
        // the system, on shape, and for non-regular shapes on whether the width is at least 400.
        var factoryLen = b.FactoryLength > 0
            ? b.FactoryLength
            : catalogItem != null
                ? catalogItem.GetOrderableFactoryLength(b.Length)
                : isRalmebex
            ? ProjectConstants.RalmebexBlockLength
            : b.Shape != BlockShapeType.Regular
                ? (b.Width >= 400 ? ProjectConstants.CornerBlockLength400 : ProjectConstants.CornerBlockLength300)
                : ProjectConstants.RegularBlockLength;
        // A block is marked cut if it has any of the three cut flags or is at least 1 unit shorter
        // than its factory length. For example, factory 600 and length 599.5 is not cut, but
        // length 598 is.
        var isCut = b.HasAngledCut ||
                    b.IsTenonCutOff ||
                    b.HasOpeningCutout ||
                    factoryLen - b.Length >= 1.0;
        var mark = b.DisplayName;

        // Чужой блок ПСБ подписываем толщиной и комментарием.
        if (!isOwn && isRalmebex)
        {
            // For a foreign RALMEBEX block the label is rebuilt from scratch, using the width
            // rounded to whole units. The note is included only when it is present.
            mark = !string.IsNullOrWhiteSpace(noteText)
                ? $"{Strings.WordRalmebex}{b.Width:F0}{Strings.CalloutBlockWidthPrefix}{noteText}{Strings.CommentParenClose}"
                : $"{Strings.WordRalmebex}{b.Width:F0}{Strings.CalloutBlockWidthOnly}";
        }
        else if (!string.IsNullOrWhiteSpace(noteText) &&
                 !mark.Contains(noteText, StringComparison.OrdinalIgnoreCase))
        {
            // The note is added only if the mark does not already contain it, ignoring case. A
            // mark ending in ')' gets the note inserted before that final character with
            // CalloutNoteJoinInParen. Any other mark gets a new part wrapped in CommentParenOpen
            // and CommentParenClose.
            mark = mark.EndsWith(')')
                ? mark[..^1] + Strings.CalloutNoteJoinInParen + noteText + Strings.CommentParenClose
                : mark + Strings.CommentParenOpen + noteText + Strings.CommentParenClose;
        }

        // By default the whole mark is the base mark and the note is the callout comment.
        var displayMark = mark;
        var calloutComment = noteText;
        // A mark of the form "base" + CommentParenOpen + "text" + ")" is split. The text before
        // the first CommentParenOpen becomes the base mark, and the text up to the final character
        // becomes the comment. The label is then rebuilt with CalloutNoteSeparator.
        if (mark.Contains(Strings.CommentParenOpen, StringComparison.Ordinal) && mark.EndsWith(')'))
        {
            var openparenIdx = mark.IndexOf(Strings.CommentParenOpen, StringComparison.Ordinal);
            // A mark that starts with CommentParenOpen has nothing before it, so it is left
            // unsplit.
            if (openparenIdx > 0)
            {
                displayMark = mark[..openparenIdx].Trim();
                calloutComment = mark[(openparenIdx + Strings.CommentParenOpen.Length)..^1].Trim();
                mark = displayMark + Strings.CalloutNoteSeparator + calloutComment + Strings.CommentParenClose;
            }
        }

        // An own, uncut RALMEBEX block without a user comment shows only its base mark.
        if (isRalmebex && isOwn && !isCut && !hasUserComment)
        {
            mark = displayMark;
        }

        // If there is no comment, a foreign block is labelled CalloutKindSlice. So is a
        // non-regular block drawn no more than 15 wider than its own width, for example a corner
        // block 300 wide drawn at 310. Every other block is labelled CalloutKindBlock.
        if (string.IsNullOrWhiteSpace(calloutComment))
        {
            calloutComment = !isOwn || (b.Shape != BlockShapeType.Regular && width <= b.Width + 15)
                ? Strings.CalloutKindSlice
                : Strings.CalloutKindBlock;
        }

        // The label is measured against the drawn width on the elevation, not the block's model
        // length.
        var (labelInside, fontSize) = MeasureBlockLabelFont(width, blockHeight, mark, isRalmebex);
        // IsSmall is set when the label does not fit inside the block or the block has a user
        // comment. AttachCalloutBadges gives a badge only to such blocks.
        var showBadgeForUser = !labelInside || hasUserComment;
        // Example: a 200 mm RALMEBEX block gives 100, and a 600 mm non-RALMEBEX block gives 216.
        var badgeSize = isRalmebex
            ? Math.Clamp(blockHeight * 0.50, 96, 135)
            : Math.Clamp(blockHeight * 0.36, 180, 220);

        // When the label sits outside, a fixed font size of 36 or 82 is stored. The badge font is
        // 0.43 of the badge size, so a 100 badge gets 43. CourseNumber is one-based.
        return new BlockDisplayItem
        {
            X = xPos,
            Y = localZ,
            Top = top,
            Width = width,
            Height = blockHeight,
            Label = mark,
            ToolTip = string.IsNullOrWhiteSpace(noteText) ? displayMark : displayMark + Strings.SegmentDash + noteText,
            IsCut = isCut,
            Role = b.Role,
            IsRalmebexBlock = isRalmebex,
            CourseNumber = b.CourseIndex + 1,
            BaseMarkText = displayMark,
            CleanNoteText = calloutComment,
            HasUserComment = hasUserComment,
            BlockFontSize = labelInside ? fontSize : (isRalmebex ? 36 : 82),
            IsSmall = showBadgeForUser,
            BadgeSize = badgeSize,
            BadgeFontSize = badgeSize * 0.43
        };
    }

    /// <summary>Есть ли в строке выноса пользовательский комментарий (не только кирпич/эскиз).</summary>
    private static bool HasUserComment(string noteText)
    {
        // A blank note never counts as a user comment.
        if (string.IsNullOrWhiteSpace(noteText)) return false;
        // Any non-blank text after the first '|' counts as a user comment, whatever it says.
        if (noteText.Contains('|'))
        {
            var pipeIdx = noteText.IndexOf('|');
            if (pipeIdx >= 0 && !string.IsNullOrWhiteSpace(noteText[(pipeIdx + 1)..]))
                return true;
        }

        // Otherwise ListSep and TitleFieldSep are first rewritten to SegmentSep, and the text is
        // then split on '|' with empty pieces dropped.
        foreach (var part in noteText.Replace(Strings.ListSep, Strings.SegmentSep, StringComparison.Ordinal)
                     .Replace(Strings.TitleFieldSep, Strings.SegmentSep, StringComparison.Ordinal)
                     .Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            // Surrounding round and square brackets are stripped, so "(text)" and "[text]" are
            // checked as "text".
            var text = part.Trim().TrimStart('(', '[').TrimEnd(')', ']').Trim();
            if (text.Length == 0) continue;
            var isWallNote = false;
            // A part is a wall note if it starts, ignoring case, with any WallSynonyms entry. The
            // first part that matches none of them makes the whole note a user comment. If every
            // part matches, the method returns false.
            foreach (var prefix in WallSynonyms)
            {
                if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    isWallNote = true;
                    break;
                }
            }

            if (!isWallNote) return true;
        }

        return false;
    }

    /// <summary>Подбор шрифта маркировки блока по проёму в мм (0 — только выноска).</summary>
    private static (bool Inside, double FontSize) MeasureBlockLabelFont(
        double spanW, double hPx, string labelText, bool isRalmebex)
    {
        // Spans under 320 mm (RALMEBEX) or 850 mm (other blocks) never get a label inside.
        var minSpan = isRalmebex ? 320.0 : 850.0;
        if (spanW < minSpan)
            return (false, 0);

        // Explicit line breaks are kept as separate rows. charCount adds up the characters of all
        // rows.
        var lines = labelText.Split('\n');
        var charCount = lines.Sum(l => l.Length);
        // A short single-line label first tries one larger size. Example: RALMEBEX with hPx 200 gives
        // size 40, about 22.4 per character, so 10 characters need a span of 244 and a height of
        // 64.
        if (lines.Length == 1 && charCount <= 18)
        {
            // A non-RALMEBEX label uses a fixed size of 96 here. For RALMEBEX the size is 20% of
            // the height, kept between 34 and 48.
            var oneSize = isRalmebex ? Math.Clamp(hPx * 0.20, 34, 48) : 96;
            var oneAvgW = oneSize * 0.56;
            var oneLineH = oneSize * 1.3;
            var padW = isRalmebex ? 20 : 32;
            var padH = isRalmebex ? 12 : 20;
            if (charCount * oneAvgW <= spanW - padW && oneLineH <= hPx - padH)
                return (true, oneSize);
        }

        // Candidate sizes are tried from largest to smallest, and the first one that fits is
        // returned.
        var candidates = isRalmebex ? new[] { 36.0, 31.0, 26.0 } : new[] { 84.0, 74.0, 64.0, 54.0 };
        var padHoriz = isRalmebex ? 20 : 36;
        var padVert = isRalmebex ? 14 : 24;
        // These are the usable width and height after padding. A box no wider than 40 or no taller
        // than 28 never holds a label.
        var maxW = spanW - padHoriz;
        var maxH = hPx - padVert;
        if (maxW <= 40 || maxH <= 28)
            return (false, 0);

        foreach (var size in candidates)
        {
            // Character width is estimated at 0.55 of the font size and line height at 1.28 of it.
            var avgW = size * 0.55;
            var lineH = size * 1.28;
            var totalLines = 0;
            var maxWord = 0.0;

            foreach (var segment in lines)
            {
                // This is greedy word wrapping: words on a row are joined by a gap of 0.6
                // character widths, and a word that does not fit starts a new row. For example, at
                // size 84 (character width 46.2) with maxW 964, "AB-12" (231) plus a gap (27.72)
                // plus "cut" (138.6) gives 397.32, which fits on one row. An empty segment still
                // takes one row.
                var words = segment.Split([' '], StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    totalLines++;
                    continue;
                }

                double rowW = 0;
                var segLines = 1;
                foreach (var w in words)
                {
                    var ww = w.Length * avgW;
                    if (ww > maxWord) maxWord = ww;
                    var gap = rowW > 0 ? avgW * 0.6 : 0.0;
                    if (rowW + gap + ww <= maxW)
                        rowW += gap + ww;
                    else
                    {
                        segLines++;
                        rowW = ww;
                    }
                }

                totalLines += segLines;
            }

            // The longest word must fit on its own, because wrapping never splits a word. All rows
            // must also fit in the height.
            if (maxWord <= maxW && totalLines * lineH <= maxH)
                return (true, size);
        }

        return (false, 0);
    }

    /// <summary>Нумерует только мелкие блоки; рядовые и резаные не получают выноски.</summary>
    private List<WallCalloutItem> AttachCalloutBadges(List<BlockDisplayItem> blocks)
    {
        // Blocks with the same CalloutGroupKey share one number. Numbers are handed out from 1 in
        // the order the groups first appear in the list.
        var groups = new Dictionary<string, (int Number, List<BlockDisplayItem> Blocks)>(StringComparer.Ordinal);
        var keyOrder = new List<string>();
        var nextNumber = 1;
        var placedBadges = new List<(double Cx, double Cy, double Size, double BlockTop)>();

        foreach (var b in blocks)
        {
            // A block without IsSmall gets number 0 and no badge position.
            if (!b.IsSmall)
            {
                b.CalloutNumber = 0;
                continue;
            }

            var key = b.CalloutGroupKey;
            if (!groups.TryGetValue(key, out var group))
            {
                group = (nextNumber++, new List<BlockDisplayItem>());
                groups[key] = group;
                keyOrder.Add(key);
            }

            group.Blocks.Add(b);
            var number = group.Number;
            b.CalloutNumber = number;
            // Numbers of 100 and above get a smaller badge font, 0.36 of the badge size instead of
            // 0.43.
            if (number >= 100) b.BadgeFontSize = b.BadgeSize * 0.36;

            // The badge starts centred on its block. When the wall is wide enough, it is clamped
            // so it stays at least 6 inside either end. For example, WallWidth 3000 and badge 200
            // keep cx between 106 and 2894.
            var cx = b.X + b.Width * 0.5;
            var cy = b.Top + b.Height * 0.5;
            var half = b.BadgeSize * 0.5;
            const double stickOut = 6;
            if (WallWidth > b.BadgeSize + stickOut * 2)
                cx = Math.Clamp(cx, half + stickOut, WallWidth - half - stickOut);

            // A clash is counted only with badges of blocks whose tops are within 30 of this one,
            // meaning roughly the same course. The centres must also be closer than 0.52 of the
            // two badge sizes added together.
            var overlap = placedBadges.Any(p =>
                Math.Abs(p.BlockTop - b.Top) < 30 &&
                Math.Abs(p.Cx - cx) < (p.Size + b.BadgeSize) * 0.52 &&
                Math.Abs(p.Cy - cy) < (p.Size + b.BadgeSize) * 0.52);

            // Only a block at least 1.65 badge sizes tall moves its badge. It goes to 30% of the
            // block height if that spot clashes with no placed badge, and otherwise to 70% without
            // a further check. For example, height 600 and badge 200 give bands at top+180 and
            // top+420.
            if (overlap && b.Height >= b.BadgeSize * 1.65)
            {
                bool TryCenter(double yPos) => placedBadges.All(p =>
                    Math.Abs(p.Cx - cx) >= (p.Size + b.BadgeSize) * 0.52 ||
                    Math.Abs(p.Cy - yPos) >= (p.Size + b.BadgeSize) * 0.52);

                var bandUpper = b.Top + b.Height * 0.30;
                var bandLower = b.Top + b.Height * 0.70;
                cy = TryCenter(bandUpper) ? bandUpper : bandLower;
            }

            // Each placed badge is recorded so later blocks avoid it. BadgeLeft and BadgeTop are
            // the badge's top-left corner.
            placedBadges.Add((cx, cy, b.BadgeSize, b.Top));
            b.BadgeLeft = cx - half;
            b.BadgeTop = cy - half;
        }

        var calloutItems = new List<WallCalloutItem>();
        // keyOrder follows number assignment, so legend entries come out in ascending number
        // order.
        foreach (var key in keyOrder)
        {
            var (number, blocksInGroup) = groups[key];
            // The first block added to a group supplies the mark, width and note for the whole
            // legend entry.
            var rep = blocksInGroup[0];
            // Course numbers are made unique and sorted before FormatNumberRanges turns them into
            // range text.
            var rangeText = DrawingPdfService.FormatNumberRanges(
                blocksInGroup.Select(b => b.CourseNumber).Distinct().OrderBy(n => n).ToList());

            string header;
            if (blocksInGroup.Count <= 1)
                header = Strings.HeaderCalloutNoCount + rep.CourseNumber + Strings.CommentParenClose;
            else
                header = Strings.HeaderCalloutWithCount + blocksInGroup.Count + Strings.HeaderCalloutCounted + rangeText + Strings.CommentParenClose;

            // Every block in the group gets the same tooltip, which replaces the one set in
            // BuildBlockDisplayItem.
            foreach (var b in blocksInGroup)
                b.ToolTip = Strings.Badge + number + header + Strings.NewLineIndent + rep.BaseMarkText + Strings.SegmentDash + rep.CleanNoteText;

            // IsCut and HasUserComment are true for the entry if any block in the group has them.
            calloutItems.Add(new WallCalloutItem
            {
                Number = number,
                CoursesRangeText = rangeText,
                MarkText = rep.BaseMarkText,
                WidthMmText = $"{rep.Width:F0}",
                NoteText = rep.CleanNoteText,
                IsCut = blocksInGroup.Any(b => b.IsCut),
                HasUserComment = blocksInGroup.Any(b => b.HasUserComment),
                TargetBlocks = blocksInGroup
            });
        }

        return calloutItems;
    }

    /// <summary>Выделенный элемент легенды.</summary>
    public WallCalloutItem? SelectedCalloutItem
    {
        // The setter goes through ApplyCalloutSelection with fireEvent false, so a binding-driven
        // change raises the event with false.
        get => _selectedCalloutItem;
        set => ApplyCalloutSelection(value);
    }

    /// <summary>Сообщает вьюшке об изменении выделенного номера (для визуального выделения).</summary>
    public event Action<WallCalloutItem?, bool>? CalloutSelectionChanged;

    /// <summary>Выделить легенду, содержащую этот блок (тап по блоку в развёртке).</summary>
    public void SelectCalloutByBlock(BlockDisplayItem block, bool toggleIfAlreadySelected = true)
    {
        // Tapping a block that has no badge clears the selection.
        if (block is null || !block.HasCalloutBadge)
        {
            ClearCalloutSelection();
            return;
        }

        // The legend entry is found by the block's number, or by the block object being one of its
        // targets.
        var next = CalloutItems.FirstOrDefault(c =>
            c.Number == block.CalloutNumber ||
            c.TargetBlocks.Any(b => ReferenceEquals(b, block)));

        // Tapping a block whose entry is already selected deselects it when toggling is allowed.
        // Otherwise the found entry is selected, and if none is found the selection is cleared.
        if (next is not null && toggleIfAlreadySelected && ReferenceEquals(next, _selectedCalloutItem))
        {
            ApplyCalloutSelection(null, fireEvent: true);
            return;
        }

        ApplyCalloutSelection(next, fireEvent: true);
    }

    public void ClearCalloutSelection() => ApplyCalloutSelection(null);

    private void ApplyCalloutSelection(WallCalloutItem? item, bool fireEvent = false)
    {
        // This guard ignores any selection change made while one is already being applied, for
        // example from a handler of PropertyChanged or CalloutSelectionChanged.
        if (_isResettingSelection) return;
        _isResettingSelection = true;
        try
        {
            // When the same item is selected again, no flags change. The event is raised again
            // with true only for an explicit non-null request.
            if (ReferenceEquals(_selectedCalloutItem, item))
            {
                if (fireEvent && item != null)
                    CalloutSelectionChanged?.Invoke(item, true);
                return;
            }

            // The old entry and its blocks are unmarked before the new ones are marked, so only
            // one group is highlighted at a time.
            if (_selectedCalloutItem != null)
            {
                _selectedCalloutItem.IsSelected = false;
                foreach (var b in _selectedCalloutItem.TargetBlocks)
                    b.IsHighlighted = false;
            }

            _selectedCalloutItem = item;
            if (_selectedCalloutItem != null)
            {
                _selectedCalloutItem.IsSelected = true;
                foreach (var b in _selectedCalloutItem.TargetBlocks)
                    b.IsHighlighted = true;
            }

            // The second event argument passes on whether the change came from an explicit
            // request.
            OnPropertyChanged(nameof(SelectedCalloutItem));
            CalloutSelectionChanged?.Invoke(_selectedCalloutItem, fireEvent);
        }
        finally
        {
            // The guard is reset in finally, so an exception in a handler does not leave later
            // selections blocked.
            _isResettingSelection = false;
        }
    }

    /// <summary>
    /// These are the inputs of the last load, kept so that BuildAsync can rebuild the same wall.
    /// </summary>
    private IReadOnlyList<LineModel>? _lastSegments;
    private IEnumerable<BlockModel>? _lastBlocks;
    private ProjectDocument? _lastProject;

    /// <summary>
    /// Перестраивает развёртку по последним загруженным сегментам (после пересчёта раскладки
    /// блоки проекта уже другие).
    /// </summary>
    public Task BuildAsync()
    {
        // If nothing has been loaded, this does nothing. Otherwise the current project's block
        // list is preferred over the stored list. The work runs synchronously and a completed task
        // is returned.
        if (_lastSegments != null)
        {
            LoadWallSegments(_lastSegments, _lastProject?.Blocks ?? _lastBlocks, _lastProject);
        }
        return Task.CompletedTask;
    }

    /// <summary>Собирает развёртку стены из привязанных к ней линий.</summary>
    public void LoadWall(LineModel? line, IEnumerable<BlockModel>? allProjectBlocks)
    {
        // A null line empties the collections and the selection. WallTitle, WallWidth and
        // WallHeight keep their previous values.
        if (line == null)
        {
            ClearCalloutSelection();
            Blocks.Clear();
            Openings.Clear();
            CalloutItems.Clear();
            OnPropertyChanged(nameof(HasCallouts));
            OnPropertyChanged(nameof(CalloutsHeaderTitle));
            return;
        }

        // Without a resolver, the given line is treated as the whole wall.
        var segments = SegmentGroupResolver is null
            ? new[] { line }
            : SegmentGroupResolver(line);
        // The project is read at load time, and LoadWallSegments keeps that instance for later
        // rebuilds.
        LoadWallSegments(segments, allProjectBlocks, ProjectProvider?.Invoke());
    }

    /// <summary>Перестроение развёртки по уже известным сегментам (без повторного разрешения группы).</summary>
    public void LoadWallSegments(
        IReadOnlyList<LineModel>? segments,
        IEnumerable<BlockModel>? allProjectBlocks,
        ProjectDocument? project = null)
    {
        // The inputs are stored before filtering, so a rebuild uses the same raw list.
        _lastSegments = segments;
        _lastBlocks = allProjectBlocks;
        _lastProject = project;
        // The selection is cleared before the collections so that the old blocks lose their
        // highlight flags.
        ClearCalloutSelection();
        Blocks.Clear();
        Openings.Clear();
        CalloutItems.Clear();
        // Only segments with both nodes and a WallSpanLength above 0.5 are kept. Their order is
        // preserved, so segs[0] is the principal segment used for the axis, the arc test and the
        // title.
        var segs = segments?.Where(p => p != null && p.StartNode != null && p.EndNode != null && p.WallSpanLength > 0.5).ToList() ?? new List<LineModel>();
        if (segs.Count == 0)
        {
            OnPropertyChanged(nameof(HasCallouts));
            OnPropertyChanged(nameof(CalloutsHeaderTitle));
            return;
        }

        // Дуговая стена раскладывается по длине дуги.
        if (segs[0].IsArc)
        {
            LoadArcWallMounted(segs, allProjectBlocks, project);
            return;
        }

        var principal = segs[0];
        // Only the first segment's IsArc flag decides the path, so a straight first segment sends
        // the whole group down the straight path.
        var (posA, posB, dx, dy, wallLen) = BuildWallPca(segs, project);
        // A group whose extreme endpoints span 0.5 or less draws nothing.
        if (wallLen <= 0.5)
        {
            OnPropertyChanged(nameof(HasCallouts));
            OnPropertyChanged(nameof(CalloutsHeaderTitle));
            return;
        }

        // The vertical range runs from the lowest base to the highest top. For example, bases 0
        // and 300 with heights 2700 and 2400 give zMin 0 and zMax 2700. WallHeight is never below
        // 1.
        var zMin = segs.Min(p => p.BaseElevationZ);
        double zMax = segs.Max(p => p.BaseElevationZ + p.Height);
        WallWidth = Math.Round(wallLen, 1);
        WallHeight = Math.Max(1, Math.Round(zMax - zMin, 1));
        WallTitle = BuildWallTitle(segs);

        // Проёмы каждого сегмента проецируются на общую ось и зеркалятся по длине стены.
        foreach (var pm in segs)
        {
            if (pm.Openings == null) continue;
            var pA = pm.StartNode!;
            var pB = pm.EndNode!;
            // Each opening is placed along its own segment's direction from that segment's start,
            // and then projected onto the common axis from posA.
            var pDx = pB.X - pA.X;
            var pDy = pB.Y - pA.Y;
            var pLen = Math.Sqrt(pDx * pDx + pDy * pDy);
            if (pLen <= 0.1) continue;
            pDx /= pLen;
            pDy /= pLen;
            foreach (var o in pm.Openings)
            {
                var ox1 = pA.X + pDx * o.DistanceFromStart;
                var oy1 = pA.Y + pDy * o.DistanceFromStart;
                var ox2 = pA.X + pDx * (o.DistanceFromStart + o.Width);
                var oy2 = pA.Y + pDy * (o.DistanceFromStart + o.Width);

                var subjectProj1 = (ox1 - posA.X) * dx + (oy1 - posA.Y) * dy;
                var subjectProj2 = (ox2 - posA.X) * dx + (oy2 - posA.Y) * dy;
                // Opening ends are clamped to the wall span, and openings narrower than 0.5 after
                // clamping are dropped.
                var projMin = Math.Clamp(Math.Min(subjectProj1, subjectProj2), 0, wallLen);
                var projMax = Math.Clamp(Math.Max(subjectProj1, subjectProj2), 0, wallLen);
                if (projMax - projMin <= 0.5) continue;

                // The opening's elevation is measured from the wall's lowest base, not from its
                // own segment's base.
                var relZ = pm.BaseElevationZ - zMin + o.Elevation;
                // X is measured from the far end, so the view is mirrored. For example, wallLen
                // 5000 and a projection of 1000 to 1900 give X 3100 and width 900. Top is the
                // distance down from the top edge of the view.
                var mirroredX = wallLen - projMax;
                Openings.Add(new OpeningDisplayItem
                {
                    X = mirroredX,
                    Y = relZ,
                    Top = WallHeight - relZ - o.Height,
                    Width = projMax - projMin,
                    Height = o.Height
                });
            }
        }

        // With no blocks, only the openings are shown and no block pass runs.
        var all = allProjectBlocks != null ? allProjectBlocks.ToList() : [];
        if (all.Count == 0)
        {
            OnPropertyChanged(nameof(HasCallouts));
            OnPropertyChanged(nameof(CalloutsHeaderTitle));
            return;
        }

        // A block is own when its ParentLineId is one of the segment ids.
        var segIds = segs.Select(p => p.Id).ToHashSet();
        var ralmebexPlaneIds = segs.Select(p => p.PlaneId).Where(id => id != Guid.Empty).ToHashSet();
        // stepped is true unless the principal segment's plane exists with RelationMode
        // SteppedLevel. A null plane also gives true.
        var stepped = principal.Plane is not { RelationMode: PlaneRelationMode.SteppedLevel };
        // The segment pieces are used only for the overlap test on foreign blocks below.
        var pieces = BuildWallPieces(segs, all, project, posA, dx, dy);

        var filteredPieces = new List<ArcWallBlockPiece>();
        var wideRowPieces = new List<ArcWallBlockPiece>(); // чужие блоки
        var added = new HashSet<Guid>();
        foreach (var b in all)
        {
            // Duplicate block ids are skipped, and the first occurrence wins.
            if (!added.Add(b.Id)) continue;
            var own = segIds.Contains(b.ParentLineId);
            // Несвязанная стена другой плоскости — в развёртку не подмешиваем.
            if (!own && stepped && b.PlaneId != Guid.Empty && ralmebexPlaneIds.Count > 0 &&
                !ralmebexPlaneIds.Contains(b.PlaneId))
                continue;

            // This gives the block's extent along the axis measured from posA, and its extent
            // across the axis.
            var (min, max, minOpts, maxOpts) = GetBlockOpticalProjectionBounds(b, posA, dx, dy);
            // A block with no height of its own takes the course height of the principal segment.
            var height = b.Height > 0 ? b.Height : principal.GetCourseHeight(b.CourseIndex);
            var relZ = Math.Round(b.Position.Z - zMin, 1);

            if (own)
            {
                // An own block is clipped to the wall span and dropped if 1 or less remains.
                var pMin = Math.Max(0, min);
                var pMax = Math.Min(wallLen, max);
                if (pMax - pMin <= 1) continue;
                filteredPieces.Add(new ArcWallBlockPiece(b, true, pMin, pMax, relZ, height));
            }
            else if (relZ >= -2 && relZ + height <= WallHeight + 2)
            {
                // A foreign block must lie within the wall's height, with 2 of tolerance at each
                // end. It must also keep more than 15 along the wall after clipping.
                var clampedMin = Math.Max(0, min);
                var clampedMax = Math.Min(wallLen, max);
                if (clampedMax - clampedMin <= 15) continue;

                // Чужой блок попадает в развёртку, только если его проекция перекрывает тело одного из сегментов стены.
                var sigMin = clampedMin;
                var sigMax = clampedMax;
                // Two conditions must hold. Along the axis the block must overlap a segment by
                // more than 10, with 5 added at each segment end. Across the axis it must cover at
                // least 45% of that segment's body width, with the width never taken as less than
                // 100. For example, a 300-wide body needs 135 and a 60-wide body needs 45.
                var selfOverlap = pieces.Any(p =>
                    Math.Min(sigMax, p.EndProj + 5) - Math.Max(sigMin, p.StartProj - 5) > 10 &&
                    Math.Min(maxOpts, p.MaxTrans) - Math.Max(minOpts, p.MinTrans) >=
                    Math.Max(100, p.MaxTrans - p.MinTrans) * 0.45);
                if (!selfOverlap) continue;

                wideRowPieces.Add(new ArcWallBlockPiece(b, false, clampedMin, clampedMax, relZ, height));
            }
        }

        // The straight path always mirrors, so blocks line up with the mirrored openings.
        BuildCalloutPass(filteredPieces, wideRowPieces, wallLen, true);
    }

    /// <summary>
    /// Развёртка дуговой стены: сегменты выстраиваются в цепочку, блоки раскладываются
    /// по длине дуги вокруг общего центра, чужие блоки берутся при перекрытии тела стены по радиусу.
    /// </summary>
    private void LoadArcWallMounted(
        List<LineModel> segs,
        IEnumerable<BlockModel>? allProjectBlocks,
        ProjectDocument? project)
    {
        var principal = segs[0];
        // If the principal segment has no arc metrics, the method returns and leaves the
        // collections as the caller cleared them.
        if (!principal.TryGetArcMetrics(out var principalMetrics))
            return;

        // Each part holds the segment, its metrics, whether it is walked end to start, and its
        // start and end distance along the chain.
        var parts = new List<(LineModel seg, ArcCircleMetrics m, bool rev, double s, double e)>(segs.Count);
        var totalSpan = 0.0;
        {
            var rev = false;
            // The principal segment is reversed when only its start touches the second segment
            // within 5. The chain then begins at the principal's free end.
            if (segs.Count > 1 && segs[1].TryGetArcMetrics(out var secondMetrics))
            {
                var startTouchesSecond = (principalMetrics.Start - secondMetrics.Start).Length <= 5 ||
                          (principalMetrics.Start - secondMetrics.End).Length <= 5;
                var endTouchesSecond = (principalMetrics.End - secondMetrics.Start).Length <= 5 ||
                          (principalMetrics.End - secondMetrics.End).Length <= 5;
                if (startTouchesSecond && !endTouchesSecond) rev = true;
            }

            // Каждый следующий сегмент присоединяется к текущему концу цепочки ближайшей стороной.
            var junction = rev ? principalMetrics.Start : principalMetrics.End;
            // The principal segment covers the chain from 0 up to its arc length.
            parts.Add((principal, principalMetrics, rev, 0, principalMetrics.ArcLength));
            totalSpan += principalMetrics.ArcLength;
            for (var i = 1; i < segs.Count; i++)
            {
                if (!segs[i].TryGetArcMetrics(out var am))
                    continue;
                // A segment is walked end to start when its end is nearer the current chain end
                // than its start. Its far side then becomes the new chain end. Segments are
                // attached in list order, and any segment without arc metrics is skipped.
                var r2 = (am.End - junction).Length < (am.Start - junction).Length;
                parts.Add((segs[i], am, r2, totalSpan, totalSpan + am.ArcLength));
                totalSpan += am.ArcLength;
                junction = r2 ? am.Start : am.End;
            }
        }
        if (totalSpan <= 0.5)
            return;

        // The centre and radius used for blocks are averages over all parts, not the principal
        // segment's own values.
        var cx = parts.Average(t => t.m.Center.X);
        var cy = parts.Average(t => t.m.Center.Y);
        var rBar = parts.Average(t => t.m.Radius);
        // firstU is the angle at which the chain begins, taken from whichever end of the principal
        // segment starts it.
        double firstU;
        if (!parts[0].rev)
        {
            firstU = parts[0].m.StartAngleRad;
        }
        else
        {
            firstU = parts[0].m.EndAngleRad;
        }

        // Reversed parts count with a negative sweep. sign gives the direction of travel, and uMid
        // is the angle halfway along the chain.
        var sweep = parts.Sum(t => t.rev ? -t.m.SweepAngleRad : t.m.SweepAngleRad);
        var sign = sweep >= 0 ? 1.0 : -1.0;
        var uMid = firstU + 0.5 * sweep;
        var (nx, ny) = principalMetrics.GetRightNormalAtAngle(uMid);

        // The right normal is flipped when CachedInwardSign is zero or more, and kept as it is
        // when negative.
        var inwardSign = principal.CachedInwardSign >= 0 ? -1.0 : 1.0;
        var nBar = nx * inwardSign;
        var zBar = ny * inwardSign;

        // Нормаль сверяется с центром узлов плоскости: если она смотрит к центру, разворачиваем.
        if (project?.Nodes is { Count: >= 3 } nodesArc)
        {
            var planeId = segs[0].PlaneId;
            var planeNodes = nodesArc.Where(n => n.PlaneId == planeId).ToList();
            if (planeNodes.Count < 3)
                planeNodes = nodesArc.ToList();

            // Unlike the straight path, which uses the bounding-box centre, this uses the average
            // position of the nodes.
            var centerX = planeNodes.Average(n => n.X);
            var centerY = planeNodes.Average(n => n.Y);

            // meshPt is the point on the averaged arc at the middle angle. If the normal points
            // towards the node centre by more than 300, it is reversed.
            var meshPt = new Point(cx + rBar * Math.Cos(uMid), cy + rBar * Math.Sin(uMid));
            var cross = nBar * (meshPt.X - centerX) + zBar * (meshPt.Y - centerY);
            if (cross < -300)
            {
                nBar = -nBar;
                zBar = -zBar;
            }
        }

        // These are the x and y of the unit tangent at uMid in the direction of travel, because
        // (cos u, sin u) has derivative (-sin u, cos u). flip is true when this tangent points
        // against the normal turned a quarter turn anticlockwise.
        var vsDotArcNormal = -Math.Sin(uMid) * sign;
        var vsDotArcTangent = Math.Cos(uMid) * sign;

        // True, если развёртку нужно зеркалить по длине дуги.
        var flip = vsDotArcNormal * -zBar + vsDotArcTangent * nBar < 0;

        var tMin = Math.Min(segs.Min(p => p.BaseElevationZ), principal.BaseElevationZ);
        var tMax = Math.Max(segs.Max(p => p.BaseElevationZ + p.Height), principal.BaseElevationZ + principal.Height);

        // The wall's width is the total arc length of the chain, rounded to 0.1.
        WallWidth = Math.Round(totalSpan, 1);
        WallHeight = Math.Max(1, Math.Round(tMax - tMin, 1));
        WallTitle = BuildWallTitle(segs);

        foreach (var tuple in parts)
        {
            var seg = tuple.seg;
            var am = tuple.m;
            var rev = tuple.rev;
            var sBase = tuple.s;
            if (seg.Openings == null)
                continue;
            foreach (var o in seg.Openings)
            {
                // Opening ends are clamped to the segment's own arc length, measured from the
                // segment's start.
                var s = Math.Clamp(o.DistanceFromStart, 0, am.ArcLength);
                var e = Math.Clamp(o.DistanceFromStart + o.Width, 0, am.ArcLength);
                if (e - s <= 0.5)
                    continue;
                // A reversed segment measures from its other end. For example, arc length 2000, an
                // opening from 300 to 1200, and sBase 1500 give 2300 to 3200.
                var mirroredStart = rev ? sBase + (am.ArcLength - e) : sBase + s;
                var mirroredEnd = rev ? sBase + (am.ArcLength - s) : sBase + e;
                var relZ = seg.BaseElevationZ - tMin + o.Elevation;
                Openings.Add(new OpeningDisplayItem
                {
                    X = flip ? totalSpan - mirroredEnd : mirroredStart,
                    Y = relZ,
                    Top = WallHeight - relZ - o.Height,
                    Width = mirroredEnd - mirroredStart,
                    Height = o.Height
                });
            }
        }

        var all = allProjectBlocks != null ? allProjectBlocks.ToList() : [];
        if (all.Count == 0)
        {
            OnPropertyChanged(nameof(HasCallouts));
            OnPropertyChanged(nameof(CalloutsHeaderTitle));
            return;
        }

        var segIds = segs.Select(p => p.Id).ToHashSet();
        var ralmebexPlaneIds = segs.Select(p => p.PlaneId).Where(id => id != Guid.Empty).ToHashSet();
        var stepped = principal.Plane is not { RelationMode: PlaneRelationMode.SteppedLevel };

        // Радиальные границы тела главной стены.
        var (_, _, radialMin, radialMax) = LineModel.GetWallRadialOffsets(
            in principalMetrics,
            principal.Thickness,
            principal.Alignment,
            principal.CachedInwardSign);

        var filteredPieces = new List<ArcWallBlockPiece>();
        var wideRowPieces = new List<ArcWallBlockPiece>();
        var added = new HashSet<Guid>();
        foreach (var b in all)
        {
            if (!added.Add(b.Id)) continue;
            var own = segIds.Contains(b.ParentLineId);
            if (!own && stepped && b.PlaneId != Guid.Empty && ralmebexPlaneIds.Count > 0 &&
                !ralmebexPlaneIds.Contains(b.PlaneId))
                continue;

            // Each outline corner gives a radius, for the radial extent, and an arc position, for
            // the extent along the wall.
            var corners = b.GetWorldOutlinePoints();
            double min = double.MaxValue, max = double.MinValue;
            double optMin = double.MaxValue, optMax = double.MinValue;
            foreach (var p in corners)
            {
                var d = p.X - cx;
                var e = p.Y - cy;
                var r = Math.Sqrt(d * d + e * e);
                if (r < optMin) optMin = r;
                if (r > optMax) optMax = r;
                // The angle is measured from uMid and shifted by π into the range 0 to 2π. The %
                // operator keeps the sign of its left operand, which is why the next line adds 2π
                // to a negative result.
                var ang = (Math.Atan2(e, d) - uMid + Math.PI) % (2 * Math.PI);
                if (ang < 0) ang += 2 * Math.PI;
                // The middle angle sits at half the span, and each radian adds rBar. For example,
                // span 6000, rBar 3000 and a corner 0.5 rad past uMid with sign +1 give 3000 +
                // 1500 = 4500.
                var ds = 0.5 * totalSpan + rBar * ((ang - Math.PI) * sign);
                if (ds < min) min = ds;
                if (ds > max) max = ds;
            }
            var height = b.Height > 0 ? b.Height : principal.GetCourseHeight(b.CourseIndex);
            var relZ = Math.Round(b.Position.Z - tMin, 1);

            if (own)
            {
                // An own block is clipped to the chain length and dropped if 1 or less remains.
                var pMin = Math.Max(0, min);
                var pMax = Math.Min(totalSpan, max);
                if (pMax - pMin <= 1) continue;
                filteredPieces.Add(new ArcWallBlockPiece(b, true, pMin, pMax, relZ, height));
            }
            else if (relZ >= -2 && relZ + height <= WallHeight + 2)
            {
                var clampedMin = Math.Max(0, min);
                var clampedMax = Math.Min(totalSpan, max);
                if (clampedMax - clampedMin <= 15) continue;

                // Чужой блок нужен, только если по радиусу он перекрывает тело стены.
                if (Math.Min(optMax, radialMax) - Math.Max(optMin, radialMin) < principal.Thickness * 0.45) continue;

                wideRowPieces.Add(new ArcWallBlockPiece(b, false, clampedMin, clampedMax, relZ, height));
            }
        }

        // Unlike the straight path, mirroring here follows flip, so blocks match the way the
        // openings were placed.
        BuildCalloutPass(filteredPieces, wideRowPieces, totalSpan, flip);
    }

    /// <summary>
    /// Общий этап для прямой и дуговой развёртки: отбрасывает чужие блоки, перекрытые своими,
    /// строит эскизы блоков (<see cref="BlockDisplayItem"/>) и нумерует выноски.
    /// </summary>
    private void BuildCalloutPass(
        List<ArcWallBlockPiece> filteredPieces,
        List<ArcWallBlockPiece> wideRowPieces,
        double wallLen,
        bool mirror)
    {
        // Own pieces are sorted by height. A foreign piece is dropped if it overlaps any own piece
        // by more than 20 both vertically and along the wall. Foreign pieces are not checked
        // against each other.
        var orderedPieces = filteredPieces.OrderBy(p => p.LocalZ).ToList();
        var optical = orderedPieces.Concat(from curr in wideRowPieces
            let overlaps = orderedPieces.Any(prev =>
                Math.Min(curr.LocalZ + curr.BlockHeight, prev.LocalZ + prev.BlockHeight) -
                Math.Max(curr.LocalZ, prev.LocalZ) > 20 &&
                Math.Min(curr.MaxProj, prev.MaxProj) - Math.Max(curr.MinProj, prev.MinProj) > 20)
            where !overlaps
            select curr).ToList();

        // The final order is by height, then by left edge in view coordinates. The sort is stable,
        // so own pieces stay ahead of foreign ones with equal keys.
        orderedPieces = optical
            .OrderBy(p => p.LocalZ)
            .ThenBy(p => mirror ? wallLen - p.MaxProj : p.MinProj)
            .ToList();
        var uniquePieces = new List<BlockDisplayItem>();
        foreach (var curr in orderedPieces)
        {
            // When mirroring, a piece's left edge in the view is the wall length minus its far
            // projection.
            var xPos = mirror ? wallLen - curr.MaxProj : curr.MinProj;
            var width = curr.MaxProj - curr.MinProj;
            if (width <= 1)
                continue;
            var top = WallHeight - curr.LocalZ - curr.BlockHeight;
            // A piece within 5 of an already added one in x, top, width and height is treated as
            // the same block and skipped, so the earlier piece wins.
            if (!uniquePieces.Any(p =>
                    Math.Abs(p.X - xPos) < 5 &&
                    Math.Abs(p.Top - top) < 5 &&
                    Math.Abs(p.Width - width) < 5 &&
                    Math.Abs(p.Height - curr.BlockHeight) < 5))
            {
                uniquePieces.Add(BuildBlockDisplayItem(
                    curr.Block, curr.IsOwnBlock,
                    xPos, curr.LocalZ, top, width, curr.BlockHeight));
            }
        }

        // Badges and numbers are attached before the items are added to the bound collections.
        List<WallCalloutItem> calloutItems = AttachCalloutBadges(uniquePieces);
        foreach (var p in uniquePieces)
            Blocks.Add(p);
        foreach (var c in calloutItems)
            CalloutItems.Add(c);

        OnPropertyChanged(nameof(HasCallouts));
        OnPropertyChanged(nameof(CalloutsHeaderTitle));
    }

    /// <summary>Проекции сегментов прямой стены на ось развёртки и поперечные границы их тела.</summary>
    private static List<WallLinePiece> BuildWallPieces(
        List<LineModel> segments,
        List<BlockModel> blocks,
        ProjectDocument? project,
        Point origin,
        double dx,
        double dy)
    {
        // Wall polygons are looked up by segment id. Without a project, the cross-axis width comes
        // from blocks or thickness.
        var polygons = project != null ? CadCanvas.BuildProjectWallPolygons(project) : null;
        var pieces = new List<WallLinePiece>();
        foreach (var seg in segments)
        {
            var start = seg.StartNode;
            var end = seg.EndNode;
            if (start == null || end == null) continue;

            // Segment ends are projected from the same origin and axis as the blocks, so the
            // ranges can be compared directly.
            var projStart = (start.X - origin.X) * dx + (start.Y - origin.Y) * dy;
            var projEnd = (end.X - origin.X) * dx + (end.Y - origin.Y) * dy;
            var minProj = Math.Min(projStart, projEnd);
            var maxProj = Math.Max(projStart, projEnd);

            if (polygons != null && polygons.TryGetValue(seg.Id, out var polygon))
            {
                // The cross-axis width of the body comes from the polygon's two start corners,
                // measured along the left normal (-dy, dx).
                var transPlus = (polygon.StartPlus.X - origin.X) * -dy + (polygon.StartPlus.Y - origin.Y) * dx;
                var transMinus = (polygon.StartMinus.X - origin.X) * -dy + (polygon.StartMinus.Y - origin.Y) * dx;
                pieces.Add(new WallLinePiece(seg, minProj, maxProj, Math.Min(transPlus, transMinus), Math.Max(transPlus, transMinus)));
                continue;
            }

            // Without a polygon, the width is the cross-axis extent of the segment's own regular
            // blocks.
            var ownBlocks = blocks.Where(b => b.ParentLineId == seg.Id && b.Shape == BlockShapeType.Regular).ToList();
            if (ownBlocks.Count > 0)
            {
                double minTrans = double.MaxValue, maxTrans = double.MinValue;
                foreach (var b in ownBlocks)
                {
                    var (_, _, blockMinTrans, blockMaxTrans) = GetBlockOpticalProjectionBounds(b, origin, dx, dy);
                    if (blockMinTrans < minTrans) minTrans = blockMinTrans;
                    if (blockMaxTrans > maxTrans) maxTrans = blockMaxTrans;
                }

                pieces.Add(new WallLinePiece(seg, minProj, maxProj, minTrans, maxTrans));
            }
            else
            {
                // With no polygon and no regular blocks, the width runs from minus to plus the
                // thickness, twice the thickness in total.
                pieces.Add(new WallLinePiece(seg, minProj, maxProj, -seg.Thickness, seg.Thickness));
            }
        }

        return pieces;
    }

    /// <summary>Границы блока вдоль оси развёртки и поперёк неё.</summary>
    private static (double MinProj, double MaxProj, double MinTrans, double MaxTrans) GetBlockOpticalProjectionBounds(
        BlockModel block, Point origin, double dx, double dy)
    {
        Point[] corners;
        // A regular block with an angled cut uses its real outline. Every other block is treated
        // as a rectangle rotated by RotationZ degrees around its Position.
        if (block.Shape == BlockShapeType.Regular && block.HasAngledCut)
        {
            corners = block.GetWorldOutlinePoints();
        }
        else
        {
            var (sizeX, sizeY) = CornerCutService.GetBlockLocalSizeXY(block);
            var angle = block.RotationZ * Math.PI / 180;
            var cos = Math.Cos(angle);
            var sin = Math.Sin(angle);
            var x0 = block.Position.X;
            var y0 = block.Position.Y;
            // For example, sizeX 600, sizeY 300 and a rotation of 90 give corners (x0,y0),
            // (x0,y0+600), (x0-300,y0+600) and (x0-300,y0).
            corners =
            [
                new Point(x0, y0),
                new Point(sizeX * cos + x0, sizeX * sin + y0),
                new Point(sizeX * cos - sizeY * sin + x0, sizeX * sin + sizeY * cos + y0),
                new Point(-sizeY * sin + x0, sizeY * cos + y0)
            ];
        }

        double minProj = double.MaxValue, maxProj = double.MinValue;
        double minTrans = double.MaxValue, maxTrans = double.MinValue;
        foreach (var p in corners)
        {
            // along is the distance on the axis from origin, and across is the signed distance on
            // the left normal.
            var along = (p.X - origin.X) * dx + (p.Y - origin.Y) * dy;
            var across = (p.X - origin.X) * -dy + (p.Y - origin.Y) * dx;
            if (along < minProj) minProj = along;
            if (along > maxProj) maxProj = along;
            if (across < minTrans) minTrans = across;
            if (across > maxTrans) maxTrans = across;
        }

        return (minProj, maxProj, minTrans, maxTrans);
    }

    public string WallTitle
    {
        get => _wallTitle;
        set => SetProperty(ref _wallTitle, value);
    }

    /// <summary>
    /// This is in the same units as the projections, rounded to 0.1. AttachCalloutBadges clamps
    /// badges against it.
    /// </summary>
    public double WallWidth
    {
        get => _wallWidth;
        set => SetProperty(ref _wallWidth, value);
    }

    public double WallHeight
    {
        get => _wallHeight;
        set => SetProperty(ref _wallHeight, value);
    }

    public ObservableCollection<BlockDisplayItem> Blocks => _blocks;
    public ObservableCollection<OpeningDisplayItem> Openings => _openings;
    public ObservableCollection<WallCalloutItem> CalloutItems => _calloutItems;

    /// <summary>
    /// This and CalloutsHeaderTitle are computed on read, so the load methods raise their change
    /// notifications by hand.
    /// </summary>
    public bool HasCallouts => CalloutItems.Count > 0;

    /// <summary>
    /// The header shows the number of legend entries and the sum of each entry's Count.
    /// </summary>
    public string CalloutsHeaderTitle => CalloutItems.Count == 0
        ? Strings.CalloutsEmpty
        : $"{Strings.CalloutsHeaderPrefix}{CalloutItems.Count}{Strings.CalloutsNumberSegments}{CalloutItems.Sum(c => c.Count)}{Strings.CalloutsBlocksNumber}";

    /// <summary>
    /// These are the prefixes that HasUserComment treats as wall notes rather than user comments.
    /// </summary>
    private static readonly string[] WallSynonyms =
    [
        Strings.WallSynonym1, Strings.WallSynonym2, Strings.WallSynonym3,
        Strings.WallSynonym4, Strings.WallSynonym5, Strings.WallSynonym6,
        Strings.WallSynonym7, Strings.WallSynonym8, Strings.WallSynonym9,
        Strings.WallSynonym10, Strings.WallSynonym11, Strings.WallSynonym12,
        Strings.WallSynonym13, Strings.WallSynonym14, Strings.WallSynonym15,
        Strings.WallSynonym16, Strings.WallSynonym17,
        Strings.MarkWords,
        Strings.WallSynonym18, Strings.WallSynonym19, Strings.WallSynonym20,
        Strings.WallSynonym21, Strings.WallSynonym22, Strings.WallSynonym23,
        Strings.WallSynonym24, Strings.WallSynonym25, Strings.WallSynonym26,
        Strings.WallSynonym27, Strings.WallSynonym28, Strings.WallSynonym29,
        Strings.WallSynonym30, Strings.WallSynonym31, Strings.WallSynonym32,
        Strings.WallSynonym33, Strings.WallSynonym34, Strings.WallSynonym35,
        Strings.WallSynonym36,
    ];

    /// <summary>
    /// This guard is set only while ApplyCalloutSelection runs.
    /// </summary>
    private bool _isResettingSelection;
    private string _wallTitle = string.Empty;
    private double _wallWidth;
    private double _wallHeight;
    private WallCalloutItem? _selectedCalloutItem;

    /// <summary>
    /// The collections are created once and only cleared and refilled, so bindings keep pointing at
    /// the same instances.
    /// </summary>
    private readonly ObservableCollection<BlockDisplayItem> _blocks = [];
    private readonly ObservableCollection<OpeningDisplayItem> _openings = [];
    private readonly ObservableCollection<WallCalloutItem> _calloutItems = [];

    /// <summary>Сегмент прямой стены: проекция на ось развёртки и поперечные границы тела.</summary>
    private readonly record struct WallLinePiece(
        LineModel Line,
        double StartProj,
        double EndProj,
        double MinTrans,
        double MaxTrans);

    /// <summary>Блок на развёртке: интервал вдоль стены, высота над низом стены и высота блока.</summary>
    private readonly record struct ArcWallBlockPiece(
        BlockModel Block,
        bool IsOwnBlock,
        double MinProj,
        double MaxProj,
        double LocalZ,
        double BlockHeight);
}
