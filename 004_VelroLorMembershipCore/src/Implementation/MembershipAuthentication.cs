/*
 * Runs account operations per tenant through one repository, built from the configured connection
 * string, and a UserAccountService that shares that repository and holds a TwilioSmsEventHandler
 * for sending codes. Public methods report their result as an AuthenticationStatus or a subclass.
 * A lookup by tenant and username that finds nothing gives "Account not found.", and a
 * ValidationException from the service becomes a failing status carrying its message; any other
 * exception reaches the caller. Password rules come from Settings.Instance and are checked here
 * before the service is called. The token returned by ConfirmTwoFactorAuthenticationCode is the
 * value that Login later passes to VerifyTwoFactorAuthToken.
 */
using BrockAllen.MembershipReboot;
using VelroLor.Membership.Core.Configuration;
using VelroLor.Membership.Core.Model;
using VelroLor.Membership.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelroLor.Membership.Core.Implementation
{
    /// <summary>
    /// The membership operations behind the Authentication service: accounts per tenant in the membership database,
    /// passwords kept to the configured rules, codes texted through Twilio.
    /// </summary>
    public class MembershipAuthentication
    {
        #region Declarations and Constructor

        private const string AccountNotFound = "Account not found.";
        private const string InvalidCode = "Invalid or expired code.";

        private readonly IMembershipUserAccountRepository _repository;
        private readonly UserAccountService _userAccountService;

        /// <summary>
        /// Reads Settings.Instance, so construction throws while a required setting is missing; the
        /// same repository object serves both direct lookups and the service.
        /// </summary>
        public MembershipAuthentication()
        {
            _repository = new MembershipUserAccountRepository(Settings.Instance.ConnectionString);
            var applicationInformation = new ApplicationInformation { ApplicationName = Settings.Instance.ApplicationName };
            _userAccountService = new UserAccountService(_repository, new TwilioSmsEventHandler(applicationInformation));
        }

        #endregion

        #region Account Operations

        public AuthenticationStatus Register(string tenant, string username, string password, string phoneNumber, bool requiresPasswordReset)
        {
            // A password that breaks a rule is rejected before anything is written.
            var passwordError = CheckPasswordRules(password);
            if (passwordError != null)
                return Fail<AuthenticationStatus>(passwordError);

            try
            {
                var account = _userAccountService.CreateAccount(tenant, username, password, phoneNumber);
                // This runs as a second call after the account exists. If it throws a
                // ValidationException, the result reports failure even though the account was
                // created.
                if (requiresPasswordReset)
                    _userAccountService.SetRequiresPasswordReset(account.ID, true);
            }
            catch (ValidationException exception)
            {
                return Fail<AuthenticationStatus>(exception.Message);
            }

            return Succeed("Account registered.");
        }

        public AuthenticationDetail Login(string tenant, string username, string password, string twoFactorToken)
        {
            if (!_userAccountService.Authenticate(tenant, username, password, out var account))
                return Fail<AuthenticationDetail>("Invalid username or password, or the account is closed.");

            // Only accounts with a mobile phone number need the token; for the rest it is ignored.
            // A missing or wrong token sets RequiresTwoFactorAuthentication, which lets the caller
            // tell this case apart from a wrong password.
            if (account.MobilePhoneNumber != null && !_userAccountService.VerifyTwoFactorAuthToken(account, twoFactorToken))
            {
                var detail = Fail<AuthenticationDetail>("A two-factor authentication code is required.");
                detail.RequiresTwoFactorAuthentication = true;
                return detail;
            }

            return Detail(account);
        }

        public AuthenticationStatus ChangeUsername(string tenant, string oldUsername, string newUsername)
        {
            // The account is found by its old username.
            return WithAccount(tenant, oldUsername, account => _userAccountService.ChangeUsername(account.ID, newUsername), "Username changed.");
        }

        public AuthenticationStatus ChangePassword(string tenant, string username, string oldPassword, string newPassword)
        {
            // Only the new password is checked against the rules; the old one is passed to the
            // service unchecked.
            var passwordError = CheckPasswordRules(newPassword);
            if (passwordError != null)
                return Fail<AuthenticationStatus>(passwordError);

            return WithAccount(tenant, username, account => _userAccountService.ChangePassword(account.ID, oldPassword, newPassword), "Password changed.");
        }

        public AuthenticationStatus SetPassword(string tenant, string username, string password, bool requiresPasswordReset)
        {
            var passwordError = CheckPasswordRules(password);
            if (passwordError != null)
                return Fail<AuthenticationStatus>(passwordError);

            // No old password is needed here. A ValidationException from the reset call gives a
            // failing status after the password has already been set.
            return WithAccount(tenant, username, account =>
            {
                _userAccountService.SetPassword(account.ID, password);
                if (requiresPasswordReset)
                    _userAccountService.SetRequiresPasswordReset(account.ID, true);
            }, "Password set.");
        }

        public AuthenticationDetail GetDetail(string tenant, string username)
        {
            var account = _repository.GetByUsername(tenant, username);
            // A closed account is still returned with Success true; IsAccountClosed carries its
            // state.
            return account == null ? Fail<AuthenticationDetail>(AccountNotFound) : Detail(account);
        }

        public AuthenticationStatus Close(string tenant, string username)
        {
            return WithAccount(tenant, username, account => _userAccountService.CloseAccount(account.ID), "Account closed.");
        }

        public AuthenticationStatus Reopen(string tenant, string username)
        {
            return WithAccount(tenant, username, account => _userAccountService.ReopenAccount(account.ID), "Account reopened.");
        }

        public AuthenticationStatus ClearAll(string tenant)
        {
            // ToList takes the whole list before any removal, so the loop does not remove items
            // from the sequence it is reading. A tenant with no accounts gives "0 accounts
            // removed."
            var accounts = _repository.GetAllByTenant(tenant).ToList();
            foreach (var account in accounts)
                _repository.Remove(account);

            return Succeed(string.Format("{0} accounts removed.", accounts.Count));
        }

        public PasswordConfiguration GetPasswordConfiguration()
        {
            // Built fresh from Settings.Instance on each call, which includes each password check.
            return new PasswordConfiguration
            {
                MinimumLength = Settings.Instance.PasswordMinimumLength,
                RequireDigit = Settings.Instance.PasswordRequireDigit,
                RequireUppercase = Settings.Instance.PasswordRequireUppercase
            };
        }

        public List<string> GetTenants()
        {
            return _repository.GetTenants();
        }

        #endregion

        #region Mobile Phone Operations

        public AuthenticationStatus SendTwoFactorAuthenticationCode(string tenant, string username)
        {
            return WithAccount(tenant, username, account => _userAccountService.SendTwoFactorAuthenticationCode(account.ID), "Code sent.");
        }

        public TwoFactorAuthenticationStatus ConfirmTwoFactorAuthenticationCode(string tenant, string username, string code)
        {
            var account = _repository.GetByUsername(tenant, username);
            if (account == null)
                return Fail<TwoFactorAuthenticationStatus>(AccountNotFound);

            // The token is only set when the code is accepted.
            if (!_userAccountService.AuthenticateWithCode(account.ID, code, out var token))
                return Fail<TwoFactorAuthenticationStatus>(InvalidCode);

            return new TwoFactorAuthenticationStatus { Success = true, Message = "Code confirmed.", Token = token };
        }

        public AuthenticationStatus ChangeMobilePhoneRequest(string tenant, string username, string newPhoneNumber)
        {
            // A blank number is rejected before the lookup, so it gives this message even when the
            // account does not exist.
            if (string.IsNullOrWhiteSpace(newPhoneNumber))
                return Fail<AuthenticationStatus>("A mobile phone number is required.");

            return WithAccount(tenant, username, account => _userAccountService.RequestChangeMobilePhoneNumber(account.ID, newPhoneNumber), "Code sent.");
        }

        public AuthenticationStatus ChangeMobilePhoneConfirmCode(string tenant, string username, string code)
        {
            var account = _repository.GetByUsername(tenant, username);
            if (account == null)
                return Fail<AuthenticationStatus>(AccountNotFound);

            // This call is not wrapped in the ValidationException handling that WithAccount gives,
            // so such an exception reaches the caller.
            return _userAccountService.ChangeMobilePhoneFromCode(account.ID, code) ? Succeed("Mobile phone number changed.") : Fail<AuthenticationStatus>(InvalidCode);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs the operation on the account; a missing account or a broken rule gives a failing status.
        /// </summary>
        private AuthenticationStatus WithAccount(string tenant, string username, Action<UserAccount> operation, string successMessage)
        {
            var account = _repository.GetByUsername(tenant, username);
            if (account == null)
                return Fail<AuthenticationStatus>(AccountNotFound);

            try
            {
                // The success message is returned only when the operation completes without
                // throwing.
                operation(account);
            }
            catch (ValidationException exception)
            {
                return Fail<AuthenticationStatus>(exception.Message);
            }

            return Succeed(successMessage);
        }

        /// <summary>
        /// Checks the password against the configured rules.
        /// </summary>
        /// <returns>Null when the password keeps the rules; otherwise the rule it breaks.</returns>
        private string CheckPasswordRules(string password)
        {
            var configuration = GetPasswordConfiguration();
            // The rules are tried in order and only the first broken one is reported. With minimum
            // 8 and both flags set, "abc" gives the length message, "abcdefgh" the digit message,
            // "abcdefg1" the uppercase message, and "Abcdefg1" gives null. A null password always
            // gets the length message, even when the minimum is 0.
            if (password == null || password.Length < configuration.MinimumLength)
                return string.Format("Password must be at least {0} characters long.", configuration.MinimumLength);
            if (configuration.RequireDigit && !password.Any(char.IsDigit))
                return "Password must contain a digit.";
            if (configuration.RequireUppercase && !password.Any(char.IsUpper))
                return "Password must contain an uppercase letter.";
            return null;
        }

        private static AuthenticationDetail Detail(UserAccount account)
        {
            // Message is left null on this success path.
            return new AuthenticationDetail
            {
                Success = true,
                AccountId = account.ID,
                Tenant = account.Tenant,
                Username = account.Username,
                MobilePhoneNumber = account.MobilePhoneNumber,
                RequiresPasswordReset = account.RequiresPasswordReset,
                IsAccountClosed = account.IsAccountClosed
            };
        }

        private static AuthenticationStatus Succeed(string message)
        {
            return new AuthenticationStatus { Success = true, Message = message };
        }

        /// <summary>
        /// The new() constraint lets one helper build any status subclass. Subclass fields keep
        /// their defaults, so Token is null and AccountId is Guid.Empty.
        /// </summary>
        private static T Fail<T>(string message) where T : AuthenticationStatus, new()
        {
            return new T { Success = false, Message = message };
        }

        #endregion
    }
}
