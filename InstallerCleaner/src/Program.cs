/*
 * Removes the registry entries and Package Cache folders that Windows Installer keeps for an
 * installed product, and can put them back from a backup zip. Main picks one product (by code,
 * from an interactive list, or every listed product in silent mode) and turns each product code
 * into the compressed form the Installer uses for key names. The Find methods gather candidate
 * registry keys and folders, and DeleteKey and DeleteFileOrDirectory back each one up into a zip
 * before removing it. The backup state lives in three static fields that Main opens before a
 * product's deletions and closes after them, and the delete helpers only write to the zip while
 * those fields are set. RevertFromZip reads that zip back, importing its .reg entries through
 * reg.exe and then copying its files to their original paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace InstallerCleaner
{
    /// <summary>
    /// All state is static, so the backup fields are shared by every helper and hold at most one
    /// open archive at a time.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Output file of the current product's backup zip; it is open only between Main's backup
        /// setup and its finalize block.
        /// </summary>
        private static FileStream BackupStream;
        /// <summary>
        /// Zip written in Create mode over BackupStream; DeleteKey and AddFileToBackup add entries
        /// to it only while BackupEnabled is true.
        /// </summary>
        private static ZipArchive BackupArchive;
        /// <summary>
        /// Set only when deletions will really run, so dry runs and finished products never write
        /// backup entries.
        /// </summary>
        private static bool BackupEnabled;

        /// <summary>
        /// Returns 0 on success, on help and after a silent dry-run listing, and 1 on bad
        /// arguments, no selection, a failed revert or an exception during cleanup.
        /// </summary>
        private static int Main(string[] args)
        {
            // Only Major, Minor and Build are printed, so a Revision number is left out of the
            // banner.
            var asmVersion = typeof(Program).Assembly.GetName().Version;
            Console.WriteLine($"DORVETRO Installer Cleaner {asmVersion.Major}.{asmVersion.Minor}.{asmVersion.Build}");

            // Help is shown when there are no arguments at all or when any argument is one of the
            // help flags, wherever it appears.
            var showHelp = args.Length == 0 ||
                           args.Contains("-h") ||
                           args.Contains("--help") ||
                           args.Contains("/h") ||
                           args.Contains("/?") ||
                           args.Contains("-?");

            if (showHelp)
            {
                Console.WriteLine("Usage: InstallerCleaner.exe -ProductCode {ProductCode} [-ShowOnly]");
                Console.WriteLine("       InstallerCleaner.exe -Products {pattern} [-ShowOnly]");
                Console.WriteLine("       InstallerCleaner.exe -Revert {BackupZip}");
                Console.WriteLine();
                Console.WriteLine("Options:");
                WriteWrappedOption("-ProductCode {code}", "Specify the product code (GUID) of the installed product to clean. If not provided, an interactive chooser will be shown.");
                WriteWrappedOption("-Products {pattern}", "Optional wildcard pattern to filter products in the interactive chooser (applies to DisplayName and ProductCode). E.g. \"*DORVETRO*\" or \"{GUID}\"");
                WriteWrappedOption("-ShowOnly", "Show candidates that would be deleted without actually deleting (dry run).");
                WriteWrappedOption("-Revert {backupZip-path}", "Revert a previous cleanup by providing the backup zip created during cleanup.");
                WriteWrappedOption("-Silent", "Suppress prompting for confirmation before deletion (use with caution).");
                return 0;
            }

            // A list is used so IndexOf can find the value that follows a flag.
            var argsList = args.ToList();

            // Revert path takes precedence
            var revertArg = argsList.FirstOrDefault(x => x.Equals("-revert", StringComparison.OrdinalIgnoreCase) || x.Equals("/revert", StringComparison.OrdinalIgnoreCase));
            // Revert is matched case-insensitively and ignores every other argument, including
            // -ShowOnly.
            if (revertArg != null)
            {
                int idx = argsList.IndexOf(revertArg);
                // The zip path is the token right after -Revert; no check is made that it is not
                // another flag.
                if (idx + 1 >= argsList.Count)
                {
                    Console.WriteLine("ERROR: -Revert requires a zip path.");
                    return 1;
                }
                var zipPath = argsList[idx + 1];
                return RevertFromZip(zipPath) ? 0 : 1;
            }

            // GetArgValue returns null when the flag is missing or followed by another flag, so
            // "-ProductCode -ShowOnly" acts like no code.
            var productCode = GetArgValue(argsList, "productcode");
            var productsArg = GetArgValue(argsList, "products");
            var showOnly = GetArgBool(argsList, "showonly");
            var silent = GetArgBool(argsList, "silent");

            // Determine product list to operate on
            var productsToProcess = new List<ProductInfo>();

            // Two cases lead here: an interactive run, or any run with an explicit ProductCode,
            // which then is the only product processed, silent or not.
            if (!silent || !string.IsNullOrEmpty(productCode))
            {
                // Interactive mode: if productCode not provided, allow user to choose (with optional filter);
                // a given ProductCode is the one product to process, silent or not
                if (string.IsNullOrEmpty(productCode))
                {
                    // pass filter (may be null)
                    productCode = ChooseProductInteractive(productsArg);
                    if (string.IsNullOrEmpty(productCode))
                    {
                        Console.WriteLine("No product selected. Exiting.");
                        return 1;
                    }
                }
                // Only ProductCode is filled; the display fields stay null because this path does
                // not look the product up.
                productsToProcess.Add(new ProductInfo { ProductCode = productCode });
            }
            else
            {
                // Silent mode without a ProductCode: enumerate ALL installed products and do not prompt.
                // Apply filter if provided so you can show only matching items:
                productsToProcess = ListInstalledProducts(productsArg);

                // In silent mode with no code every matching product would be cleaned, so a dry
                // run here lists the set and stops before any scan.
                if (showOnly)
                {
                    // If showonly and silent, print the products that would be processed (filtered) and exit.
                    Console.WriteLine("Silent mode with ShowOnly enabled. Listing products matching filter:");
                    foreach (var p in productsToProcess)
                    {
                        Console.WriteLine($"ProductCode: {p.ProductCode}, DisplayName: {p.DisplayName}, DisplayVersion: {p.DisplayVersion}");
                    }
                    return 0;
                }
            }

            try
            {
                // An exception thrown for one product (for example from CompressGuid) leaves the
                // loop, so later products in the list are not processed.
                foreach (var product in productsToProcess)
                {
                    Console.WriteLine("ProductCode: " + product.ProductCode);
                    Console.WriteLine("Mode: " + (showOnly ? "ShowOnly (dry run)" : "Execute"));
                    Console.WriteLine();

                    // Throws ArgumentException unless the code has 32 hex characters after braces
                    // and dashes are removed, which ends the run through the outer catch.
                    var compressedGuid = CompressGuid(product.ProductCode);

                    Console.WriteLine("Compressed GUID: " + compressedGuid);
                    Console.WriteLine();

                    // Create backup only if we're executing (not ShowOnly)
                    string backupPath = null;
                    if (!showOnly)
                    {
                        // Seconds are the finest unit in the name, and FileMode.Create below
                        // replaces any zip with the same name.
                        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        // Uses the first eight characters of the lowercase, dash-free code, e.g.
                        // "{12345678-9ABC-...}" gives "12345678" and a file name like
                        // InstallerCleaner_Backup_12345678_<timestamp>.zip in the working
                        // directory.
                        var guidSafe = NormalizeGuid(product.ProductCode).Substring(0, Math.Min(8, NormalizeGuid(product.ProductCode).Length));
                        var backupFile = $"InstallerCleaner_Backup_{guidSafe}_{timestamp}.zip";
                        backupPath = Path.Combine(Directory.GetCurrentDirectory(), backupFile);

                        // create archive and keep it open for the duration of cleanup (both registry & file removals)
                        BackupStream = new FileStream(backupPath, FileMode.Create, FileAccess.ReadWrite);
                        // leaveOpen is false, so disposing the archive also closes BackupStream,
                        // and the central directory is only written at that dispose.
                        BackupArchive = new ZipArchive(BackupStream, ZipArchiveMode.Create, false);
                        BackupEnabled = true;
                        Console.WriteLine("Backup will be created: " + backupPath);
                    }
                    else
                    {
                        BackupEnabled = false;
                    }

                    // Registry candidates
                    var registryCandidates = FindRegistryCandidates(product.ProductCode, compressedGuid);

                    // Candidates are all printed before any deletion so the full list shows even
                    // if a later delete fails.
                    if (registryCandidates.Count == 0)
                    {
                        Console.WriteLine("No matching registry entries found.");
                    }
                    else
                    {
                        Console.WriteLine("Registry candidates:");
                        foreach (var candidate in registryCandidates)
                            Console.WriteLine("  " + candidate);

                        // Each key is backed up and deleted one by one; a key already removed with
                        // an earlier parent tree is reported as NOT FOUND.
                        foreach (var candidate in registryCandidates)
                            DeleteKey(candidate, showOnly);
                    }

                    // Package Cache candidates
                    var packageCacheCandidates = FindPackageCacheCandidates(product.ProductCode, compressedGuid);

                    if (packageCacheCandidates.Count == 0)
                    {
                        Console.WriteLine("No Package Cache candidates found.");
                    }
                    else
                    {
                        Console.WriteLine("Package Cache candidates:");
                        foreach (var candidate in packageCacheCandidates)
                        {
                            Console.WriteLine("  " + candidate);
                        }

                        // Folder removal runs after the registry pass and adds its file entries to
                        // the same zip.
                        foreach (var candidate in packageCacheCandidates)
                        {
                            DeleteFileOrDirectory(candidate, showOnly);
                        }
                    }

                    // Close/Finish backup archive if it was enabled
                    if (BackupEnabled && BackupArchive != null)
                    {
                        try
                        {
                            // Disposing the archive writes the zip's central directory; until then
                            // the file on disk cannot be opened as a zip.
                            BackupArchive.Dispose();
                            // The stream was already closed by the archive dispose; this second
                            // dispose has no further effect.
                            BackupStream.Dispose();
                            Console.WriteLine("Backup archive created. " + backupPath);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("ERROR finalizing backup: " + ex.Message);
                        }
                        finally
                        {
                            // Clearing the flag and nulling both fields here leaves the outer
                            // finally nothing to do on the normal path.
                            BackupEnabled = false;
                            // ensure nulls
                            if (BackupArchive != null) { try { BackupArchive.Dispose(); } catch { } BackupArchive = null; }
                            if (BackupStream != null) { try { BackupStream.Dispose(); } catch { } BackupStream = null; }
                        }
                    }
                }

                Console.WriteLine("\nDone.");
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
            finally
            {
                // ensure archive closed in case of unexpected flow
                if (BackupArchive != null)
                {
                    // Only reached with a live archive when an exception left the loop
                    // mid-product, which can leave a zip without a central directory.
                    try { BackupArchive.Dispose(); } catch { }
                    BackupArchive = null;
                }
                if (BackupStream != null)
                {
                    try { BackupStream.Dispose(); } catch { }
                    BackupStream = null;
                }
            }
        }

        // ---------- Revert ----------
        private static bool RevertFromZip(string zipPath)
        {
            // Registry keys are restored before files, each .reg entry being imported as soon as
            // it is extracted; the temp folder is removed on every exit after it is created.
            if (!File.Exists(zipPath))
            {
                Console.WriteLine("ERROR: Backup zip not found: " + zipPath);
                return false;
            }

            // reg import writes under HKEY_LOCAL_MACHINE, so the process must run in the
            // Administrators role, which IsAdmin checks.
            if (!IsAdmin())
            {
                Console.WriteLine("ERROR: Revert must be run as Administrator.");
                return false;
            }

            Console.WriteLine("Reverting from " + zipPath + " ...");
            // A fresh GUID folder name keeps extracted .reg files from mixing with those of an
            // earlier or parallel revert.
            var extractDir = Path.Combine(Path.GetTempPath(), "InstallerCleaner_Revert_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(extractDir);

            try
            {
                // The zip is only read; ExtractToFile creates new files outside the archive.
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    // Restore registry .reg files first
                    var regEntries = archive.Entries.Where(e => e.FullName.StartsWith("registry/", StringComparison.OrdinalIgnoreCase)).ToList();
                    var tempRegDir = Path.Combine(extractDir, "registry");
                    Directory.CreateDirectory(tempRegDir);

                    foreach (var entry in regEntries)
                    {
                        // Registry entry names contain no further slashes because
                        // MakeSafeEntryName turns backslashes into underscores, so GetFileName
                        // keeps the whole name.
                        var outPath = Path.Combine(tempRegDir, Path.GetFileName(entry.FullName));
                        entry.ExtractToFile(outPath, true);
                        Console.WriteLine("Extracted reg: " + outPath);

                        // import via reg.exe
                        var psi = new System.Diagnostics.ProcessStartInfo("reg.exe", $"import \"{outPath}\"")
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        // The exit code is printed but a failed import does not stop the revert or
                        // change its result.
                        var p = System.Diagnostics.Process.Start(psi);
                        p.WaitForExit();
                        Console.WriteLine($"reg import exit code: {p.ExitCode} for {outPath}");
                    }

                    // Restore files
                    var fileEntries = archive.Entries.Where(e => e.FullName.StartsWith("files/")).ToList();
                    // This prefix test is case-sensitive, unlike the registry one; AddFileToBackup
                    // always writes the lowercase "files/" prefix.
                    foreach (var entry in fileEntries)
                    {
                        // entries are stored as files/{driveLetter}/{absolute-path-after-root}
                        var parts = entry.FullName.Split(new[] { '/' }, 3);
                        // Splitting into at most three parts keeps the rest of the path whole,
                        // e.g. "files/C/Program Files/App/x.msi" gives "files", "C" and "Program
                        // Files/App/x.msi".
                        if (parts.Length < 3) continue;
                        var driveLetter = parts[1].TrimEnd(':'); // e.g. "C"
                        var relative = parts[2].Replace('/', Path.DirectorySeparatorChar);
                        var targetRoot = driveLetter + ":\\";
                        // Continuing that example, the target is C:\Program Files\App\x.msi.
                        var targetPath = Path.Combine(targetRoot, relative);
                        var targetDir = Path.GetDirectoryName(targetPath);
                        if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
                        // Existing files at the target are overwritten because the overwrite flag
                        // is true.
                        entry.ExtractToFile(targetPath, true);
                        Console.WriteLine("Restored file: " + targetPath);
                    }
                }

                Console.WriteLine("Revert completed.");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR during revert: " + ex.Message);
                return false;
            }
            finally
            {
                try { Directory.Delete(extractDir, true); } catch { }
            }
        }

        // ---------- Helper: enumerate installed products ----------
        private static string ChooseProductInteractive(string filterPattern)
        {
            // Returns the chosen product code, or null when nothing is listed, the input is blank,
            // not a number, or outside 1..count.
            var results = ListInstalledProducts(filterPattern);

            if (results.Count == 0)
            {
                Console.WriteLine("No installed products discovered in ARP uninstall registry (matching filter).");
                return null;
            }

            Console.WriteLine("Installed products:");
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                // Numbers are shown from 1 with two digits (01, 02, ...) and mapped back by
                // subtracting one below.
                Console.WriteLine($"{i + 1:00}. {r.DisplayName} {r.DisplayVersion} [{r.ProductCode}]");
            }

            Console.WriteLine();
            Console.Write("Select product index (empty to cancel): ");
            var selection = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(selection))
                return null;

            if (!int.TryParse(selection.Trim(), out var idx) || idx < 1 || idx > results.Count)
            {
                Console.WriteLine("Invalid selection.");
                return null;
            }

            return results[idx - 1].ProductCode;
        }

        // ProductInfo data holder
        private struct ProductInfo
        {
            /// <summary>
            /// Comes from the uninstall entry or InstallProperties key; may be empty for
            /// Installer-only entries that only have a version.
            /// </summary>
            public string DisplayName;
            public string DisplayVersion;
            /// <summary>
            /// Braced uppercase when it comes from ListInstalledProducts, but it keeps the user's
            /// form when set from the -ProductCode argument.
            /// </summary>
            public string ProductCode;
        }

        /// <summary>
        /// Builds the product list from both uninstall roots, then from Installer UserData, dedupes
        /// by code and sorts by display name; unreadable keys are skipped quietly.
        /// </summary>
        private static List<ProductInfo> ListInstalledProducts(string filterPattern)
        {
            var results = new List<ProductInfo>();

            // The second root is the 32-bit application view of the uninstall list on 64-bit
            // Windows.
            var roots = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var root in roots)
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(root, false))
                    {
                        if (key == null) continue;

                        foreach (var sub in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (var sk = key.OpenSubKey(sub))
                                {
                                    if (sk == null) continue;

                                    var display = Convert.ToString(sk.GetValue("DisplayName", "")).Trim();
                                    // Uninstall entries without a display name are skipped.
                                    if (string.IsNullOrEmpty(display)) continue; // only entries with a DisplayName

                                    var displayVersion = Convert.ToString(sk.GetValue("DisplayVersion", "")).Trim();

                                    // get product code: either the subkey itself (if GUID like) or ProductCode/"ProductID" value
                                    string productCode = null;
                                    // A GUID-like subkey name is taken as the code; other entries
                                    // need a ProductCode or ProductID value.
                                    if (IsGuidLike(sub))
                                    {
                                        productCode = sub;
                                    }
                                    else
                                    {
                                        // some ARP keys store ProductCode under value "ProductCode" or "ProductID"
                                        productCode = (sk.GetValue("ProductCode", null) ?? sk.GetValue("ProductID", null))?.ToString();
                                    }

                                    if (string.IsNullOrEmpty(productCode)) continue;

                                    // Normalize product code to braces & uppercase if GUID-like
                                    productCode = NormalizeProductCode(productCode);
                                    if (string.IsNullOrEmpty(productCode)) continue;

                                    // Apply filter if present (match against display name, product code, or display version)
                                    if (!string.IsNullOrEmpty(filterPattern))
                                    {
                                        // The product is kept if any one of name, code or version
                                        // matches the pattern.
                                        if (!MatchesWildcard(display, filterPattern)
                                            && !MatchesWildcard(productCode, filterPattern)
                                            && !MatchesWildcard(displayVersion, filterPattern))
                                        {
                                            continue;
                                        }
                                    }

                                    // If this product code already exists (dedupe by normalized GUID) skip
                                    if (!results.Any(r => string.Equals(NormalizeGuid(r.ProductCode), NormalizeGuid(productCode), StringComparison.OrdinalIgnoreCase)))
                                        results.Add(new ProductInfo { DisplayName = display, DisplayVersion = displayVersion, ProductCode = productCode });
                                }
                            }
                            catch
                            {
                                // ignore unreadable subkeys
                            }
                        }
                    }
                }
                catch
                {
                    // ignore read errors
                }
            }

            // --- Also enumerate Windows Installer UserData products (covers installers that register here)
            AddWindowsInstallerProducts(results, filterPattern);

            // sort by DisplayName for nicer UI
            return results.OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Adds products known only under Installer UserData\&lt;user&gt;\Products, whose key names
        /// are compressed GUIDs, to the shared list.
        /// </summary>
        private static void AddWindowsInstallerProducts(List<ProductInfo> results, string filterPattern)
        {
            var installerUserData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
            // One try surrounds the whole walk, so the first exception stops the scan but keeps
            // the products already added.
            try
            {
                using (var ud = Registry.LocalMachine.OpenSubKey(installerUserData, false))
                {
                    if (ud == null) return;
                    foreach (var user in ud.GetSubKeyNames())
                    {
                        var productsRoot = installerUserData + "\\" + user + "\\Products";
                        using (var prods = Registry.LocalMachine.OpenSubKey(productsRoot, false))
                        {
                            if (prods == null) continue;
                            foreach (var compressed in prods.GetSubKeyNames())
                            {
                                var installPropsPath = productsRoot + "\\" + compressed + "\\InstallProperties";
                                using (var iprop = Registry.LocalMachine.OpenSubKey(installPropsPath, false))
                                {
                                    if (iprop == null) continue;
                                    var rawName = Convert.ToString(iprop.GetValue("DisplayName", "")).Trim();
                                    var rawVersion = Convert.ToString(iprop.GetValue("DisplayVersion", "")).Trim();

                                    // only consider entries with a DisplayName or DisplayVersion
                                    if (string.IsNullOrEmpty(rawName) && string.IsNullOrEmpty(rawVersion)) continue;

                                    // compressed guid => decompress to get product code braces form
                                    var productCode = DecompressGuid(compressed);
                                    if (string.IsNullOrEmpty(productCode)) continue;

                                    // Filter if needed (match display name, version, raw guid or compressed key)
                                    if (!string.IsNullOrEmpty(filterPattern))
                                    {
                                        // The compressed key name is matched too, so a pattern can
                                        // also select by the form that appears in registry paths.
                                        if (!MatchesWildcard(rawName, filterPattern)
                                            && !MatchesWildcard(rawVersion, filterPattern)
                                            && !MatchesWildcard(productCode, filterPattern)
                                            && !MatchesWildcard(compressed, filterPattern))
                                        {
                                            continue;
                                        }
                                    }

                                    // dedupe by normalized product code
                                    if (!results.Any(r => string.Equals(NormalizeGuid(r.ProductCode), NormalizeGuid(productCode), StringComparison.OrdinalIgnoreCase)))
                                    {
                                        // The code is in braced uppercase form, so it compares
                                        // equal after NormalizeGuid to one already taken from an
                                        // uninstall entry.
                                        results.Add(new ProductInfo { DisplayName = rawName, DisplayVersion = rawVersion, ProductCode = productCode });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR scanning Windows Installer products: " + ex.Message);
            }
        }

        /// <summary>
        /// Inverse of CompressGuid: "87654321CBA90FED21436587A9CBED0F" turns back into
        /// "{12345678-9ABC-DEF0-1234-56789ABCDEF0}".
        /// </summary>
        private static string DecompressGuid(string compressed)
        {
            if (string.IsNullOrWhiteSpace(compressed)) return null;
            compressed = compressed.Trim().ToUpperInvariant();
            // Any other length returns null, which also keeps ReversePairsOnly from reading past
            // an odd-length slice.
            if (compressed.Length != 32) return null;

            // compressed layout: reversed-segments + pair-reversed last 16 chars
            var part1 = ReverseString(compressed.Substring(0, 8));   // 8-hex
            var part2 = ReverseString(compressed.Substring(8, 4));   // 4-hex
            var part3 = ReverseString(compressed.Substring(12, 4));  // 4-hex
            // The last 16 characters are split 4 + 12 only to place the fourth dash; pair-swapping
            // each part gives the same result as swapping all 16 at once.
            var part4 = ReversePairsOnly(compressed.Substring(16, 4)); // 4-hex: pair-reversed
            var part5 = ReversePairsOnly(compressed.Substring(20, 12));// 12-hex: pair-reversed

            var guid = $"{part1}-{part2}-{part3}-{part4}-{part5}";
            return "{" + guid + "}";
        }

        // ---------- End helpers ----------

        private static bool MatchesWildcard(string text, string pattern)
        {
            // An empty pattern matches everything; otherwise an empty text never matches.
            if (string.IsNullOrEmpty(pattern)) return true;
            if (string.IsNullOrEmpty(text)) return false;

            // Only '*' is a wildcard: after Escape it reads "\*" and becomes ".*", so "*tool*"
            // gives "^.*tool.*$"; '?' stays a literal character.
            string regexPattern = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            // IgnoreCase makes "*TOOL*" and "*tool*" select the same products.
            return Regex.IsMatch(text, regexPattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Accepts 32 hex digits or a 36-character form of hex and dashes, with or without braces;
        /// the dash positions are not checked.
        /// </summary>
        private static bool IsGuidLike(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            s = s.Trim();
            // allow braces and dash-only forms
            var trimmed = s.Trim('{', '}');
            if (trimmed.Length == 32 || trimmed.Length == 36)
            {
                // Dashes are allowed anywhere, so a 36-character string of dashes passes here and
                // is rejected later by NormalizeProductCode.
                return trimmed.All(c => Uri.IsHexDigit(c) || c == '-');
            }
            return false;
        }

        /// <summary>
        /// Returns the braced uppercase dashed form, e.g. "12345678-9abc-def0-1234-56789abcdef0"
        /// gives "{12345678-9ABC-DEF0-1234-56789ABCDEF0}", or null when the input is not GUID-like.
        /// </summary>
        private static string NormalizeProductCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            code = code.Trim();
            if (IsGuidLike(code))
            {
                // ensure braces and dashes and uppercase
                var t = code.Trim('{', '}').Replace("-", "");
                // After removing dashes exactly 32 characters must remain, which turns away
                // 36-character inputs with too many dashes.
                if (t.Length != 32) return null;
                var s = t.Substring(0, 8) + "-" + t.Substring(8, 4) + "-" + t.Substring(12, 4) + "-" + t.Substring(16, 4) + "-" + t.Substring(20, 12);
                return "{" + s.ToUpperInvariant() + "}";
            }
            return null;
        }

        // ---------- Registry candidate selection ----------
        private static List<string> FindRegistryCandidates(string productCode, string compressedGuid)
        {
            // Collects HKLM key paths to delete, each relative to HKLM, deduped
            // case-insensitively; a scan error is printed and the paths found so far are still
            // returned.
            var results = new List<string>();

            var managedRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
            var classesInstaller = @"SOFTWARE\Classes\Installer";

            try
            {
                // HKLM Installer UserData: look under each user's "Products" and "Features" and "Components" for our compressed guid
                using (var root = Registry.LocalMachine.OpenSubKey(managedRoot, false))
                {
                    // UserData has one subkey per user SID, and each may hold this product's
                    // Products and Features entries.
                    if (root != null)
                    {
                        foreach (var user in root.GetSubKeyNames())
                        {
                            var userBase = managedRoot + "\\" + user;

                            // AddIfExists only adds keys that can be opened now, so absent keys
                            // never reach DeleteKey.
                            AddIfExists(results, userBase + "\\Products\\" + compressedGuid);
                            AddIfExists(results, userBase + "\\Features\\" + compressedGuid);

                            // components: delete component keys that reference this compressed guid
                            AddComponentKeysReferencingProduct(results, userBase + "\\Components", compressedGuid);
                        }
                    }
                }

                // These per-machine Installer keys are named with the compressed GUID, not the
                // braced one.
                AddIfExists(results, classesInstaller + "\\Products\\" + compressedGuid);
                AddIfExists(results, classesInstaller + "\\Features\\" + compressedGuid);

                // UpgradeCodes referencing this product
                AddUpgradeCodeKeysReferencingProduct(results, classesInstaller + "\\UpgradeCodes", compressedGuid);

                // Dependencies: delete keys under Dependencies that reference this guid
                AddDependencyKeysReferencingGuid(results, productCode);

                // Additional ARP check — explicitly include the uninstall GUID key(s) where this productCode exists
                // (this will remove leftover ARP uninstall entries that point to the same GUID)
                AddIfExists(results, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode);
                AddIfExists(results, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR scanning registry candidates: " + ex.Message);
            }

            // Distinct matters because the same component or dependency path can be reached more
            // than once.
            return results.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static void AddIfExists(List<string> results, string path)
        {
            if (KeyExists(Registry.LocalMachine, path))
                results.Add(path);
        }

        /// <summary>
        /// Walks every component under one user's Components key; a component that cannot be read
        /// is skipped without stopping the others.
        /// </summary>
        private static void AddComponentKeysReferencingProduct(List<string> results, string componentsRoot, string compressedGuid)
        {
            try
            {
                using (var compRoot = Registry.LocalMachine.OpenSubKey(componentsRoot, false))
                {
                    if (compRoot == null) return;
                    foreach (var comp in compRoot.GetSubKeyNames())
                    {
                        var compPath = componentsRoot + "\\" + comp;
                        try
                        {
                            using (var compKey = Registry.LocalMachine.OpenSubKey(compPath, false))
                            {
                                if (compKey == null) continue;

                                // If any *value name* is exactly the compressed GUID, then this component is owned by our product
                                foreach (var vn in compKey.GetValueNames())
                                {
                                    // Only value names are compared; the values' data is not read.
                                    if (vn.Equals(compressedGuid, StringComparison.OrdinalIgnoreCase))
                                    {
                                        results.Add(compPath);
                                        // One match is enough, so the loop stops and the path is
                                        // added once.
                                        break;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // skip unreadable comp keys
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR scanning component keys: " + ex.Message);
            }
        }

        /// <summary>
        /// Same walk as for components, applied to UpgradeCodes subkeys.
        /// </summary>
        private static void AddUpgradeCodeKeysReferencingProduct(List<string> results, string upgradeCodesRoot, string compressedGuid)
        {
            try
            {
                using (var ucRoot = Registry.LocalMachine.OpenSubKey(upgradeCodesRoot, false))
                {
                    if (ucRoot == null) return;
                    foreach (var uc in ucRoot.GetSubKeyNames())
                    {
                        var ucPath = upgradeCodesRoot + "\\" + uc;
                        try
                        {
                            using (var ucKey = Registry.LocalMachine.OpenSubKey(ucPath, false))
                            {
                                if (ucKey == null) continue;

                                // UpgradeCodes typically have values whose *names* are compressed product GUIDs
                                foreach (var vn in ucKey.GetValueNames())
                                {
                                    if (vn.Equals(compressedGuid, StringComparison.OrdinalIgnoreCase))
                                    {
                                        results.Add(ucPath);
                                        break;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // skip unreadable
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR scanning upgrade-code keys: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds either a whole dependency provider key named after the product code, or just this
        /// product's entry under another provider's Dependents.
        /// </summary>
        private static void AddDependencyKeysReferencingGuid(List<string> results, string guid)
        {
            var deps = @"SOFTWARE\Classes\Installer\Dependencies";
            // The GUID must be in the same braced form as the key names for the comparisons below
            // to match.
            var trimmed = guid.Trim();
            try
            {
                using (var depRoot = Registry.LocalMachine.OpenSubKey(deps, false))
                {
                    if (depRoot == null) return;
                    foreach (var sub in depRoot.GetSubKeyNames())
                    {
                        var subPath = deps + "\\" + sub;
                        // If the dependency subkey is named with this GUID (or starts with it), include it
                        if (sub.Equals(trimmed, StringComparison.OrdinalIgnoreCase) || sub.StartsWith(trimmed + "_", StringComparison.OrdinalIgnoreCase))
                        {
                            results.Add(subPath);
                        }
                        else
                        {
                            // Also check if Dependents subkey contains it; only that dependent entry is ours
                            var depPath = subPath + "\\Dependents\\" + trimmed;
                            if (KeyExists(Registry.LocalMachine, depPath))
                            {
                                results.Add(depPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR scanning dependency keys: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false both when the key is missing and when opening it throws, for example on
        /// access denied.
        /// </summary>
        private static bool KeyExists(RegistryKey hive, string fullPath)
        {
            try
            {
                using (var rk = hive.OpenSubKey(fullPath, false))
                {
                    return rk != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Backs up a key tree into the zip and only then deletes it; a failed backup keeps the
        /// key, and any error is printed rather than thrown.
        /// </summary>
        private static void DeleteKey(string path, bool showOnly)
        {
            using (var hive = Registry.LocalMachine)
            {
                try
                {
                    // The key is reopened here because it may have been removed with an earlier
                    // parent tree since the scan.
                    using (RegistryKey rk = hive.OpenSubKey(path))
                    {
                        if (rk != null)
                        {
                            Console.WriteLine("FOUND: HKLM\\" + path);

                            if (!showOnly)
                            {
                                // If backup enabled, export full key tree to .reg text, write into zip
                                if (BackupEnabled && BackupArchive != null)
                                {
                                    try
                                    {
                                        // A null export turns into an exception so the catch below
                                        // returns before DeleteSubKeyTree.
                                        string regText = ExportRegistryKeyToReg(path) ?? throw new IOException("the key could not be exported");
                                        if (!string.IsNullOrEmpty(regText))
                                        {
                                            // For example "SOFTWARE\Classes\Installer\Products\X"
                                            // is stored as
                                            // "registry/SOFTWARE_Classes_Installer_Products_X.reg".
                                            var entryName = "registry/" + MakeSafeEntryName(path) + ".reg";
                                            var entry = BackupArchive.CreateEntry(entryName, CompressionLevel.Optimal);
                                            // Written as UTF-16 text, the encoding reg.exe expects
                                            // for files with the version 5.00 header.
                                            using (var stream = entry.Open())
                                            using (var writer = new StreamWriter(stream, Encoding.Unicode))
                                            {
                                                writer.Write(regText);
                                            }
                                            Console.WriteLine("BACKED UP: " + entryName);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine("ERROR backing up registry key: " + ex.Message);
                                        return; // no backup, so the key stays
                                    }
                                }

                                try
                                {
                                    // Removes the key with all its subkeys; this runs only after a
                                    // backup entry was written when backup is on.
                                    hive.DeleteSubKeyTree(path);
                                    Console.WriteLine("DELETED: HKLM\\" + path);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("ERROR deleting HKLM\\" + path + ": " + ex.Message);
                                }
                            }
                            else
                            {
                                Console.WriteLine("DRY RUN - would delete HKLM\\" + path);
                            }
                        }
                        else
                        {
                            Console.WriteLine("NOT FOUND: HKLM\\" + path);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR accessing HKLM\\" + path + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Turns a registry path into a flat zip entry name; distinct paths that differ only by
        /// these characters give the same name.
        /// </summary>
        private static string MakeSafeEntryName(string regPath)
        {
            // convert backslashes, colons and spaces to underscores and remove leading underscores
            var name = regPath.Replace('\\', '_').Replace(':', '_').Replace(' ', '_');
            while (name.StartsWith("_")) name = name.Substring(1);
            // The loop above strips any number of leading underscores, e.g. "\\A B" becomes "A_B".
            return name;
        }

        // Export a registry key tree to .reg (text). fullSubKeyPath is the path under HKLM, e.g. "SOFTWARE\\..."
        private static string ExportRegistryKeyToReg(string fullSubKeyPath)
        {
            // The text has the header, a blank line, then one block per key; null is returned on
            // any export error so the caller keeps the key.
            var sb = new StringBuilder();
            sb.AppendLine("Windows Registry Editor Version 5.00");
            sb.AppendLine();

            try
            {
                ExportRegRecursive(Registry.LocalMachine, fullSubKeyPath, sb);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR exporting registry key: " + ex.Message);
                return null;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Writes the key, then its subkeys depth-first, so each parent block comes before its
        /// children in the .reg text.
        /// </summary>
        private static void ExportRegRecursive(RegistryKey hive, string subKeyPath, StringBuilder sb)
        {
            using (var rk = hive.OpenSubKey(subKeyPath, false))
            {
                // A key that vanished between listing and opening is left out rather than failing
                // the export.
                if (rk == null) return;

                // Write key heading
                var fullKeyPath = "HKEY_LOCAL_MACHINE\\" + subKeyPath;
                sb.AppendLine("[" + fullKeyPath + "]");

                // default value if present
                var defaultValue = rk.GetValue("", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (defaultValue != null)
                {
                    sb.AppendLine("@=" + FormatRegValue(defaultValue, rk.GetValueKind("")));
                }

                // write values
                foreach (var valName in rk.GetValueNames())
                {
                    // The default value shows in GetValueNames as the empty name and has already
                    // been written as "@=".
                    if (valName == "") continue;
                    var val = rk.GetValue(valName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    var kind = rk.GetValueKind(valName);
                    sb.AppendLine($"\"{EscapeRegString(valName)}\"={FormatRegValue(val, kind)}");
                }

                // The blank line closes this key's block before any child heading.
                sb.AppendLine();

                // recursively write subkeys
                foreach (var sub in rk.GetSubKeyNames())
                {
                    var childPath = subKeyPath + "\\" + sub;
                    ExportRegRecursive(hive, childPath, sb);
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled first so the escapes added for quotes are not doubled again.
        /// </summary>
        private static string EscapeRegString(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Produces the text after "=" in a .reg line; a null value is written as an empty string.
        /// </summary>
        private static string FormatRegValue(object val, RegistryValueKind kind)
        {
            if (val == null) return "\"\"";

            switch (kind)
            {
                case RegistryValueKind.String:
                    return "\"" + EscapeRegString(Convert.ToString(val)) + "\"";
                case RegistryValueKind.ExpandString:
                    // Expandable strings are stored as UTF-16 bytes with a trailing zero
                    // character, e.g. "%A%" gives hex(2):25,00,41,00,25,00,00,00.
                    return "hex(2):" + BytesToHex(Encoding.Unicode.GetBytes(Convert.ToString(val) + "\0"));
                case RegistryValueKind.DWord:
                    // The cast to uint makes negative values print as two's complement: -1 gives
                    // "dword:ffffffff" and 255 gives "dword:000000ff".
                    return "dword:{0:x8}".Replace("{0:x8}", ((uint)Convert.ToInt32(val)).ToString("x8"));
                case RegistryValueKind.QWord:
                    // BitConverter gives the bytes in machine order, which is little-endian on
                    // Windows, matching the hex(b) layout.
                    var qb = BitConverter.GetBytes(Convert.ToInt64(val));
                    return "hex(b):" + BytesToHex(qb);
                case RegistryValueKind.Binary:
                    var bytes = (byte[])val;
                    return "hex:" + BytesToHex(bytes);
                case RegistryValueKind.MultiString:
                    var arr = (string[])val;
                    // Each string ends in one zero character and the list in another, e.g.
                    // ["a","b"] gives "a\0b\0\0", written as hex(7):61,00,00,00,62,00,00,00,00,00.
                    var mulstr = string.Join("\0", arr) + "\0\0";
                    return "hex(7):" + BytesToHex(Encoding.Unicode.GetBytes(mulstr));
                default:
                    // fallback: try string
                    return "\"" + EscapeRegString(Convert.ToString(val)) + "\"";
            }
        }

        private static string BytesToHex(byte[] b)
        {
            // Lowercase two-digit bytes joined with commas, e.g. {0x0A, 0xFF} gives "0a,ff", all
            // on one line.
            return string.Join(",", b.Select(x => x.ToString("x2")));
        }
        // ---------- End Backup helpers ----------

        private static void DeleteFileOrDirectory(string path, bool showOnly)
        {
            // Deletes one Package Cache candidate after backing it up; a failed backup keeps the
            // path, and errors are printed rather than thrown.
            try
            {
                // Trailing separators are removed so the safety check and the exists checks see
                // one path form.
                string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // IsSafeToDelete returns false for drive roots and paths under the Windows folder.
                if (!IsSafeToDelete(fullPath))
                {
                    Console.WriteLine("SKIP (unsafe): " + fullPath);
                    return;
                }

                if (Directory.Exists(fullPath))
                {
                    Console.WriteLine("FOUND DIR: " + fullPath);

                    if (!showOnly)
                    {
                        // add all files under directory into archive (then delete)
                        if (BackupEnabled && BackupArchive != null)
                        {
                            try
                            {
                                // Only files are stored, so empty subfolders have no zip entry and
                                // are not recreated on revert.
                                var files = Directory.GetFiles(fullPath, "*", SearchOption.AllDirectories);
                                foreach (var f in files)
                                {
                                    AddFileToBackup(f);
                                }
                                // directory structure will be recreated on revert by storing each file path
                            }
                            catch (Exception ex)
                            {
                                // A failure partway through can leave some of this folder's files
                                // in the zip while the folder itself stays on disk.
                                Console.WriteLine("ERROR backing up directory contents: " + ex.Message);
                                return; // no full backup, so the directory stays
                            }
                        }

                        // retry deletion a couple times for locked files
                        int attempts = 0;
                        // Up to three tries: an IO or access error on the first try waits 250 ms,
                        // on the second 500 ms, and on the third falls through to the general
                        // catch.
                        while (attempts++ < 3)
                        {
                            try
                            {
                                Directory.Delete(fullPath, recursive: true);
                                Console.WriteLine("DELETED DIR: " + fullPath);
                                break;
                            }
                            catch (IOException) when (attempts < 3)
                            {
                                System.Threading.Thread.Sleep(250 * attempts);
                            }
                            catch (UnauthorizedAccessException) when (attempts < 3)
                            {
                                System.Threading.Thread.Sleep(250 * attempts);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("ERROR deleting dir " + fullPath + ": " + ex.Message);
                                break;
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("DRY RUN - would delete dir: " + fullPath);
                    }
                }
                else if (File.Exists(fullPath))
                {
                    Console.WriteLine("FOUND FILE: " + fullPath);

                    if (!showOnly)
                    {
                        if (BackupEnabled && BackupArchive != null)
                        {
                            try
                            {
                                // An exception here, for example a file open for writing by
                                // another process, returns before File.Delete.
                                AddFileToBackup(fullPath);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine("ERROR backing up file: " + ex.Message);
                                return; // no backup, so the file stays
                            }
                        }

                        try
                        {
                            File.Delete(fullPath);
                            Console.WriteLine("DELETED FILE: " + fullPath);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("ERROR deleting file " + fullPath + ": " + ex.Message);
                        }
                    }
                    else
                    {
                        Console.WriteLine("DRY RUN - would delete file: " + fullPath);
                    }
                }
                else
                {
                    Console.WriteLine("NOT FOUND: " + fullPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR handling path " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Copies one file into the zip under files/&lt;drive letter&gt;/&lt;path after the
        /// root&gt;, the layout RevertFromZip splits apart.
        /// </summary>
        private static void AddFileToBackup(string filePath)
        {
            // Returns quietly when no archive is open, so callers can call it whether or not
            // backup is on.
            if (!BackupEnabled || BackupArchive == null)
                return;

            // Preserve path after the drive root. For "C:\Program Files\Vendor\..." produce "files/C/Program Files/Vendor/..."
            var root = Path.GetPathRoot(filePath); // e.g. "C:\"
            var drive = string.IsNullOrEmpty(root) ? "_" : root.Substring(0, 1); // "C"
            // For "C:\Program Files\App\x.msi" the root is "C:\" and the rest is "Program
            // Files\App\x.msi".
            var relative = filePath.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar);
            // That example is stored as "files/C/Program Files/App/x.msi".
            var entryName = "files/" + drive + "/" + relative.Replace(Path.DirectorySeparatorChar, '/');

            var entry = BackupArchive.CreateEntry(entryName, CompressionLevel.Optimal);
            using (var entryStream = entry.Open())
            {
                // FileShare.Read lets other readers stay open but fails if another process holds
                // the file open for writing.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fs.CopyTo(entryStream);
                }
            }

            Console.WriteLine("BACKED UP FILE: " + entryName);
        }

        /// <summary>
        /// The result is false for empty paths, paths of three characters or less such as "C:\",
        /// and anything under the Windows folder; other paths pass.
        /// </summary>
        private static bool IsSafeToDelete(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return false;

            fullPath = fullPath.TrimEnd(Path.DirectorySeparatorChar);
            // Catches drive roots: after trimming, "C:\" becomes "C:" with length 2.
            if (fullPath.Length <= 3) return false;

            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // The last term already allows every path outside the Windows folder, so the three
            // folder tests do not change the result for other paths.
            bool allowed =
                IsSubPathOf(fullPath, programData) ||
                IsSubPathOf(fullPath, programFiles) ||
                (!string.IsNullOrEmpty(programFilesX86) && IsSubPathOf(fullPath, programFilesX86)) ||
                !IsSubPathOf(fullPath, windir);

            // Any path under the Windows folder is refused, even if an earlier test allowed it.
            if (IsSubPathOf(fullPath, windir) || fullPath.IndexOf(Path.GetPathRoot(fullPath), StringComparison.OrdinalIgnoreCase) == 0 && fullPath.Length <= 3)
                allowed = false;

            return allowed;
        }

        /// <summary>
        /// True when path equals basePath or lies below it; an empty base never contains anything.
        /// </summary>
        private static bool IsSubPathOf(string path, string basePath)
        {
            if (string.IsNullOrEmpty(basePath)) return false;

            // A trailing separator is added to both sides so "C:\Program Files2" is not treated as
            // under "C:\Program Files".
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        // ---------- Package Cache helpers ----------
        private static List<string> FindPackageCacheCandidates(string productCode, string compressedGuid)
        {
            // Collects top-level folders under %ProgramData%\Package Cache tied to the product by
            // folder name or by the name of an .msi inside.
            var results = new List<string>();

            var common = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            var packageCacheRoot = System.IO.Path.Combine(common, "Package Cache");

            if (!System.IO.Directory.Exists(packageCacheRoot))
                return results;

            // Holds the 32-character lowercase code without dashes or braces, e.g.
            // "123456789abcdef0123456789abcdef0".
            var guidUpper = NormalizeGuid(productCode);
            var compressedLower = compressedGuid.ToLowerInvariant();

            try
            {
                // Pattern 1: directories named "{GUID}*"
                string guidPattern = productCode.Trim('{', '}').Replace("-", "");
                string guidFormatted = guidPattern;
                // Only a 32-character code is re-dashed; any other input keeps its stripped form
                // in the pattern.
                if (guidPattern.Length == 32)
                {
                    guidFormatted = guidPattern.Substring(0, 8) + "-" + guidPattern.Substring(8, 4) + "-" +
                                    guidPattern.Substring(12, 4) + "-" + guidPattern.Substring(16, 4) + "-" + guidPattern.Substring(20, 12);
                }

                // Folders like "{12345678-9ABC-DEF0-1234-56789ABCDEF0}v1.0" match, since Windows
                // name matching ignores case.
                var searchPattern = "{" + guidFormatted + "}*";

                // Enumerate top-level directories that match common naming patterns
                try
                {
                    var dirs = System.IO.Directory.GetDirectories(packageCacheRoot, searchPattern, SearchOption.TopDirectoryOnly);
                    results.AddRange(dirs);
                }
                catch { /* ignore */ }

                // Also check compressed GUID name variants
                var compressedPattern = "*" + compressedLower + "*";
                try
                {
                    var dirs2 = System.IO.Directory.GetDirectories(packageCacheRoot, compressedPattern, SearchOption.TopDirectoryOnly);
                    results.AddRange(dirs2);
                }
                catch { /* ignore */ }

                // Some package cache folders are named by packageId + hash; check MSI names too
                try
                {
                    var allDirs = System.IO.Directory.GetDirectories(packageCacheRoot, "*", SearchOption.TopDirectoryOnly);
                    foreach (var d in allDirs)
                    {
                        // Folders already found by the first two patterns are not scanned again.
                        if (results.Contains(d, StringComparer.OrdinalIgnoreCase)) continue;
                        var name = System.IO.Path.GetFileName(d).ToLowerInvariant();
                        // match by normalized guid or compressed guid
                        if (name.Contains(guidUpper) || name.Contains(compressedLower))
                        {
                            results.Add(d);
                        }
                        else
                        {
                            // check MSI file names in the directory
                            try
                            {
                                // Only .msi files at the top of each folder are checked, not in
                                // subfolders.
                                var msiFiles = System.IO.Directory.GetFiles(d, "*.msi", SearchOption.TopDirectoryOnly);
                                foreach (var m in msiFiles)
                                {
                                    var mname = System.IO.Path.GetFileName(m).ToLowerInvariant();
                                    if (mname.Contains(guidUpper) || mname.Contains(compressedLower))
                                    {
                                        results.Add(d);
                                        // One matching file is enough to add the folder once.
                                        break;
                                    }
                                }
                            }
                            catch { /* ignore */ }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ERROR scanning package cache directories: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR scanning package cache: " + ex.Message);
            }

            // Dedup and return
            return results.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Gives the key used to compare codes across forms: "{12345678-9ABC-...}" and
        /// "12345678-9abc-..." both become "123456789abc...".
        /// </summary>
        private static string NormalizeGuid(string guid)
        {
            return guid.Trim('{', '}').Replace("-", "").ToLowerInvariant();
        }
        // ---------- End helpers ----------

        // ---------- Small helpers ----------
        private static bool IsAdmin()
        {
            // On a system with UAC, a process that is not elevated has a token that is not in the
            // Administrators role, so this returns false.
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Builds the Installer's compressed code: the first three groups reversed, the last 16
        /// characters swapped in pairs.
        /// </summary>
        private static string CompressGuid(string guid)
        {
            var cleaned = guid.Trim('{', '}').Replace("-", "").ToUpperInvariant();
            // Both braces and dashes are stripped, so "{...}" and bare forms give the same result.
            if (cleaned.Length != 32)
                throw new ArgumentException("Invalid GUID: " + guid);

            var part1 = ReverseString(cleaned.Substring(0, 8));
            var part2 = ReverseString(cleaned.Substring(8, 4));
            var part3 = ReverseString(cleaned.Substring(12, 4));
            // Worked example: {12345678-9ABC-DEF0-1234-56789ABCDEF0} gives 87654321 + CBA9 + 0FED
            // + 21436587A9CBED0F, i.e. "87654321CBA90FED21436587A9CBED0F".
            var part4 = ReversePairsOnly(cleaned.Substring(16, 16));

            return part1 + part2 + part3 + part4;
        }

        private static string ReverseString(string input)
        {
            return new string(input.Reverse().ToArray());
        }

        // Reverse only pairs (no overall reverse)
        private static string ReversePairsOnly(string input)
        {
            // Swaps the two characters of each pair in place, e.g. "1234" gives "2143"; the input
            // length must be even or input[i + 1] runs past the end.
            var sb = new StringBuilder();
            for (int i = 0; i < input.Length; i += 2)
            {
                sb.Append(input[i + 1]);
                sb.Append(input[i]);
            }
            return sb.ToString();
        }

        // (Kept for completeness)
        private static string ReversePairs(string input)
        {
            // Reverses the order of two-character pairs without swapping inside them, e.g. "ABCD"
            // gives "CDAB".
            var result = "";
            for (int i = 0; i < input.Length; i += 2)
            {
                result = input.Substring(i, 2) + result;
            }
            return result;
        }

        /// <summary>
        /// Returns the token after "-name" or "/name" (any case), or null when the flag is missing,
        /// last, or followed by a token starting with '-' or '/'.
        /// </summary>
        private static string GetArgValue(List<string> argsList, string arg)
        {
            string ret = null;
            // Only the first occurrence of the flag counts.
            string foundArg = argsList.Where(x => x.ToLower() == "-" + arg.ToLower() || x.ToLower() == "/" + arg.ToLower()).FirstOrDefault();
            if (foundArg != null)
            {
                int foundArgIndex = argsList.IndexOf(foundArg);
                if (foundArgIndex != -1 && foundArgIndex + 1 < argsList.Count)
                {
                    // A value that itself starts with '/' or '-' is refused, so such a path cannot
                    // be passed this way.
                    if (!argsList[foundArgIndex + 1].StartsWith("-") && !argsList[foundArgIndex + 1].StartsWith("/"))
                        ret = argsList[foundArgIndex + 1];
                }
            }
            return ret;
        }

        /// <summary>
        /// True when "-name" or "/name" appears anywhere, in any case; any following token is
        /// ignored.
        /// </summary>
        private static bool GetArgBool(List<string> argsList, string arg)
        {
            bool ret = false;
            string foundArg = argsList.Where(x => x.ToLower() == "-" + arg.ToLower() || x.ToLower() == "/" + arg.ToLower()).FirstOrDefault();
            if (foundArg != null) ret = true;
            return ret;
        }

        // ---------- Usage helpers (wrapped descriptions) ----------
        private static void WriteWrappedOption(string option, string description)
        {
            // Build label (option + padding) e.g. "    -ProductCode {code}                 : "
            string label = "    " + option.PadRight(30) + ": ";
            // The label is 4 spaces, the option padded to 30 and ": ", 36 characters in all, so
            // follow-on lines line up under the text.
            string indent = new string(' ', label.Length);

            // Determine console width (fallback to 120 if not available)
            int consoleWidth;
            try
            {
                // Reading the width throws when there is no console window, for example with
                // redirected output, so 120 is used then.
                consoleWidth = Console.WindowWidth;
            }
            catch
            {
                consoleWidth = 120;
            }
            // At least 20 characters of text fit per line however narrow the console.
            if (consoleWidth < label.Length + 20) consoleWidth = label.Length + 20;

            // With a 120-column console this leaves 84 characters of description per line.
            int maxLineLen = consoleWidth - label.Length; // available chars for description per line

            var words = description.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();
            bool first = true;

            // Lines fill greedily word by word; a single word longer than the limit still goes on
            // a line of its own.
            foreach (var word in words)
            {
                if (sb.Length == 0)
                {
                    sb.Append(word);
                    continue;
                }

                // The +1 counts the space that would join the word to the line.
                if (sb.Length + 1 + word.Length > maxLineLen)
                {
                    // Print current line and start a new one
                    if (first)
                    {
                        // Only the first printed line carries the label; later ones use the blank
                        // indent.
                        Console.WriteLine(label + sb.ToString());
                        first = false;
                    }
                    else
                    {
                        Console.WriteLine(indent + sb.ToString());
                    }
                    sb.Clear();
                    sb.Append(word);
                }
                else
                {
                    sb.Append(' ').Append(word);
                }
            }

            // Print remainder
            if (sb.Length > 0)
                Console.WriteLine((first ? label : indent) + sb.ToString());
        }
    }
}
