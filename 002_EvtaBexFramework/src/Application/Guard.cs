using System;

namespace EvtaBex.Framework.Application
{
    /// <summary>
    /// Argument checks that throw the matching argument exception when they fail.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// Throws an <see cref="ArgumentNullException"/> when the value is null.
        /// </summary>
        /// <param name="value">The value to check.</param>
        /// <param name="name">The name of the argument.</param>
        public static void Null(object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }

        /// <summary>
        /// Throws an <see cref="ArgumentOutOfRangeException"/> when the condition holds.
        /// </summary>
        /// <param name="condition">The condition that makes the argument invalid.</param>
        /// <param name="name">The name of the argument.</param>
        /// <param name="value">The value of the argument.</param>
        /// <param name="message">The message of the exception.</param>
        public static void Condition(bool condition, string name, object value, string message = "Argument is out of range.")
        {
            if (condition)
                throw new ArgumentOutOfRangeException(name, value, message);
        }
    }
}
