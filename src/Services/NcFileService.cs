using System.IO;
using System.Text;

namespace NcCodeEditor.Services;

/// <summary>
/// Reads and writes NC programs as text. Line endings are kept as they are, and a file keeps its
/// encoding when it is written back: a byte order mark stays, and a file that is not UTF-8 is
/// read and written as Latin-1, which many controls use, unless the text holds characters Latin-1
/// cannot store; then it is written as UTF-8 so nothing is lost.
/// </summary>
internal static class NcFileService
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var encoding = DetectEncoding(bytes, out var preambleLength);
        return encoding.GetString(bytes, preambleLength, bytes.Length - preambleLength);
    }

    public static void WriteText(string path, string text)
    {
        var encoding = File.Exists(path) ? DetectEncoding(File.ReadAllBytes(path), out _) : StrictUtf8;
        if (encoding == Encoding.Latin1 && text.Any(character => character > '\u00FF'))
            encoding = StrictUtf8;
        var bytes = encoding.GetPreamble().Concat(encoding.GetBytes(text)).ToArray();
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Writes one line per entry. Null entries are the placeholders of a comparison for lines that
    /// only the other side has; they are left out, not written as blank lines.
    /// </summary>
    public static void WriteLines(string path, IEnumerable<string?> lines) =>
        WriteText(path, string.Concat(lines.Where(line => line is not null).Select(line => line + Environment.NewLine)));

    private static Encoding DetectEncoding(byte[] bytes, out int preambleLength)
    {
        foreach (var encoding in new Encoding[] { new UTF8Encoding(true), Encoding.Unicode, Encoding.BigEndianUnicode })
        {
            var preamble = encoding.GetPreamble();
            if (bytes.AsSpan().StartsWith(preamble))
            {
                preambleLength = preamble.Length;
                return encoding;
            }
        }

        preambleLength = 0;
        try
        {
            StrictUtf8.GetCharCount(bytes);
            return StrictUtf8;
        }
        catch (DecoderFallbackException)
        {
            return Encoding.Latin1;
        }
    }
}
