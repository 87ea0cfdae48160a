/*
 * Names a target directory and the files to write into it; the constructor starts Files as an
 * empty list.
 */
using System.Collections.Generic;

namespace VelroLor.File.Core.Model
{
    public class FolderDescriptor
    {
        public FolderDescriptor()
        {
            Files = new List<FileDescriptor>();
        }

        public string Path { get; set; }

        public List<FileDescriptor> Files { get; set; }
    }
}
