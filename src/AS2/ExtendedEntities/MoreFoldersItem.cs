/*
 * Holds a folder path, a name and an integer position as a plain settable record.
 */
namespace AS2.ExtendedEntities
{
    public class MoreFoldersItem
    {
        public string Path { get; set; }

        public string Name { get; set; }

        public int Position { get; set; }
    }
}
