namespace ValraLor.Transcription;

/// <summary>
/// Splits a transcript that arrives incrementally into complete sentences. A
/// text can be cut at a sentence-final mark followed by whitespace and a next
/// character that is not lower-case. A cut candidate that reaches the end of the
/// pending text is held back - the punctuation may still belong to a decimal
/// ("3.5") or a rule number ("7.3") until the service continues.
/// </summary>
internal static class SentenceSplitter
{
    private const string Terminators = ".!?…";

    // Fragments shorter than this are not worth displaying on their own - the
    // text keeps accumulating until the next sentence end instead.
    private const int MinimumSentenceLength = 12;

    /// <summary>The caller should force a cut before exceeding this many characters.</summary>
    public const int MaximumPendingLength = 300;

    // Words that end with a final mark but rarely end a sentence.
    private static readonly HashSet<string> Abbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        "z", "b", "d", "h", "u", "a", "s", "o", "ca", "bzw", "usw", "etc",
        "evtl", "ggf", "inkl", "exkl", "max", "min", "vgl", "bspw",
        "dr", "prof", "nr", "abs", "art", "str", "tel",
        "mr", "mrs", "ms", "vs", "eg", "ie", "approx", "no"
    };

    /// <summary>
    /// Removes emitted sentences from pending and leaves the rest. For example, "OK. That works for
    /// me. More" skips the 3-character "OK.", returns "OK. That works for me." and leaves "More".
    /// </summary>
    public static List<string> TakeCompletedSentences(ref string pending)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(pending))
        {
            return result;
        }

        var searchFrom = 0;
        while (true)
        {
            var end = FindSentenceEnd(pending, searchFrom);
            if (end < 0)
            {
                break;
            }

            var sentence = pending[..(end + 1)].Trim();
            // Measured after trimming. A short fragment stays in pending and becomes the start of
            // the next sentence.
            if (sentence.Length < MinimumSentenceLength)
            {
                // Keep the small fragment and look for the next ending.
                searchFrom = end + 1;
                continue;
            }

            result.Add(sentence);
            pending = pending[(end + 1)..].TrimStart();
            searchFrom = 0;
            if (pending.Length == 0)
            {
                break;
            }
        }

        return result;
    }

    // A cut candidate that runs to the end of the pending text is held back: the
    // punctuation may still be followed by digits or more letters (decimals,
    // rule numbers).
    private static int FindSentenceEnd(string text, int searchFrom)
    {
        for (int i = searchFrom; i < text.Length; i++)
        {
            if (!Terminators.Contains(text[i]))
            {
                continue;
            }

            var runEnd = i;
            while (runEnd + 1 < text.Length && Terminators.Contains(text[runEnd + 1]))
            {
                runEnd++;
            }

            // Because of this, the last sentence in pending is never returned here. It stays until
            // more text follows it.
            if (runEnd + 1 >= text.Length)
            {
                return -1; // Candidate at the very end - wait for more text.
            }

            if (!char.IsWhiteSpace(text[runEnd + 1]))
            {
                i = runEnd; // Not a boundary (e.g. a decimal point) - skip past.
                continue;
            }

            // Abbreviations (incl. single-letter list markers like the "b." of
            // "a. ... b.") are no boundaries either.
            if (IsAbbreviationDot(text, i))
            {
                i = runEnd;
                continue;
            }

            var nextStart = runEnd + 1;
            while (nextStart < text.Length && char.IsWhiteSpace(text[nextStart]))
            {
                nextStart++;
            }

            // A lower-case next letter means the punctuation did not end the
            // sentence.
            if (nextStart < text.Length && char.IsLower(text[nextStart]))
            {
                i = runEnd;
                continue;
            }

            return runEnd;
        }

        return -1;
    }

    // True when the mark belongs to an abbreviation rather than a sentence end:
    // it follows a letter run that is either a single letter (list markers like
    // "b.", "C.") or a known abbreviation.
    private static bool IsAbbreviationDot(string text, int dotIndex)
    {
        // Only '.' can mark an abbreviation, so "?", "!" and "…" after a single letter still end a
        // sentence.
        if (text[dotIndex] != '.')
        {
            return false;
        }

        var wordStart = dotIndex;
        while (wordStart > 0 && char.IsLetter(text[wordStart - 1]))
        {
            wordStart--;
        }

        if (wordStart == dotIndex)
        {
            return false;
        }

        var word = text.Substring(wordStart, dotIndex - wordStart);
        // Any single letter counts, and list entries match case-insensitively, so "Nr." and "NR."
        // both hold.
        return word.Length == 1 || Abbreviations.Contains(word);
    }

    public static string Append(string pending, string fragment)
    {
        // No separator is inserted between pending and fragment. Leading whitespace is dropped
        // only from the first fragment.
        if (string.IsNullOrEmpty(fragment))
        {
            return pending;
        }

        return pending.Length == 0 ? fragment.TrimStart() : pending + fragment;
    }
}
