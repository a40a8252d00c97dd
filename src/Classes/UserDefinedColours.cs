/*
 * Holds an ordered list of colours indexed by entity number, seeded from the fixed 17-colour
 * MyPalette. The indexer grows the list on demand with palette colours, while GetColorByIndex
 * wraps around the current list without changing it. Colours persist as ARGB integers, either as
 * numbered UserData keys under a preference root or as an integer list through the extended XML
 * reader and writer. Clone and AssignData copy the list so copies never share it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galmevo.Utils.IO;
using static Galmevo.WinForms.AppUtils;
using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary.Classes
{
    [XSerializable]
    public class UserDefinedColours : IXmlSerializable, System.ICloneable
    {
        /// <summary>
        /// Reset() and AssignData replace this list with a new instance, so a list taken earlier
        /// from Colors stops tracking the object.
        /// </summary>
        private List<Color> _Colors = new List<Color>(); // this is a set of user defined colors for the entities

        // default colors to use
        private readonly Color[] MyPalette =
        {
            Color.FromArgb(0x00, 0x00, 0x00), // black
            Color.FromArgb(0xFF, 0x00, 0xFF),
            Color.FromArgb(0xFF, 0x00, 0xC0),
            Color.FromArgb(0xFF, 0x00, 0x80),
            Color.FromArgb(0xFF, 0x00, 0x40),
            Color.FromArgb(0xFF, 0x00, 0x00),
            Color.FromArgb(0xFF, 0x50, 0x00),
            Color.FromArgb(0xFF, 0xA0, 0x00),
            Color.FromArgb(0xFF, 0xFF, 0x00), // Yellow
            Color.FromArgb(0xA0, 0xFF, 0x00),
            Color.FromArgb(0x50, 0xFF, 0x00),
            Color.FromArgb(0x00, 0xFF, 0x00),
            Color.FromArgb(0x00, 0xFF, 0x80),
            Color.FromArgb(0x00, 0xFF, 0xFF),
            Color.FromArgb(0x00, 0xA0, 0xFF),
            Color.FromArgb(0x00, 0x50, 0xFF),
            Color.FromArgb(0x00, 0x00, 0xFF),
        };

        /// <summary>
        /// Starts with an empty list; GetColorByIndex then falls back to the palette.
        /// </summary>
        public UserDefinedColours() { } // default constructor

        // constructor loading the colours from preferences
        public UserDefinedColours(string preferenceRoot)
            : this()
        {
            LoadColours(preferenceRoot);
        }

        // constructor taking initial count
        public UserDefinedColours(int count)
            : this()
        {
            Reset(count);
        }

        public UserDefinedColours(int count, Color defaultColor)
            : this()
        {
            ResetToColor(count, defaultColor);
        }

        /// <summary>
        /// Reading a negative index returns black and writing one is ignored; an index past the end
        /// first grows the list, so even a read changes Count.
        /// </summary>
        public Color this[int i]
        {
            get => GetColor(i);
            set => SetColor(i, value);
        }

        public List<Color> Colors => _Colors;

        // reset the colour list to the reference set
        public void Reset()
        {
            _Colors = new List<Color>(MyPalette);
        }

        // reset the colour list to a certain length
        public void Reset(int count)
        {
            _Colors.Clear();
            // Palette entries repeat in order: count 20 gives the 17 palette colours followed by
            // palette entries 0, 1 and 2 again, and a negative count makes Enumerable.Range throw.
            _Colors.AddRange(Enumerable.Range(0, count).Select(x => MyPalette[x % MyPalette.Length]));
        }

        // reset the colour list to a certain length filling it with a colour
        public void ResetToColor(int count, Color defaultColor)
        {
            _Colors.Clear();
            _Colors.AddRange(Enumerable.Range(0, count).Select(x => defaultColor));
        }

        // this cycles the colours
        public Color GetColorByIndex(int i)
        {
            // With no colours yet the palette wraps instead; otherwise i wraps the list, so with 3
            // colours i = 7 gives entry 1.
            if (_Colors.Count == 0)
            {
                return MyPalette[i % MyPalette.Length];
            }

            return _Colors[i % _Colors.Count];
        }

        // load a set of colours from preferences
        public void LoadColours(string preferenceRoot)
        {
            // Adds the separator so keys read as root/UserDefinedColorNum and
            // root/UserDefinedColor0 onward, matching SaveColours.
            if (!preferenceRoot.EndsWith("/"))
            {
                preferenceRoot = preferenceRoot + "/";
            }

            _Colors.Clear();
            // A missing count reads as 0, leaving the list empty.
            var aNum = UserData.asInteger(preferenceRoot + "UserDefinedColorNum", 0);
            for (var i = 0; i < aNum; i++)
            {
                _Colors.Add(Color.FromArgb(UserData.asInteger(preferenceRoot + "UserDefinedColor" + i)));
            }
        }

        // save a set of colours to preferences
        public void SaveColours(string preferenceRoot)
        {
            if (!preferenceRoot.EndsWith("/"))
            {
                preferenceRoot = preferenceRoot + "/";
            }

            // Count is written first; LoadColours reads only that many, so numbered keys left from
            // a longer earlier save are ignored.
            UserData.SetValue(preferenceRoot + "UserDefinedColorNum", _Colors.Count);
            for (var i = 0; i < _Colors.Count; i++)
            {
                UserData.SetValue(preferenceRoot + "UserDefinedColor" + i, _Colors[i].ToArgb());
            }
        }

        private Color GetColor(int i)
        {
            if (i < 0)
            {
                return Color.Black;
            }

            // Pads with the palette entry for each new position: with 2 colours, reading i = 4
            // appends entries 2, 3 and 4, then returns entry 4.
            while (i >= _Colors.Count)
            {
                _Colors.Add(MyPalette[_Colors.Count % MyPalette.Length]);
            }

            return _Colors[i];
        }

        private void SetColor(int i, Color color)
        {
            if (i < 0)
            {
                return;
            }

            while (i >= _Colors.Count)
            {
                _Colors.Add(MyPalette[_Colors.Count % MyPalette.Length]);
            }

            _Colors[i] = color;
        }

        public object Clone()
        {
            var copy = new UserDefinedColours();
            // AssignData ignores the assign type; the copy gets its own list.
            copy.AssignData(this, AssignDataType.adRestore);
            return copy;
        }

        public void AssignData(object anObj, AssignDataType assignType)
        {
            // A null argument also fails this pattern test and throws.
            if (!(anObj is UserDefinedColours source))
            {
                throw new System.ArgumentException("UserDefinedColours.AssignData() argument is not a UserDefinedColours object");
            }

            this._Colors = new List<Color>(source._Colors);
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // The reader must be the extended reader, since ReadList is called on the cast result;
            // the integers are the ARGB values written by WriteXml.
            var r = reader as XmlExtendedReader;
            var cs = new List<int>();
            r.ReadList("UserDefinedColours", cs);
            _Colors.Clear();
            _Colors.AddRange(cs.Select(x => Color.FromArgb(x)));
        }

        public void WriteXml(System.Xml.XmlWriter writer)
        {
            var w = writer as XmlExtendedWriter;
            w.WriteList("UserDefinedColours", _Colors.Select(x => x.ToArgb()).ToList());
        }
    }
}
