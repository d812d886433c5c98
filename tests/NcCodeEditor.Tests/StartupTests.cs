/*
 * Covers startup arguments and single-instance handling. StartupCommandParser turns the command
 * line into either an open-files command or a compare command, with a German error for bad input.
 * SingleInstanceService lets the first start take later starts' arguments through a callback; a
 * later start hands its arguments over and gets false back.
 */
using NcCodeEditor.Services;

namespace NcCodeEditor.Tests;

public class StartupTests
{
    [Fact]
    public void Plain_paths_open_as_documents_and_a_compare_switch_in_any_spelling_compares_two()
    {
        // Without a switch, every argument is a file to open, kept in the given order.
        var open = StartupCommandParser.Parse(["a.nc", "b.nc", "c.nc"]);
        Assert.Equal((StartupCommandKind.OpenFiles, null), (open.Kind, open.Error));
        Assert.Equal(["a.nc", "b.nc", "c.nc"], open.Files);

        // The compare switch is matched regardless of case and of a "--", "-" or "/" prefix, and
        // the German word "vergleich" also counts.
        foreach (var compareSwitch in new[] { "--COMPARE", "-compare", "/Compare", "--vergleich" })
        {
            var compare = StartupCommandParser.Parse([compareSwitch, "left.nc", "right.nc"]);
            Assert.Equal((StartupCommandKind.Compare, null), (compare.Kind, compare.Error));
            Assert.Equal(["left.nc", "right.nc"], compare.Files);
        }
    }

    [Fact]
    public void A_compare_switch_with_one_or_three_paths_gives_a_German_error()
    {
        Assert.Contains("genau zwei Dateipfade", StartupCommandParser.Parse(["--compare", "only.nc"]).Error);
        // The switch does not need to come first; three paths around it still give an error.
        Assert.NotNull(StartupCommandParser.Parse(["a.nc", "--compare", "b.nc", "c.nc"]).Error);
    }

    [Fact]
    public void A_second_start_hands_its_arguments_to_the_running_instance()
    {
        string[]? received = null;
        using var arrived = new ManualResetEventSlim();
        var relativePath = $"forwarded-{Guid.NewGuid():N}.nc";
        File.WriteAllText(relativePath, "G0 X0");
        // The first call becomes the running instance and keeps this callback for later arguments.
        Assert.True(SingleInstanceService.StartOrForward([], args => { received = args; arrived.Set(); }));
        try
        {
            // The existing relative file arrives as its full path, while the switch and "a b.nc"
            // arrive unchanged, the space kept inside one argument.
            Assert.False(SingleInstanceService.StartOrForward(["--compare", "a b.nc", relativePath], _ => { }));

            Assert.Null(SingleInstanceService.ForwardingError);
            // The forwarded arguments arrive through the callback, so the test waits on the event
            // before reading them.
            Assert.True(arrived.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(["--compare", "a b.nc", Path.GetFullPath(relativePath)], received!);
        }
        finally
        {
            // Stop runs even when an assert fails, so the running-instance state does not carry
            // over into later tests.
            SingleInstanceService.Stop();
            File.Delete(relativePath);
        }
    }
}
