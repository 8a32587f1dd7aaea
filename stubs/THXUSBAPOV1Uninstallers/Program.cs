// Placeholder for the vendor's legacy USB V1 uninstallers (embedded in DORVETROInstallView.exe as
// THXUSBAPOV1Uninstallers): run with /S, it removes the component that its file name names, as
// the legacy uninstaller does: its SOFTWARE\WOW6432Node\Ixtelin\<component> key (APO<pid>Drv for
// a name holding a product id, DORVETROService for "Service", THXVAD for "VAD").
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            var pid = Regex.Match(name, "05[0-9A-F]{2}");
            var component = pid.Success ? $"APO{pid.Value}Drv" : name.Contains("Service") ? "DORVETROService" : name.Contains("VAD") ? "THXVAD" : null;
            if (component == null || Array.IndexOf(args, "/S") < 0)
            {
                Console.Error.WriteLine($"{name}: run with /S to uninstall silently");
                return 1;
            }
            Registry.LocalMachine.DeleteSubKeyTree($@"SOFTWARE\WOW6432Node\Ixtelin\{component}", false);
            Console.WriteLine($"{component} uninstalled");
            return 0;
        }
    }
}
