using System.Runtime.CompilerServices;

namespace DaltaZo.Tests;

/// <summary>
/// Points the per-user folders (application data, local application data) at a fresh temporary
/// folder before any test runs, so that no test reads or writes the real user profile.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; }

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "daltazo-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        // The folders must exist: for a missing one GetFolderPath returns "", and files would land
        // in the working directory instead.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
    }
}
