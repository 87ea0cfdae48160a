using System;
using System.Xml.Linq;
using EvtaBex.Framework.Application;

namespace EvtaBex.Framework.XML
{
    /// <summary>
    /// Extension methods for xml documents and objects used in the framework.
    /// </summary>
    public static class XmlExtension
    {
        /// <summary>
        /// Get the value of an optional XML attribute.
        /// </summary>
        /// <param name="element">The XML element.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <returns>Null if the attribute is not found; otherwise the value of the attribute.</returns>
        public static string OptionalAttribute(this XElement element, XName attributeName)
        {
            Guard.Null(element, nameof(element));

            var attribute = element.Attribute(attributeName);
            // Null only when the attribute is absent; an attribute that is present but empty
            // yields an empty string.
            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// Ensures an element with a particular name exists immediately within a particular container. If it does not already exist, it is created.
        /// </summary>
        /// <param name="containerElement"> The element to operate on. Must not be <c>null</c>. </param>
        /// <param name="elementName"> The name of the child element to find or create. </param>
        /// <returns> The first element with the specified name immediately within the specified parent, if it exists; otherwise,
        /// a new element instance. </returns>
        public static XElement FindOrCreateElement(this XContainer containerElement, XName elementName)
        {
            // Only direct children are searched, and only the first match is returned; deeper
            // descendants are ignored.
            var result = containerElement.Element(elementName);
            if (result == null)
            {
                result = new XElement(elementName);
                // The new element is appended as the last child, so a later call finds it rather
                // than adding a duplicate.
                containerElement.Add(result);
            }
            return result;
        }

        /// <summary>
        /// Get the value of an optional XML attribute.
        /// </summary>
        /// <typeparam name="TResult">The type of the attribute.</typeparam>
        /// <param name="element">The XML element.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <param name="defaultValue">The value to use if the attribute does not exist. The default value type must match TResult.</param>
        /// <returns>The default value if the attribute is not found; otherwise the strongly type value of the attribute.</returns>
        public static TResult OptionalAttribute<TResult>(this XElement element, XName attributeName, TResult defaultValue = default(TResult))
            where TResult : IConvertible
        {
            Guard.Null(element, nameof(element));
            var attribute = element.Attribute(attributeName);
            // The default is used only when the attribute is absent. A present but empty or
            // malformed value still goes through Convert.ChangeType, which throws FormatException
            // or InvalidCastException. It uses the current culture, so "1.5" may fail to parse
            // where the comma is the decimal separator.
            return attribute == null ? defaultValue : (TResult)Convert.ChangeType(attribute.Value, typeof(TResult));
        }

        /// <summary>
        /// Get the value of a required XML attribute.
        /// </summary>
        /// <param name="element">The XML element.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <returns>The value of the attribute.</returns>
        /// <exception cref="ArgumentException">If the attribute does not exist.</exception>
        public static string RequiredAttribute(this XElement element, XName attributeName)
        {
            Guard.Null(element, nameof(element));

            var attribute = element.Attribute(attributeName);
            // Absence is the only failure here; an empty attribute value passes.
            if (attribute == null)
                throw new ArgumentException("Required attribute " + attributeName + " not found", nameof(attributeName));
            return attribute.Value;
        }

        /// <summary>
        /// Get the value of a required XML attribute.
        /// </summary>
        /// <typeparam name="TResult">The type of the attribute.</typeparam>
        /// <param name="element">The XML element.</param>
        /// <param name="attributeName">The name of the attribute.</param>
        /// <returns>The strongly type value of the attribute.</returns>
        /// <exception cref="ArgumentException">If the attribute does not exist.</exception>
        public static TResult RequiredAttribute<TResult>(this XElement element, XName attributeName)
            where TResult : IConvertible
        {
            Guard.Null(element, nameof(element));

            var attribute = element.Attribute(attributeName);
            if (attribute == null)
                throw new ArgumentException("Required attribute " + attributeName + " not found", nameof(attributeName));
            // Conversion uses the current culture, and a value that cannot be converted throws
            // instead of producing a default.
            return (TResult)Convert.ChangeType(attribute.Value, typeof(TResult));
        }

        /// <summary>
        /// Get the value of a required element.
        /// </summary>
        /// <param name="source">The source XML container.</param>
        /// <param name="elementName">The name of the element.</param>
        /// <returns>The value of the element.</returns>
        /// <exception cref="ArgumentException">If the element does not exist.</exception>
        public static XElement RequiredElement(this XContainer source, XName elementName)
        {
            Guard.Null(source, nameof(source));

            // Only the first direct child with this name is returned.
            var element = source.Element(elementName);
            if (element == null)
                throw new ArgumentException("Required element " + elementName + " not found", nameof(elementName));

            return element;
        }

        /// <summary>
        /// Deserialize an xml element at a particular location.
        /// </summary>
        /// <typeparam name="TResult">The result to return.</typeparam>
        /// <param name="source">The source XML container.</param>
        /// <param name="elementName">The element to deserialize.</param>
        /// <param name="defaultValue">The default value to use if the element does not exist.</param>
        /// <returns>The default value if the element is null; otherwise the value of 'TResult'.</returns>
        public static TResult OptionalElement<TResult>(this XContainer source, XName elementName, TResult defaultValue = default(TResult))
            where TResult : IConvertible
        {
            Guard.Null(source, nameof(source));
            Guard.Null(elementName, nameof(elementName));

            var element = source.Element(elementName);

            // element.Value concatenates the text of all descendants, so an element with nested
            // children converts their joined text.
            return element == null ? defaultValue : (TResult)Convert.ChangeType(element.Value, typeof(TResult));
        }

        /// <summary>
        /// Deserialize an xml element at a particular location.
        /// </summary>
        /// <typeparam name="TResult">The result to return.</typeparam>
        /// <param name="source">The source XML container.</param>
        /// <param name="elementName">The element to deserialize.</param>
        /// <param name="xmlDeserializer">A method to deserialize the XML container.</param>
        /// <returns>Null if the element is null; otherwise the value of 'TResult'.</returns>
        public static TResult OptionalElement<TResult>(this XContainer source, XName elementName, Func<XContainer, TResult> xmlDeserializer)
            where TResult : class
        {
            Guard.Null(source, nameof(source));
            var element = source.Element(elementName);

            // The deserializer runs only when the element exists, and it receives that child
            // element, not the source container.
            return element == null ? null : xmlDeserializer(element);
        }
    }
}
