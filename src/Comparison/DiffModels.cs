/*
 * Records for a side-by-side diff: each side's text, diff kind and differing character span, plus
 * the single-line form the highlighter reads.
 */
namespace NcCodeEditor.Comparison;

internal sealed record DiffRow(
    string? Left, string? Right,
    DiffKind LeftKind, DiffKind RightKind,
    int LeftDiffStart = 0, int LeftDiffLength = 0,
    int RightDiffStart = 0, int RightDiffLength = 0);

internal sealed record DiffLineInfo(DiffKind Kind, int DiffStart, int DiffLength);
