/*
 * Builds display text for a block's governing check and carries wall loads from rear deck lines
 * down onto the support beam lines beneath them. GroupWallsByStorey sorts wall lines by the lowest
 * base elevation of their blocks and groups them into 600 mm bands. PropagateWallDemandsDownward
 * asks ComputeSpanOverlapMm how much of each loaded rear deck span lies along each support beam.
 * It splits matched force by overlap and spreads force with no match across all candidate beams.
 * The support beam force dictionaries are added to, never cleared, so repeated calls accumulate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DaltaZo.Helpers;
using DaltaZo.Localization;
using DaltaZo.Models;

namespace DaltaZo.Services.StructuralAnalysis;

public static partial class StructuralAnalysisEngine
{
    /// <summary>
    /// Picks a localized summary matching the result's governing check name; a null name or one
    /// matching no case falls back to compressive stress over allowable with the buckling factor.
    /// </summary>
    internal static string GetStressLevelDescriptor(BlockStressResult r)
    {
        var gov = r.GoverningFactorName;
        if (gov is not null)
        {
            // The length switch and the single-character tests only narrow the search; each case
            // still compares the whole localized string before it is taken.
            switch (gov.Length)
            {
                case 28 when gov[0] == 'П':
                    // If the first character matches but the full string does not, the break leads
                    // to the compression fallback below.
                    if (gov == AppLanguageManager.Instance.GetString(AppStringKeys.UN_FoundationPileGroupCheckN))
                        return string.Format("{0}{1:F1}{2}{3:F1}{4}",
                            AppLanguageManager.Instance.GetString(AppStringKeys.UN_MU16),
                            r.LintelDeflectionMm,
                            AppLanguageManager.Instance.GetString(AppStringKeys.UN_DeflCheckN),
                            r.AllowableDeflectionMm,
                            AppLanguageManager.Instance.GetString(AppStringKeys.MU63));
                    break;
                case 21 when gov == AppLanguageManager.Instance.GetString(AppStringKeys.UN_BeamDuct):
                    return string.Format("{0}{1:F1} / {2:F1} MPa × {3:F1}{4}",
                        AppLanguageManager.Instance.GetString(AppStringKeys.UN_MU15),
                        r.LocalBearingStressMPa, r.AllowableBearingMPa, r.ActualBearingLengthMm, AppLanguageManager.Instance.GetString(AppStringKeys.MU63));
                // These three shear checks share one format: shear stress over allowable shear.
                case 28 when gov[0] == 'С' && gov == AppLanguageManager.Instance.GetString(AppStringKeys.UN_SupportBeamShearN):
                case 29 when gov == AppLanguageManager.Instance.GetString(AppStringKeys.UN_PieceShearN):
                case 22 when gov == AppLanguageManager.Instance.GetString(AppStringKeys.UN_BeamShear_1):
                    return string.Format("{0}{1:F1} / {2:F1} MPa",
                        AppLanguageManager.Instance.GetString(AppStringKeys.UN_MU18),
                        r.ShearStressMPa, r.AllowableShearMPa);
                case 31 when gov == AppLanguageManager.Instance.GetString(AppStringKeys.UN_PieceTension):
                    return string.Format("{0}{1:F1} / {2:F1} MPa",
                        AppLanguageManager.Instance.GetString(AppStringKeys.UN_TL22),
                        r.PrincipalTensileStressMPa, r.AllowableTensileMPa);
                // Index 6 separates the two 27-character names; these three checks show the
                // bending ratio as a percentage plus lintel deflection, e.g. a ratio of 0.853
                // prints as 85.30.
                case 27 when gov[6] == 'а' && gov == AppLanguageManager.Instance.GetString(AppStringKeys.UN_BeamSupportBearingN):
                case 27 when gov[6] == 'п' && gov == AppLanguageManager.Instance.GetString(AppStringKeys.UN_SupportBearingCheckN):
                case 32 when gov == AppLanguageManager.Instance.GetString(AppStringKeys.UN_MzzBendingN):
                    return string.Format("{0}{1:F2}{2}{3:F1}{4}",
                        AppLanguageManager.Instance.GetString(AppStringKeys.UN_MU17),
                        r.LintelBendingRatio * 100,
                        AppLanguageManager.Instance.GetString(AppStringKeys.MU64),
                        r.LintelDeflectionMm,
                        AppLanguageManager.Instance.GetString(AppStringKeys.MU63));
            }
        }

        return string.Format("{0}{1:F1} / {2:F1} MPa{3}{4:F2}",
            AppLanguageManager.Instance.GetString(AppStringKeys.UN_MU19),
            r.CompressiveStressMPa, r.AllowableCompressionMPa, AppLanguageManager.Instance.GetString(AppStringKeys.MU65), r.BucklingPhi);
    }

    /// <summary>
    /// The CenterlineX in each tuple holds a base elevation (Z), not a horizontal position. Lines
    /// with no mapped blocks, or an empty block list, are left out of every cluster.
    /// </summary>
    internal static List<(double CenterlineX, List<LineModel> Lines)> GroupWallsByStorey(
        List<LineModel> rearDeckLines,
        Dictionary<Guid, List<BlockModel>> lineBlockMap)
    {
        var linesWithX = new List<(LineModel Line, double CenterlineX)>();
        foreach (var line in rearDeckLines)
        {
            if (!lineBlockMap.TryGetValue(line.Id, out var blocks) || blocks.Count == 0) continue;
            // A wall stands at the lowest base elevation of its blocks; the list is then sorted so
            // storeys form from the ground up.
            linesWithX.Add((line, blocks.Min(b => b.Position.Z)));
        }
        // Sorting ascending is required because each line is compared only with the latest
        // cluster.
        linesWithX.Sort((a, b) => a.CenterlineX.CompareTo(b.CenterlineX));

        const double clusterBandMm = 600;
        var clusters = new List<(double CenterlineX, List<LineModel> Lines)>();
        foreach (var (line, x) in linesWithX)
        {
            // The band is measured from each cluster's first (lowest) elevation, which is never
            // updated, so it does not chain. With walls at 0, 500 and 1000 mm, the first two group
            // and 1000 starts a new storey.
            if (clusters.Count == 0 || Math.Abs(x - clusters[^1].CenterlineX) > clusterBandMm)
                clusters.Add((x, new List<LineModel> { line }));
            else
                clusters[^1].Lines.Add(line);
        }
        return clusters;
    }

    /// <summary>
    /// For each rear deck line with point force, adds a share of that force to the support beams it
    /// overlaps. It does nothing when either list is empty.
    /// </summary>
    internal static void PropagateWallDemandsDownward(
        List<LineModel> rearDeckLines,
        List<LineModel> supportBeamLines,
        Dictionary<Guid, WallStructuralRole> roleMap,
        Dictionary<Guid, double> localPointForce,
        Dictionary<Guid, double> localLineForceNoOverlap,
        Dictionary<Guid, double> supportBeamPointForce,
        Dictionary<Guid, double> supportBeamLineForceNoOverlap)
    {
        if (rearDeckLines.Count == 0 || supportBeamLines.Count == 0) return;

        const double WallSpanHalfWidthMm = 450;

        // A line with no role entry counts as a wall; only the Curtain role is excluded.
        static bool IsWallLine(Dictionary<Guid, WallStructuralRole> roleMap, LineModel line)
        {
            return !roleMap.TryGetValue(line.Id, out var role) || role != WallStructuralRole.Curtain;
        }

        var supportBeamCandidates = supportBeamLines.Where(line => IsWallLine(roleMap, line)).ToList();
        // If every support beam is Curtain, all of them are used so the load still has somewhere
        // to go.
        if (supportBeamCandidates.Count == 0)
        {
            supportBeamCandidates = supportBeamLines;
        }

        double totalPointForce = 0, totalLineForce = 0;
        foreach (var rdLine in rearDeckLines)
        {
            if (rdLine.StartNode == null || rdLine.EndNode == null) continue;
            // Point force of 0.1 or less, or no entry, skips the line; a missing line force reads
            // as 0.
            if (!localPointForce.TryGetValue(rdLine.Id, out var rdPointForce) || rdPointForce <= 0.1) continue;
            localLineForceNoOverlap.TryGetValue(rdLine.Id, out var rdLineForce);

            var rdSpanLen = rdLine.WallSpanLength;
            if (rdSpanLen < 100) continue; // degenerate, no line overlap computable

            // Collect candidate Support Beams that overlap this Rear Deck span.
            var overlaps = new List<(LineModel Line, double OverlapMm, double SpanM)>();
            foreach (var sbLine in supportBeamCandidates)
            {
                if (sbLine.StartNode == null || sbLine.EndNode == null) continue;
                var sbSpanLen = sbLine.WallSpanLength;
                if (sbSpanLen < 100) continue;

                // Lateral tolerance is the thicker wall plus 450 mm, e.g. thicknesses 200 and 300
                // give 750 mm.
                var templateHalfWidth = Math.Max(rdLine.Thickness, sbLine.Thickness) + WallSpanHalfWidthMm;

                var overlapMm = ComputeSpanOverlapMm(
                    rdLine, rdLine.StartNode, rdLine.EndNode, rdSpanLen,
                    sbLine, sbLine.StartNode, sbLine.EndNode, sbSpanLen,
                    templateHalfWidth);

                if (overlapMm > 150) // overlap <= 150mm filtered out
                {
                    overlaps.Add((sbLine, overlapMm, sbSpanLen / 1000.0));
                }
            }

            var totalOverlap = overlaps.Sum(o => o.OverlapMm);
            // Every kept overlap already exceeds 150 mm, so this holds whenever any beam matched;
            // only a line with no match adds to the shared pool below.
            if (totalOverlap > 150)
            {
                // Overlap-proportional allocation.
                foreach (var (sbLine, overlapMm, spanM) in overlaps)
                {
                    var areaRatio = overlapMm / totalOverlap;
                    // Point force is divided by an area of overlap in metres times 1.15, capped at
                    // the beam span and floored at 0.5. A 2000 mm overlap on a 3 m beam gives
                    // min(3, 2.3) = 2.3; with ratio 0.5 and force 10 this adds about 2.17. Line
                    // force is split by the ratio alone.
                    var normalizedAreaSqm = Math.Max(0.5, Math.Min(spanM, overlapMm / 1000.0 * 1.15));

                    supportBeamPointForce[sbLine.Id] = supportBeamPointForce.GetValueOrDefault(sbLine.Id) + rdPointForce * areaRatio / normalizedAreaSqm;
                    supportBeamLineForceNoOverlap[sbLine.Id] = supportBeamLineForceNoOverlap.GetValueOrDefault(sbLine.Id) + rdLineForce * areaRatio;
                }
            }
            else
            {
                totalPointForce += rdPointForce;
                totalLineForce += rdLineForce;
            }
        }

        // Spread the unmatched force over all support beam candidates.
        if (totalPointForce > 0.1)
        {
            // Each span counts at least 0.5 m and the total at least 1; the sum includes every
            // candidate, also those skipped below for missing nodes.
            var totalArea = Math.Max(1, supportBeamCandidates.Sum(l => Math.Max(0.5, l.WallSpanLength / 1000.0)));
            foreach (var sbLine in supportBeamCandidates)
            {
                if (sbLine.StartNode == null || sbLine.EndNode == null) continue;
                var lineArea = Math.Max(0.5, sbLine.WallSpanLength / 1000.0);
                var areaRatio = lineArea / totalArea;

                // areaRatio / lineArea reduces to 1 / totalArea, so each beam gets the same point
                // force. Beams of 2 m and 4 m with 12 unmatched get 2 each, while a line force of
                // 12 splits 4 and 8.
                supportBeamPointForce[sbLine.Id] = supportBeamPointForce.GetValueOrDefault(sbLine.Id) + totalPointForce * areaRatio / lineArea;
                supportBeamLineForceNoOverlap[sbLine.Id] = supportBeamLineForceNoOverlap.GetValueOrDefault(sbLine.Id) + totalLineForce * areaRatio;
            }
        }
    }

    /// <summary>
    /// Returns how many millimetres of the rear deck span run along the support beam, or 0 when
    /// they are not nearly parallel or lie too far apart sideways.
    /// </summary>
    private static double ComputeSpanOverlapMm(
        LineModel rdLine, NodeModel rdStart, NodeModel rdEnd, double rdSpanLen,
        LineModel sbLine, NodeModel sbStart, NodeModel sbEnd, double sbSpanLen,
        double templateHalfWidth)
    {
        bool rdApprox = rdLine.IsArc;
        bool sbApprox = sbLine.IsArc;

        if (!rdApprox && !sbApprox)
        {
            var rdDirX = (rdEnd.X - rdStart.X) / rdSpanLen;
            var rdDirY = (rdEnd.Y - rdStart.Y) / rdSpanLen;
            var sbDirX = (sbEnd.X - sbStart.X) / sbSpanLen;
            var sbDirY = (sbEnd.Y - sbStart.Y) / sbSpanLen;

            // An absolute cosine below 0.8 (about 37° apart) means not parallel; direction sign is
            // ignored.
            if (Math.Abs(rdDirX * sbDirX + rdDirY * sbDirY) < 0.8) return 0;

            var midX = (rdStart.X + rdEnd.X) * 0.5;
            var midY = (rdStart.Y + rdEnd.Y) * 0.5;
            // Only the rear deck midpoint is tested against the lateral tolerance.
            if (GetPointToSegmentDistanceSquared(midX, midY, sbStart.X, sbStart.Y, sbEnd.X, sbEnd.Y) > templateHalfWidth * templateHalfWidth)
                return 0;

            // Both rear deck ends are projected onto the beam axis from its start, then clipped to
            // the beam. Projections -500 and 2500 on a 4000 mm beam give 2500 - 0 = 2500.
            var pStart = (rdStart.X - sbStart.X) * sbDirX + (rdStart.Y - sbStart.Y) * sbDirY;
            var pEnd = (rdEnd.X - sbStart.X) * sbDirX + (rdEnd.Y - sbStart.Y) * sbDirY;

            return Math.Max(0, Math.Min(sbSpanLen, Math.Max(pStart, pEnd)) - Math.Max(0, Math.Min(pStart, pEnd)));
        }

        // If either line is an arc, the rear deck span is cut into 12 equal pieces sampled at
        // their midpoints; each accepted sample adds one twelfth, so 8 of 12 on 6000 mm returns
        // 4000.
        double dt = rdSpanLen / 12;
        double sum = 0;

        bool rdArcMetricsValid = rdLine.TryGetArcMetrics(out var rdMetrics);
        bool sbArcMetricsValid = sbLine.TryGetArcMetrics(out var sbMetrics);
        for (var k = 0; k < 12; k++)
        {
            var distA = (k + 0.5) * dt;

            Point sampleA;
            double tangentAx, tangentAy;
            if (rdArcMetricsValid)
            {
                sampleA = rdMetrics.GetPointAtDistance(distA);
                var tangentA = rdMetrics.GetTangentAtDistance(distA);
                tangentAx = tangentA.Item1;
                tangentAy = tangentA.Item2;
            }
            else
            {
                // Without valid arc metrics the rear deck line is sampled along its straight
                // chord.
                tangentAx = (rdEnd.X - rdStart.X) / rdSpanLen;
                tangentAy = (rdEnd.Y - rdStart.Y) / rdSpanLen;
                sampleA = new Point(rdStart.X + tangentAx * distA, rdStart.Y + tangentAy * distA);
            }

            if (sbArcMetricsValid)
            {
                // A sample counts only if it projects onto the arc within the tolerance and runs
                // nearly parallel to the arc's tangent at that point.
                if (!ArcGeometryHelper.TryProjectOntoArc(sbMetrics, sampleA, templateHalfWidth,
                        out var distToArc, out var signedPerp, out _))
                    continue;
                if (Math.Abs(signedPerp) > templateHalfWidth)
                    continue;
                var arcTangent = sbMetrics.GetTangentAtDistance(distToArc);
                if (Math.Abs(tangentAx * arcTangent.Item1 + tangentAy * arcTangent.Item2) < 0.8)
                    continue;
                sum += dt;
            }
            else
            {
                var tangentBx = (sbEnd.X - sbStart.X) / sbSpanLen;
                var tangentBy = (sbEnd.Y - sbStart.Y) / sbSpanLen;
                if (Math.Abs(tangentAx * tangentBx + tangentAy * tangentBy) < 0.8)
                    continue;

                var dBx = sampleA.X - sbStart.X;
                var dBy = sampleA.Y - sbStart.Y;
                var longitudinalB = dBx * tangentBx + dBy * tangentBy;
                // Samples may lie up to 100 mm past either beam end along the axis, but the
                // segment distance test after this still applies.
                if (longitudinalB < -100 || longitudinalB > sbSpanLen + 100)
                    continue;
                if (GetPointToSegmentDistanceSquared(sampleA.X, sampleA.Y, sbStart.X, sbStart.Y, sbEnd.X, sbEnd.Y) > templateHalfWidth * templateHalfWidth)
                    continue;

                sum += dt;
            }
        }

        return sum;
    }
}
