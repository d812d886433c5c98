namespace NcCodeEditor.Services;

internal static class NcCodeTextRules
{
    /// <summary>
    /// True when the character at index lies in a comment: inside "( … )" (an unclosed bracket runs
    /// to the end of the line) or from the first ";" or "//" outside brackets on. The rule is the
    /// one ChannelSynchronizationService uses to strip comments.
    /// </summary>
    public static bool IsInsideComment(string line, int index)
    {
        var insideBrackets = false;
        for (var position = 0; position <= index && position < line.Length; position++)
        {
            var character = line[position];
            if (insideBrackets)
            {
                if (character == ')' && position < index) insideBrackets = false;
                continue;
            }

            if (character == ';' || (character == '/' && position + 1 < line.Length && line[position + 1] == '/'))
                return true;
            if (character == '(')
                insideBrackets = true;
        }

        return insideBrackets;
    }
}
