/*
 * Classifies one side of a compared line pair for display.
 */
namespace NcCodeEditor.Comparison;

internal enum DiffKind
{
    Equal,
    Changed,
    Missing,
    Unimportant
}
