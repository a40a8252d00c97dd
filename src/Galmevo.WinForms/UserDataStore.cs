using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Galmevo.WinForms
{
    /// <summary>
    /// The user's settings: values under "Node/Name" keys, kept as invariant-culture text in an
    /// XML file. A value set with SetValue is written to the file at once. A default registered
    /// with SetDefault answers for a key until a value is set; the default passed to an asXxx call
    /// answers only when neither exists (or the text does not parse).
    /// </summary>
    public class UserDataStore
    {
        private readonly Dictionary<string, string> _Values = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _Defaults = new Dictionary<string, string>();
        private bool _Loaded;

        /// <param name="fileName">The file the values are kept in; null keeps them in memory only.</param>
        public UserDataStore(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }

        public void SetDefault(string key, string value) { _Defaults[key] = value; }
        public void SetDefault(string key, double value) { SetDefault(key, value.ToString("R", CultureInfo.InvariantCulture)); }
        public void SetDefault(string key, bool value) { SetDefault(key, value.ToString()); }
        public void SetDefault(string key, int value) { SetDefault(key, value.ToString(CultureInfo.InvariantCulture)); }

        public void SetValue(string key, string value)
        {
            Load();
            _Values[key] = value;
            Save();
        }

        public void SetValue(string key, bool value) { SetValue(key, value.ToString()); }
        public void SetValue(string key, int value) { SetValue(key, value.ToString(CultureInfo.InvariantCulture)); }

        public string asString(string key, string defaultValue)
        {
            return Find(key) ?? defaultValue;
        }

        public bool asBool(string key, bool defaultValue)
        {
            return bool.TryParse(Find(key), out bool value) ? value : defaultValue;
        }

        public double asDouble(string key, double defaultValue)
        {
            return double.TryParse(Find(key), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : defaultValue;
        }

        public int asInteger(string key, int defaultValue = 0)
        {
            return int.TryParse(Find(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }

        private string Find(string key)
        {
            Load();
            if (_Values.TryGetValue(key, out string value) || _Defaults.TryGetValue(key, out value))
                return value;
            return null;
        }

        private void Load()
        {
            if (_Loaded)
                return;
            _Loaded = true;
            if (FileName == null || !File.Exists(FileName))
                return;
            foreach (XElement item in XDocument.Load(FileName).Root.Elements("Value"))
                _Values[(string)item.Attribute("Key")] = item.Value;
        }

        private void Save()
        {
            if (FileName == null)
                return;
            XElement root = new XElement("UserData");
            foreach (KeyValuePair<string, string> pair in _Values)
                root.Add(new XElement("Value", new XAttribute("Key", pair.Key), pair.Value));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
            root.Save(FileName);
        }
    }
}
