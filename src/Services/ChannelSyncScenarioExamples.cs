namespace NcCodeEditor.Services;

/// <summary>
/// The scenarios SettingsService adds when the settings hold none.
/// </summary>
internal static class ChannelSyncScenarioExamples
{
    public static IEnumerable<ChannelSyncScenario> CreateAll() =>
    [
        // The rules stay empty: SettingsService.Normalize fills the G/L motion rules, because the
        // scenario synchronizes on G and L and splits at the standard "$1" separators.
        new ChannelSyncScenario
        {
            Name = "Beispiel: G- und L-Synchronmarken",
            SyncIdentifier = "G, L",
            ChannelSeparators = "$1; $2; $3; $4"
        },
        new ChannelSyncScenario
        {
            Name = "Beispiel: WAITM-Synchronisation",
            SyncIdentifier = "WAITM",
            NumberRanges = "1-99"
        }
    ];
}
