namespace NcCodeEditor.Services;

internal sealed record StartupCommand(StartupCommandKind Kind, IReadOnlyList<string> Files, string? Error = null);

internal static class StartupCommandParser
{
    private static readonly string[] CompareSwitches = ["--compare", "-compare", "/compare", "--vergleich"];

    /// <summary>
    /// Plain paths open as documents. A compare switch, in any case and at any position, compares
    /// exactly two paths; with any other number of paths the command carries a German error text.
    /// </summary>
    public static StartupCommand Parse(string[] args)
    {
        var isCompare = args.Any(arg => CompareSwitches.Contains(arg, StringComparer.OrdinalIgnoreCase));
        var files = args.Where(arg => !CompareSwitches.Contains(arg, StringComparer.OrdinalIgnoreCase)).ToList();
        if (!isCompare)
            return new StartupCommand(StartupCommandKind.OpenFiles, files);

        return files.Count == 2
            ? new StartupCommand(StartupCommandKind.Compare, files)
            : new StartupCommand(StartupCommandKind.Compare, files,
                $"Für einen Programmvergleich werden genau zwei Dateipfade benötigt, angegeben wurden {files.Count}.\n\n" +
                "Beispiel: NcCodeEditor.exe --compare \"Links.nc\" \"Rechts.nc\"");
    }
}
