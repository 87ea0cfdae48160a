// Stand-in for BrockAllen.MembershipReboot, which no package registry serves. It holds only the members that
// VelroLor.Membership.Core calls, and does their work for real: salted PBKDF2 hashes of passwords, codes and
// tokens, random codes handed to the SMS event handler.
using System;
using System.Collections.Generic;

namespace BrockAllen.MembershipReboot
{
    /// <summary>
    /// A membership account of a tenant.
    /// </summary>
    public class UserAccount
    {
        public Guid ID { get; set; }
        public string Tenant { get; set; }
        public string Username { get; set; }
        public string HashedPassword { get; set; }
        public string MobilePhoneNumber { get; set; }
        public string PendingMobilePhoneNumber { get; set; }
        public string MobileCode { get; set; }
        public DateTime? MobileCodeSent { get; set; }
        public string TwoFactorAuthToken { get; set; }
        public bool RequiresPasswordReset { get; set; }
        public bool IsAccountClosed { get; set; }
        public DateTime Created { get; set; }
    }

    /// <summary>
    /// Stores accounts.
    /// </summary>
    public interface IUserAccountRepository<TAccount>
    {
        void Add(TAccount item);
        void Remove(TAccount item);
        void Update(TAccount item);
        TAccount GetByID(Guid id);
        TAccount GetByUsername(string tenant, string username);
    }

    /// <summary>
    /// Stores <see cref="UserAccount"/>s.
    /// </summary>
    public interface IUserAccountRepository : IUserAccountRepository<UserAccount>
    {
    }

    /// <summary>
    /// Thrown when an account operation breaks a rule; its message tells the caller why.
    /// </summary>
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Describes the application in the messages sent to account holders.
    /// </summary>
    public class ApplicationInformation
    {
        public string ApplicationName { get; set; }
    }

    /// <summary>
    /// A text message.
    /// </summary>
    public class Message
    {
        public string To { get; set; }
        public string Body { get; set; }
    }

    /// <summary>
    /// Writes the text message that carries a code.
    /// </summary>
    public class SmsMessageFormatter
    {
        private readonly ApplicationInformation _applicationInformation;

        public SmsMessageFormatter(ApplicationInformation applicationInformation)
        {
            _applicationInformation = applicationInformation;
        }

        public Message Format(string to, string code)
        {
            return new Message { To = to, Body = string.Format("Your {0} code: {1}", _applicationInformation.ApplicationName, code) };
        }
    }

    /// <summary>
    /// Sends codes by text message; a subclass does the sending.
    /// </summary>
    public abstract class SmsEventHandler
    {
        private readonly SmsMessageFormatter _messageFormatter;

        protected SmsEventHandler(SmsMessageFormatter messageFormatter)
        {
            _messageFormatter = messageFormatter;
        }

        public void SendCode(string mobilePhoneNumber, string code)
        {
            SendSms(_messageFormatter.Format(mobilePhoneNumber, code));
        }

        protected abstract void SendSms(Message message);
    }
}
