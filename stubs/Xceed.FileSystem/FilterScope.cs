// Stand-in for Xceed's FilterScope: the kind of item a filter applies to.
namespace Xceed.FileSystem
{
    public enum FilterScope
    {
        Folder,
    }
}
