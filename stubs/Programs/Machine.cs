// Stand-in support: the stand-in machine ($STANDIN_WINDOWS) and its JSON files, kept as JSON so
// that fields a stand-in does not know stay as they are.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    internal static class Machine
    {
        public static string Root => Environment.GetEnvironmentVariable("STANDIN_WINDOWS") ?? Directory.GetCurrentDirectory();

        public static JArray Read(string file)
        {
            var path = Path.Combine(Root, file);
            return File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();
        }

        public static void Write(string file, JArray items) => File.WriteAllText(Path.Combine(Root, file), items.ToString(Formatting.Indented));

        public static string Str(JToken item, string name) => (string)item[name] ?? "";
    }
}
