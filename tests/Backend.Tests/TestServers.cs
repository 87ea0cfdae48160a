using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Where the servers that .ci/services starts leave what they receive.
    /// </summary>
    internal static class TestServers
    {
        public const string SmsMessagesFile = "/tmp/backend/sms.jsonl";
        public const string MailDirectory = "/tmp/backend/mail";

        /// <summary>
        /// Waits for the last text the SMS stand-in received for the number, and returns the code it carries.
        /// </summary>
        public static string LastSmsCode(string mobilePhoneNumber)
        {
            // The file does not exist before the first text arrives, and null keeps WaitFor
            // polling. The match depends on the exact "to": "number" spacing.
            var line = WaitFor(() => !File.Exists(SmsMessagesFile) ? null : File.ReadLines(SmsMessagesFile).LastOrDefault(text => text.Contains($"\"to\": \"{mobilePhoneNumber}\"")));
            // If the line holds no six-digit code, the match fails and an empty string is
            // returned.
            return System.Text.RegularExpressions.Regex.Match(line, @"code: (\d{6})").Groups[1].Value;
        }

        public static T WaitFor<T>(Func<T> probe) where T : class
        {
            // 100 tries, 100 ms apart, give up after about ten seconds.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                var result = probe();
                if (result != null)
                    return result;
                Thread.Sleep(100);
            }
            throw new TimeoutException("Gave up waiting.");
        }
    }
}
