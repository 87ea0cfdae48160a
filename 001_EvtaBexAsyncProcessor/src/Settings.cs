/*
 * Loads the asynchronous processor's settings when an instance is constructed. It reads integer
 * timing and sizing values and the project DLL path from keys prefixed "Async.", and the
 * connection string named "EntityDbContext". It also reads the DbContext type and its assembly
 * from the configuration file's entityFramework section.
 */
using System;
using System.Reflection;
using System.Xml.Linq;
using EvtaBex.Framework.Application;
using EvtaBex.Framework.XML;

namespace EvtaBex.AsyncProcessor {
    internal class Settings : BaseSettings {
        private static Settings _settings;

        /// <summary>
        /// Creates the instance on first access and returns that same instance afterwards.
        /// </summary>
        public static Settings Current {
            get { return _settings ?? (_settings = new Settings()); }
        }

        public int TimerInterval { get; private set; }
        public int ThreadCount { get; private set; }
        public int BatchSize { get; private set; }
        public int IdleHeartbeatTimeout { get; private set; }
        public int IdleHeartbeatShutdownTimeout { get; private set; }
        public string ConnectionString { get; private set; }
        public string ProjectDllFilePath { get; private set; }
        public string AssemblyName { get; private set; }
        public string DbContextName { get; private set; }

        public Settings() : base(Assembly.GetExecutingAssembly()) {
            TimerInterval = GetRequiredValue<int>(PrefixKey("TimerInterval"));
            ThreadCount = GetRequiredValue<int>(PrefixKey("ThreadCount"));
            BatchSize = GetRequiredValue<int>(PrefixKey("BatchSize"));
            IdleHeartbeatTimeout = GetRequiredValue<int>(PrefixKey("IdleHeartbeatTimeout"));
            IdleHeartbeatShutdownTimeout = GetRequiredValue<int>(PrefixKey("IdleHeartbeatShutdownTimeout"));
            ConnectionString = GetConnectionString("EntityDbContext");
            ProjectDllFilePath = GetRequiredValue(PrefixKey("ProjectDllFilePath"));
            GetDbContextInfo();
        }

        /// <summary> Get the AssemblyName and DbContextName from the configuration file.</summary>
        private void GetDbContextInfo() {
            // Reads entityFramework/contexts/context/@type, a type name and an assembly separated
            // by a comma. "Ns.AppContext, App.Data" gives DbContextName "Ns.AppContext" and
            // AssemblyName "App.Data". Parts after the second are ignored, and a value without a
            // comma makes split[1] throw.
            var configurationFilePath = Configuration.FilePath;
            var xmlDocument = XDocument.Load(configurationFilePath);
            var content = xmlDocument.Root                .RequiredElement("entityFramework")
                .RequiredElement("contexts")
                .RequiredElement("context")
                .RequiredAttribute("type");
            var split = content.Split(',');
            AssemblyName = split[1].Trim();
            DbContextName = split[0].Trim();
        }

        /// <summary>
        /// For example, "BatchSize" becomes "Async.BatchSize".
        /// </summary>
        private static string PrefixKey(string key) {
            return "Async." + key;
        }
    }
}
