using System.Runtime.CompilerServices;

namespace NcCodeEditor.Tests;

/// <summary>
/// Points the user profile of the test run at a fresh temporary folder before any test runs, so
/// settings and licence files never reach the real profile.
/// </summary>
internal static class TestProfile
{
    public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "NcCodeEditor.Tests", Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        // The special folders resolve only when they exist, so both are created first.
        Environment.SetEnvironmentVariable("HOME", Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Folder, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName);
    }
}
