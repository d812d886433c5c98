/*
 * Persists EditorSettings as indented JSON in a fixed file under the user's application-data
 * folder, and also exports and imports it to any path. Load and Import both pass the result
 * through Normalize. Normalize adds example channel-sync scenarios when none exist and gives
 * default rules to rule-less scenarios that match on G and L with the $1 separator. Load never
 * throws and falls back to defaults, while Save, Export and Import let file and JSON errors reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using NcCodeEditor.Services;

namespace NcCodeEditor;

public static class SettingsService
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "NcCodeEditor");

    private static readonly string FileName = Path.Combine(Folder, "settings.json");

    public static EditorSettings Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and is also replaced with
            // defaults.
            var settings = File.Exists(FileName)
                ? JsonSerializer.Deserialize<EditorSettings>(File.ReadAllText(FileName)) ?? new EditorSettings()
                : new EditorSettings();

            // Migrate only the former default comment color. Any other
            // comment color is deliberately preserved as a user setting.
            if (string.Equals(settings.CommentColor, "#6A737D", StringComparison.OrdinalIgnoreCase))
                settings.CommentColor = "#4F8A5B";

            Normalize(settings);

            return settings;
        }
        catch
        {
            return new EditorSettings();
        }
    }

    public static void Save(EditorSettings settings)
    {
        // Creates the folder if it is missing. Export does not do this, so its target directory
        // must already exist.
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FileName, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static void Export(EditorSettings settings, string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static EditorSettings Import(string path)
    {
        var settings = JsonSerializer.Deserialize<EditorSettings>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Die Einstellungsdatei ist leer oder ungültig.");
        Normalize(settings);
        return settings;
    }

    private static void Normalize(EditorSettings settings)
    {
        settings.ChannelSyncScenarios ??= new List<ChannelSyncScenario>();
        // Examples are added only to an empty list, so deleting every scenario brings them back on
        // the next load.
        if (settings.ChannelSyncScenarios.Count == 0)
            settings.ChannelSyncScenarios.AddRange(ChannelSyncScenarioExamples.CreateAll());

        foreach (var scenario in settings.ChannelSyncScenarios)
        {
            if (!string.IsNullOrWhiteSpace(scenario.SyncRules))
                continue;

            // Scenarios without rules that synchronize on G and L with the
            // standard separator get the predefined motion-type rules.
            var identifiers = scenario.SyncIdentifier.Split(
                new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var separators = scenario.ChannelSeparators.Split(
                new[] { ';', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var hasG = identifiers.Contains("G", StringComparer.OrdinalIgnoreCase);
            var hasL = identifiers.Contains("L", StringComparer.OrdinalIgnoreCase);
            if (!hasG || !hasL)
                continue;

            var usesStandardSeparator = separators.Any(value =>
                value.Equals("$1", StringComparison.OrdinalIgnoreCase));
            if (!usesStandardSeparator)
                continue;

            scenario.SyncRules =
                "G: 600, 610, 611, 612, 620, 621, 622, 630, 640, 650\n" +
                "L: 51-52";
        }
    }
}
