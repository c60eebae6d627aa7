/*
 * Converts a posting set to an array for export and back for import. The array follows the set's
 * enumeration order, not sorted order, and Restore drops duplicate rows.
 */
namespace SelroRo.Storage;

internal static class PostingRowOrder
{
    public static int[] Copy(HashSet<int> rows)
    {
        var result = new int[rows.Count];
        int index = 0;
        foreach (int row in rows)
        {
            result[index++] = row;
        }

        return result;
    }

    public static HashSet<int> Restore(int[] rows)
    {
        var result = new HashSet<int>(rows.Length);
        for (int index = 0; index < rows.Length; index++)
        {
            result.Add(rows[index]);
        }

        return result;
    }
}
