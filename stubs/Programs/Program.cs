// Stand-in for the Windows programs the code starts by name (reg.exe): one assembly, copied into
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
                default:
                    Console.Error.WriteLine($"{name}: not a known stand-in");
                    return 1;
            }
        }
    }
}
