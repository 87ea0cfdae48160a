namespace EvtaBex.Framework.Service
{
    /// <summary>
    /// Represents the boot flag for a service. Wraps the enumeration <see cref="System.ServiceProcess.ServiceStartMode"/>
    /// for binding purposes. 
    /// </summary>
    /// <seealso cref="ServiceInstaller"/>
    public enum ServiceBootFlag
    {
        /// <summary>
        /// A device driver started by the system loader. This start type is valid only for device drivers.
        /// </summary>
        Start,

        /// <summary>
        /// A device driver started by the IoInitSystem function. This start type is valid only for device drivers.
        /// </summary>
        SystemStart,

        /// <summary>
        /// A service to be started automatically by the service control manager during system startup.
        /// </summary>
        AutoStart,

        /// <summary>
        /// A service that runs only when started by a user or by an application
        /// </summary>
        DemandStart,

        /// <summary>
        /// A service that cannot be started. Attempts to start the service result in the error code ERROR_SERVICE_DISABLED.
        /// </summary>
        Disabled
    }
}
