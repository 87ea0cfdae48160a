/*
 * Exposes the file service operation, which decodes the Base64 content of each file in a received
 * folder descriptor and writes it to disk, unless the Enabled setting is off.
 */
using VelroLor.File.Core.Configuration;
using VelroLor.File.Core.Utility;
using VelroLor.File.Core.Model;
using System;
using System.IO;
using System.ServiceModel;

namespace VelroLor.File.Core
{
    [ServiceBehavior]
    public class FileService : IFileService
    {
        public void Send(FolderDescriptor DestinationFolder)
        {
            // When the service is disabled, the call returns without writing anything and without
            // signalling this to the caller.
            if (!Settings.Current.Enabled)
            {
                return;
            }

            string fullPath = null;
            try
            {
                foreach (var file in DestinationFolder.Files)
                {
                    // ChangeExtension replaces any extension already on FileName, so "report.txt"
                    // with extension "pdf" becomes "report.pdf" under Path.
                    fullPath = Path.Combine(DestinationFolder.Path, Path.ChangeExtension(file.FileName, file.FileExtension));
                    System.IO.File.WriteAllBytes(fullPath, Convert.FromBase64String(file.Content));
                }

            }
            catch (Exception ex)
            {
                // fullPath holds the last path built, so the message names the failing file, or is
                // empty if nothing was built yet; earlier files remain written.
                var message = $"Failed to write file '{fullPath}'.";
                ALDENORLogger.LogException(message, ex);
                throw new ApplicationException(message, ex);
            }
        }
    }
}
