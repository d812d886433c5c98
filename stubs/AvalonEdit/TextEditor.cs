// Stand-in for AvalonEdit's TextEditor control (ICSharpCode.AvalonEdit), which this machine's NuGet
// does not serve. On Windows the real AvalonEdit package is compiled instead. Only the members that
// NCEdit calls exist: text, caret, selection, undo and scroll offsets work on the document, while the
// control itself draws nothing.
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditorOptions
    {
        public bool ShowColumnRuler { get; set; }
    }

    public class TextEditor : Control
    {
        public TextEditor()
        {
            Document = new TextDocument();
            TextArea = new TextArea(Document);
            Document.TextChanged += (_, e) => TextChanged?.Invoke(this, e);
        }

        public event EventHandler? TextChanged;

        public TextDocument Document { get; }
        public TextArea TextArea { get; }
        public TextEditorOptions Options { get; set; } = new();
        public bool IsReadOnly { get; set; }
        public bool WordWrap { get; set; }
        public bool ShowLineNumbers { get; set; }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }

        /// <summary>
        /// Setting the text replaces the document and clears the undo history.
        /// </summary>
        public string Text
        {
            get => Document.Text;
            set
            {
                Document.Text = value;
                TextArea.SetSelection(0, 0);
                CaretOffset = 0;
            }
        }

        public int CaretOffset
        {
            get => TextArea.Caret.Offset;
            set => TextArea.Caret.Offset = value;
        }

        public int SelectionStart => Math.Min(TextArea.SelectionStart, Document.TextLength);
        public int SelectionLength => Math.Min(TextArea.SelectionLength, Document.TextLength - SelectionStart);
        public string SelectedText => Document.GetText(SelectionStart, SelectionLength);

        public bool CanUndo => Document.CanUndo;
        public bool CanRedo => Document.CanRedo;

        public double VerticalOffset => TextArea.TextView.ScrollOffset.Y;
        public double HorizontalOffset => TextArea.TextView.ScrollOffset.X;

        /// <summary>
        /// Nothing checks the range here: an out-of-range selection is stored and only clamped when
        /// read. AvalonEdit's Select throws ArgumentOutOfRangeException instead.
        /// </summary>
        public void Select(int start, int length)
        {
            TextArea.SetSelection(start, length);
            CaretOffset = start + length;
        }

        public bool Undo() => Document.Undo();
        public bool Redo() => Document.Redo();

        /// <summary>
        /// With no selection nothing is copied here, and Cut does nothing. AvalonEdit by default
        /// copies or cuts the whole caret line instead.
        /// </summary>
        public void Copy()
        {
            if (SelectionLength > 0) Clipboard.SetText(SelectedText);
        }

        public void Cut()
        {
            if (IsReadOnly || SelectionLength == 0) return;
            Copy();
            Document.Replace(SelectionStart, SelectionLength, string.Empty);
        }

        public void Paste()
        {
            if (IsReadOnly || !Clipboard.ContainsText()) return;
            var text = Clipboard.GetText();
            var start = SelectionStart;
            Document.Replace(start, SelectionLength, text);
            Select(start + text.Length, 0);
        }

        public void ScrollToVerticalOffset(double offset) =>
            TextArea.TextView.SetScrollOffset(new Vector(HorizontalOffset, Math.Max(0, offset)));

        public void ScrollToHorizontalOffset(double offset) =>
            TextArea.TextView.SetScrollOffset(new Vector(Math.Max(0, offset), VerticalOffset));

        public void ScrollToLine(int line) =>
            ScrollToVerticalOffset((line - 1) * TextArea.TextView.DefaultLineHeight);
    }
}
