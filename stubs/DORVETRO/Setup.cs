// Stand-in for the vendor's DORVETROSetup library: its driver manager lists the devices of the
// stand-in machine's devices.json with their extension INFs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORVETROSetup
{
    public class DriverManager
    {
        /// <summary>The devices whose hardware ids include hardwareId (all devices when null).</summary>
        public List<Device> EnumDevices(string hardwareId = null)
        {
            return DORVETRO.StandIn.ReadDevices()
                .Where(d => hardwareId == null || d.HardwareIds.Contains(hardwareId, StringComparer.OrdinalIgnoreCase))
                .Select(d => new Device
                {
                    ExtensionInfs = d.ExtensionInfs.Select(e => new ExtensionInf
                    {
                        Provider = e.Provider,
                        OriginalInf = e.OriginalName,
                        PublishedInf = e.InfPath,
                        DriverVersion = e.DriverVersion,
                    }).ToList()
                }).ToList();
        }
    }

    public class Device
    {
        public List<ExtensionInf> ExtensionInfs { get; set; } = new List<ExtensionInf>();
    }

    public class ExtensionInf
    {
        public string Provider { get; set; }
        public string OriginalInf { get; set; }
        public string PublishedInf { get; set; }
        public string DriverVersion { get; set; }
    }
}
