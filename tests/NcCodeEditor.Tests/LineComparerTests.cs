/*
 * Checks LineComparer. It aligns two line lists into DiffRows, putting null on the side where a
 * line is missing, and marks the character range where changed lines differ.
 */
using NcCodeEditor.Comparison;

namespace NcCodeEditor.Tests;

public class LineComparerTests
{
    [Fact]
    public void Align_pairs_equal_and_changed_lines_and_pads_inserted_and_deleted_ones()
    {
        var rows = LineComparer.Align(
            ["N10 G0 X0", "N20 G01 X10 Y5", "N30 M5", "N40 M30"],
            ["N10 G0 X0", "N20 G01 X12 Y5", "N25 M8", "N30 M5"]);

        Assert.Equal(
            [
                new DiffRow("N10 G0 X0", "N10 G0 X0", DiffKind.Equal, DiffKind.Equal),
                new DiffRow("N20 G01 X10 Y5", "N20 G01 X12 Y5", DiffKind.Changed, DiffKind.Changed, 10, 1, 10, 1),
                new DiffRow(null, "N25 M8", DiffKind.Missing, DiffKind.Changed, 0, 0, 0, 6),
                new DiffRow("N30 M5", "N30 M5", DiffKind.Equal, DiffKind.Equal),
                new DiffRow("N40 M30", null, DiffKind.Changed, DiffKind.Missing, 0, 7, 0, 0)
            ],
            rows);
    }

    [Fact]
    public void Changed_range_never_overlaps_when_one_line_is_a_prefix_of_the_other()
    {
        // The common prefix "AA" is skipped on both sides. That leaves an empty left range at
        // index 2 and a right range of the one extra character.
        var row = LineComparer.CompareRow("AA", "AAA");

        Assert.Equal((2, 0, 2, 1), (row.LeftDiffStart, row.LeftDiffLength, row.RightDiffStart, row.RightDiffLength));
    }

    [Fact]
    public void Large_inputs_align_on_lines_that_occur_once_on_each_side()
    {
        // 2100 x 2100 lines exceed the exact table limit, so the anchor alignment runs.
        var left = Enumerable.Range(0, 2100).Select(index => $"N{index} X{index}").ToArray();
        // One new line goes in after the first 1000. Every other line still occurs exactly once on
        // each side, so 2100 plus 1 gives 2101 rows and only row 1000 is not Equal.
        var right = left.Take(1000).Append("N9999 M0").Concat(left.Skip(1000)).ToArray();

        var rows = LineComparer.Align(left, right);

        Assert.Equal(2101, rows.Count);
        Assert.Equal(new DiffRow(null, "N9999 M0", DiffKind.Missing, DiffKind.Changed, 0, 0, 0, 8), rows[1000]);
        Assert.All(rows.Where((_, index) => index != 1000), row => Assert.Equal(DiffKind.Equal, row.LeftKind));
    }
}
