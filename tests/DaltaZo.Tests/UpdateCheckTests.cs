/*
 * Checks the update check by serving a fresh folder through a local UpdateServer and pointing the
 * DALTAZO_UPDATE_SITE environment variable at its BaseUrl, so CheckForUpdatesAsync downloads
 * releases.json from that folder. Each test writes the file through Publish before it calls the
 * check, or deliberately leaves it out. Dispose clears the variable and then stops the server.
 */
using DaltaZo.Services;
using UpdateServerStub;

namespace DaltaZo.Tests;

/// <summary>The update check against the stand-in update server on 127.0.0.1.</summary>
public class UpdateCheckTests : IDisposable
{
    /// <summary>
    /// The Guid suffix gives every test instance its own folder, so a releases.json published by
    /// one test is never seen by another.
    /// </summary>
    private readonly string _site = Path.Combine(TestEnvironment.Root, "site-" + Guid.NewGuid().ToString("N"));
    private readonly UpdateServer _server;

    public UpdateCheckTests()
    {
        Directory.CreateDirectory(_site);
        _server = new UpdateServer(_site);
        // The check takes its site from this process-wide variable, so it is set only after the
        // server exists and BaseUrl is known.
        Environment.SetEnvironmentVariable("DALTAZO_UPDATE_SITE", _server.BaseUrl);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DALTAZO_UPDATE_SITE", null);
        _server.Dispose();
    }

    private void Publish(string json) => File.WriteAllText(Path.Combine(_site, "releases.json"), json);

    [Fact]
    public async Task FindsANewerRelease()
    {
        Version current = UpdateCheckService.GetCurrentVersion();
        // Only the third field is raised, so for a running 1.4.2 the published release is 1.4.3.
        string newer = $"{current.Major}.{current.Minor}.{current.Build + 1}";
        // The second entry has a far higher major version, yet the test expects `newer`, so the
        // first listed release is taken as latest. The expected lists show that blank and
        // non-string entries are dropped and the remaining text is trimmed.
        Publish($$"""
            { "releases": [
                { "version": "{{newer}}", "date": "2026-12-01", "url": "setup.exe", "added": ["Новое", " ", 5], "fixed": [" Исправлено "] },
                { "version": "{{current.Major + 5}}.0.0" } ] }
            """);

        UpdateCheckResult result = await UpdateCheckService.CheckForUpdatesAsync();

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.True(result.IsUpdateAvailable);
        Assert.Equal(newer, result.LatestRelease.Version);
        // A relative url such as "setup.exe" is resolved against the server's BaseUrl.
        Assert.Equal(_server.BaseUrl + "/setup.exe", result.LatestRelease.DownloadUrl);
        Assert.Equal(new[] { "Новое" }, result.LatestRelease.Added);
        Assert.Equal(new[] { "Исправлено" }, result.LatestRelease.Fixed);
    }

    [Fact]
    public async Task NoUpdateWhenTheLatestDiffersOnlyInRevision()
    {
        Version current = UpdateCheckService.GetCurrentVersion();
        // A fourth (revision) field of 7 does not count as newer, and a url starting with "/" is
        // still joined to BaseUrl.
        Publish($$"""{ "releases": [ { "version": "{{current.Major}}.{{current.Minor}}.{{current.Build}}.7", "url": "/installer/a.exe" } ] }""");

        UpdateCheckResult result = await UpdateCheckService.CheckForUpdatesAsync();

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.False(result.IsUpdateAvailable);
        Assert.Equal(_server.BaseUrl + "/installer/a.exe", result.LatestRelease.DownloadUrl);
        Assert.Equal(UpdateCheckService.GetCurrentVersionString(), result.CurrentVersionText);
    }

    [Fact]
    public async Task BrokenOrMissingReleasesFileIsAFailedCheck()
    {
        // Nothing is published yet, so the server answers 404 and the error message carries that
        // status code.
        UpdateCheckResult missing = await UpdateCheckService.CheckForUpdatesAsync();
        Assert.False(missing.IsSuccess);
        Assert.Contains("404", missing.ErrorMessage);

        // Truncated JSON must give a failed result with some message rather than an exception.
        Publish("{ \"releases\": [ {");
        UpdateCheckResult broken = await UpdateCheckService.CheckForUpdatesAsync();
        Assert.False(broken.IsSuccess);
        Assert.False(string.IsNullOrEmpty(broken.ErrorMessage));

        Publish("{ \"releases\": [] }");
        Assert.Equal("На сервере обновлений нет опубликованных версий.", (await UpdateCheckService.CheckForUpdatesAsync()).ErrorMessage);

        Publish("{ \"releases\": [ { \"version\": \"новая\" } ] }");
        UpdateCheckResult badVersion = await UpdateCheckService.CheckForUpdatesAsync();
        Assert.False(badVersion.IsSuccess);
        Assert.Equal("На сервере обновлений подан неверный формат версии.", badVersion.ErrorMessage);
    }
}
