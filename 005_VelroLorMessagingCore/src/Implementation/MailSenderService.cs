/*
 * Turns model messages into System.Net.Mail messages and sends them one at a time through a single
 * shared SmtpClient. Send validates and converts the message, then enqueues it under a lock on the
 * queue. If nothing is in flight, Send starts sending it. When each send finishes, the completion
 * handler logs the outcome, disposes the head message and either starts the next queued one or
 * clears the sending flag. The message at the head of the queue is always the one currently being
 * sent.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Mail;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelroLor.Messaging.Core.Configuration;
using VelroLor.Messaging.Core.Utility;

namespace VelroLor.Messaging.Core.Implementation
{
    public class MailSenderService : IDisposable
    {
        #region Fields

        /// <summary>
        /// Guards the lazy creation of the singleton so concurrent first callers share one
        /// instance.
        /// </summary>
        private static readonly object _currentLock = new object();
        private static MailSenderService _mailSenderService;
        /// <summary>
        /// Configured once from Settings and used by every send, which is why sends are serialized
        /// through the queue.
        /// </summary>
        private readonly SmtpClient _smtpClient;
        /// <summary>
        /// Holds the in-flight message at its head, followed by waiting ones. Every read and write
        /// happens under lock(_mailQueue).
        /// </summary>
        private readonly Queue<MailMessage> _mailQueue;
        /// <summary>
        /// True from the moment a send starts until the completion handler finds the queue empty.
        /// Send and the completion handler change it under the same lock.
        /// </summary>
        private bool _isSending;

        #endregion

        #region Properties

        public static MailSenderService Current
        {
            get
            {
                lock (_currentLock)
                {
                    return _mailSenderService ?? (_mailSenderService = new MailSenderService());
                }
            }
        }

        #endregion

        #region Construction and Initialization

        private MailSenderService()
        {
            _smtpClient = new SmtpClient(Settings.Current.SmtpServerUrl)
            {
                EnableSsl = Settings.Current.SmtpUseSsl
            };
            if (Settings.Current.SmtpPort != null) _smtpClient.Port = Settings.Current.SmtpPort.Value;
            // Credentials are set only when both the user id and the password are non-empty;
            // otherwise the client keeps its default credentials.
            if (!string.IsNullOrEmpty(Settings.Current.SmtpUserId) && !string.IsNullOrEmpty(Settings.Current.SmtpPassword))
                _smtpClient.Credentials = new NetworkCredential(Settings.Current.SmtpUserId, Settings.Current.SmtpPassword);
            _mailQueue = new Queue<MailMessage>();
            _isSending = false;
        }

        #endregion

        #region Public methods

        public void Send(Model.MailMessage mailMessage)
        {
            try
            {
                // Conversion runs before the lock, so a missing sender, bad base64 or unknown
                // extension throws before anything is queued.
                var systemMailMessage = CreateMailMessage(mailMessage);
                lock (_mailQueue)
                {
                    _mailQueue.Enqueue(systemMailMessage);
                    // When the flag is false the queue was empty before this enqueue, so the new
                    // message is the head, matching what the completion handler will dequeue.
                    if (!_isSending)
                    {
                        // SendAsync only schedules the work, so holding the lock here does not
                        // block on the network. The continuation later takes the same lock.
                        SendAsync(systemMailMessage);
                        _isSending = true;
                    }
                }
            }
            catch (Exception exception)
            {
                ALDENORLogger.LogException("Sending Mail Message threw an exception:", exception);
                throw;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The sender falls back to the configured SenderAddress. The recipient and reply-to
        /// strings are passed to System.Net.Mail's constructor and its ReplyToList.Add, both of
        /// which take comma-separated addresses.
        /// </summary>
        private static MailMessage CreateMailMessage(Model.MailMessage mailMessage)
        {
            //Validate message
            string sender = mailMessage.Sender;
            if (string.IsNullOrEmpty(sender))
            {
                if (string.IsNullOrEmpty(Settings.Current.SenderAddress))
                    throw new ApplicationException("Sender's e-mail address is missing. It must be specified in either the " +
                                                   "config file or the MailMessage entity.");
                sender = Settings.Current.SenderAddress;
            }

            var systemMailMessage = new MailMessage(sender, mailMessage.RecipientCsv, mailMessage.Subject, mailMessage.Body)
            {
                IsBodyHtml = mailMessage.IsHtml
            };
            if (!string.IsNullOrEmpty(mailMessage.ReplyToCsv))
                systemMailMessage.ReplyToList.Add(mailMessage.ReplyToCsv);

            foreach (var messageAttachment in mailMessage.Attachments)
            {
                // The decoded bytes live in a MemoryStream owned by the attachment. The stream is
                // released when the completion handler disposes the message.
                var attachment = new Attachment(new MemoryStream(Convert.FromBase64String(messageAttachment.Base64Content)),
                    messageAttachment.DisplayName, GetMediaType(messageAttachment.FileExtension));
                attachment.ContentDisposition.FileName = messageAttachment.FileName;
                systemMailMessage.Attachments.Add(attachment);
            }

            return systemMailMessage;
        }

        private void SendAsync(MailMessage systemMailMessage)
        {
            try
            {
                // Sent on the thread pool: Mono's SmtpClient.SendAsync refuses a new send until its own
                // SendCompleted has returned, so the next queued message could not be started from there.
                var state = Tuple.Create(systemMailMessage, DateTime.Now);
                // The continuation runs whether the send succeeds or faults. On a fault,
                // task.Exception is an AggregateException and its inner exception is passed on as
                // the error; on success the error is null. The state carries the message and its
                // start time.
                Task.Run(() => _smtpClient.Send(systemMailMessage)).ContinueWith(task =>
                    SmtpClientSendCompleted(_smtpClient, new AsyncCompletedEventArgs(task.Exception?.InnerException, false, state)));
            }
            catch (Exception exception)
            {
                // The password is written as a fixed mask, so the log shows the other connection
                // settings without it.
                ALDENORLogger.LogException(string.Format(
                    "Error sending e-mail [SendAsync method]. {7}" +
                    "\nSmtpServerUrl = {0}" +
                    "\nSmtpPort = {1}" +
                    "\nSmtpUserId = {2}" +
                    "\nSmtpPassword = {3}" +
                    "\nSmtpUseSsl = {4}" +
                    "\nSender = {5}" +
                    "\nRecipients = {6}.",
                    Settings.Current.SmtpServerUrl, Settings.Current.SmtpPort, Settings.Current.SmtpUserId,
                    "******", Settings.Current.SmtpUseSsl, systemMailMessage.Sender, systemMailMessage.To,
                    exception.Message),
                    exception);
                throw;
            }
        }

        private void SmtpClientSendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            var state = (Tuple<MailMessage, DateTime>)e.UserState;
            if (e.Error == null)
            {
                // Duration comes from the start time in the state. For example, a send started at
                // 10:00:00.0 and completed at 10:00:03.5 logs 3.5 seconds.
                ALDENORLogger.LogInformation("Sending e-mail took {0} seconds.", (DateTime.Now - state.Item2).TotalSeconds);
            }
            else
            {
                ALDENORLogger.LogException(string.Format(
                    "Error sending e-mail [SmtpClientSendCompleted method].\nSmtpServerUrl = {0}" +
                    "\nSmtpPort = {1}" +
                    "\nSmtpUserId = {2}" +
                    "\nSmtpPassword = {3}" +
                    "\nSmtpUseSsl = {4}" +
                    "\nSender = {5}" +
                    "\nRecipients = {6}.",
                    Settings.Current.SmtpServerUrl, Settings.Current.SmtpPort, Settings.Current.SmtpUserId,
                    "******", Settings.Current.SmtpUseSsl, state.Item1.Sender, state.Item1.To),
                    e.Error);
            }

            lock (_mailQueue)
            {
                // Removes and disposes the message that just finished. This happens whether or not
                // it failed, so a failed message is logged but not retried.
                _mailQueue.Dequeue().Dispose();

                if (_mailQueue.Any())
                {
                    // Peek keeps the next message at the head until its own completion dequeues
                    // it.
                    SendAsync(_mailQueue.Peek());
                    return;
                }
                _isSending = false;
            }
        }

        private static string GetMediaType(string fileExtension)
        {
            // The match is case-sensitive and expects no leading dot, so "PDF" or ".pdf" falls
            // through to the exception and the whole message is rejected.
            switch (fileExtension)
            {
                case "pdf":
                    return "application/pdf";
                case "doc":
                case "docx":
                    return "application/msword";
                case "xlsx":
                    return "application/msexcel";
                case "txt":
                    return "text/plain";
                case "rtf":
                    return "text/richtext";
                case "xml":
                    return "text/xml";
                case "gif":
                    return "image/gif";
                case "jpg":
                    return "image/jpeg";
                case "tiff":
                    return "image/tiff";
                default:
                    throw new ApplicationException(string.Format("Unknown file extension '{0}'", fileExtension));
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Releases the shared SmtpClient.
            if (_smtpClient != null)
                _smtpClient.Dispose();
        }

        #endregion

        #region Validation

        /// <summary>
        /// Validity is whatever the MailAddress constructor accepts after commas are followed by a
        /// space. Any exception, including the NullReferenceException from a null email, yields
        /// false.
        /// </summary>
        public bool IsValidEmail(string email)
        {
            try
            {
                new MailAddress(email.Replace(",", ", "));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
