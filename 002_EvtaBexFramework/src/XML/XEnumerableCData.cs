using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using EvtaBex.Framework.Application;

namespace EvtaBex.Framework.XML
{
    /// <summary>
    /// Represents an XCData for complex strings that are not single lines. 
    /// <para>Use case : Queries stored in a configuration file for reporting databases. 
    /// The queries are complex and essentially are strings but are returned as XCData.</para>
    /// </summary>
    public class XEnumerableCData : XCData
    {
        private const char Pipe = '|';

        private readonly IEnumerable<string> _texts;

        /// <summary>
        /// Initializes a new instance of the <see cref="XEnumerableCData"/> class.
        /// </summary>
        /// <param name="texts">The value to initialize the class.</param>
        public XEnumerableCData(IEnumerable<string> texts)
            : base(string.Empty)
        {
            // The sequence is stored, not materialised, and is enumerated again on every WriteTo
            // call. The base value stays empty.
            _texts = texts;
        }

        /// <summary>
        /// Write out this CData node. 
        /// <para>Write the XML schema from the complex enumerable as a CData element.</para>
        /// </summary>
        /// <param name="writer">The <see cref="T:System.Xml.XmlWriter"/> to write to.</param><exception cref="T:System.ArgumentNullException"><paramref name="writer"/> is null.</exception>
        public override void WriteTo(XmlWriter writer)
        {
            Guard.Null(writer, nameof(writer));
            // Wraps a single pipe in CDATA and splits on it to get the markers: "<![CDATA[|]]>"
            // becomes "<![CDATA[" and "]]>".
            var cDataMarkers = new XCData(Pipe.ToString())
                    .ToString()
                    .Split(Pipe);

            writer.WriteRaw(cDataMarkers[0]);
            // Each text is written raw, with no escaping and no separator, so consecutive texts
            // are joined directly.
            foreach (var text in _texts)
                writer.WriteRaw(text);
            writer.WriteRaw(cDataMarkers[1]);
        }
    }
}
