using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EvtaBex.Framework.Text
{
    /// <summary>
    /// Replaces tags marked in a text as <c>{{TAG}}</c> with their values.
    /// </summary>
    public static class StringMarker
    {
        private static readonly Regex MarkerExpression = new Regex(@"\{\{([^{}]+)\}\}");

        /// <summary>
        /// Replaces each <c>{{TAG}}</c> in the text with the value of TAG; a marked tag without a value stays as it is.
        /// </summary>
        /// <param name="text">The text holding the marked tags.</param>
        /// <param name="tags">The values by tag name.</param>
        /// <returns>The text with the tags replaced.</returns>
        public static string Replace(string text, IDictionary<string, string> tags)
        {
            return MarkerExpression.Replace(text, match => tags.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);
        }
    }
}
