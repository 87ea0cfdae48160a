using VelroLor.Membership.Core.Implementation;
using VelroLor.Membership.Core.Interface;
using VelroLor.Membership.Core.Model;
using VelroLor.Membership.Core.Utility;
using System;
using System.Collections.Generic;

namespace VelroLor.Membership.Core.Service
{

    /// <summary>
    /// A class that implements the IAuthentication interface
    /// Note the [ServiceBehavior(Namespace = "http://velrolor/membershipservice")] specifies the namespace for all messages being part of the service contract
    /// </summary>
    [System.ServiceModel.ServiceBehavior(Namespace = "http://velrolor/membershipservice")]
    public class Authentication : IAuthentication
    {
        #region Declarations and Constructor

        /// <summary>
        /// Every operation delegates to this instance. It is publicly settable, so it can be
        /// replaced after construction.
        /// </summary>
        public MembershipAuthentication MembershipAuthentication { get; set; }

        /// <summary>
        /// By default WCF creates service instances through this parameterless constructor, so each
        /// service instance gets its own MembershipAuthentication.
        /// </summary>
        public Authentication()
        {
            MembershipAuthentication = new MembershipAuthentication();
        }

        #endregion

        #region IAuthentication Implementations

        /// <summary>
        /// Register a new account within the Membership database
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <param name="Password"></param>
        /// <param name="PhoneNumber"></param>
        /// <param name="RequiresPasswordReset"></param>
        /// <returns></returns>
        public AuthenticationStatus Register(string Tenant, string Username, string Password, string PhoneNumber, bool RequiresPasswordReset)
        {
            try
            {
                // The status is returned unchanged. Only thrown exceptions are intercepted.
                return MembershipAuthentication.Register(Tenant, Username, Password, PhoneNumber, RequiresPasswordReset);
            }
            catch (Exception ex)
            {
                // The password is left out of this message because the message is both logged and
                // carried by the thrown exception. Tenant, username, phone number and the reset
                // flag are included.
                string message = $"Failed to register account. Tenant: {Tenant}, Username: {Username}, PhoneNumber: {PhoneNumber}, RequiresPasswordReset: {RequiresPasswordReset}";
                // The original exception is kept as InnerException. The logger writes the
                // innermost message, so the log shows the root failure while this context text
                // stays in the exception.
                var exception = new ApplicationException(message, ex);
                ALDENORLogger.LogException(exception);
                // This throws a new exception, so its stack trace starts here and the original
                // trace survives only in InnerException. WCF turns it into a general fault for the
                // client unless exception details are included in faults.
                throw exception;
            }
        }

        /// <summary>
        /// Check account credentials. If OK, will return an authentication token of the account(to be used for subsequent service calls.
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <param name="Password"></param>
        /// <returns></returns>
        public AuthenticationDetail Login(string Tenant, string Username, string Password, string twoFactorToken)
        {
            try
            {
                return MembershipAuthentication.Login(Tenant, Username, Password, twoFactorToken);
            }
            catch (Exception ex)
            {
                // Neither the password nor the two-factor token goes into the message.
                string message = $"Failed to login. Tenant: {Tenant}, Username: {Username}";
                var exception = new ApplicationException(message, ex);
                ALDENORLogger.LogException(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Change the username of an existing account
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="OldUsername"></param>
        /// <param name="NewUsername"></param>
        /// <returns></returns>
        public AuthenticationStatus ChangeUsername(string Tenant, string OldUsername, string NewUsername)
        {
            try
            {
                return MembershipAuthentication.ChangeUsername(Tenant, OldUsername, NewUsername);
            }
            catch (Exception ex)
            {
                string message = $"Failed to change username. Tenant: {Tenant}, OldUsername: {OldUsername}, NewUsername: {NewUsername}";
                var exception = new ApplicationException(message, ex);
                ALDENORLogger.LogException(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Change the password of an account
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <param name="OldPassword"></param>
        /// <param name="NewPassword"></param>
        /// <returns></returns>
        public AuthenticationStatus ChangePassword(string Tenant, string Username, string OldPassword, string NewPassword)
        {
            try
            {
                return MembershipAuthentication.ChangePassword(Tenant, Username, OldPassword, NewPassword);
            }
            catch (Exception ex)
            {
                // Both passwords are kept out of the message.
                string message = $"Failed to change password. Tenant: {Tenant}, Username: {Username}";
                var exception = new ApplicationException(message, ex);
                ALDENORLogger.LogException(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Set a password of an account
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <param name="Password"></param>
        /// <returns></returns>
        public AuthenticationStatus SetPassword(string Tenant, string Username, string Password, bool RequiresPasswordReset)
        {
            try
            {
                return MembershipAuthentication.SetPassword(Tenant, Username, Password, RequiresPasswordReset);
            }
            catch (Exception ex)
            {
                // The password is kept out, and only the reset flag is recorded.
                string message = $"Failed to set password. Tenant: {Tenant}, Username: {Username}, RequiresPasswordReset: {RequiresPasswordReset}";
                var exception = new ApplicationException(message, ex);
                ALDENORLogger.LogException(exception);
                throw exception;
            }
        }
		
        /// <summary>
        /// Get account's details
        /// </summary>
        /// <param name="Username"></param>
        /// <returns></returns>
        public AuthenticationDetail GetDetail(string Tenant, string Username)
        {
            try
            {
                return MembershipAuthentication.GetDetail(Tenant, Username);
            }
            catch (Exception ex)
            {
                string message = $"Failed to get account details. Tenant: {Tenant}, Username: {Username}";
                var exception = new ApplicationException(message, ex);
                ALDENORLogger.LogException(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Close an account and prevent it from login. The account can be reopen at a later point
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <returns></returns>
        public AuthenticationStatus Close(string Tenant, string Username)
        {
            try
            {
                return MembershipAuthentication.Close(Tenant, Username);
            }
            catch (Exception ex)
            {
                string message = $"Failed to close account. Tenant: {Tenant}, Username: {Username}";
                var exception = new ApplicationException(message, ex);
                ALDENORLogger.LogException(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Reopen a closed account so it can login again
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <returns></returns>
        public AuthenticationStatus Reopen(string Tenant, string Username)
        {
            try
            {
                return MembershipAuthentication.Reopen(Tenant, Username);
            }
            catch (Exception ex)
            {
                string message = $"Failed to reopen account. Tenant: {Tenant}, Username: {Username}";
                var exception = new ApplicationException(message, ex);
                ALDENORLogger.LogException(exception);
                throw exception;
            }
        }

        /// <summary>
        /// Send a text message to the account's mobile number with a confirmation code for 2FA
        /// </summary>
        /// <param name="Username"></param>
        /// <returns></returns>
        public AuthenticationStatus SendTwoFactorAuthenticationCode(string Tenant, string Username)
        {
            // This method and the three phone and two-factor operations below have no try/catch.
            // Their exceptions reach WCF unwrapped and are not logged by this class.
            return MembershipAuthentication.SendTwoFactorAuthenticationCode(Tenant, Username);
        }

        /// <summary>
        /// Validate the confirmation code sent via text message and confirm it
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <param name="Code"></param>
        /// <returns></returns>
        public TwoFactorAuthenticationStatus ConfirmTwoFactorAuthenticationCode(string Tenant, string Username, string Code)
        {
            return MembershipAuthentication.ConfirmTwoFactorAuthenticationCode(Tenant, Username, Code);
        }

        /// <summary>
        /// Send a text message to the new phone number with the confirmation code
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <param name="NewPhoneNumber"></param>
        /// <returns></returns>
        public AuthenticationStatus ChangeMobilePhoneRequest(string Tenant, string Username, string NewPhoneNumber)
        {
            return MembershipAuthentication.ChangeMobilePhoneRequest(Tenant, Username, NewPhoneNumber);
        }

        /// <summary>
        /// Validate the confirmation code that sent in the text message to the new mobile number
        /// And then change it
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <param name="Code"></param>
        /// <returns></returns>
        public AuthenticationStatus ChangeMobilePhoneConfirmCode(string Tenant, string Username, string Code)
        {
            return MembershipAuthentication.ChangeMobilePhoneConfirmCode(Tenant, Username, Code);
        }

        /// <summary>
        /// The interface describes this as clearing all accounts. Tenant is the only scope passed
        /// down and the only value put in the failure message.
        /// </summary>
        public AuthenticationStatus ClearAll(string Tenant)
        {
            try
            {
                return MembershipAuthentication.ClearAll(Tenant);
            }
            catch (Exception ex)
            {
                string message = $"Failed to clear users. Tenant: {Tenant}";
                var exception = new ApplicationException(message, ex);
                ALDENORLogger.LogException(exception);
                throw exception;
            }

        }

        public PasswordConfiguration GetPasswordConfiguration()
        {
            try
            {
                return MembershipAuthentication.GetPasswordConfiguration();
            }
            catch (Exception ex)
            {
                // This takes no arguments, so the message has no context values. The cause is only
                // in InnerException and the log.
                var exception = new ApplicationException("Failed to get password configuration.", ex);
                ALDENORLogger.LogException(exception);
                throw exception;
            }
        }


        public List<string> GetTenants()
        {
            try
            {
                // With no tenant argument, a failure here is logged with a fixed message.
                return MembershipAuthentication.GetTenants();
            }
            catch (Exception ex)
            {
                var exception = new ApplicationException("Failed to get tenants.", ex);
                ALDENORLogger.LogException(exception);
                throw exception;
            }
        }

        #endregion



    }
}
