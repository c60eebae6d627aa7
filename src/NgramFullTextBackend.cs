namespace SelroRo.Storage;

/// <summary>
/// Character n-gram inverted index. Query time: split the query into its <c>_n</c>-grams, intersect the
/// posting sets (smallest first), verify surviving rows contain the full query as a substring. Queries
/// shorter than the gram width can't be split and fall back to a full scan.
/// </summary>
internal sealed class NgramFullTextBackend : IFullTextSearchBackend
{
    private readonly int _n;
    private readonly Dictionary<string, HashSet<int>> _grams = new(StringComparer.Ordinal);

    // The per-row text is kept so search can verify true substring matches and handle queries
    // shorter than the gram width.
    private readonly Dictionary<int, string> _texts = [];

    public NgramFullTextBackend(int n = 3)
    {
        if (n < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(n), n, "n-gram size must be >= 1.");
        }

        _n = n;
    }

    public int N => _n;

    public void Index(int rowIndex, string text)
    {
        // Re-indexing an existing row replaces its stored text, but grams from the old text still
        // list the row; the substring check in search drops those stale hits.
        _texts[rowIndex] = text;

        foreach (string gram in EventTextTokenizer.NgramTokenize(text, _n))
        {
            if (!_grams.TryGetValue(gram, out HashSet<int>? rows))
            {
                rows = [];
                _grams[gram] = rows;
            }

            rows.Add(rowIndex);
        }
    }

    public IReadOnlyList<int> Search(string query, int limit)
    {
        // A non-positive limit or an empty query returns no rows, never the whole index.
        if (limit <= 0 || string.IsNullOrEmpty(query))
        {
            return [];
        }

        // With n = 3, a two-character query has no full gram, so it goes to the full scan.
        if (query.Length < _n)
        {
            return SearchShortQuery(query, limit);
        }

        return SearchWithGrams(query, limit);
    }

    public void Clear()
    {
        _grams.Clear();
        // TrimExcess returns the bucket storage, so a cleared backend does not keep its peak size.
        _grams.TrimExcess();
        _texts.Clear();
        _texts.TrimExcess();
    }

    public void ExportTerms(List<(string Term, int[] Rows)> into)
    {
        foreach ((string gram, HashSet<int> rows) in _grams)
        {
            into.Add((gram, PostingRowOrder.Copy(rows)));
        }
    }

    public void ExportTexts(List<(int Row, string Text)> into)
    {
        foreach ((int row, string text) in _texts)
        {
            into.Add((row, text));
        }
    }

    /// <summary>
    /// Replaces any posting set already held for this term rather than merging with it.
    /// </summary>
    public void ImportTerm(string term, int[] rows) => _grams[term] = PostingRowOrder.Restore(rows);

    public void ImportText(int row, string text) => _texts[row] = text;

    private IReadOnlyList<int> SearchShortQuery(string query, int limit)
    {
        // Queries shorter than the gram width can't be split; full scan with substring check.
        var found = new List<int>(Math.Min(limit, _texts.Count));
        foreach ((int row, string text) in _texts)
        {
            if (text.Contains(query, StringComparison.Ordinal))
            {
                found.Add(row);
                if (found.Count >= limit)
                {
                    break;
                }
            }
        }

        return found;
    }

    private IReadOnlyList<int> SearchWithGrams(string query, int limit)
    {
        // Intersect posting sets, smallest first.
        var rows = query.Length - _n + 1;
        var postingSets = new HashSet<int>[rows];
        HashSet<int>? rarest = null;
        int rarestCount = int.MaxValue;

        for (int q = 0; q < rows; q++)
        {
            string gram = query.Substring(q, _n);
            // Any gram with no postings means no row can hold the query, so the search stops
            // before intersecting.
            if (!_grams.TryGetValue(gram, out HashSet<int>? posting) || posting.Count == 0)
            {
                return [];
            }

            postingSets[q] = posting;
            if (posting.Count < rarestCount)
            {
                rarestCount = posting.Count;
                rarest = posting;
            }
        }

        var candidates = new List<int>(Math.Min(limit, rarestCount));
        // Scanning the smallest set keeps the number of membership probes at rarestCount times the
        // other sets.
        foreach (int row in rarest!)
        {
            if (!IsInAllPostings(row, postingSets, rarest))
            {
                continue;
            }

            // Verify: the row must actually contain the query as a substring (catches the
            // occasional row where intersected n-grams are not adjacent).
            if (_texts.TryGetValue(row, out string? text) &&
                text.Contains(query, StringComparison.Ordinal))
            {
                candidates.Add(row);
                if (candidates.Count >= limit)
                {
                    break;
                }
            }
        }

        return candidates;
    }

    private static bool IsInAllPostings(int index, HashSet<int>[] postingSets, HashSet<int> rarest)
    {
        for (int i = 0; i < postingSets.Length; i++)
        {
            HashSet<int> posting = postingSets[i];
            // The set being scanned is skipped, since every row from it is already in it; a
            // repeated gram can share the same set.
            if (ReferenceEquals(posting, rarest))
            {
                continue;
            }

            if (!posting.Contains(index))
            {
                return false;
            }
        }

        return true;
    }
}
