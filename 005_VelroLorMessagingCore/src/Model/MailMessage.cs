/*
 * Plain data objects that describe an e-mail and its attachments as received by the service.
 */
using System.Collections.Generic;

namespace VelroLor.Messaging.Core.Model
{
    public class MailMessage
    {
        public string Sender { get; set; }
        public string RecipientCsv { get; set; }
        public string ReplyToCsv { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsHtml { get; set; }
        public List<Attachment> Attachments { get; set; }

        public MailMessage()
        {
            // Starts as an empty list so CreateMailMessage can iterate it when a caller adds no
            // attachments.
            Attachments = new List<Attachment>();
        }
    }

    public class Attachment
    {
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Decoded from base64 in CreateMailMessage, where invalid text throws a FormatException.
        /// </summary>
        public string Base64Content { get; set; }
    }
}
