/*
 * Holds lookup settings as public fields; Limit and Index default to -1, Prefix and Suffix to
 * empty.
 */
namespace Bookmarks
{
    public sealed class LookupOptions
    {
        public long Position;
        public char Delimiter;
        public bool IsCaseSensitive;
        public string Prefix = "";
        public int Limit = -1;
        public int Index = -1;
        public string Suffix = "";
    }
}
