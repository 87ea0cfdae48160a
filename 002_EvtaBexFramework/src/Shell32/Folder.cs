/*
 * Declares a COM interface whose methods return a folder's item collection and copy an item into
 * the folder, with both calls bound by dispatch ID.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Shell32
{
    /// <summary>
    /// TypeIdentifier marks this as an embedded interop type, matched to the COM type by its GUID.
    /// </summary>
    [ComImport, Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), TypeIdentifier]
    [DefaultMember("Title")]
    public interface Folder
    {
        [DispId(0x60020004)]
        [return: MarshalAs(UnmanagedType.Interface)]
        FolderItems Items();

        /// <summary>
        /// Both arguments are marshalled as VARIANTs, and the options argument may be omitted.
        /// </summary>
        [DispId(0x60020008)]
        void CopyHere([In, MarshalAs(UnmanagedType.Struct)] object vItem, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vOptions);
    }
}
