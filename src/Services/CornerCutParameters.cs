namespace DaltaZo.Services;

/// <summary>
/// Immutable record struct holding parameters for corner cut piece geometry.
/// </summary>
public readonly record struct CornerCutParameters(
    double FactoryLength,
    double MinCutLength,
    double MaxCutLength,
    double StepMm,
    double DefaultCutLength
);
