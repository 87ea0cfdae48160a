using System;
using System.Linq;
using System.Reflection;
using EvtaBex.AsyncProcessor.Utility;
using System.IO;


namespace EvtaBex.AsyncProcessor.ProjectEntityWrapper
{
    /// <summary>
    /// Project assembly manager.
    /// </summary>
    internal class AssemblyService : IDisposable
    {
        #region Fields

        /// <summary>
        /// Created on the first read of Current; the resolve handler lives as long as the instance.
        /// </summary>
        private static AssemblyService _assemblyService;
        string _projectDllFolderPath;

        #endregion

        #region Constructors

        /// <summary>
        /// Prevents a default instance of the <see cref="AssemblyService"/> class from being created.
        /// </summary>
        private AssemblyService()
        {
            // The handler is attached before LoadFrom, so dependencies requested while the project
            // assembly loads or is used are looked up in its folder.
            AppDomain.CurrentDomain.AssemblyResolve += AppDomainAssemblyResolve;
            ProjectAssembly = System.Reflection.Assembly.LoadFrom(Settings.Current.ProjectDllFilePath);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the current.
        /// </summary>
        /// <value>The current.</value>
        public static AssemblyService Current
        {
            get
            {
                return _assemblyService ?? (_assemblyService = new AssemblyService());
            }
        }

        /// <summary>
        /// Gets the project assembly.
        /// </summary>
        /// <value>The project assembly.</value>
        public System.Reflection.Assembly ProjectAssembly { get; private set; }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Appdomains the assembly resolve.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="System.ResolveEventArgs"/> instance containing the event data.</param>
        /// <returns></returns>
        private System.Reflection.Assembly AppDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Build full path to referenced assembly

            if (_projectDllFolderPath == null)
            {
                // Computed once on the first resolve and reused afterwards.
                _projectDllFolderPath = Path.GetDirectoryName(Settings.Current.ProjectDllFilePath);
            }

            if (_projectDllFolderPath == null)
            {
                throw new ApplicationException("Project DLL Folder Path is null.");
            }

            // Only the simple name is used, so "Foo.Data, Version=..., Culture=neutral" becomes
            // "Foo.Data.dll" in the project folder. Version and culture are ignored.
            string referencedFile = Path.Combine(_projectDllFolderPath, new AssemblyName(args.Name).Name + ".dll");
            Log.Write(string.Format("Resolving '{0}'.", referencedFile));

            // Load referenced assembly; one not in the project folder is left to the runtime's other resolution paths.

            return File.Exists(referencedFile) ? System.Reflection.Assembly.LoadFrom(referencedFile) : null;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, 
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Detaches the resolve handler only; the cached instance and the loaded assembly
            // remain.
            AppDomain.CurrentDomain.AssemblyResolve -= AppDomainAssemblyResolve;
        }

        #endregion
    }
}
