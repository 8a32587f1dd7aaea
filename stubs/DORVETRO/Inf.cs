// Stand-in for the vendor's DORVETRO.Inf library: an INF file parser (sections, "key = value"
// lines, ';' comments, quoted values, %token% kept as written) and the driver-store lookup of a
// published INF over the stand-in machine's DriverStore/FileRepository.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DORVETRO.Inf
{
    public class Parser
    {
        public enum FileLocation { Published, Absolute }

        private readonly string path;
        private readonly FileLocation location;

        public Parser(string path, FileLocation location)
        {
            this.path = path;
            this.location = location;
        }

        /// <summary>Parses the file; one without a [Version] section is not an INF it can take.</summary>
        public Inf Parse()
        {
            var inf = new Inf
            {
                PublishedName = location == FileLocation.Published ? path : null,
                OriginalName = location == FileLocation.Published ? Inf.GetDriverStoreName(path) : path,
            };
            Section section = null;
            var pending = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = pending + StripComment(raw).Trim();
                pending = "";
                if (line.EndsWith("\\"))
                {
                    pending = line.Substring(0, line.Length - 1);
                    continue;
                }
                if (line.Length == 0) continue;
                if (line.StartsWith("[") && line.IndexOf(']') > 0)
                {
                    section = new Section { Name = line.Substring(1, line.IndexOf(']') - 1).Trim() };
                    inf.Sections.Add(section);
                }
                else if (section != null)
                {
                    section.Entries.Add(Entry.FromLine(line));
                }
            }
            if (!inf.Sections.Any(s => s.Name.Equals("Version", StringComparison.OrdinalIgnoreCase)))
                throw new KeyNotFoundException($"{path}: the INF has no [Version] section");
            return inf;
        }

        private static string StripComment(string line)
        {
            var quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"') quoted = !quoted;
                else if (line[i] == ';' && !quoted) return line.Substring(0, i);
            }
            return line;
        }
    }

    public class Inf
    {
        public List<Section> Sections { get; } = new List<Section>();
        public string PublishedName { get; internal set; }
        public string OriginalName { get; internal set; }

        /// <summary>The driver-store copy of a published INF: the file under
        /// DriverStore/FileRepository with the same bytes, or null when there is none.</summary>
        public static string GetDriverStoreName(string publishedInfPath)
        {
            var repository = Path.Combine(StandIn.Root, "DriverStore", "FileRepository");
            if (!File.Exists(publishedInfPath) || !Directory.Exists(repository)) return null;
            var published = File.ReadAllBytes(publishedInfPath);
            return Directory.EnumerateFiles(repository, "*.inf", SearchOption.AllDirectories)
                .FirstOrDefault(f => new FileInfo(f).Length == published.Length && File.ReadAllBytes(f).SequenceEqual(published));
        }
    }

    public class Section
    {
        public string Name { get; internal set; }
        public List<Entry> Entries { get; } = new List<Entry>();
    }

    public class Entry
    {
        public string Key { get; private set; }
        public string Value { get; private set; }
        public List<string> Values { get; } = new List<string>();

        internal static Entry FromLine(string line)
        {
            var entry = new Entry();
            var eq = IndexOutsideQuotes(line, '=');
            entry.Key = eq < 0 ? null : Unquote(line.Substring(0, eq).Trim());
            entry.Value = eq < 0 ? line : line.Substring(eq + 1).Trim();
            var value = new StringBuilder();
            var quoted = false;
            foreach (var c in entry.Value + ",")
            {
                if (c == '"') { quoted = !quoted; value.Append(c); }
                else if (c == ',' && !quoted)
                {
                    entry.Values.Add(Unquote(value.ToString().Trim()));
                    value.Clear();
                }
                else value.Append(c);
            }
            if (entry.Value.Length == 0) entry.Values.Clear();
            return entry;
        }

        private static int IndexOutsideQuotes(string s, char c)
        {
            var quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '"') quoted = !quoted;
                else if (s[i] == c && !quoted) return i;
            }
            return -1;
        }

        private static string Unquote(string s)
        {
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2).Replace("\"\"", "\"") : s;
        }
    }
}
