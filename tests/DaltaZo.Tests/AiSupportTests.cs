/*
 * Each test gets Ce_0.LicenseFilePath pointed at a license.json in a new, empty folder under
 * TestEnvironment.Root, then checks that both support calls fail and that their error messages end
 * with the text FaHuXu reports for that path. Dispose restores the earlier path. The Licence
 * collection keeps these tests from running in parallel with other tests that change the same
 * static path.
 */
using DaltaZo.Services;
using DaltaZo.Services.AiSupport;

namespace DaltaZo.Tests;

/// <summary>The support service stays behind the licence check.</summary>
[Collection("Licence")]
public class AiSupportTests : IDisposable
{
    /// <summary>
    /// A field initializer runs before the constructor body, so this holds the path as it was
    /// before the test changed it, and Dispose can put it back.
    /// </summary>
    private readonly string _previousPath = Ce_0.LicenseFilePath;

    public AiSupportTests()
    {
        string folder = Path.Combine(TestEnvironment.Root, "ai-licence-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Ce_0.LicenseFilePath = Path.Combine(folder, "license.json");
    }

    public void Dispose() => Ce_0.LicenseFilePath = _previousPath;

    [Fact]
    public async Task AskAndEscalateReturnTheLicenceErrorWithoutSending()
    {
        // No license.json exists in the new folder, so the check fails, and its message is what
        // both results must end with.
        Assert.False(Ce_0.FaHuXu(out string missingError));
        AiAskResult ask = await AiSupportService.AskAsync("Как уложить первый ряд?", "проект");
        Assert.False(ask.IsSuccess);
        Assert.EndsWith(missingError, ask.ErrorMessage);
        Assert.Equal(string.Empty, ask.Reply);
        AiEscalateResult escalate = await AiSupportService.EscalateQuestionAsync("Вопрос", "почта", "ответ", "проект");
        Assert.False(escalate.IsSuccess);
        Assert.EndsWith(missingError, escalate.ErrorMessage);
        Assert.Equal(string.Empty, escalate.Message);
    }
}
