using System;

namespace CalviMex
{
    /// <summary>
    /// A device as the PowerShell device scripts write it, with what the engine adds from the
    /// INF data and the driver manager.
    /// </summary>
    public class PnpDeviceInfo
    {
        public bool PhantomDevice { get; set; }
        public PnpDeviceData Data { get; set; }
        public string PublishedInf { get; set; }
        public string Parent { get; set; }
        public string[] HardwareIDs { get; set; }
        public string OriginalInf { get; set; }
        public string DriverVersion { get; set; }
        public DateTime DriverDate { get; set; }
        public DateTime DriverInstallDate { get; set; }
        public DORVETROSetup.ExtensionInf ExtensionInf { get; set; }
        // A device carrying a DORVETRO or Ixtelin extension INF belongs to the system and is
        // not removed.
        public bool SystemDevice { get; set; }
    }

    /// <summary>
    /// The Get-PnpDevice object of a device.
    /// </summary>
    public class PnpDeviceData
    {
        public string InstanceId { get; set; }
        public string FriendlyName { get; set; }
        public bool Present { get; set; }
        public string Manufacturer { get; set; }
        public Cimsystemproperties CimSystemProperties { get; set; }
    }
}
