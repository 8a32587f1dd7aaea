// Stand-in for the Windows programs the code starts by name (reg.exe, pnputil.exe, msiexec, sc.exe): one assembly, copied into
// stubs/bin under each name, that acts by the name it was started as.
using System;
using System.IO;
using System.Reflection;

namespace Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
            switch (name)
            {
                case "reg": return Reg.Run(args);
                case "pnputil": return PnpUtil.Run(args);
                case "msiexec": return MsiExec.Run(args);
                case "sc": return Sc.Run(args);
                default:
                    Console.Error.WriteLine($"{name}: not a known stand-in");
                    return 1;
            }
        }
    }
}
