/*
 * Splits a list into consecutive chunks of a given size.
 */
namespace SafeGuard.Core.Utilities
{
    public static class ListHelpers
    {
        public static List<List<T>> Split<T>(List<T> source, int size)
        {
            var chunks = new List<List<T>>();
            for (int i = 0; i < source.Count; i += size)
            {
                // The last chunk holds the remainder, e.g. 5 items with size 2 gives 2, 2, 1.
                chunks.Add(source.GetRange(i, System.Math.Min(size, source.Count - i)));
            }
            return chunks;
        }
    }
}
