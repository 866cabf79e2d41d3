/*
 * Tests that the start-up and licence checks refuse to pass with no licence file, with a licence
 * whose signature is only random bytes, with one for a different hardware ID, with an expired one
 * and with an unreadable file. Each test gets a new file path in its own folder under
 * TestEnvironment.Root, and Dispose restores the previous static path. The "Licence" collection
 * keeps classes that share this static path from running at once.
 */
using System.Text.Json;
using DaltaZo.Services;

namespace DaltaZo.Tests;

/// <summary>Licence refusals; the licence file lives in a temporary folder, never the user's.</summary>
[Collection("Licence")]
public class LicenceTests : IDisposable
{
    /// <summary>
    /// The path is captured at construction, before the constructor below replaces it.
    /// </summary>
    private readonly string _previousPath = Ce_0.LicenseFilePath;

    public LicenceTests()
    {
        string folder = Path.Combine(TestEnvironment.Root, "licence-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Ce_0.LicenseFilePath = Path.Combine(folder, "license.json");
    }

    public void Dispose() => Ce_0.LicenseFilePath = _previousPath;

    private static void WriteLicence(string hardwareId, DateTime? expiresUtc)
    {
        // The signature is random bytes padded to a fixed length, so only the signature check can
        // reject this licence.
        var forged = new LicenseFileModel
        {
            HardwareId = hardwareId,
            ClientName = "Тест",
            IssueDateUtc = DateTime.UtcNow.AddDays(-1),
            ExpirationDateUtc = expiresUtc,
            Signature = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(new byte[240]).ToArray()),
        };
        File.WriteAllText(Ce_0.LicenseFilePath, JsonSerializer.Serialize(forged));
    }

    [Fact]
    public void WithoutALicenceFileNothingPasses()
    {
        bool offered = false;
        // When CanStart refuses, it calls the supplied callback.
        Assert.False(StartupGuard.CanStart(() => offered = true));
        Assert.True(offered);
        Assert.False(LicenseGuard.IsActivated());
        Assert.False(RegistrationService.IsTrialActive());
        Assert.False(RegistrationService.TryGetRegistration(out string text));
        Assert.Contains("не найден", text);
    }

    [Fact]
    public void AForgedLicenceForThisMachineIsRefused()
    {
        // Installed by the activation step that the start offers: the start still ends.
        Assert.False(StartupGuard.CanStart(() => WriteLicence(RegistrationService.GetRequestCode(), DateTime.UtcNow.AddDays(30))));
        // The callback ran and wrote the file, yet the start was still refused.
        Assert.True(File.Exists(Ce_0.LicenseFilePath));
        Assert.False(LicenseGuard.IsActivated());
        Assert.False(RegistrationService.IsTrialActive());
        Assert.False(RegistrationService.TryGetRegistration(out string text));
        Assert.Contains("Подпись", text);
    }

    [Fact]
    public void LicenceForAnotherMachineExpiredOrUnreadableIsRefused()
    {
        // This hardware ID differs from this machine's request code, and the licence has no expiry
        // date.
        WriteLicence("0000-0000-0000-0000-0000", null);
        Assert.False(Ce_0.FaHuXu(out string error));
        Assert.Contains("другого компьютера", error);

        // This licence is for the right machine, but its expiry date was a day ago.
        WriteLicence(RegistrationService.GetRequestCode(), DateTime.UtcNow.AddDays(-1));
        Assert.False(Ce_0.FaHuXu(out error));
        Assert.Contains("истёк", error);

        File.WriteAllText(Ce_0.LicenseFilePath, "не JSON");
        Assert.False(Ce_0.FaHuXu(out error));
        Assert.Contains("не читается", error);
        Assert.False(LicenseGuard.IsActivated());
    }
}
