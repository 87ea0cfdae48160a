/*
 * Implements the service contract. SendEmail checks the message, merges the configured MailMerge
 * values into the body and queues it on the shared MailSenderService. IsValidEmail delegates to
 * the same sender.
 */
using VelroLor.Messaging.Core.Configuration;
using VelroLor.Messaging.Core.Implementation;
using VelroLor.Messaging.Core.Utility;
using EvtaBex.Framework.Application;
using EvtaBex.Framework.Text;
using System;
using System.Net.Mail;

namespace VelroLor.Messaging.Core
{
    public class MessagingService : IMessagingService
    {
        public void SendEmail(Model.MailMessage MailMessage)
        {
            Guard.Null(MailMessage, "MailMessage");
            try
            {
                //Merge email body
                MailMessage.Body = TextMerger.Merge(MailMessage.Body);
                //Send email
                MailSenderService.Current.Send(MailMessage);
            }
            catch (Exception e)
            {
                // Every failure is wrapped in one exception. Because Send only queues the message,
                // SMTP errors occur later and reach only the log, not this caller.
                throw new ApplicationException("Failed to send mail. See log for more information.", e);
            }
        }

        public bool IsValidEmail(string email)
        {
            return MailSenderService.Current.IsValidEmail(email);
        }
    }
}
