/*
 * Status codes for asynchronous work items, with explicit values starting at 1.
 */
namespace EvtaBex.AsyncProcessor.ProjectEntityWrapper {
    internal enum AsyncStatus {
        Complete = 1,
        Error = 2,
        Pending = 3,
        Processing = 4
    }
}
