/*
 * Checks that FileService.Send decodes each base64 file of a FolderDescriptor and writes it under
 * the descriptor's Path, writes nothing while Settings.Current.Enabled is false, and throws an
 * ApplicationException naming the path it could not write. Each test instance makes its own
 * uniquely named temp folder, which Dispose deletes together with its contents.
 */
using System;
using System.IO;
using System.Text;
using VelroLor.File.Core;
using VelroLor.File.Core.Configuration;
using VelroLor.File.Core.Model;
using Xunit;

namespace Backend.Tests
{
    public class FileServiceTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "files-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        internal static FolderDescriptor Folder(string path)
        {
            var folder = new FolderDescriptor { Path = path };
            // One extension has no dot and the other starts with one. The asserts expect
            // report.txt and logo.png, so Send must produce a single dot in both cases.
            folder.Files.Add(new FileDescriptor { FileName = "report", FileExtension = "txt", Content = Convert.ToBase64String(Encoding.UTF8.GetBytes("quarterly report")) });
            folder.Files.Add(new FileDescriptor { FileName = "logo", FileExtension = ".png", Content = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) });
            return folder;
        }

        [Fact]
        public void Send_WritesEveryFileOfTheFolder()
        {
            new FileService().Send(Folder(_folder));

            Assert.Equal("quarterly report", File.ReadAllText(Path.Combine(_folder, "report.txt")));
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(Path.Combine(_folder, "logo.png")));
        }

        [Fact]
        public void Send_WritesNothingWhenDisabled()
        {
            // Enabled is a shared setting, so finally restores it even if Send throws.
            Settings.Current.Enabled = false;
            try
            {
                new FileService().Send(Folder(_folder));
            }
            finally
            {
                Settings.Current.Enabled = true;
            }

            Assert.Empty(Directory.GetFiles(_folder));
        }

        [Fact]
        public void Send_FailsNamingTheFileItCouldNotWrite()
        {
            // The missing subfolder is never created, so writing into it fails, and the message
            // must give the full path of report.txt.
            var missingFolder = Path.Combine(_folder, "missing");

            var exception = Assert.Throws<ApplicationException>(() => new FileService().Send(Folder(missingFolder)));
            Assert.Contains(Path.Combine(missingFolder, "report.txt"), exception.Message);
        }
    }
}
