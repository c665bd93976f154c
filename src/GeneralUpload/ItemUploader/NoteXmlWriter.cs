using System;
using System.IO;
using System.Xml;
using Talnelio.Common.EcmExporter;
using System.Text;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Represents XmlWriter customized to write Notes names
    /// </summary>
    public class NoteXmlWriter : IDisposable
    {
        /// <summary>
        /// Gets the XML writer.
        /// </summary>
        /// <value>
        /// The XML writer.
        /// </value>
        public XmlWriter XmlWriter { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="NoteXmlWriter"/> class.
        /// </summary>
        /// <param name="outputFileName">Output name of the file.</param>
        /// <param name="settings">The settings.</param>
        public NoteXmlWriter(string outputFileName, XmlWriterSettings settings)
        {
            // The caller's settings object is changed here, so UTF-8 stays set on it after this
            // call.
            settings.Encoding = Encoding.UTF8;
            XmlWriter = XmlWriter.Create(outputFileName, settings);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NoteXmlWriter"/> class.
        /// </summary>
        /// <param name="output">The output.</param>
        /// <param name="settings">The settings.</param>
        public NoteXmlWriter(Stream output, XmlWriterSettings settings)
        {
            settings.Encoding = Encoding.UTF8;
            XmlWriter = XmlWriter.Create(output, settings);
        }

        /// <summary>
        /// Writes an attribute.
        /// </summary>
        /// <param name="localName">Local name of the attribute.</param>
        /// <param name="value">Value for the attribute.</param>
        /// <remarks>The prefix defaults to string.Empty.</remarks>
        public void WriteAttributeString(string localName, string value)
        {
            // Characters that XML 1.0 cannot hold are removed first, because XmlWriter rejects
            // them when character checking is on. Names and namespaces are passed through
            // unchanged.
            value = NoteXmlUtils.RemoveXmlInvalidCharacters(value);
            XmlWriter.WriteAttributeString(localName, value);
        }

        /// <summary>
        /// Writes an attribute.
        /// </summary>
        /// <param name="localName">Local name of the attribute.</param>
        /// <param name="ns">Namespace URI.</param>
        /// <param name="value">Value for the attribute.</param>
        /// <remarks>The prefix defaults to string.Empty.</remarks>
        public void WriteAttributeString(string localName, string ns, string value)
        {
            value = NoteXmlUtils.RemoveXmlInvalidCharacters(value);
            XmlWriter.WriteAttributeString(localName, ns, value);
        }

        /// <summary>
        /// Writes an attribute.
        /// </summary>
        /// <param name="prefix">Prefix for the attribute.</param>
        /// <param name="localName">Local name of the attribute.</param>
        /// <param name="ns">Namespace URI.</param>
        /// <param name="value">Value for the attribute.</param>
        public void WriteAttributeString(string prefix, string localName, string ns, string value)
        {
            value = NoteXmlUtils.RemoveXmlInvalidCharacters(value);
            XmlWriter.WriteAttributeString(prefix, localName, ns, value);
        }

        /// <summary>
        /// Writes an element.
        /// </summary>
        /// <param name="localName">Local name of the element.</param>
        /// <param name="value">Value for the element.</param>
        /// <remarks>The prefix default to string.Empty.</remarks>
        public void WriteElementString(string localName, string value)
        {
            value = NoteXmlUtils.RemoveXmlInvalidCharacters(value);
            XmlWriter.WriteElementString(localName, value);
        }

        /// <summary>
        /// Writes an end attribute.
        /// </summary>
        public void WriteEndAttribute()
        {
            XmlWriter.WriteEndAttribute();
        }

        /// <summary>
        /// Writes an end element.
        /// </summary>
        public void WriteEndElement()
        {
            XmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes a processing instruction.
        /// </summary>
        /// <param name="name">Name of the processing instruction.</param>
        /// <param name="text">Text for the processing instruction.</param>
        public void WriteProcessingInstruction(string name, string text)
        {
            // Passed through unfiltered. The text must already be valid for a processing
            // instruction.
            XmlWriter.WriteProcessingInstruction(name, text);
        }

        /// <summary>
        /// Writes raw data.
        /// </summary>
        /// <param name="data">Raw data.</param>
        public void WriteRaw(string data)
        {
            // Raw data bypasses both filtering and escaping, so it has to be well-formed XML
            // already.
            XmlWriter.WriteRaw(data);
        }

        /// <summary>
        /// Writes a start attribute.
        /// </summary>
        /// <param name="localName">Local name of the element.</param>
        /// <param name="ns">Namespace URI.</param>
        public void WriteStartAttribute(string localName, string ns)
        {
            // The value written after this goes through WriteString, which filters it, and the
            // attribute ends with WriteEndAttribute.
            XmlWriter.WriteStartAttribute(localName, ns);
        }

        /// <summary>
        /// Writes a start document.
        /// </summary>
        public void WriteStartDocument()
        {
            XmlWriter.WriteStartDocument();
        }

        /// <summary>
        /// Writes a start document.
        /// </summary>
        /// <param name="standalone">True if 'yes. or 'no'.</param>
        public void WriteStartDocument(bool standalone)
        {
            XmlWriter.WriteStartDocument(standalone);
        }

        /// <summary>
        /// Writes a start element.
        /// </summary>
        /// <param name="localName">Local name of the element.</param>
        /// <remarks>The prefix defaults to string.Empty.</remarks>
        public void WriteStartElement(string localName)
        {
            XmlWriter.WriteStartElement(localName);
        }

        /// <summary>
        /// Writes a start element.
        /// </summary>
        /// <param name="localName">Local name of the element.</param>
        /// <param name="ns">Namespace URI</param>
        public void WriteStartElement(string localName, string ns)
        {
            XmlWriter.WriteStartElement(localName, ns);
        }

        /// <summary>
        /// Writes a start element.
        /// </summary>
        /// <param name="prefix">Prefix for the element.</param>
        /// <param name="localName">Local name of the element.</param>
        /// <param name="ns">Namespace URI.</param>
        public void WriteStartElement(string prefix, string localName, string ns)
        {
            XmlWriter.WriteStartElement(prefix, localName, ns);
        }

        /// <summary>
        /// Writes text.
        /// </summary>
        /// <param name="text">Text for the attribute.</param>
        public void WriteString(string text)
        {
            text = NoteXmlUtils.RemoveXmlInvalidCharacters(text);
            XmlWriter.WriteString(text);
        }

        /// <summary>
        /// Writes a value.
        /// </summary>
        /// <param name="value">Value of the attribute.</param>
        public void WriteValue(string value)
        {
            value = NoteXmlUtils.RemoveXmlInvalidCharacters(value);
            XmlWriter.WriteValue(value);
        }

        /// <summary>
        /// When implemented in a derived class, closes this stream and the underlying stream.
        /// </summary>
        public void Close()
        {
            XmlWriter.Close();
        }

        /// <summary>
        /// When implemented in a derived class, clears buffers for this stream and causes any buffered data to be written to the underlying device.
        /// </summary>
        public void Flush()
        {
            XmlWriter.Flush();
        }

        #region IDisposable Members

        /// <summary>
        /// Releases all resources used by this <see cref="T:System.IO.Stream"></see>.
        /// </summary>
        public void Dispose()
        {
            // Disposing also releases the file or stream that the inner writer was created on.
            if (XmlWriter != null)
            {
                XmlWriter.Dispose();
            }
        }

        #endregion
    }
}
