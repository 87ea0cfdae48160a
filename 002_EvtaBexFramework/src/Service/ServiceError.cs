namespace EvtaBex.Framework.Service
{
    /// <summary>
    /// Represents the severity of an error that occurs if the service fails for the current startup. Wraps the Enumeration 
    /// <see cref="System.ServiceProcess.ServiceErrorControl"/> for binding purposes.
    /// </summary>
    public enum ServiceError
    {
        /// <summary>
        /// The startup program ignores the error and continues the startup operation.
        /// </summary>
        Ignore,

        /// <summary>
        /// The startup program logs the error in the event log but continues the startup operation.
        /// </summary>
        Normal,

        /// <summary>
        /// The startup program logs the error in the event log.
        /// </summary>
        Severe,

        /// <summary>
        /// The startup program logs the error in the event log, if possible. If the last-known good 
        /// configuration is being started, the startup operation continues. Otherwise, the system is restarted 
        /// with the last-known good configuration.
        /// </summary>
        Critical
    }
}
