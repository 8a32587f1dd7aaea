// Stand-in for Windows' msiexec: "/uninstall {ProductCode} [/quiet] [/norestart] [/log <file>]"
// removes the product's ARP Uninstall key (64- and 32-bit) and writes what it did to the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Stubs
{
    internal static class MsiExec
    {
        const int ERROR_INVALID_COMMAND_LINE = 1639, ERROR_UNKNOWN_PRODUCT = 1605;

        public static int Run(string[] args)
        {
            var list = args.ToList();
            // Only /uninstall and /x are understood; msiexec's other actions, such as /i, return
            // 1639 here.
            var uninstall = list.FindIndex(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase) || a.Equals("/x", StringComparison.OrdinalIgnoreCase));
            var logIndex = list.FindIndex(a => a.StartsWith("/l", StringComparison.OrdinalIgnoreCase));
            var logFile = logIndex >= 0 && logIndex + 1 < list.Count ? list[logIndex + 1] : null;
            if (uninstall < 0 || uninstall + 1 >= list.Count)
            {
                Log(logFile, "Invalid command line; only /uninstall {ProductCode} is supported.");
                return ERROR_INVALID_COMMAND_LINE;
            }

            var productCode = list[uninstall + 1];
            Log(logFile, $"=== Logging started: {DateTime.Now} ===");
            Log(logFile, $"Action start: uninstall of {productCode}.");
            var removed = new List<string>();
            // Unlike Windows Installer, this only deletes the product's Uninstall keys and removes
            // no files, services or other things the package installed.
            foreach (var root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" })
            {
                using (var key = Registry.LocalMachine.OpenSubKey(root + productCode))
                    if (key == null) continue;
                Registry.LocalMachine.DeleteSubKeyTree(root + productCode);
                removed.Add(root + productCode);
                Log(logFile, $"Removed registration HKLM\\{root}{productCode}");
            }
            if (removed.Count == 0)
            {
                Log(logFile, $"Product {productCode} is not installed. MainEngineThread is returning {ERROR_UNKNOWN_PRODUCT}");
                return ERROR_UNKNOWN_PRODUCT;
            }
            Log(logFile, "Windows Installer removed the product. Removal success or error status: 0.");
            Log(logFile, "MainEngineThread is returning 0");
            return 0;
        }

        private static void Log(string logFile, string line)
        {
            Console.WriteLine(line);
            if (logFile != null) File.AppendAllText(logFile, line + Environment.NewLine);
        }
    }
}
