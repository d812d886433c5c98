namespace NcCodeEditor.Services;

/// <summary>
/// One printed column: a program's text with the highlight of its lines, keyed by 1-based line
/// number; Highlights is null when no line is marked.
/// </summary>
internal sealed record PrintColumn(string Title, string Text, IReadOnlyDictionary<int, PrintLineHighlight>? Highlights);

/// <summary>
/// What is printed: the columns side by side, line i of every column on one printed row.
/// </summary>
internal sealed record PrintJob(string Title, IReadOnlyList<PrintColumn> Columns);
