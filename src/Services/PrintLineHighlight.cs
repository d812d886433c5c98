using System.Windows;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using NcCodeEditor.Comparison;
using WpfPrintColors = System.Windows.Media;

namespace NcCodeEditor.Services;

internal enum PrintLineHighlight
{
    None,
    Difference,
    Unimportant,
    Synchronized
}
