/*
 * Exercises ChannelSynchronizationService.Build. It takes one text per channel and a
 * ChannelSyncScenario, and inserts blank lines so that matching sync markers stand on the same
 * line in every channel. The result carries the padded texts, the number of aligned markers and,
 * per channel, the 1-based line numbers of those markers. The scenario decides which words count
 * as markers: an identifier letter, number ranges and optional channel references.
 */
using NcCodeEditor.Services;

namespace NcCodeEditor.Tests;

public class ChannelSynchronizationServiceTests
{
    /// <summary>
    /// Only M600 through M699 count as markers; any other M word is ignored.
    /// </summary>
    private static readonly ChannelSyncScenario MCodes = new() { SyncIdentifier = "M", NumberRanges = "600-699" };

    [Fact]
    public void Build_pads_channels_so_shared_markers_stand_on_one_line()
    {
        var result = ChannelSynchronizationService.Build(
            ["G0 X0\nM600\nG1 X1", "G0\nG1\nG2\nM600\nG3"],
            MCodes);

        Assert.Equal(1, result.SynchronizedMarkerCount);
        Assert.Equal(
            [
                string.Join(Environment.NewLine, "G0 X0", "", "", "M600", "G1 X1"),
                string.Join(Environment.NewLine, "G0", "G1", "G2", "M600", "G3")
            ],
            result.Texts);
        Assert.Equal([4], result.HighlightedLines[0]);
        Assert.Equal([4], result.HighlightedLines[1]);
    }

    [Fact]
    public void Repeated_markers_pair_by_occurrence_and_markers_outside_the_ranges_or_in_comments_are_ignored()
    {
        var result = ChannelSynchronizationService.Build(
            ["M600\nM700\nM600", "X1\nM600\n(M600)\nX2\nM600\n; M600"],
            MCodes);

        Assert.Equal(2, result.SynchronizedMarkerCount);
        Assert.Equal([2, 5], result.HighlightedLines[0].Order());
        Assert.Equal([2, 5], result.HighlightedLines[1].Order());
        Assert.Equal(string.Join(Environment.NewLine, "", "M600", "M700", "", "M600", ""), result.Texts[0]);

        // A word outside the ranges does not hide a marker later on the same line.
        Assert.Equal(1, ChannelSynchronizationService.Build(["M3 M600", "X1\nM5 M600"], MCodes).SynchronizedMarkerCount);
    }

    [Fact]
    public void With_channel_references_only_marker_lines_naming_the_same_reference_pair()
    {
        // Only G600 is a marker here, and a marker naming P1 or P2 pairs only with a marker naming
        // the same reference.
        var scenario = new ChannelSyncScenario { SyncIdentifier = "G", NumberRanges = "600", ChannelReference = "P1; P2" };

        var result = ChannelSynchronizationService.Build(
            ["G600 P12\nX1\nG600 P1", "G600\nG600 P1"],
            scenario);

        Assert.Equal(1, result.SynchronizedMarkerCount);
        Assert.Equal([3], result.HighlightedLines[0]);
        Assert.Equal(string.Join(Environment.NewLine, "G600", "", "G600 P1"), result.Texts[1]);
    }

    [Fact]
    public void Markers_in_contradictory_order_and_scenarios_without_identifier_are_refused()
    {
        // M601 comes before M602 in one channel and after it in the other. Inserting lines cannot
        // align both, so Build throws.
        var contradiction = Assert.Throws<InvalidOperationException>(() =>
            ChannelSynchronizationService.Build(["M601\nM602", "M602\nM601"], MCodes));
        Assert.Contains("widersprüchliche Reihenfolge", contradiction.Message);

        // A scenario with no SyncIdentifier is refused. So is one whose SyncRules entry has
        // nothing before the colon.
        Assert.Throws<InvalidOperationException>(() =>
            ChannelSynchronizationService.Build(["M600", "M600"], new ChannelSyncScenario()));
        Assert.Throws<InvalidOperationException>(() =>
            ChannelSynchronizationService.Build(["M600", "M600"], new ChannelSyncScenario { SyncRules = ": 600" }));
    }
}
