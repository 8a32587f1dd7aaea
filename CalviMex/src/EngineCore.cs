/*
 * Finds the installed parts of a spatial audio software stack on a Windows machine and removes
 * them on request. Search reads the option properties and runs one finder per chosen category: the
 * Uninstall registry key, legacy uninstaller folders, the APPX package list, INF files in the
 * Windows INF folder, Plug and Play devices and ProgramData folders. Every finder's list passes
 * through SetSelectedItems into the shared selectedItems list that Search returns. GetInfInfo must
 * fill infInfoList before the driver and device finders read it, and the data finders read
 * versions from installer items already in selectedItems, so the order of steps in Search matters.
 * The execute, delete and remove methods run installer bundles, msiexec, pnputil or PowerShell and
 * return the exit code; most also keep it in ExitCode, and those running installers or pnputil set
 * RebootNeeded on 3010. While an installer runs, a file watcher streams its MSI log into Log.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Text.RegularExpressions;
using InfInfo = WinUtils.Utils.InfInfo;

namespace CalviMex
{
    /// <summary>
    /// One instance holds both the search options and the outcome of the most recent action.
    /// ExitCode is overwritten by each action method that sets it, while RebootNeeded only ever
    /// changes from false to true.
    /// </summary>
    public class EngineCore
    {
        /// <summary>
        /// Each flag enables one group of finder calls in Search. SystemInstall also covers the
        /// presets installer, and APPXInstall covers both the client installer entry and the
        /// installed APPX packages.
        /// </summary>
        public bool SystemInstall { get; set; }
        public bool VADInstall { get; set; }
        public bool APPXInstall { get; set; }
        /// <summary>
        /// The constructor always assigns this property, so the true initializer is replaced as
        /// soon as an instance is built.
        /// </summary>
        public bool HTInstall { get; set; } = true;
        /// <summary>
        /// Search replaces this with its usbVIDPID argument before using it. The constructor's
        /// value therefore only shows up in the options line that Search logs first.
        /// </summary>
        public string VidPidInstall { get; set; }
        /// <summary>
        /// Static, like DriversVersion, DevicesVersion and VADName below, so every constructor call
        /// overwrites them for all instances. Null or empty means no filter; otherwise it is
        /// matched as a prefix of an installer's BundleVersion.
        /// </summary>
        private static string InstallersVersion { get; set; }
        /// <summary>
        /// Drivers enables the INF-based driver search. A non-empty DriversVersion enables it as
        /// well, even when this flag is false.
        /// </summary>
        public bool Drivers { get; set; }
        public bool Devices { get; set; }
        private static string DriversVersion { get; set; }
        /// <summary>
        /// Matched as a substring of each device's DriverVersion in FindDevices. Whenever it is
        /// set, devices without a driver version are dropped.
        /// </summary>
        private static string DevicesVersion { get; set; }
        /// <summary>
        /// Compared case-insensitively with "all" and two fixed VAD names, and null behaves like
        /// "all". Any other value turns off both VAD installer searches, although Search still logs
        /// that none were found.
        /// </summary>
        private static string VADName { get; set; }
        /// <summary>
        /// Turns on the four data finders, which run last in Search.
        /// </summary>
        public bool Data { get; set; }
        public static bool ConsoleMode { get; set; }
        /// <summary>
        /// Nothing in this class resets it to false. It therefore reports whether any action since
        /// construction returned 3010.
        /// </summary>
        public bool RebootNeeded = false;
        /// <summary>
        /// Last exit code stored by ExecuteInstall, ExecuteUninstall, DeleteData,
        /// RemoveAppxPackage, RemoveDevice or RescanDevices. DeleteDriver keeps its code in a local
        /// and leaves this field unchanged.
        /// </summary>
        public int ExitCode = 0;
        /// <summary>
        /// The Windows exit code for success that still needs a restart. Every check that sets
        /// RebootNeeded compares against this value.
        /// </summary>
        int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        /// <summary>
        /// Replaced by a new list at the start of each Search and appended to by SetSelectedItems.
        /// FindAPOData and FindVADData look up installer versions in it, so they only see items
        /// found earlier in the same Search.
        /// </summary>
        List<ListItem> selectedItems = new List<ListItem>();

        Dictionary<string, string> sophieVersionMap = new Dictionary<string, string>
        {
            { "1.6.8.42", "4.10.42.816" }, // RzSurround.inf 1.6.8.42 @='DORVETRO Spatial Audio Sophie'
            { "1.2.25.26", "21.13.12.850" } // RzDORVETROSpatial.inf 1.2.25.26 @='DORVETRO Spatial Audio Sophie Pro'
        };

        /// <summary>
        /// Copies the options into properties; the four optional strings land in static properties
        /// shared by all instances. It then starts watching the current directory for installer log
        /// changes. Null versions and a null VAD name mean no filtering.
        /// </summary>
        public EngineCore(
            bool systemInstall,
            bool vadInstall,
            bool appxInstall,
            bool htInstall,
            string vidPidInstall,
            bool drivers,
            bool devices,
            bool data,
            string installersVersion = null,
            string driversVersion = null,
            string devicesVersion = null,
            string vadName = null)
        {
            SystemInstall = systemInstall;
            VADInstall = vadInstall;
            APPXInstall = appxInstall;
            HTInstall = htInstall;
            VidPidInstall = vidPidInstall;
            InstallersVersion = installersVersion;
            Drivers = drivers;
            Devices = devices;
            DriversVersion = driversVersion;
            DevicesVersion = devicesVersion;
            VADName = vadName;
            Data = data;

            // exe/msi install log file watcher
            installerLogFileWatcher = new FileSystemWatcher();
            // The watched folder is fixed to the working directory at construction time.
            // ExecuteInstall and ExecuteUninstall build the MSI log path from the working
            // directory at call time, and lines are only streamed when the two agree.
            installerLogFileWatcher.Path = Directory.GetCurrentDirectory();
            // Size and LastWrite are included so that appends to a growing log raise Changed
            // events.
            installerLogFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
            installerLogFileWatcher.Changed += OnInstallerLogFileChanged;
            // Events start arriving at once. The handler ignores them until an install or
            // uninstall sets installerLogWatcherFileName.
            installerLogFileWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Returns every item found for the enabled options, in the order the categories are
        /// searched, with items sorted by name inside each category. usbVIDPID is either "all",
        /// which lists every USB, V1 and V2 installer, or a VID and PID as eight characters with an
        /// optional hyphen. Null or empty skips the USB search.
        /// </summary>
        public List<ListItem> Search(string usbVIDPID = null)
        {
            List<string> options = new List<string>();
            if (SystemInstall) options.Add("SystemInstall");
            if (VADInstall) options.Add("VADInstall");
            if (VADName != null) options.Add($"VADName: {VADName}");
            if (APPXInstall) options.Add("APPXInstall");
            if (HTInstall) options.Add("HTInstall");
            if (!string.IsNullOrEmpty(VidPidInstall)) options.Add($"VidPidInstall: {VidPidInstall}");
            if (!string.IsNullOrEmpty(InstallersVersion)) options.Add($"Installers: {InstallersVersion}");
            if (Drivers) options.Add($"Drivers");
            if (Devices) options.Add($"Devices");
            if (!string.IsNullOrEmpty(DriversVersion)) options.Add($"DriversVersion: {DriversVersion}");
            if (!string.IsNullOrEmpty(DevicesVersion)) options.Add($"DevicesVersion: {DevicesVersion}");
            if (Data) options.Add("Data");
            // Logs the active options as one space-separated line, for example "SystemInstall
            // HTInstall Data", or "none" when nothing is set.
            string searchOptions = options.Count > 0 ? string.Join(" ", options) : "none";
            Log.Write($"Searching for: {searchOptions}", EventLogEntryType.Information);

            // A fresh list on every call, so items from an earlier Search never appear in this
            // result.
            selectedItems = new List<ListItem>();
            if (SystemInstall)
            {
                // The system installer must match its display name exactly, while presets only
                // need a prefix match. FindInstallersFromMetadata discards presets found through
                // metadata entries, so only display-name entries produce presets.
                var installers = FindInstallers(new[] { "DORVETRO Spatial Audio" }, InstallerType.System, true);
                SetSelectedItems(installers, InstallerType.System);
                installers = FindInstallers(new[] { "DORVETRO Spatial Audio Presets" }, InstallerType.Presets, false);
                SetSelectedItems(installers, InstallerType.Presets);
            }
            if (VADInstall)
            {
                var type = InstallerType.VAD;
                var installers = new List<ListItem>();
                // Null, "all" or the router VAD name adds the VAD and routing installer; null,
                // "all" or "sophie" adds the uninstallers from FindSophieInstalls. Both lists go
                // through one SetSelectedItems call, so they share one log heading.
                if (VADName == null || VADName.ToLower() == "all" || VADName.ToLower() == "thxvad") installers.AddRange(FindInstallers(new[] { "DORVETRO VAD & Routing Service" }, type, true));
                if (VADName == null || VADName.ToLower() == "all" || VADName.ToLower() == "sophie") installers.AddRange(FindSophieInstalls());
                SetSelectedItems(installers, type);
            }
            if (HTInstall)
            {
                // Headtracker installers need an exact display-name match.
                var installers = FindInstallers(new[] { "DORVETRO Spatial Headtracker Service" }, InstallerType.Headtracker, true);
                SetSelectedItems(installers, InstallerType.Headtracker);
            }
            // From here on the argument replaces the constructor value, including for the driver
            // and device conditions further down.
            VidPidInstall = usbVIDPID;
            if (!string.IsNullOrEmpty(VidPidInstall))
            {
                // For "all", any display name that starts with the USB prefix counts, and the V1
                // and V2 finders list every legacy uninstaller they can see.
                if (VidPidInstall.ToLower() == "all")
                {
                    var installers = FindInstallers(new[] { "DORVETRO Spatial Audio USB" }, InstallerType.USB, false);
                    SetSelectedItems(installers, InstallerType.USB);
                    installers = FindInstallersV1("all");
                    SetSelectedItems(installers, InstallerType.USBV1);
                    installers = FindInstallersV2("all");
                    SetSelectedItems(installers, InstallerType.USBV2);
                }
                else
                {
                    var installers = new List<ListItem>();
                    string vidpid2 = null;
                    // Hyphens are stripped so the first four characters are the VID and the rest
                    // is the PID. With "ABCD-1234", vidpid becomes "ABCD1234", the two names tried
                    // end in "ABCD1234" and "ABCD-1234", and the V1 and V2 finders receive "1234".
                    // Input shorter than four characters makes Substring throw.
                    string vidpid = VidPidInstall;
                    if (vidpid.Contains("-")) vidpid = vidpid.Replace("-", "");
                    // When the input has both a hyphen and "!", the raw input is tried as a third
                    // exact display name alongside the two built names. In that case vidpid still
                    // contains the "!", because only hyphens were removed.
                    if (VidPidInstall.Contains("-") && VidPidInstall.Contains("!"))
                    {
                        vidpid2 = VidPidInstall;
                        installers = FindInstallers(new[] { "DORVETRO Spatial Audio USB " + vidpid.Substring(0, 4) + vidpid.Substring(4), "DORVETRO Spatial Audio USB " + vidpid.Substring(0, 4) + "-" + vidpid.Substring(4), vidpid2 }, InstallerType.USB, true);
                        SetSelectedItems(installers, InstallerType.USB);
                    }
                    else
                    {
                        installers = FindInstallers(new[] { "DORVETRO Spatial Audio USB " + vidpid.Substring(0, 4) + vidpid.Substring(4), "DORVETRO Spatial Audio USB " + vidpid.Substring(0, 4) + "-" + vidpid.Substring(4) }, InstallerType.USB, true);
                        SetSelectedItems(installers, InstallerType.USB);
                    }
                    // The legacy V1 and V2 searches receive only the part after the first four
                    // characters, so the VID plays no part in them.
                    installers = FindInstallersV1(vidpid.Substring(4));
                    SetSelectedItems(installers, InstallerType.USBV1);
                    installers = FindInstallersV2(vidpid.Substring(4));
                    SetSelectedItems(installers, InstallerType.USBV2);
                }
            }
            if (APPXInstall)
            {
                var installers = FindInstallers(new[] { "DORVETRO Spatial Audio Client" }, InstallerType.APPX, false);
                SetSelectedItems(installers, InstallerType.APPX);
                installers = FindAppxPackages("DORVETRO", false);
                SetSelectedItems(installers, InstallerType.APPXPackage);
            }

            // Refreshed only when a driver or device search follows, because FindDrivers and the
            // device enumerators read it. It stays null until the first Search that needs it.
            if (Drivers || Devices || !string.IsNullOrEmpty(DriversVersion) || !string.IsNullOrEmpty(DevicesVersion)) infInfoList = GetInfInfo();
            if (Drivers || !string.IsNullOrEmpty(DriversVersion))
            {
                var drivers = new List<ListItem>();
                // DORVETRO-provider drivers are searched unless the VAD name limits the search to
                // Sophie alone with no other option set.
                if (SystemInstall || VADName == null || VADName.ToLower() == "all" || VADName.ToLower() == "thxvad" || HTInstall || !string.IsNullOrEmpty(VidPidInstall)) drivers.AddRange(FindDrivers("dorvetro"));
                if (VADName == null || VADName.ToLower() == "all" || VADName.ToLower() == "sophie")
                {
                    // The two legacy catalogs are searched separately so that FindDrivers can map
                    // each one to its own display version through sophieVersionMap.
                    drivers.AddRange(FindDrivers("ixtelin", "RZSurround.cat"));
                    drivers.AddRange(FindDrivers("ixtelin", "RZTHXSpatial.cat"));
                }
                // The drivers from all provider searches share one Driver heading in the log.
                SetSelectedItems(drivers, InstallerType.Driver);
            }
            if (Devices || !string.IsNullOrEmpty(DevicesVersion))
            {
                // FindDevices applies its own VAD-name rules to choose which device enumerations
                // to run.
                var devices = FindDevices();
                SetSelectedItems(devices, InstallerType.Device);
            }
            if (Data)
            {
                // Data finders run last because FindAPOData and FindVADData take each folder's
                // version from installer items already in selectedItems.
                var datas = FindAPOData();
                SetSelectedItems(datas, InstallerType.APOData);
                datas = FindHTData();
                SetSelectedItems(datas, InstallerType.HTData);
                datas = FindHTPFData();
                SetSelectedItems(datas, InstallerType.HTPFData);
                datas = FindVADData();
                SetSelectedItems(datas, InstallerType.VADData);
            }

            return selectedItems;
        }

        /// <summary>
        /// Logs a heading taken from the type's Description attribute, then logs each item as
        /// indented JSON without null properties, sorted by name, and appends it to selectedItems.
        /// A description that does not end in "Data" is made plural when more than one item or no
        /// item was found. For example, a "System Installer" description logs "Found … System
        /// Installers" for two items and "No … System Installers found" for zero.
        /// </summary>
        void SetSelectedItems(List<ListItem> items, InstallerType type)
        {
            string typeDescription = GetEnumDescription(type);
            if (items.Count > 0)
            {
                if (items.Count > 1 && !typeDescription.EndsWith("Data")) typeDescription += "s";
                var jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                Log.Write($"Found DORVETRO {typeDescription}", EventLogEntryType.Information);
                // Sorting only orders this batch; the full list keeps the category order of
                // Search.
                items = items.OrderBy(x => x.Name).ToList();
                foreach (var item in items)
                {
                    // JSON escapes each backslash as two characters, and the Replace turns them
                    // back into one. A path such as C:\Temp is therefore logged as written, but
                    // the logged text is then no longer strict JSON.
                    Log.Write(JsonConvert.SerializeObject(item, Formatting.Indented, jsonSettings).Replace("\\\\", "\\"), EventLogEntryType.Information);
                    selectedItems.Add(item);
                }
            }
            else
            {
                if (!typeDescription.EndsWith("Data")) typeDescription += "s";
                Log.Write($"No DORVETRO {typeDescription} found", EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Walks every subkey of the machine-wide Uninstall key and keeps entries whose publisher
        /// is the vendor. Entries with JSON installer metadata are classified by
        /// FindInstallersFromMetadata. The rest are matched by display name against names, where
        /// exact demands a whole-name match and otherwise a prefix match is enough. The result is
        /// the concatenation of both kinds of items, in registry order.
        /// </summary>
        List<ListItem> FindInstallers(string[] names, InstallerType type, bool exact)
        {
            var items = new List<ListItem>();
            List<string> paths = new List<string>
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"
            };
            foreach (var path in paths)
            {
                // Registry.LocalMachine follows the process bitness, so a 32-bit process sees the
                // WOW6432Node view of this key.
                using (RegistryKey uk = Registry.LocalMachine.OpenSubKey(path))
                {
                    foreach (string subKeyName in uk.GetSubKeyNames())
                    {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.OpenSubKey(string, bool)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                        using RegistryKey appKey = uk.OpenSubKey(subKeyName, true);
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.OpenSubKey(string, bool)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                        // Each entry is opened writable, so the process needs write access to
                        // every entry it visits. A subkey deleted after GetSubKeyNames ran returns
                        // null and is skipped.
                        if (appKey != null)
                        {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                            var publisher = appKey.GetValue("Publisher") as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                            // Only entries whose publisher is exactly "dorvetro", ignoring case,
                            // are considered.
                            if (publisher == null || publisher != null && publisher.ToLower() != "dorvetro") { continue; }

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                            // InstallerMetadata is preferred, with InstallerData as a fallback.
                            string installerMetadata = appKey.GetValue("InstallerMetadata") as string;
                            if (installerMetadata == null) installerMetadata = appKey.GetValue("InstallerData") as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                            if (installerMetadata != null)
                            {
                                // An entry with metadata never falls back to display-name
                                // matching, even when its metadata names another category.
                                var res = FindInstallersFromMetadata(appKey, items, type);
                                var appItems = res.Item1;
                                var rc = res.Item2;
                                // rc is 0 whenever the entry was understood, whether it was kept
                                // or filtered out. For the types Search passes, a non-empty list
                                // only comes with rc 0, so the count check decides.
                                if (rc == 0 && appItems.Count > 0)
                                {
                                    items.AddRange(appItems);
                                }
                            }
                            else
                            {
                                // The items gathered so far are passed in so that a second entry
                                // with the same type, display name and bundle version updates the
                                // earlier item instead of adding a duplicate.
                                var appItems = FindInstallersFromDisplayName(appKey, items, names, type, exact);
                                if (appItems.Count > 0)
                                {
                                    items.AddRange(appItems);
                                }
                            }
                        }
                    }
                }
            }

            return items;
        }

        (List<ListItem>, int) FindInstallersFromMetadata(RegistryKey appKey, List<ListItem> items, InstallerType type)
        {
            // Classifies one entry from its JSON metadata and returns at most one item plus a
            // code. The code is 0 when the entry was handled, kept or filtered out, and 1 when the
            // JSON is missing or deserializes to null, or when the entry has no BundleCachePath.
            // The metadata's InstallerType decides whether the entry belongs to the requested
            // type; for older entries without it, LogName decides.
            var appItems = new List<ListItem>();
            var rc = 1;
            ItemType itemType = ItemType.SystemInstaller;
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
            // The JSON is read again here rather than taken from the caller, with the same
            // preference for InstallerMetadata over InstallerData.
            string installerMetadata = appKey.GetValue("InstallerMetadata") as string ?? appKey.GetValue("InstallerData") as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
            if (installerMetadata != null)
            {
                // Malformed JSON throws here, and nothing between this call and Search catches it.
                var metadata = JsonConvert.DeserializeObject<InstallerMetadataEx>(installerMetadata);
                if (metadata != null)
                {
                    if (metadata.InstallerType != null)
                    {
                        // InstallerType names the category, compared without case. An entry of
                        // another category, or with an unknown name, returns an empty list with rc
                        // 0. For example, "APOSystem" becomes SystemInstaller and is kept only
                        // when searching System.
                        switch (metadata.InstallerType.ToLower())
                        {
                            case "system":
                            case "aposystem":
                                itemType = ItemType.SystemInstaller;
                                if (type != InstallerType.System) return (appItems, 0);
                                break;
                            case "vad":
                                itemType = ItemType.VADInstaller;
                                if (type != InstallerType.VAD) return (appItems, 0);
                                break;
                            case "usb":
                            case "apousb":
                                itemType = ItemType.USBInstaller;
                                if (type != InstallerType.USB) return (appItems, 0);
                                break;
                            case "headtracker":
                            case "ht":
                                itemType = ItemType.HTInstaller;
                                if (type != InstallerType.Headtracker) return (appItems, 0);
                                break;
                            case "appx":
                                itemType = ItemType.APPXInstaller;
                                if (type != InstallerType.APPX) return (appItems, 0);
                                break;
                            case "presets":
                                itemType = ItemType.PresetsInstaller;
                                if (type != InstallerType.Presets) return (appItems, 0);
                                break;
                            default:
                                return (appItems, 0);
                        }
                    }
                    else if (metadata.LogName != null)
                    {
                        // Older metadata without InstallerType is matched by log name: an exact
                        // name for System, VAD and APPX, a prefix for USB, and any name for
                        // Headtracker and Presets. When neither field is set, itemType stays
                        // SystemInstaller and the entry passes for whatever type was requested.
                        switch (type)
                        {
                            case InstallerType.System:
                                itemType = ItemType.SystemInstaller;
                                if (metadata.LogName != "DORVETRO_Spatial_Audio") return (appItems, 0);
                                break;
                            case InstallerType.VAD:
                                itemType = ItemType.VADInstaller;
                                if (metadata.LogName != "DORVETRO_Spatial_VAD_Router") return (appItems, 0);
                                break;
                            case InstallerType.USB:
                                itemType = ItemType.USBInstaller;
                                if (!metadata.LogName.StartsWith("DORVETRO_Spatial_Audio_USB")) return (appItems, 0);
                                break;
                            case InstallerType.APPX:
                                itemType = ItemType.APPXInstaller;
                                if (metadata.LogName != "DORVETRO_Spatial_Audio_Client") return (appItems, 0);
                                break;
                            case InstallerType.Headtracker:
                                itemType = ItemType.HTInstaller;
                                break;
                            case InstallerType.Presets:
                                itemType = ItemType.PresetsInstaller;
                                break;
                        }
                    }
                    // Presets never produce items from metadata entries; they only come from
                    // FindInstallersFromDisplayName.
                    if (type == InstallerType.Presets) return (appItems, 0);
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                    string bundleVersion = appKey.GetValue("BundleVersion") as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                    if (bundleVersion != null && InstallersVersion != null)
                    {
                        if (!bundleVersion.StartsWith(InstallersVersion)) return (appItems, 0);
                    }
                    string bundleArgs = null;
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                    var bundlePath = appKey.GetValue("BundleCachePath") as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                    // Without a cached bundle there is nothing to run for uninstall, so no item is
                    // made and rc stays 1.
                    if (!string.IsNullOrEmpty(bundlePath))
                    {
                        // ExecuteUninstall appends a /log switch to these arguments before running
                        // the cached bundle.
                        bundleArgs = "/uninstall /quiet /norestart";
                        string displayName = null;
                        // ProductName from the metadata is used when present. Otherwise a fixed
                        // name per type is used, and for USB the VIDPID from the metadata is
                        // appended.
                        if (metadata.ProductName != null) displayName = metadata.ProductName;
                        else if (type == InstallerType.System) displayName = "DORVETRO Spatial Audio";
                        else if (type == InstallerType.VAD) displayName = "DORVETRO VAD & Routing Service";
                        else if (type == InstallerType.USB) displayName = "DORVETRO Spatial Audio USB " + metadata.VIDPID;
                        else if (type == InstallerType.Headtracker) displayName = "DORVETRO Spatial Headtracker Service";
                        else if (type == InstallerType.APPX) displayName = "DORVETRO Spatial Audio Client";
                        string details = null;
                        // Each type deserializes the same JSON into its own metadata class and
                        // fills Service with the live status of the related Windows services. The
                        // result is flattened with ConvertJsonToPlainText into the Details text
                        // shown for the item.
                        if (type == InstallerType.System)
                        {
                            var m = JsonConvert.DeserializeObject<InstallerMetadataSystem>(installerMetadata);
                            if (m != null)
                            {
                                m.Service = GetServiceInfo(m.ProductIds);
                                details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                            }
                            rc = 0;
                        }
                        else if (type == InstallerType.VAD)
                        {
                            var m = JsonConvert.DeserializeObject<InstallerMetadataVAD>(installerMetadata);
                            if (m != null)
                            {
                                m.Service = GetServiceInfo(m.ServiceName);
                                // ServiceName is left out of the details because Service already
                                // shows that service together with its status. Null properties are
                                // left out too.
                                var jsonSettings = new JsonSerializerSettings() { ContractResolver = new IgnorePropertiesResolver(new[] { "ServiceName" }), NullValueHandling = NullValueHandling.Ignore };
                                details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented, jsonSettings));
                            }
                            rc = 0;
                        }
                        else if (type == InstallerType.USB)
                        {
                            var m = JsonConvert.DeserializeObject<InstallerMetadataUSB>(installerMetadata);
                            if (m != null)
                            {
                                m.Service = GetServiceInfo(m.ProductIds);
                                details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                            }
                            rc = 0;
                        }
                        else if (type == InstallerType.Headtracker)
                        {
                            var m = JsonConvert.DeserializeObject<InstallerMetadataHT>(installerMetadata);
                            if (m != null)
                            {
                                m.Service = GetServiceInfo("DORVETRO Spatial Headtracker Service");
                                details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                            }
                            rc = 0;
                        }
                        else if (type == InstallerType.APPX)
                        {
                            var m = JsonConvert.DeserializeObject<InstallerMetadataAPPX>(installerMetadata);
                            if (m != null) details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                            rc = 0;
                        }
                        string PIDs = null;
                        // Product ids are joined with ", ". FindAPOData and FindVADData later
                        // compare this whole string with a folder name, so only an entry with a
                        // single id can match a data folder: ["A1","B2"] gives "A1, B2", which
                        // equals neither folder.
                        if (metadata.ProductIds != null) PIDs = string.Join(", ", metadata.ProductIds);
                        // The product tag set here sends the item down the bundle-running branch
                        // of ExecuteUninstall. IsChecked starts false, so nothing is selected by
                        // default.
                        appItems.Add(new ListItem() { ItemType = itemType, Type = GetEnumDescription(type), Product = "THXSA", Version = bundleVersion, Name = displayName, Details = details, BundlePath = bundlePath, UninstallArgs = bundleArgs, DisplayName = displayName, BundleVersion = bundleVersion, InstallerInfo = new InstallerInfo() { Product = PIDs, DisplayName = displayName, DisplayVersion = bundleVersion }, IsChecked = false });
                    }
                }
            }

            return (appItems, rc);
        }

        /// <summary>
        /// Handles entries without metadata by matching DisplayName against each non-null candidate
        /// name. With exact, the trimmed names must be equal ignoring case; otherwise the display
        /// name must start with the candidate, so a prefix "Spatial Audio USB" accepts "Spatial
        /// Audio USB ABCD1234". The uninstall command comes from BundleCachePath or, failing that,
        /// from an msiexec UninstallString.
        /// </summary>
        List<ListItem> FindInstallersFromDisplayName(RegistryKey appKey, List<ListItem> items, string[] names, InstallerType type, bool exact)
        {
            var appItems = new List<ListItem>();

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
            string displayName = appKey.GetValue("DisplayName") as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
            if (displayName != null)
            {
                foreach (var name in names.Where(x => x != null))
                {
                    if (exact && displayName.ToLower().Trim() != name.ToLower().Trim()) continue;
                    if (!exact && !displayName.ToLower().StartsWith(name.ToLower())) continue;
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                    var bundleVersion = appKey.GetValue("BundleVersion") as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                    // Entries without BundleVersion are ignored, since the version is part of both
                    // the duplicate check and the item.
                    if (bundleVersion == null) continue;
                    if (bundleVersion != null && InstallersVersion != null)
                    {
                        // A version mismatch returns at once, so the remaining candidate names are
                        // not tried for this entry.
                        if (!bundleVersion.StartsWith(InstallersVersion))
                            return appItems;
                    }
                    string bundleArgs = null;
                    string msiPath = null;
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                    var bundlePath = appKey.GetValue("BundleCachePath") as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                    if (!string.IsNullOrEmpty(bundlePath))
                    {
                        bundleArgs = "/uninstall /quiet /norestart";
                    }
                    else
                    {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                        string uninstallString = appKey.GetValue("UninstallString") as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                        if (!string.IsNullOrEmpty(uninstallString))
                        {
                            // An msiexec uninstall string becomes a quiet uninstall by product
                            // code. "MsiExec.exe /X{1111-2222}" splits on '{' into "MsiExec.exe
                            // /X" and "1111-2222}", which gives "/uninstall {1111-2222} /quiet
                            // /norestart". A string without '{' makes s[1] throw.
                            if (uninstallString.ToLower().Contains("msiexec"))
                            {
                                var s = uninstallString.Split('{');
                                bundlePath = "msiexec";
                                bundleArgs = "/uninstall {" + s[1] + " /quiet /norestart";
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                                msiPath = appKey.GetValue("InstallSource") as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                                // The MSI path is built as wixmsi.msi inside InstallSource. A
                                // non-null msiPath also marks the entry as MSI-based for the merge
                                // step below.
                                if (msiPath != null) msiPath = Path.Combine(msiPath, "wixmsi.msi");
                            }
                        }
                    }
                    // Entries with neither a bundle cache nor an msiexec uninstall string yield
                    // nothing.
                    if (!string.IsNullOrEmpty(bundlePath))
                    {
                        // Looks for an item already found with the same type description, display
                        // name and bundle version. SingleOrDefault throws if more than one earlier
                        // item matches.
                        var item = items.SingleOrDefault(x => x.Type == GetEnumDescription(type) && x.DisplayName == displayName && x.BundleVersion == bundleVersion);
                        if (item != null)
                        {
                            // A bundle-based entry replaces the msiexec command of an earlier
                            // MSI-based item for the same installer, so the bundle is used for
                            // uninstall.
                            if (item.BundlePath == "msiexec")
                            {
                                item.BundlePath = bundlePath;
                                item.UninstallArgs = bundleArgs;
                            }
                            else if (msiPath != null)
                            {
                                // For a second MSI-based entry, only the details and product ids
                                // still missing on the earlier item are filled in from the
                                // versioned installer data key.
                                if (item.Details == null) item.Details = GetInstallerDetails(type, bundleVersion);
                                if (item.InstallerInfo.Product == null) { var s = GetInstallerProduct(type, bundleVersion); if (s != null && s.Length > 0) item.InstallerInfo.Product = string.Join(", ", s); }
                            }
                        }
                        else
                        {
                            string InstallerProduct = null;
                            string details = null;
                            // Only MSI-based entries get details and product ids from the
                            // installer data key. item is always null in this branch, so both
                            // lookups run.
                            if (bundlePath == "msiexec")
                            {
                                if (item?.Details == null) details = GetInstallerDetails(type, bundleVersion);
                                if (item?.InstallerInfo.Product == null) { var s = GetInstallerProduct(type, bundleVersion); if (s != null && s.Length > 0) InstallerProduct = string.Join(", ", s); }
                            }
                            // Maps the search category to the item kind; any type not listed keeps
                            // SystemInstaller.
                            ItemType itemType = ItemType.SystemInstaller;
                            switch (type)
                            {
                                case InstallerType.System:
                                    itemType = ItemType.SystemInstaller;
                                    break;
                                case InstallerType.VAD:
                                    itemType = ItemType.VADInstaller;
                                    break;
                                case InstallerType.USB:
                                    itemType = ItemType.USBInstaller;
                                    break;
                                case InstallerType.Headtracker:
                                    itemType = ItemType.HTInstaller;
                                    break;
                                case InstallerType.APPX:
                                    itemType = ItemType.APPXInstaller;
                                    break;
                                case InstallerType.Presets:
                                    itemType = ItemType.PresetsInstaller;
                                    break;
                            }
                            // Unlike metadata items, these carry MsiPath. InstallerInfo.Product
                            // stays null for bundle-based entries.
                            appItems.Add(new ListItem() { ItemType = itemType, Type = GetEnumDescription(type), Product = "THXSA", Version = bundleVersion, Name = displayName, Details = details, BundlePath = bundlePath, MsiPath = msiPath, UninstallArgs = bundleArgs, DisplayName = displayName, BundleVersion = bundleVersion, InstallerInfo = new InstallerInfo() { Product = InstallerProduct, DisplayName = displayName, DisplayVersion = bundleVersion }, IsChecked = false });
                        }
                    }
                }
            }

            return appItems;
        }

        /// <summary>
        /// Lists the current user's APPX packages through PowerShell as JSON and keeps those
        /// matching name. An exact match compares package name, family name or display name. A
        /// non-exact match is a case-insensitive substring test that also covers the publisher id.
        /// Any failure is logged, and the method returns the packages collected up to that point.
        /// </summary>
        List<ListItem> FindAppxPackages(string name, bool exact)
        {
            var packages = new List<ListItem>();
            try
            {
                if (string.IsNullOrEmpty(name)) return new List<ListItem>();

                // Escape double quotes ourselves for C# verbatim string
                var psName = name.Replace("\"", "\\\"");
                psName = psName.Replace("'", "''");     // PowerShell single-quote escape

                // We'll get JSON back and parse in C# with Newtonsoft.Json.Linq
                string command = @"Get-AppxPackage | Select-Object Name,PackageFullName,PackageFamilyName,PublisherId,Version,InstallLocation,IsFramework,DisplayName,SignatureKind | ConvertTo-Json -Depth 4";

                // The command takes no name, so every package is returned and the filtering
                // happens below.
                var output = ExecutePS(command);
                // Empty output, for example when PowerShell wrote only to standard error, returns
                // an empty list.
                if (string.IsNullOrWhiteSpace(output))
                {
                    Log.Write("No APPX packages found (PowerShell returned empty)", EventLogEntryType.Information);
                    return new List<ListItem>();
                }

                JToken root;
                try
                {
                    root = JToken.Parse(output);
                }
                catch (Exception ex)
                {
                    Log.Write("Exception parsing Get-AppxPackage output: " + ex.Message, EventLogEntryType.Information);
                    return new List<ListItem>();
                }

                var pkgObjects = new List<JObject>();

                // Any other root type, such as a bare string, yields no packages.
                if (root.Type == JTokenType.Array)
                {
                    foreach (var t in (JArray)root)
                        if (t is JObject jo) pkgObjects.Add(jo);
                }
                else if (root.Type == JTokenType.Object)
                {
                    // single package may be returned as object (non-array)
                    pkgObjects.Add((JObject)root);
                }

                var searchNameLower = name.ToLowerInvariant();

                foreach (var jo in pkgObjects)
                {
                    try
                    {
                        var packageName = jo.Value<string>("Name");
                        var packageFullName = jo.Value<string>("PackageFullName");
                        var packageFamily = jo.Value<string>("PackageFamilyName");
                        var publisherId = jo.Value<string>("PublisherId");
                        var displayName = jo.Value<string>("DisplayName");
                        var installLocation = jo.Value<string>("InstallLocation");
                        // Missing fields become null, and a missing IsFramework becomes false.
                        var isFramework = jo.Value<bool?>("IsFramework") ?? false;
                        // Version is taken as the token's text, so whatever shape PowerShell emits
                        // becomes a string. A missing Version gives an empty string.
                        var versionJson = jo["Version"]?.ToString() ?? "";
                        // SignatureKind arrives as the enum's number. Values outside 0 to 3,
                        // including a missing field read as -1, show as "Unknown".
                        int sigKind = jo.Value<int?>("SignatureKind") ?? -1;
                        string sigString = "Unknown";
                        switch (sigKind)
                        {
                            case 0: sigString = "None"; break;
                            case 1: sigString = "Developer"; break;
                            case 2: sigString = "Enterprise"; break;
                            case 3: sigString = "Store"; break;
                        }

                        // Filter by name (substring, case-insensitive)
                        bool match;
                        if (exact)
                        {
                            // The exact match ignores case but does not look at the publisher id.
                            match = string.Equals(packageName, name, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(packageFamily, name, StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(displayName, name, StringComparison.OrdinalIgnoreCase);
                        }
                        else
                        {
                            // A non-exact match searches name, family, display name and publisher
                            // id joined by "|". For example, "DORVETRO" matches any package whose
                            // family name contains it.
                            var compare = (packageName ?? "") + "|" + (packageFamily ?? "") + "|" + (displayName ?? "") + "|" + (publisherId ?? "");
                            match = compare.ToLowerInvariant().Contains(searchNameLower);
                        }

                        if (!match)
                        {
                            continue;
                        }

                        // Build details string for UI
                        var details = new StringBuilder();
                        details.AppendLine("PackageFullName :   " + packageFullName);
                        details.AppendLine("PackageFamilyName : " + packageFamily);
                        details.AppendLine("Publisher :         " + publisherId);
                        details.AppendLine("InstallLocation :   " + installLocation);
                        details.AppendLine("SignatureKind :     " + sigString);

                        // RemoveAppxPackage later needs PackageFullName. BundlePath holds the
                        // install folder only for display, since ExecuteUninstall does nothing for
                        // this product tag. The name falls back to the package name when
                        // DisplayName is missing.
                        var item = new ListItem()
                        {
                            ItemType = ItemType.APPXPackage,
                            Type = "APPX Package",
                            Product = "THXAPPX",
                            PackageFullName = packageFullName,
                            Version = versionJson,
                            Name = displayName ?? packageName,
                            Details = details.ToString().TrimEnd(),
                            DisplayName = displayName ?? packageName,
                            BundlePath = installLocation,
                            BundleVersion = versionJson,
                            InstallerInfo = new InstallerInfo() { Product = packageFamily, DisplayName = displayName ?? packageName, DisplayVersion = versionJson },
                            IsChecked = false
                        };

                        packages.Add(item);
                    }
                    catch (Exception ex)
                    {
                        // skip this package but continue
                        Log.Write("Warning: skipping package entry due to: " + ex.Message, EventLogEntryType.Information);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends the search, and the packages collected so far are
                // returned.
                Log.Write("Exception FindAppxPackages: " + ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Information);
            }

            return packages;
        }

        /// <summary>
        /// Returns the Description attribute text of an enum member, or the member name when it has
        /// none. For example, a member Foo marked Description("Foo Bar") gives "Foo Bar", and an
        /// unmarked member gives "Foo".
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            FieldInfo fi = value.GetType().GetField(value.ToString());
            DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return (attributes.Length > 0) ? attributes[0].Description : value.ToString();
        }

        /// <summary>
        /// Builds one line per product id: the service named from the id, then " : ", then its
        /// status or "not found". Each line ends in a newline plus a fixed run of spaces, so
        /// continuation lines line up under the label column in the plain-text details. An empty
        /// array leaves the text null.
        /// </summary>
        string GetServiceInfo(string[] productIds)
        {
            string text = null;
            foreach (var id in productIds)
            {
                var service = Utils.GetService($"dorvetro_{id}_service");
                if (service != null) text += $"{service.ServiceName} : {service.Status}\n{"                     "}"; else text += $"dorvetro_{id}_service : not found\n{"                     "}";
            }
            // The text ends in the padding spaces after the last newline, so the first two TrimEnd
            // calls leave it unchanged and the final TrimEnd() removes both the spaces and the
            // newline.
            text = text?.TrimEnd('\n').TrimEnd('\t').TrimEnd();
            return text;
        }

        /// <summary>
        /// Single-service form used for VAD, headtracker and FindSophieInstalls entries. It
        /// separates name and status with a space instead of " : ".
        /// </summary>
        string GetServiceInfo(string name)
        {
            string text = null;
            var service = Utils.GetService(name);
            if (service != null) text += $"{service.ServiceName} {service.Status}\n{"                     "}"; else text += $"{name} not found\n{"                     "}";
            text = text?.TrimEnd('\n').TrimEnd('\t').TrimEnd();
            return text;
        }

        string GetInstallerDetails(InstallerType type, string version)
        {
            string details = null;
            string data = null;
            string[] ver = null;
            int maj = 0;
            switch (type)
            {
                case InstallerType.USB:
                    ver = version.Split('.');
                    maj = int.Parse(ver[0]);
                    // USB installers from major 4 on store their data under the system installer
                    // key, and their service status is built from ProductIds or, failing that,
                    // ProductId. Older USB installers have their own key.
                    if (maj >= 4)
                    {
                        data = GetRegInstallerData("THXAPOInstaller", version);
                        if (data != null)
                        {
                            var m = JsonConvert.DeserializeObject<InstallerMetadataSystemLegacy>(data);
                            if (m != null)
                            {
                                ver = version.Split('.');
                                maj = int.Parse(ver[0]);
                                if (maj < 4)
                                {
                                    details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                                }
                                else
                                {
                                    var m2 = JsonConvert.DeserializeObject<InstallerMetadataSystem>(data);
                                    m2.JobNumberAPO = ver[3];
                                    if (m2.ProductIds != null)
                                    {
                                        foreach (var id in m2.ProductIds)
                                        {
                                            var service = Utils.GetService($"dorvetro_{id}_service");
                                            if (service != null) m2.Service += $"{service.ServiceName} {service.Status}\n{"                     "}"; else m2.Service += $"dorvetro_{id}_service not found\n{"                     "}";
                                        }
                                    }
                                    else if (m2.ProductId != null)
                                    {
                                        var service = Utils.GetService($"dorvetro_{m2.ProductId}_service");
                                        if (service != null) m2.Service += $"{service.ServiceName} {service.Status}\n{"                     "}"; else m2.Service += $"dorvetro_{m2.ProductId}_service not found\n{"                     "}";
                                    }
                                    m2.Service = m2.Service.TrimEnd('\n').TrimEnd('\t').TrimEnd();
                                    details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m2, Formatting.Indented));

                                }
                            }
                        }
                    }
                    else
                    {
                        data = GetRegInstallerData("THXUSBAPOInstaller", version);
                        if (data != null)
                        {
                            var m = JsonConvert.DeserializeObject<InstallerMetadataUSB>(data);
                            if (m != null) details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                        }
                    }
                    break;
                case InstallerType.System:
                    // System data is read as the legacy class first. Below major 4 that form is
                    // shown; otherwise the data is read again as the current class with the job
                    // number and one service status line.
                    data = GetRegInstallerData("THXAPOInstaller", version);
                    if (data != null)
                    {
                        var m = JsonConvert.DeserializeObject<InstallerMetadataSystemLegacy>(data);
                        if (m != null)
                        {
                            ver = version.Split('.');
                            maj = int.Parse(ver[0]);
                            if (maj < 4)
                            {
                                details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                            }
                            else
                            {
                                var m2 = JsonConvert.DeserializeObject<InstallerMetadataSystem>(data);
                                m2.JobNumberAPO = ver[3];
                                var service = Utils.GetService($"dorvetro_{m2.ProductId}_service");
                                if (service != null) m2.Service = $"{service.ServiceName} {service.Status}"; else m2.Service = $"dorvetro_{m2.ProductId}_service not found";
                                details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m2, Formatting.Indented));

                            }
                        }
                    }
                    break;
                case InstallerType.VAD:
                    // The service named in the VAD metadata is looked up live for its status.
                    data = GetRegInstallerData("THXVADInstaller", version);
                    if (data != null)
                    {
                        var m = JsonConvert.DeserializeObject<InstallerMetadataVAD>(data);
                        if (m != null)
                        {
                            var service = Utils.GetService(m.ServiceName);
                            if (service != null) m.Service = $"{service.ServiceName} {service.Status}"; else m.Service = $"{m.ServiceName} not found";
                            details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                        }
                    }
                    break;
                case InstallerType.Headtracker:
                    data = GetRegInstallerData("DORVETROTrackerServiceInstaller", version);
                    if (data != null)
                    {
                        var m = JsonConvert.DeserializeObject<InstallerMetadataHT>(data);
                        if (m != null)
                        {
                            var service = Utils.GetService($"DORVETRO Spatial Headtracker Service");
                            if (service != null) m.Service = $"{service.ServiceName} {service.Status}"; else m.Service = $"DORVETRO Spatial Headtracker Service not found";
                            details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                        }
                    }
                    break;
                // Presets only get a job number from major 4 on.
                case InstallerType.Presets:
                    data = GetRegInstallerData("THXAPOPresetsInstaller", version);
                    if (data != null)
                    {
                        var m = JsonConvert.DeserializeObject<InstallerMetadataPresets>(data);
                        if (m != null)
                        {
                            ver = version.Split('.');
                            maj = int.Parse(ver[0]);
                            if (maj >= 4) m.JobNumberAPO = ver[3];
                            details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                        }
                    }
                    break;
                case InstallerType.APPX:
                    // Client installer data lives under its own key, which GetAppxData reads.
                    data = GetAppxData(version);
                    if (data != null)
                    {
                        var m = JsonConvert.DeserializeObject<InstallerMetadataAPPX>(data);
                        if (m != null)
                        {
                            details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                        }
                    }
                    break;
            }

            return details;
        }

        /// <summary>
        /// Reads the same versioned installer data as GetInstallerDetails and returns its product
        /// ids; for presets it returns a one-element array holding ProductId. The result is null
        /// when the type has no case here or the data is missing. The caller joins the ids with ",
        /// " into InstallerInfo.Product.
        /// </summary>
        string[] GetInstallerProduct(InstallerType type, string version)
        {
            string[] product = null;
            string data = null;
            string[] ver = null;
            int maj = 0;
            switch (type)
            {
                case InstallerType.USB:
                    ver = version.Split('.');
                    maj = int.Parse(ver[0]);
                    if (maj >= 4)
                    {
                        data = GetRegInstallerData("THXAPOInstaller", version);
                        if (data != null)
                        {
                            var m = JsonConvert.DeserializeObject<InstallerMetadataSystem>(data);
                            if (m != null)
                            {
                                ver = version.Split('.');
                                maj = int.Parse(ver[0]);
                                if (maj >= 4) m.JobNumberAPO = ver[3];
                                product = m.ProductIds;
                            }
                        }
                    }
                    else
                    {
                        data = GetRegInstallerData("THXUSBAPOInstaller", version);
                        if (data != null)
                        {
                            var m = JsonConvert.DeserializeObject<InstallerMetadataUSB>(data);
                            if (m != null) product = m.ProductIds;
                        }
                    }
                    break;
                case InstallerType.System:
                    data = GetRegInstallerData("THXAPOInstaller", version);
                    if (data != null)
                    {
                        var m = JsonConvert.DeserializeObject<InstallerMetadataSystem>(data);
                        if (m != null)
                        {
                            ver = version.Split('.');
                            maj = int.Parse(ver[0]);
                            if (maj >= 4) m.JobNumberAPO = ver[3];
                            product = m.ProductIds;
                        }
                    }
                    break;
                case InstallerType.VAD:
                    data = GetRegInstallerData("THXVADInstaller", version);
                    if (data != null)
                    {
                        var m = JsonConvert.DeserializeObject<InstallerMetadataVAD>(data);
                        if (m != null)
                        {
                            ver = version.Split('.');
                            maj = int.Parse(ver[0]);
                            if (maj >= 4) m.JobNumberPackage = ver[3];
                            product = m.ProductIds;
                        }
                    }
                    break;
                case InstallerType.Presets:
                    data = GetRegInstallerData("THXAPOPresetsInstaller", version);
                    if (data != null)
                    {
                        var m = JsonConvert.DeserializeObject<InstallerMetadataPresets>(data);
                        if (m != null)
                        {
                            ver = version.Split('.');
                            maj = int.Parse(ver[0]);
                            if (maj >= 4) m.JobNumberAPO = ver[3];
                            product = new string[] { m.ProductId };
                        }
                    }
                    break;
            }

            return product;
        }

        string GetRegInstallerData(string installerName, string version)
        {
            string subKey = $@"SOFTWARE\DORVETRO\DORVETROSpatialAudio\{installerName}-{version}";
            string valueName = "InstallerData";
            string value = null;

            try
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.OpenSubKey(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                using (var uk = Registry.LocalMachine.OpenSubKey(subKey))
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.OpenSubKey(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                {
                    if (uk != null)
                    {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                        value = uk.GetValue(valueName) as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                        if (value == null)
                        {
                            Log.Write($"Registry key '{valueName}' not found in '{subKey}'.", EventLogEntryType.Information);
                        }
                    }
                    else
                    {
                        Log.Write($"Registry path '{subKey}' not found.", EventLogEntryType.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception reading registry key: " + ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Information);
            }

            return value;
        }

        /// <summary>
        /// Same lookup as GetRegInstallerData, with the installer name fixed to the client
        /// installer.
        /// </summary>
        string GetAppxData(string version)
        {
            string subKey = $@"SOFTWARE\DORVETRO\DORVETROSpatialAudio\THXAPOClientInstaller-{version}";
            string valueName = "InstallerData";
            string value = null;

            try
            {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.OpenSubKey(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                using (var uk = Registry.LocalMachine.OpenSubKey(subKey))
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.OpenSubKey(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                {
                    if (uk != null)
                    {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                        value = uk.GetValue(valueName) as string;
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                        if (value == null)
                        {
                            Log.Write($"Registry key '{valueName}' not found in '{subKey}'.", EventLogEntryType.Information);
                        }
                    }
                    else
                    {
                        Log.Write($"Registry path '{subKey}' not found.", EventLogEntryType.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception reading registry key: " + ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Information);
            }

            return value;
        }


        /// <summary>
        /// Lists first-generation USB uninstallers that ship as resources embedded in this
        /// assembly. pidsearch is either "all", in any case, or one id compared case-sensitively
        /// with the list below, so a lower-case id finds nothing.
        /// </summary>
        List<ListItem> FindInstallersV1(string pidsearch = "all")
        {
            var appItems = new List<ListItem>();
            var installDir = "";
            List<string> resources = Utils.GetEmbeddedResourceNames("THXUSBAPOV1Uninstallers");
            // Fixed legacy product ids. Each is listed only when its InstallDir is recorded under
            // the 32-bit Ixtelin key and an embedded uninstaller name contains the id.
            var pids = new string[] { "051A", "051C", "051E", "0520", "0521", "0527" };
            for (var i = 0; i < pids.Length; i++)
            {
                var pid = pids[i];
                if (pidsearch.ToLower() == "all" || pidsearch == pid)
                {
                    installDir = GetInstallDir($"APO{pid}Drv");
                    if (installDir != null)
                    {
                        // Uses the first resource whose name contains the id, the same rule
                        // ExecuteV1Uninstaller applies when it runs.
                        string resourceName = resources.Where(x => x.Contains(pid)).FirstOrDefault();
                        if (resourceName != null) appItems.Add(new ListItem() { ItemType = ItemType.APOV1Installer, Type = $"USB V1 Legacy APO Installer", Product = "GaldatixAPO", Version = "1.0.0.0", Name = $"DORVETRO Spatial Audio USB 1532" + pid, BundlePath = resourceName, UninstallArgs = "/S", DisplayName = "DORVETRO Spatial Audio USB 1532" + pid, BundleVersion = "1.0.0.0", Id = pid, IsChecked = false });
                    }
                }
            }

            // The shared service and VAD uninstallers are added when searching all, or when at
            // least one APO uninstaller was found for the requested id. These two items set no
            // ItemType, so they keep the enum's default value; their Id picks the resource to run.
            if (pidsearch.ToLower() == "all" || appItems.Count > 0)
            {
                installDir = GetInstallDir($"DORVETROService");
                if (installDir != null)
                {
                    appItems.Add(new ListItem() { Type = $"USB V1 Legacy SVC Installer", Product = "GaldatixAPO", Version = "1.0.0.0", Name = $"DORVETRO Spatial Audio Service", BundlePath = "DORVETROServiceUnistall.exe", UninstallArgs = "/S", DisplayName = "DORVETRO Spatial Audio Service", BundleVersion = "1.0.0.0", Id = "SVC", IsChecked = false });
                }

                installDir = GetInstallDir($"THXVAD");
                if (installDir != null)
                {
                    appItems.Add(new ListItem() { Type = $"USB V1 Legacy VAD Installer", Product = "GaldatixAPO", Version = "1.0.0.0", Name = $"DORVETRO Spatial Audio VAD", BundlePath = "THXVADUninstall.exe", UninstallArgs = "/S", DisplayName = "DORVETRO Spatial Audio VAD", BundleVersion = "1.0.0.0", Id = "VAD", IsChecked = false });
                }
            }

            return appItems;
        }

        /// <summary>
        /// Reads InstallDir from the component's key in the 32-bit registry view under the legacy
        /// vendor key. A missing key or value returns null, and any other value is returned as its
        /// string form.
        /// </summary>
        string GetInstallDir(string componentName)
        {
            var path = $@"SOFTWARE\WOW6432Node\Ixtelin\{componentName}";
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.OpenSubKey(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
            using (RegistryKey uk = Registry.LocalMachine.OpenSubKey(path))
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.OpenSubKey(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
            {
                if (uk != null)
                {
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                    var value = uk.GetValue("InstallDir");
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey.GetValue(string)' is unsupported on: 'android', 'ios', 'maccatalyst', 'tvos'
                    if (value != null) return value.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Extracts one embedded uninstaller into a temporary folder, runs it silently, then
        /// deletes the file and the folder. The resource is chosen by pid first, then service, then
        /// vad; if none is found, nothing runs and 0 is returned. The result is the uninstaller's
        /// exit code when it is non-zero, otherwise 0.
        /// </summary>
        int ExecuteV1Uninstaller(Assembly assembly, string pid = null, bool? service = false, bool? vad = false)
        {
            var exitCode = 0;
            string tempPath = Path.Combine(Path.GetTempPath(), "THXUSBAPOV1Uninstallers");
            List<string> resources = Utils.GetEmbeddedResourceNames("THXUSBAPOV1Uninstallers");
            string resourceName = null;
            if (pid != null) resourceName = resources.Where(x => x.Contains(pid)).FirstOrDefault();
            else if (service == true) resourceName = resources.Where(x => x.Contains("Service")).FirstOrDefault();
            else if (vad == true) resourceName = resources.Where(x => x.Contains("VAD")).FirstOrDefault();
            if (resourceName != null)
            {
                if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);
                // The file name is the third dot-separated part of the resource name, so
                // "Asm.Folder.Foo.exe" gives "Foo".
                string extractedFileName = resourceName.Split('.')[2];
                Utils.ExtractEmbeddedResource(assembly, resourceName, Path.Combine(tempPath, extractedFileName));
                var installerPath = Path.Combine(tempPath, extractedFileName);
                if (File.Exists(installerPath))
                {
                    Log.Write($"Executing {installerPath}", EventLogEntryType.Information);
                    var rc = Utils.ExecuteProcess(installerPath, "/S", tempPath, null, null, waitForExit: true);
                    Log.Write($"ExitCode: {rc}", EventLogEntryType.Information);
                    File.Delete(installerPath);
                    if (rc != 0) exitCode = rc;
                }
                // The whole temporary folder is removed recursively, including anything else left
                // in it.
                if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true);
            }

            return exitCode;
        }

        /// <summary>
        /// Lists second-generation uninstallers found with the V2 uninstaller name pattern in the
        /// vendor folder under Program Files. APO uninstallers are filtered by pidsearch, while VAD
        /// and SVC uninstallers are listed whatever pidsearch is.
        /// </summary>
        private List<ListItem> FindInstallersV2(string pidsearch = "all")
        {
            var installerType = "USB V2 Legacy Installer";
            var appItems = new List<ListItem>();
            var programFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DORVETRO");
            if (Directory.Exists(programFilesPath))
            {
                var uninstallers = Directory.GetFiles(programFilesPath, "THXV2Uninstall*.exe");
                if (uninstallers.Length > 0)
                {
                    foreach (string uninstaller in uninstallers)
                    {
                        string displayName = null;
                        // These checks look at the full path, not just the file name. A file
                        // matching none of the three keeps a null DisplayName and an empty Name.
                        if (uninstaller.Contains("APO"))
                        {
                            if (pidsearch.ToLower() == "all")
                            {
                                // For "all", the id is what remains of the file name after
                                // removing the fixed prefix and the "APO.exe" suffix, so a name
                                // ending in "XYZAPO.exe" gives "XYZ".
                                string pid = Path.GetFileName(uninstaller).Replace("THXV2Uninstall", "").Replace("APO.exe", "");
                                displayName = "DORVETRO Spatial Audio USB APO 1532" + pid;
                            }
                            else
                            {
                                // A specific id must appear in the path, compared
                                // case-sensitively.
                                if (!uninstaller.Contains(pidsearch)) continue;
                                displayName = "DORVETRO Spatial Audio USB 1532" + pidsearch;
                            }
                        }
                        else if (uninstaller.Contains("VAD"))
                        {
                            displayName = "DORVETRO Spatial Audio USB VAD";
                        }
                        else if (uninstaller.Contains("SVC"))
                        {
                            displayName = "DORVETRO Spatial Audio USB SVC";
                        }
                        appItems.Add(new ListItem() { ItemType = ItemType.APOV2Installer, Type = installerType, Product = "GaldatixAPO", Version = "2.0.0.0", Name = displayName ?? "", BundlePath = uninstaller, UninstallArgs = "/S", DisplayName = displayName, BundleVersion = "2.0.0.0", IsChecked = false });
                    }
                }
            }

            return appItems;
        }

        /// <summary>
        /// Lists uninstallers matching Uninstall*.exe in a fixed folder under Windows\Installer.
        /// The two known file names map to a display name, a display version that is also a key in
        /// sophieVersionMap, and a service whose status goes into the details. Any other match is
        /// listed as "Unknown Name" with version 1.0.0.0.
        /// </summary>
        List<ListItem> FindSophieInstalls()
        {
            var installerType = "Sophie Installer";
            var items = new List<ListItem>();
            var sophiePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Installer", "Ixtelin Surround Sound Service");
            if (Directory.Exists(sophiePath))
            {
                var uninstallers = Directory.GetFiles(sophiePath, "Uninstall*.exe");
                if (uninstallers.Length > 0)
                {
                    foreach (string uninstaller in uninstallers)
                    {
                        var displayName = "Unknown Name";
                        var displayVersion = "1.0.0.0";
                        var serviceName = "Unknown Service";
                        // File names are compared exactly, including case.
                        if (Path.GetFileName(uninstaller) == "Uninstall.exe")
                        {
                            displayName = "DORVETRO Spatial Audio Sophie";
                            displayVersion = "1.6.8.42";
                            serviceName = "RzSndSrv";
                        }
                        else if (Path.GetFileName(uninstaller) == "UninstallPro.exe")
                        {
                            displayName = "DORVETRO Spatial Audio Sophie Pro";
                            displayVersion = "1.2.25.26";
                            serviceName = "RzDorvetroSrv";
                        }
                        var details = string.Empty;
                        var m = new InstallerMetadataSophie();
                        if (m != null)
                        {
                            m.Service = GetServiceInfo(serviceName);
                            details = JsonConfig.ConvertJsonToPlainText(JsonConvert.SerializeObject(m, Formatting.Indented));
                        }
                        // The product tag set here makes ExecuteUninstall run the uninstaller
                        // directly with /S plus the log switch.
                        items.Add(new ListItem() { ItemType = ItemType.SophieInstaller, Type = installerType, Product = "SophieVAD", Version = displayVersion, Name = displayName ?? "", BundlePath = uninstaller, UninstallArgs = "/S", DisplayName = displayName, BundleVersion = displayVersion, Details = details, IsChecked = false });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Runs an installer bundle silently without restarting, logging to &lt;logName&gt;.log in
        /// the working directory, and waits for it to finish. The resulting log files are then
        /// zipped into zipPath. While it runs, the watcher streams the MSI log named here into Log.
        /// Returns the installer's exit code, which is also stored in ExitCode, and sets
        /// RebootNeeded on 3010.
        /// </summary>
        public int ExecuteInstall(string installerExe, string zipPath, string logName)
        {
            // The /log path uses the short 8.3 form of the working directory.
            // GetShortDirectoryName throws when that path cannot be resolved.
            var shortpath = GetShortDirectoryName(Directory.GetCurrentDirectory());
            var installerLogFilePath = Path.Combine(shortpath, logName + ".log");

            var args = "/s /norestart" + " /log \"" + installerLogFilePath + "\"";
            // OnInstallerLogFileChanged only streams a file whose full path equals this name. It
            // is built from the long working directory because the watcher reports paths under the
            // folder it was given.
            var msiInstallerLogFile = Path.Combine(Directory.GetCurrentDirectory(), logName + "_000_wixmsi.msi.dorvetro.log");
            Log.Write("\nExecuteProcess(" + installerExe + ", " + args + ", " + Directory.GetCurrentDirectory() + ")", EventLogEntryType.Information);

            // Set before the process starts so that lines written during the run are picked up.
            installerLogWatcherFileName = msiInstallerLogFile;
            ExitCode = Utils.ExecuteProcess(installerExe, args, Directory.GetCurrentDirectory(), null, null, waitForExit: true);
            // Under the same lock the handler uses, the reader is closed and the name cleared.
            // Late events are then ignored, and the next run reads its log from the beginning.
            lock (installerLogFileWatcher)
            {
                logFileReader?.Close();
                logFileReader?.Dispose();
                logFileReader = null;
                installerLogWatcherFileName = null;
            }

            // Collection is skipped when the bundle log is absent. logName may include a folder
            // relative to the working directory, and every .log and .html file starting with its
            // file name in that folder is added to the archive.
            if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), logName + ".log")))
            {
                var logFiles = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(logName)), Path.GetFileName(logName) + "*.log").ToList();
                logFiles.AddRange(Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(logName)), Path.GetFileName(logName) + "*.html").ToList());
                foreach (string logFile in logFiles)
                {
                    Utils.CompressArchive(logFile, zipPath);
                }
            }

            if (ExitCode == ERROR_SUCCESS_REBOOT_REQUIRED) RebootNeeded = true;

            return ExitCode;
        }

        /// <summary>
        /// Chooses how to uninstall from the product tag and version. Registry installer items,
        /// version-2 legacy USB items and FindSophieInstalls items run BundlePath with the given
        /// arguments plus a /log switch. Version-1 legacy USB items run an embedded uninstaller
        /// picked by id. Any other tag, such as the one on APPX package items, does nothing and
        /// returns 0. For an msiexec item, BundlePath is "msiexec" and the arguments carry the
        /// product code.
        /// </summary>
        public int ExecuteUninstall(string bundlePath, string uninstallArgs, string zipPath, string logName, string product, string version, string id = null)
        {
            ExitCode = 0;
            var shortpath = GetShortDirectoryName(Directory.GetCurrentDirectory());
            var installerLogFilePath = Path.Combine(shortpath, logName + ".log");

            // The /log switch is appended on every route, but only the bundle-running branch
            // passes these arguments on.
            uninstallArgs += " /log \"" + installerLogFilePath + "\"";
            var msiInstallerLogFile = Path.Combine(Directory.GetCurrentDirectory(), logName + "_000_wixmsi.msi.dorvetro.log");
            if (product == "THXSA" || (product == "GaldatixAPO" && version.StartsWith("2")) || product == "SophieVAD")
            {
                Log.Write("\nExecuteProcess(" + bundlePath + ", " + uninstallArgs + ", " + Directory.GetCurrentDirectory() + ")", EventLogEntryType.Information);

                installerLogWatcherFileName = msiInstallerLogFile;
                ExitCode = Utils.ExecuteProcess(bundlePath, uninstallArgs, Directory.GetCurrentDirectory(), null, null, waitForExit: true);
                lock (installerLogFileWatcher)
                {
                    logFileReader?.Close();
                    logFileReader?.Dispose();
                    logFileReader = null;
                    installerLogWatcherFileName = null;
                }

                if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), logName + ".log")))
                {
                    // Unlike ExecuteInstall, logs are collected from the working directory itself,
                    // using only the file-name part of logName.
                    var logFiles = Directory.GetFiles(Directory.GetCurrentDirectory(), Path.GetFileName(logName) + "*.log").ToList();
                    logFiles.AddRange(Directory.GetFiles(Directory.GetCurrentDirectory(), Path.GetFileName(logName) + "*.html").ToList());
                    foreach (string logFile in logFiles)
                    {
                        Utils.CompressArchive(logFile, zipPath);
                    }
                }
            }
            else if (product == "GaldatixAPO" && version.StartsWith("1"))
            {
                // "SVC" and "VAD" pick the shared uninstallers; any other id is used to find the
                // APO uninstaller resource.
                if (id == "SVC") ExitCode = ExecuteV1Uninstaller(Assembly.GetExecutingAssembly(), vad: false, service: true);
                else if (id == "VAD") ExitCode = ExecuteV1Uninstaller(Assembly.GetExecutingAssembly(), vad: true, service: false);
                else ExitCode = ExecuteV1Uninstaller(Assembly.GetExecutingAssembly(), id);
            }

            if (ExitCode == ERROR_SUCCESS_REBOOT_REQUIRED) RebootNeeded = true;

            return ExitCode;
        }

        /// <summary>
        /// Shared between the thread running an installer and the watcher's event threads. The
        /// reader is only opened, read and closed while holding a lock on the watcher object.
        /// </summary>
        FileSystemWatcher installerLogFileWatcher;
        string installerLogWatcherFileName;
        StreamReader logFileReader;
        /// <summary>
        /// Streams new lines of the active MSI log into Log. The reader is opened once, with shared
        /// read-write access so the installer can keep writing. Each later event continues where
        /// the previous one stopped: if the first event reads ten lines, the next starts at line
        /// eleven. Events for other files, or while no install is running, do nothing.
        /// </summary>
        void OnInstallerLogFileChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                // The lock keeps the reader from being used or reopened while an install closes it.
                lock (installerLogFileWatcher)
                {
                    // e.FullPath joins the watched folder and the changed file name, so this
                    // comparison only succeeds when the install built its log name from the same
                    // working directory.
                    if (installerLogWatcherFileName != null && installerLogWatcherFileName == e.FullPath)
                    {
                        if (logFileReader == null && File.Exists(e.FullPath)) logFileReader = new StreamReader(new FileStream(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); // Open the file with shared access.
                        if (logFileReader != null)
                        {
                            string line;
                            while ((line = logFileReader.ReadLine()) != null)
                            {
                                Log.Write(line, EventLogEntryType.Information);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception OnInstallerLogFileChanged: " + ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Copies a whole log file into Log in one pass, opening it with shared access so a writer
        /// may keep it open. A missing file does nothing, and errors are logged.
        /// </summary>
        void ReadLogFileContent(string logFilePath)
        {
            try
            {
                if (File.Exists(logFilePath))
                {
                    using (StreamReader reader = new StreamReader(new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            Log.Write(line, EventLogEntryType.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception ReadLogFileContent: " + ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Information);
            }
        }

        /// <summary>
        /// Builds driver items from infInfoList for infs whose provider contains provider, which
        /// must be given in lower case because only the inf side is lowered. When catalogName is
        /// set, the inf's catalog file must also contain it, ignoring case. DriversVersion, after
        /// the catalog mapping below, is matched as a substring of DriverVer.
        /// </summary>
        List<ListItem> FindDrivers(string provider = "dorvetro", string catalogName = null)
        {
            var drivers = new List<ListItem>();
            var version = DriversVersion;
            string sophieVersion = null;
            // For the two legacy catalogs, sophieVersion replaces the inf's version on the item.
            // When the requested version is part of sophieVersion, the filter switches to the
            // mapped driver version.
            if (catalogName == "RZSurround.cat")
            {
                sophieVersion = "1.6.8.42";
                if (!string.IsNullOrEmpty(version))
                {
                    if (sophieVersion.Contains(version) && sophieVersionMap.ContainsKey(sophieVersion)) version = sophieVersionMap[sophieVersion];
                }
            }
            else if (catalogName == "RZTHXSpatial.cat")
            {
                sophieVersion = "1.2.25.26";
                if (!string.IsNullOrEmpty(version))
                {
                    if (sophieVersion.Contains(version) && sophieVersionMap.ContainsKey(sophieVersion)) version = sophieVersionMap[sophieVersion];
                }
            }
            // infInfoList must have been filled by GetInfInfo; an empty list returns no drivers.
            if (infInfoList.Count > 0)
            {
                // The field itself is replaced by the sorted list, so when drivers are searched,
                // the device enumerators' first-match lookups see infs in ascending DriverVer
                // order. The order is by string, so "10.0" sorts before "9.0".
                infInfoList = infInfoList.OrderBy(x => x.DriverVer).ToList();
                var infs = infInfoList.Distinct(new InfInfoDriverVerComparer());
                // Provider and CatalogFile are never null here, since GetInfInfo only keeps an inf
                // when both were found.
                foreach (var inf in infInfoList.Where(x => x.Provider.ToLower().Contains(provider) && (catalogName == null || x.CatalogFile.ToLower().Contains(catalogName.ToLower()))))
                {
                    if (!string.IsNullOrEmpty(version) && !inf.DriverVer.Contains(version)) continue;
                    // Name is the original inf name derived from the catalog, while DeleteDriver
                    // later uses the published file kept in InfInfo.
                    drivers.Add(new ListItem() { ItemType = ItemType.Driver, Type = "Driver", Version = sophieVersion ?? inf.DriverVer, Name = inf.OriginalInf ?? "", Details = $"Inf :         {Path.GetFileName(inf.PublishedInf)}\r\nDriver Date : {inf.DriverDate.ToShortDateString()}", InfInfo = inf, IsChecked = false });
                }
            }

            return drivers;
        }

        /// <summary>
        /// Filled by Search through GetInfInfo and reordered by FindDrivers. The device enumerators
        /// map published inf names to driver data through it.
        /// </summary>
        private List<InfInfo> infInfoList;
        List<InfInfo> GetInfInfo(string searchString = null)
        {
            var infInfos = new List<InfInfo>();

            var infFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            string[] infFiles = Directory.GetFiles(infFolderPath, "*.inf");
            if (infFiles.Length > 0)
            {
                foreach (string infFile in infFiles)
                {
                    var infInfo = new InfInfo();
                    infInfo.PublishedInf = infFile;
                    string[] lines = File.ReadAllLines(infFile);
                    // Lines are trimmed once so the StartsWith checks below also work on indented
                    // lines.
                    var trimmedLines = lines.Select(line => line.Trim()).ToArray();
                    var providerFound = false;
                    var catalogFileFound = false;
                    var driverVerFound = false;
                    foreach (var line in trimmedLines)
                    {
                        // Catalog and version lines are read before or after the provider line. An
                        // inf is kept only when all three were found.
                        if (line.StartsWith("Provider", StringComparison.OrdinalIgnoreCase))
                        {
                            if (line.Contains("%"))
                            {
                                // A %token% provider is resolved from its string definition. For
                                // example, Provider=%Mfg% with Mfg = "DORVETRO Inc" gives
                                // "DORVETRO Inc".
                                var pkey = line.Substring(line.IndexOf('%') + 1, line.LastIndexOf('%') - line.IndexOf('%') - 1);
                                // The string definition is the first line made of the key,
                                // optional spaces and "=". The key is regex-escaped so its
                                // characters are matched literally.
                                var fline = trimmedLines.FirstOrDefault(l => Regex.IsMatch(l.Trim(), $"^{Regex.Escape(pkey)}\\s*="));
                                if (fline != null && (searchString == null || fline.ToLower().Contains(searchString.ToLower())))
                                {
                                    providerFound = true;
                                    // The value is the text between the first and second "=", with
                                    // quotes removed and one pass of double-space collapsing.
                                    infInfo.Provider = fline.Split('=')[1].Replace("  ", " ").Replace("\"", "").Trim();
                                }
                            }
                            else if (searchString == null || line.ToLower().Contains(searchString.ToLower()))
                            {
                                providerFound = true;
                                infInfo.Provider = line.Split('=')[1].Replace("  ", " ").Replace("\"", "").Trim();
                            }
                        }
                        // Any line starting with CatalogFile counts, including decorated forms
                        // such as CatalogFile.NTamd64. The last one seen before all three lines
                        // are found wins.
                        if (line.StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase))
                        {
                            catalogFileFound = true;
                            infInfo.CatalogFile = line.Split('=')[1].Replace("  ", " ").Trim();
                            // OriginalInf is derived from the catalog name by removing spaces and
                            // swapping .cat for .inf, so "My Driver.cat" gives "MyDriver.inf".
                            infInfo.OriginalInf = infInfo.CatalogFile.Replace(" ", "").Replace(".cat", ".inf").Trim();
                        }
                        if (line.StartsWith("DriverVer", StringComparison.OrdinalIgnoreCase))
                        {
                            driverVerFound = true;
                            infInfo.DriverVerFull = line.Replace("  ", " ");
                            var lineParts = line.Split('=');
                            // A DriverVer line without exactly one "=" and one "," still counts as
                            // found, but leaves DriverVer null and DriverDate at its default.
                            if (lineParts.Length == 2)
                            {
                                var verParts = lineParts[1].Trim().Split(',');
                                if (verParts.Length == 2)
                                {
                                    var culture = new System.Globalization.CultureInfo("en-US");
                                    // An unparsable date becomes default(DateTime), which
                                    // FindDevices treats as no known date.
                                    infInfo.DriverDate = DateTime.TryParse(verParts[0], culture, DateTimeStyles.None, out DateTime dateTimeResult) ? dateTimeResult.ToUniversalTime().Date : default(DateTime);
                                    infInfo.DriverVer = verParts[1].Trim();
                                }
                            }
                        }
                        if (providerFound && catalogFileFound && driverVerFound)
                        {
                            break;
                        }
                    }
                    if (providerFound && catalogFileFound && driverVerFound) infInfos.Add(infInfo);
                }
            }

            return infInfos;
        }

        /// <summary>
        /// Removes a driver package with pnputil, naming it by the file name of its published copy
        /// in the INF folder, uninstalling it from devices and forcing removal. Output and errors
        /// gathered by Utils are logged, 3010 sets RebootNeeded, and a one-second pause follows
        /// before the exit code is returned.
        /// </summary>
        public int DeleteDriver(InfInfo infInfo)
        {
            int exitCode = 0;
            string pnputilPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");
            string workingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            Log.Write($"\nDeleting driver {Path.GetFileName(infInfo.PublishedInf)} => {infInfo.OriginalInf}", EventLogEntryType.Information);
            Log.Write($"{infInfo.Provider}", EventLogEntryType.Information);
            Log.Write($"{infInfo.DriverVerFull}", EventLogEntryType.Information);
            Log.Write($"{infInfo.CatalogFile}\n", EventLogEntryType.Information);
            exitCode = Utils.ExecuteProcess(pnputilPath, $"/delete-driver {Path.GetFileName(infInfo.PublishedInf)} /uninstall /force", workingDir, Utils.OutputDataReceived, Utils.ErrorDataReceived, waitForExit: true);
            Log.Write($"{Utils.OutputData}", EventLogEntryType.Information);
            Log.Write($"{Utils.ErrorData}", EventLogEntryType.Information);
            Log.Write($"pnputil exitCode:{exitCode}", EventLogEntryType.Information);
            if (exitCode == ERROR_SUCCESS_REBOOT_REQUIRED) RebootNeeded = true;
            Thread.Sleep(1000);

            return exitCode;
        }

        /// <summary>
        /// Gathers devices from EnumDevices and EnumSophieDevices under the VAD-name rules, filters
        /// them by DevicesVersion and turns each into an item. Each item's details show presence,
        /// infs, driver date, instance id, parent and hardware ids.
        /// </summary>
        List<ListItem> FindDevices()
        {
            var items = new List<ListItem>();

            var deviceList = new List<PnpDeviceInfo>();
            // DORVETRO devices are enumerated unless the VAD name limits the search to Sophie
            // alone, which matches the driver search rule.
            if (SystemInstall || VADName == null || VADName.ToLower() == "all" || VADName.ToLower() == "thxvad" || HTInstall || !string.IsNullOrEmpty(VidPidInstall)) deviceList.AddRange(EnumDevices());
            if (VADName == null || VADName.ToLower() == "all" || VADName.ToLower() == "sophie") deviceList.AddRange(EnumSophieDevices());
            foreach (var device in deviceList)
            {
                var version = DevicesVersion;
                string sophieVersion = null;
                // The version mapping for the legacy infs only happens when VADInstall is also
                // set, unlike FindDrivers, which only needs the catalog name. Without VADInstall,
                // those devices are filtered on the raw DevicesVersion and show their own driver
                // version.
                if (VADInstall && (VADName == null || VADName.ToLower() == "all" || VADName.ToLower() == "sophie"))
                {
                    if ((device.OriginalInf != null && device.OriginalInf.Contains("RZSurround.inf")))
                    {
                        sophieVersion = "1.6.8.42";
                        if (!string.IsNullOrEmpty(version))
                        {
                            if (sophieVersion.Contains(version) && sophieVersionMap.ContainsKey(sophieVersion)) version = sophieVersionMap[sophieVersion];
                        }
                    }
                    else if ((device.OriginalInf != null && device.OriginalInf.Contains("RZTHXSpatial.inf")))
                    {
                        sophieVersion = "1.2.25.26";
                        if (!string.IsNullOrEmpty(version))
                        {
                            if (sophieVersion.Contains(version) && sophieVersionMap.ContainsKey(sophieVersion)) version = sophieVersionMap[sophieVersion];
                        }
                    }
                }
                // A device with no driver version is dropped whenever a version filter is set.
                if (!string.IsNullOrEmpty(version) && !(device.DriverVersion ?? "").Contains(version)) continue;
                string details = null;
                // A known driver date adds one line to the details; otherwise the text is the
                // same. The parent shows as N/A for devices that are not present.
                if (device.DriverDate != default(DateTime))
                {
                    details = $"Status :       {(device.Data.Present ? "Device Present" : "Device Not Present")}" + (device.PhantomDevice ? " / Phantom" : "") + $"\r\nInf :          {device.OriginalInf} / {device.PublishedInf}\r\n{(device.DriverDate == default(DateTime) ? null : $"Driver Date :  {device.DriverDate.ToShortDateString()}")}\r\nInstanceId :   {device.Data.InstanceId}\r\nParent :       {(!device.Data.Present ? "N/A" : device.Parent)}\r\nHardwareIDs :  {(device.HardwareIDs == null ? "N/A" : string.Join(", ", device.HardwareIDs))}";
                }
                else
                {
                    details = $"Status :       {(device.Data.Present ? "Device Present" : "Device Not Present")}" + (device.PhantomDevice ? " / Phantom" : "") + $"\r\nInf :          {device.OriginalInf} / {device.PublishedInf}\r\nInstanceId :   {device.Data.InstanceId}\r\nParent :       {(!device.Data.Present ? "N/A" : device.Parent)}\r\nHardwareIDs :  {(device.HardwareIDs == null ? "N/A" : string.Join(", ", device.HardwareIDs))}";
                }
                // System devices, those with a DORVETRO or Ixtelin extension inf, are listed but
                // marked as not removable.
                items.Add(new ListItem() { ItemType = ItemType.Device, Type = "Device", Version = sophieVersion ?? device.DriverVersion, Name = device.Data.FriendlyName ?? "", Details = details, PnpDeviceInfo = device, IsChecked = false, AllowRemove = !device.SystemDevice });
            }

            return items;
        }

        /// <summary>
        /// Lists product folders under the vendor folder in ProgramData as APO data. The version
        /// comes from an installer item whose product string equals the folder name; without one it
        /// is "N/A".
        /// </summary>
        List<ListItem> FindAPOData()
        {
            var apoItems = new List<ListItem>();

            var dorvetroDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORVETRO");
            if (Directory.Exists(dorvetroDataPath))
            {
                var folders = Directory.GetDirectories(dorvetroDataPath, "*", SearchOption.TopDirectoryOnly);
                foreach (var folder in folders)
                {  
                    var dorvetroPropertiesFile = Path.Combine(folder, "dorvetro_properties.tcp");
                    // Only subfolders holding dorvetro_properties.tcp count as APO data. The
                    // folder name is taken as the product id.
                    if (!File.Exists(dorvetroPropertiesFile)) continue;
                    var productId = Path.GetFileName(folder);
                    var version = "N/A";
                    // Product strings with several ids are joined with ", ", so only a single-id
                    // installer can supply the version here.
                    var item = selectedItems.FirstOrDefault(x => x.InstallerInfo?.Product == productId);
                    if (item != null)
                    {
                        version = item.Version;
                    }
                    apoItems.Add(new ListItem() { ItemType = ItemType.APOData, Type = "Data", Version = version, Name = $"APO ProductId: {Path.GetFileName(folder)}", Details = $"Data Path : {folder}", IsChecked = false, DataInfo = new DataInfo() { Product = Path.GetFileName(folder) ?? "", Path = folder } });
                }
            }

            return apoItems;
        }

        /// <summary>
        /// Lists each file under ProgramData\boost_interprocess, at any depth, whose name starts
        /// with the tracker library prefix. DeleteData removes the file and then climbs up,
        /// deleting folders that became empty.
        /// </summary>
        List<ListItem> FindHTData()
        {
            var htItems = new List<ListItem>();

            var htIpcPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "boost_interprocess");
            if (Directory.Exists(htIpcPath))
            {
                var ipcFiles = Directory.GetFiles(htIpcPath, "dorvetro_tracker_lib_*", SearchOption.AllDirectories);
                foreach (var ipcFile in ipcFiles)
                {
                    htItems.Add(new ListItem() { ItemType = ItemType.HTData, Type = "Data", Version = "N/A", Name = "Headtracker", Details = $"Data Path : {Path.GetDirectoryName(ipcFile)}\r\nBoost IPC : {Path.GetFileName(ipcFile)}", IsChecked = false, DataInfo = new DataInfo() { Product = "Headtracker", FilePath = ipcFile, DeleteEmptyParent = true } });
                }
            }

            return htItems;
        }

        /// <summary>
        /// Lists the tracker service folder under Program Files as one data item when it exists;
        /// DeleteData removes it recursively.
        /// </summary>
        List<ListItem> FindHTPFData()
        {
            var htpItems = new List<ListItem>();

            var dorvetroProgramFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DORVETRO", "DORVETROTrackerService");
            if (Directory.Exists(dorvetroProgramFilesPath))
            {
                htpItems.Add(new ListItem() { ItemType = ItemType.HTPFData, Type = "Data", Version = "N/A", Name = "Headtracker", Details = $"Data Path : {dorvetroProgramFilesPath}", IsChecked = false, DataInfo = new DataInfo() { Product = "Headtracker", Path = dorvetroProgramFilesPath } });
            }

            return htpItems;
        }

        /// <summary>
        /// Same scan as FindAPOData with a different marker file, and the same exact-match rule for
        /// the version lookup in selectedItems.
        /// </summary>
        List<ListItem> FindVADData()
        {
            var vadItems = new List<ListItem>();

            var vadDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORVETRO");
            if (Directory.Exists(vadDataPath))
            {
                var folders = Directory.GetDirectories(vadDataPath, "*", SearchOption.TopDirectoryOnly);
                foreach (var folder in folders)
                {
                    // A dorvetro_reqrep file marks a product folder as VAD data. The same folder
                    // can also be listed as APO data.
                    var dataFile = Path.Combine(folder, "dorvetro_reqrep");
                    if (!File.Exists(dataFile)) continue;
                    var productId = Path.GetFileName(folder);
                    var version = "N/A";
                    var item = selectedItems.FirstOrDefault(x => x.InstallerInfo?.Product == productId);
                    if (item != null)
                    {
                        version = item.Version;
                    }
                    vadItems.Add(new ListItem() { ItemType = ItemType.VADData, Type = "Data", Version = version, Name = $"VAD ProductId: {Path.GetFileName(folder)}", Details = $"Data Path : {folder}", IsChecked = false, DataInfo = new DataInfo() { Product = Path.GetFileName(folder) ?? "", Path = folder } });
                }
            }

            return vadItems;
        }

        private enum DataType
        {
            APOv4,
            HT
        }

        /// <summary>
        /// Deletes the file in FilePath, optionally removing parent folders left empty, then
        /// deletes the folder in Path recursively, and returns 0 or 1. Each step overwrites
        /// ExitCode, so the result reflects the last step attempted: a failed file delete followed
        /// by a successful folder delete returns 0. A one-second pause follows.
        /// </summary>
        public int DeleteData(DataInfo dataInfo)
        {
            ExitCode = 0;
            Log.Write($"\nDeleting data {dataInfo.Product}", EventLogEntryType.Information);
            if (dataInfo.Path != null) Log.Write($"{dataInfo.Path}", EventLogEntryType.Information);
            if (dataInfo.FilePath != null) Log.Write($"{dataInfo.FilePath}", EventLogEntryType.Information);
            if (dataInfo.DeleteEmptyParent && dataInfo.Path != null) Log.Write($"Delete Empty Parent: {dataInfo.DeleteEmptyParent}", EventLogEntryType.Information);
            if (dataInfo.FilePath != null && File.Exists(dataInfo.FilePath))
            {
                try
                {
                    File.Delete(dataInfo.FilePath);
                    ExitCode = 0;
                    if (dataInfo.DeleteEmptyParent)
                    {
                        // The climb stops at the first folder that still holds files or
                        // subfolders, or at the root, where GetDirectoryName returns null. A
                        // folder that cannot be deleted is logged, and the climb then reaches its
                        // parent, which still contains it and so ends the loop.
                        string parent = Path.GetDirectoryName(dataInfo.FilePath);
                        // Keep checking and deleting the parent until it's not empty or is the root
                        while (!string.IsNullOrEmpty(parent) && Directory.Exists(parent) && Directory.GetFiles(parent).Length == 0 && Directory.GetDirectories(parent).Length == 0)
                        {
                            try
                            {
                                Directory.Delete(parent);
                                Log.Write("Deleted empty parent directory: " + parent, EventLogEntryType.Information);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("Error deleting empty parent directory " + parent + ": " + ex.Message, EventLogEntryType.Information);
                            }
                            parent = Path.GetDirectoryName(parent); // Move up to the next parent
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExitCode = 1;
                    Log.Write("Error deleting file: " + ex.Message, EventLogEntryType.Information);
                }
            }
            else if (dataInfo.FilePath != null)
            {
                ExitCode = 1;
                Log.Write($"File {dataInfo.FilePath} not found", EventLogEntryType.Information);
            }
            if (dataInfo.Path != null && Directory.Exists(dataInfo.Path))
            {
                try
                {
                    Directory.Delete(dataInfo.Path, true);
                    ExitCode = 0;
                }
                catch (Exception ex)
                {
                    ExitCode = 1;
                    Log.Write("Error deleting data path: " + ex.Message, EventLogEntryType.Information);
                }
            }
            else if (dataInfo.Path != null)
            {
                ExitCode = 1;
                Log.Write($"Data path {dataInfo.Path} not found", EventLogEntryType.Information);
            }
            Thread.Sleep(1000);

            return ExitCode;
        }

        /// <summary>
        /// Removes a package for all users through PowerShell. The name goes into the command text,
        /// so it is first checked to hold only letters, digits, '.', '_', '~' and '-'. Null or any
        /// other name is logged and returns 1 without running PowerShell. The PowerShell exit code
        /// becomes both the result and ExitCode, and 3010 is not checked here.
        /// </summary>
        public int RemoveAppxPackage(string packageFullName)
        {
            ExitCode = 0;

            if (packageFullName == null || !Regex.IsMatch(packageFullName, @"^[A-Za-z0-9._~\-]+$"))
            {
                Log.Write($"\nInvalid Appx Package name {packageFullName}", EventLogEntryType.Information);
                ExitCode = 1;
                return ExitCode;
            }

            var command = @"Remove-AppxPackage -Package """ + packageFullName + @""" -AllUsers";
            Log.Write($"\nRemoving Appx Package {packageFullName}", EventLogEntryType.Information);
            var result = ExecutePS(command, out ExitCode);
            Log.Write($"{result}", EventLogEntryType.Information);
            Log.Write($"PowerShell exitCode:{ExitCode}", EventLogEntryType.Information);
            Thread.Sleep(1000);

            return ExitCode;
        }

        /// <summary>
        /// Removes one device node by instance id with pnputil, logs the device's identity and
        /// pnputil's output, sets RebootNeeded on 3010 and pauses one second.
        /// </summary>
        public int RemoveDevice(PnpDeviceInfo pnpDeviceInfo)
        {
            ExitCode = 0;
            string pnputilPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");
            string workingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            Log.Write($"\nRemoving device {pnpDeviceInfo.Data.FriendlyName}", EventLogEntryType.Information);
            Log.Write($"{pnpDeviceInfo.Data.InstanceId}", EventLogEntryType.Information);
            Log.Write($"{pnpDeviceInfo.DriverVersion}", EventLogEntryType.Information);
            Log.Write($"{pnpDeviceInfo.PublishedInf}", EventLogEntryType.Information);
            Log.Write($"{pnpDeviceInfo.OriginalInf}\n", EventLogEntryType.Information);
            ExitCode = Utils.ExecuteProcess(pnputilPath, $"/remove-device /instanceId \"{pnpDeviceInfo.Data.InstanceId}\"", workingDir, Utils.OutputDataReceived, Utils.ErrorDataReceived, waitForExit: true);
            Log.Write($"{Utils.OutputData}", EventLogEntryType.Information);
            Log.Write($"{Utils.ErrorData}", EventLogEntryType.Information);
            Log.Write($"pnputil exitCode:{ExitCode}", EventLogEntryType.Information);
            if (ExitCode == ERROR_SUCCESS_REBOOT_REQUIRED) RebootNeeded = true;
            Thread.Sleep(1000);

            return ExitCode;
        }

        /// <summary>
        /// Runs pnputil /scan-devices, which makes Windows look for hardware changes. Logging,
        /// RebootNeeded and the pause follow the same steps as RemoveDevice.
        /// </summary>
        public int RescanDevices()
        {
            ExitCode = 0;
            string pnputilPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");
            string workingDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
            Log.Write($"\nRescanning devices", EventLogEntryType.Information);
            ExitCode = Utils.ExecuteProcess(pnputilPath, $"/scan-devices", workingDir, Utils.OutputDataReceived, Utils.ErrorDataReceived, waitForExit: true);
            Log.Write($"{Utils.OutputData}", EventLogEntryType.Information);
            Log.Write($"{Utils.ErrorData}", EventLogEntryType.Information);
            Log.Write($"pnputil exitCode:{ExitCode}", EventLogEntryType.Information);
            if (ExitCode == ERROR_SUCCESS_REBOOT_REQUIRED) RebootNeeded = true;
            Thread.Sleep(1000);

            return ExitCode;
        }

        /// <summary>
        /// Runs a PowerShell script that selects devices by instance id, manufacturer or the MEDIA
        /// class and attaches each device's inf path, hardware ids and, for present devices, its
        /// parent. The JSON is deserialized into PnpDeviceInfo objects, and each device is enriched
        /// from infInfoList and from any vendor extension inf. Devices that fail the rules below
        /// are dropped from the returned list. infInfoList must be filled first.
        /// </summary>
        List<PnpDeviceInfo> EnumDevices()
        {
            List<PnpDeviceInfo> devices = new List<PnpDeviceInfo>();
            string command = $@"$devices = @();
            $devices += Get-PnpDevice | Where-Object {{
                ($_.InstanceId -like '*SWD\DRIVERENUM\*DORVETRO*' -or $_.Manufacturer -like 'DORVETRO*' -or $_.Manufacturer -eq '(Generic USB Audio)' -or $_.Class -eq 'MEDIA')
            }} | ForEach-Object {{
                $device = $_;
                $infName = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverInfPath';
                $infSectionExt = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverInfSectionExt';
                $hardwareIds = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_HardwareIDs';
                if($device.Present) {{
                    $parent = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_Parent';
                }}
                [PSCustomObject]@{{
                    PhantomDevice = ($_.Problem -eq 'CM_PROB_PHANTOM');
                    Data = $device;
                    PublishedInf = $infName.Data;
                    Parent = $parent.Data;
                    HardwareIds = $hardwareIds.Data;
                }}
            }} | Sort-Object -Property FriendlyName,Class;
            if ($devices.Count -eq 1) {{
                '[' + $($devices | ConvertTo-Json -Depth 10) + ']';
            }}
            else {{
                $devices | ConvertTo-Json -Depth 10;
            }}";
            // Collects the devices to drop. They are removed after the loop, because removing from
            // a list while iterating over it throws.
            var deviceList = new List<PnpDeviceInfo>();
            // The script wraps a single result in brackets because ConvertTo-Json writes a lone
            // object without an array, and the list deserialization below needs an array.
            var result = ExecutePS(command);
            if (!string.IsNullOrEmpty(result))
            {
                devices = JsonConvert.DeserializeObject<List<PnpDeviceInfo>>(result);
                if (devices != null)
                {
                    foreach (var device in devices)
                    {
                        if (device.PublishedInf != null)
                        {
                            // The device reports only the inf file name, for example oem12.inf,
                            // while infInfoList holds full paths, so a case-insensitive substring
                            // test links them. The first match in list order wins.
                            var infInfo = infInfoList.FirstOrDefault(x => x.PublishedInf.ToLower().Contains(device.PublishedInf.ToLower()));
                            if (infInfo != null)
                            {
                                device.OriginalInf = infInfo.OriginalInf;
                                device.DriverVersion = infInfo.DriverVer;
                                device.DriverDate = infInfo.DriverDate;
                            }
                            else
                            {
                                // Without a matching inf record, the published name is used as the
                                // original name and no date is known, so the details leave out the
                                // date line and DriverVersion stays null.
                                device.OriginalInf = device.PublishedInf;
                                device.DriverDate = default(DateTime);
                                device.DriverInstallDate = default(DateTime);
                            }
                        }
                        // An extension inf from a provider containing "dorvetro" takes precedence
                        // over the inf data found above. It also marks the device as a system
                        // device, which FindDevices uses to forbid removal.
                        var driverManager = new DORVETROSetup.DriverManager();
                        // Only the first hardware id is passed; a device without hardware ids
                        // passes null.
                        List<DORVETROSetup.Device> dmDevices = driverManager.EnumDevices(hardwareId: device.HardwareIDs?.Length > 0 ? device.HardwareIDs[0] : null);
                        if (dmDevices != null)
                        {
                            var dmInf = dmDevices.SelectMany(d => d.ExtensionInfs).FirstOrDefault(e => e.Provider?.ToLower().Contains("dorvetro") ?? false);
                            if (dmInf != null)
                            {
                                device.ExtensionInf = dmInf;
                                device.SystemDevice = true;
                                device.OriginalInf = dmInf.OriginalInf;
                                device.PublishedInf = dmInf.PublishedInf;
                                device.DriverVersion = dmInf.DriverVersion;
                            }
                        }
                        // Devices flagged here are dropped from the returned list, not removed
                        // from the system. A device bound to wdma_usb.inf is always dropped.
                        // Devices that are DORVETRO-enumerated, DORVETRO-made, generic USB audio
                        // on any other inf, or carrying a DORVETRO extension inf are kept.
                        // Anything else the MEDIA-class filter brought in is dropped.
                        var remove = false;
                        if (device.OriginalInf != null && device.OriginalInf == "wdma_usb.inf")
                        {
                            remove = true;
                        }
                        else if (device.Data.InstanceId != null && device.Data.InstanceId.Contains("SWD\\DRIVERENUM\\DORVETRO"))
                        {
                            remove = false;
                        }
                        else if (device.Data.Manufacturer != null && device.Data.Manufacturer.StartsWith("DORVETRO"))
                        {
                            remove = false;
                        }
                        else if (device.Data.Manufacturer == "(Generic USB Audio)" && (device.OriginalInf == null || device.OriginalInf != null && device.OriginalInf != "wdma_usb.inf"))
                        {
                            remove = false;
                        }
                        else if (device.ExtensionInf != null)
                        {
                            remove = false;
                        }
                        else
                        {
                            remove = true;
                        }
                        if (remove)
                        {
                            deviceList.Add(device);
                        }
                    }
                    foreach (var phantom in deviceList) devices.Remove(phantom);
                }
            }

            return devices;
        }

        /// <summary>
        /// Same pipeline as EnumDevices, but the script only selects devices whose manufacturer
        /// starts with the second vendor name used in this class and whose hardware id is one of
        /// two fixed root ids. The extension inf is matched on that vendor's provider name.
        /// </summary>
        List<PnpDeviceInfo> EnumSophieDevices()
        {
            List<PnpDeviceInfo> devices = new List<PnpDeviceInfo>();
            string command = $@"$devices = @();
            $devices += Get-PnpDevice | Where-Object {{
                ($_.Manufacturer -like 'Ixtelin*' -and ($_.HardwareID -like 'ROOT\RZSurround' -or $_.HardwareID -like 'ROOT\RZTHXSpatial'))
            }} | ForEach-Object {{
                $device = $_;
                $infName = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverInfPath';
                $infSectionExt = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverInfSectionExt';
                $hardwareIds = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_HardwareIDs';
                if($device.Present) {{
                    $parent = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_Parent';
                }}
                [PSCustomObject]@{{
                    PhantomDevice = ($_.Problem -eq 'CM_PROB_PHANTOM');
                    Data = $device;
                    PublishedInf = $infName.Data;
                    Parent = $parent.Data;
                    HardwareIds = $hardwareIds.Data;
                }}
            }} | Sort-Object -Property FriendlyName,Class;
            if ($devices.Count -eq 1) {{
                '[' + $($devices | ConvertTo-Json -Depth 10) + ']';
            }}
            else {{
                $devices | ConvertTo-Json -Depth 10;
            }}";
            var deviceList = new List<PnpDeviceInfo>();
            var result = ExecutePS(command);
            if (!string.IsNullOrEmpty(result))
            {
                devices = JsonConvert.DeserializeObject<List<PnpDeviceInfo>>(result);
                if (devices != null)
                {
                    foreach (var device in devices)
                    {
                        if (device.PublishedInf != null)
                        {
                            var infInfo = infInfoList.FirstOrDefault(x => x.PublishedInf.ToLower().Contains(device.PublishedInf.ToLower()));
                            if (infInfo != null)
                            {
                                device.OriginalInf = infInfo.OriginalInf;
                                device.DriverVersion = infInfo.DriverVer;
                                device.DriverDate = infInfo.DriverDate;
                            }
                            else
                            {
                                device.OriginalInf = device.PublishedInf;
                                device.DriverDate = default(DateTime);
                                device.DriverInstallDate = default(DateTime);
                            }
                        }
                        var driverManager = new DORVETROSetup.DriverManager();
                        List<DORVETROSetup.Device> dmDevices = driverManager.EnumDevices(hardwareId: device.HardwareIDs?.Length > 0 ? device.HardwareIDs[0] : null);
                        if (dmDevices != null)
                        {
                            // Here the extension inf is matched on an "ixtelin" provider rather
                            // than "dorvetro".
                            var dmInf = dmDevices.SelectMany(d => d.ExtensionInfs).FirstOrDefault(e => e.Provider?.ToLower().Contains("ixtelin") ?? false);
                            if (dmInf != null)
                            {
                                device.ExtensionInf = dmInf;
                                device.SystemDevice = true;
                                device.OriginalInf = dmInf.OriginalInf;
                                device.PublishedInf = dmInf.PublishedInf;
                                device.DriverVersion = dmInf.DriverVersion;
                            }
                        }
                        // Only Ixtelin-made devices survive, unless they are bound to wdma_usb.inf.
                        var remove = false;
                        if (device.OriginalInf != null && device.OriginalInf == "wdma_usb.inf")
                        {
                            remove = true;
                        }
                        else if (device.Data.Manufacturer != null && device.Data.Manufacturer.StartsWith("Ixtelin"))
                        {
                            remove = false;
                        }
                        else
                        {
                            remove = true;
                        }
                        if (remove)
                        {
                            deviceList.Add(device);
                        }
                    }
                    foreach (var phantom in deviceList) devices.Remove(phantom);
                }
            }

            return devices;
        }

        /// <summary>
        /// Runs two queries in one script. The first finds non-present devices that are
        /// vendor-enumerated or generic USB audio; the second finds present vendor devices. Driver
        /// version and dates come straight from PnP properties. Only OriginalInf is mapped through
        /// infInfoList, and nothing is filtered afterwards.
        /// </summary>
        List<PnpDeviceInfo> EnumPhantomAndPresentDevices()
        {
            List<PnpDeviceInfo> devices = new List<PnpDeviceInfo>();
            string command = $@"$devices = @();
$devices += Get-PnpDevice | Where-Object {{($_.InstanceId -like '*SWD\DRIVERENUM\*DORVETRO*' -or $_.Manufacturer -eq '(Generic USB Audio)') -and $_.Problem -eq 'CM_PROB_PHANTOM'}} | 
ForEach-Object {{
    $device = $_;
    $infName = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverInfPath';
    $driverVersion = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverVersion';
    $driverDate = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverDate';
    $driverInstallDate = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_InstallDate';
    [PSCustomObject]@{{
        PhantomDevice = $true;
        Data = $device;
        PublishedInf = $infName.Data;
        DriverVersion = $driverVersion.Data;
        DriverDate = $driverDate.Data;
        DriverInstallDate = $driverInstallDate.Data;
    }}
}} | Sort-Object -Property FriendlyName,Class;

$devices += Get-PnpDevice | Where-Object {{($_.InstanceId -like '*SWD\DRIVERENUM\*DORVETRO*' -or $_.Manufacturer -like 'DORVETRO*') -and $_.Problem -ne 'CM_PROB_PHANTOM'}} |
ForEach-Object {{
    $device = $_;
    $infName = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverInfPath';
    $driverVersion = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverVersion';
    $driverDate = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverDate';
    $driverInstallDate = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_InstallDate';
    [PSCustomObject]@{{
        PhantomDevice = $false;
        Data = $device;
        PublishedInf = $infName.Data;
        DriverVersion = $driverVersion.Data;
        DriverDate = $driverDate.Data;
        DriverInstallDate = $driverInstallDate.Data;
    }}
}} | Sort-Object -Property FriendlyName,Class;
$devices | ConvertTo-Json;";
            var result = ExecutePS(command);
            if (!string.IsNullOrEmpty(result))
            {
                devices = JsonConvert.DeserializeObject<List<PnpDeviceInfo>>(result);
                foreach (var device in devices)
                {
                    if (device.PublishedInf != null)
                    {
                        var infInfo = infInfoList.FirstOrDefault(x => x.PublishedInf.ToLower().Contains(device.PublishedInf.ToLower()));
                        if (infInfo != null)
                        {
                            device.OriginalInf = infInfo.OriginalInf;
                        }
                        else
                        {
                            device.OriginalInf = device.PublishedInf;
                        }
                    }
                }
            }

            return devices;
        }

        /// <summary>
        /// Lists devices for a given manufacturer name, either phantom devices (generic USB audio
        /// included) or present ones. Single quotes are doubled to fit the single-quoted PowerShell
        /// strings, and double quotes are removed because the whole script travels inside double
        /// quotes to powershell.exe: "A'B" becomes "A''B".
        /// </summary>
        List<PnpDeviceInfo> EnumManufacturerDevices(string manufacturer, bool phantomDevices)
        {
            List<PnpDeviceInfo> devices = new List<PnpDeviceInfo>();
            var safeManufacturer = manufacturer?.Replace("'", "''").Replace("\"", "");
            string command = null;
            if (phantomDevices) command = $@"Get-PnpDevice | 
Where-Object {{($_.InstanceId -like '*SWD\DRIVERENUM\*{safeManufacturer}*' -or $_.Manufacturer -eq '(Generic USB Audio)') -and $_.Problem -eq 'CM_PROB_PHANTOM'}} | 
ForEach-Object {{
    $device = $_;
    $infName = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverInfPath';
    $driverVersion = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverVersion';
    [PSCustomObject]@{{
        Data = $device;
        INFName = $infName.Data;
        DriverVersion = $driverVersion.Data;
    }}
}} | Sort-Object -Property FriendlyName,Class;";
            else command = $@"Get-PnpDevice | 
Where-Object {{($_.InstanceId -like '*SWD\DRIVERENUM\*{safeManufacturer}*' -or $_.Manufacturer -like '{safeManufacturer}*') -and $_.Problem -ne 'CM_PROB_PHANTOM'}} |
ForEach-Object {{
    $device = $_;
    $infName = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverInfPath';
    $driverVersion = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverVersion';
    [PSCustomObject]@{{
        Data = $device;
        INFName = $infName.Data;
        DriverVersion = $driverVersion.Data;
    }}
}} | Sort-Object -Property FriendlyName,Class;";
            var result = ExecutePS(command);
            // With empty output, the empty list created at the start is returned.
            if (!string.IsNullOrEmpty(result)) devices = JsonConvert.DeserializeObject<List<PnpDeviceInfo>>(result);

            return devices.ToList();
        }

        string ExecutePS(string command)
        {
            return ExecutePS(command, out _);
        }

        /// <summary>
        /// Runs a script through cmd /c powershell.exe with the script inside double quotes. It
        /// returns standard output, passes back the process exit code and logs anything written to
        /// standard error. CRLF line breaks become spaces, so multi-line scripts run as one line
        /// and rely on the semicolons they carry.
        /// </summary>
        string ExecutePS(string command, out int exitCode)
        {
            exitCode = 0;
            string arguments = "powershell.exe -ExecutionPolicy Bypass -NoProfile -Command \"" + command.Replace("\r\n", " ") + "\"";
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c " + arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process process = new Process { StartInfo = processStartInfo })
            {
                process.Start();
                // Standard error is read on its own task while standard output is read, so a script
                // that writes a lot of error text cannot fill the error pipe and stall.
                var errorsTask = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string errors = errorsTask.Result;
                process.WaitForExit();
                exitCode = process.ExitCode;
                if (!string.IsNullOrEmpty(errors)) Log.Write($"Error: {errors}", EventLogEntryType.Error);
                return output;
            }
        }

        /// <summary>
        /// Appends a trailer of three parts: the text, its length as 8 upper-case hex digits, then
        /// the signature. For example, "hello" is followed by "00000005" and then the signature.
        /// The length is counted in UTF-8 bytes, as the text is written.
        /// </summary>
        public static void AppendMetadataToFile(string filePath, string text, string signature)
        {
            // The length counts UTF-8 bytes because ExtractMetadataFromFile steps back that many
            // bytes. For example, "é" is one character but two bytes, so it is stored with the
            // length "00000002".
            int textLength = Encoding.UTF8.GetByteCount(text);
            string lengthString = textLength.ToString("X8");

            // Convert content to bytes
            byte[] contentBytes = Encoding.UTF8.GetBytes(text);
            byte[] lengthBytes = Encoding.UTF8.GetBytes(lengthString);
            byte[] postfixBytes = Encoding.UTF8.GetBytes(signature);

            // FileMode.Append creates the file if it is missing and always writes at its end.
            // Repeated calls therefore stack trailers, and the backward scan in
            // ExtractMetadataFromFile finds the last one first.
            using (var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write))
            {
                fs.Write(contentBytes, 0, contentBytes.Length);
                fs.Write(lengthBytes, 0, lengthBytes.Length);
                fs.Write(postfixBytes, 0, postfixBytes.Length);
            }
        }

        /// <summary>
        /// Reads the trailer written by AppendMetadataToFile. It scans backwards from the end for
        /// signature, trying at most 2000 positions, then reads the eight hex digits before the
        /// signature and that many bytes before those. A file ending in "hello", "00000005" and the
        /// signature returns "hello". It returns null when the signature is not found in that
        /// window, and throws when the length or the text would start before the beginning of the
        /// file.
        /// </summary>
        public static string ExtractMetadataFromFile(string filePath, string signature)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                int postfixLength = Encoding.UTF8.GetByteCount(signature);
                byte[] postfixBytes = new byte[postfixLength];

                // Seek for the postfix
                long fileLength = fs.Length;
                int attempts = 0;
                // The first candidate sits flush with the end of the file. A file shorter than the
                // signature skips the loop and returns null.
                for (long i = fileLength - postfixLength; i >= 0 && attempts < 2000; i--)
                {
                    attempts++;
                    fs.Seek(i, SeekOrigin.Begin);
                    fs.Read(postfixBytes, 0, postfixLength);
                    string currentPostfix = Encoding.UTF8.GetString(postfixBytes);

                    if (currentPostfix == signature)
                    {
                        // Read the length preceding the postfix (8 hexadecimal characters)
                        long lengthStart = i - 8;
                        if (lengthStart < 0)
                        {
                            throw new InvalidOperationException("File metadata file does not contain valid length information.");
                        }

                        fs.Seek(lengthStart, SeekOrigin.Begin);
                        byte[] lengthBytes = new byte[8];
                        fs.Read(lengthBytes, 0, 8);
                        // Length digits that are not hex make Convert.ToInt32 throw a
                        // FormatException.
                        string hexLength = Encoding.UTF8.GetString(lengthBytes);

                        // Convert hexadecimal length to a decimal number
                        int textLength = Convert.ToInt32(hexLength, 16);

                        // Start reading the text from here
                        long textStart = lengthStart - textLength;
                        if (textStart < 0)
                        {
                            throw new InvalidOperationException("File metadata file does not contain valid text data.");
                        }

                        fs.Seek(textStart, SeekOrigin.Begin);
                        byte[] textBytes = new byte[textLength];
                        fs.Read(textBytes, 0, textLength);

                        return Encoding.UTF8.GetString(textBytes);
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Win32 call that writes the short 8.3 form of an existing path into the buffer and
        /// returns its length, or returns 0 on failure with the error available from GetLastError.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern int GetShortPathName(
            string lpszLongPath,
            [Out] char[] lpszShortPath,
            int cchBuffer);

        /// <summary>
        /// Returns the short form of a directory path for the /log arguments built above. The path
        /// must exist, and on failure the Win32 error is thrown as a Win32Exception. If the volume
        /// has no short name for the path, the long path comes back unchanged.
        /// </summary>
        public static string GetShortDirectoryName(string longPath)
        {
            char[] shortPath = new char[260];
            int result = GetShortPathName(longPath, shortPath, shortPath.Length);

            if (result == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return new string(shortPath, 0, result);
        }
    }
}
