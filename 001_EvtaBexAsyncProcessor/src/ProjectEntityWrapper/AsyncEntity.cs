using System.Collections.Generic;
using System.Linq;

namespace EvtaBex.AsyncProcessor.ProjectEntityWrapper
{
    /// <summary>
    /// Reflected wrapper class for the 'AsyncEntity' business entity.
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
    internal class AsyncEntity : ReflectedClass
    {
        #region Reflected Properties

        /// <summary>
        /// Defines a reflected property for EntityName.
        /// </summary>
        private readonly ReflectedProperty<string> _entityName;

        /// <summary>
        /// Defines a reflected property for EntityId.
        /// </summary>
        private readonly ReflectedProperty<int> _entityId;

        /// <summary>
        /// Defines a reflected property for EffectiveDate.
        /// </summary>
        private readonly ReflectedProperty<System.DateTime> _effectiveDate;

        /// <summary>
        /// Defines a reflected property for AsyncMachineId.
        /// </summary>
        private readonly ReflectedProperty<int> _asyncMachineId;

        /// <summary>
        /// Defines a reflected property for ExecutionStart.
        /// </summary>
        private readonly ReflectedProperty<System.DateTime?> _executionStart;

        /// <summary>
        /// Defines a reflected property for ExecutionEnd.
        /// </summary>
        private readonly ReflectedProperty<System.DateTime?> _executionEnd;

        /// <summary>
        /// Defines a reflected property for StatusId.
        /// </summary>
        private readonly ReflectedProperty<int> _status;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets EntityName.
        /// </summary>
        public string EntityName
        {
            get { return _entityName.GetValue(); }
            set { _entityName.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets EntityId.
        /// </summary>
        public int EntityId
        {
            get { return _entityId.GetValue(); }
            set { _entityId.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets EffectiveDate.
        /// </summary>
        public System.DateTime EffectiveDate
        {
            get { return _effectiveDate.GetValue(); }
            set { _effectiveDate.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets AsyncMachineId.
        /// </summary>
        public int AsyncMachineId
        {
            get { return _asyncMachineId.GetValue(); }
            set { _asyncMachineId.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets ExecutionStart.
        /// </summary>
        public System.DateTime? ExecutionStart
        {
            get { return _executionStart.GetValue(); }
            set { _executionStart.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets ExecutionEnd.
        /// </summary>
        public System.DateTime? ExecutionEnd
        {
            get { return _executionEnd.GetValue(); }
            set { _executionEnd.SetValue(value); }
        }

        /// <summary>
        /// Gets or sets StatusId.
        /// </summary>
        public int Status
        {
            get { return _status.GetValue(); }
            set { _status.SetValue(value); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncEntity"/> class.
        /// </summary>
        /// <remarks>
        /// This constructor is called when a reflected instance is retrieved
        /// from a static method call.
        /// </remarks>
        private AsyncEntity(object reflectedInstance) : base(reflectedInstance)
        {
            // Define reflected properties:

            _entityName = DefineProperty<string>("EntityName");
            // Property lookups are deferred, so a name with no match on the project type fails
            // only on the first get or set.
            _entityId = DefineProperty<int>("EntityId");
            _effectiveDate = DefineProperty<System.DateTime>("EffectiveDate");
            _asyncMachineId = DefineProperty<int>("AsyncMachineId");
            _executionStart = DefineProperty<System.DateTime?>("ExecutionStart");
            _executionEnd = DefineProperty<System.DateTime?>("ExecutionEnd");
            // The wrapper's Status reads and writes the project property "StatusId".
            _status = DefineProperty<int>("StatusId");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Load all entities with the specified status.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns>A list of entities with the specified status.</returns>
        public static List<AsyncEntity> LoadByStatus(AsyncStatus status)
        {
            // The status is passed as its enum name, so AsyncStatus.Processing becomes
            // "Processing". The result must be an enumerable; each element is wrapped.
            var reflectedInstances = (System.Collections.IEnumerable)ExecuteStaticMethod<AsyncEntity>("LoadByStatus", status.ToString());
            return reflectedInstances.Cast<object>().Select(reflectedInstance => new AsyncEntity(reflectedInstance)).ToList();
        }

        public static void AddEntity(string entityName, int entityId)
        {
            ExecuteStaticMethod<AsyncEntity>("AddEntity", entityName, entityId);
        }

        public void Save()
        {
            ExecuteMethod("Save");
        }

        public static List<AsyncEntity> LoadBatch(AsyncMachine machine, int maxEntityCount)
        {
            // The machine is dereferenced for its Id, so it must not be null. The count is the
            // largest batch to return.
            var reflectedInstances = (System.Collections.IEnumerable)ExecuteStaticMethod<AsyncEntity>("LoadBatch", machine.Id, maxEntityCount);
            return reflectedInstances.Cast<object>().Select(reflectedObject => new AsyncEntity(reflectedObject)).ToList();
        }

        public void Process()
        {
            // Exceptions thrown by the project's Process arrive wrapped in a
            // TargetInvocationException.
            ExecuteMethod("Process");
        }

        #endregion
    }
}
