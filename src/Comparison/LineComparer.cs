/*
 * Aligns two arrays of lines into DiffRow pairs and marks each side Equal, Changed or Missing,
 * along with the start and length of the characters that differ on each side. Align picks one of
 * two strategies based on input size. Small inputs go through an exact longest-common-subsequence
 * table. Larger ones anchor on lines that occur exactly once on both sides, keep the longest
 * non-crossing chain of those anchors, and pair the gaps between anchors by position. Both paths
 * build their rows through CompareRow or CreateChangedRow.
 */
using System.Collections.Generic;
using System.Linq;

namespace NcCodeEditor.Comparison;

internal static class LineComparer
{
    /// <summary>
    /// A null argument means that side has no line; two nulls are equal under ordinal comparison
    /// and yield an Equal row.
    /// </summary>
    public static DiffRow CompareRow(string? left, string? right)
    {
        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return new DiffRow(left, right, DiffKind.Equal, DiffKind.Equal, 0, 0, 0, 0);
        }

        if (left is null)
        {
            return new DiffRow(null, right, DiffKind.Missing, DiffKind.Changed, 0, 0, 0, right?.Length ?? 0);
        }

        if (right is null)
        {
            return new DiffRow(left, null, DiffKind.Changed, DiffKind.Missing, 0, left.Length, 0, 0);
        }

        return CreateChangedRow(left, right);
    }

    /// <summary>
    /// A 2000 by 2000 line comparison needs 2001 * 2001 = 4,004,001 table cells, so it just exceeds
    /// this limit and takes the scalable path.
    /// </summary>
    private const long ExactComparisonCellLimit = 4_000_000;

    public static List<DiffRow> Align(string[] left, string[] right)
    {
        // The first operand is widened to long before multiplying, so the cell count cannot
        // overflow int.
        if ((long)(left.Length + 1) * (right.Length + 1) > ExactComparisonCellLimit)
        {
            return AlignScalable(left, right);
        }

        return AlignExact(left, right);
    }

    private static List<DiffRow> AlignExact(string[] left, string[] right)
    {
        // table[i, j] holds the common-subsequence length of left[i..] and right[j..]; the extra
        // zero row and column are the empty-suffix base case.
        var table = new int[left.Length + 1, right.Length + 1];
        for (var i = left.Length - 1; i >= 0; i--)
        {
            for (var j = right.Length - 1; j >= 0; j--)
            {
                table[i, j] = string.Equals(left[i], right[j], StringComparison.Ordinal)
                    ? table[i + 1, j + 1] + 1
                    : Math.Max(table[i + 1, j], table[i, j + 1]);
            }
        }

        var rows = new List<DiffRow>();
        var x = 0;
        var y = 0;
        while (x < left.Length || y < right.Length)
        {
            if (x < left.Length && y < right.Length && left[x] == right[y])
            {
                rows.Add(new DiffRow(left[x++], right[y++], DiffKind.Equal, DiffKind.Equal, 0, 0, 0, 0));
            }
            else if (x < left.Length && y < right.Length && table[x + 1, y] == table[x, y + 1])
            {
                rows.Add(CreateChangedRow(left[x++], right[y++]));
            }
            else if (y >= right.Length || (x < left.Length && table[x + 1, y] > table[x, y + 1]))
            {
                var line = left[x++];
                rows.Add(new DiffRow(line, null, DiffKind.Changed, DiffKind.Missing, 0, line.Length, 0, 0));
            }
            else
            {
                var line = right[y++];
                rows.Add(new DiffRow(null, line, DiffKind.Missing, DiffKind.Changed, 0, 0, 0, line.Length));
            }
        }

        return rows;
    }

    private static List<DiffRow> AlignScalable(string[] left, string[] right)
    {
        // Only lines that occur exactly once in each array become candidates, collected in left
        // order.
        var leftOccurrences = BuildOccurrences(left);
        var rightOccurrences = BuildOccurrences(right);
        var candidates = new List<(int LeftIndex, int RightIndex)>();
        for (var leftIndex = 0; leftIndex < left.Length; leftIndex++)
        {
            var line = left[leftIndex];
            if (leftOccurrences[line].Count == 1
                && rightOccurrences.TryGetValue(line, out var rightOccurrence)
                && rightOccurrence.Count == 1)
            {
                candidates.Add((leftIndex, rightOccurrence.Index));
            }
        }

        // Keeping only chains whose right indexes also increase stops anchors from crossing, so
        // every gap between anchors is a valid pair of ranges.
        var anchors = LongestIncreasingAnchors(candidates);
        var rows = new List<DiffRow>(Math.Max(left.Length, right.Length));
        var previousLeft = -1;
        var previousRight = -1;
        foreach (var anchor in anchors)
        {
            AddPositionalSegment(rows, left, previousLeft + 1, anchor.LeftIndex, right, previousRight + 1, anchor.RightIndex);
            rows.Add(new DiffRow(left[anchor.LeftIndex], right[anchor.RightIndex], DiffKind.Equal, DiffKind.Equal, 0, 0, 0, 0));
            previousLeft = anchor.LeftIndex;
            previousRight = anchor.RightIndex;
        }

        // Covers lines after the last anchor, or the whole input when no anchor was found.
        AddPositionalSegment(rows, left, previousLeft + 1, left.Length, right, previousRight + 1, right.Length);
        return rows;
    }

    /// <summary>
    /// Maps each distinct line to its count and first index; the index is only used when the count
    /// is 1.
    /// </summary>
    private static Dictionary<string, (int Count, int Index)> BuildOccurrences(string[] lines)
    {
        var occurrences = new Dictionary<string, (int Count, int Index)>(StringComparer.Ordinal);
        for (var index = 0; index < lines.Length; index++)
        {
            if (occurrences.TryGetValue(lines[index], out var occurrence))
            {
                occurrences[lines[index]] = (occurrence.Count + 1, occurrence.Index);
                continue;
            }

            occurrences[lines[index]] = (1, index);
        }

        return occurrences;
    }

    /// <summary>
    /// Longest increasing subsequence by right index over candidates already ordered by left index;
    /// right indexes are distinct because each candidate line is unique on the right.
    /// </summary>
    private static List<(int LeftIndex, int RightIndex)> LongestIncreasingAnchors(List<(int LeftIndex, int RightIndex)> candidates)
    {
        if (candidates.Count == 0)
        {
            return [];
        }

        // tails[k] is the smallest right index ending an increasing chain of length k + 1, and
        // tailCandidates[k] is the candidate that ends it.
        var tails = new List<int>();
        var tailCandidates = new List<int>();
        var previous = new int[candidates.Count];
        Array.Fill(previous, -1);

        for (var candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
        {
            var rightIndex = candidates[candidateIndex].RightIndex;
            // For right indexes 3, 1, 2, tails becomes [3], then [1], then [1, 2], and the
            // candidate with index 2 links back to the one with index 1.
            var insertionPoint = tails.BinarySearch(rightIndex);
            if (insertionPoint < 0)
            {
                insertionPoint = ~insertionPoint;
            }

            if (insertionPoint == tails.Count)
            {
                tails.Add(rightIndex);
                tailCandidates.Add(candidateIndex);
            }
            else
            {
                tails[insertionPoint] = rightIndex;
                tailCandidates[insertionPoint] = candidateIndex;
            }

            if (insertionPoint > 0)
            {
                previous[candidateIndex] = tailCandidates[insertionPoint - 1];
            }
        }

        var result = new List<(int LeftIndex, int RightIndex)>(tails.Count);
        // The last tail ends a longest chain, which is walked back through previous links and
        // reversed into order.
        var cursor = tailCandidates[^1];
        while (cursor >= 0)
        {
            result.Add(candidates[cursor]);
            cursor = previous[cursor];
        }

        result.Reverse();
        return result;
    }

    /// <summary>
    /// Pairs the half-open ranges line by line by offset; with 3 left lines and 1 right line this
    /// gives one compared pair and two left-only rows.
    /// </summary>
    private static void AddPositionalSegment(
        List<DiffRow> rows,
        string[] left,
        int leftStart,
        int leftEnd,
        string[] right,
        int rightStart,
        int rightEnd)
    {
        var leftCount = leftEnd - leftStart;
        var rightCount = rightEnd - rightStart;
        var pairedCount = Math.Min(leftCount, rightCount);
        for (var offset = 0; offset < pairedCount; offset++)
        {
            rows.Add(CompareRow(left[leftStart + offset], right[rightStart + offset]));
        }

        for (var index = pairedCount; index < leftCount; index++)
        {
            rows.Add(CompareRow(left[leftStart + index], null));
        }

        for (var index = pairedCount; index < rightCount; index++)
        {
            rows.Add(CompareRow(null, right[rightStart + index]));
        }
    }

    /// <summary>
    /// A shared prefix and suffix are trimmed so the remaining span marks what differs; the suffix
    /// is capped by the lengths left after the prefix so the two cannot overlap.
    /// </summary>
    private static DiffRow CreateChangedRow(string left, string right)
    {
        var prefix = 0;
        var maximumPrefix = Math.Min(left.Length, right.Length);
        while (prefix < maximumPrefix && left[prefix] == right[prefix])
        {
            prefix++;
        }

        var suffix = 0;
        var maximumSuffix = Math.Min(left.Length - prefix, right.Length - prefix);
        while (suffix < maximumSuffix && left[^(suffix + 1)] == right[^(suffix + 1)])
        {
            suffix++;
        }

        // For "X10Y5" and "X12Y5", the prefix is 2 and the suffix is 2, so both sides mark start 2
        // with length 1.
        return new DiffRow(
            left,
            right,
            DiffKind.Changed,
            DiffKind.Changed,
            prefix,
            left.Length - prefix - suffix,
            prefix,
            right.Length - prefix - suffix);
    }
}
