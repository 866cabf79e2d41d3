/*
 * Checks an HTTP update site for a newer release of the running application and offers it through
 * a WPF dialog. CheckForUpdatesAsync downloads releases.json, turns the first entry of its
 * "releases" array into a ReleaseInfo and compares that version with the executing assembly's
 * version, both cut to three parts. It reports each failure in an UpdateCheckResult instead of
 * throwing. The startup path and the manual path both act on that result: the startup path obeys
 * the stored on/off flag and skipped version, while the manual path always reports an outcome.
 * Settings live in a small JSON file that is read again on every property access, and all requests
 * share one HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using UpdateDialog = RALMEBEXCreator.UpdateAvailableWindow;

namespace DaltaZo.Services;

/// <summary>
/// Проверка обновлений приложения.
/// </summary>
public static class UpdateCheckService
{
    public const string DefaultSiteBaseUrl = "https://updates.example";

    /// <summary>
    /// The update site: the environment variable DALTAZO_UPDATE_SITE (for example
    /// http://127.0.0.1:8765, the stand-in server in stubs/UpdateServer) when set, else the fixed site.
    /// </summary>
    public static string SiteBaseUrl
        => Environment.GetEnvironmentVariable("DALTAZO_UPDATE_SITE")?.Trim().TrimEnd('/') is { Length: > 0 } site ? site : DefaultSiteBaseUrl;
    public static string ReleasesJsonUrl => SiteBaseUrl + "/releases.json";
    public static string ReleasesPageUrl => SiteBaseUrl + "/releases.html";

    /// <summary>
    /// One client is shared by all checks for the process lifetime. It is created during static
    /// initialization, so its timeout and headers are fixed from that point.
    /// </summary>
    private static readonly HttpClient HttpClient = CreateHttpClient();

    private static string SettingsFilePath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DaltaZo", "updater.json");

    // ---- Текущая версия -----------------------------------------------------

    /// <summary>Текущая версия из AssemblyVersion; отсутствующие разряды считаются нулями.</summary>
    public static Version GetCurrentVersion()
    {
        // If the assembly reports no version, the fallback is 1.0.0.
        Version? assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
        return assemblyVersion != null ? Normalize(assemblyVersion) : new Version(1, 0, 0);
    }

    /// <summary>Текущая версия в виде <c>MAJOR.MINOR.BUILD</c>.</summary>
    public static string GetCurrentVersionString()
    {
        Version version = GetCurrentVersion();
        // Only three parts are printed, so a revision number never appears.
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    // ---- Настройки проверки (%AppData%\DaltaZo\updater.json) ---------

    public static bool CheckUpdatesOnStartup
    {
        // Each read parses the settings file again, so there is no in-memory cache to go stale.
        get => LoadSettings().CheckOnStartup;
        set
        {
            (_, string skippedVersion) = LoadSettings();
            SaveSettings(value, skippedVersion);
        }
    }

    public static string SkippedVersion
    {
        get => LoadSettings().SkippedVersion;
        // The flag is reloaded and written with the new value, and null is stored as an empty
        // string.
        set => SaveSettings(LoadSettings().CheckOnStartup, value ?? string.Empty);
    }

    // ---- Проверка обновлений -------------------------------------------------

    public static async Task<UpdateCheckResult> CheckForUpdatesAsync(
        CancellationToken cancellationToken = default)
    {
        Version current = GetCurrentVersion();
        string currentText = $"{current.Major}.{current.Minor}.{current.Build}";
        try
        {
            // The Unix-seconds query parameter makes each request URL distinct. Together with the
            // no-cache headers, this keeps proxies from serving an old release list.
            string url = $"{ReleasesJsonUrl}?_={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            using HttpResponseMessage response = await HttpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            string json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            using JsonDocument document = JsonDocument.Parse(json);
            // The root must be an object holding a non-empty "releases" array. A root that is not
            // an object makes TryGetProperty throw, which the general catch turns into the
            // exception message.
            if (!document.RootElement.TryGetProperty("releases", out JsonElement releases)
                || releases.ValueKind != JsonValueKind.Array
                || releases.GetArrayLength() == 0)
            {
                return new UpdateCheckResult
                {
                    IsSuccess = false,
                    CurrentVersionText = currentText,
                    ErrorMessage = "На сервере обновлений нет опубликованных версий."
                };
            }

            // Only the first array element is examined, and nothing is sorted, so the server's
            // order decides which release counts as latest.
            ReleaseInfo? latest = ParseRelease(releases[0]);
            if (latest == null)
            {
                return new UpdateCheckResult
                {
                    IsSuccess = false,
                    CurrentVersionText = currentText,
                    ErrorMessage = "На сервере обновлений подан неверный формат версии."
                };
            }

            bool isNewer = latest.ParsedVersion > current;
            return new UpdateCheckResult
            {
                IsSuccess = true,
                IsUpdateAvailable = isNewer,
                CurrentVersionText = currentText,
                LatestRelease = latest
            };
        }
        catch (TaskCanceledException)
        {
            return new UpdateCheckResult
            {
                IsSuccess = false,
                CurrentVersionText = currentText,
                ErrorMessage = "Сервер обновлений долго не отвечает (таймаут > 6 с)."
            };
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult
            {
                IsSuccess = false,
                CurrentVersionText = currentText,
                ErrorMessage = ex.Message
            };
        }
    }

    private static ReleaseInfo? ParseRelease(JsonElement element)
    {
        string version = GetString(element, "version");
        // Version.TryParse needs at least two numeric parts, so "2" or "v1.2" makes the release
        // unparsable and the check fails.
        if (!Version.TryParse(version, out Version? parsedVersion))
        {
            return null;
        }

        string url = GetString(element, "url");
        // This default installer path is used when the release has no "url" or it is blank.
        string installerUrl = SiteBaseUrl + "/installer/DaltaZoSetup.exe";
        if (!string.IsNullOrWhiteSpace(url))
        {
            // Paths under /releases/ or /installer/ are taken as they are on the update site. Any
            // other value gets SiteBaseUrl prepended, with a slash added if needed: "setup.exe"
            // becomes SiteBaseUrl + "/setup.exe".
            if (url.StartsWith("/releases/", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("/installer/", StringComparison.OrdinalIgnoreCase))
            {
                installerUrl = SiteBaseUrl + url;
            }
            else
            {
                installerUrl = SiteBaseUrl + (url.StartsWith("/", StringComparison.Ordinal) ? url : "/" + url);
            }
        }

        // Version keeps the server's text as published, trimmed. ParsedVersion is used only for
        // comparison.
        return new ReleaseInfo
        {
            Version = version,
            ParsedVersion = Normalize(parsedVersion),
            Date = GetString(element, "date"),
            DownloadUrl = installerUrl,
            FileName = GetString(element, "fileName"),
            Os = GetString(element, "os"),
            Added = GetStringArray(element, "added"),
            Improved = GetStringArray(element, "improved"),
            Fixed = GetStringArray(element, "fixed")
        };
    }

    private static string GetString(JsonElement element, string name)
    {
        if (element.TryGetProperty(name, out JsonElement property)
            && property.ValueKind == JsonValueKind.String)
        {
            // Values are trimmed, and a missing or non-string property gives an empty string
            // rather than null.
            return property.GetString()?.Trim() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns an empty list rather than null when the property is missing or not an array.
    /// Non-string and blank items are skipped, and kept items are trimmed.
    /// </summary>
    private static List<string> GetStringArray(JsonElement element, string name)
    {
        var result = new List<string>();
        if (element.TryGetProperty(name, out JsonElement property) && property.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in property.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    string? text = item.GetString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        result.Add(text.Trim());
                    }
                }
            }
        }

        return result;
    }

    private static Version Normalize(Version version)
    {
        // Version reports unset Build as -1. Clamping to 0 lets "1.4" and "1.4.0" compare as
        // equal.
        int major = Math.Max(0, version.Major);
        int minor = Math.Max(0, version.Minor);
        int build = Math.Max(0, version.Build);
        return new Version(major, minor, build);
    }

    // ---- Сохранение/чтение настроек ------------------------------------------

    private static (bool CheckOnStartup, string SkippedVersion) LoadSettings()
    {
        try
        {
            string path = SettingsFilePath;
            // With no file yet, the defaults are checking enabled and nothing skipped.
            if (!File.Exists(path))
            {
                return (CheckOnStartup: true, SkippedVersion: string.Empty);
            }

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            JsonElement root = document.RootElement;
            bool checkOnStartup = true;
            if (root.TryGetProperty("checkOnStartup", out JsonElement flag))
            {
                // A non-boolean value, such as the string "false", is ignored and leaves the
                // default of true.
                if (flag.ValueKind == JsonValueKind.True || flag.ValueKind == JsonValueKind.False)
                {
                    checkOnStartup = flag.GetBoolean();
                }
            }

            string skipped = GetString(root, "skippedVersion");
            return (checkOnStartup, skipped);
        }
        catch
        {
            // Unreadable or malformed files fall back to the same defaults as a missing file.
            return (CheckOnStartup: true, SkippedVersion: string.Empty);
        }
    }

    private static void SaveSettings(bool checkOnStartup, string skippedVersion)
    {
        try
        {
            string path = SettingsFilePath;
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                // The DaltaZo folder may not exist on first save, and WriteAllText does not create
                // it.
                Directory.CreateDirectory(directory);
            }

            // The whole file is rewritten with both keys each time, so callers must pass the
            // current value of the field they are not changing.
            var settings = new JsonObject
            {
                ["checkOnStartup"] = checkOnStartup,
                ["skippedVersion"] = skippedVersion ?? string.Empty
            };
            string content = settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, content);
        }
        catch
        {
            // Настройки необязательны: отказ записи не должен ломать приложение.
        }
    }

    // ---- Проверка при старте ---------------------------------------------------

    public static async Task CheckAndPromptOnStartupAsync(Window owner)
    {
        // This first gate costs one settings-file read before any network traffic.
        if (!CheckUpdatesOnStartup)
        {
            return;
        }

        // Пауза, чтобы не открывать окно в ту же секунду, что и главное окно.
        await Task.Delay(2500).ConfigureAwait(false);

        // Because of ConfigureAwait(false), execution continues on a thread-pool thread from here,
        // so touching the window needs the dispatcher.
        UpdateCheckResult result = await CheckForUpdatesAsync().ConfigureAwait(false);
        if (!result.IsSuccess || !result.IsUpdateAvailable || result.LatestRelease == null)
        {
            return;
        }

        // The comparison uses the published version text, not the parsed version, so a stored
        // "1.2" does not match a release published as "1.2.0".
        if (string.Equals(SkippedVersion, result.LatestRelease.Version, StringComparison.OrdinalIgnoreCase))
        {
            return; // пункт «Пропустить эту версию»
        }

        // Invoking on a dispatcher that is shutting down would fail, so the prompt is dropped
        // instead.
        if (owner.Dispatcher.HasShutdownStarted)
        {
            return;
        }

        owner.Dispatcher.Invoke(() => ShowDialogSafely(owner, result));
    }

    /// <summary>
    /// Runs on the UI thread by way of Dispatcher.Invoke.
    /// </summary>
    private static void ShowDialogSafely(Window owner, UpdateCheckResult result)
    {
        // A window closed or hidden during the delay gets no dialog, and the result is discarded.
        if (!owner.IsLoaded || !owner.IsVisible)
        {
            return;
        }

        // The null-forgiving operator rests on the null check made by the caller before
        // dispatching.
        var dialog = new UpdateDialog(result.CurrentVersionText, result.LatestRelease!, owner);
        dialog.ShowDialog();
    }

    public static async Task CheckAndPromptManuallyAsync(Window owner)
    {
        // Without ConfigureAwait(false), execution resumes on the caller's context. When called
        // from the UI thread, MessageBox and the dialog can be shown directly.
        UpdateCheckResult result = await CheckForUpdatesAsync();
        if (!result.IsSuccess)
        {
            MessageBox.Show(owner,
                "Не удалось проверить обновления.\n\n" + result.ErrorMessage,
                "Обновления",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Unlike the startup path, this ignores both the stored skipped version and the startup
        // flag.
        if (result.IsUpdateAvailable && result.LatestRelease != null)
        {
            var dialog = new UpdateDialog(result.CurrentVersionText, result.LatestRelease, owner);
            dialog.ShowDialog();
            return;
        }

        MessageBox.Show(owner,
            $"У вас установлена последняя версия {result.CurrentVersionText}.\nНовых обновлений нет.",
            "Обновления",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    public static void OpenUrlInBrowser(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // UseShellExecute must be true so the URL is handed to the shell's default browser
            // rather than started as an executable.
            var startInfo = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            // This message box has no owner window, unlike the other prompts.
            MessageBox.Show(
                "Не удалось открыть страницу: " + url + "\n\n" + ex.Message,
                "Обновления",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient();
        client.Timeout = TimeSpan.FromSeconds(6);

        string userAgent = "DaltaZo-Updater/" + GetCurrentVersionString();
        client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
        return client;
    }
}

/// <summary>
/// Holds one parsed release with init-only properties over readonly fields. The defaults are empty
/// strings, version 1.0.0 and empty lists, so unset members are never null.
/// </summary>
public sealed class ReleaseInfo
{
    private readonly string version = string.Empty;
    private readonly Version parsedVersion = new(1, 0, 0);
    private readonly string date = string.Empty;
    private readonly string downloadUrl = string.Empty;
    private readonly string fileName = string.Empty;
    private readonly string os = string.Empty;
    private readonly List<string> added = new();
    private readonly List<string> improved = new();
    private readonly List<string> @fixed = new();

    public string Version { get => version; init => version = value; }
    public Version ParsedVersion { get => parsedVersion; init => parsedVersion = value; }
    public string Date { get => date; init => date = value; }
    public string DownloadUrl { get => downloadUrl; init => downloadUrl = value; }
    public string FileName { get => fileName; init => fileName = value; }
    public string Os { get => os; init => os = value; }
    public List<string> Added { get => added; init => added = value; }
    public List<string> Improved { get => improved; init => improved = value; }
    public List<string> Fixed { get => @fixed; init => @fixed = value; }
}

/// <summary>
/// Holds the outcome of one check. IsUpdateAvailable is meaningful only when IsSuccess is true, and
/// LatestRelease is set only on success.
/// </summary>
public sealed class UpdateCheckResult
{
    private readonly bool isSuccess;
    private readonly bool isUpdateAvailable;
    /// <summary>
    /// This default applies only when an initializer leaves CurrentVersionText unset. It adds a "v"
    /// prefix, unlike the text the service itself passes.
    /// </summary>
    private readonly string currentVersionText = $"v{UpdateCheckService.GetCurrentVersion().Major}.{UpdateCheckService.GetCurrentVersion().Minor}.{UpdateCheckService.GetCurrentVersion().Build}";
    private readonly ReleaseInfo? latestRelease;
    private readonly string errorMessage = string.Empty;

    public bool IsSuccess { get => isSuccess; init => isSuccess = value; }
    public bool IsUpdateAvailable { get => isUpdateAvailable; init => isUpdateAvailable = value; }
    public string CurrentVersionText { get => currentVersionText; init => currentVersionText = value; }
    public ReleaseInfo? LatestRelease { get => latestRelease; init => latestRelease = value; }
    public string ErrorMessage { get => errorMessage; init => errorMessage = value; }
}
