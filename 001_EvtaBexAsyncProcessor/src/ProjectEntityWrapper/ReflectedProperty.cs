using System;
using System.Reflection;

namespace EvtaBex.AsyncProcessor.ProjectEntityWrapper
{
    /// <summary>
    /// Represents a reflected property.
    /// </summary>
    /// <typeparam name="T">The property type.</typeparam>
    public class ReflectedProperty<T>
    {
        /// <summary>
        /// Lazy cached property info.
        /// </summary>
        private readonly Lazy<PropertyInfo> _propertyInfo;
        private readonly object _instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReflectedProperty&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="instance">The instance.</param>
        internal ReflectedProperty(string propertyName, object instance)
        {
            _instance = instance;
            // PropertyInfo is resolved on first use and cached. A name with no match yields null,
            // so the first GetValue or SetValue throws NullReferenceException.
            _propertyInfo = new Lazy<PropertyInfo>(() => instance.GetType().GetProperty(propertyName));
        }

        /// <summary>
        /// Gets the value of a property from the reflected object.
        /// </summary>
        /// <returns>The value of the property.</returns>
        public T GetValue()
        {
            // A null value cast to a non-nullable T throws; nullable types such as DateTime?
            // accept null.
            return (T)_propertyInfo.Value.GetValue(_instance, null);
        }

        /// <summary>
        /// Sets the value of a property for the reflected object.
        /// </summary>
        /// <param name="value">The value.</param>
        public void SetValue(T value)
        {
            _propertyInfo.Value.SetValue(_instance, value, null);
        }
    }
}
