// Stand-in for AvalonEdit's document model (ICSharpCode.AvalonEdit.Document), which this machine's
// NuGet does not serve. On Windows the real AvalonEdit package is compiled instead. Only the members
// that NCEdit calls exist; the text, its lines and offsets are kept for real.
namespace ICSharpCode.AvalonEdit.Document;

public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

public readonly struct TextLocation
{
    public TextLocation(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }
    public int Column { get; }
}

public sealed class DocumentLine : ISegment
{
    internal DocumentLine(int lineNumber, int offset, int length, int delimiterLength)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
        DelimiterLength = delimiterLength;
    }

    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int DelimiterLength { get; }
    public int EndOffset => Offset + Length;
    public int TotalLength => Length + DelimiterLength;
}

public sealed class TextDocument
{
    private readonly Stack<(int Offset, string Removed, string Inserted)> _undo = new();
    private readonly Stack<(int Offset, string Removed, string Inserted)> _redo = new();
    private string _text = string.Empty;
    private List<DocumentLine> _lines = SplitLines(string.Empty);

    public event EventHandler? TextChanged;

    public string Text
    {
        get => _text;
        set
        {
            // A null text becomes an empty text here, whereas AvalonEdit's TextDocument.Text
            // throws ArgumentNullException. Clearing the undo history here is also something
            // AvalonEdit leaves to TextEditor.Text.
            SetText(value ?? string.Empty);
            _undo.Clear();
            _redo.Clear();
        }
    }

    public int TextLength => _text.Length;
    public int LineCount => _lines.Count;

    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > _lines.Count)
            throw new ArgumentOutOfRangeException(nameof(number), number, "Line number out of range.");
        return _lines[number - 1];
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        CheckOffset(offset);
        var low = 0;
        var high = _lines.Count - 1;
        while (low < high)
        {
            var middle = (low + high + 1) / 2;
            if (_lines[middle].Offset <= offset) low = middle; else high = middle - 1;
        }
        return _lines[low];
    }

    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    public char GetCharAt(int offset)
    {
        if (offset < 0 || offset >= _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, "Offset out of range.");
        return _text[offset];
    }

    public string GetText(int offset, int length)
    {
        CheckOffset(offset);
        CheckOffset(offset + length);
        return _text.Substring(offset, length);
    }

    public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

    public void Replace(int offset, int length, string text)
    {
        var removed = GetText(offset, length);
        _undo.Push((offset, removed, text ?? string.Empty));
        _redo.Clear();
        SetText(_text.Remove(offset, length).Insert(offset, text ?? string.Empty));
    }

    internal bool Undo()
    {
        if (!_undo.TryPop(out var change)) return false;
        SetText(_text.Remove(change.Offset, change.Inserted.Length).Insert(change.Offset, change.Removed));
        _redo.Push(change);
        return true;
    }

    internal bool Redo()
    {
        if (!_redo.TryPop(out var change)) return false;
        SetText(_text.Remove(change.Offset, change.Removed.Length).Insert(change.Offset, change.Inserted));
        _undo.Push(change);
        return true;
    }

    internal bool CanUndo => _undo.Count > 0;
    internal bool CanRedo => _redo.Count > 0;

    private void SetText(string text)
    {
        _text = text;
        // Every change builds new DocumentLine objects, so a line fetched before an edit keeps its
        // old offsets. AvalonEdit instead keeps its DocumentLine objects and updates their offsets
        // as the text changes.
        _lines = SplitLines(text);
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    private void CheckOffset(int offset)
    {
        if (offset < 0 || offset > _text.Length)
            throw new ArgumentOutOfRangeException(nameof(offset), offset, "Offset out of range.");
    }

    /// <summary>
    /// CRLF, LF and CR each end a line, as in AvalonEdit.
    /// </summary>
    private static List<DocumentLine> SplitLines(string text)
    {
        var lines = new List<DocumentLine>();
        var start = 0;
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] is not ('\r' or '\n')) continue;
            var delimiter = text[index] == '\r' && index + 1 < text.Length && text[index + 1] == '\n' ? 2 : 1;
            lines.Add(new DocumentLine(lines.Count + 1, start, index - start, delimiter));
            index += delimiter - 1;
            start = index + 1;
        }
        lines.Add(new DocumentLine(lines.Count + 1, start, text.Length - start, 0));
        return lines;
    }
}
