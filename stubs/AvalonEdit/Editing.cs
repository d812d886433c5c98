// Stand-in for AvalonEdit's editing layer (ICSharpCode.AvalonEdit.Editing), which this machine's
// NuGet does not serve. On Windows the real AvalonEdit package is compiled instead. Only the members
// that NCEdit calls exist; caret and selection work on the document, nothing is drawn.
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : Control
{
    internal TextArea(TextDocument document)
    {
        Document = document;
        TextView = new TextView(document);
        Caret = new Caret(this);
    }

    public event EventHandler? SelectionChanged;

    public TextDocument Document { get; }
    public TextView TextView { get; }
    public Caret Caret { get; }

    internal int SelectionStart { get; private set; }
    internal int SelectionLength { get; private set; }

    internal void SetSelection(int start, int length)
    {
        SelectionStart = start;
        SelectionLength = length;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class Caret
{
    private readonly TextArea _textArea;
    private int _offset;

    internal Caret(TextArea textArea) => _textArea = textArea;

    public event EventHandler? PositionChanged;

    public int Offset
    {
        get => Math.Min(_offset, _textArea.Document.TextLength);
        set
        {
            _offset = Math.Clamp(value, 0, _textArea.Document.TextLength);
            PositionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int Line
    {
        get => _textArea.Document.GetLocation(Offset).Line;
        set => MoveTo(value, Column);
    }

    public int Column
    {
        get => _textArea.Document.GetLocation(Offset).Column;
        set => MoveTo(Line, value);
    }

    private void MoveTo(int lineNumber, int column)
    {
        var document = _textArea.Document;
        var line = document.GetLineByNumber(Math.Clamp(lineNumber, 1, document.LineCount));
        Offset = line.Offset + Math.Clamp(column - 1, 0, line.Length);
    }
}
