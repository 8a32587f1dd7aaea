/*
 * Runs the InstallerCleaner program under Mono against a temporary machine and checks what it
 * lists, deletes, backs up and restores. The constructor seeds three products in the machine's
 * file-backed registry. A has keys under the 64-bit Uninstall key and under Windows Installer
 * UserData and Classes. B is reachable only through a 32-bit Uninstall key that names it in
 * ProductCode, and C exists only under UserData. The constructor also creates a package-cache
 * folder for A. Each test calls Run with shell-syntax arguments and optional standard input, then
 * inspects the exit code, the merged stdout and stderr, the key folders and the backup zips in the
 * machine root. xUnit builds a fresh instance, and so a fresh Machine, for each test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test gets its own instance and so its own Machine. Dispose deletes the machine folder,
    /// its registry and the package-cache folder registered through Outside.
    /// </summary>
    public class InstallerCleanerTests : IDisposable
    {
        // Product A: 64-bit ARP and Windows Installer UserData; B: 32-bit ARP under a non-GUID key;
        // C: Windows Installer UserData only.
        const string A = "{12345678-ABCD-EF01-2345-6789ABCDEF01}", ACompressed = "87654321DCBA10FE32547698BADCFE10";
        /// <summary>
        /// No key is named by B's GUID. B is reachable only through OtherTool's ProductCode value
        /// and one Dependents entry.
        /// </summary>
        const string B = "{AAAA1111-2222-3333-4444-555566667777}";
        /// <summary>
        /// CCompressed follows the same packing, so 0F0E0D0C becomes C0D0E0F0 and 0B0A becomes
        /// A0B0.
        /// </summary>
        const string C = "{0F0E0D0C-0B0A-0908-0706-050403020100}", CCompressed = "C0D0E0F0A0B080907060504030201000";
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string UserData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\";
        const string Classes = @"SOFTWARE\Classes\Installer\";
        /// <summary>
        /// Every key that a clean of A must remove and a revert must bring back. The backup test
        /// expects as many registry/ zip entries as this array has items. Dependents\B is absent
        /// because it must survive the clean.
        /// </summary>
        static readonly string[] AKeys =
        {
            Uninstall + A, UserData + @"Products\" + ACompressed, UserData + @"Features\" + ACompressed,
            UserData + @"Components\0123456789ABCDEF0123456789ABCDEF", Classes + @"Products\" + ACompressed,
            Classes + @"Features\" + ACompressed, Classes + @"UpgradeCodes\FEDCBA9876543210FEDCBA9876543210",
            Classes + @"Dependencies\" + A, Classes + @"Dependencies\SharedRuntime\Dependents\" + A,
        };

        readonly Machine machine = new Machine();
        readonly string packageCache;

        public InstallerCleanerTests()
        {
            machine.SetValue(Uninstall + A, "DisplayName", "DORVETRO Spatial Audio");
            machine.SetValue(Uninstall + A, "DisplayVersion", "1.2.3");
            // The int, qword and bytearray types give the revert test one value of each kind to
            // check after the round trip.
            machine.SetValue(Uninstall + A, "EstimatedSize", "4096", "int");
            machine.SetValue(Uninstall + A, "InstallTime", "132000000000000000", "qword");
            machine.SetValue(Uninstall + A, "Signature", "AQL/", "bytearray");
            // Writing InstallProperties also creates the Products\ACompressed folder that AKeys
            // names, because Directory.CreateDirectory makes every missing parent.
            machine.SetValue(UserData + @"Products\" + ACompressed + @"\InstallProperties", "DisplayName", "DORVETRO Spatial Audio");
            // Even an empty value creates the key's folder, which is the only thing KeyExists
            // checks.
            machine.SetValue(UserData + @"Features\" + ACompressed, "Main", "");
            // Here A appears as a value name rather than a key name, with the component's file
            // path as its data.
            machine.SetValue(UserData + @"Components\0123456789ABCDEF0123456789ABCDEF", ACompressed, @"C:\x.dll");
            machine.SetValue(Classes + @"Products\" + ACompressed, "ProductName", "DORVETRO Spatial Audio");
            machine.SetValue(Classes + @"Features\" + ACompressed, "Main", "");
            machine.SetValue(Classes + @"UpgradeCodes\FEDCBA9876543210FEDCBA9876543210", ACompressed, "");
            machine.SetValue(Classes + @"Dependencies\" + A, "Version", "1.2.3");
            // A provider key that A and another product depend on.
            machine.SetValue(Classes + @"Dependencies\SharedRuntime\Dependents\" + A, "Seen", "1");
            machine.SetValue(Classes + @"Dependencies\SharedRuntime\Dependents\" + B, "Seen", "1");
            // The key sits under WOW6432Node and is not named by a GUID, so B's code is known only
            // from the ProductCode value set below.
            machine.SetValue(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\OtherTool", "DisplayName", "Other Tool");
            machine.SetValue(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\OtherTool", "DisplayVersion", "2.0");
            machine.SetValue(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\OtherTool", "ProductCode", B);
            // C has no Uninstall key, so the chooser must take its name and version from
            // InstallProperties.
            machine.SetValue(UserData + @"Products\" + CCompressed + @"\InstallProperties", "DisplayName", "DORVETRO Headtracker");
            machine.SetValue(UserData + @"Products\" + CCompressed + @"\InstallProperties", "DisplayVersion", "3.1");
            // ProgramData is /usr/share under Mono.
            packageCache = machine.Outside(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache", A + "v1.2.3"));
            Directory.CreateDirectory(packageCache);
            File.WriteAllText(Path.Combine(packageCache, "setup.msi"), "msi");
        }

        public void Dispose() => machine.Dispose();

        (int ExitCode, string Output) Run(string args, string input = "") => machine.Run("InstallerCleaner.exe", args, input);

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            var (code, output) = Run("");
            Assert.Equal(0, code);
            Assert.Contains("Usage: InstallerCleaner.exe -ProductCode", output);
        }

        [Fact]
        public void ChooserListsProductsOnceAndCleansTheChosenOne()
        {
            // The product filter is quoted so that bash's eval passes * through instead of
            // expanding it against files in the working directory. The answer "02" on standard
            // input picks the second listed entry.
            var (code, output) = Run("-Products '*'", "02\n");
            Assert.Equal(0, code);
            Assert.Contains("01. DORVETRO Headtracker 3.1 [" + C + "]", output);
            Assert.Contains("02. DORVETRO Spatial Audio 1.2.3 [" + A + "]", output);
            Assert.Contains("03. Other Tool 2.0 [" + B + "]", output);
            // No fourth entry appears, so A is listed once even though both its Uninstall and
            // UserData keys describe it.
            Assert.DoesNotContain("\n04. ", output);
            Assert.Contains("Compressed GUID: " + ACompressed, output);
            Assert.All(AKeys, k => Assert.False(machine.KeyExists(k), k));
            // Only the chosen product is cleaned, and C's UserData key stays.
            Assert.True(machine.KeyExists(UserData + @"Products\" + CCompressed));
        }

        [Fact]
        public void ChooserCancelsOnAnEmptyAnswer()
        {
            // An empty line gives no choice, which ends with exit code 1 and leaves A's keys in
            // place.
            var (code, output) = Run("-Products '*'", "\n");
            Assert.Equal(1, code);
            Assert.Contains("No product selected", output);
            Assert.True(machine.KeyExists(Uninstall + A));
        }

        [Fact]
        public void ShowOnlyChangesNothing()
        {
            var (code, output) = Run("-ProductCode " + A + " -ShowOnly");
            Assert.Equal(0, code);
            // Dry-run lines name each key with an HKLM\ prefix and the package-cache folder by its
            // full path.
            Assert.Contains("DRY RUN - would delete HKLM\\" + Uninstall + A, output);
            Assert.Contains("DRY RUN - would delete dir: " + packageCache, output);
            Assert.All(AKeys, k => Assert.True(machine.KeyExists(k), k));
            Assert.True(Directory.Exists(packageCache));
            // A dry run writes no backup zip into the machine root, which is the program's working
            // directory.
            Assert.Empty(Directory.GetFiles(machine.Root, "*.zip"));
        }

        [Fact]
        public void CleanBacksUpAndDeletesThenRevertRestores()
        {
            // The string-array value is added only in this test, so the backup and revert must
            // carry that kind of value too.
            machine.SetValue(Uninstall + A, "Paths", new[] { new XElement("string", "x"), new XElement("string", "y") }, "string-array");
            var (code, output) = Run("-ProductCode " + A);
            Assert.Equal(0, code);
            Assert.All(AKeys, k => Assert.False(machine.KeyExists(k), k));
            Assert.True(machine.KeyExists(Classes + @"Dependencies\SharedRuntime\Dependents\" + B)); // only A's dependent entry goes
            Assert.False(Directory.Exists(packageCache));
            Assert.True(machine.KeyExists(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\OtherTool"));
            // The backup name carries the first group of A's GUID, and the file lands in the
            // machine root.
            var zip = Assert.Single(Directory.GetFiles(machine.Root, "InstallerCleaner_Backup_12345678_*.zip"));
            using (var archive = ZipFile.OpenRead(zip))
            {
                // The zip holds one registry entry for each item in AKeys, plus the package-cache
                // file under its folder name.
                Assert.Equal(AKeys.Length, archive.Entries.Count(e => e.FullName.StartsWith("registry/")));
                Assert.Contains(archive.Entries, e => e.FullName.EndsWith(A + "v1.2.3/setup.msi"));
            }

            (code, output) = Run("-Revert " + zip);
            Assert.Equal(0, code);
            Assert.Contains("reg import exit code: 0", output);
            Assert.All(AKeys, k => Assert.True(machine.KeyExists(k), k));
            // Each kind of value comes back as the kind it was.
            Assert.Equal("string:1.2.3", machine.GetValue(Uninstall + A, "DisplayVersion"));
            Assert.Equal("int:4096", machine.GetValue(Uninstall + A, "EstimatedSize"));
            Assert.Equal("qword:132000000000000000", machine.GetValue(Uninstall + A, "InstallTime"));
            Assert.Equal("bytearray:AQL/", machine.GetValue(Uninstall + A, "Signature"));
            // GetValue concatenates an element's text, so the two strings x and y read back as
            // "xy".
            Assert.Equal("string-array:xy", machine.GetValue(Uninstall + A, "Paths"));
            Assert.Equal(@"string:C:\x.dll", machine.GetValue(UserData + @"Components\0123456789ABCDEF0123456789ABCDEF", ACompressed));
            Assert.Equal("msi", File.ReadAllText(Path.Combine(packageCache, "setup.msi")));
        }

        [Fact]
        public void RevertOfAMissingZipFails()
        {
            // The relative name resolves against the machine root, where no such zip exists.
            var (code, output) = Run("-Revert missing.zip");
            Assert.Equal(1, code);
            Assert.Contains("Backup zip not found", output);
        }

        [Fact]
        public void SilentFiltersOnNameCodeAndVersion()
        {
            // A name wildcard matches A and C but not the other tool. ShowOnly leaves the registry
            // unchanged, so the later runs in this test see the same products.
            var (code, output) = Run("-Silent -Products '*DORVETRO*' -ShowOnly");
            Assert.Equal(0, code);
            Assert.Contains("ProductCode: " + A, output);
            Assert.Contains("ProductCode: " + C, output);
            Assert.DoesNotContain(B, output);
            // The lowercase aaaa1111 still matches B's code, so the match on codes ignores case.
            Assert.Contains("ProductCode: " + B, Run("-Silent -Products '{aaaa1111*' -ShowOnly").Output);
            // A version pattern selects C at version 3.1 and not A.
            output = Run("-Silent -Products '3.*' -ShowOnly").Output;
            Assert.Contains("ProductCode: " + C, output);
            Assert.DoesNotContain(A, output);
            // An ARP key not named by a GUID whose code is only in ProductID.
            machine.SetValue(Uninstall + "QuillonSync", "DisplayName", "Quillon Sync Agent");
            machine.SetValue(Uninstall + "QuillonSync", "ProductID", "{D0D0D0D0-1111-2222-3333-444455556666}");
            Assert.Contains("ProductCode: {D0D0D0D0-1111-2222-3333-444455556666}", Run("-Silent -Products 'Quillon*' -ShowOnly").Output);
        }

        [Fact]
        public void SilentWithAProductCodeCleansThatProductOnly()
        {
            // With a product code, Silent asks nothing and cleans only that product.
            var (code, _) = Run("-Silent -ProductCode " + A);
            Assert.Equal(0, code);
            Assert.False(machine.KeyExists(Uninstall + A));
            Assert.True(machine.KeyExists(UserData + @"Products\" + CCompressed));
            Assert.True(machine.KeyExists(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\OtherTool"));
        }

        [Fact]
        public void SilentCleansEveryMatchingProduct()
        {
            var (code, _) = Run("-Silent -Products '*DORVETRO*'");
            Assert.Equal(0, code);
            Assert.False(machine.KeyExists(Uninstall + A));
            Assert.False(machine.KeyExists(UserData + @"Products\" + CCompressed));
            Assert.True(machine.KeyExists(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\OtherTool"));
            // One backup zip is written per cleaned product, so A and C give two.
            Assert.Equal(2, Directory.GetFiles(machine.Root, "InstallerCleaner_Backup_*.zip").Length);
        }
    }
}
