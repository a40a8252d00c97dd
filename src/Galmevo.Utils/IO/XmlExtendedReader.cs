using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace Galmevo.Utils.IO
{
    /// <summary>
    /// Reads what XmlExtendedWriter writes. It is an XmlReader over an inner XmlReader, to which
    /// the plain XmlReader members are handed on.
    /// <para>Each ReadX(name) reads the value element of that name if it is the next element, and
    /// otherwise reads nothing and gives the default, so values a document lacks keep their
    /// defaults. An object value is created from its stored type name, registered under its id
    /// (so that later references, and references from inside it, find it), and its own ReadXml
    /// is called positioned on the first node inside the value element; ReadObjectValue then
    /// reads up to and including the value element's end tag, skipping whatever ReadXml left.
    /// </para>
    /// <para>Type names are looked up in the registry that AddDefaultClasses fills with the
    /// XSerializable classes; other types are stored with their assembly and found through it.
    /// </para>
    /// </summary>
    public class XmlExtendedReader : XmlReader
    {
        private readonly XmlReader _Inner;
        private readonly Dictionary<string, Type> _Classes = new Dictionary<string, Type>();
        private readonly Dictionary<int, object> _Objects = new Dictionary<int, object>();
        // One entry per open ReadWrapper: whether it opened an element that EndWrapper must close.
        private readonly Stack<bool> _Wrappers = new Stack<bool>();

        public XmlExtendedReader(Stream stream)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            settings.CloseInput = false;
            _Inner = XmlReader.Create(stream, settings);
            XmlRootName = XmlExtendedWriter.DEFAULT_ROOT_NAME;
        }

        #region Properties

        /// <summary>The document element BeginDoc expects; a document with another is refused.</summary>
        public string XmlRootName { get; set; }

        /// <summary>The description read by BeginDoc.</summary>
        public string Description { get; private set; }

        #endregion

        #region Type registry

        /// <summary>
        /// Registers the XSerializable classes of the loaded assemblies that the predicate accepts.
        /// </summary>
        public void AddDefaultClasses(Func<Assembly, bool> checkAssembly)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || (checkAssembly != null && !checkAssembly(asm)))
                    continue;
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    string name = XSerializableAttribute.StreamName(type);
                    if (name != null && !_Classes.ContainsKey(name))
                        _Classes.Add(name, type);
                }
            }
        }

        private Type FindType(string name)
        {
            if (_Classes.TryGetValue(name, out Type type))
                return type;

            int comma = name.IndexOf(',');
            if (comma > 0)
            {
                string typeName = name.Substring(0, comma).Trim();
                string asmName = name.Substring(comma + 1).Trim();
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (asm.GetName().Name == asmName)
                    {
                        type = asm.GetType(typeName);
                        if (type != null)
                            return type;
                    }
                }
                type = Type.GetType(name);
                if (type != null)
                    return type;
            }
            throw new XmlException(string.Format("Type \"{0}\" is not a registered class", name));
        }

        #endregion

        #region Document

        /// <summary>
        /// Reads the start of the document; refuses one whose document element is not
        /// <see cref="XmlRootName"/>.
        /// </summary>
        public void BeginDoc()
        {
            if (_Inner.MoveToContent() != XmlNodeType.Element)
                throw new XmlException("The stream holds no document");
            if (_Inner.LocalName != XmlRootName)
                throw new XmlException(string.Format("The document is a \"{0}\", not a \"{1}\"", _Inner.LocalName, XmlRootName));
            Description = _Inner.GetAttribute(XmlExtendedWriter.ATTR_DESCRIPTION);
            _Wrappers.Clear();
            ReadWrapper();
        }

        public void EndDoc()
        {
            EndWrapper();
        }

        /// <summary>Reads a document written by XmlExtendedWriter.WriteRoot and gives its object.</summary>
        public object ReadRoot()
        {
            BeginDoc();
            object root = ReadObjectValue(XmlExtendedWriter.ROOT_VALUE_NAME);
            EndDoc();
            return root;
        }

        #endregion

        #region Values

        public string ReadString(string name)
        {
            return ReadString(name, null);
        }

        public string ReadString(string name, string defaultValue)
        {
            return ReadText(name, out string text) ? text : defaultValue;
        }

        public int ReadInt(string name)
        {
            return ReadInt(name, 0);
        }

        public int ReadInt(string name, int defaultValue)
        {
            return ReadText(name, out string text) && text != null ? ParseInt(text) : defaultValue;
        }

        public int? ReadNullableInt(string name)
        {
            return ReadText(name, out string text) && text != null ? ParseInt(text) : (int?)null;
        }

        // A value written as a float (e.g. a font size) is rounded to the nearest integer.
        private static int ParseInt(string text)
        {
            if (int.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value))
                return value;
            return (int)Math.Round(XmlConvert.ToDouble(text));
        }

        public double ReadDouble(string name)
        {
            return ReadDouble(name, 0.0);
        }

        public double ReadDouble(string name, double defaultValue)
        {
            return ReadText(name, out string text) && text != null ? XmlConvert.ToDouble(text) : defaultValue;
        }

        public bool ReadBool(string name)
        {
            return ReadBool(name, false);
        }

        public bool ReadBool(string name, bool defaultValue)
        {
            return ReadText(name, out string text) && text != null ? XmlConvert.ToBoolean(text) : defaultValue;
        }

        public byte ReadByte(string name, byte defaultValue)
        {
            return ReadText(name, out string text) && text != null ? XmlConvert.ToByte(text) : defaultValue;
        }

        /// <summary>Reads an enum value of the given type; a missing one gives the type's zero value.</summary>
        public object ReadEnum(string name, Type enumType)
        {
            if (ReadText(name, out string text) && text != null)
                return Enum.Parse(enumType, text.Trim());
            return Enum.ToObject(enumType, 0);
        }

        /// <summary>
        /// Reads any value written by XmlExtendedWriter.WriteValue or WriteObjectRef: null, a
        /// scalar, an object created from its type, or the object a reference points at. Gives
        /// null when the next element is not the named one.
        /// </summary>
        public object ReadObjectValue(string name)
        {
            if (!AtElement(name))
                return null;
            return ReadValueElement();
        }

        /// <summary>
        /// Reads a list written by WriteList, adding its items to the given list (emptied first
        /// when clearFirst). A list missing from the document adds nothing. Items carry their own
        /// types, so itemType is not needed (the one caller that passes it passes null).
        /// </summary>
        public void ReadList(string name, IList list, Type itemType = null, bool clearFirst = false)
        {
            if (!AtElement(name))
                return;
            if (clearFirst)
                list.Clear();
            if (IsNullElement() || _Inner.IsEmptyElement)
            {
                _Inner.Read();
                return;
            }
            int depth = _Inner.Depth;
            _Inner.ReadStartElement();
            while (_Inner.MoveToContent() == XmlNodeType.Element)
                list.Add(ReadValueElement());
            ReadEnd(depth);
        }

        public void ReadArray<T>(string name, ref T[] array)
        {
            if (!ReadText(name, out string text))
                return;
            if (text == null)
            {
                array = null;
                return;
            }
            string[] parts = SplitText(text);
            array = new T[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                array[i] = (T)FromText(parts[i], typeof(T));
        }

        public void ReadArray2<T>(string name, ref T[,] array)
        {
            if (!AtElement(name))
                return;
            if (IsNullElement())
            {
                _Inner.Skip();
                array = null;
                return;
            }
            int rows = XmlConvert.ToInt32(_Inner.GetAttribute(XmlExtendedWriter.ATTR_ROWS));
            int cols = XmlConvert.ToInt32(_Inner.GetAttribute(XmlExtendedWriter.ATTR_COLS));
            string[] parts = SplitText(_Inner.ReadElementContentAsString());
            if (parts.Length != rows * cols)
                throw new XmlException(string.Format("\"{0}\" holds {1} items, not {2} x {3}", name, parts.Length, rows, cols));
            array = new T[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    array[r, c] = (T)FromText(parts[r * cols + c], typeof(T));
        }

        /// <summary>Reads the start of the element written by WriteWrapper (whatever its name).</summary>
        public void ReadWrapper()
        {
            if (_Inner.MoveToContent() == XmlNodeType.Element && !_Inner.IsEmptyElement)
            {
                _Wrappers.Push(true);
                _Inner.ReadStartElement();
            }
            else
            {
                if (_Inner.NodeType == XmlNodeType.Element)
                    _Inner.Read();
                _Wrappers.Push(false);
            }
        }

        /// <summary>Skips what is left inside the wrapper and reads its end.</summary>
        public void EndWrapper()
        {
            if (_Wrappers.Count > 0 && !_Wrappers.Pop())
                return;
            while (_Inner.MoveToContent() != XmlNodeType.EndElement && !_Inner.EOF)
                _Inner.Skip();
            if (_Inner.NodeType == XmlNodeType.EndElement)
                _Inner.ReadEndElement();
        }

        private bool AtElement(string name)
        {
            return _Inner.MoveToContent() == XmlNodeType.Element && _Inner.LocalName == name;
        }

        private bool IsNullElement()
        {
            return _Inner.GetAttribute(XmlExtendedWriter.ATTR_NULL) == "true";
        }

        // Reads the text of the named element: false when it is not the next element, text null
        // for a null value.
        private bool ReadText(string name, out string text)
        {
            text = null;
            if (!AtElement(name))
                return false;
            if (IsNullElement())
                _Inner.Skip();
            else
                text = _Inner.ReadElementContentAsString();
            return true;
        }

        private object ReadValueElement()
        {
            if (IsNullElement())
            {
                _Inner.Skip();
                return null;
            }

            string refID = _Inner.GetAttribute(XmlExtendedWriter.ATTR_REF);
            if (refID != null)
            {
                _Inner.Skip();
                if (!_Objects.TryGetValue(XmlConvert.ToInt32(refID), out object target))
                    throw new XmlException(string.Format("Reference to object {0}, which is not in the document before it", refID));
                return target;
            }

            string typeName = _Inner.GetAttribute(XmlExtendedWriter.ATTR_TYPE);
            if (typeName == null)
                return _Inner.ReadElementContentAsString();

            Type type = FindType(typeName);
            if (!typeof(IXmlSerializable).IsAssignableFrom(type) || XmlExtendedWriter.IsScalarType(type))
                return FromText(_Inner.ReadElementContentAsString(), type);

            object obj = Activator.CreateInstance(type, true);
            string id = _Inner.GetAttribute(XmlExtendedWriter.ATTR_ID);
            if (id != null)
                _Objects[XmlConvert.ToInt32(id)] = obj;

            if (_Inner.IsEmptyElement)
            {
                _Inner.Read();
                return obj;
            }
            int depth = _Inner.Depth;
            _Inner.ReadStartElement();
            ((IXmlSerializable)obj).ReadXml(this);
            ReadEnd(depth);
            return obj;
        }

        // Skips what is left inside the element at the given depth and reads its end tag.
        private void ReadEnd(int depth)
        {
            while (!_Inner.EOF)
            {
                XmlNodeType nodeType = _Inner.MoveToContent();
                if (_Inner.Depth <= depth)
                {
                    if (nodeType == XmlNodeType.EndElement && _Inner.Depth == depth)
                        _Inner.ReadEndElement();
                    return;
                }
                _Inner.Skip();
            }
        }

        private static string[] SplitText(string text)
        {
            return text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text.Trim());
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return XmlConvert.ToBoolean(text);
                case TypeCode.Double: return XmlConvert.ToDouble(text);
                case TypeCode.Single: return XmlConvert.ToSingle(text);
                case TypeCode.Int32: return XmlConvert.ToInt32(text);
                case TypeCode.Int64: return XmlConvert.ToInt64(text);
                case TypeCode.Int16: return XmlConvert.ToInt16(text);
                case TypeCode.Byte: return XmlConvert.ToByte(text);
                case TypeCode.SByte: return XmlConvert.ToSByte(text);
                case TypeCode.UInt16: return XmlConvert.ToUInt16(text);
                case TypeCode.UInt32: return XmlConvert.ToUInt32(text);
                case TypeCode.UInt64: return XmlConvert.ToUInt64(text);
                case TypeCode.Decimal: return XmlConvert.ToDecimal(text);
                case TypeCode.DateTime: return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
            }
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
        }

        #endregion

        #region XmlReader, handed on to the inner reader

        public override int AttributeCount => _Inner.AttributeCount;

        public override string BaseURI => _Inner.BaseURI;

        public override int Depth => _Inner.Depth;

        public override bool EOF => _Inner.EOF;

        public override bool IsEmptyElement => _Inner.IsEmptyElement;

        public override string LocalName => _Inner.LocalName;

        public override string NamespaceURI => _Inner.NamespaceURI;

        public override XmlNameTable NameTable => _Inner.NameTable;

        public override XmlNodeType NodeType => _Inner.NodeType;

        public override string Prefix => _Inner.Prefix;

        public override ReadState ReadState => _Inner.ReadState;

        public override string Value => _Inner.Value;

        public override string GetAttribute(int i) => _Inner.GetAttribute(i);

        public override string GetAttribute(string name) => _Inner.GetAttribute(name);

        public override string GetAttribute(string name, string namespaceURI) => _Inner.GetAttribute(name, namespaceURI);

        public override string LookupNamespace(string prefix) => _Inner.LookupNamespace(prefix);

        public override bool MoveToAttribute(string name) => _Inner.MoveToAttribute(name);

        public override bool MoveToAttribute(string name, string ns) => _Inner.MoveToAttribute(name, ns);

        public override bool MoveToElement() => _Inner.MoveToElement();

        public override bool MoveToFirstAttribute() => _Inner.MoveToFirstAttribute();

        public override bool MoveToNextAttribute() => _Inner.MoveToNextAttribute();

        public override bool Read() => _Inner.Read();

        public override bool ReadAttributeValue() => _Inner.ReadAttributeValue();

        public override void ResolveEntity() => _Inner.ResolveEntity();

        public override void Close() => _Inner.Close();

        #endregion
    }
}
