using NcCodeEditor.Services;

namespace NcCodeEditor.Tests;

public class EngravingGCodeServiceTests
{
    [Fact]
    public void Iso_code_plunges_cuts_and_retracts_a_centred_letter()
    {
        var code = EngravingGCodeService.Generate(5, 0, 0, -1, 10, 100, 200, "-", EngravingDialect.Iso);

        Assert.Equal(
            string.Join(Environment.NewLine, "(GRAVUR: -)", "G0 Z5", "G0 X-3.25 Y0", "G1 Z-1 F100", "G1 X3.25 Y0 F200", "G0 Z5"),
            code);
    }

    [Fact]
    public void Heidenhain_code_writes_signed_coordinates_and_a_modal_circle_centre()
    {
        var code = EngravingGCodeService.Generate(5, 0, 0, -1, 10, 100, 200, "8", EngravingDialect.Heidenhain);

        Assert.Equal(
            string.Join(Environment.NewLine,
                "; GRAVUR: 8", "L Z+5 FMAX", "L X+0 Y+5 FMAX", "L Z-1 F100",
                "CC X+0 Y+2.5", "C X+0 Y+0 DR- F200", "C X+0 Y+5 DR- F200", "L Z+5 FMAX",
                "L X+0 Y+0 FMAX", "L Z-1 F100",
                "CC X+0 Y-2.5", "C X+0 Y-5 DR- F200", "C X+0 Y+0 DR- F200", "L Z+5 FMAX"),
            code);
    }

    // The cutting moves of one letter at height 10, without their feed; its cell runs from
    // to X3.25 and from Y-5 to Y5.
    private static string[] Cuts(string letter) =>
        EngravingGCodeService.Generate(5, 0, 0, -1, 10, 100, 200, letter, EngravingDialect.Iso)
            .Split(Environment.NewLine)
            .Where(line => line.StartsWith("G1 X", StringComparison.Ordinal) || line.StartsWith("G2", StringComparison.Ordinal) || line.StartsWith("G3", StringComparison.Ordinal))
            .Select(line => line[..line.IndexOf(" F", StringComparison.Ordinal)])
            .ToArray();

    [Fact]
    public void Straight_letters_are_cut_with_all_their_strokes()
    {
        Assert.Equal(["G1 X3.25 Y5", "G1 X3.25 Y-5", "G1 X0 Y0", "G1 X0 Y-5"], Cuts("I"));
        Assert.Equal(["G1 X3.25 Y5", "G1 X3.25 Y-5", "G1 X0 Y0", "G1 X-3.25 Y-5"], Cuts("Z"));
        Assert.Equal(["G1 X3.25 Y0", "G1 X3.25 Y-5", "G1 X-3.25 Y0", "G1 X-3.25 Y5", "G1 X0 Y0", "G1 X3.25 Y-5"], Cuts("N"));
        Assert.Equal(["G1 X3.25 Y0", "G1 X3.25 Y-5", "G1 X-3.25 Y0", "G1 X-3.25 Y5", "G1 X0 Y0", "G1 X0 Y0"], Cuts("M"));
    }

    [Fact]
    public void Round_letters_stay_in_their_cell_and_turn_the_right_way()
    {
        // O and C are half arcs as wide as the cell joined by straight sides.
        Assert.Equal(["G2 X3.25 Y1.75 I3.25 J0", "G1 X3.25 Y-1.75", "G2 X-3.25 Y-1.75 I-3.25 J0", "G1 X-3.25 Y1.75"], Cuts("O"));
        Assert.Equal(["G3 X-3.25 Y1.75 I-3.25 J0", "G1 X-3.25 Y-1.75", "G3 X3.25 Y-1.75 I3.25 J0"], Cuts("C"));
        // The lower bowl of S runs clockwise round the right side.
        Assert.Equal(["G3", "G2"], Cuts("S").Select(cut => cut[..2]));
    }
}
