using System;

namespace WinUtils
{
	/// <summary>
	/// A device found by a WMI hardware id query.
	/// </summary>
	public class HWIDInfo
	{
		public string HardwareId { get; set; }
		public string DeviceId { get; set; }
		public string InstanceId { get; set; }
		public string Name { get; set; }
		public string Class { get; set; }
		public string Description { get; set; }
	}

	/// <summary>
	/// A computer hardware id (CHID) of SYSTEM\HardwareConfig\Current\ComputerIds.
	/// </summary>
	public class CHIDInfo
	{
		public string SystemManufacturer { get; set; }
		public string SystemFamily { get; set; }
		public string CHID { get; set; }
		public string BaseBoardProduct { get; set; }
		public string SystemSKU { get; set; }
	}

	/// <summary>
	/// Whether the extension INF lists the subsystem id of the system audio device.
	/// </summary>
	public class THXAPOSupportInfo
	{
		public string HardwareId { get; set; }
		public string SSID { get; set; }
		public bool Found { get; set; }
		public string Name { get; set; }
	}

	/// <summary>
	/// One driver package of pnputil.exe /enum-drivers.
	/// </summary>
	public class EnumDriverItem
	{
		public string PublishedName { get; set; }
		public string OriginalName { get; set; }
		public string ProviderName { get; set; }
		public string ClassName { get; set; }
		public string ClassGuid { get; set; }
		public string DriverVersion { get; set; }
		public string SignerName { get; set; }
	}

	/// <summary>
	/// A DORVETRO device node with its published and original INF.
	/// </summary>
	public class DeviceItem
	{
		public string Name { get; set; }
		public string DeviceID { get; set; }
		public string InstanceID { get; set; }
		public string PublishedName { get; set; }
		public string OriginalName { get; set; }
	}

	/// <summary>
	/// A Win32_PnPSignedDriver entry.
	/// </summary>
	public class PnpSignedDriverInfo
	{
		public string ClassGuid { get; set; }
		public string CompatID { get; set; }
		public string Description { get; set; }
		public string DeviceClass { get; set; }
		public string DeviceID { get; set; }
		public string DeviceName { get; set; }
		public string DriverDate { get; set; }
		public string DriverName { get; set; }
		public string DriverProviderName { get; set; }
		public string DriverVersion { get; set; }
		public string FriendlyName { get; set; }
		public string HardWareID { get; set; }
		public string InfName { get; set; }
		public string Manufacturer { get; set; }
		public string Signer { get; set; }
	}
}
