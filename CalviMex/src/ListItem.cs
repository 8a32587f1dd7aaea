using System.ComponentModel;

namespace CalviMex
{
    /// <summary>
    /// What a search finds: an installer, an APPX package, a driver, a device or data. The
    /// finders fill the members of their kind; the removal of each kind reads them.
    /// </summary>
    public class ListItem
    {
        public ItemType ItemType { get; set; }
        public string Type { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }
        public string Details { get; set; }
        public string BundlePath { get; set; }
        public string MsiPath { get; set; }
        public string UninstallArgs { get; set; }
        public string DisplayName { get; set; }
        public string BundleVersion { get; set; }
        public string PackageFullName { get; set; }
        public string Id { get; set; }
        public bool IsChecked { get; set; }
        // Items are removable unless their finder says otherwise.
        public bool AllowRemove { get; set; } = true;
        public InstallerInfo InstallerInfo { get; set; }
        public WinUtils.Utils.InfInfo InfInfo { get; set; }
        public PnpDeviceInfo PnpDeviceInfo { get; set; }
        public DataInfo DataInfo { get; set; }
    }

    /// <summary>
    /// The kind of an item. An item made without one is an installer.
    /// </summary>
    public enum ItemType
    {
        SystemInstaller,
        VADInstaller,
        USBInstaller,
        HTInstaller,
        APPXInstaller,
        PresetsInstaller,
        APOV1Installer,
        APOV2Installer,
        SophieInstaller,
        APPXPackage,
        Driver,
        Device,
        APOData,
        HTData,
        HTPFData,
        VADData
    }

    /// <summary>
    /// What a search looks for; the description names the items found in the log.
    /// </summary>
    public enum InstallerType
    {
        [Description("System Installer")]
        System,
        [Description("Presets Installer")]
        Presets,
        [Description("VAD Installer")]
        VAD,
        [Description("Headtracker Installer")]
        Headtracker,
        [Description("USB Installer")]
        USB,
        [Description("USB V1 Legacy Installer")]
        USBV1,
        [Description("USB V2 Legacy Installer")]
        USBV2,
        [Description("APPX Installer")]
        APPX,
        [Description("APPX Package")]
        APPXPackage,
        [Description("Driver")]
        Driver,
        [Description("Device")]
        Device,
        [Description("APO Data")]
        APOData,
        [Description("Headtracker Data")]
        HTData,
        [Description("Headtracker Program Files Data")]
        HTPFData,
        [Description("VAD Data")]
        VADData
    }

    public class InstallerInfo
    {
        public string Product { get; set; }
        public string DisplayName { get; set; }
        public string DisplayVersion { get; set; }
    }

    /// <summary>
    /// A data folder (Path) or file (FilePath) to delete, with its empty parents when asked.
    /// </summary>
    public class DataInfo
    {
        public string Product { get; set; }
        public string Path { get; set; }
        public string FilePath { get; set; }
        public bool DeleteEmptyParent { get; set; }
    }
}
