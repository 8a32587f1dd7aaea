// Stand-in support: the stand-in machine's folder ($STANDIN_WINDOWS) and its JSON files (see README).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Windows
{
    internal static class StandIn
    {
        public static string Root => Environment.GetEnvironmentVariable("STANDIN_WINDOWS") ?? Directory.GetCurrentDirectory();

        public static List<T> Read<T>(string file)
        {
            var path = Path.Combine(Root, file);
            if (!File.Exists(path)) return new List<T>();
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            return JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path), settings) ?? new List<T>();
        }

        public static void Write<T>(string file, List<T> items)
        {
            File.WriteAllText(Path.Combine(Root, file), JsonConvert.SerializeObject(items, Formatting.Indented, new Newtonsoft.Json.Converters.StringEnumConverter()));
        }
    }

    /// <summary>A device of devices.json; absent strings read as "".</summary>
    internal class DeviceRecord
    {
        public string InstanceId = "", FriendlyName = "", Manufacturer = "", Class = "", Problem = "", Parent = "";
        public string DriverInfPath = "", DriverProvider = "", DriverVersion = "", DriverDate = "", DriverName = "";
        public bool Present = false;
        public string[] HardwareIds = new string[0];
    }
}
