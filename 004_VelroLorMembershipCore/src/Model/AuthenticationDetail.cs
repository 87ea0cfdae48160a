using System;

namespace VelroLor.Membership.Core.Model
{
    /// <summary>
    /// The outcome of a login or detail request, with the account's details on success.
    /// </summary>
    public class AuthenticationDetail : AuthenticationStatus
    {
        public Guid AccountId { get; set; }
        public string Tenant { get; set; }
        public string Username { get; set; }
        public string MobilePhoneNumber { get; set; }
        public bool RequiresPasswordReset { get; set; }
        public bool IsAccountClosed { get; set; }

        /// <summary>
        /// True when the login needs a two-factor token, got by confirming a texted code.
        /// </summary>
        public bool RequiresTwoFactorAuthentication { get; set; }
    }
}
