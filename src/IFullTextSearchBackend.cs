namespace SelroRo.Storage;

/// <summary>
/// Pluggable inverted index for event text. Default is token -> posting set (AND across query tokens).
/// </summary>
internal interface IFullTextSearchBackend
{
    /// <summary>
    /// Adding a row only grows postings; a re-indexed row keeps its earlier tokens too.
    /// </summary>
    void Index(int rowIndex, string text);

    IReadOnlyList<int> Search(string query, int limit);

    void Clear();

    void ExportTerms(List<(string Term, int[] Rows)> into);

    /// <summary>
    /// Backends that keep no raw text may add nothing here.
    /// </summary>
    void ExportTexts(List<(int Row, string Text)> into);

    /// <summary>
    /// Sets or replaces the full posting list for one term.
    /// </summary>
    void ImportTerm(string term, int[] rows);
}
