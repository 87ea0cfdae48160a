/*
 * Carries one file's name, its extension and its Base64-encoded content for the file service.
 */
namespace VelroLor.File.Core.Model
{
    public class FileDescriptor
    {
        public FileDescriptor() { }

        public string FileName { get; set; }

        public string FileExtension { get; set; }

        public string Content { get; set; }
    }
}
