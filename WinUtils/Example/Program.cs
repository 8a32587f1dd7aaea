using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using WinUtils;

namespace WinUtilsExample
{
	/// <summary>
	/// What an installer does with WinUtils: logs through it, lists the driver packages and the
	/// DORVETRO devices, and works out what removing the first device may take with it.
	/// </summary>
	internal class Program
	{
		static int Main(string[] args)
		{
			Utils.LogWrite = (message, type) => Console.WriteLine($"[{type}] {message}");
			Utils.Action = "-example";

			Console.WriteLine("Driver packages:");
			foreach (EnumDriverItem driver in Utils.EnumDrivers())
				Console.WriteLine($"  {driver.PublishedName} {driver.OriginalName} {driver.ProviderName} {driver.DriverVersion}");

			var devices = Utils.GetDORVETRODevices();
			Console.WriteLine("DORVETRO devices:");
			devices.ForEach(device => Console.WriteLine("  " + device));

			if (devices.Count > 0)
			{
				Console.WriteLine("SafeUninstall " + devices[0] + ":");
				Console.WriteLine(JsonConvert.SerializeObject(Utils.SafeUninstall(devices[0]), Formatting.Indented));
			}
			return 0;
		}
	}
}
