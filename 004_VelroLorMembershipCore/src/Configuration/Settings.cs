/*
 * Loads the membership configuration from the config file of the running executable and exposes it
 * as read-only properties of one lazily created shared instance. Every value is read in the
 * private constructor, so a missing connection string or required key, or a value that cannot be
 * converted, throws on the first access to Instance. Because the field is then never assigned, the
 * next access tries again. The Twilio values are optional and stay null when absent.
 */
using EvtaBex.Framework.Application;

namespace VelroLor.Membership.Core.Configuration
{
    /// <summary>
    /// Membership settings, read from the configuration file of the program that hosts the service.
    /// </summary>
    public class Settings : BaseSettings
    {
        #region Fields

        private static Settings _settings;

        #endregion

        #region Properties

        public static Settings Instance
        {
            get { return _settings ?? (_settings = new Settings()); }
        }

        public string ConnectionString { get; private set; }
        public string ApplicationName { get; private set; }
        public int PasswordMinimumLength { get; private set; }
        public bool PasswordRequireDigit { get; private set; }
        public bool PasswordRequireUppercase { get; private set; }
        public string TwilioUrlTemplate { get; private set; }
        public string TwilioSid { get; private set; }
        public string TwilioToken { get; private set; }
        public string TwilioFromPhone { get; private set; }

        #endregion

        #region Construction and Initialization

        private Settings()
        {
            ConnectionString = GetConnectionString("Membership");
            ApplicationName = GetRequiredValue("Membership.ApplicationName");
            // Converted with the invariant culture, so "8" gives 8 and "true" or "False" gives a
            // bool; text that cannot be converted throws instead of falling back to a default.
            PasswordMinimumLength = GetRequiredValue<int>("Membership.Password.MinimumLength");
            PasswordRequireDigit = GetRequiredValue<bool>("Membership.Password.RequireDigit");
            PasswordRequireUppercase = GetRequiredValue<bool>("Membership.Password.RequireUppercase");
            TwilioUrlTemplate = GetOptionalValue("Twilio.UrlTemplate");
            TwilioSid = GetOptionalValue("Twilio.Sid");
            TwilioToken = GetOptionalValue("Twilio.Token");
            TwilioFromPhone = GetOptionalValue("Twilio.FromPhone");
        }

        #endregion
    }
}
