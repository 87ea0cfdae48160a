using System;
using System.Linq;
using System.Reflection;


namespace EvtaBex.AsyncProcessor.ProjectEntityWrapper
{
    /// <summary>
    /// Base class for reflected assembly wrapper classes.
    /// </summary>
    public abstract class ReflectedClass
    {
        #region Fields

        /// <summary>
        /// The project object that every property and instance-method call targets.
        /// </summary>
        private readonly object _reflectedInstance;

        #endregion

        #region Constructors

        /// <summary>
        /// Base constructor.
        /// </summary>
        protected ReflectedClass() : this(null)
        {
        }

        /// <summary>
        /// Base constructor.
        /// </summary>
        /// <remarks>
        /// Used when we already have a reflected instance of the entity from a static method.
        /// </remarks>
        protected ReflectedClass(object reflectedInstance)
        {
            // With no instance supplied, a new project object is built through the public
            // parameterless constructor of the type with the same name.
            if (reflectedInstance == null)
            {
                // Matches on the simple class name only, so the wrapper AsyncMachine binds to
                // whichever project type is named AsyncMachine, in any namespace.
                Type type = GetType(GetType().Name);
                ConstructorInfo entityConstructor = type.GetConstructor(Type.EmptyTypes);

                if (entityConstructor == null)
                {
                    throw new ApplicationException(string.Format("Failed to find public default contructor for class '{0}'.", type.FullName));
                }

                _reflectedInstance = entityConstructor.Invoke(null);
            }
            else
            {
                _reflectedInstance = reflectedInstance;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Defines a reflected property.
        /// </summary>
        /// <typeparam name="T">Type of the property.</typeparam>
        /// <param name="name">Property name.</param>
        /// <returns>A reflected property.</returns>
        protected ReflectedProperty<T> DefineProperty<T>(string name)
        {
            return new ReflectedProperty<T>(name, _reflectedInstance);
        }

        /// <summary>
        /// Executes a static reflected method.
        /// </summary>
        /// <typeparam name="T">The type of the entity.</typeparam>
        /// <param name="methodName">The name of the method.</param>
        /// <param name="parameters">The parameters to pass to the method.</param>
        /// <returns>The return value from the invoked method.</returns>
        protected static object ExecuteStaticMethod<T>(string methodName, params object[] parameters)
        {
            Type type = GetType(typeof(T).Name);

            // Overloaded methods make GetMethod throw AmbiguousMatchException. The argument count
            // and types must fit the single public method of that name.
            MethodInfo methodInfo = type.GetMethod(methodName);

            if (methodInfo == null)
            {
                throw new ApplicationException(string.Format("Failed to find method '{0}' in class '{1}'.", methodName, type.FullName));
            }

            return methodInfo.Invoke(null, parameters);
        }

        /// <summary>
        /// Executes a reflected method.
        /// </summary>
        /// <param name="methodName">The name of the method.</param>
        /// <param name="parameters">The parameters to pass to the method.</param>
        /// <returns>The return value from the invoked method.</returns>
        protected object ExecuteMethod(string methodName, params object[] parameters)
        {
            MethodInfo methodInfo = _reflectedInstance.GetType().GetMethod(methodName);

            if (methodInfo == null)
            {
                throw new ApplicationException(string.Format("Failed to find method '{0}' in class '{1}'.", methodName, _reflectedInstance.GetType().FullName));
            }

            return methodInfo.Invoke(_reflectedInstance, parameters);
        }

        #endregion

        #region Private Methods

        private static Type GetType(string typeName)
        {
            try
            {
                // All types are scanned on every call. Single throws InvalidOperationException on
                // zero or several matches, which is rethrown as ApplicationException.
                return AssemblyService.Current.ProjectAssembly.GetTypes().Single(targetType => targetType.Name == typeName);
            }
            catch (InvalidOperationException exception)
            {
                throw new ApplicationException(string.Format("Failed to find class '{0}'", typeName), exception);
            }
        }

        #endregion
    }
}
