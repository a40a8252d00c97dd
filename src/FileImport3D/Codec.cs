/*
 * Builds a Codec from a named XML child and returns null when the child is missing; the element
 * overload returns a default Codec without reading the element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Galmevo.EVLibrary.FileImport3D
{
    class Codec
    {
        public bool bitPackCodec = false;
        public List<String> inputs = new();

        public static Codec CreateFromXml(XmlElement parent, string name)
        {
            var el = XmlHelpers.Get(parent, name);
            if (el == null) return null;
            return CreateFromXml(el);
        }

        public static Codec CreateFromXml(XmlElement el)
        {
            Codec ret = new();
            return ret;
        }
    }
}
