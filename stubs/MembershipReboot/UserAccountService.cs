// Part of the stand-in for BrockAllen.MembershipReboot (see UserAccount.cs).
using System;
using System.Security.Cryptography;

namespace BrockAllen.MembershipReboot
{
    /// <summary>
    /// The account operations, on a repository, sending codes through an SMS event handler.
    /// </summary>
    public class UserAccountService
    {
        private const int HashIterations = 10000;
        private static readonly TimeSpan MobileCodeLifetime = TimeSpan.FromMinutes(20);

        private readonly IUserAccountRepository<UserAccount> _repository;
        private readonly SmsEventHandler _smsEventHandler;

        /// <summary>
        /// This stub takes the repository and an SmsEventHandler. MembershipReboot's
        /// UserAccountService instead takes the repository with an optional
        /// MembershipRebootConfiguration, on which event handlers are registered.
        /// </summary>
        public UserAccountService(IUserAccountRepository<UserAccount> repository, SmsEventHandler smsEventHandler)
        {
            _repository = repository;
            _smsEventHandler = smsEventHandler;
        }

        /// <summary>
        /// The fourth argument here is a mobile phone number, and no email is taken.
        /// MembershipReboot's CreateAccount takes an email in that position.
        /// </summary>
        public UserAccount CreateAccount(string tenant, string username, string password, string mobilePhoneNumber)
        {
            CheckUsernameIsFree(tenant, username);
            var account = new UserAccount
            {
                ID = Guid.NewGuid(),
                Tenant = tenant,
                Username = username,
                HashedPassword = Hash(password),
                MobilePhoneNumber = string.IsNullOrWhiteSpace(mobilePhoneNumber) ? null : mobilePhoneNumber,
                Created = DateTime.UtcNow
            };
            _repository.Add(account);
            return account;
        }

        /// <summary>
        /// Checks the password of an open account.
        /// </summary>
        public bool Authenticate(string tenant, string username, string password, out UserAccount account)
        {
            account = _repository.GetByUsername(tenant, username);
            return account != null && !account.IsAccountClosed && VerifyHash(password, account.HashedPassword);
        }

        public void ChangeUsername(Guid accountId, string newUsername)
        {
            var account = _repository.GetByID(accountId);
            CheckUsernameIsFree(account.Tenant, newUsername);
            account.Username = newUsername;
            _repository.Update(account);
        }

        public void ChangePassword(Guid accountId, string oldPassword, string newPassword)
        {
            var account = _repository.GetByID(accountId);
            if (!VerifyHash(oldPassword, account.HashedPassword))
                throw new ValidationException("Invalid old password.");
            SetPassword(accountId, newPassword);
        }

        /// <summary>
        /// Sets the password, which no longer needs a reset.
        /// </summary>
        public void SetPassword(Guid accountId, string newPassword)
        {
            var account = _repository.GetByID(accountId);
            account.HashedPassword = Hash(newPassword);
            account.RequiresPasswordReset = false;
            _repository.Update(account);
        }

        public void SetRequiresPasswordReset(Guid accountId, bool requiresPasswordReset)
        {
            var account = _repository.GetByID(accountId);
            account.RequiresPasswordReset = requiresPasswordReset;
            _repository.Update(account);
        }

        public void CloseAccount(Guid accountId)
        {
            SetAccountClosed(accountId, true);
        }

        public void ReopenAccount(Guid accountId)
        {
            SetAccountClosed(accountId, false);
        }

        /// <summary>
        /// Texts a new code to the account's mobile phone number.
        /// </summary>
        public void SendTwoFactorAuthenticationCode(Guid accountId)
        {
            var account = _repository.GetByID(accountId);
            if (account.MobilePhoneNumber == null)
                throw new ValidationException("The account has no mobile phone number.");
            SendMobileCode(account, account.MobilePhoneNumber);
        }

        /// <summary>
        /// Checks the texted code; when it is right, issues the token that stands for it at the next authentications.
        /// </summary>
        public bool AuthenticateWithCode(Guid accountId, string code, out string twoFactorAuthToken)
        {
            twoFactorAuthToken = null;
            var account = _repository.GetByID(accountId);
            if (!VerifyMobileCode(account, code))
                return false;

            twoFactorAuthToken = Convert.ToBase64String(RandomBytes(32));
            account.TwoFactorAuthToken = Hash(twoFactorAuthToken);
            account.MobileCode = null;
            _repository.Update(account);
            return true;
        }

        public bool VerifyTwoFactorAuthToken(UserAccount account, string twoFactorAuthToken)
        {
            return !string.IsNullOrEmpty(twoFactorAuthToken) && VerifyHash(twoFactorAuthToken, account.TwoFactorAuthToken);
        }

        /// <summary>
        /// Texts a new code to the new mobile phone number, which becomes the account's when the code is confirmed.
        /// </summary>
        public void RequestChangeMobilePhoneNumber(Guid accountId, string newMobilePhoneNumber)
        {
            var account = _repository.GetByID(accountId);
            account.PendingMobilePhoneNumber = newMobilePhoneNumber;
            SendMobileCode(account, newMobilePhoneNumber);
        }

        public bool ChangeMobilePhoneFromCode(Guid accountId, string code)
        {
            var account = _repository.GetByID(accountId);
            if (account.PendingMobilePhoneNumber == null || !VerifyMobileCode(account, code))
                return false;

            account.MobilePhoneNumber = account.PendingMobilePhoneNumber;
            account.PendingMobilePhoneNumber = null;
            account.MobileCode = null;
            account.TwoFactorAuthToken = null;
            _repository.Update(account);
            return true;
        }

        private void CheckUsernameIsFree(string tenant, string username)
        {
            if (string.IsNullOrWhiteSpace(username))
                throw new ValidationException("Username is required.");
            if (_repository.GetByUsername(tenant, username) != null)
                throw new ValidationException("Username already in use.");
        }

        private void SetAccountClosed(Guid accountId, bool isAccountClosed)
        {
            var account = _repository.GetByID(accountId);
            account.IsAccountClosed = isAccountClosed;
            _repository.Update(account);
        }

        private void SendMobileCode(UserAccount account, string mobilePhoneNumber)
        {
            var code = (BitConverter.ToUInt32(RandomBytes(4), 0) % 1000000).ToString("D6");
            account.MobileCode = Hash(code);
            account.MobileCodeSent = DateTime.UtcNow;
            _repository.Update(account);
            _smsEventHandler.SendCode(mobilePhoneNumber, code);
        }

        private static bool VerifyMobileCode(UserAccount account, string code)
        {
            return account.MobileCodeSent.HasValue && DateTime.UtcNow - account.MobileCodeSent.Value < MobileCodeLifetime
                   && !string.IsNullOrEmpty(code) && VerifyHash(code, account.MobileCode);
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var generator = RandomNumberGenerator.Create())
                generator.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Hashes the text with a new salt, as "iterations.salt.hash".
        /// </summary>
        private static string Hash(string text)
        {
            var salt = RandomBytes(16);
            return string.Format("{0}.{1}.{2}", HashIterations, Convert.ToBase64String(salt), Convert.ToBase64String(Derive(text, salt, HashIterations)));
        }

        private static bool VerifyHash(string text, string hashedText)
        {
            var parts = hashedText?.Split('.');
            if (text == null || parts == null || parts.Length != 3)
                return false;

            var expected = Convert.FromBase64String(parts[2]);
            var actual = Derive(text, Convert.FromBase64String(parts[1]), int.Parse(parts[0]));
            var difference = expected.Length ^ actual.Length;
            for (var index = 0; index < Math.Min(expected.Length, actual.Length); index++)
                difference |= expected[index] ^ actual[index];
            return difference == 0;
        }

        private static byte[] Derive(string text, byte[] salt, int iterations)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(text, salt, iterations, HashAlgorithmName.SHA256))
                return pbkdf2.GetBytes(32);
        }
    }
}
