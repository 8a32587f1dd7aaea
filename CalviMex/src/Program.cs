/*
 * Reads the command-line switches, builds one EngineCore from them, and then takes one of two
 * paths. With -Install it runs that installer and ends the process. Otherwise it searches, and
 * with -Remove it removes each removable item by a call chosen from its ItemType. After all
 * removals, a single device rescan follows if any driver or device was removed. The exit code is
 * the last nonzero code of those calls, or 3010 when the engine reports that a reboot is needed.
 * Switches match case-insensitively with either a "-" or a "/" prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalviMex
{
    /// <summary>
    /// The console start of the engine: searches for what the switches pick, logs what it finds,
    /// and removes it with -Remove, or runs an installer with -Install.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            EngineCore.ConsoleMode = true;
            JsonConfig.Configure();

            var argsList = args.ToList();
            // With no arguments, or with -h or -?, Main prints the usage and returns, so the
            // process exits with 0 and builds no engine.
            if (args.Length == 0 || GetArgBool(argsList, "h") || GetArgBool(argsList, "?"))
            {
                Console.WriteLine("Usage: DORVETROInstallView.exe [search options] [-Remove]");
                Console.WriteLine("       DORVETROInstallView.exe -Install {installer}");
                Console.WriteLine();
                Console.WriteLine("Search options:");
                Console.WriteLine("    -System                  System and Presets installers");
                Console.WriteLine("    -VAD [all|thxvad|sophie] VAD installers");
                Console.WriteLine("    -APPX                    Client installer and APPX packages");
                Console.WriteLine("    -HT                      Headtracker installer");
                Console.WriteLine("    -USB {vidpid|all}        USB installers, e.g. 1532-0520");
                Console.WriteLine("    -Drivers                 Drivers");
                Console.WriteLine("    -Devices                 Devices");
                Console.WriteLine("    -Data                    APO, VAD and Headtracker data");
                Console.WriteLine("    -InstallersVersion {v}   Installers of this version only");
                Console.WriteLine("    -DriversVersion {v}      Drivers of this version only");
                Console.WriteLine("    -DevicesVersion {v}      Devices of this version only");
                Console.WriteLine("    -Remove                  Remove every removable item found");
                return;
            }

            // The installer and uninstaller runs both get this zip path, which is placed in the
            // folder of the log file.
            var logFolder = Path.GetDirectoryName(Log.LogPath);
            var zipPath = Path.Combine(logFolder, "DORVETROInstallView_Logs.zip");
            // This is null when -Install is absent or has no value after it. For example,
            // "-Install -Remove" gives null, so no install runs and a search follows instead.
            var installer = GetArgValue(argsList, "install");
            var usb = GetArgValue(argsList, "usb");
            // "vad" is read twice: as a flag, and as the value after it. "-VAD sophie" gives true
            // and "sophie", while a bare -VAD gives true and null.
            var engine = new EngineCore(
                GetArgBool(argsList, "system"),
                GetArgBool(argsList, "vad"),
                GetArgBool(argsList, "appx"),
                GetArgBool(argsList, "ht"),
                usb,
                GetArgBool(argsList, "drivers"),
                GetArgBool(argsList, "devices"),
                GetArgBool(argsList, "data"),
                GetArgValue(argsList, "installersversion"),
                GetArgValue(argsList, "driversversion"),
                GetArgValue(argsList, "devicesversion"),
                GetArgValue(argsList, "vad"));

            var exitCode = 0;
            if (installer != null)
            {
                // The log name is built from the working directory and the installer's name
                // without its extension. For example, "D:\pkg\setup.exe" gives "Install_setup" in
                // the current directory.
                var logName = Path.Combine(Directory.GetCurrentDirectory(), "Install_" + Path.GetFileNameWithoutExtension(installer));
                exitCode = engine.ExecuteInstall(installer, zipPath, logName);
                // Environment.Exit ends the process here, so install mode never reaches the
                // search. A pending reboot replaces the installer's own code with 3010.
                Environment.Exit(engine.RebootNeeded ? 3010 : exitCode);
            }

            var items = engine.Search(usb);
            // Without -Remove, the process exits with 0 after the search, whatever was found.
            if (!GetArgBool(argsList, "remove"))
                Environment.Exit(0);

            // Driver and device removals only set this flag, so the devices are rescanned once
            // after the loop rather than once per item.
            var rescan = false;
            // Items whose finder cleared AllowRemove are skipped. The rest are removed in the
            // order the search returned them.
            foreach (var item in items.Where(x => x.AllowRemove))
            {
                var rc = 0;
                switch (item.ItemType)
                {
                    case ItemType.APPXPackage:
                        rc = engine.RemoveAppxPackage(item.PackageFullName);
                        break;
                    case ItemType.Driver:
                        rc = engine.DeleteDriver(item.InfInfo);
                        rescan = true;
                        break;
                    case ItemType.Device:
                        rc = engine.RemoveDevice(item.PnpDeviceInfo);
                        rescan = true;
                        break;
                    case ItemType.APOData:
                    case ItemType.HTData:
                    case ItemType.HTPFData:
                    case ItemType.VADData:
                        rc = engine.DeleteData(item.DataInfo);
                        break;
                    default:
                        // Every installer kind falls through to here. The log name uses
                        // DisplayName, or Name when DisplayName is null, with spaces turned into
                        // underscores. For example, "Audio Suite" gives "Uninstall_Audio_Suite".
                        var logName = Path.Combine(Directory.GetCurrentDirectory(), "Uninstall_" + (item.DisplayName ?? item.Name).Replace(' ', '_'));
                        rc = engine.ExecuteUninstall(item.BundlePath, item.UninstallArgs, zipPath, logName, item.Product, item.Version, item.Id);
                        break;
                }
                // A success never resets the code, and a later failure overwrites an earlier one.
                // For example, return codes 5, 0 and 2 leave 2.
                if (rc != 0) exitCode = rc;
            }
            if (rescan)
            {
                var rc = engine.RescanDevices();
                if (rc != 0) exitCode = rc;
            }

            // A pending reboot outranks any failure code.
            Environment.Exit(engine.RebootNeeded ? 3010 : exitCode);
        }

        private static string GetArgValue(List<string> argsList, string arg)
        {
            string ret = null;
            // Only the first matching switch counts. IndexOf then finds that same string, because
            // equal strings match at the first position.
            string foundArg = argsList.Where(x => x.ToLower() == "-" + arg.ToLower() || x.ToLower() == "/" + arg.ToLower()).FirstOrDefault();
            if (foundArg != null)
            {
                int foundArgIndex = argsList.IndexOf(foundArg);
                if (foundArgIndex != -1 && foundArgIndex + 1 < argsList.Count)
                {
                    // A switch is -Name or /Name; an absolute path such as /tmp/setup.exe is a value.
                    string next = argsList[foundArgIndex + 1];
                    // A value that starts with "-", such as "-1", is taken for a switch. So is a
                    // single-segment path such as "/setup.exe". In both cases the result is null.
                    if (!next.StartsWith("-") && !(next.StartsWith("/") && next.IndexOf('/', 1) < 0))
                        ret = next;
                }
            }
            return ret;
        }

        /// <summary>
        /// This tests presence only: any argument equal to -arg or /arg makes it true, and a value
        /// after it is ignored.
        /// </summary>
        private static bool GetArgBool(List<string> argsList, string arg)
        {
            return argsList.Any(x => x.ToLower() == "-" + arg.ToLower() || x.ToLower() == "/" + arg.ToLower());
        }
    }
}
