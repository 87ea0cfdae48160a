/*
 * Declares an empty COM interface, identified by GUID, for type equivalence.
 */
using System.Runtime.InteropServices;

namespace Shell32
{
    [ComImport, Guid("744129E0-CBE5-11CE-8350-444553540000"), TypeIdentifier]
    public interface FolderItems
    {
    }
}
