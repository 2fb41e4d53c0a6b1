/*
 * Reads and writes single INI values by parsing the whole file through FileVersioning on each
 * call. A missing file reads as empty.
 */
using IniParser.Model;
using IniParser.Parser;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public class IniFile
    {
        private readonly string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        public string Read(string section, string key)
        {
            // Returns null when the section or the key is absent.
            return Load()[section]?[key];
        }

        public void Write(string section, string key, string value)
        {
            IniData data = Load();
            // AddSection leaves an existing section as it is, so the indexer below never meets a
            // missing section.
            data.Sections.AddSection(section);
            data[section][key] = value;
            FileVersioning.Instance.Write(_path, data.ToString());
        }

        private IniData Load()
        {
            return new IniDataParser().Parse(FileVersioning.Instance.Read(_path) ?? string.Empty);
        }
    }
}
