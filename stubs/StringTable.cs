// Stand-in for the product's string table, whose texts are hidden and not part of this source.
// GetString(id) returns a marker naming the id, "[" + id + "]", and nothing else.
namespace ArchiveTools
{
    public static class StringTable
    {
        public static string GetString(int id)
        {
            return "[" + id + "]";
        }
    }
}
