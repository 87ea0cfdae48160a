namespace VelroLor.Membership.Core.Model
{
    /// <summary>
    /// The outcome of an account operation.
    /// </summary>
    public class AuthenticationStatus
    {
        public bool Success { get; set; }

        /// <summary>
        /// Why the operation failed, or what it did.
        /// </summary>
        public string Message { get; set; }
    }
}
