using EvtaBex.Framework.Text;
using VelroLor.Messaging.Core.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelroLor.Messaging.Core.Utility
{
    public static class TextMerger
    {
        /// <summary>
        /// Prefix of configuration keys that should be replaced with values in the specified text
        /// </summary>
        private const string MailMergePrefix = "MailMerge.";

        /// <summary>
        /// Replaces all tags in the specified text with the corresponding MailMerge.*** value from the configuration
        /// For example: the SUPPORT_EMAIL tag will be replaced with the value of the configuration key: MailMerge.SUPPORT_EMAIL
        /// </summary>
        /// <param name="text">Text with MailMerge tags</param>
        /// <returns>Text with replaced values</returns>
        public static string Merge(string text)
        {
            try
            {
                // A null body returns null without reading configuration.
                if (text == null) return null;
                // Configuration is reread on every call. Each key with the prefix becomes a tag
                // named by the rest of the key. Example: "MailMerge.SUPPORT_EMAIL" yields the tag
                // "SUPPORT_EMAIL". The StartsWith match is case-sensitive.
                var tags =
                    Settings.Current.GetConfigurationKeys().Where(key => key.StartsWith(MailMergePrefix)).ToDictionary(configurationKey => configurationKey.Remove(0, MailMergePrefix.Length), configurationKey => Settings.Current.GetRequiredValue(configurationKey));
                return StringMarker.Replace(text, tags);
            }
            catch (Exception e)
            {
                ALDENORLogger.LogException(e);
                throw;
            }
        }
    }
}
