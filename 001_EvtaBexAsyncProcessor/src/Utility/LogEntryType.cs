/*
 * Severity labels for log entries; Log writes the member name into each entry.
 */
namespace EvtaBex.AsyncProcessor.Utility {
    internal enum LogEntryType {
        Error,
        Information,
        Warning
    }
}
