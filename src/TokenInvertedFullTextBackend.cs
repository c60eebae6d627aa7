/*
 * Maps each token from EventTextTokenizer to the set of row indexes whose text contained it, and
 * answers a query with rows containing every distinct query token. Index adds a row under each of
 * its tokens. Search handles one-token queries directly and otherwise intersects postings,
 * starting from the smallest set. Posting sets are exported and imported through PostingRowOrder,
 * and no raw text is kept.
 */
namespace SelroRo.Storage;

/// <summary>
/// Default backend: token -> posting set; multi-token queries intersect the postings.
/// </summary>
internal sealed class TokenInvertedFullTextBackend : IFullTextSearchBackend
{
    /// <summary>
    /// Ordinal keys make matching exact on the tokenizer's output; a token repeated in one text
    /// still records its row only once.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _postings = new(StringComparer.Ordinal);

    public void Index(int rowIndex, string text)
    {
        foreach (string token in EventTextTokenizer.Tokenize(text))
        {
            if (!_postings.TryGetValue(token, out HashSet<int>? set))
            {
                set = [];
                _postings[token] = set;
            }

            set.Add(rowIndex);
        }
    }

    public IReadOnlyList<int> Search(string query, int limit)
    {
        if (limit <= 0)
        {
            return [];
        }

        // Duplicate query tokens are removed so that a repeated word does not cost an extra
        // intersection.
        string[] queryTokens = EventTextTokenizer.Tokenize(query).Distinct(StringComparer.Ordinal).ToArray();
        if (queryTokens.Length == 0)
        {
            return [];
        }

        if (queryTokens.Length == 1)
        {
            if (!_postings.TryGetValue(queryTokens[0], out HashSet<int>? only) || only.Count == 0)
            {
                return [];
            }

            return TakeLimited(only, limit);
        }

        return SearchConjunction(queryTokens, limit);
    }

    public void Clear()
    {
        _postings.Clear();
        _postings.TrimExcess();
    }

    public void ExportTerms(List<(string Term, int[] Rows)> into)
    {
        foreach (KeyValuePair<string, HashSet<int>> pair in _postings)
        {
            into.Add((pair.Key, PostingRowOrder.Copy(pair.Value)));
        }
    }

    public void ExportTexts(List<(int Row, string Text)> into)
    {
        // Token index does not retain raw per-row text.
    }

    /// <summary>
    /// Replaces any existing posting set for the term rather than merging into it.
    /// </summary>
    public void ImportTerm(string term, int[] rows)
    {
        _postings[term] = PostingRowOrder.Restore(rows);
    }

    private IReadOnlyList<int> SearchConjunction(string[] tokens, int limit)
    {
        List<HashSet<int>> postings = new(tokens.Length);
        foreach (string token in tokens)
        {
            if (!_postings.TryGetValue(token, out HashSet<int>? set) || set.Count == 0)
            {
                return [];
            }

            postings.Add(set);
        }

        // Ascending size order means the working copy starts from the smallest set; for example,
        // sets of 3 and 50,000 rows start from 3.
        postings.Sort((a, b) => a.Count.CompareTo(b.Count));

        // The copy keeps IntersectWith from changing the stored postings.
        HashSet<int> acc = new(postings[0]);
        for (int index = 1; index < postings.Count; index++)
        {
            acc.IntersectWith(postings[index]);
            if (acc.Count == 0)
            {
                return [];
            }
        }

        return TakeLimited(acc, limit);
    }

    /// <summary>
    /// Rows come out in HashSet enumeration order, not sorted, and the walk stops as soon as limit
    /// rows are collected.
    /// </summary>
    private static IReadOnlyList<int> TakeLimited(HashSet<int> set, int limit)
    {
        List<int> rows = new(Math.Min(limit, set.Count));
        foreach (int row in set)
        {
            rows.Add(row);
            if (rows.Count >= limit)
            {
                break;
            }
        }

        return rows;
    }
}
