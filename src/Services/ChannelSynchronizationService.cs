/*
 * Aligns several channel texts so that matching sync markers end up on the same line number, by
 * inserting empty lines. Build splits each text into lines and uses FindMarker, with rules from
 * ParseIdentifierRules, to tag marker lines. It numbers repeated markers per channel, so the n-th
 * occurrence in each channel shares a key. Keys found in at least two channels become groups,
 * which OrderGroups sorts to match every channel's line order. Build then pads the lagging
 * channels group by group, in that order. At the end it pads all texts to equal length.
 */
using System.Text.RegularExpressions;

namespace NcCodeEditor.Services;

/// <summary>
/// Fügt in mehrkanligen Programmen Leerzeilen ein, sodass zusammengehörende
/// Bearbeitungsschritte in den Kanälen auf derselben Zeilennummer stehen.
/// </summary>
internal static class ChannelSynchronizationService
{
    public static ChannelSynchronizationResult Build(
        IReadOnlyList<string> texts,
        ChannelSyncScenario scenario)
    {
        // An empty SyncRules together with an empty SyncIdentifier yields no rules and ends here
        // with the exception.
        var identifierRules = ParseIdentifierRules(scenario);
        if (identifierRules.Count == 0)
            throw new InvalidOperationException(
                "Die Konfiguration enthält keinen Synchro-Erkenner.");

        // An empty reference list means markers count without any channel reference and are tagged
        // "ALL".
        var referenceParts = SplitChannelReferences(scenario.ChannelReference);
        // rawLines stays unchanged for scanning and relative positions; only editableLines
        // receives inserted blanks.
        var rawLines = texts.Select(SplitLines).ToList();
        var editableLines = rawLines.Select(lines => lines.ToList()).ToList();
        // Counts the blank lines already inserted per channel. This works because groups are
        // handled in each channel's line order, so every insertion lies above all later group
        // positions.
        var offsets = new int[texts.Count];
        var events = new List<SyncEvent>();

        for (int channel = 0; channel < rawLines.Count; channel++)
        {
            // Counters restart for every channel, so occurrence numbers are per channel.
            Dictionary<string, int> counters =
                new(StringComparer.OrdinalIgnoreCase);

            for (int line = 0; line < rawLines[channel].Length; line++)
            {
                string? marker = FindMarker(
                    rawLines[channel][line],
                    identifierRules,
                    referenceParts);
                if (marker == null) continue;

                // The first occurrence gets 0. For example, the second "M1|ALL" in a channel
                // becomes "M1|ALL#1" and pairs with the second one in another channel.
                counters.TryGetValue(marker, out int occurrence);
                counters[marker] = occurrence + 1;
                events.Add(new SyncEvent(
                    $"{marker}#{occurrence}",
                    channel,
                    line));
            }
        }

        var highlightedLines = Enumerable.Range(0, texts.Count)
            .Select(_ => new HashSet<int>()).ToList();

        // Markers present in only one channel form no group and are left unaligned.
        var groups = OrderGroups(
            events.GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Select(item => item.ChannelIndex).Distinct().Count() >= 2)
                .Select(group => new SyncGroup(group.Key, group.ToList())).ToList(),
            events,
            rawLines);

        foreach (var group in groups)
        {
            // Keeps one event per channel, so a channel is moved at most once per group.
            var groupEvents = group.Events
                .GroupBy(syncEvent => syncEvent.ChannelIndex)
                .Select(items => items.First()).ToList();

            // Lines are only ever added, never removed, so alignment pushes the earlier markers
            // down to the lowest current position.
            int target = groupEvents.Max(item =>
                item.OriginalLineIndex + offsets[item.ChannelIndex]);

            foreach (var item in groupEvents)
            {
                int current = item.OriginalLineIndex + offsets[item.ChannelIndex];
                int emptyLines = target - current;
                if (emptyLines > 0)
                {
                    // Inserting at the marker's current index places the blanks directly above it,
                    // moving the marker exactly onto target.
                    editableLines[item.ChannelIndex].InsertRange(
                        current,
                        Enumerable.Repeat(string.Empty, emptyLines));
                    offsets[item.ChannelIndex] += emptyLines;
                }

                // target is a 0-based index; the highlighted set holds 1-based line numbers.
                highlightedLines[item.ChannelIndex].Add(target + 1);
            }
        }

        // Trailing blanks give every text the same number of lines.
        int maxLines = editableLines.Max(lines => lines.Count);
        foreach (var lines in editableLines)
        {
            if (lines.Count < maxLines)
                lines.AddRange(Enumerable.Repeat(string.Empty, maxLines - lines.Count));
        }

        // Lines are rejoined with Environment.NewLine, so the original line endings are not kept.
        return new ChannelSynchronizationResult(
            editableLines.Select(lines => string.Join(Environment.NewLine, lines)).ToList(),
            highlightedLines,
            groups.Count);
    }

    /// <summary>
    /// Ermittelt eine Zeilenordnung, die pro Kanal exakt den ursprünglichen
    /// Abläufen folgt. Die mittleren relativen Positionen dienen nur als Tie-Break,
    /// wenn zwei Gruppen zeitgleich ausführbar sind.
    /// </summary>
    private static List<SyncGroup> OrderGroups(
        IReadOnlyList<SyncGroup> groups,
        IReadOnlyList<SyncEvent> events,
        IReadOnlyList<string[]> channelLines)
    {
        // Builds a graph with one edge from each group to the next group in each channel's line
        // order, then sorts it with Kahn's algorithm.
        var groupsByKey = groups.ToDictionary(group => group.Key, StringComparer.OrdinalIgnoreCase);
        var successors = groups.ToDictionary(
            group => group.Key,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            StringComparer.OrdinalIgnoreCase);
        var predecessorCounts = groups.ToDictionary(
            group => group.Key,
            _ => 0,
            StringComparer.OrdinalIgnoreCase);

        for (int channel = 0; channel < channelLines.Count; channel++)
        {
            // Keys carry an occurrence number, so each key appears at most once per channel.
            var channelSequence = events
                .Where(item => item.ChannelIndex == channel && groupsByKey.ContainsKey(item.Key))
                .OrderBy(item => item.OriginalLineIndex)
                .Select(item => item.Key)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int i = 0; i + 1 < channelSequence.Count; i++)
            {
                string before = channelSequence[i];
                string after = channelSequence[i + 1];
                if (string.Equals(before, after, StringComparison.OrdinalIgnoreCase))
                    continue;

                // HashSet.Add returns false for an edge seen in another channel, so each distinct
                // edge raises the predecessor count only once.
                if (successors[before].Add(after))
                    predecessorCounts[after]++;
            }
        }

        // Among groups that are ready, the lowest average relative position is taken first.
        var available = new PriorityQueue<SyncGroup, double>();
        foreach (var group in groups)
        {
            if (predecessorCounts[group.Key] == 0)
                available.Enqueue(group, AverageRelativePosition(group));
        }

        var ordered = new List<SyncGroup>(groups.Count);
        while (available.TryDequeue(out var group, out _))
        {
            ordered.Add(group);
            foreach (string successorKey in successors[group.Key])
            {
                predecessorCounts[successorKey]--;
                if (predecessorCounts[successorKey] == 0)
                {
                    available.Enqueue(
                        groupsByKey[successorKey],
                        AverageRelativePosition(groupsByKey[successorKey]));
                }
            }
        }

        // A cycle leaves groups that are never dequeued. For example, channel 0 has A before B
        // while channel 1 has B before A.
        if (ordered.Count != groups.Count)
            throw new InvalidOperationException(
                "Die Synchronmarken besitzen in den Kanälen eine widersprüchliche Reihenfolge. Eine eindeutige Ausrichtung ist nicht möglich.");

        return ordered;

        // Example: events at index 10 of 100 lines and index 30 of 200 lines give (0.1 + 0.15) / 2
        // = 0.125. Math.Max avoids division by zero.
        double AverageRelativePosition(SyncGroup group)
            => group.Events.Average(item =>
                (double)item.OriginalLineIndex / Math.Max(1, channelLines[item.ChannelIndex].Length));
    }

    private static string? FindMarker(
        string line,
        IReadOnlyList<IdentifierRule> rules,
        IReadOnlyList<string> channelReferences)
    {
        // Markers inside comments are removed before matching, so they never count.
        string code = StripComments(line, rules);
        // Rules are tried in configuration order, and the first rule with an accepted match
        // decides the key.
        foreach (var rule in rules)
        {
            // The lookbehind stops an identifier from matching inside a longer word, for example
            // "M" within "ZM". The number may follow an opening bracket, and it is optional.
            // With ranges configured, a marker without a number or outside every range does not
            // count, and a later marker on the line is tried. Without ranges, the first marker
            // counts with any number, or none.
            var match = Regex.Matches(
                code,
                @"(?<![A-Za-z_])" + Regex.Escape(rule.Identifier) + @"\s*(?:\(\s*)?(?<number>\d+)?",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                .FirstOrDefault(candidate => rule.Ranges.Count == 0 ||
                    (int.TryParse(candidate.Groups["number"].Value, out int value) &&
                     rule.Ranges.Any(range => value >= range.Start && value <= range.End)));
            if (match == null) continue;

            // The number may be empty, which yields keys such as "M|ALL".
            string number = match.Groups["number"].Value;

            // The reference is searched anywhere in the stripped line. Longer references are tried
            // first, so the more specific one wins when several occur.
            string? channel = channelReferences
                .OrderByDescending(reference => reference.Length)
                .FirstOrDefault(reference => Regex.IsMatch(
                    code,
                    CreateChannelReferencePattern(reference),
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

            // With references configured, a line that names none does not count for this rule, and
            // the next rule is tried.
            if (channelReferences.Count > 0 && channel == null)
                continue;

            // Example: identifier "g", number "600" and reference "p1" give "G600|P1".
            return rule.Identifier.ToUpperInvariant() + number + "|" +
                (channel?.ToUpperInvariant() ?? "ALL");
        }

        return null;
    }

    private static string StripComments(string line, IReadOnlyList<IdentifierRule> rules)
    {
        // The code ends at the first ';' or "//". For example, "M1 ;x // y" becomes "M1 ".
        int semicolon = line.IndexOf(';');
        int slashComment = line.IndexOf("//", StringComparison.Ordinal);
        int index = semicolon < 0 ? slashComment :
            slashComment < 0 ? semicolon : Math.Min(semicolon, slashComment);
        if (index >= 0) line = line[..index];

        // Only brackets without nested brackets are matched. The prefix is taken from the line
        // before any bracket is removed.
        return Regex.Replace(line, @"\([^)]*\)", match =>
        {
            // Dasselbe Zeichen kann je nach SIEMENS-Sprache ein Kommentar oder
            // ein Rechenoperator sein. Deshalb bleiben Klammern hinter einem
            // konfigurierten Synchro-Erkenner erhalten; alle anderen werden als
            // Kommentar entfernt.
            string prefix = line[..match.Index].TrimEnd();
            // For example, with the identifier "WAITM", "WAITM(1,1,2)" is kept, while "(text) M1"
            // becomes " M1".
            return rules.Any(rule => prefix.EndsWith(
                rule.Identifier,
                StringComparison.OrdinalIgnoreCase))
                ? match.Value
                : string.Empty;
        });
    }

    private static List<IdentifierRule> ParseIdentifierRules(ChannelSyncScenario scenario)
    {
        // Two formats are supported: a flat identifier list sharing NumberRanges, or one
        // "identifier: ranges" rule per line.
        if (string.IsNullOrWhiteSpace(scenario.SyncRules))
        {
            var sharedRanges = ParseRanges(scenario.NumberRanges);
            return SplitValues(scenario.SyncIdentifier)
                .Select(identifier => new IdentifierRule(identifier, sharedRanges))
                .ToList();
        }

        var rules = new List<IdentifierRule>();
        foreach (string rawRule in scenario.SyncRules.Split(
            ['\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The first ':' or '=' separates the parts. A separator at index 0 means there is no
            // identifier.
            int separator = rawRule.IndexOfAny([':', '=']);
            if (separator <= 0)
                throw new InvalidOperationException(
                    "Ungültige Synchronisationsregel: " + rawRule +
                    ". Erwartet wird z. B. G: 600, 610.");

            // Example: "G: 600, 610-615" gives identifier "G" with ranges 600–600 and 610–615.
            string identifier = rawRule[..separator].Trim();
            var ranges = ParseRanges(rawRule[(separator + 1)..]);
            if (identifier.Length == 0)
                throw new InvalidOperationException(
                    "Ungültiger Erkenner in Regel: " + rawRule);

            rules.Add(new IdentifierRule(identifier, ranges));
        }

        return rules;
    }

    private static string CreateChannelReferencePattern(string reference)
    {
        // Whitespace is removed first. For example, "P1, P2" matches "P1 ,P2" but not "P1,P23",
        // because of the digit lookarounds.
        string collapsed = Regex.Replace(reference, @"\s+", string.Empty);
        var parts = collapsed.Split(',');
        if (parts.Length <= 1)
            return Regex.Escape(collapsed) + @"(?!\d)";

        return @"(?<!\d)" + string.Join(@"\s*,\s*", parts.Select(Regex.Escape)) + @"(?!\d)";
    }

    /// <summary>
    /// Splits at commas, semicolons and line breaks, dropping case-insensitive duplicates.
    /// </summary>
    private static List<string> SplitValues(string value)
        => value.Split(
            [',', ';', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Entries are separated by ';' or line breaks. A comma-separated entry stays a single
    /// reference unless every part starts with 'P' or '!'. For example, "P,!P" yields "P" and "!P",
    /// while "1,2" stays "1,2".
    /// </summary>
    private static List<string> SplitChannelReferences(string value)
    {
        var references = new List<string>();
        foreach (string item in value.Split(
            [';', '\r', '\n'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] parts = item.Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // "P,!P" ist eine kanalübergreifende Markierung und darf nicht als
            // ein einzelner Kanalwert interpretiert werden.
            if (parts.Length > 1 && parts.All(part =>
                part.StartsWith("P", StringComparison.OrdinalIgnoreCase) ||
                part.StartsWith('!')))
            {
                references.AddRange(parts);
                continue;
            }

            references.Add(item);
        }

        return references.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static List<NumberRange> ParseRanges(string value)
    {
        var ranges = new List<NumberRange>();
        foreach (string item in SplitValues(value))
        {
            // Accepts a single number such as "600" or a range such as "610-615". A reversed range
            // like "615-610" is normalised by Min and Max.
            var match = Regex.Match(item, @"^(?<start>\d+)(?:\s*-\s*(?<end>\d+))?$");
            if (!match.Success)
                throw new InvalidOperationException("Ungültiger Nummernbereich: " + item);

            int start = int.Parse(match.Groups["start"].Value);
            int end = match.Groups["end"].Success ? int.Parse(match.Groups["end"].Value) : start;
            ranges.Add(new NumberRange(Math.Min(start, end), Math.Max(start, end)));
        }

        return ranges;
    }

    /// <summary>
    /// Handles CRLF, LF and CR line endings. An empty text gives one empty line, and a trailing
    /// line break gives a trailing empty line.
    /// </summary>
    private static string[] SplitLines(string text)
        => Regex.Split(text, @"\r\n|\n|\r");

    /// <summary>
    /// Key is "marker#occurrence"; OriginalLineIndex is 0-based in the unmodified text.
    /// </summary>
    private sealed record SyncEvent(string Key, int ChannelIndex, int OriginalLineIndex);

    private sealed record SyncGroup(string Key, IReadOnlyList<SyncEvent> Events);

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private sealed record NumberRange(int Start, int End);

    /// <summary>
    /// An empty Ranges list accepts any number, or none.
    /// </summary>
    private sealed record IdentifierRule(string Identifier, IReadOnlyList<NumberRange> Ranges);
}
