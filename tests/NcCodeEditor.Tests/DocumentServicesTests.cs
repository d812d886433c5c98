/*
 * Tests several document services. NcFileService reads and writes NC files, and
 * ExternalFileMonitor reports outside changes through the creating thread's
 * SynchronizationContext. RecentItemsService keeps the recent list in EditorSettings,
 * CoordinateInversionService flips axis signs, and NcSyntaxDefinition.TokenRegex splits a line
 * into tokens. Each file gets a fresh GUID name under TestProfile.Folder, so tests never share a
 * file. The monitor tests stand in for the UI thread with a queue that the test drains itself.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using NcCodeEditor.Services;

namespace NcCodeEditor.Tests;

public class NcFileServiceTests
{
    /// <summary>
    /// The GUID name gives each call its own file inside the temporary profile.
    /// </summary>
    private static string NewFile() => Path.Combine(TestProfile.Folder, Guid.NewGuid().ToString("N") + ".nc");

    [Fact]
    public void Files_keep_their_line_endings_and_encoding_when_read_and_written_back()
    {
        var latin1 = NewFile();
        // These Latin-1 bytes for the umlauts are not valid UTF-8. The text mixes CRLF, LF and CR
        // endings, and ReadText must return each one unchanged.
        File.WriteAllBytes(latin1, Encoding.Latin1.GetBytes("N10 (MASSE ÄÖÜß)\r\nG0 X1\nG1 X2\rM30"));

        var text = NcFileService.ReadText(latin1);
        Assert.Equal("N10 (MASSE ÄÖÜß)\r\nG0 X1\nG1 X2\rM30", text);
        // Text that still fits Latin-1 is written back in Latin-1.
        NcFileService.WriteText(latin1, text + "\r\n(µ)");
        Assert.Equal(Encoding.Latin1.GetBytes(text + "\r\n(µ)"), File.ReadAllBytes(latin1));
        // The euro sign has no Latin-1 byte, so WriteText switches the file to UTF-8 without a
        // byte order mark.
        NcFileService.WriteText(latin1, "(5 €)");
        Assert.Equal(Encoding.UTF8.GetBytes("(5 €)"), File.ReadAllBytes(latin1));

        var withBom = NewFile();
        // For a UTF-8 file with a byte order mark, ReadText drops the mark from the text and
        // WriteText writes it again.
        File.WriteAllBytes(withBom, [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("G0 (€)")]);
        Assert.Equal("G0 (€)", NcFileService.ReadText(withBom));
        NcFileService.WriteText(withBom, "G1 (€)");
        Assert.Equal([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("G1 (€)")], File.ReadAllBytes(withBom));

        var fresh = NewFile();
        // A path with no existing file is written as UTF-8 without a byte order mark.
        NcFileService.WriteText(fresh, "G2 (ä)");
        Assert.Equal(Encoding.UTF8.GetBytes("G2 (ä)"), File.ReadAllBytes(fresh));
    }

    [Fact]
    public void WriteLines_leaves_out_the_placeholder_rows()
    {
        var path = NewFile();

        // Null entries are left out entirely, while an empty string still writes an empty line.
        // Each kept line ends with Environment.NewLine, the last one included.
        NcFileService.WriteLines(path, ["N10 G0", null, "", null, "N30 M30"]);

        var newLine = Environment.NewLine;
        Assert.Equal($"N10 G0{newLine}{newLine}N30 M30{newLine}", NcFileService.ReadText(path));
    }
}

public class ExternalFileMonitorTests
{
    /// <summary>
    /// Post only queues each callback, so a callback runs only when Pump takes it and runs it on
    /// the test thread.
    /// </summary>
    private sealed class QueueContext : SynchronizationContext
    {
        public BlockingCollection<Action> Posted { get; } = new();
        public override void Post(SendOrPostCallback callback, object? state) => Posted.Add(() => callback(state));
    }

    private readonly QueueContext _context = new();
    private readonly string _path = Path.Combine(TestProfile.Folder, Guid.NewGuid().ToString("N") + ".nc");
    /// <summary>
    /// Only callbacks run by Pump on the test thread change this count, so it needs no locking.
    /// </summary>
    private int _reports;

    private ExternalFileMonitor CreateMonitor()
    {
        File.WriteAllText(_path, "G0 X1");
        var previous = SynchronizationContext.Current;
        // The monitor is built while the queue context is current, and its reports then arrive
        // through that queue. The previous context is restored afterwards, so the rest of the
        // thread is unaffected.
        SynchronizationContext.SetSynchronizationContext(_context);
        try
        {
            var testThread = Environment.CurrentManagedThreadId;
            return new ExternalFileMonitor(_path, () =>
            {
                // Fails the test if a report runs on any thread other than the one that built the
                // monitor.
                Assert.Equal(testThread, Environment.CurrentManagedThreadId);
                _reports++;
            });
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// Runs what the monitor posts to its context, as the UI thread would, until the time is up or
    /// the wanted number of reports has come.
    /// </summary>
    private void Pump(TimeSpan duration, int stopAtReports = int.MaxValue)
    {
        var end = DateTime.UtcNow + duration;
        while (_reports < stopAtReports && DateTime.UtcNow < end)
        {
            // TryTake waits at most 50 ms, so the loop rechecks the deadline and the report count
            // at least that often.
            if (_context.Posted.TryTake(out var callback, TimeSpan.FromMilliseconds(50))) callback();
        }
    }

    [Fact]
    public void An_outside_change_is_reported_once_on_the_creating_context()
    {
        using var monitor = CreateMonitor();

        File.WriteAllText(_path, "G0 X2");
        // Waits up to ten seconds for the first report, then keeps pumping half a second longer so
        // that a duplicate report would also be counted.
        Pump(TimeSpan.FromSeconds(10), stopAtReports: 1);
        Pump(TimeSpan.FromMilliseconds(500));

        Assert.Equal(1, _reports);
    }

    [Fact]
    public void Our_own_save_is_not_reported_and_a_change_while_inactive_waits_for_reactivation()
    {
        using var monitor = CreateMonitor();

        File.WriteAllText(_path, "G0 X2");
        // Acknowledging right after our own write marks that file state as known, so no report
        // follows.
        monitor.AcknowledgeCurrentState();
        Pump(TimeSpan.FromMilliseconds(700));
        Assert.Equal(0, _reports);

        // While inactive, the monitor holds a change instead of reporting it.
        monitor.SetActive(false, false);
        File.WriteAllText(_path, "G0 X3");
        Pump(TimeSpan.FromMilliseconds(700));
        Assert.Equal(0, _reports);

        // SetActive(true, true) delivers the held change during the call itself, so the count is
        // already 1 with no pumping.
        monitor.SetActive(true, true);
        Assert.Equal(1, _reports);
    }
}

public class RecentItemsServiceTests
{
    [Fact]
    public void Entries_come_newest_first_once_per_file_pair_and_file_set_with_the_latest_order()
    {
        var settings = new EditorSettings();
        var scenario = Guid.NewGuid();

        RecentItemsService.AddFile(settings, @"C:\nc\a.nc");
        RecentItemsService.AddComparison(settings, @"C:\nc\left.nc", @"C:\nc\right.nc");
        RecentItemsService.AddChannelViewer(settings, [@"C:\nc\k1.nc", @"C:\nc\k2.nc"], null);
        // This path differs from the first entry only in case. It replaces that entry, moves it to
        // the front and keeps the newer spelling.
        RecentItemsService.AddFile(settings, @"C:\NC\A.nc");
        // The same pair in swapped order counts as the same comparison. The stored order becomes
        // the newest one, right then left.
        RecentItemsService.AddComparison(settings, @"C:\nc\right.nc", @"C:\nc\left.nc");
        // The same set of paths in a new order counts as the same viewer entry. The entry takes
        // the new order and the scenario id.
        RecentItemsService.AddChannelViewer(settings, [@"C:\nc\k2.nc", @"C:\nc\k1.nc"], scenario);

        Assert.Equal(
            [
                ("ChannelViewer", @"C:\nc\k2.nc", (string?)null),
                ("Comparison", @"C:\nc\right.nc", @"C:\nc\left.nc"),
                ("File", @"C:\NC\A.nc", null)
            ],
            settings.RecentItems.Select(item => (item.Kind, item.Path1, item.Path2)));
        Assert.Equal([@"C:\nc\k2.nc", @"C:\nc\k1.nc"], settings.RecentItems[0].Paths);
        Assert.Equal(scenario, settings.RecentItems[0].ChannelSyncScenarioId);

        // Remove takes the entry object from the list; the two remaining entries keep their order.
        RecentItemsService.Remove(settings, settings.RecentItems[1]);
        Assert.Equal(["ChannelViewer", "File"], settings.RecentItems.Select(item => item.Kind));
    }
}

public class CoordinateInversionServiceTests
{
    [Fact]
    public void Invert_flips_the_chosen_axes_outside_comments()
    {
        // Only X and Y are flipped: X10 becomes X-10, Y-2.5 becomes Y2.5, x.5 becomes x-.5 and Y+7
        // becomes Y-7, which makes four changes. X0 stays as it is, Z is not chosen, the X in AX1
        // follows a letter, and X5 and Y7 sit in comments.
        var (text, changed) = CoordinateInversionService.Invert(
            "N10 G0 X10 Y-2.5 Z+3 (X5)\r\nX0 x.5 AX1 Y+7 ; Y7",
            new HashSet<char> { 'X', 'Y' });

        Assert.Equal("N10 G0 X-10 Y2.5 Z+3 (X5)\r\nX0 x-.5 AX1 Y-7 ; Y7", text);
        Assert.Equal(4, changed);
    }
}

public class NcSyntaxDefinitionTests
{
    /// <summary>
    /// Labels each match by the first named group that succeeded. A match with none of them is a
    /// bare number.
    /// </summary>
    private static IEnumerable<(string Token, string Text)> Tokens(string line) =>
        NcSyntaxDefinition.TokenRegex.Matches(line).Select(match =>
            new[] { "block", "comment", "gcode", "mcode", "axis" }.FirstOrDefault(name => match.Groups[name].Success) is { } name
                ? (name, match.Groups[name].Value)
                : ("number", match.Value));

    [Fact]
    public void TokenRegex_finds_block_numbers_codes_axes_numbers_and_comments()
    {
        // F200 gives only the number 200, since F is not an axis. The X1 inside parentheses stays
        // part of the comment.
        Assert.Equal(
            [("block", "N10"), ("gcode", "G01"), ("axis", "X"), ("number", "-10.5"), ("mcode", "M3"), ("comment", "(KOMMENTAR X1)"), ("number", "200")],
            Tokens("N10 G01 X-10.5 M3 (KOMMENTAR X1) F200"));
        // A Heidenhain-style line: the leading "5" is caught as a block number without an N. L and
        // FMAX give no token, and the semicolon starts a comment that runs to the end of the line.
        Assert.Equal(
            [("block", "5"), ("axis", "X"), ("number", "+0"), ("axis", "Y"), ("number", "+5"), ("comment", "; Ende G1")],
            Tokens("  5 L X+0 Y+5 FMAX ; Ende G1"));
    }
}
