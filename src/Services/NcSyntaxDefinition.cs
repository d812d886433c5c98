using System.Text.RegularExpressions;

namespace NcCodeEditor.Services;

internal static class NcSyntaxDefinition
{
    /// <summary>
    /// The tokens of one line that NcHighlightingTransformer colours, tried in this order: a
    /// comment ("( … )", from ";" or from "//" on), the block number at the start of the line ("N10",
    /// or the plain number of a HEIDENHAIN block), G and M codes, an axis address letter, and any
    /// other number, which is every match without a named group.
    /// </summary>
    public static readonly Regex TokenRegex = new(
        @"(?<comment>\([^)]*\)?|;.*|//.*)" +
        @"|^\s*(?<block>N\d+|\d+(?=\s|$))" +
        @"|(?<gcode>(?<![A-Za-z_])G\d+(?:\.\d+)?)" +
        @"|(?<mcode>(?<![A-Za-z_])M\d+)" +
        @"|(?<axis>(?<![A-Za-z_])[XYZABCUVWIJKR](?=[+\-]?\.?\d))" +
        @"|[+\-]?(?:\d+(?:\.\d*)?|\.\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
