using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Utility
{
    /// <summary>
    /// A named set of key/value preferences, stored as "key=value" lines in &lt;name&gt;.txt beside
    /// the program's prefs.txt (%APPDATA%\MobileSheetsCompanion). Values put are kept in memory
    /// until Commit writes the whole document.
    /// </summary>
    public class PreferenceDocument
    {
        private string _path;
        private Dictionary<string, string> _values = new Dictionary<string, string>();

        public PreferenceDocument(string name)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MobileSheetsCompanion");
            _path = Path.Combine(folder, name + ".txt");
        }

        /// <summary>
        /// Reads the stored values. A document that does not exist yet opens empty when create is
        /// set, and fails otherwise. A document that cannot be read also fails.
        /// </summary>
        public bool Open(bool create)
        {
            _values.Clear();
            if (!File.Exists(_path))
                return create;

            try
            {
                foreach (string line in File.ReadAllLines(_path))
                {
                    int sep = line.IndexOf('=');
                    if (sep > 0)
                        _values[line.Substring(0, sep)] = line.Substring(sep + 1);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public string GetString(string key, string defaultValue)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public bool GetBoolean(string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetString(key, null), out value) ? value : defaultValue;
        }

        public int GetInt(string key, int defaultValue)
        {
            int value;
            return Int32.TryParse(GetString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public void PutValue<T>(string key, T value)
        {
            _values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes every value to the document, creating its folder if needed. Returns false when
        /// the file cannot be written.
        /// </summary>
        public bool Commit()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> pair in _values)
                    lines.Add(pair.Key + "=" + pair.Value);
                File.WriteAllLines(_path, lines);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
