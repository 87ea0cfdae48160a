using System;
using EvtaBex.Framework.Application;

namespace EvtaBex.Framework.DataStructures
{
    /// <summary>
    /// Conversions to enumeration values.
    /// </summary>
    public static class EnumExtension
    {
        /// <summary>
        /// Converts an integer to the enumeration value it stands for.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The value is not defined by the enumeration.</exception>
        public static T Parse<T>(int value)
        {
            Guard.Condition(!Enum.IsDefined(typeof(T), value), "value", value, string.Format("Value is not defined by {0}.", typeof(T).Name));
            return (T)Enum.ToObject(typeof(T), value);
        }
    }
}
