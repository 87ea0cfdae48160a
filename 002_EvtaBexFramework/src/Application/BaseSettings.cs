using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Reflection;

namespace EvtaBex.Framework.Application
{
    /// <summary>
    /// Base class for settings read from the appSettings and connectionStrings of a configuration file.
    /// </summary>
    public abstract class BaseSettings
    {
        /// <summary>
        /// Reads the configuration file of the running program.
        /// </summary>
        protected BaseSettings()
            : this(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None))
        {
        }

        /// <summary>
        /// Reads the configuration file of the specified assembly (its location followed by '.config').
        /// </summary>
        /// <param name="assembly">The assembly whose configuration file is read.</param>
        protected BaseSettings(Assembly assembly)
            : this(ConfigurationManager.OpenExeConfiguration(assembly.Location))
        {
        }

        /// <summary>
        /// Both public constructors end here. The file is opened once, so later edits to it are not
        /// seen by this instance.
        /// </summary>
        private BaseSettings(Configuration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Gets the configuration the settings are read from.
        /// </summary>
        protected Configuration Configuration { get; }

        /// <summary>
        /// Gets the keys of all appSettings.
        /// </summary>
        public IEnumerable<string> GetConfigurationKeys()
        {
            // Empty when the file has no appSettings.
            return Configuration.AppSettings.Settings.AllKeys;
        }

        /// <summary>
        /// Gets the value of an appSetting that may be missing.
        /// </summary>
        /// <returns>Null when the key is missing; otherwise its value.</returns>
        public string GetOptionalValue(string key)
        {
            // The collection's indexer gives null for a missing key, so this returns null instead
            // of throwing.
            return Configuration.AppSettings.Settings[key]?.Value;
        }

        /// <summary>
        /// Gets the value of an appSetting that must be present and not empty.
        /// </summary>
        /// <exception cref="ConfigurationErrorsException">The key is missing or empty.</exception>
        public string GetRequiredValue(string key)
        {
            var value = GetOptionalValue(key);
            // Values made only of whitespace count as missing, so a value of " " throws here.
            if (string.IsNullOrWhiteSpace(value))
                throw new ConfigurationErrorsException(string.Format("Required setting '{0}' is missing from '{1}'.", key, Configuration.FilePath));
            return value;
        }

        /// <summary>
        /// Gets the value of an appSetting that must be present, converted to the specified type.
        /// </summary>
        public T GetRequiredValue<T>(string key)
        {
            // The invariant culture keeps parsing the same on every machine. Bool accepts "true"
            // or "False" but not "1". A value that does not convert throws FormatException, not
            // ConfigurationErrorsException.
            return (T)Convert.ChangeType(GetRequiredValue(key), typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets a connection string that must be present.
        /// </summary>
        /// <exception cref="ConfigurationErrorsException">The connection string is missing.</exception>
        public string GetConnectionString(string name)
        {
            // The indexer gives null for a missing name. An entry with an empty connection string
            // passes this check.
            var connectionString = Configuration.ConnectionStrings.ConnectionStrings[name];
            if (connectionString == null)
                throw new ConfigurationErrorsException(string.Format("Connection string '{0}' is missing from '{1}'.", name, Configuration.FilePath));
            return connectionString.ConnectionString;
        }
    }
}
