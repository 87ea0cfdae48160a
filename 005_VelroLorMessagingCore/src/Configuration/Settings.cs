/*
 * Loads the e-mail sender and SMTP settings once from configuration through the BaseSettings
 * lookups and exposes them on one lazily created shared instance. The constructor reads every
 * value, so the first access to Current pays the whole lookup cost, and later reads reuse the
 * stored values.
 */
using System;
using EvtaBex.Framework.Application;

namespace VelroLor.Messaging.Core.Configuration
{
    public class Settings : BaseSettings
    {
        #region Fields

        private static Settings _settings;

        #endregion

        #region Properties

        public string SenderAddress { get; private set; }
        public string SmtpServerUrl { get; private set; }
        public int? SmtpPort { get; private set; }
        public string SmtpUserId { get; private set; }
        public string SmtpPassword { get; private set; }
        public bool SmtpUseSsl { get; private set; }

        public static Settings Current
        {
            // The first caller builds the instance, and later calls return the same object without
            // re-reading configuration.
            get { return _settings ?? (_settings = new Settings()); }
        }

        #endregion

        #region Construction and Initialization

        private Settings()
        {
            SenderAddress = GetOptionalValue("Email.SenderAddress");
            SmtpServerUrl = GetRequiredValue("Email.Smtp.ServerUrl");
            // An empty or missing port leaves SmtpPort null, so the SMTP client keeps its default
            // port. A non-numeric value makes Convert.ToInt32 throw a FormatException while the
            // instance is being built.
            var port = GetOptionalValue("Email.Smtp.Port");
            if (!string.IsNullOrEmpty(port))
                SmtpPort = Convert.ToInt32(port);
            SmtpUserId = GetOptionalValue("Email.Smtp.UserId");
            SmtpPassword = GetOptionalValue("Email.Smtp.Password");
            SmtpUseSsl = GetRequiredValue<bool>("Email.Smtp.UseSsl");
        }

        #endregion
    }
}
