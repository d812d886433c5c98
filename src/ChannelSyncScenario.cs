/*
 * Holds one named channel-sync scenario as plain strings. SettingsService.Normalize splits
 * SyncIdentifier and ChannelSeparators and may fill an empty SyncRules.
 */
namespace NcCodeEditor;

public sealed class ChannelSyncScenario
{
    /// <summary>
    /// A new Guid is created on construction. Deserialization overwrites it with the stored value,
    /// which RecentItem.ChannelSyncScenarioId can refer to.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string SyncIdentifier { get; set; } = string.Empty;
    public string NumberRanges { get; set; } = string.Empty;
    public string SyncRules { get; set; } = string.Empty;
    public string ChannelReference { get; set; } = string.Empty;
    public string ChannelSeparators { get; set; } = string.Empty;
    public string MarkerType { get; set; } = "MCodeRanges";
    public string SyncMarker { get; set; } = string.Empty;
}
