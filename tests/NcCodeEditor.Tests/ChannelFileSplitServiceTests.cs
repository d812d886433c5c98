/*
 * Checks that ChannelFileSplitService.TrySplit cuts a multi-channel NC program into per-channel
 * texts at separator lines, and that Join puts the original text back together exactly. Both tests
 * call only the static methods, so they share no state.
 */
using NcCodeEditor.Services;

namespace NcCodeEditor.Tests;

public class ChannelFileSplitServiceTests
{
    /// <summary>
    /// The separator list is semicolon-separated. With four markers, a fifth channel start makes
    /// the split fail, as the second test shows.
    /// </summary>
    private const string Separators = "$1; $2; $3; $4";

    [Fact]
    public void TrySplit_cuts_at_each_separator_and_Join_puts_the_file_back_together()
    {
        // A separator line may carry a trailing comment ("$2 ; Kanal 2") or leading spaces ("
        // $3"). Text before the first marker ("%MAIN") stays with the first channel.
        var text = string.Join(Environment.NewLine, "%MAIN", "$1", "G0 X1", "$2 ; Kanal 2", "G0 X2", "  $3", "G0 X3");

        Assert.True(ChannelFileSplitService.TrySplit(text, Separators, out var channels));

        Assert.Equal(["$1", "$2", "$3"], channels.Select(channel => channel.Separator));
        // The first channel runs up to the line holding $2 but not including it, so "%MAIN" and
        // "$1" both belong to it.
        Assert.Equal(string.Join(Environment.NewLine, "%MAIN", "$1", "G0 X1"), channels[0].Text);
        Assert.Equal(string.Join(Environment.NewLine, "  $3", "G0 X3"), channels[2].Text);
        Assert.Equal(text, ChannelFileSplitService.Join(channels.Select(channel => channel.Text)));
    }

    [Fact]
    public void A_marker_does_not_match_a_longer_one_and_one_or_five_channels_are_not_split()
    {
        // "$10" is not read as "$1", so this text holds only one channel and is refused. Adding
        // "$2" gives two channels, and the split succeeds.
        Assert.False(ChannelFileSplitService.TrySplit("$10\nG0\n$1\nG1", Separators, out _));
        Assert.True(ChannelFileSplitService.TrySplit("$10\nG0\n$1\nG1\n$2", Separators, out var channels));
        Assert.Equal(["$1", "$2"], channels.Select(channel => channel.Separator));

        Assert.False(ChannelFileSplitService.TrySplit("$1\n$2\n$3\n$4\n$1", Separators, out _));
        // A list with a single separator can only give one channel, which TrySplit refuses.
        Assert.False(ChannelFileSplitService.TrySplit("$1\n$2", "$1", out _));
    }
}
