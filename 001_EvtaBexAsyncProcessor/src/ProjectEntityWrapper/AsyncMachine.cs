using System;

namespace EvtaBex.AsyncProcessor.ProjectEntityWrapper
{
    /// <summary>
    /// Reflected wrapper class for the 'AsyncMachine' business entity.
    /// </summary>
    /// <remarks>
    /// Since it's not possible to use the business entity assembly directly (it needs to be loaded
    /// at service startup) this class wraps the business entity
    /// using reflection. Each call to the entity assembly methods is dynamically resolved 
    /// at runtime. It's also possible to access a reflected assembly by referencing
    /// the built assembly in a project, but this class is used to provide a consistent 
    /// methodology across all reflected wrappers and to prevent compile references to the
    /// business entity assembly from polluting the service namespace.
    /// </remarks>
    internal class AsyncMachine : ReflectedClass
    {
        #region Reflected Properties

        /// <summary>
        /// Defines a reflected property for Id.
        /// </summary>
        private readonly ReflectedProperty<int> _id;

        /// <summary>
        /// Defines a reflected property for MachineName.
        /// </summary>
        private readonly ReflectedProperty<string> _machineName;

        /// <summary>
        /// Defines a reflected property for BatchSize.
        /// </summary>
        private readonly ReflectedProperty<int> _batchSize;

        /// <summary>
        /// Defines a reflected property for ActiveThreadCount.
        /// </summary>
        private readonly ReflectedProperty<int> _activeThreadCount;

        /// <summary>
        /// Defines a reflected property for CompletedEventCount.
        /// </summary>
        private readonly ReflectedProperty<int> _completedEventCount;

        /// <summary>
        /// Defines a reflected property for ProcessingEventCount.
        /// </summary>
        private readonly ReflectedProperty<int> _processingEventCount;

        /// <summary>
        /// Defines a reflected property for StartTime.
        /// </summary>
        private readonly ReflectedProperty<System.DateTime> _startTime;

        /// <summary>
        /// Defines a reflected property for StopTime.
        /// </summary>
        private readonly ReflectedProperty<System.DateTime?> _stopTime;

        /// <summary>
        /// Defines a reflected property for LastUpdateTime.
        /// </summary>
        private readonly ReflectedProperty<System.DateTime> _lastUpdateTime;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets Id.
        /// </summary>
        public int Id
        {
            // LoadBatch passes this Id to select entities.
            get { return _id.GetValue(); }
            set { _id.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets MachineName.
        /// </summary>
        public string MachineName
        {
            get { return _machineName.GetValue(); }
            set { _machineName.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets BatchSize.
        /// </summary>
        public int BatchSize
        {
            get { return _batchSize.GetValue(); }
            set { _batchSize.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets ActiveThreadCount.
        /// </summary>
        public int ActiveThreadCount
        {
            get { return _activeThreadCount.GetValue(); }
            set { _activeThreadCount.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets CompletedEventCount.
        /// </summary>
        public int CompletedEventCount
        {
            get { return _completedEventCount.GetValue(); }
            set { _completedEventCount.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets ProcessingEventCount.
        /// </summary>
        public int ProcessingEventCount
        {
            get { return _processingEventCount.GetValue(); }
            set { _processingEventCount.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets StartTime.
        /// </summary>
        public System.DateTime StartTime
        {
            get { return _startTime.GetValue(); }
            set { _startTime.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets StopTime.
        /// </summary>
        public System.DateTime? StopTime
        {
            get { return _stopTime.GetValue(); }
            // Null while the service runs; UpdateMachine sets it only on the final update.
            set { _stopTime.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets LastUpdateTime.
        /// </summary>
        public System.DateTime LastUpdateTime
        {
            get { return _lastUpdateTime.GetValue(); }
            set { _lastUpdateTime.SetValue(value); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncMachine"/> class.
        /// </summary>
        private AsyncMachine()
            : this(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncMachine"/> class.
        /// </summary>
        /// <remarks>
        /// This constructor is called when a reflected instance is retrieved
        /// from a static method call.
        /// </remarks>
        /// <param name="reflectedInstance">The reflected instance.</param>
        private AsyncMachine(object reflectedInstance) : base(reflectedInstance)
        {
            // Define reflected properties:

            _id = DefineProperty<int>("Id");
            // Each string must match a public property name on the project's AsyncMachine type;
            // the lookup is case-sensitive.
            _machineName = DefineProperty<string>("MachineName");
            _batchSize = DefineProperty<int>("BatchSize");
            _activeThreadCount = DefineProperty<int>("ActiveThreadCount");
            _completedEventCount = DefineProperty<int>("CompletedEventCount");
            _processingEventCount = DefineProperty<int>("ProcessingEventCount");
            _startTime = DefineProperty<System.DateTime>("StartTime");
            _stopTime = DefineProperty<System.DateTime?>("StopTime");
            _lastUpdateTime = DefineProperty<System.DateTime>("LastUpdateTime");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a wrapper around the object that the project's Create returns.
        /// </summary>
        public static AsyncMachine Create(string machineName, int batchSize, int activeThreadCount, System.DateTime startTime, System.DateTime lastUpdatedTime)
        {
            // Passes seven arguments, the five given plus two zeros. The project method must
            // accept exactly that list.
            return new AsyncMachine(ExecuteStaticMethod<AsyncMachine>("Create", machineName, batchSize, activeThreadCount, startTime, lastUpdatedTime, 0, 0));
        }

        /// <summary>
        /// Load a specific machine by name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>Am async machine with the specified name.</returns>
        public static AsyncMachine LoadByName(string name)
        {
            var reflectedInstance = ExecuteStaticMethod<AsyncMachine>("LoadByName", name);
            // Null is passed through so the caller can create the record.
            return (reflectedInstance == null ? null : new AsyncMachine(reflectedInstance));
        }

        public void Save()
        {
            ExecuteMethod("Save");
        }

        #endregion
    }
}
