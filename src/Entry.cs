/*
 * Holds a file's hash string, its size in bytes and its path.
 */
namespace AldeNor
{
    internal class Entry
    {
        public string Sha;
        public long Size;
        public string Path;
    }
}
