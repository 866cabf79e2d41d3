/*
 * Lists the keys of the application string table as constants whose values are their own names,
 * taken through nameof.
 */
namespace DaltaZo.Localization;

/// <summary>
/// Keys of the application string table read through <see cref="AppLanguageManager"/>.
/// </summary>
public static class AppStringKeys
{
    /// <summary>
    /// Each value comes from nameof, so renaming a constant also changes the key it stands for. The
    /// entry in AppLanguageManager must therefore use the constant and not a literal. An unmatched
    /// key is returned from GetString unchanged.
    /// </summary>
    public const string MU63 = nameof(MU63);
    public const string MU64 = nameof(MU64);
    public const string MU65 = nameof(MU65);
    public const string UN_BeamDuct = nameof(UN_BeamDuct);
    public const string UN_BeamShear_1 = nameof(UN_BeamShear_1);
    public const string UN_BeamSupportBearingN = nameof(UN_BeamSupportBearingN);
    public const string UN_DeflCheckN = nameof(UN_DeflCheckN);
    public const string UN_FoundationPileGroupCheckN = nameof(UN_FoundationPileGroupCheckN);
    public const string UN_MU15 = nameof(UN_MU15);
    public const string UN_MU16 = nameof(UN_MU16);
    public const string UN_MU17 = nameof(UN_MU17);
    public const string UN_MU18 = nameof(UN_MU18);
    public const string UN_MU19 = nameof(UN_MU19);
    public const string UN_MzzBendingN = nameof(UN_MzzBendingN);
    public const string UN_PieceShearN = nameof(UN_PieceShearN);
    public const string UN_PieceTension = nameof(UN_PieceTension);
    public const string UN_SupportBeamShearN = nameof(UN_SupportBeamShearN);
    public const string UN_SupportBearingCheckN = nameof(UN_SupportBearingCheckN);
    public const string UN_TL22 = nameof(UN_TL22);
}
