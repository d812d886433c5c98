/*
 * Turns a text string into engraving NC code for either the Heidenhain dialect or a G-code
 * dialect, drawing each character from primitives in a unit cell scaled by the font height.
 * Generate normalizes the text and centers the whole line on the given point. For each character
 * it takes a rounded outline if one exists, otherwise it builds straight lines from the segment
 * table, falling back to the '?' pattern. Each primitive that does not continue from the previous
 * end gets a rapid approach and a plunge, then a linear or circular cut at engraving depth, and
 * every character ends with a retract.
 */
using System.Globalization;
using System.Text;

namespace NcCodeEditor.Services;

/// <summary>
/// Erzeugt Gravur-NC-Code für Text in einer einfachen Strichschrift.
///
/// Es werden Geraden- und Kreisbewegungen mit konstanter Z-Höhe erzeugt.
/// Jeder Buchstabe nutzt sein eigenes Koordinatensystem und wird in der vom
/// Bediener gewählten Satzhöhe skaliert.
/// </summary>
internal static class EngravingGCodeService
{
    private readonly record struct Point(double X, double Y);
    private readonly record struct Stroke(Point Start, Point End);
    /// <summary>
    /// A null Center marks a straight line; otherwise the primitive is an arc around Center in
    /// unit-cell coordinates, and Clockwise selects G2 or DR- over G3 or DR+.
    /// </summary>
    private readonly record struct Primitive(Point Start, Point End, Point? Center = null, bool Clockwise = true);

    /// <summary>
    /// Segment-Gruppen je Zeichen; die Buchstaben a–n bezeichnen die Segmente.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, string> Glyphs = new Dictionary<char, string>
    {
        ['A'] = "abcefg", ['B'] = "abcdefg", ['C'] = "adef", ['D'] = "abcdef",
        ['E'] = "adefg", ['F'] = "aefg", ['G'] = "acdefg", ['H'] = "bcefg",
        ['I'] = "adlm", ['J'] = "bcde", ['K'] = "efhik", ['L'] = "def",
        ['M'] = "bcefhi", ['N'] = "bcefhk", ['O'] = "abcdef", ['P'] = "abefg",
        ['Q'] = "abcdefk", ['R'] = "abefgk", ['S'] = "acdfg", ['T'] = "alm",
        ['U'] = "bcdef", ['V'] = "efjk", ['W'] = "bcefjk", ['X'] = "hijk",
        ['Y'] = "him", ['Z'] = "adij", ['0'] = "abcdef", ['1'] = "bc",
        ['2'] = "abdeg", ['3'] = "abcdg", ['4'] = "bcfg", ['5'] = "acdfg",
        ['6'] = "acdefg", ['7'] = "abc", ['8'] = "abcdefg", ['9'] = "abcdfg",
        ['-'] = "g", ['_'] = "d", ['+'] = "glm", ['.'] = "n",
        ['/'] = "ik", ['?'] = "abgmn"
    };

    /// <summary>
    /// Each stroke lies in a unit cell 0.65 wide and 1 high with its origin at the bottom left; h
    /// to m meet at the cell middle (.325, .5), and n is a 0.04 high tick at the baseline that
    /// serves as the dot.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, Stroke> Segments = new Dictionary<char, Stroke>
    {
        ['a'] = new(new(0, 1), new(.65, 1)), ['b'] = new(new(.65, 1), new(.65, .5)),
        ['c'] = new(new(.65, .5), new(.65, 0)), ['d'] = new(new(0, 0), new(.65, 0)),
        ['e'] = new(new(0, 0), new(0, .5)), ['f'] = new(new(0, .5), new(0, 1)),
        ['g'] = new(new(0, .5), new(.65, .5)), ['h'] = new(new(0, 1), new(.325, .5)),
        ['i'] = new(new(.65, 1), new(.325, .5)), ['j'] = new(new(.325, .5), new(0, 0)),
        ['k'] = new(new(.325, .5), new(.65, 0)), ['l'] = new(new(.325, 1), new(.325, .5)),
        ['m'] = new(new(.325, .5), new(.325, 0)), ['n'] = new(new(.325, .04), new(.325, 0))
    };

    /// <summary>
    /// Generate checks this table before Glyphs, so a character listed here is drawn from its
    /// outline instead of its segments.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, Primitive[]> RoundedGlyphs = BuildRoundedGlyphs();

    /// <summary>
    /// Primitives are listed in drawing order, so one whose start equals the previous end is cut
    /// without lifting the tool.
    /// </summary>
    private static Dictionary<char, Primitive[]> BuildRoundedGlyphs()
    {
        var glyphs = new Dictionary<char, Primitive[]>();
        glyphs['O'] = Circle(); glyphs['0'] = Circle();
        glyphs['C'] = new[] { Arc(new(.65, .675), new(0, .675), new(.325, .675), false), Line(new(0, .675), new(0, .325)), Arc(new(0, .325), new(.65, .325), new(.325, .325), false) };
        glyphs['D'] = new[] { Line(new(0, 0), new(0, 1)), Arc(new(0, 1), new(0, 0), new(0, .5), true) };
        glyphs['P'] = new[] { Line(new(0, 0), new(0, 1)), Arc(new(0, 1), new(0, .5), new(0, .75), true) };
        glyphs['B'] = new[] { Line(new(0, 0), new(0, 1)), Arc(new(0, 1), new(0, .5), new(0, .75), true), Arc(new(0, .5), new(0, 0), new(0, .25), true) };
        glyphs['R'] = new[] { Line(new(0, 0), new(0, 1)), Arc(new(0, 1), new(0, .5), new(0, .75), true), Line(new(0, .5), new(.65, 0)) };
        // The tail reaches below the baseline and past the 0.65 cell width.
        glyphs['Q'] = [.. Circle(), Line(new(.38, .28), new(.70, -.08))];
        glyphs['3'] = new[] { Arc(new(0, 1), new(0, .5), new(0, .75), true), Arc(new(0, .5), new(0, 0), new(0, .25), true) };
        glyphs['8'] = new[] { Arc(new(.325, 1), new(.325, .5), new(.325, .75), true), Arc(new(.325, .5), new(.325, 1), new(.325, .75), true), Arc(new(.325, .5), new(.325, 0), new(.325, .25), true), Arc(new(.325, 0), new(.325, .5), new(.325, .25), true) };
        glyphs['6'] = new[] { Arc(new(.65, 1), new(0, .5), new(.325, .75), false), Line(new(0, .5), new(.325, .5)), Arc(new(.325, .5), new(.325, 0), new(.325, .25), false), Arc(new(.325, 0), new(.325, .5), new(.325, .25), false) };
        glyphs['9'] = new[] { Arc(new(.325, 1), new(.325, .5), new(.325, .75), true), Arc(new(.325, .5), new(.325, 1), new(.325, .75), true), Line(new(.575, .75), new(.575, 0)) };
        glyphs['S'] = new[] { Arc(new(.65, 1), new(0, .5), new(.325, .75), false), Arc(new(0, .5), new(.65, 0), new(.325, .25), true) };
        glyphs['U'] = new[] { Line(new(0, 1), new(0, .325)), Arc(new(0, .325), new(.65, .325), new(.325, .325), false), Line(new(.65, .325), new(.65, 1)) };
        return glyphs;
    }

    /// <summary>
    /// The round outline is two clockwise half arcs of the cell's width joined by straight sides,
    /// so it fills the 0.65 wide cell at full height without reaching into the next one.
    /// </summary>
    private static Primitive[] Circle() => new[] { Arc(new(0, .675), new(.65, .675), new(.325, .675), true), Line(new(.65, .675), new(.65, .325)), Arc(new(.65, .325), new(0, .325), new(.325, .325), true), Line(new(0, .325), new(0, .675)) };

    /// <summary>
    /// startZ is the safe height for the first move and every retract, and engravingZ is the
    /// cutting depth; fontHeight scales both axes, so a glyph is fontHeight * 0.65 wide.
    /// </summary>
    public static string Generate(double startZ, double centerX, double centerY, double engravingZ, double fontHeight,
        double plungeFeed, double engravingFeed, string text, EngravingDialect dialect)
    {
        string source = NormalizeText(text);
        double width = fontHeight * .65, gap = fontHeight * .2;
        // For fontHeight 10 and "AB", each cell is 6.5 wide with a gap of 2, so total = 2 * 6.5 +
        // 2 = 15 and originX = centerX - 7.5. Empty text gives a width of 0 and only the two
        // header lines.
        double total = source.Length == 0 ? 0 : source.Length * width + (source.Length - 1) * gap;
        double originX = centerX - total / 2, originY = centerY - fontHeight / 2;
        var builder = new StringBuilder();
        // The header carries the original text, not the normalized one; in the parenthesized form
        // ')' becomes ']' so the comment cannot close early.
        builder.AppendLine(dialect == EngravingDialect.Heidenhain ? "; GRAVUR: " + text : "(GRAVUR: " + text.Replace(")", "]", StringComparison.Ordinal) + ")");
        builder.AppendLine(dialect == EngravingDialect.Heidenhain ? "L Z" + FormatHeidenhain(startZ) + " FMAX" : "G0 Z" + Format(startZ));

        // Holds the Heidenhain circle center last written with CC. It persists across primitives
        // and characters, so CC is repeated only when an arc uses a different absolute center.
        double? activeCenterX = null, activeCenterY = null;
        for (int index = 0; index < source.Length; index++)
        {
            char letter = source[index];
            // Spaces emit nothing but still use up their cell, because the x offset is computed
            // from the index.
            if (letter == ' ') continue;
            double originXCursor = originX + index * (width + gap);
            IEnumerable<Primitive> strokes;
            if (RoundedGlyphs.TryGetValue(letter, out var rounded)) strokes = rounded;
            else
            {
                // Characters missing from both tables are drawn with the '?' pattern; Distinct
                // drops repeated segment letters so no stroke is cut twice.
                string segmentNames = Glyphs.TryGetValue(letter, out var value) ? value : Glyphs['?'];
                strokes = segmentNames.Distinct().Select(segmentName => { var stroke = Segments[segmentName]; return Line(stroke.Start, stroke.End); });
            }

            // The pen state and cursor are reset for each character, so every character starts
            // with a rapid approach and a plunge.
            bool penDown = false;
            double cursorX = 0, cursorY = 0;
            foreach (var primitive in strokes)
            {
                double startX = originXCursor + primitive.Start.X * fontHeight;
                double startY = originY + primitive.Start.Y * fontHeight;
                double endX = originXCursor + primitive.End.X * fontHeight;
                double endY = originY + primitive.End.Y * fontHeight;
                // A primitive continues without lifting only when the tool is down and its start
                // lies within 1e-6 of the last end. In the rounded C, for example, the first arc
                // ends at (0, .675), where the line starts, so both are cut in one pass.
                bool connected = penDown && Math.Abs(cursorX - startX) < .000001 && Math.Abs(cursorY - startY) < .000001;
                if (!connected)
                {
                    // Retracting to startZ first keeps the following rapid move at safe height.
                    if (penDown) AppendRetract(builder, dialect, startZ);
                    if (dialect == EngravingDialect.Heidenhain)
                    {
                        builder.AppendLine($"L X{FormatHeidenhain(startX)} Y{FormatHeidenhain(startY)} FMAX");
                        builder.AppendLine($"L Z{FormatHeidenhain(engravingZ)} F{Format(plungeFeed)}");
                    }
                    else
                    {
                        builder.AppendLine($"G0 X{Format(startX)} Y{Format(startY)}");
                        builder.AppendLine($"G1 Z{Format(engravingZ)} F{Format(plungeFeed)}");
                    }
                    penDown = true;
                }
                if (primitive.Center is { } relativeCenter)
                {
                    if (dialect == EngravingDialect.Heidenhain)
                    {
                        double centerXAbsolute = originXCursor + relativeCenter.X * fontHeight; double centerYAbsolute = originY + relativeCenter.Y * fontHeight;
                        // activeCenterY is always set together with activeCenterX, so the HasValue
                        // check on X also covers the access to Y.
                        if (!activeCenterX.HasValue || Math.Abs(activeCenterX.Value - centerXAbsolute) > .000001 || Math.Abs(activeCenterY!.Value - centerYAbsolute) > .000001)
                        {
                            builder.AppendLine($"CC X{FormatHeidenhain(centerXAbsolute)} Y{FormatHeidenhain(centerYAbsolute)}");
                            activeCenterX = centerXAbsolute; activeCenterY = centerYAbsolute;
                        }
                        builder.AppendLine($"C X{FormatHeidenhain(endX)} Y{FormatHeidenhain(endY)} DR{(primitive.Clockwise ? "-" : "+")} F{Format(engravingFeed)}");
                    }
                    else
                    {
                        builder.AppendLine($"G{(primitive.Clockwise ? 2 : 3)} X{Format(endX)} Y{Format(endY)} I{Format((relativeCenter.X - primitive.Start.X) * fontHeight)} J{Format((relativeCenter.Y - primitive.Start.Y) * fontHeight)} F{Format(engravingFeed)}");
                    }
                }
                else
                {
                    builder.AppendLine(dialect == EngravingDialect.Heidenhain
                        ? $"L X{FormatHeidenhain(endX)} Y{FormatHeidenhain(endY)} " + $"F{Format(engravingFeed)}"
                        : $"G1 X{Format(endX)} Y{Format(endY)} " + $"F{Format(engravingFeed)}");
                }
                // The cursor keeps the absolute end point so the next primitive can be tested for
                // continuity.
                cursorX = endX; cursorY = endY;
            }
            // Ending each character at startZ lets the next character's rapid approach start from
            // safe height.
            if (penDown) AppendRetract(builder, dialect, startZ);
        }
        // TrimEnd removes the line break left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Uppercases with invariant culture and maps these accented letters to their base letters; any
    /// other character outside the tables is later drawn as '?'.
    /// </summary>
    private static string NormalizeText(string text)
        => text.ToUpperInvariant().Replace('Ä', 'A').Replace('Ö', 'O').Replace('Ü', 'U').Replace('É', 'E').Replace('È', 'E').Replace('À', 'A').Replace('Ç', 'C').Replace('Ñ', 'N');

    /// <summary>
    /// Rounds to at most three decimals with a dot separator and no trailing zeros, e.g. 3.14159
    /// prints as 3.142 and 12.5 as 12.5.
    /// </summary>
    private static string Format(double value) => NormalizeZero(value).ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Heidenhain coordinates carry an explicit sign, so zero prints as +0.
    /// </summary>
    private static string FormatHeidenhain(double value) { value = NormalizeZero(value); return (value >= 0 ? "+" : string.Empty) + Format(value); }
    /// <summary>
    /// Values within 1e-7 of zero become 0, so floating error such as -1e-12 prints as 0 and gets a
    /// plus sign in FormatHeidenhain.
    /// </summary>
    private static double NormalizeZero(double value) => Math.Abs(value) < .0000001 ? 0 : value;
    private static void AppendRetract(StringBuilder builder, EngravingDialect dialect, double startZ)
        => builder.AppendLine(dialect == EngravingDialect.Heidenhain ? "L Z" + FormatHeidenhain(startZ) + " FMAX" : "G0 Z" + Format(startZ));
    /// <summary>
    /// The Clockwise flag has no effect here, because a primitive without a center is always
    /// written as a straight move.
    /// </summary>
    private static Primitive Line(Point start, Point end) => new(start, end, null, true);
    private static Primitive Arc(Point start, Point end, Point center, bool clockwise) => new(start, end, center, clockwise);
}
