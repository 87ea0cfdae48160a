/*
 * Reads the required boolean "Enabled" setting through the base settings reader, and hands out one
 * instance that is created on first use.
 */
using EvtaBex.Framework.Application;

namespace VelroLor.File.Core.Configuration
{
    class Settings : BaseSettings
    {
        private static Settings _settings;
        public bool Enabled { get; internal set; }
        private Settings()
        {
            Enabled = base.GetRequiredValue<bool>("Enabled");
        }

        public static Settings Current
        {
            get
            {
                return _settings ?? (_settings = new Settings());
            }
        }
    }
}
