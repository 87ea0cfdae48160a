namespace VelroLor.Membership.Core.Model
{
    /// <summary>
    /// The outcome of confirming a two-factor code.
    /// </summary>
    public class TwoFactorAuthenticationStatus : AuthenticationStatus
    {
        /// <summary>
        /// The token that Login accepts in place of a new code; set on success.
        /// </summary>
        public string Token { get; set; }
    }
}
