/*
 * Declares the service contract with its single Send operation, which uses the XML serializer for
 * its messages.
 */
using VelroLor.File.Core.Model;
using System.IO;
using System.ServiceModel;

namespace VelroLor.File.Core
{
    [ServiceContract(Namespace = "http://velrolor/fileservice")]
    [XmlSerializerFormat]
    public interface IFileService
    {
        [OperationContract]
        void Send(FolderDescriptor DestinationFolder);
    }
}
