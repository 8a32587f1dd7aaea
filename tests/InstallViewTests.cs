using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>DORVETROInstallView.exe run as a user runs it, on a stand-in machine.</summary>
    public class InstallViewTests : IDisposable
    {
        /// <summary>
        /// Registry path that Bundle and MsiProduct extend with a product code as the subkey name.
        /// </summary>
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Subkeys of this path stand for the legacy Ixtelin components found with -USB 1532-0520.
        /// </summary>
        const string Ixtelin = @"SOFTWARE\WOW6432Node\Ixtelin\";
        /// <summary>
        /// Product codes only need to differ from one another; the last digit tells them apart.
        /// </summary>
        const string SystemBundle = "{11111111-0000-0000-0000-000000000001}", SystemMsi = "{11111111-0000-0000-0000-000000000002}";
        const string UsbBundle = "{11111111-0000-0000-0000-000000000003}", PresetsBundle = "{11111111-0000-0000-0000-000000000004}";
        const string HtBundle = "{11111111-0000-0000-0000-000000000005}";
        // Writes its arguments, its own log and the MSI log that the engine streams, as a bundle does.
        const string BundleScript = "#!/bin/sh\necho \"$0 $*\" >> \"$STANDIN_WINDOWS/ran.txt\"\nfor log; do :; done\necho \"bundle: $1\" > \"$log\"\n"
            + "msi=\"${log%.log}_000_wixmsi.msi.dorvetro.log\"\necho 'MSI: removing files' > \"$msi\"\nsleep 1\necho 'MSI: removal complete' >> \"$msi\"\nsleep 1\nexit ${EXIT_CODE:-0}\n";
        const string DorvetroInf = "[Version]\nSignature=\"$WINDOWS NT$\"\nClass=SoftwareComponent\nProvider=%Mfg%\nCatalogFile=dorvetroapo.cat\nDriverVer=05/04/2024,4.1.2.100\n[Strings]\nMfg = \"DORVETRO Ltd.\"\n";
        const string SophieInf = "[Version]\nSignature=\"$WINDOWS NT$\"\nClass=MEDIA\nProvider=\"Ixtelin Inc.\"\nCatalogFile=RZSurround.cat\nDriverVer=03/02/2021,4.10.42.816\n";
        /// <summary>
        /// Four present devices: the DORVETRO APO software component on oem1.inf, whose parent is
        /// the headset; the DORVETRO headset, on Microsoft's oem9.inf but with a DORVETRO extension
        /// INF; another maker's headset on oem8.inf; and Ixtelin Surround on oem3.inf.
        /// </summary>
        const string Devices = @"[
  { ""InstanceId"": ""SWD\\DRIVERENUM\\DORVETRO_APO&1"", ""FriendlyName"": ""DORVETRO APO"", ""Manufacturer"": ""DORVETRO Ltd."", ""Class"": ""SoftwareComponent"", ""Present"": true,
    ""HardwareIds"": [ ""SWD\\DRIVERENUM\\DORVETRO_APO"" ], ""Parent"": ""USB\\VID_1532&PID_0520\\1"", ""DriverInfPath"": ""oem1.inf"", ""DriverProvider"": ""DORVETRO Ltd."", ""DriverVersion"": ""4.1.2.100"" },
  { ""InstanceId"": ""USB\\VID_1532&PID_0520\\1"", ""FriendlyName"": ""DORVETRO Headset"", ""Manufacturer"": ""(Generic USB Audio)"", ""Class"": ""MEDIA"", ""Present"": true,
    ""HardwareIds"": [ ""USB\\VID_1532&PID_0520&MI_00"" ], ""DriverInfPath"": ""oem9.inf"", ""DriverProvider"": ""Microsoft"", ""DriverVersion"": ""10.0.1"",
    ""ExtensionInfs"": [ { ""InfPath"": ""oem2.inf"", ""OriginalName"": ""dorvetroext.inf"", ""Provider"": ""DORVETRO Ltd."", ""DriverVersion"": ""4.1.2.100"" } ] },
  { ""InstanceId"": ""USB\\VID_046D&PID_0A44\\2"", ""FriendlyName"": ""Other Headset"", ""Manufacturer"": ""Logitech"", ""Class"": ""MEDIA"", ""Present"": true,
    ""HardwareIds"": [ ""USB\\VID_046D&PID_0A44"" ], ""DriverInfPath"": ""oem8.inf"", ""DriverProvider"": ""Logitech"" },
  { ""InstanceId"": ""ROOT\\MEDIA\\0001"", ""FriendlyName"": ""Ixtelin Surround"", ""Manufacturer"": ""Ixtelin Inc."", ""Class"": ""MEDIA"", ""Present"": true,
    ""HardwareIds"": [ ""ROOT\\RZSurround"" ], ""DriverInfPath"": ""oem3.inf"", ""DriverProvider"": ""Ixtelin Inc."", ""DriverVersion"": ""4.10.42.816"" }
]";

        /// <summary>
        /// Created anew for each test, like every field here, because xUnit makes one instance per
        /// test.
        /// </summary>
        readonly Machine machine = new Machine();
        readonly string logPath = Path.Combine(Machine.BinDir, "DORVETROInstallView.log");
        readonly string zipPath = Path.Combine(Machine.BinDir, "DORVETROInstallView_Logs.zip");
        /// <summary>
        /// The host's real ProgramData path; Data maps it into the machine through Outside.
        /// </summary>
        readonly string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public InstallViewTests()
        {
            // The tool writes its log and logs ZIP next to itself in the shared BinDir, so files
            // left by an earlier test are removed first.
            File.Delete(logPath);
            File.Delete(zipPath);
        }

        public void Dispose() => machine.Dispose();

        (int ExitCode, string Output) Run(string args) => machine.Run("DORVETROInstallView.exe", args);
        /// <summary>
        /// Throws if the tool has written no log in this test, because the constructor deleted the
        /// last one.
        /// </summary>
        string Log => File.ReadAllText(logPath);

        void Bundle(string key, string displayName, string version, string metadata = null)
        {
            // The cached setup.exe is BundleScript. The loop over the arguments leaves $log
            // holding the last one, the log path the engine passes; the MSI log name is that path
            // without ".log" plus "_000_wixmsi.msi.dorvetro.log", e.g.
            // Uninstall_DORVETRO_Spatial_Audio.log gives
            // Uninstall_DORVETRO_Spatial_Audio_000_wixmsi.msi.dorvetro.log. Its second line is
            // written a second later, so the engine must keep reading until the script exits;
            // EXIT_CODE sets the exit code, 0 when unset.
            var bundle = machine.Executable(Path.Combine("cache", key, "setup.exe"), BundleScript);
            machine.SetValue(Uninstall + key, "Publisher", "DORVETRO");
            machine.SetValue(Uninstall + key, "DisplayName", displayName);
            machine.SetValue(Uninstall + key, "BundleVersion", version);
            machine.SetValue(Uninstall + key, "BundleCachePath", bundle);
            // InstallerMetadata is written only when given, so a test can check the searches both
            // with and without it.
            if (metadata != null) machine.SetValue(Uninstall + key, "InstallerMetadata", metadata);
        }

        /// <summary>
        /// Unlike Bundle, writes no BundleCachePath, only an MsiExec UninstallString and an
        /// InstallSource folder under the machine root.
        /// </summary>
        void MsiProduct(string key, string displayName, string version)
        {
            machine.SetValue(Uninstall + key, "Publisher", "DORVETRO");
            machine.SetValue(Uninstall + key, "DisplayName", displayName);
            machine.SetValue(Uninstall + key, "BundleVersion", version);
            machine.SetValue(Uninstall + key, "UninstallString", "MsiExec.exe /X" + key);
            machine.SetValue(Uninstall + key, "InstallSource", Path.Combine(machine.Root, "msi"));
        }

        /// <summary>
        /// Publishes only oem1.inf and oem3.inf, so the devices on oem8.inf and oem9.inf have no
        /// INF in INF/ unless a test publishes one.
        /// </summary>
        void Drivers()
        {
            machine.PublishInf("oem1.inf", "dorvetroapo.inf", DorvetroInf);
            machine.PublishInf("oem3.inf", "rzsurround.inf", SophieInf);
            machine.File("devices.json", Devices);
        }

        /// <summary>
        /// Writes text (empty by default) to a file under ProgramData, making its parent folders
        /// first, and returns the file's path on the machine.
        /// </summary>
        string Data(string path, string text = "")
        {
            var full = machine.Outside(Path.Combine(programData, path));
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        [Fact]
        public void NoArgumentsOrHelpPrintTheUsage()
        {
            foreach (var args in new[] { "", "'/?'" })
            {
                var (code, output) = Run(args);
                Assert.Equal(0, code);
                Assert.StartsWith("Usage: DORVETROInstallView.exe [search options] [-Remove]", output);
            }
        }

        // V1
        [Fact]
        public void SearchLogsEveryKindOfItem()
        {
            // The metadata marks this bundle as a System installer for product 0520; the
            // BundlePath check below comes from this entry.
            Bundle(SystemBundle, "DORVETRO Spatial Audio Installer", "4.1.2.100", "{ \"InstallerType\": \"System\", \"ProductIds\": [ \"0520\" ] }");
            MsiProduct(SystemMsi, "DORVETRO Spatial Audio", "3.0.0.5");
            Bundle(UsbBundle, "DORVETRO Spatial Audio USB 15320520", "4.0.0.1");
            Bundle(HtBundle, "DORVETRO Spatial Headtracker Service", "4.1.0.3");
            machine.SetValue(Uninstall + HtBundle, "InstallerData", "{ \"InstallerType\": \"Headtracker\" }"); // no InstallerMetadata
            // With the next key, these give the USB V1 Legacy APO and SVC installers for -USB
            // 1532-0520.
            machine.SetValue(Ixtelin + "APO0520Drv", "InstallDir", @"C:\Program Files (x86)\Ixtelin\APO0520");
            machine.SetValue(Ixtelin + "DORVETROService", "InstallDir", @"C:\Program Files (x86)\Ixtelin\Service");
            // The found legacy uninstaller is reported by this path relative to the machine root.
            machine.File("DORVETRO/THXV2Uninstall0520APO.exe", "v2");
            // Under -VAD all this uninstaller gives the "DORVETRO Spatial Audio Sophie" entry.
            machine.File("Installer/Ixtelin Surround Sound Service/Uninstall.exe", "sophie");
            machine.File("appx.json", @"[ { ""Name"": ""DORVETROLtd.DORVETROSpatialAudioControl"", ""PackageFullName"": ""DORVETROLtd.DORVETROSpatialAudioControl_1.4.3.0_x64__t3v2qs0ftamzj"",
                ""PackageFamilyName"": ""DORVETROLtd.DORVETROSpatialAudioControl_t3v2qs0ftamzj"", ""PublisherId"": ""t3v2qs0ftamzj"", ""Version"": ""1.4.3.0"", ""SignatureKind"": 1 } ]");
            // Status is read as an enum name, and the search prints it as "name : Running".
            machine.File("services.json", @"[ { ""ServiceName"": ""dorvetro_0520_service"", ""Status"": ""Running"" } ]");
            Drivers();
            // The 0520 folder gives the "APO ProductId: 0520" data item; the shared memory file
            // and tracker.exe give the two headtracker data findings.
            Data("DORVETRO/0520/dorvetro_properties.tcp");
            Data("boost_interprocess/1/dorvetro_tracker_lib_shm");
            machine.File("DORVETRO/DORVETROTrackerService/tracker.exe", "ht");

            // Every search switch in one run: -DriversVersion 4.1 limits the drivers, -VAD all
            // takes every VAD edition.
            var (code, output) = Run("-System -VAD all -APPX -HT -USB 1532-0520 -Drivers -Devices -Data -DriversVersion 4.1");
            Assert.Equal(0, code);
            Assert.Contains("Found DORVETRO System Installers", output);
            Assert.Contains("\"BundlePath\": \"" + machine.Root + "/cache/" + SystemBundle + "/setup.exe\"", output); // from metadata
            Assert.Contains("\"UninstallArgs\": \"/uninstall " + SystemMsi + " /quiet /norestart\"", output); // by display name
            Assert.Contains("dorvetro_0520_service : Running", output);
            Assert.Contains("\"Name\": \"DORVETRO Spatial Audio USB 15320520\"", output);
            Assert.Contains("\"Type\": \"Headtracker Installer\",\n  \"Product\": \"THXSA\",\n  \"Version\": \"4.1.0.3\"", output);
            Assert.Contains("\"Type\": \"USB V1 Legacy APO Installer\"", output);
            Assert.Contains("\"Type\": \"USB V1 Legacy SVC Installer\"", output);
            Assert.Contains("\"BundlePath\": \"DORVETRO/THXV2Uninstall0520APO.exe\"", output);
            Assert.Contains("\"Name\": \"DORVETRO Spatial Audio Sophie\"", output);
            Assert.Contains("\"PackageFullName\": \"DORVETROLtd.DORVETROSpatialAudioControl_1.4.3.0_x64__t3v2qs0ftamzj\"", output);
            // The Sophie driver's own version 4.10.42.816 holds 4.1.
            Assert.Contains("Found DORVETRO Drivers", output);
            Assert.Contains("\"Name\": \"dorvetroapo.inf\"", output);
            Assert.Contains("\"Name\": \"RZSurround.inf\"", output);
            Assert.Contains("Found DORVETRO Devices", output);
            Assert.Contains("\"Name\": \"DORVETRO APO\"", output);
            // The headset is listed but kept, AllowRemove false appearing within four lines after
            // its name.
            Assert.Matches("\"Name\": \"DORVETRO Headset\",\n(.*\n){1,4}.*\"AllowRemove\": false", output);
            // Another maker's media device with no DORVETRO INF is not listed.
            Assert.DoesNotContain("Other Headset", output);
            Assert.Contains("\"Name\": \"APO ProductId: 0520\"", output);
            Assert.Contains("Found DORVETRO Headtracker Data", output);
            Assert.Contains("Found DORVETRO Headtracker Program Files Data", output);
            // Search results go to the log as well as to the console.
            Assert.Contains("Found DORVETRO System Installers", Log);
        }

        [Fact]
        public void SearchOnAnEmptyMachineFindsNothing()
        {
            // A new machine folder, as the README makes one: env.sh gives it the Uninstall key and INF/.
            Directory.Delete(Path.Combine(machine.Root, "INF"));
            // Directory.Delete without recursion needs INF/ to exist and be empty, so the line
            // above also checks that a new Machine leaves it so; the search must then cope without
            // the folder.
            var (code, output) = Run("-System -HT -USB all -Drivers -Devices -Data");
            Assert.Equal(0, code);
            Assert.Contains("No DORVETRO System Installers found", output);
            Assert.Contains("No DORVETRO Headtracker Installers found", output);
            Assert.Contains("No DORVETRO USB V1 Legacy Installers found", output);
            Assert.Contains("No DORVETRO Drivers found", output);
            Assert.Contains("No DORVETRO APO Data found", output);
        }

        // V2
        [Fact]
        public void RemoveUninstallsBundlesMsiProductsAndLegacyComponents()
        {
            // The bundle and the MSI product share a display name, and that name also gives the
            // uninstall log's name.
            Bundle(SystemBundle, "DORVETRO Spatial Audio", "4.1.2.100");
            MsiProduct(SystemMsi, "DORVETRO Spatial Audio", "3.0.0.5");
            machine.SetValue(Ixtelin + "APO0520Drv", "InstallDir", @"C:\Ixtelin\APO0520");
            machine.SetValue(Ixtelin + "DORVETROService", "InstallDir", @"C:\Ixtelin\Service");

            var (code, output) = Run("-System -USB 1532-0520 -Remove");
            Assert.Equal(0, code);
            var ran = machine.Read("ran.txt");
            // The log name is "Uninstall_" plus the display name with spaces made underscores, in
            // the machine root: "DORVETRO Spatial Audio" gives
            // Uninstall_DORVETRO_Spatial_Audio.log.
            Assert.Contains("setup.exe /uninstall /quiet /norestart /log " + machine.Root + "/Uninstall_DORVETRO_Spatial_Audio.log", ran);
            // This line is written a second after the first one, so it reaches the tool's log only
            // if the engine keeps streaming the MSI log until the bundle exits.
            Assert.Contains("MSI: removal complete", Log);
            // The bundle's own key is not checked, because BundleScript leaves the registry alone.
            Assert.False(machine.KeyExists(Uninstall + SystemMsi));
            Assert.False(machine.KeyExists(Ixtelin + "APO0520Drv"));
            Assert.False(machine.KeyExists(Ixtelin + "DORVETROService"));
            // OrderBy makes the check independent of the order of entries in the ZIP.
            using (var zip = ZipFile.OpenRead(zipPath))
                Assert.Equal(new[] { "Uninstall_DORVETRO_Spatial_Audio.log", "Uninstall_DORVETRO_Spatial_Audio_000_wixmsi.msi.dorvetro.log" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
        }

        // V3
        [Fact]
        public void InstallRunsTheInstallerAndZipsItsLogs()
        {
            var installer = machine.Executable("downloads/setup.exe", BundleScript);
            var (code, _) = Run("-Install " + installer);
            Assert.Equal(0, code);
            // An install passes /s /norestart and a log named "Install_" plus the installer's name
            // without its extension: setup.exe gives Install_setup.log.
            Assert.Contains("setup.exe /s /norestart /log " + machine.Root + "/Install_setup.log", machine.Read("ran.txt"));
            // The script is the same for install and uninstall, so its MSI log reads "removal
            // complete" here too.
            Assert.Contains("MSI: removal complete", Log);
            using (var zip = ZipFile.OpenRead(zipPath))
                Assert.Equal(new[] { "Install_setup.log", "Install_setup_000_wixmsi.msi.dorvetro.log" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));

            // A log name without a folder is in the working directory.
            CalviMex.EngineCore.ConsoleMode = true;
            // Built directly rather than through the command line; ConsoleMode is set above before
            // the engine is made.
            var engine = new CalviMex.EngineCore(false, false, false, false, null, false, false, false);
            var plainZip = Path.Combine(machine.Root, "plain.zip");
            // The script exits 0, so ExecuteInstall returns 0, and the log named only
            // Install_plain ends up in plainZip.
            Assert.Equal(0, engine.ExecuteInstall(installer, plainZip, "Install_plain"));
            using (var zip = ZipFile.OpenRead(plainZip))
                Assert.Contains(zip.Entries, e => e.Name == "Install_plain.log");
        }

        // V4
        [Fact]
        public void RemoveDeletesDriversAndDevicesButKeepsSystemDevices()
        {
            // Publishes oem1.inf and oem3.inf, the DORVETRO and Ixtelin drivers that the removal
            // must delete.
            Drivers();
            var (code, output) = Run("-Drivers -Devices -Remove");
            Assert.Equal(0, code);
            Assert.False(File.Exists(Path.Combine(machine.Root, "INF", "oem1.inf")));
            Assert.False(File.Exists(Path.Combine(machine.Root, "INF", "oem3.inf")));
            Assert.False(Directory.Exists(Path.Combine(machine.Root, "DriverStore", "FileRepository", "dorvetroapo.inf_amd64_oem1")));
            var devices = machine.Read("devices.json");
            // devices.json is written back by the removal; its backslashes are doubled JSON
            // escapes, which the verbatim strings below match.
            Assert.DoesNotContain("DORVETRO_APO&1", devices);
            Assert.DoesNotContain(@"ROOT\\MEDIA\\0001", devices);
            Assert.Contains(@"USB\\VID_1532&PID_0520\\1", devices); // the system device stays
            Assert.Contains("Removing device:        SWD\\DRIVERENUM\\DORVETRO_APO&1", Log);
            Assert.Contains("Scan complete.", Log);
            // Two devices are removed, but the devices are rescanned only once.
            Assert.Equal(1, Log.Split('\n').Count(l => l.Contains("Rescanning devices")));
        }

        // V5
        [Fact]
        public void RemoveTakesAppxPackagesAway()
        {
            // The install location is relative to the machine root, as InstallLocation in
            // appx.json gives it.
            var location = machine.File("WindowsApps/DORVETROLtd.Client_1.0.0.0_x64__abc/AppxManifest.xml", "<Package />");
            // Only the first package belongs to DORVETRO; the VCLibs package must stay in
            // appx.json.
            machine.File("appx.json", @"[ { ""Name"": ""DORVETROLtd.Client"", ""PackageFullName"": ""DORVETROLtd.Client_1.0.0.0_x64__abc"", ""PackageFamilyName"": ""DORVETROLtd.Client_abc"",
                ""Version"": ""1.0.0.0"", ""InstallLocation"": ""WindowsApps/DORVETROLtd.Client_1.0.0.0_x64__abc"", ""SignatureKind"": 3 },
                { ""Name"": ""Microsoft.VCLibs.140.00"", ""PackageFullName"": ""Microsoft.VCLibs.140.00_14.0_x64__8wekyb3d8bbwe"", ""PackageFamilyName"": ""Microsoft.VCLibs.140.00_8wekyb3d8bbwe"", ""Version"": ""14.0"" } ]");
            var (code, output) = Run("-APPX -Remove");
            Assert.Equal(0, code);
            // The trailing "\n" checks the singular header with nothing after it on its line.
            Assert.Contains("Found DORVETRO APPX Package\n", output);
            Assert.Contains("PowerShell exitCode:0", output);
            Assert.DoesNotContain("DORVETROLtd.Client", machine.Read("appx.json"));
            Assert.Contains("Microsoft.VCLibs", machine.Read("appx.json"));
            Assert.False(File.Exists(location));
        }

        [Fact]
        public void RemoveAppxPackageRefusesANameOutsideItsCharacters()
        {
            CalviMex.EngineCore.ConsoleMode = true;
            var engine = new CalviMex.EngineCore(false, false, true, false, null, false, false, false);
            machine.Executable("bin/pwsh", "#!/bin/sh\ntouch \"$STANDIN_WINDOWS/ran\"\n");
            // A name with quotes, semicolons and spaces, and a null name, are each refused with 1
            // before PowerShell is started.
            Assert.Equal(1, engine.RemoveAppxPackage("DORVETRO\" ; Remove-Item -Recurse C:\\ ; \""));
            Assert.Equal(1, engine.RemoveAppxPackage(null));
            Assert.False(File.Exists(Path.Combine(machine.Root, "ran")));
        }

        // V6
        [Fact]
        public void RemoveDeletesDataAndEmptyParents()
        {
            // The folder of product 0520's APO data, which must go as a whole.
            var apo = Path.GetDirectoryName(Data("DORVETRO/0520/dorvetro_properties.tcp"));
            Data("DORVETRO/0520/dorvetro_reqrep");
            var ipc = Data("boost_interprocess/1/dorvetro_tracker_lib_shm");
            // Data of another product, 0527, which must stay although it shares the DORVETRO
            // parent.
            var other = Data("DORVETRO/0527/notes.txt");
            machine.File("DORVETRO/DORVETROTrackerService/tracker.exe", "ht");

            var (code, output) = Run("-Data -Remove");
            Assert.False(Directory.Exists(apo));
            Assert.True(File.Exists(other));
            Assert.False(File.Exists(ipc));
            // Parents left empty are removed up to ProgramData, which itself stays.
            Assert.False(Directory.Exists(Path.Combine(programData, "boost_interprocess")));
            Assert.True(Directory.Exists(programData));
            Assert.False(Directory.Exists(Path.Combine(machine.Root, "DORVETRO", "DORVETROTrackerService")));
            // The folder is listed as APO and as VAD data; the second deletion finds it gone.
            Assert.Contains("Data path " + apo + " not found", output);
            // The failed second deletion makes the exit code 1, although everything was removed.
            Assert.Equal(1, code);
        }

        // Rules the searches rest on
        [Fact]
        public void InstallerMetadataTypeAndVersionPickTheItems()
        {
            // APOSystem counts as a System installer, and the metadata's ProductName, not the
            // display name, is shown as its Name.
            Bundle(SystemBundle, "Spatial Audio", "4.1.2.100", "{ \"InstallerType\": \"APOSystem\", \"ProductName\": \"Spatial Audio 4\", \"ProductIds\": [ \"0527\" ] }");
            // The type "usb" is matched without regard to case, and its VIDPID 15320520 answers
            // -USB 1532-0520; the line checked below shows a Name built from that VIDPID rather
            // than the display name "Spatial Audio USB".
            Bundle(UsbBundle, "Spatial Audio USB", "4.1.0.7", "{ \"InstallerType\": \"usb\", \"VIDPID\": \"15320520\", \"ProductIds\": [ \"0520\" ] }");
            // No InstallerType: this bundle is picked by its LogName alone.
            Bundle(PresetsBundle, "Spatial Audio Old", "3.9.0.1", "{ \"LogName\": \"DORVETRO_Spatial_Audio\", \"ProductIds\": [ \"0520\" ] }");
            var output = Run("-System -USB 1532-0520 -InstallersVersion 4.1").Output;
            Assert.Contains("\"Name\": \"Spatial Audio 4\"", output);
            Assert.Contains("\"Type\": \"USB Installer\",\n  \"Product\": \"THXSA\",\n  \"Version\": \"4.1.0.7\",\n  \"Name\": \"DORVETRO Spatial Audio USB 15320520\"", output);
            Assert.DoesNotContain("3.9.0.1", output);
            Assert.Contains("\"Version\": \"3.9.0.1\"", Run("-System").Output); // by log name, without a version filter
        }

        [Fact]
        public void DisplayNamesMatchExactlyOrByPrefix()
        {
            // Spaces around the name and lower case still make an exact match of the System
            // installer's name.
            Bundle(SystemBundle, " dorvetro spatial audio ", "4.1.2.100");
            // A name that starts with the Presets name is a Presets installer, though it also
            // starts with the System name.
            Bundle(PresetsBundle, "DORVETRO Spatial Audio Presets 2", "4.1.2.101");
            var output = Run("-System").Output;
            Assert.Contains("\"Type\": \"System Installer\",\n  \"Product\": \"THXSA\",\n  \"Version\": \"4.1.2.100\"", output);
            Assert.Contains("\"Type\": \"Presets Installer\",\n  \"Product\": \"THXSA\",\n  \"Version\": \"4.1.2.101\"", output);
            // The Presets bundle must not also be listed as a System installer.
            Assert.DoesNotContain("\"Type\": \"System Installer\",\n  \"Product\": \"THXSA\",\n  \"Version\": \"4.1.2.101\"", output);
        }

        [Fact]
        public void UsbValueFormsFindTheSameInstallers()
        {
            // The two forms of the same VID and PID in display names, with and without "-".
            Bundle(SystemBundle, "DORVETRO Spatial Audio USB 1532-0520", "4.0.0.1");
            Bundle(UsbBundle, "DORVETRO Spatial Audio USB 15320520", "4.0.0.2");
            // The exact form of the -USB value used at the end, which neither loop value matches.
            Bundle(PresetsBundle, "1532-0527!", "4.0.0.3");
            foreach (var form in new[] { "1532-0520", "15320520" })
            {
                var output = Run("-USB " + form).Output;
                Assert.Contains("Found DORVETRO USB Installers", output);
                Assert.Contains("\"Version\": \"4.0.0.1\"", output);
                Assert.Contains("\"Version\": \"4.0.0.2\"", output);
            }
            // With "-" and "!" the value is also a whole display name.
            Assert.Contains("\"Version\": \"4.0.0.3\"", Run("-USB 1532-0527!").Output);
        }

        [Fact]
        public void DeviceVersionFilterAndTheSophieEditionMap()
        {
            // The added device is on oem8.inf, which Drivers does not publish.
            Drivers();
            // A device whose INF is not in INF/ has no driver version, and is left out by the filter.
            machine.File("devices.json", Devices.TrimEnd().TrimEnd(']') + @",
  { ""InstanceId"": ""USB\\VID_0D8C&PID_0013\\4"", ""FriendlyName"": ""Vendor USB Audio"", ""Manufacturer"": ""(Generic USB Audio)"", ""Class"": ""MEDIA"", ""Present"": true,
    ""HardwareIds"": [ ""USB\\VID_0D8C&PID_0013"" ], ""DriverInfPath"": ""oem8.inf"" } ]");
            var output = Run("-Devices -DevicesVersion 4.1.2").Output;
            Assert.Contains("\"Name\": \"DORVETRO APO\"", output);
            Assert.DoesNotContain("Ixtelin Surround", output);
            Assert.DoesNotContain("Vendor USB Audio", output);
            // With the Sophie VAD searched, its device is matched through the edition's driver version.
            output = Run("-VAD sophie -Devices -DevicesVersion 1.6").Output;
            Assert.Contains("\"Name\": \"Ixtelin Surround\"", output);
            Assert.Contains("\"Version\": \"1.6.8.42\"", output);
            Assert.DoesNotContain("\"Name\": \"DORVETRO APO\"", output);
        }

        [Fact]
        public void DevicesAreKeptOrDroppedByTheirInfAndMaker()
        {
            Drivers();
            // oem9.inf, the headset's and the plain device's INF, is published under wdma_usb.inf
            // with Microsoft as provider.
            machine.PublishInf("oem9.inf", "wdma_usb.inf", "[Version]\nClass=MEDIA\nProvider=Microsoft\nCatalogFile=wdma_usb.cat\nDriverVer=06/21/2006,10.0.1\n");
            // A present device on wdma_usb.inf, and a device that is not present, has the phantom
            // problem code and sits on the unpublished oem8.inf.
            machine.File("devices.json", Devices.TrimEnd().TrimEnd(']') + @",
  { ""InstanceId"": ""USB\\VID_0D8C&PID_0012\\3"", ""FriendlyName"": ""Plain USB Audio"", ""Manufacturer"": ""(Generic USB Audio)"", ""Class"": ""MEDIA"", ""Present"": true,
    ""HardwareIds"": [ ""USB\\VID_0D8C&PID_0012"" ], ""DriverInfPath"": ""oem9.inf"" },
  { ""InstanceId"": ""USB\\VID_0D8C&PID_0013\\4"", ""FriendlyName"": ""Vendor USB Audio"", ""Manufacturer"": ""(Generic USB Audio)"", ""Class"": ""MEDIA"", ""Present"": false, ""Problem"": ""CM_PROB_PHANTOM"",
    ""HardwareIds"": [ ""USB\\VID_0D8C&PID_0013"" ], ""DriverInfPath"": ""oem8.inf"" } ]");
            var output = Run("-Devices").Output;
            Assert.DoesNotContain("Plain USB Audio", output); // on wdma_usb.inf
            Assert.DoesNotContain("Other Headset", output); // another maker's media device
            // The phantom device is still listed with a not-present status, although its INF is
            // not in INF/.
            Assert.Contains("\"Name\": \"Vendor USB Audio\"", output);
            Assert.Contains("Status :       Device Not Present / Phantom", output);
            Assert.Matches("\"Name\": \"DORVETRO Headset\",\n(.*\n){1,4}.*\"AllowRemove\": false", output); // its extension INF makes it a system device
        }
    }
}
