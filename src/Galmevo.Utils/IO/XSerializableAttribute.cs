using System;

namespace Galmevo.Utils.IO
{
    /// <summary>
    /// Marks a class that XmlExtendedWriter/XmlExtendedReader store as an object value.
    /// XmlExtendedReader.AddDefaultClasses registers every class that carries it; the stream names
    /// the class by <see cref="Name"/>, or by its full type name when no name is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class XSerializableAttribute : Attribute
    {
        public XSerializableAttribute()
        {
        }

        public XSerializableAttribute(string name)
        {
            Name = name;
        }

        /// <summary>The name the class is stored under; null for the full type name.</summary>
        public string Name { get; }

        /// <summary>The name a type is stored under in a stream.</summary>
        internal static string StreamName(Type type)
        {
            var attr = (XSerializableAttribute)GetCustomAttribute(type, typeof(XSerializableAttribute), false);
            if (attr == null)
                return null;
            return string.IsNullOrEmpty(attr.Name) ? type.FullName : attr.Name;
        }
    }
}
