/*
 * Five stress-map display choices; an unset value selects MaxOverall, the zero member.
 */
using DaltaZo.Models;

namespace DaltaZo.Services.StructuralAnalysis;

public enum StressMapDisplayMode
{
    MaxOverall,
    CompressionOnly,
    BearingCrushOnly,
    ShearJointsOnly,
    TensionAndBending
}
