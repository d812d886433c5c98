using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace NcCodeEditor.Services;

/// <summary>
/// German is the language the program is written in, so German strings are the keys. For English
/// the table Localization/en.json, shipped inside the app, gives each German string its English
/// text; a string without an entry stays German.
/// </summary>
internal static class LocalizationService
{
    private static IReadOnlyDictionary<string, string> _table = new Dictionary<string, string>();

    public static void Initialize(string? language)
    {
        if (!string.Equals(language, "en", StringComparison.OrdinalIgnoreCase))
        {
            _table = new Dictionary<string, string>();
            return;
        }

        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream("Localization/en.json")!;
        _table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }

    public static string Text(string german) => _table.TryGetValue(german, out var text) ? text : german;

    /// <summary>
    /// Replaces the element's own fixed texts (Text, Content, Header, ToolTip, Title) by their
    /// translation. Texts inside a TextBlock's runs and hyperlinks are translated run by run, so
    /// links keep working. Anything that is not a plain string, and strings without an entry, stay.
    /// </summary>
    public static void TranslateElement(FrameworkElement element)
    {
        if (_table.Count == 0) return;
        if (element.ToolTip is string toolTip) element.ToolTip = Text(toolTip);
        switch (element)
        {
            case Window window:
                window.Title = Text(window.Title);
                break;
            case TextBlock textBlock:
                TranslateInlines(textBlock.Inlines);
                break;
            case HeaderedContentControl { Header: string header } headered:
                headered.Header = Text(header);
                break;
            case HeaderedItemsControl { Header: string header } headeredItems:
                headeredItems.Header = Text(header);
                break;
        }

        if (element is ContentControl { Content: string content } contentControl)
            contentControl.Content = Text(content);
    }

    private static void TranslateInlines(InlineCollection inlines)
    {
        // A copy is walked: setting a run's text changes the collection, and WPF's enumerator
        // would throw on its next step.
        foreach (var inline in inlines.ToList())
        {
            if (inline is Run run) run.Text = Text(run.Text);
            else if (inline is Span span) TranslateInlines(span.Inlines);
        }
    }
}
