/*
 * Names how a printed line is highlighted: none, difference, unimportant, or synchronized.
 */
using System.Windows;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using NcCodeEditor.Comparison;

namespace NcCodeEditor.Services;

internal enum PrintLineHighlight
{
    None,
    Difference,
    Unimportant,
    Synchronized
}
