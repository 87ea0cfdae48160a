using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using BrockAllen.MembershipReboot;
using VelroLor.Membership.Core.Model;

namespace VelroLor.Membership.Core.Interface
{
    /// <summary>
    /// A service interface that encapsluates the functions of BrockAllen
    /// </summary>
    [ServiceContract(Namespace = "http://velrolor/membershipservice")]
    [XmlSerializerFormat]
    public interface IAuthentication
    {
        #region Register

        /// <summary>
        /// Creates an account
        /// </summary>
        /// <param name=Username></param>
        /// <param name=Password></param>
        /// <param name=PhoneNumber></param>
        /// <param name=RequiresPasswordReset></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationStatus Register(string Tenant, string Username, string Password, string phoneNumber, bool RequiresPasswordReset);
        #endregion

        #region Login

        /// <summary>
        /// Authenticates an account
        /// </summary>
        /// <param name=Username>email</param>
        /// <param name=password></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationDetail Login(string Tenant, string Username, string Password, string twoFactorToken);
        #endregion

        #region ChangeUsername
        /// <summary>
        /// Change an existing username
        /// </summary>
        /// <param name=OldUsername></param>
        /// <param name=NewUsername></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationStatus ChangeUsername(string Tenant, string OldUsername, string NewUsername);
        #endregion

        #region ChangePassword
        /// <summary>
        /// Change an existing password
        /// </summary>
        /// <param name=Username></param>
        /// <param name=oldPassword></param>
        /// <param name=newPassowrd></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationStatus ChangePassword(string Tenant, string Username, string OldPassword, string NewPassword);
        /// <summary>
        /// Sets an account's password
        /// </summary>
        /// <param name=Username></param>
        /// <param name=password></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationStatus SetPassword(string Tenant, string Username, string Password, bool RequiresPasswordReset);
        #endregion
        /// <summary>
        /// Get account details
        /// </summary>
        /// <param name="Username"></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationDetail GetDetail(string Tenant, string Username);


        /// <summary>
        /// Close an account and prevent it from login. The account can be reopen at a later point
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationStatus Close(string Tenant, string Username);

        /// <summary>
        /// Reopen a closed account so it can login again
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationStatus Reopen(string Tenant, string Username);

        /// <summary>
        /// Send a text message to the account's mobile number with a confirmation code for 2FA
        /// </summary>
        /// <param name="Username"></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationStatus SendTwoFactorAuthenticationCode(string Tenant, string Username);

        /// <summary>
        /// Validate the confirmation code sent via text message and confirm it
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <param name="Code"></param>
        /// <returns></returns>
        [OperationContract]
        TwoFactorAuthenticationStatus ConfirmTwoFactorAuthenticationCode(string Tenant, string Username, string Code);

        /// <summary>
        /// Send a text message to the new phone number with the confirmation code
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <param name="NewPhoneNumber"></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationStatus ChangeMobilePhoneRequest(string Tenant, string Username, string NewPhoneNumber);

        /// <summary>
        /// Validate the confirmation code that sent in the text message to the new mobile number
        /// And then change it
        /// </summary>
        /// <param name="Tenant"></param>
        /// <param name="Username"></param>
        /// <param name="Code"></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationStatus ChangeMobilePhoneConfirmCode(string Tenant, string Username, string Code);

        /// <summary>
        /// Clear all accounts 
        /// </summary>
        /// <param name="Tenant"></param>
        /// <returns></returns>
        [OperationContract]
        AuthenticationStatus ClearAll(string Tenant);

        /// <summary>
        /// Unlike the other operations, this takes no Tenant, so the contract offers one password
        /// configuration for all tenants. The contract uses XmlSerializerFormat, so
        /// PasswordConfiguration must be serializable by XmlSerializer: a public type with a public
        /// parameterless constructor, and only its public read/write members are sent.
        /// </summary>
        [OperationContract]
        PasswordConfiguration GetPasswordConfiguration();

        /// <summary>
        /// This also takes no Tenant, because it lists tenants rather than acting within one. An
        /// empty list is a valid reply. Parameter names become element names in the messages, so
        /// renaming a parameter on any operation here breaks clients built against the current
        /// contract.
        /// </summary>
        [OperationContract]
        List<string> GetTenants();
    }
}
