/*
 * Checks that ArcDirectionSwapService swaps arc directions across mixed line endings and letter
 * case, and that FindCandidates and SwapSelected act only on the lines they are given.
 */
using NcCodeEditor.Services;

namespace NcCodeEditor.Tests;

public class ArcDirectionSwapServiceTests
{
    [Fact]
    public void Swap_flips_G2_G3_G02_G03_and_DR_signs_but_not_comments_or_other_codes()
    {
        // The input mixes CRLF, LF and CR line endings, and the expected text keeps each one. G20,
        // G30 and any codes inside (...), ; or // comments also stay unchanged.
        var (text, count) = ArcDirectionSwapService.Swap(
            "N10 G2 X1 (G3)\r\nN20 g03 Y2 ; G02\nN30 G20 G30\rN40 C X+0 DR+ // DR-\nCC X0 DR-");

        Assert.Equal(
            "N10 G3 X1 (G3)\r\nN20 g02 Y2 ; G02\nN30 G20 G30\rN40 C X+0 DR- // DR-\nCC X0 DR+",
            text);
        // Four swaps: G2, g03 (which keeps its lowercase and leading zero), DR+ and DR-.
        Assert.Equal(4, count);
    }

    [Fact]
    public void Only_the_selected_candidate_lines_are_swapped()
    {
        const string program = "G2 X1\nG1 X2\nG3 X3\nG02 X4 G03";

        var candidates = ArcDirectionSwapService.FindCandidates(program);
        var (text, count) = ArcDirectionSwapService.SwapSelected(program, [4, 99]);

        Assert.Equal([1, 3, 4], candidates.Select(candidate => candidate.LineNumber));
        Assert.Equal("G03 X4 G02", candidates[2].ResultText);
        Assert.Equal("G2 X1\nG1 X2\nG3 X3\nG03 X4 G02", text);
        Assert.Equal(2, count);
    }
}
