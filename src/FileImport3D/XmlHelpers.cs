/*
 * Pulls typed values out of an XML tree in which each value element names its kind in a mandatory
 * type attribute, such as "Integer", "Float", "String", "Structure" or "Vector", and each getter
 * accepts only its own kinds. A call by name first resolves the child through Get, which follows
 * slash-separated paths one direct child at a time. If that child is absent, the call throws
 * FormatException when mandatory is true and otherwise returns the caller's default. A found child
 * goes to the matching single-element overload, which checks the type attribute before parsing the
 * inner text, and attribute getters apply the same mandatory-or-default rule to attributes.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace Galmevo.EVLibrary.FileImport3D
{
    class XmlHelpers
    {
        /// <summary>
        /// Static backing field, so a value set by one caller is seen by every other caller in the
        /// process.
        /// </summary>
        static string _RootNamespace;
        public static string RootNamespace
        {
            get { return XmlHelpers._RootNamespace; }
            set { XmlHelpers._RootNamespace = value; }
            
        }
        /// <summary>
        /// Matches only direct children and takes the first one with the name; a path such as
        /// "A/B/C" splits at its first slash into "A" and "B/C", so each recursion steps down one
        /// level and returns null as soon as a segment is missing.
        /// </summary>
        public static XmlElement Get(XmlElement element, string name)
        {
            if (name.Contains("/"))
            {
                string[] names = name.Split(new char[] { '/' }, 2);
                XmlElement child = Get(element, names[0]);
                if (child == null) return null;
                return Get(child, names[1]);
            }
            // A null starting element gives null rather than an exception, so callers can pass a
            // parent that may itself be missing.
            if (element == null) return null;
            return element[name];
        }
		// Returns the instance of element corresponding to name at a given row position
        // within the element hierarchy. Returns null if not found.
        public static XmlElement Get(XmlElement element, string name, int position)
        {
            if (element == null) return null;
            // Unlike the two-argument Get, this searches descendants at any depth in document
            // order, so position counts matches across the whole subtree; a position at or past
            // the count gives null.
            XmlNodeList list = element.GetElementsByTagName(name);
            if (position < list.Count)
                return (XmlElement)list[position];
            return null;
        }

        static string GetValue(XmlElement element, string name)
        {
            XmlElement child = Get(element, name);
            if (child == null) return null;
            return child.InnerText;
        }

        /// <summary>
        /// A missing child is logged at INFO level and answered with defaultValue instead of an
        /// exception; present text parses with the invariant culture, so "1.5" reads as 1.5 on any
        /// machine locale.
        /// </summary>
        static double GetDouble(XmlElement element, string name, double defaultValue)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                Galmevo.Utils.IO.LogFile.Add(Galmevo.Utils.IO.LogLevel.INFO, "Element " + name + " not found");
                return defaultValue;
            }
            return double.Parse(child.InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }

        static int GetInt(XmlElement element, string name, int defaultValue)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                Galmevo.Utils.IO.LogFile.Add(Galmevo.Utils.IO.LogLevel.INFO, "Element " + name + " not found");
                return defaultValue;
            }
            // Parses with the current thread culture, unlike GetDouble above.
            return int.Parse(child.InnerText);
        }

        static bool GetBoolean(XmlElement element, string name, bool defaultValue)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                Galmevo.Utils.IO.LogFile.Add(Galmevo.Utils.IO.LogLevel.INFO, "Element " + name + " not found");
                return defaultValue;
            }
            // Only "1" or "true" in any letter case counts as true; other text, such as "yes" or
            // "0", gives false without an error.
            return child.InnerText == "1" || child.InnerText.ToLower() == "true";
        }

        static DateTime GetDate(XmlElement element, string name, DateTime defaultValue)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                Galmevo.Utils.IO.LogFile.Add(Galmevo.Utils.IO.LogLevel.INFO, "Element " + name + " not found");
                return defaultValue;
            }
            // RoundtripKind keeps the kind the text implies: a trailing Z gives a UTC value, and
            // text with no zone stays Unspecified.
            return DateTime.Parse(child.InnerText, null, System.Globalization.DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Reads an attribute of element itself, not of a child; a missing attribute throws only
        /// when mandatory is set, otherwise defaultValue comes back, null when not given. The typed
        /// overloads below differ only in how the text is parsed.
        /// </summary>
        public static string GetAttribute(XmlElement element, string attributeName, bool mandatory = false, string defaultValue = null)
        {
            XmlAttribute test = element.Attributes[attributeName];
            if (test == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + attributeName);
                return defaultValue;
            }
            else
                return element.Attributes[attributeName].Value;
        }

        public static double GetAttribute(XmlElement element, string attributeName, bool mandatory, double defaultValue)
        {
            XmlAttribute test = element.Attributes[attributeName];
            if (test == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + attributeName);
                return defaultValue;
            }
            else
                return double.Parse(element.Attributes[attributeName].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The overload is chosen by the type of defaultValue: passing the int literal 0 binds
        /// here, because C# prefers long over both double and ulong for an int argument.
        /// </summary>
        public static long GetAttribute(XmlElement element, string attributeName, bool mandatory, long defaultValue)
        {
            XmlAttribute test = element.Attributes[attributeName];
            if (test == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + attributeName);
                return defaultValue;
            }
            else
                return long.Parse(element.Attributes[attributeName].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static ulong GetAttribute(XmlElement element, string attributeName, bool mandatory, ulong defaultValue)
        {
            XmlAttribute test = element.Attributes[attributeName];
            if (test == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + attributeName);
                return defaultValue;
            }
            else
                return ulong.Parse(element.Attributes[attributeName].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Resolves the child by name or path, then the single-element overload requires
        /// type="Integer" on it.
        /// </summary>
        public static bool GetBool(XmlElement element, string name, bool mandatory, bool defaultValue)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return defaultValue;
            }
            return XmlHelpers.GetBool(child);
        }

        public static bool GetBool(XmlElement el)
        {
            //<Bool name="RemoteBlasting" type="Integer">1</Bool>
            string type = XmlHelpers.GetAttribute(el, "type", true, "");
            if (type != "Integer")
            {
                throw new FormatException("Incorrect data type: " + type);
            }
            // Empty text reads as false rather than failing to parse.
            if (String.IsNullOrEmpty(el.InnerText))
            {
                return false;
            }
            // Only the number 1 means true: "2" gives false, and non-numeric text throws
            // FormatException from int.Parse.
            return (int.Parse(el.InnerText) == 1);
        }

        /// <summary>
        /// The value is read as Int32 and cast, so in the default unchecked context "-1" comes back
        /// as 4294967295, and text above Int32.MaxValue throws OverflowException.
        /// </summary>
        public static UInt32 GetUInt32(XmlElement element, string name, bool mandatory, int defaultValue = 0)
        {
            return (UInt32)XmlHelpers.GetInt32(element, name, mandatory, defaultValue);
        }

        public static UInt32 GetUInt32(XmlElement element, string name, bool mandatory, UInt16 defaultValue)
        {
            return (UInt32)XmlHelpers.GetInt32(element, name, mandatory, defaultValue);
        }

        /// <summary>
        /// With a UInt32 default the text is read as Int64 first, so "3000000000" parses and casts
        /// to 3000000000 instead of overflowing.
        /// </summary>
        public static UInt32 GetUInt32(XmlElement element, string name, bool mandatory, UInt32 defaultValue)
        {
            return (UInt32)XmlHelpers.GetInt64(element, name, mandatory, defaultValue);
        }

        public static Int32 GetInt32(XmlElement element, string name, bool mandatory, Int32 defaultValue)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return defaultValue;
            }
            return XmlHelpers.GetInt32(child);
        }

        /// <summary>
        /// The type attribute is itself mandatory, so an element without one throws "Missing
        /// mandatory field :type" before any parsing.
        /// </summary>
        public static Int32 GetInt32(XmlElement el)
        {
            //<Int32 name="Hole_Number" type="Integer">0</Int32>
            string type = XmlHelpers.GetAttribute(el, "type", true, "");
            if (type != "Integer")
            {
                throw new FormatException("Incorrect data type: " + type);
            }
            // An empty element reads as 0 rather than throwing.
            if (String.IsNullOrEmpty(el.InnerText))
            {
                return 0;
            }
            return int.Parse(el.InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static Int64 GetInt64(XmlElement element, string name, bool mandatory = false, Int64 defaultValue = 0)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return defaultValue;
            }
            return XmlHelpers.GetInt64(child);
        }

        /// <summary>
        /// Same checks as GetInt32, but accepts the full Int64 range, which the UInt32-default
        /// overload above relies on.
        /// </summary>
        public static Int64 GetInt64(XmlElement el)
        {
            //<Int32 name="Hole_Number" type="Integer">0</Int32>
            string type = XmlHelpers.GetAttribute(el, "type", true, "");
            if (type != "Integer")
            {
                throw new FormatException("Incorrect data type: " + type);
            }
            if (String.IsNullOrEmpty(el.InnerText))
            {
                return 0;
            }
            return Int64.Parse(el.InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static double GetFloat(XmlElement element, string name, bool mandatory = false, double defaultValue = 0)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return defaultValue;
            }
            return XmlHelpers.GetFloat(child);
        }

        /// <summary>
        /// The type must be exactly "Float"; an element tagged "Integer" is rejected here even
        /// though its text would parse, which GetUnknownFloat accepts.
        /// </summary>
        public static double GetFloat(XmlElement el)
        {
            //<Float name="X" type="float">328497.832500</Float>
            string type = XmlHelpers.GetAttribute(el, "type", true, "");
            if (type != "Float")
            {
                throw new FormatException("Incorrect data type: " + type);
            }
            if (String.IsNullOrEmpty(el.InnerText))
            {
                return 0d;
            }
            return double.Parse(el.InnerText, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static double GetUnknownFloat(XmlElement element, string name, bool mandatory, double defaultValue)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return defaultValue;
            }
            return XmlHelpers.GetUnknownFloat(child);
        }

        /// <summary>
        /// Picks the parse by the type attribute and always returns a double; any other type, such
        /// as "String", throws FormatException.
        /// </summary>
        public static double GetUnknownFloat(XmlElement el)
        {
            //<Float name="Drill_Head_Azimuth" type="ScaledInteger" scaling_factor="0.1">4</Float>
            string type = XmlHelpers.GetAttribute(el, "type", true, "");
            if (type == "ScaledInteger")
            {
                // Scaled values are parsed entirely by ScaledInteger.CreateFromXml.
                return ScaledInteger.CreateFromXml(el).Value;
            }
            else if (type == "Integer")
            {
                if (String.IsNullOrEmpty(el.InnerText))
                {
                    return 0d;
                }
                // Parsed as int and then widened, so integer text outside the Int32 range throws
                // OverflowException although a double could hold it.
                return int.Parse(el.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (type == "Float")
            {
                if (String.IsNullOrEmpty(el.InnerText))
                {
                    return 0d;
                }
                return double.Parse(el.InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                throw new FormatException("Incorrect data type: " + type);
            }
        }

        public static string GetString(XmlElement element, string name, bool mandatory = false, string defaultValue = null)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return defaultValue;
            }
            return XmlHelpers.GetString(child);
        }

        /// <summary>
        /// InnerText joins the text of all descendants, so nested markup inside a String element is
        /// flattened into one string.
        /// </summary>
        public static string GetString(XmlElement el)
        {
            //<String name="Hole_Type" type="String">blast</String>
            string type = XmlHelpers.GetAttribute(el, "type", true, "");
            if (type != "String")
            {
                throw new FormatException("Invalid data type: " + type);
            }
            return el.InnerText;
        }

        /// <summary>
        /// When the element is optional and absent, the result is DateTime.MinValue unless the
        /// caller passes another default.
        /// </summary>
        public static DateTime GetDateTime(XmlElement element, string name, bool mandatory = false, DateTime defaultValue = default)
        {
            //<DateTime name="Last_Updated_Time" type="Structure">
            //    <Float name="dateTimeValue" type="double">360900176.000000</Float>
            //    <Integer name="isAtomicClockReferenced" type="INT32">0</Integer>
            //</DateTime>
            XmlElement child = Get(element, name);
            if (child == null)
            {
                if (mandatory)
                    throw new FormatException("Missing mandatory field :" + name);
                return defaultValue;
            }
            return XmlHelpers.GetDateTime(child);
        }

        /// <summary>
        /// Both children are read as mandatory through GetFloat and GetInt32, so each must exist
        /// and carry the type those getters demand, or FormatException is thrown.
        /// </summary>
        public static DateTime GetDateTime(XmlElement el)
        {
            string type = XmlHelpers.GetAttribute(el, "type", true, "");
            if (type != "Structure")
            {
                throw new FormatException("Invalid data type: " + type);
            }
            double secondsSince1980 = XmlHelpers.GetFloat(el, "dateTimeValue", true, 0d);
            Int32 isAtomicClockReferenced = XmlHelpers.GetInt32(el, "isAtomicClockReferenced", true, 0);
            DateTime epoch = new DateTime(1980, 1, 6);
            // The float value counts seconds from the epoch above, so a dateTimeValue of 86400
            // gives the day after it; the result has Unspecified kind because the epoch is built
            // without one.
            return epoch.AddSeconds(secondsSince1980);
        }

        /// <summary>
        /// No mandatory flag here: a missing child always gives null, while a present but empty
        /// Vector gives an empty list.
        /// </summary>
        public static List<string> GetVector(XmlElement element, string name)
        {
            XmlElement child = Get(element, name);
            if (child == null)
            {
                return null;
            }
            return XmlHelpers.GetVector(child);
        }

        public static List<string> GetVector(XmlElement el)
        {
            string type = XmlHelpers.GetAttribute(el, "type", true, "");
            if (type != "Vector")
            {
                throw new FormatException("Invalid data type: " + type);
            }
            List<string> vector = new List<string>();
            // Every child node adds an entry, not only elements, in document order; each entry is
            // the node's InnerText, so a nested element contributes its joined text.
            foreach (XmlNode node in el.ChildNodes)
            {
                vector.Add(node.InnerText);
            }
            return vector;
        }

        /// <summary>
        /// Checks direct children only and does not split slash paths as Get does, so "A/B" is
        /// looked up as one literal name.
        /// </summary>
        public static bool HasChild(XmlElement element, string name)
        {
            if (element == null) return false;
            return (element[name] != null);
        }

        /// <summary>
        /// Searches all descendants at any depth; element must be non-null here, unlike with Get.
        /// </summary>
        public static XmlNodeList GetList(XmlElement element, string name)
        {
            return element.GetElementsByTagName(name);
        }

    }
}
