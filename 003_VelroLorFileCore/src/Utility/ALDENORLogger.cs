/*
 * Wraps a static NLog logger with helpers for error, warning and information messages; one
 * exception overload logs the innermost exception's message instead of taking a message from the
 * caller.
 */
using NLog;
using System;

namespace VelroLor.File.Core.Utility
{
    public class ALDENORLogger
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void LogException(Exception exception)
        {
            var exceptionMessage = GetMostInnerExceptionMessage(exception);
            Logger.Error(exception, exceptionMessage);
        }

        public static void LogException(string message, Exception exception)
        {
            Logger.Error(exception, message);
        }

        /// <summary>
        /// paramList fills the placeholders in the message, in NLog's format.
        /// </summary>
        public static void LogInformation(string message, params object[] paramList)
        {
            Logger.Info(message, paramList);
        }

        public static void LogWarning(string message, params object[] paramList)
        {
            Logger.Warn(message, paramList);
        }


        /// <summary>
        /// Recurses through InnerException until none remains, so A wrapping B wrapping C yields
        /// C's message.
        /// </summary>
        private static string GetMostInnerExceptionMessage(Exception exception)
        {
            if (exception.InnerException != null)
                return GetMostInnerExceptionMessage(exception.InnerException);

            return exception.Message;
        }
    }
}
