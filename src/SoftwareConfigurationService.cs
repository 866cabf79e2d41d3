using DaltaZo.Constants;

namespace DaltaZo;

/// <summary>
/// The program's name (its folder under the user's application data) and its interface font.
/// </summary>
internal static class SoftwareConfigurationService
{
    public static string SoftwareName => ProjectConstants.AppDataFolderName;

    public const string DefaultFontFamily = "Segoe UI";
}
