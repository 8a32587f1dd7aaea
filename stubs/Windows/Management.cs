// Stand-in for System.Management (WMI), which throws under Mono on Linux: ManagementObjectSearcher
// evaluates the WQL it is given over the present devices of the stand-in machine's devices.json,
// as Win32_PnPEntity, Win32_SoundDevice (MEDIA devices) and Win32_PnPSignedDriver (devices with a driver).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Windows;

namespace System.Management
{
    public class ManagementPath
    {
        public string ClassName { get; internal set; }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public ManagementPath ClassPath { get; } = new ManagementPath();

        public object this[string propertyName]
        {
            get
            {
                if (!Properties.TryGetValue(propertyName, out var value)) throw new ManagementException("Not found");
                return value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject { }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) => this.items = items;
        public int Count => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;
        public ManagementObjectSearcher(string queryString) => query = queryString;

        public ManagementObjectCollection Get()
        {
            // Only SELECT * is accepted: a query naming properties, such as SELECT Name FROM
            // Win32_PnPEntity, throws "Invalid query" in this stub, while WMI returns those
            // properties.
            var m = Regex.Match(query, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*(?:WHERE\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query");
            var objects = Objects(m.Groups[1].Value);
            if (m.Groups[2].Success)
            {
                var condition = new Wql(m.Groups[2].Value);
                objects = objects.Where(o => condition.Matches(o)).ToList();
            }
            return new ManagementObjectCollection(objects);
        }

        public void Dispose() { }

        private static List<ManagementObject> Objects(string className)
        {
            var devices = StandIn.Read<DeviceRecord>("devices.json").Where(d => d.Present);
            IEnumerable<Dictionary<string, object>> rows;
            switch (className.ToLowerInvariant())
            {
                case "win32_pnpentity":
                    // Each class here carries only the properties listed, and the indexer throws
                    // "Not found" for any other, while WMI's Win32_PnPEntity also has others such
                    // as PNPDeviceID and ClassGuid; Status is only "OK" or "Error" here, where WMI
                    // also reports values such as "Degraded" or "Unknown".
                    rows = devices.Select(d => new Dictionary<string, object>
                    {
                        ["DeviceID"] = d.InstanceId, ["Name"] = d.FriendlyName, ["Description"] = d.FriendlyName,
                        ["Status"] = d.Problem == "" || d.Problem == "CM_PROB_NONE" ? "OK" : "Error", ["Present"] = d.Present,
                        ["Manufacturer"] = d.Manufacturer, ["PNPClass"] = d.Class, ["HardwareID"] = d.HardwareIds,
                    });
                    break;
                case "win32_sounddevice":
                    rows = devices.Where(d => d.Class.Equals("MEDIA", StringComparison.OrdinalIgnoreCase))
                        .Select(d => new Dictionary<string, object> { ["DeviceID"] = d.InstanceId, ["Name"] = d.FriendlyName, ["Manufacturer"] = d.Manufacturer });
                    break;
                case "win32_pnpsigneddriver":
                    // CompatID and Signer are always null in this stub, while WMI fills them from
                    // the installed driver where Windows records them.
                    rows = devices.Where(d => d.DriverInfPath != "").Select(d => new Dictionary<string, object>
                    {
                        ["ClassGuid"] = InfClassGuid(d.DriverInfPath), ["CompatID"] = null, ["Description"] = d.FriendlyName,
                        ["DeviceClass"] = d.Class.ToUpperInvariant(), ["DeviceID"] = d.InstanceId, ["DeviceName"] = d.FriendlyName,
                        ["DriverDate"] = d.DriverDate, ["DriverName"] = d.DriverName, ["DriverProviderName"] = d.DriverProvider,
                        ["DriverVersion"] = d.DriverVersion, ["FriendlyName"] = d.FriendlyName, ["HardWareID"] = d.HardwareIds.FirstOrDefault(),
                        ["InfName"] = d.DriverInfPath, ["Manufacturer"] = d.Manufacturer, ["Signer"] = null,
                    });
                    break;
                default:
                    throw new ManagementException("Invalid class");
            }
            return rows.Select(r =>
            {
                var o = new ManagementObject();
                o.ClassPath.ClassName = className;
                foreach (var p in r) o.Properties[p.Key] = p.Value;
                return o;
            }).ToList();
        }

        // The ClassGuid of the [Version] section of the device's published INF.
        private static string InfClassGuid(string publishedInf)
        {
            var path = Path.Combine(StandIn.Root, "INF", publishedInf);
            if (!File.Exists(path)) return null;
            var m = Regex.Match(File.ReadAllText(path), @"^\s*ClassGuid\s*=\s*(\{[0-9A-Fa-f-]+\})", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    /// <summary>A WQL condition: comparisons (=, &lt;&gt;, !=, LIKE with % and _), NOT, AND, OR and
    /// brackets; strings in single or double quotes with \\ and \' escapes; names without case.</summary>
    internal class Wql
    {
        private readonly List<string> tokens = new List<string>();
        private int pos;
        private readonly Func<ManagementBaseObject, bool> condition;

        public Wql(string text)
        {
            foreach (Match t in Regex.Matches(text, @"\s*('(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*""|<>|!=|[=()]|[^\s=()<>!]+)"))
                tokens.Add(t.Groups[1].Value);
            condition = Or();
            if (pos != tokens.Count) throw new ManagementException("Invalid query");
        }

        public bool Matches(ManagementBaseObject o) => condition(o);

        private string Next() => pos < tokens.Count ? tokens[pos++] : throw new ManagementException("Invalid query");
        private bool Accept(string word)
        {
            if (pos < tokens.Count && tokens[pos].Equals(word, StringComparison.OrdinalIgnoreCase)) { pos++; return true; }
            return false;
        }

        private Func<ManagementBaseObject, bool> Or()
        {
            var left = And();
            while (Accept("OR")) { var l = left; var r = And(); left = o => l(o) || r(o); }
            return left;
        }

        private Func<ManagementBaseObject, bool> And()
        {
            var left = Primary();
            while (Accept("AND")) { var l = left; var r = Primary(); left = o => l(o) && r(o); }
            return left;
        }

        private Func<ManagementBaseObject, bool> Primary()
        {
            if (Accept("NOT")) { var inner = Primary(); return o => !inner(o); }
            if (Accept("("))
            {
                var inner = Or();
                if (!Accept(")")) throw new ManagementException("Invalid query");
                return inner;
            }
            var property = Next();
            var op = Next().ToUpperInvariant();
            var literal = Literal(Next());
            switch (op)
            {
                case "=": return o => Values(o, property).Any(v => string.Equals(v, literal, StringComparison.OrdinalIgnoreCase));
                case "<>":
                case "!=": return o => !Values(o, property).Any(v => string.Equals(v, literal, StringComparison.OrdinalIgnoreCase));
                case "LIKE":
                    var regex = new Regex("^" + LikePattern(literal) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return o => Values(o, property).Any(v => v != null && regex.IsMatch(v));
                default: throw new ManagementException("Invalid query");
            }
        }

        private static IEnumerable<string> Values(ManagementBaseObject o, string property)
        {
            var value = o[property];
            if (value is string[] array) return array;
            if (value is bool b) return new[] { b ? "TRUE" : "FALSE" };
            return new[] { value?.ToString() };
        }

        private static string Literal(string token)
        {
            if (token.Length < 2 || (token[0] != '\'' && token[0] != '"')) return token;
            var sb = new StringBuilder();
            for (int i = 1; i < token.Length - 1; i++)
                sb.Append(token[i] == '\\' && i + 1 < token.Length - 1 ? token[++i] : token[i]);
            return sb.ToString();
        }

        private static string LikePattern(string like)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < like.Length; i++)
            {
                var c = like[i];
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[')
                {
                    var end = like.IndexOf(']', i + 1);
                    if (end < 0) { sb.Append(@"\["); continue; }
                    var set = like.Substring(i + 1, end - i - 1);
                    sb.Append('[').Append(set.StartsWith("^") ? "^" + Regex.Escape(set.Substring(1)) : Regex.Escape(set)).Append(']');
                    i = end;
                }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return sb.ToString();
        }
    }
}
