/*
 * Stand-in for the maker's common library (Managed.Common), which no registry serves: the file
 * system helpers that the project names by using-aliases and calls no member of.
 */
namespace Managed.Common
{
    public static class Directory
    {
    }

    public static class File
    {
    }

    public static class Path
    {
    }
}
