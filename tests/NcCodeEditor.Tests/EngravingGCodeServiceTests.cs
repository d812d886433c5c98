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
        var code = EngravingGCodeService.Generate(5, 0, 0, -1, 10, 100, 200, "o", EngravingDialect.Heidenhain);

        Assert.Equal(
            string.Join(Environment.NewLine,
                "; GRAVUR: o", "L Z+5 FMAX", "L X+0 Y+5 FMAX", "L Z-1 F100",
                "CC X+0 Y+0", "C X+0 Y-5 DR- F200", "C X+0 Y+5 DR- F200", "L Z+5 FMAX"),
            code);
    }
}
