using DaltaZo.Localization;
using DaltaZo.Services.StructuralAnalysis;

namespace DaltaZo.Tests;

public class StructuralStringsTests
{
    /// <summary>
    /// The report describes a block by matching its governing-factor name against the application
    /// table, so each name must equal the text of its key there.
    /// </summary>
    [Fact]
    public void GoverningFactorNamesMatchTheTextsTheReportDescribesThemBy()
    {
        var app = AppLanguageManager.Instance;
        Assert.Equal(IntegratedStressStrings.Common_LocalCrushKey, app.GetString(AppStringKeys.UN_BeamDuct));
        Assert.Equal(IntegratedStressStrings.Common_ShearSeamKey, app.GetString(AppStringKeys.UN_BeamShear_1));
        Assert.Equal(IntegratedStressStrings.Common_ShearStepKey, app.GetString(AppStringKeys.UN_PieceShearN));
        Assert.Equal(IntegratedStressStrings.Common_CuttingKey, app.GetString(AppStringKeys.UN_SupportBeamShearN));
        Assert.Equal(IntegratedStressStrings.Common_AdhesionKey, app.GetString(AppStringKeys.UN_PieceTension));
        Assert.Equal(IntegratedStressStrings.Common_LongTermDeflKey, app.GetString(AppStringKeys.UN_FoundationPileGroupCheckN));
        Assert.Equal(IntegratedStressStrings.Common_BendingLintelKey, app.GetString(AppStringKeys.UN_SupportBearingCheckN));
        Assert.Equal(IntegratedStressStrings.Common_BendingLintelRcKey, app.GetString(AppStringKeys.UN_BeamSupportBearingN));
        Assert.Equal(IntegratedStressStrings.Common_BendingJumperKey, app.GetString(AppStringKeys.UN_MzzBendingN));
    }
}
