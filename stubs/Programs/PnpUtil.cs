// Stand-in for Windows' pnputil.exe over the stand-in machine: /enum-drivers lists INF/oem*.inf,
// /delete-driver deletes a published INF and its driver-store package, /remove-device removes a
// device (and its children) from devices.json, /scan-devices succeeds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    internal static class PnpUtil
    {
        const int ERROR_FILE_NOT_FOUND = 2, ERROR_INVALID_PARAMETER = 87;
        const uint ERROR_NO_SUCH_DEVINST = 0xE000020B;

        public static int Run(string[] args)
        {
            Console.WriteLine("Microsoft PnP Utility");
            Console.WriteLine();
            var command = args.FirstOrDefault()?.ToLowerInvariant();
            // Only these four commands are handled; other pnputil commands, such as /add-driver or
            // /enum-devices, print the syntax error and return 87 here.
            switch (command)
            {
                case "/enum-drivers": return EnumDrivers();
                case "/delete-driver" when args.Length > 1: return DeleteDriver(args[1], args.Skip(2).Select(a => a.ToLowerInvariant()).ToList());
                case "/remove-device" when args.Length > 1: return RemoveDevice(args[1].Equals("/instanceid", StringComparison.OrdinalIgnoreCase) && args.Length > 2 ? args[2] : args[1]);
                // Nothing is rescanned here, so a device removed from devices.json stays removed,
                // whereas pnputil re-enumerates the hardware and adds back devices still attached.
                case "/scan-devices":
                    Console.WriteLine("Scanning for device hardware changes...");
                    Console.WriteLine("Scan complete.");
                    return 0;
                default:
                    Console.WriteLine("Invalid command line syntax.");
                    return ERROR_INVALID_PARAMETER;
            }
        }

        private static string InfFolder => Path.Combine(Machine.Root, "INF");

        private static int EnumDrivers()
        {
            if (!Directory.Exists(InfFolder)) return 0;
            foreach (var path in Directory.GetFiles(InfFolder, "oem*.inf").OrderBy(p => p.Length).ThenBy(p => p))
            {
                var inf = ParseInf(path);
                var original = DriverStoreFile(path);
                var driverVer = Value(inf, "Version", "DriverVer").Split(',').Select(v => v.Trim()).ToArray();
                Console.WriteLine($"Published Name:     {Path.GetFileName(path)}");
                Console.WriteLine($"Original Name:      {(original == null ? "" : Path.GetFileName(original))}");
                Console.WriteLine($"Provider Name:      {Value(inf, "Version", "Provider")}");
                Console.WriteLine($"Class Name:         {Value(inf, "Version", "Class")}");
                Console.WriteLine($"Class GUID:         {Value(inf, "Version", "ClassGuid")}");
                Console.WriteLine($"Driver Version:     {string.Join(" ", driverVer)}");
                var signer = original == null ? null : CatalogSigner(inf, Path.GetDirectoryName(original));
                // An unsigned package has no signer line.
                if (signer != null) Console.WriteLine($"Signer Name:        {signer}");
                Console.WriteLine();
            }
            return 0;
        }

        private static int DeleteDriver(string publishedName, List<string> options)
        {
            var path = Path.Combine(InfFolder, Path.GetFileName(publishedName));
            if (!File.Exists(path))
            {
                Console.WriteLine("Failed to delete driver package: The system cannot find the file specified.");
                return ERROR_FILE_NOT_FOUND;
            }
            var devices = Machine.Read("devices.json");
            var users = devices.Where(d => Machine.Str(d, "DriverInfPath").Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)).ToList();
            if (users.Count > 0 && !options.Contains("/uninstall") && !options.Contains("/force"))
            {
                Console.WriteLine("Failed to delete driver package: One or more devices are presently installed using the specified INF.");
                return 5;
            }
            if (options.Contains("/uninstall"))
            {
                foreach (var device in users)
                    foreach (var field in new[] { "DriverInfPath", "DriverProvider", "DriverVersion", "DriverDate", "DriverName" })
                        device[field] = "";
                Machine.Write("devices.json", devices);
                foreach (var device in users) Console.WriteLine($"Driver package uninstalled from {Machine.Str(device, "InstanceId")}.");
            }
            var original = DriverStoreFile(path);
            File.Delete(path);
            if (original != null) Directory.Delete(Path.GetDirectoryName(original), true);
            Console.WriteLine("Driver package deleted successfully.");
            return 0;
        }

        private static int RemoveDevice(string instanceId)
        {
            var devices = Machine.Read("devices.json");
            if (!devices.Any(d => Machine.Str(d, "InstanceId").Equals(instanceId, StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine("Failed to remove device: The device instance does not exist in the hardware tree.");
                return unchecked((int)ERROR_NO_SUCH_DEVINST);
            }
            var removed = new List<string> { instanceId };
            for (int i = 0; i < removed.Count; i++)
                removed.AddRange(devices.Where(d => Machine.Str(d, "Parent").Equals(removed[i], StringComparison.OrdinalIgnoreCase)).Select(d => Machine.Str(d, "InstanceId")));
            foreach (var device in devices.Where(d => removed.Contains(Machine.Str(d, "InstanceId"), StringComparer.OrdinalIgnoreCase)).ToList())
                device.Remove();
            Machine.Write("devices.json", devices);
            Console.WriteLine("Removing device:        " + instanceId);
            Console.WriteLine("Device removed successfully.");
            return 0;
        }

        /// <summary>The driver-store copy of a published INF: the file with the same bytes.</summary>
        private static string DriverStoreFile(string publishedInf)
        {
            var repository = Path.Combine(Machine.Root, "DriverStore", "FileRepository");
            if (!Directory.Exists(repository)) return null;
            var bytes = File.ReadAllBytes(publishedInf);
            return Directory.EnumerateFiles(repository, "*.inf", SearchOption.AllDirectories).FirstOrDefault(f => File.ReadAllBytes(f).SequenceEqual(bytes));
        }

        /// <summary>The simple name of the signer of the package's catalog, or null when unsigned.</summary>
        private static string CatalogSigner(Dictionary<string, Dictionary<string, string>> inf, string packageFolder)
        {
            var catalog = Value(inf, "Version", "CatalogFile");
            if (catalog == "") catalog = Value(inf, "Version", "CatalogFile.NTamd64");
            var path = Path.Combine(packageFolder, catalog);
            if (catalog == "" || !File.Exists(path)) return null;
            try
            {
                var cms = new SignedCms();
                cms.Decode(File.ReadAllBytes(path));
                return cms.SignerInfos[0].Certificate.GetNameInfo(X509NameType.SimpleName, false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Sections of key = value lines, comments dropped, quotes and %tokens% of [Strings] resolved.</summary>
        private static Dictionary<string, Dictionary<string, string>> ParseInf(string path)
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = Regex.Replace(raw, @"^((?:[^;""]|""[^""]*"")*);.*$", "$1").Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out section)) sections[name] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (section != null && line.Contains("="))
                {
                    var eq = line.IndexOf('=');
                    var key = line.Substring(0, eq).Trim();
                    if (!section.ContainsKey(key)) section[key] = line.Substring(eq + 1).Trim();
                }
            }
            return sections;
        }

        private static string Value(Dictionary<string, Dictionary<string, string>> inf, string section, string key)
        {
            if (!inf.TryGetValue(section, out var entries) || !entries.TryGetValue(key, out var value)) return "";
            inf.TryGetValue("Strings", out var strings);
            value = Regex.Replace(value, "%([^%]+)%", m => strings != null && strings.TryGetValue(m.Groups[1].Value, out var s) ? s : m.Value);
            return value.Replace("\"", "");
        }
    }
}
