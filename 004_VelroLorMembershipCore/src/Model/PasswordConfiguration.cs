namespace VelroLor.Membership.Core.Model
{
    /// <summary>
    /// The rules a new password must keep.
    /// </summary>
    public class PasswordConfiguration
    {
        public int MinimumLength { get; set; }
        public bool RequireDigit { get; set; }
        public bool RequireUppercase { get; set; }
    }
}
