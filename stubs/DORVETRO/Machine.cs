// Stand-in support: the device tree of the stand-in machine, $STANDIN_WINDOWS/devices.json (see README).
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DORVETRO
{
    internal class DeviceRecord
    {
        public string InstanceId = "", FriendlyName = "", Manufacturer = "", Class = "", Problem = null, Parent = "";
        public string DriverInfPath = "", DriverProvider = "", DriverVersion = "", DriverDate = "", DriverName = "";
        public bool Present = false;
        public string[] HardwareIds = new string[0];
        public List<ExtensionInfRecord> ExtensionInfs = new List<ExtensionInfRecord>();
    }

    internal class ExtensionInfRecord
    {
        public string InfPath = "", OriginalName = "", Provider = "", DriverVersion = "", HardwareId = "";
    }

    internal static class StandIn
    {
        public static string Root => Environment.GetEnvironmentVariable("STANDIN_WINDOWS") ?? Directory.GetCurrentDirectory();

        /// <summary>Reads devices.json afresh; absent strings read as "".</summary>
        public static List<DeviceRecord> ReadDevices()
        {
            var file = Path.Combine(Root, "devices.json");
            if (!File.Exists(file)) return new List<DeviceRecord>();
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            return JsonConvert.DeserializeObject<List<DeviceRecord>>(File.ReadAllText(file), settings) ?? new List<DeviceRecord>();
        }
    }
}
