/*
 * Calls WinUtils.Utils in this process against a temporary machine and checks the results, the log
 * lines and the console output. The constructor rebinds Utils' static log hook and action prefix
 * and clears MediaDevices. It writes devices.json describing a device tree and publishes three
 * INFs with identical driver-store copies. Tests change the machine by rewriting those files or
 * services.json, or by writing registry keys through Machine.Key, which this process's registry
 * holds until Dispose. Signature tests first build certificates and signed files with the
 * Certificates helper. Dispose restores the console, resets the statics and deletes the machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using WinUtils;
using Xunit;

namespace Tests
{
    /// <summary>WinUtils.Utils called as an installer calls it, on a stand-in machine.</summary>
    public class WinUtilsTests : IDisposable
    {
        // A DORVETRO USB headset (DORVETRO APO child and extension INF), a second headset whose
        // APO child shares the first one's hardware id, a phantom headset, Realtek system audio
        // and a monitor.
        const string Headset = @"USB\VID_1532&PID_0520&MI_00\7&1", HeadsetApo = @"SWD\DRIVERENUM\DORVETRO_APO&1";
        /// <summary>
        /// Other is a second USB headset whose APO child OtherApo has the same hardware id and
        /// driver package as the first headset's child.
        /// </summary>
        const string Other = @"USB\VID_1532&PID_0527&MI_00\8&2", OtherApo = @"SWD\DRIVERENUM\DORVETRO_APO&2";
        /// <summary>
        /// The system audio device. Its SUBSYS_ part is the subsystem id that the APO-support test
        /// expects to find.
        /// </summary>
        const string Realtek = @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0287&SUBSYS_1028087C&REV_1000\4&1";
        /// <summary>
        /// The device tree written to devices.json in the machine root, which the device queries
        /// below are expected to read. Present false with CM_PROB_PHANTOM marks the phantom, and
        /// Parent links each APO child to its USB headset. Several tests replace this file to
        /// change the tree.
        /// </summary>
        const string Devices = @"[
  { ""InstanceId"": ""USB\\VID_1532&PID_0520&MI_00\\7&1"", ""FriendlyName"": ""DORVETRO Headset"", ""Manufacturer"": ""(Generic USB Audio)"", ""Class"": ""MEDIA"", ""Present"": true,
    ""HardwareIds"": [ ""USB\\VID_1532&PID_0520&MI_00"" ], ""DriverInfPath"": ""wdma_usb.inf"", ""DriverProvider"": ""Microsoft"",
    ""ExtensionInfs"": [ { ""InfPath"": ""oem2.inf"", ""OriginalName"": ""dorvetroext.inf"", ""Provider"": ""DORVETRO Ltd."", ""DriverVersion"": ""1.2.0.0"", ""HardwareId"": ""USB\\VID_1532&PID_0520&MI_00"" } ] },
  { ""InstanceId"": ""SWD\\DRIVERENUM\\DORVETRO_APO&1"", ""FriendlyName"": ""DORVETRO APO"", ""Manufacturer"": ""DORVETRO Ltd."", ""Class"": ""SoftwareComponent"", ""Present"": true,
    ""HardwareIds"": [ ""SWD\\DRIVERENUM\\DORVETRO_APO"" ], ""Parent"": ""USB\\VID_1532&PID_0520&MI_00\\7&1"", ""DriverInfPath"": ""oem1.inf"", ""DriverProvider"": ""DORVETRO Ltd."", ""DriverVersion"": ""1.2.0.0"" },
  { ""InstanceId"": ""USB\\VID_1532&PID_0527&MI_00\\8&2"", ""FriendlyName"": ""Other Headset"", ""Manufacturer"": ""(Generic USB Audio)"", ""Class"": ""MEDIA"", ""Present"": true,
    ""HardwareIds"": [ ""USB\\VID_1532&PID_0527&MI_00"" ], ""DriverInfPath"": ""wdma_usb.inf"", ""DriverProvider"": ""Microsoft"" },
  { ""InstanceId"": ""SWD\\DRIVERENUM\\DORVETRO_APO&2"", ""FriendlyName"": ""DORVETRO APO"", ""Manufacturer"": ""DORVETRO Ltd."", ""Class"": ""SoftwareComponent"", ""Present"": true,
    ""HardwareIds"": [ ""SWD\\DRIVERENUM\\DORVETRO_APO"" ], ""Parent"": ""USB\\VID_1532&PID_0527&MI_00\\8&2"", ""DriverInfPath"": ""oem1.inf"", ""DriverProvider"": ""DORVETRO Ltd."" },
  { ""InstanceId"": ""USB\\VID_1532&PID_0521&MI_00\\9&9"", ""FriendlyName"": ""Old Headset"", ""Manufacturer"": ""(Generic USB Audio)"", ""Class"": ""MEDIA"", ""Present"": false, ""Problem"": ""CM_PROB_PHANTOM"",
    ""HardwareIds"": [ ""USB\\VID_1532&PID_0521&MI_00"" ], ""DriverProvider"": ""Microsoft"" },
  { ""InstanceId"": ""HDAUDIO\\FUNC_01&VEN_10EC&DEV_0287&SUBSYS_1028087C&REV_1000\\4&1"", ""FriendlyName"": ""Realtek Audio"", ""Manufacturer"": ""Realtek"", ""Class"": ""MEDIA"", ""Present"": true,
    ""HardwareIds"": [ ""HDAUDIO\\FUNC_01&VEN_10EC&DEV_0287&SUBSYS_1028087C&REV_1000"" ], ""DriverInfPath"": ""oem3.inf"", ""DriverProvider"": ""Realtek"", ""DriverName"": ""RTKVHD64.sys"", ""DriverVersion"": ""6.0.9500.1"" },
  { ""InstanceId"": ""DISPLAY\\DEL40B7\\5&1"", ""FriendlyName"": ""Dell Monitor"", ""Class"": ""Monitor"", ""Present"": true, ""HardwareIds"": [ ""MONITOR\\DEL40B7"" ] }
]";
        /// <summary>
        /// The APO package's INF. Its model line lists the APO software-device id, followed by a
        /// trailing comment.
        /// </summary>
        const string ApoInf = "[Version]\nSignature=\"$WINDOWS NT$\"\nClass=SoftwareComponent\nClassGuid={5c4c3332-344d-483c-8739-259e934c9cc8}\nProvider=%Mfg%\nCatalogFile=dorvetroapo.cat\nDriverVer=05/04/2024,1.2.0.0\n"
            + "[Manufacturer]\n%Mfg% = DORVETRO, NTamd64\n[DORVETRO.NTamd64]\n%Apo% = ApoInstall, SWD\\DRIVERENUM\\DORVETRO_APO ; the APO\n[Strings]\nMfg = \"DORVETRO Ltd.\"\nApo = \"DORVETRO APO\"\n";
        /// <summary>
        /// The extension INF. It has Class=Extension, a model line for the first headset's USB id,
        /// a trailing comment holding the system device's SUBSYS value, and an HW entry with a
        /// shorter USB id. Its DriverVer equals ApoInf's, which the child-INF listing relies on.
        /// </summary>
        const string ExtInf = "[Version]\nSignature=\"$WINDOWS NT$\"\nClass=Extension\nClassGuid={e2f84ce7-8efa-411c-aa69-97454ca4cb57}\nExtensionId={11111111-2222-3333-4444-555555555555}\nProvider=%Mfg%\nCatalogFile=dorvetroext.cat\nDriverVer=05/04/2024,1.2.0.0\n"
            + "[Manufacturer]\n%Mfg% = DORVETRO, NTamd64\n[DORVETRO.NTamd64]\n%Dev% = ExtInstall, USB\\VID_1532&PID_0520&MI_00\n[DeviceExtensions.I.Apo]\nAddComponent = DORVETRO_APO,, Apo ; SUBSYS_1028087C\nHW = \"Install, USB\\VID_1532&PID_0520\"\n[Strings]\nMfg = \"DORVETRO Ltd.\"\nDev = \"DORVETRO Headset\"\n";
        /// <summary>
        /// A MEDIA-class INF with a different DriverVer. It is never listed as a child of the APO
        /// INF and is not an extension INF.
        /// </summary>
        const string RealtekInf = "[Version]\nSignature=\"$WINDOWS NT$\"\nClass=MEDIA\nClassGuid={4d36e96c-e325-11ce-bfc1-08002be10318}\nProvider=Realtek\nCatalogFile=hdxrt.cat\nDriverVer=01/01/2023,6.0.9500.1\n";

        /// <summary>
        /// Field initializers run before the constructor body, so the working directory and
        /// STANDIN_WINDOWS already point at the machine when Utils is configured.
        /// </summary>
        readonly Machine machine = new Machine();
        /// <summary>
        /// Collects each message passed to Utils.LogWrite and ignores its type. Most assertions
        /// search this list.
        /// </summary>
        readonly List<string> log = new List<string>();
        /// <summary>
        /// Receives everything written to Console while a test runs.
        /// </summary>
        readonly StringWriter console = new StringWriter();
        /// <summary>
        /// Kept so that Dispose can put the real console back.
        /// </summary>
        readonly TextWriter stdout = Console.Out;

        public WinUtilsTests()
        {
            // Utils' members are static and outlive this instance, so each test rebinds them and
            // Dispose clears them.
            Utils.LogWrite = (message, type) => log.Add(message);
            // Every logged line starts with this prefix and a colon, as in "-test: Removal
            // complete".
            Utils.Action = "-test";
            // Reset here because a static value left by an earlier test would otherwise carry
            // over.
            Utils.MediaDevices = null;
            machine.File("devices.json", Devices);
            // Each call writes INF/<published> and an identical copy at the driver-store path that
            // Store computes.
            machine.PublishInf("oem1.inf", "dorvetroapo.inf", ApoInf);
            machine.PublishInf("oem2.inf", "dorvetroext.inf", ExtInf);
            machine.PublishInf("oem3.inf", "hdxrt.inf", RealtekInf);
            // Redirected only after setup, and undone first in Dispose.
            Console.SetOut(console);
        }

        public void Dispose()
        {
            Console.SetOut(stdout);
            Utils.LogWrite = null;
            Utils.Action = null;
            // The machine goes last, after the statics that log into this test are reset.
            machine.Dispose();
        }

        /// <summary>
        /// Mirrors Machine.PublishInf's layout. For example, Store("dorvetroapo.inf", "oem1.inf")
        /// gives
        /// &lt;root&gt;/DriverStore/FileRepository/dorvetroapo.inf_amd64_oem1/dorvetroapo.inf.
        /// </summary>
        string Store(string original, string published) => Path.Combine(machine.Root, "DriverStore", "FileRepository", original + "_amd64_" + published.Replace(".inf", ""), original);

        // W1
        [Fact]
        public void ExecProcessReturnsTheExitCodeAndLogsOutputWithTheActionPrefix()
        {
            // The script writes one line to each stream and exits with 3. ExecProcess returns that
            // code and logs each stream's lines under its own label with the action prefix.
            Assert.Equal(3, Utils.ExecProcess("sh", "-c \"echo hello; echo oops >&2; exit 3\"", machine.Root));
            Assert.Contains("-test: stdout: hello", log);
            Assert.Contains("-test: stderr: oops", log);
            Assert.Contains("-test: ExecProcess exitCode:3", log);
        }

        [Fact]
        public void GetStackTraceFlattensAggregateAndInnerExceptions()
        {
            // An AggregateException whose inner exception has its own inner exception. Each level
            // gets a tag, and the tags nest, so the innermost line starts with "[Aggregate-inner
            // #0]   [Inner]".
            var lines = Utils.GetStackTrace(new AggregateException(new InvalidOperationException("outer", new ArgumentException("inner"))));
            Assert.StartsWith("System.AggregateException:", lines[0]);
            Assert.Contains(lines, l => l.StartsWith("  [Aggregate-inner #0] System.InvalidOperationException: outer"));
            Assert.Contains(lines, l => l.StartsWith("  [Aggregate-inner #0]   [Inner] System.ArgumentException: inner"));
            // A null exception yields a single explanatory line instead of throwing.
            Assert.Equal(new[] { "No exception supplied" }, Utils.GetStackTrace(null));
        }

        [Fact]
        public void GetProcessFindsAndStopProcessKillsByName()
        {
            // A copy of sleep under the name the lookup searches for, so the running process
            // carries that name.
            var program = Path.Combine(machine.Root, "THXSPA");
            File.Copy("/bin/sleep", program);
            using (var process = Process.Start(program, "60"))
            {
                // The lookup finds the started process by its name.
                Assert.Contains(Utils.GetProcess("THXSPA"), p => p.Id == process.Id);
                Utils.StopProcess("THXSPA");
                // The killed process gets ten seconds to exit, and afterwards no process of that
                // name is left.
                Assert.True(process.WaitForExit(10000));
            }
            Assert.Empty(Utils.GetProcess("THXSPA"));
        }

        // W2
        [Fact]
        public void MoveFileExTempMovesNowAndQueuesTheDeleteOfTheTempCopy()
        {
            var file = machine.File("THXSpatial.dll", "dll");
            // The file moves at once to a temporary copy, and a rename record is queued in
            // PendingFileRenameOperations in the machine root.
            Assert.Equal(3010, Utils.MoveFileExTemp(file));
            Assert.False(File.Exists(file));
            // A record has the form source|target. The empty target means delete, so the temporary
            // .dll copy is queued for removal.
            var queued = machine.Read("PendingFileRenameOperations").Trim().Split('|');
            Assert.EndsWith(".dll", queued[0]);
            Assert.Equal("", queued[1]);
            Assert.Equal("dll", File.ReadAllText(queued[0]));
            // The test removes the temporary copy itself, because Machine.Dispose deletes only the
            // root and the Outside folders.
            File.Delete(queued[0]);

            // Queues the delete of an existing file. The record ends with "old.sys|", where the
            // empty target means delete.
            Assert.True(Utils.ScheduleDeleteOnReboot(machine.File("old.sys", "sys")));
            Assert.EndsWith("old.sys|", machine.Read("PendingFileRenameOperations").Trim());
        }

        [Fact]
        public void MoveAndDeleteOfAMissingFileFail()
        {
            // A missing source makes MoveFileExTemp return 1 and ScheduleDeleteOnReboot return
            // false. No record file is written, and the log carries the system error code.
            Assert.Equal(1, Utils.MoveFileExTemp(Path.Combine(machine.Root, "missing.dll")));
            Assert.False(Utils.ScheduleDeleteOnReboot(Path.Combine(machine.Root, "missing.sys")));
            Assert.False(File.Exists(Path.Combine(machine.Root, "PendingFileRenameOperations")));
            Assert.Contains(log, l => l.Contains("ScheduleDeleteOnReboot: MoveFileEx failed") && l.Contains("(error 2)"));
        }

        [Fact]
        public void ExpandArchiveOverwritesFilesAndFolders()
        {
            var zip = Path.Combine(machine.Root, "update.zip");
            // One entry at the top and one in a subfolder, so overwriting is checked in nested
            // folders too.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(archive.CreateEntry("a.txt").Open())) w.Write("new a");
                using (var w = new StreamWriter(archive.CreateEntry("sub/b.txt").Open())) w.Write("new b");
            }
            machine.File("dest/a.txt", "old a");
            machine.File("dest/sub/b.txt", "old b");
            var dest = Path.Combine(machine.Root, "dest");

            // Without overwrite, files that already exist make extraction throw an IOException.
            Assert.ThrowsAny<IOException>(() => Utils.ExpandArchive(zip, dest));
            // With overwrite both files get the new text. No extractTemp folder is left in the
            // destination afterwards.
            Utils.ExpandArchive(zip, dest, overwrite: true);
            Assert.Equal("new a", machine.Read("dest/a.txt"));
            Assert.Equal("new b", machine.Read("dest/sub/b.txt"));
            Assert.False(Directory.Exists(Path.Combine(dest, "extractTemp")));
        }

        [Fact]
        public void RemoveShortcutsDeletesTheLinks()
        {
            var link = machine.File("Start Menu/DORVETRO.lnk", "lnk");
            Utils.RemoveShortcut(link);
            Assert.False(File.Exists(link));
            // The public desktop folder is "" under Mono, so its links are in the working directory.
            var desktopLink = machine.File("DORVETRO Spatial Audio.lnk", "lnk");
            // The link is named without its .lnk extension, which the file on disk has.
            Utils.RemoveDesktopShortcut("DORVETRO Spatial Audio", usePublicDesktop: true);
            Assert.False(File.Exists(desktopLink));
        }

        // W3
        [Fact]
        public void ServicesAreFoundRestartedAndDeleted()
        {
            // StartService rewrites Status in this file and UninstallService drops the entry, as
            // the later assertions read back.
            machine.File("services.json", @"[ { ""ServiceName"": ""RtkAudioUniversalService"", ""DisplayName"": ""Realtek Audio"", ""Status"": ""Running"" },
                { ""ServiceName"": ""DORVETROService"", ""DisplayName"": ""DORVETRO Service"", ""Status"": ""Stopped"" } ]");
            // The lookup ignores case, so a lowercased name finds the service.
            Assert.Equal("DORVETROService", Utils.GetService("dorvetroservice").ServiceName);
            // A name fragment matches only the one service that contains it, and an unknown name
            // gives null.
            Assert.Single(Utils.GetServices("DORVETRO"));
            Assert.Null(Utils.GetService("missing"));

            // The restart helper logs the system audio service as stopped and then as running.
            Utils.RtkAudioSvc();
            Assert.Contains("-test: RtkAudioUniversalService Stopped", log);
            Assert.Contains("-test: RtkAudioUniversalService Running", log);
            Utils.StartService("DORVETROService");
            // Index 1 is the second service in the JSON, which started as Stopped.
            Assert.Equal("Running", JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(machine.Read("services.json"))[1]["Status"]);

            Utils.UninstallService("DORVETROService");
            Assert.Contains(log, l => l.Contains("[SC] DeleteService SUCCESS"));
            Assert.DoesNotContain("DORVETROService", machine.Read("services.json"));
            // A second delete of the removed service fails, and the log carries sc's OpenService
            // failure.
            Utils.UninstallService("DORVETROService");
            Assert.Contains(log, l => l.Contains("OpenService FAILED 1060"));
        }

        [Fact]
        public void GetServiceExecutablePathNameExpandsTheImagePath()
        {
            // Written into this process's registry, where Utils reads it. The using closes only
            // the RegistryKey handle, and the key itself is removed when the machine is disposed.
            using (var key = machine.Key(@"SYSTEM\CurrentControlSet\Services\DORVETROService"))
                key.SetValue("ImagePath", "\"%STANDIN_WINDOWS%/DORVETRO/service.exe\"");
            // Quotes are stripped and %STANDIN_WINDOWS% expands to the machine root, which the
            // Machine constructor set. A missing service key gives null.
            Assert.Equal(machine.Root + "/DORVETRO/service.exe", Utils.GetServiceExecutablePathName("DORVETROService"));
            Assert.Null(Utils.GetServiceExecutablePathName("Missing"));
        }

        // W4
        [Fact]
        public void DeviceTreeLookups()
        {
            // Only the two present USB headsets that have APO children are returned, as instance
            // ids. The phantom, the children themselves, the system device and the monitor are
            // left out.
            Assert.Equal(new[] { Headset, Other }, Utils.GetDORVETRODevices());
            Assert.Equal(Headset, Utils.GetMediaDevice("PID_0520").InstanceID);
            // Both APO children share the child hardware id, so giving the parent's hardware id
            // selects the first headset's child. An unknown child id gives null.
            Assert.Equal(HeadsetApo, Utils.GetDeviceFromHardwareId(@"USB\VID_1532&PID_0520&MI_00", @"SWD\DRIVERENUM\DORVETRO_APO").InstanceID);
            Assert.Null(Utils.GetDeviceFromHardwareId(@"USB\VID_1532&PID_0520&MI_00", "missing"));
            Assert.Equal(OtherApo, Utils.GetDeviceFromInstanceId(OtherApo).InstanceID);
            // The published name of the driver package used by that child.
            Assert.Equal("oem1.inf", Utils.GetPublishedInf(@"USB\VID_1532&PID_0520&MI_00", @"SWD\DRIVERENUM\DORVETRO_APO"));
            // A published name resolves to its driver-store copy, and an unknown name gives null.
            Assert.Equal(Store("dorvetroapo.inf", "oem1.inf"), Utils.GetOriginalInf("oem1.inf"));
            Assert.Null(Utils.GetOriginalInf("oem9.inf"));

            var devices = Utils.GetDevicesFromInf("oem1.inf");
            // Every device whose driver is oem1.inf, in the JSON's order: both APO children, with
            // the original INF and driver version filled in.
            Assert.Equal(new[] { HeadsetApo, OtherApo }, devices.Select(d => d.InstanceId));
            Assert.Equal("DORVETROAPO.inf", devices[0].OriginalInf);
            Assert.Equal("1.2.0.0", devices[0].DriverVersion);

            // For the first headset, the extension INF comes first and then its APO child's
            // package, each with its published and original name.
            var items = Utils.EnumDORVETRODevices("PID_0520");
            Assert.Equal(new[] { "oem2.inf", "oem1.inf" }, items.Select(i => i.PublishedName));
            Assert.Equal(new[] { "dorvetroext.inf", "dorvetroapo.inf" }, items.Select(i => i.OriginalName));
        }

        [Fact]
        public void SafeUninstallHoldsBackAChildInfThatKeptDevicesShare()
        {
            // The first headset's extension INF serves no other device, so it is safe to remove.
            // oem1.inf also serves the second headset's child, so it is held back and reported
            // with that child's parent.
            var result = Utils.SafeUninstall(Headset);
            // The devices to remove are the headset and its own APO child only.
            Assert.Equal(new Dictionary<string, string> { ["oem2.inf"] = "dorvetroext.inf" }, result.SafeToRemove.Drivers);
            Assert.Equal(new[] { Headset, HeadsetApo }, result.SafeToRemove.Devices);
            var shared = Assert.Single(result.UnsafeToRemove);
            Assert.Equal("oem1.inf", shared.Driver);
            Assert.Equal("dorvetroapo.inf", shared.OriginalName);
            Assert.Equal(new[] { Other }, shared.Devices);
        }

        [Fact]
        public void SafeUninstallRules()
        {
            // Without the second headset the child INF is no longer shared.
            machine.File("devices.json", JsonConvert.SerializeObject(JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(Devices)
                .Where(d => (string)d["InstanceId"] != Other && (string)d["InstanceId"] != OtherApo)));
            var result = Utils.SafeUninstall(Headset);
            Assert.Equal("dorvetroapo.inf", result.SafeToRemove.Drivers["oem1.inf"]);
            Assert.Empty(result.UnsafeToRemove);

            // Two DORVETRO children on one driver package.
            machine.File("devices.json", machine.Read("devices.json").TrimEnd().TrimEnd(']') + @",
  { ""InstanceId"": ""SWD\\DRIVERENUM\\DORVETRO_APO&3"", ""FriendlyName"": ""DORVETRO APO"", ""Class"": ""SoftwareComponent"", ""Present"": true,
    ""HardwareIds"": [ ""SWD\\DRIVERENUM\\DORVETRO_APO"" ], ""Parent"": ""USB\\VID_1532&PID_0520&MI_00\\7&1"", ""DriverInfPath"": ""oem1.inf"", ""DriverProvider"": ""DORVETRO Ltd."" } ]");
            result = Utils.SafeUninstall(Headset);
            Assert.Equal("dorvetroapo.inf", result.SafeToRemove.Drivers["oem1.inf"]);
            Assert.Contains(@"SWD\DRIVERENUM\DORVETRO_APO&3", result.SafeToRemove.Devices);

            // An unknown instance id gives null. So does a device without APO children, which is
            // also logged.
            Assert.Null(Utils.SafeUninstall(@"USB\MISSING\1"));
            Assert.Null(Utils.SafeUninstall(Realtek));
            Assert.Contains($"-test: The device with instance ID {Realtek} does not have any DORVETRO children.", log);
        }

        [Fact]
        public void ShowPhantomDevicesTellsPhantomsApart()
        {
            // Prints each device with its name, instance id, problem code and presence. Devices
            // without a Problem field show CM_PROB_NONE.
            Utils.ShowPhantomDevices();
            var output = console.ToString();
            Assert.Contains("Name:'DORVETRO Headset'", output);
            // The pattern expects the instance id line, one line of any text, then a tab-indented
            // ProblemCode line.
            Assert.Matches(@"USB\\VID_1532&PID_0521&MI_00\\9&9 \n.*\n\tProblemCode: CM_PROB_PHANTOM Present: False", output);
            Assert.Matches(@"USB\\VID_1532&PID_0520&MI_00\\7&1 \n.*\n\tProblemCode: CM_PROB_NONE Present: True", output);
        }

        // W5
        [Fact]
        public void WmiQueriesFilterDevices()
        {
            // Devices using oem1.inf through the WMI route: the same two APO children as the
            // direct lookup.
            Assert.Equal(new[] { HeadsetApo, OtherApo }, Utils.GetDevicesFromInfViaWMI("oem1.inf").Select(d => d.InstanceId));
            // system: true keeps only the HDAUDIO device. usb: true keeps the present USB devices,
            // which here are the two headsets.
            Assert.Equal(Realtek, Assert.Single(Utils.GetHWID(system: true)).HardwareId);
            Assert.Equal(new[] { Headset, Other }, Utils.GetHWID(usb: true).Select(h => h.HardwareId));
            Assert.Equal(7 - 1, Utils.GetHWID().Count); // the phantom is not present
            // This query returns the system audio device with &REV_1000 cut from the end of its
            // id.
            Assert.Equal(@"HDAUDIO\FUNC_01&VEN_10EC&DEV_0287&SUBSYS_1028087C", Assert.Single(Utils.GetHWIDFromWMI()).HardwareId);

            var audio = Utils.GetHWIDAudio();
            // Audio devices are the present MEDIA-class devices, with the headsets before the
            // system device. Each carries the WMI class name.
            Assert.Equal(new[] { @"USB\VID_1532&PID_0520&MI_00", @"USB\VID_1532&PID_0527&MI_00", @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0287&SUBSYS_1028087C&REV_1000" }, audio.Select(h => h.HardwareId));
            Assert.Equal("Win32_SoundDevice", audio[0].Class);

            // Looks up a signed driver by its driver file name and returns that device's id, INF
            // name and class GUID.
            var driver = Assert.Single(Utils.GetPnPSignedDrivers("RTKVHD64.sys"));
            Assert.Equal(Realtek, driver.DeviceID);
            Assert.Equal("oem3.inf", driver.InfName);
            Assert.Equal("{4d36e96c-e325-11ce-bfc1-08002be10318}", driver.ClassGuid);
        }

        [Fact]
        public void GetHWIDFromListMatchesMediaOrMonitorDevices()
        {
            // Patterns are trimmed and compared without case, so the two spellings of one id yield
            // one device. HardwareId keeps the pattern as given, and DeviceId holds the instance
            // id.
            var media = Utils.GetHWIDFromList(new[] { "VID_1532&PID_0520", " vid_1532&pid_0520 ", "FUNC_01&VEN_10EC" });
            Assert.Equal(new[] { Headset, Realtek }, media.Select(h => h.DeviceId));
            Assert.Equal("VID_1532&PID_0520", media[0].HardwareId);
            // One MONITOR\ pattern switches the whole query to monitors, whose DISPLAY ids read as MONITOR.
            var monitors = Utils.GetHWIDFromList(new[] { @"MONITOR\DEL40B7", "VID_1532&PID_0520" });
            Assert.Equal(@"MONITOR\DEL40B7\5&1", Assert.Single(monitors).DeviceId);
        }

        [Fact]
        public void GetDevicesFromInfViaPSListsDevicesThroughPowerShell()
        {
            // The PowerShell route gives no fixed order, so the ids are sorted before comparing.
            // Each device carries the original INF name and the date from its DriverVer.
            var devices = Utils.GetDevicesFromInfViaPS("oem1.inf");
            Assert.Equal(new[] { HeadsetApo, OtherApo }, devices.Select(d => d.InstanceId).OrderBy(i => i));
            Assert.All(devices, d => Assert.Equal("dorvetroapo.inf", d.OriginalInf));
            Assert.All(devices, d => Assert.Equal(new DateTime(2024, 5, 4), d.DriverDate));
        }

        [Fact]
        public void DevconRunsOnlyWhenItsSignatureIsTrusted()
        {
            // Copying root.pem to roots.pem makes this root the one that signatures must chain to.
            Certificates.Root(machine.Root, "root");
            Certificates.Leaf(machine.Root, "microsoft", "Microsoft Windows", "root");
            File.Copy(Path.Combine(machine.Root, "root.pem"), Path.Combine(machine.Root, "roots.pem"));
            // The code names the program devconPath + "\\devcon_amd64.exe"; a placeholder PE stands in.
            var tools = Path.Combine(machine.Root, "tools");
            // The code builds the path with a backslash. The link named with that backslash points
            // at the slash path, so both names reach one file.
            var devcon = tools + "\\devcon_amd64.exe";
            Directory.CreateDirectory(tools);
            machine.Link("tools\\devcon_amd64.exe", "tools/devcon_amd64.exe");
            // Nothing is signed at that path yet, so the signature check fails and devcon is not
            // run.
            Utils.Devcon(tools, remove: true, rescan: false);
            Assert.Contains($"-test: Devcon {devcon} signature invalid", log);

            // Signs the InstallerCleaner build with the leaf under the platform publisher's name
            // and places it where devcon is expected. A later run therefore prints that program's
            // banner on stdout.
            Certificates.SignFile(machine.Root, "microsoft", Path.Combine(Machine.BinDir, "InstallerCleaner.exe"), Path.Combine(tools, "devcon_amd64.exe"));
            Utils.Devcon(tools, remove: true, rescan: true);
            // With rescan, devices are enumerated, and remove runs with the system audio device's
            // id in quotes.
            Assert.Contains($"-test: Devcon: Found DeviceID: {Realtek}", log);
            Assert.Contains($"-test: ExecProcess exePath:{devcon} exeArgs:remove \"{Realtek}\" workingDir:", log);
            Assert.Contains(log, l => l.StartsWith("-test: stdout: DORVETRO Installer Cleaner"));
        }

        // W6
        [Fact]
        public void InfSectionsAndExtensionInfs()
        {
            // An INF without a [Version] section must be passed over without error.
            machine.File("INF/oem4.inf", "; no version section\n[Strings]\nx=y\n");
            // A second APO package with the same DriverVer but another catalog name.
            machine.PublishInf("oem5.inf", "dorvetroapo2.inf", ApoInf.Replace("dorvetroapo.cat", "dorvetroapo2.cat"));
            Utils.GetDeviceInfoByInf(@"SWD\DRIVERENUM\DORVETRO_APO");
            var output = console.ToString();
            // The lookup prints the matching published INF with its original name, then lists as a
            // child every INF whose DriverVer matches. The MEDIA INF, with another DriverVer, is
            // absent.
            Assert.Contains(@"Found matching Inf for SWD\DRIVERENUM\DORVETRO_APO: oem1.inf (dorvetroapo.inf)", output);
            // INFs with the same DriverVer in [Version] are listed as its children.
            Assert.Contains("\tChild INF: oem2.inf (dorvetroext.inf)", output);
            Assert.Contains("\tChild INF: oem5.inf (dorvetroapo2.inf)", output);
            Assert.DoesNotContain("oem3.inf", output);

            var ext = Path.Combine(machine.Root, "INF", "oem2.inf");
            // Class=Extension marks an extension INF, and the MEDIA INF is not one.
            Assert.True(Utils.IsExtensionInf(ext));
            Assert.False(Utils.IsExtensionInf(Path.Combine(machine.Root, "INF", "oem3.inf")));
            // Adds another non-extension package to the store that the search must pass over. The
            // result is the extension INF's driver-store copy.
            machine.PublishInf("oem6.inf", "zz.inf", RealtekInf);
            Assert.Equal(Store("dorvetroext.inf", "oem2.inf"), Utils.GetExtensionInf(Path.Combine(machine.Root, "DriverStore")));

            // The hardware ids from the INF's model line that some device in the JSON has.
            Assert.Equal(new[] { @"USB\VID_1532&PID_0520&MI_00" }, Utils.GetInfHwidFromDevices(ext));
            // A single result is returned: a shorter USB id found in the INF that prefixes the
            // first headset's hardware id, paired with that headset's instance id.
            var fromInf = Assert.Single(Utils.GetHWIDFromInf(ext));
            Assert.Equal(@"USB\VID_1532&PID_0520", fromInf.HardwareId);
            Assert.Equal(Headset, fromInf.InstanceId);
        }

        [Fact]
        public void ApoSupportIsTheSystemDevicesSubsystemIdInTheExtensionInf()
        {
            // SystemFamily supplies the Name field of the result.
            using (var key = machine.Key(@"SYSTEM\HardwareConfig\Current")) key.SetValue("SystemFamily", "XPS");
            // The system device's subsystem id, 1028087C, appears in the extension INF, so Found
            // is true. The APO INF lacks it.
            var support = Utils.GetTHXAPOSupport(Path.Combine(machine.Root, "INF", "oem2.inf"));
            Assert.Equal("1028087C", support.SSID);
            Assert.True(support.Found);
            Assert.Equal("XPS", support.Name);
            Assert.False(Utils.GetTHXAPOSupport(Path.Combine(machine.Root, "INF", "oem1.inf")).Found);
            // A system device whose id has no SUBSYS_ part has no SSID.
            machine.File("devices.json", Devices.Replace("&SUBSYS_1028087C", ""));
            support = Utils.GetTHXAPOSupport(Path.Combine(machine.Root, "INF", "oem2.inf"));
            Assert.Null(support.SSID);
            Assert.False(support.Found);
        }

        [Fact]
        public void EnumDriversListsPnputilsDriversAndCountsInstalls()
        {
            Certificates.Root(machine.Root, "root");
            Certificates.Leaf(machine.Root, "whcp", "Microsoft Windows Hardware Compatibility Publisher", "root");
            var usb = "[Version]\nClass=MEDIA\nClassGuid={4d36e96c-e325-11ce-bfc1-08002be10318}\nProvider=\"DORVETRO Ltd.\"\nCatalogFile=thxusbapo.cat\nDriverVer=02/03/2024,2.0.0.N\n";
            machine.PublishInf("oem7.inf", "thxusbapo.inf", usb.Replace("N", "1"));
            machine.PublishInf("oem8.inf", "thxusbapo.inf", usb.Replace("N", "2"));
            foreach (var inf in new[] { ("dorvetroapo.inf", "oem1.inf"), ("thxusbapo.inf", "oem7.inf"), ("thxusbapo.inf", "oem8.inf") })
                Certificates.SignCatalog(machine.Root, "whcp", Path.ChangeExtension(Store(inf.Item1, inf.Item2), ".cat"));

            var drivers = Utils.EnumDrivers();
            // oem2 and oem3 have no signed catalog, so pnputil prints no Signer Name and the
            // positional reader drops those records.
            Assert.Equal(new[] { "oem1.inf", "oem7.inf", "oem8.inf" }, drivers.Select(d => d.PublishedName));
            var apo = drivers[0];
            Assert.Equal("dorvetroapo.inf", apo.OriginalName);
            Assert.Equal("DORVETRO Ltd.", apo.ProviderName);
            Assert.Equal("SoftwareComponent", apo.ClassName);
            Assert.Equal("{5c4c3332-344d-483c-8739-259e934c9cc8}", apo.ClassGuid);
            // DriverVersion holds DriverVer's date and version joined by a space.
            Assert.Equal("05/04/2024 1.2.0.0", apo.DriverVersion);
            Assert.Equal("Microsoft Windows Hardware Compatibility Publisher", apo.SignerName);

            // oem7 and oem8 both count, and two installs make the multi-install check true. The
            // system-install check stays false.
            Assert.Equal(2, Utils.THXUSBInstallCount(drivers));
            Assert.True(Utils.HasMultiTHXUSBInstall(drivers));
            Assert.True(Utils.HasTHXUSBInstall(drivers));
            Assert.False(Utils.HasDORVETROSystemInstall(drivers));
        }

        // W7
        [Fact]
        public void MachineFactsFromTheRegistry()
        {
            // No CentralProcessor key exists yet, so no flags are reported.
            Assert.Equal(Utils.CpuEnum.NA, Utils.GetCpuSupport());
            // The unchecked cast is needed because the value exceeds int.MaxValue. It is stored as
            // a DWORD, and three flags are expected from it.
            using (var key = machine.Key(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")) key.SetValue("FeatureSet", unchecked((int)0x86000020), Microsoft.Win32.RegistryValueKind.DWord);
            Assert.Equal(Utils.CpuEnum.SSE | Utils.CpuEnum.SSE2 | Utils.CpuEnum.AVX2, Utils.GetCpuSupport());

            using (var key = machine.Key(@"SYSTEM\HardwareConfig\Current"))
            {
                key.SetValue("SystemManufacturer", "Dell Inc.");
                key.SetValue("SystemFamily", "XPS");
                key.SetValue("BaseBoardProduct", "0XYZ");
                key.SetValue("SystemSKU", "087C");
                using (var ids = key.CreateSubKey("ComputerIds"))
                {
                    ids.SetValue("{6e7f7ad9-51f5-5a08-9f5b-0a5a5a1a1a1a}", "Dell Inc.&XPS");
                    ids.SetValue("{0b1a2c3d-0000-5000-8000-000000000000}", "Dell Inc.&XPS&087C");
                }
            }
            // Only one of the two ComputerIds values is returned, with its braces removed and
            // SystemSKU filled in.
            var chid = Assert.Single(Utils.GetCHID());
            Assert.Equal("6e7f7ad9-51f5-5a08-9f5b-0a5a5a1a1a1a", chid.CHID);
            Assert.Equal("087C", chid.SystemSKU);

            Assert.False(Utils.IsWindowsInTestMode());
            // TESTSIGNING among other options, even with extra spaces, turns test mode on.
            using (var key = machine.Key(@"SYSTEM\CurrentControlSet\Control")) key.SetValue("SystemStartOptions", " NOEXECUTE=OPTIN  TESTSIGNING");
            Assert.True(Utils.IsWindowsInTestMode());
        }

        // W8
        static string Package(string dir, string file, string name, string version, bool framework = false, bool bundle = false)
        {
            // Writes a package as a zip holding one manifest. A plain package uses
            // AppxManifest.xml. A bundle uses AppxMetadata/AppxBundleManifest.xml and has no
            // ProcessorArchitecture. Framework is written as lowercase true or false.
            var path = Path.Combine(dir, file);
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var w = new StreamWriter(archive.CreateEntry(bundle ? "AppxMetadata/AppxBundleManifest.xml" : "AppxManifest.xml").Open()))
                w.Write($"<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Identity Name=\"{name}\" Publisher=\"CN=DORVETRO Ltd.\" Version=\"{version}\""
                    + (bundle ? "" : " ProcessorArchitecture=\"x64\"") + $" /><Properties><Framework>{framework.ToString().ToLower()}</Framework></Properties></Package>");
            return path;
        }

        [Fact]
        public async System.Threading.Tasks.Task PackageIsAddedFoundCheckedAndRemoved()
        {
            var file = Package(machine.Root, "client.appx", "DORVETROSpatialAudioClient", "1.4.3.0");
            // Adding installs the package into WindowsApps under the machine root. The
            // provisioning step that follows logs an error.
            Utils.AddAppxPackage(file);
            Assert.Contains("-test: Package added successfully!", log);
            Assert.Contains(log, l => l.StartsWith("-test: Provision ErrorText:")); // the stand-in's publisher is not the vendor's
            Assert.True(Utils.AppxPackageExists("DORVETROSpatialAudioClient"));
            var package = Assert.Single(Utils.GetAppxPackage("DORVETROSpatialAudioClient"));
            // The full name is the name, the version, the architecture, an empty resource id and a
            // 13-character publisher id.
            Assert.Matches("^DORVETROSpatialAudioClient_1.4.3.0_x64__[0-9a-z]{13}$", package.Id.FullName);
            Assert.True(Directory.Exists(Path.Combine(machine.Root, "WindowsApps", package.Id.FullName)));

            // The dependency check works on file names. The exact file name logs Found, and
            // another version of the same package name reports the installed one as a dependency.
            Utils.AppxPackageDependancyCheck("DORVETROSpatial", package.Id.FullName + ".appx");
            Assert.Contains($"-test: Dependancy {package.Id.FullName} Found", log);
            Utils.AppxPackageDependancyCheck("DORVETROSpatial", "DORVETROSpatialAudioClient_9.0.0.0_x64__x.appx");
            Assert.Contains($"-test: Found dependency '{package.Id.FullName}'\n", log);

            // Prints the fields in padded columns, with the version parts on separate lines.
            Utils.DisplayPackageInfo(package);
            Assert.Contains("Name                 DORVETROSpatialAudioClient\n", console.ToString());
            Assert.Contains("Version              Major    : 1\n                     Minor    : 4\n", console.ToString());

            // Removes the package and its WindowsApps folder, logging its full name.
            await Utils.RemoveAppxPackageAsync("DORVETROSpatialAudioClient");
            Assert.False(Utils.AppxPackageExists("DORVETROSpatialAudioClient"));
            Assert.False(Directory.Exists(Path.Combine(machine.Root, "WindowsApps", package.Id.FullName)));
            Assert.Contains(log, l => l.StartsWith("-test: RemoveAppxPackageAsync: Package DORVETROSpatialAudioClient_1.4.3.0_x64__"));
        }

        [Fact]
        public void DorvetroAppIsInstalledWithItsDependenciesAndUninstalled()
        {
            var dir = Path.Combine(machine.Root, "temp");
            Directory.CreateDirectory(dir);
            // Four framework packages and a bundle in one folder, plus a license file.
            Package(dir, "Microsoft.NET.Native.Framework.2.2_x64.appx", "Microsoft.NET.Native.Framework.2.2", "2.2.29512.0", framework: true);
            Package(dir, "Microsoft.NET.Native.Runtime.2.2_x64.appx", "Microsoft.NET.Native.Runtime.2.2", "2.2.28604.0", framework: true);
            Package(dir, "Microsoft.VCLibs.x64.14.00.appx", "Microsoft.VCLibs.140.00", "14.0.33519.0", framework: true);
            Package(dir, "Microsoft.VCLibs.x64.14.00.UWPDesktop.appx", "Microsoft.VCLibs.140.00.UWPDesktop", "14.0.33728.0", framework: true);
            Package(dir, "DORVETROSpatialAudioControl.appxbundle", "DORVETROLtd.DORVETROSpatialAudioControl", "1.4.3.0", bundle: true);
            File.WriteAllText(Path.Combine(dir, "DORVETROSpatialAudioControl_License1.xml"), "<License />");

            // The install logs one framework as not found under its file-derived name and adds the
            // package. It provisions the app for all users and logs a license error.
            Utils.AppxInstallDORVETRO(dir, includeUWPShortcut: false);
            Assert.Contains("-test: Dependancy Microsoft.VCLibs.x64.14.00 NOT Found", log);
            Assert.Contains("-test: Package added successfully!", log);
            Assert.Contains("-test: Package provisioned for all users successfully!", log);
            Assert.Contains(log, l => l.StartsWith("-test: Error adding license:"));
            var packages = Utils.GetAppxPackage();
            // The four frameworks and the bundle.
            Assert.Equal(5, packages.Count);
            var app = packages.Single(p => p.Id.Name == "DORVETROLtd.DORVETROSpatialAudioControl");
            Assert.True(app.IsBundle);
            Assert.True(Utils.AppxPackageExists("DORVETROLtd.DORVETROSpatialAudioControl", bundleType: true));
            // A bundle's full name uses neutral architecture and ~ as its resource id.
            Assert.Matches("_1.4.3.0_neutral_~_[0-9a-z]{13}$", app.Id.FullName);
            Assert.True(Assert.Single(packages, p => p.Id.Name == "Microsoft.VCLibs.140.00").IsFramework);

            // WScript.Shell, which removes the desktop link afterwards, cannot be created under Mono.
            Assert.ThrowsAny<Exception>(() => Utils.AppxUninstallDORVETRO("DORVETROLtd.DORVETROSpatialAudioControl"));
            Assert.Contains("-test: Removal complete", log);
            // Removal completed before the exception, leaving only the four frameworks.
            Assert.Equal(4, Utils.GetAppxPackage().Count);
        }

        // W10
        [Fact]
        public void SignCheckTrustsOnlyVendorFilesUnderTheMachinesRoots()
        {
            // Two roots are created, but only root.pem becomes roots.pem. The vendor and lookalike
            // leaves chain to it, and the stranger leaf chains to the other root.
            Certificates.Root(machine.Root, "root");
            Certificates.Root(machine.Root, "other");
            Certificates.Leaf(machine.Root, "vendor", "DORVETRO Ltd.", "root");
            Certificates.Leaf(machine.Root, "stranger", "DORVETRO Ltd.", "other");
            Certificates.Leaf(machine.Root, "lookalike", "DORVETRO Ltd. Tools Reseller", "root");
            File.Copy(Path.Combine(machine.Root, "root.pem"), Path.Combine(machine.Root, "roots.pem"));
            Directory.CreateDirectory(Path.Combine(machine.Root, "signed"));
            var unsigned = Path.Combine(Machine.BinDir, "InstallerCleaner.exe");
            var good = Path.Combine(machine.Root, "signed", "good.exe");
            var bad = Path.Combine(machine.Root, "bad.exe");
            Certificates.SignFile(machine.Root, "vendor", unsigned, good);
            Certificates.SignFile(machine.Root, "stranger", unsigned, bad);
            Certificates.SignFile(machine.Root, "lookalike", unsigned, Path.Combine(machine.Root, "lookalike.exe"));

            // Only the vendor's exact name under the trusted root is valid. A foreign root, a
            // longer subject or no signature at all gives SignatureInvalid, and a missing file
            // gives FileNotFound.
            Assert.Equal(Utils.SignCheckEnum.SignatureValid, Utils.SignCheck(good));
            Assert.Equal(Utils.SignCheckEnum.SignatureInvalid, Utils.SignCheck(bad));
            Assert.Equal(Utils.SignCheckEnum.SignatureInvalid, Utils.SignCheck(Path.Combine(machine.Root, "lookalike.exe"))); // another publisher's name
            Assert.Equal(Utils.SignCheckEnum.SignatureInvalid, Utils.SignCheck(unsigned));
            Assert.Equal(Utils.SignCheckEnum.FileNotFound, Utils.SignCheck(Path.Combine(machine.Root, "missing.exe")));
            // Returns the signer's certificate, or null for an unsigned file.
            Assert.Equal("CN=DORVETRO Ltd.", Utils.GetCertificateFromExecutable(good).Subject);
            Assert.Null(Utils.GetCertificateFromExecutable(unsigned));

            File.Copy(unsigned, Path.Combine(machine.Root, "signed", "plain.dll"));
            // Scans a folder and reports each file with its signer. The unsigned file shows
            // Unknown.
            var signing = Utils.GetSigning(Path.Combine(machine.Root, "signed"));
            Assert.Equal("DORVETRO Ltd.", signing.Single(s => s.File == "good.exe").Signer);
            Assert.Equal("Unknown", signing.Single(s => s.File == "plain.dll").Signer);
        }
    }
}
