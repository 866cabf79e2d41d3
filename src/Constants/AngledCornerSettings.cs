/*
 * Keeps one app-wide preference, the joint mode for angled mega-block corners, in a static
 * property backed by a JSON file in the user's application-data folder. The static constructor
 * loads the file once, before any member is first used, so callers read MegaBlockJointMode without
 * an explicit load. Changing the property only changes memory; it reaches disk only when Save is
 * called. AvailableMegaBlockModes gives the fixed Miter and Overlap choices with their localized
 * titles.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DaltaZo.Models;

namespace DaltaZo.Constants;

public sealed class AngledJointModeOption
{
    public required MegaBlockAngledJointMode Mode { get; init; }
    public required string Title { get; init; }

    /// <summary>
    /// Returning Title means any control that shows an option as plain text displays its localized
    /// name rather than the type name.
    /// </summary>
    public override string ToString() => Title;
}

/// <summary>
/// Persisted preferences for angled-corner joint treatment of mega blocks.
/// </summary>
public static class AngledCornerSettings
{
    /// <summary>
    /// The string enum converter writes the mode by name, and Load reads with the same options, so
    /// files written by Save round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly IReadOnlyList<AngledJointModeOption> s_availableMegaBlockModes =
    [
        new AngledJointModeOption
        {
            Mode = MegaBlockAngledJointMode.Miter,
            Title = BaseResources.Constants_AngledCornerSettings_kjz,
        },
        new AngledJointModeOption
        {
            Mode = MegaBlockAngledJointMode.Overlap,
            Title = BaseResources.Constants_AngledCornerSettings_kka,
        },
    ];

    /// <summary>
    /// Stays Miter when no settings file exists, because Load then returns without touching it.
    /// </summary>
    private static MegaBlockAngledJointMode _megaBlockJointMode = MegaBlockAngledJointMode.Miter;

    private static string SettingsFilePath
    {
        get
        {
            // The folder is created on every access, so Save can write directly, and even a Load
            // that finds no file leaves the folder behind.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                BaseResources.Utils_PathHelper_ijq);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return Path.Combine(folder, BaseResources.Constants_AngledCornerSettings_kjy);
        }
    }

    public static IReadOnlyList<AngledJointModeOption> AvailableMegaBlockModes => s_availableMegaBlockModes;

    public static MegaBlockAngledJointMode MegaBlockJointMode
    {
        get => _megaBlockJointMode;
        set => _megaBlockJointMode = value;
    }

    static AngledCornerSettings() => Load();

    public static void ResetToDefaults()
    {
        MegaBlockJointMode = MegaBlockAngledJointMode.Miter;
    }

    public static void Load()
    {
        try
        {
            var path = SettingsFilePath;
            if (!File.Exists(path))
                return;

            var json = File.ReadAllText(path);
            var data = JsonSerializer.Deserialize<SettingsData>(json, s_jsonOptions);
            if (data == null)
                return;

            // Integer values are still accepted by the converter, so a number outside the enum is
            // filtered here and the current mode is kept.
            if (Enum.IsDefined(typeof(MegaBlockAngledJointMode), data.MegaBlockJointMode))
                MegaBlockJointMode = data.MegaBlockJointMode;
        }
        catch
        {
            // Any read or parse failure, such as malformed JSON, resets to Miter, unlike a missing
            // file, which keeps the current value.
            MegaBlockJointMode = MegaBlockAngledJointMode.Miter;
        }
    }

    public static void Save()
    {
        try
        {
            var data = new SettingsData
            {
                MegaBlockJointMode = MegaBlockJointMode,
            };
            var json = JsonSerializer.Serialize(data, s_jsonOptions);
            File.WriteAllText(SettingsFilePath, json);
        }
        catch
        {
            // Ignore save errors — settings will use defaults on next load.
        }
    }

    /// <summary>
    /// Serialization shape of the file: one property holding the mode.
    /// </summary>
    private sealed class SettingsData
    {
        public MegaBlockAngledJointMode MegaBlockJointMode { get; set; }
    }
}
