/*
 * Tests how SettingsService saves, loads, migrates, exports and imports EditorSettings as JSON.
 * Save and Load use settings.json under the application data folder, which resolves into the test
 * profile. WriteSettingsFile lets a test hand Load old, partial or broken content. Load also seeds
 * example channel sync scenarios into an empty list and fills in sync rules where they are blank.
 */
namespace NcCodeEditor.Tests;

public class SettingsServiceTests
{
    /// <summary>
    /// This is the file Load reads. Its folder follows the profile folders that TestProfile
    /// redirects, as the first test asserts.
    /// </summary>
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NcCodeEditor", "settings.json");

    private static void WriteSettingsFile(string json)
    {
        // The folder may not yet exist in a fresh profile.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, json);
    }

    [Fact]
    public void Saved_settings_load_back_into_the_test_profile()
    {
        var settings = new EditorSettings { FontSize = 17, Language = "en" };
        settings.RecentItems.Add(new RecentItem { Path1 = "/nc/a.nc" });

        SettingsService.Save(settings);
        var loaded = SettingsService.Load();

        Assert.StartsWith(TestProfile.Folder, SettingsFile);
        Assert.Equal((17d, "en", "/nc/a.nc"), (loaded.FontSize, loaded.Language, loaded.RecentItems.Single().Path1));
    }

    [Fact]
    public void Load_migrates_only_the_former_comment_colour_and_falls_back_to_defaults_on_a_broken_file()
    {
        // The value "#6a737d" is replaced by "#4F8A5B", while GCodeColor keeps its stored value.
        WriteSettingsFile("""{ "CommentColor": "#6a737d", "GCodeColor": "#123456" }""");
        var migrated = SettingsService.Load();
        Assert.Equal(("#4F8A5B", "#123456"), (migrated.CommentColor, migrated.GCodeColor));

        // A colour one digit away from the migrated value is kept as it is.
        WriteSettingsFile("""{ "CommentColor": "#6A737E" }""");
        Assert.Equal("#6A737E", SettingsService.Load().CommentColor);

        // A file that is not valid JSON yields plain defaults. Unlike "{}", it gets no example
        // scenarios.
        WriteSettingsFile("{ not json");
        var fallback = SettingsService.Load();
        Assert.Equal(("Consolas", 14d, true), (fallback.FontFamily, fallback.FontSize, fallback.ShowLineNumbers));
        Assert.Empty(fallback.ChannelSyncScenarios);
    }

    [Fact]
    public void Load_adds_the_examples_to_an_empty_list_and_fills_G_L_rules_only_where_they_are_blank()
    {
        // An empty object has no scenarios, so Load adds the examples. The G, L example keeps one
        // rule line per identifier, joined by "\n".
        WriteSettingsFile("{}");
        var examples = SettingsService.Load().ChannelSyncScenarios;
        Assert.NotEmpty(examples);
        var motionExample = Assert.Single(examples, scenario => scenario.SyncIdentifier == "G, L");
        Assert.Equal("G: 600, 610, 611, 612, 620, 621, 622, 630, 640, 650\nL: 51-52", motionExample.SyncRules);

        // A is written as "g; L" and gets the default rules filled in. B keeps its empty rules and
        // C keeps its own. A list that is not empty gets no examples added, so the names stay A,
        // B, C.
        WriteSettingsFile("""
            { "ChannelSyncScenarios": [
                { "Name": "A", "SyncIdentifier": "g; L", "ChannelSeparators": "$1;$2" },
                { "Name": "B", "SyncIdentifier": "G, L", "ChannelSeparators": "$10; $20" },
                { "Name": "C", "SyncIdentifier": "G, L", "ChannelSeparators": "$1", "SyncRules": "G: 1" } ] }
            """);
        var scenarios = SettingsService.Load().ChannelSyncScenarios;
        Assert.Equal(["A", "B", "C"], scenarios.Select(scenario => scenario.Name));
        Assert.StartsWith("G: 600", scenarios[0].SyncRules);
        Assert.Equal(("", "G: 1"), (scenarios[1].SyncRules, scenarios[2].SyncRules));
    }

    [Fact]
    public void Export_and_Import_carry_the_settings_and_Import_refuses_an_empty_file()
    {
        var path = Path.Combine(TestProfile.Folder, "export.json");
        // Export writes the settings to the given path, and Import reads them back. As with Load
        // on an empty list, the example scenarios appear in the imported result.
        SettingsService.Export(new EditorSettings { WordWrap = true, CommentColor = "#6A737D" }, path);

        var imported = SettingsService.Import(path);

        Assert.Equal((true, "#6A737D"), (imported.WordWrap, imported.CommentColor));
        Assert.NotEmpty(imported.ChannelSyncScenarios);
        // JSON "null" gives no settings object, which Import refuses with InvalidDataException.
        File.WriteAllText(path, "null");
        Assert.Throws<InvalidDataException>(() => SettingsService.Import(path));
    }
}
