// Stand-in for AvalonEdit's rendering layer (ICSharpCode.AvalonEdit.Rendering), which this
// machine's NuGet does not serve. On Windows the real AvalonEdit package is compiled instead. These
// types only carry the members that NCEdit calls: nothing is laid out or drawn here, so the view
// never has valid visual lines and the colour changes of the transformers are not applied.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer
{
    Background,
    Selection,
    Text,
    Caret
}

public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }
    void Draw(TextView textView, DrawingContext drawingContext);
}

public interface ITextRunConstructionContext
{
    TextDocument Document { get; }
    VisualLine VisualLine { get; }
}

public interface IVisualLineTransformer
{
    void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements);
}

public sealed class VisualLine
{
    internal VisualLine(DocumentLine firstDocumentLine, double visualTop, double height)
    {
        FirstDocumentLine = firstDocumentLine;
        VisualTop = visualTop;
        Height = height;
    }

    public DocumentLine FirstDocumentLine { get; }
    public double VisualTop { get; }
    public double Height { get; }
}

public class VisualLineElement
{
    public VisualLineElementTextRunProperties TextRunProperties { get; } = new();
}

public sealed class VisualLineElementTextRunProperties
{
    public Typeface Typeface { get; private set; } = new(SystemFonts.MessageFontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    public Brush? ForegroundBrush { get; private set; }
    public Brush? BackgroundBrush { get; private set; }

    public void SetTypeface(Typeface typeface) => Typeface = typeface;
    public void SetForegroundBrush(Brush brush) => ForegroundBrush = brush;
    public void SetBackgroundBrush(Brush brush) => BackgroundBrush = brush;
}

public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    public void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements)
    {
        CurrentContext = context;
        ColorizeLine(context.VisualLine.FirstDocumentLine);
    }

    protected abstract void ColorizeLine(DocumentLine line);

    /// <summary>
    /// No visual line elements exist in the stand-in, so there is nothing to change.
    /// </summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
    }
}

public class TextView : FrameworkElement
{
    private Vector _scrollOffset;

    internal TextView(TextDocument document) => Document = document;

    public event EventHandler? ScrollOffsetChanged;
    public event EventHandler? VisualLinesChanged;

    public TextDocument Document { get; }
    public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();
    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();
    public bool VisualLinesValid => false;
    public ReadOnlyCollection<VisualLine> VisualLines { get; } = new(new List<VisualLine>());
    public double DefaultLineHeight => 16;
    public double DocumentHeight => Document.LineCount * DefaultLineHeight;
    public Vector ScrollOffset => _scrollOffset;

    public void Redraw() => VisualLinesChanged?.Invoke(this, EventArgs.Empty);

    internal void SetScrollOffset(Vector offset)
    {
        if (offset == _scrollOffset) return;
        _scrollOffset = offset;
        ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
    }
}
