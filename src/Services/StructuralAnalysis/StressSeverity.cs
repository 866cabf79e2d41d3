/*
 * Four severity grades numbered 0 to 3, LowReserve lowest, CriticalFailure highest.
 */
namespace DaltaZo.Services.StructuralAnalysis;

public enum StressSeverity
{
    LowReserve,
    NormalWorking,
    HighWarning,
    CriticalFailure
}
