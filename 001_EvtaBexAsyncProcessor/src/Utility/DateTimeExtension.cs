/*
 * Parses a 12-hour time with AM/PM or a 24-hour time using invariant designators, so "9:30 PM" or
 * "21:30" both give the TimeSpan 21:30.
 */
using System;
using System.Globalization;

namespace EvtaBex.AsyncProcessor.Utility {
    internal static class DateTimeExtension {
        public static TimeSpan Parse(string text) {
            return DateTime.ParseExact(text,
                                       new[] {"h\\:mmtt", "h\\:mm tt", "hh\\:mmtt", "hh\\:mm tt", "H\\:mm", "HH\\:mm"},
                                       new DateTimeFormatInfo(), DateTimeStyles.NoCurrentDateDefault).TimeOfDay;
        }
    }
}
