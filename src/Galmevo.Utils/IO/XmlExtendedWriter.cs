using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Galmevo.Utils.IO
{
    /// <summary>
    /// Writes object graphs as XML, for XmlExtendedReader to read back. It is an XmlWriter over an
    /// inner XmlWriter, to which the plain XmlWriter members are handed on.
    /// <para>A value is an element named by the caller. An object value (IXmlSerializable) carries
    /// the stored name of its type (see XSerializableAttribute) and an id, and holds what its own
    /// WriteXml writes; a later WriteValue or WriteObjectRef of the same object writes only a
    /// reference to that id. Scalars (numbers, bool, string, enums, and types whose TypeConverter
    /// converts to and from text, such as Rectangle) are written as text, with their type when
    /// written as an object. A null value is an element with null="true". Lists hold one element
    /// per item, arrays hold their items as text separated by spaces.</para>
    /// <para>BeginDoc/EndDoc open and close the document element, named <see cref="XmlRootName"/>,
    /// with the <see cref="Description"/> as an attribute.</para>
    /// </summary>
    public class XmlExtendedWriter : XmlWriter
    {
        public const string DEFAULT_ROOT_NAME = "XmlExtendedDocument";
        internal const string ATTR_TYPE = "type";
        internal const string ATTR_ID = "id";
        internal const string ATTR_REF = "ref";
        internal const string ATTR_NULL = "null";
        internal const string ATTR_DESCRIPTION = "Description";
        internal const string ATTR_ROWS = "rows";
        internal const string ATTR_COLS = "cols";
        internal const string ITEM_NAME = "Item";
        internal const string ROOT_VALUE_NAME = "Root";

        private readonly XmlWriter _Inner;
        private readonly Dictionary<object, int> _Written = new Dictionary<object, int>(new ReferenceComparer());
        private int _NextID;

        public XmlExtendedWriter(Stream stream, Encoding encoding)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = encoding;
            settings.Indent = true;
            settings.CloseOutput = false;
            // Carriage returns in strings are kept as character references, so they read back.
            settings.NewLineHandling = NewLineHandling.Entitize;
            _Inner = XmlWriter.Create(stream, settings);
            XmlRootName = DEFAULT_ROOT_NAME;
        }

        #region Properties

        /// <summary>The name of the document element written by BeginDoc.</summary>
        public string XmlRootName { get; set; }

        /// <summary>Written as an attribute of the document element; none when null.</summary>
        public string Description { get; set; }

        /// <summary>
        /// A reference (WriteObjectRef) to an object not written in this document is written as
        /// null when true; when false it is an error.
        /// </summary>
        public bool NullMissingReferences { get; set; }

        /// <summary>Asks the objects to leave out their bulk data (e.g. an owner its entities).</summary>
        public bool ShortFormat { get; set; }

        #endregion

        #region Document

        public void BeginDoc()
        {
            _Inner.WriteStartDocument();
            _Inner.WriteStartElement(XmlRootName);
            if (Description != null)
                _Inner.WriteAttributeString(ATTR_DESCRIPTION, Description);
        }

        /// <summary>Closes the document element and flushes to the stream.</summary>
        public void EndDoc()
        {
            _Inner.WriteFullEndElement();
            _Inner.WriteEndDocument();
            _Inner.Flush();
        }

        /// <summary>Writes a whole document holding the one object value.</summary>
        public void WriteRoot(object root)
        {
            BeginDoc();
            WriteValue(ROOT_VALUE_NAME, root);
            EndDoc();
        }

        #endregion

        #region Values

        public void WriteValue(string name, string value)
        {
            if (value == null)
            {
                WriteNull(name);
                return;
            }
            _Inner.WriteStartElement(name);
            _Inner.WriteString(value);
            _Inner.WriteFullEndElement();
        }

        public void WriteValue(string name, int value)
        {
            _Inner.WriteElementString(name, XmlConvert.ToString(value));
        }

        public void WriteValue(string name, double value)
        {
            _Inner.WriteElementString(name, XmlConvert.ToString(value));
        }

        public void WriteValue(string name, float value)
        {
            _Inner.WriteElementString(name, XmlConvert.ToString(value));
        }

        public void WriteValue(string name, bool value)
        {
            _Inner.WriteElementString(name, XmlConvert.ToString(value));
        }

        public void WriteValue(string name, byte value)
        {
            _Inner.WriteElementString(name, XmlConvert.ToString(value));
        }

        /// <summary>
        /// Writes an object value: null, a scalar with its type, a reference to an object already
        /// written, or an IXmlSerializable object with its type and id, holding what its WriteXml
        /// writes.
        /// </summary>
        public void WriteValue(string name, object value)
        {
            if (value == null)
            {
                WriteNull(name);
                return;
            }

            Type type = value.GetType();
            if (value is IXmlSerializable serializable && !IsScalarType(type))
            {
                if (!type.IsValueType && _Written.TryGetValue(value, out int refID))
                {
                    WriteRef(name, refID);
                    return;
                }
                _Inner.WriteStartElement(name);
                _Inner.WriteAttributeString(ATTR_TYPE, TypeName(type));
                if (!type.IsValueType)
                {
                    int id = ++_NextID;
                    _Written.Add(value, id);
                    _Inner.WriteAttributeString(ATTR_ID, XmlConvert.ToString(id));
                }
                serializable.WriteXml(this);
                _Inner.WriteFullEndElement();
            }
            else if (IsScalarType(type))
            {
                _Inner.WriteStartElement(name);
                _Inner.WriteAttributeString(ATTR_TYPE, TypeName(type));
                _Inner.WriteString(ToText(value));
                _Inner.WriteFullEndElement();
            }
            else
            {
                throw new NotSupportedException(string.Format("XmlExtendedWriter can't write a value of type {0}", type.FullName));
            }
        }

        /// <summary>
        /// Writes a reference to an object written (or being written) earlier in this document.
        /// </summary>
        public void WriteObjectRef(string name, object value)
        {
            if (value == null)
            {
                WriteNull(name);
            }
            else if (_Written.TryGetValue(value, out int id))
            {
                WriteRef(name, id);
            }
            else if (NullMissingReferences)
            {
                WriteNull(name);
            }
            else
            {
                throw new InvalidOperationException(string.Format("Reference \"{0}\" to a {1} that is not written in this document", name, value.GetType().FullName));
            }
        }

        /// <summary>Writes a list (any enumerable) with one value element per item.</summary>
        public void WriteList(string name, IEnumerable list)
        {
            if (list == null)
            {
                WriteNull(name);
                return;
            }
            _Inner.WriteStartElement(name);
            foreach (object item in list)
                WriteValue(ITEM_NAME, item);
            _Inner.WriteFullEndElement();
        }

        public void WriteArray<T>(string name, T[] array)
        {
            if (array == null)
            {
                WriteNull(name);
                return;
            }
            _Inner.WriteStartElement(name);
            _Inner.WriteString(JoinText(array));
            _Inner.WriteFullEndElement();
        }

        /// <summary>Writes a 2-D array: its sizes as attributes, its items row by row.</summary>
        public void WriteArray2<T>(string name, T[,] array)
        {
            if (array == null)
            {
                WriteNull(name);
                return;
            }
            _Inner.WriteStartElement(name);
            _Inner.WriteAttributeString(ATTR_ROWS, XmlConvert.ToString(array.GetLength(0)));
            _Inner.WriteAttributeString(ATTR_COLS, XmlConvert.ToString(array.GetLength(1)));
            _Inner.WriteString(JoinText(array));
            _Inner.WriteFullEndElement();
        }

        /// <summary>Opens an element around a group of values; EndWrapper closes it.</summary>
        public void WriteWrapper(string name)
        {
            _Inner.WriteStartElement(name);
        }

        public void EndWrapper()
        {
            _Inner.WriteFullEndElement();
        }

        private void WriteNull(string name)
        {
            _Inner.WriteStartElement(name);
            _Inner.WriteAttributeString(ATTR_NULL, "true");
            _Inner.WriteEndElement();
        }

        private void WriteRef(string name, int id)
        {
            _Inner.WriteStartElement(name);
            _Inner.WriteAttributeString(ATTR_REF, XmlConvert.ToString(id));
            _Inner.WriteEndElement();
        }

        private static string JoinText(IEnumerable items)
        {
            StringBuilder sb = new StringBuilder();
            foreach (object item in items)
            {
                if (sb.Length > 0)
                    sb.Append(' ');
                sb.Append(ToText(item));
            }
            return sb.ToString();
        }

        #endregion

        #region Types and text

        /// <summary>
        /// The name a type is stored under: its XSerializable name, else its full name with the
        /// simple name of its assembly.
        /// </summary>
        internal static string TypeName(Type type)
        {
            return XSerializableAttribute.StreamName(type) ?? type.FullName + ", " + type.Assembly.GetName().Name;
        }

        /// <summary>Types written as text.</summary>
        internal static bool IsScalarType(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime))
                return true;
            if (typeof(IXmlSerializable).IsAssignableFrom(type))
                return false;
            TypeConverter converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string));
        }

        internal static string ToText(object value)
        {
            switch (value)
            {
                case string s: return s;
                case bool b: return XmlConvert.ToString(b);
                case double d: return XmlConvert.ToString(d);
                case float f: return XmlConvert.ToString(f);
                case DateTime dt: return XmlConvert.ToString(dt, XmlDateTimeSerializationMode.RoundtripKind);
                case Enum e: return e.ToString();
                case IFormattable fmt when value.GetType().IsPrimitive || value is decimal:
                    return fmt.ToString(null, CultureInfo.InvariantCulture);
            }
            return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        }

        private class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        #endregion

        #region XmlWriter, handed on to the inner writer

        public override WriteState WriteState => _Inner.WriteState;

        public override void WriteStartDocument() => _Inner.WriteStartDocument();

        public override void WriteStartDocument(bool standalone) => _Inner.WriteStartDocument(standalone);

        public override void WriteEndDocument() => _Inner.WriteEndDocument();

        public override void WriteDocType(string name, string pubid, string sysid, string subset) => _Inner.WriteDocType(name, pubid, sysid, subset);

        public override void WriteStartElement(string prefix, string localName, string ns) => _Inner.WriteStartElement(prefix, localName, ns);

        public override void WriteEndElement() => _Inner.WriteEndElement();

        public override void WriteFullEndElement() => _Inner.WriteFullEndElement();

        public override void WriteStartAttribute(string prefix, string localName, string ns) => _Inner.WriteStartAttribute(prefix, localName, ns);

        public override void WriteEndAttribute() => _Inner.WriteEndAttribute();

        public override void WriteCData(string text) => _Inner.WriteCData(text);

        public override void WriteComment(string text) => _Inner.WriteComment(text);

        public override void WriteProcessingInstruction(string name, string text) => _Inner.WriteProcessingInstruction(name, text);

        public override void WriteEntityRef(string name) => _Inner.WriteEntityRef(name);

        public override void WriteCharEntity(char ch) => _Inner.WriteCharEntity(ch);

        public override void WriteWhitespace(string ws) => _Inner.WriteWhitespace(ws);

        public override void WriteString(string text) => _Inner.WriteString(text);

        public override void WriteSurrogateCharEntity(char lowChar, char highChar) => _Inner.WriteSurrogateCharEntity(lowChar, highChar);

        public override void WriteChars(char[] buffer, int index, int count) => _Inner.WriteChars(buffer, index, count);

        public override void WriteRaw(char[] buffer, int index, int count) => _Inner.WriteRaw(buffer, index, count);

        public override void WriteRaw(string data) => _Inner.WriteRaw(data);

        public override void WriteBase64(byte[] buffer, int index, int count) => _Inner.WriteBase64(buffer, index, count);

        public override void Close() => _Inner.Close();

        public override void Flush() => _Inner.Flush();

        public override string LookupPrefix(string ns) => _Inner.LookupPrefix(ns);

        #endregion
    }
}
