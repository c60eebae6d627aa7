/*
 * Turns text into search keys in two ways: lowercase runs of letters and digits for token search,
 * or raw fixed-size character windows for n-gram search. Both are lazy iterators, so no work
 * happens until the result is enumerated.
 */
namespace SelroRo.Storage;

/// <summary>Deterministic token/n-gram extraction for event text search (letters and digits as token chars).</summary>
internal static class EventTextTokenizer
{
    public static IEnumerable<string> Tokenize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        var start = -1;
        // Runs one step past the end so a token ending at the last character is still emitted.
        // Example: "Disk-Full 42" yields disk, full, 42.
        for (var i = 0; i <= text.Length; i++)
        {
            var isWord = i < text.Length && char.IsLetterOrDigit(text[i]);
            if (isWord)
            {
                if (start < 0)
                {
                    start = i;
                }

                continue;
            }

            if (start >= 0)
            {
                var token = text[start..i].ToLowerInvariant();
                if (token.Length > 0)
                {
                    yield return token;
                }

                start = -1;
            }
        }
    }

    /// <summary>Character windows of size <paramref name="n"/> (no substring boundary rules).</summary>
    public static IEnumerable<string> NgramTokenize(string text, int n)
    {
        // Because this is an iterator method, the exception surfaces on first enumeration, not at
        // the call.
        if (n < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(n), n, "n-gram size must be >= 1.");
        }

        if (string.IsNullOrEmpty(text) || text.Length < n)
        {
            yield break;
        }

        // Example: "abcd" with n 3 yields abc and bcd; case is kept.
        var last = text.Length - n;
        for (var i = 0; i <= last; i++)
        {
            yield return text[i..(i + n)];
        }
    }
}
