using System;
using NLog;

namespace VelroLor.Membership.Core.Utility
{
    /// <summary>
    /// Custom logger class that uses the NLOG framework. Configuration is define within app.config.
    /// </summary>
    public class ALDENORLogger
    {
        #region Properties

        /// <summary>
        /// GetCurrentClassLogger names the logger after this class, so every entry appears under
        /// ALDENORLogger rather than the calling class. NLog rules must filter on that name.
        /// </summary>
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #endregion 

        #region Methods
        /// <summary>
        /// Log an error, will pull out the most inner exception error message to log
        /// </summary>
        /// <param name="exception"></param>
        public static void LogException(Exception exception)
        {
            // Only the innermost message is used as text, while the full exception with its outer
            // context still goes to NLog. For example, "Failed to login…" wrapping a timeout logs
            // the timeout's message.
            string message = GetMostInnerExceptionMessage(exception);
            Logger.Error(exception, message);
        }

        /// <summary>
        /// Log an error, with a custom error message
        /// </summary>
        /// <param name="exception"></param>
        public static void LogException(string message, Exception exception)
        {
            Logger.Error(exception, message);
        }

        /// <summary>
        /// Log any information message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="paramList"></param>
        public static void LogInformation(string message, params object[] paramList)
        {
            Logger.Info(message, paramList);
        }

        /// <summary>
        /// Log a warning message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="paramList"></param>
        public static void LogWarning(string message, params object[] paramList)
        {
            Logger.Warn(message, paramList);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Get the most inner exception error message
        /// </summary>
        /// <param name="exception"></param>
        /// <returns></returns>
        private static string GetMostInnerExceptionMessage(Exception exception)
        {
            // This walks InnerException until it is null. A null argument throws.
            if (exception.InnerException != null)
            {
                return GetMostInnerExceptionMessage(exception.InnerException);
            }
            return exception.Message;
        }

        #endregion

    }
}
