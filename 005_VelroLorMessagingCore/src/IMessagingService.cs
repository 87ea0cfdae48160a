/*
 * Defines the service contract for sending an e-mail and checking an address, with messages
 * serialized by XmlSerializer rather than the default data-contract serializer.
 */
using System.ServiceModel;
using VelroLor.Messaging.Core.Model;

namespace VelroLor.Messaging.Core
{
    [XmlSerializerFormat]
    [ServiceContract(Namespace = "http://velrolor/messagingservice")]
    public interface IMessagingService
    {
        [OperationContract]
        void SendEmail(MailMessage MailMessage);

        [OperationContract]
        bool IsValidEmail(string email);
    }
}
