using System;

namespace EvtaBex.Framework.CodeWriters
{
    /// <summary>
    /// Abstracts a C# code generator. Provides notions like indentation, and C# specific formatting.
    /// </summary>
    public interface ICodeWriter : IDisposable
    {
        /// <summary>
        /// Writes '{' and increment the indentation level. The following lines will be written in the increased indentation level.
        /// </summary>
        void BeginIndent();

        /// <summary>
        /// Ends the indentation.
        /// Writes '}' and decrements the indentation level. The following lines will be written in the decremented indentation level.
        /// </summary>
        void EndIndent();

        /// <summary>
        /// Writes the indentation characters if this is the first thing written in the line, and then writes the formatted text and terminates
        /// the line. The formatting is the same as <see cref="string.Format(string,object[])"/>.
        /// </summary>
        /// <param name="format"> A composite format string. </param>
        /// <param name="arg"> An object array that contains zero or more objects to format. </param>
        void WriteLine(string format, params object[] arg);
    }
}
