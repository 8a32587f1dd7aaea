// Stand-in for Windows' sc.exe: "sc.exe delete <name>" removes the service from the stand-in
// machine's services.json and prints as sc does.
using System;
using System.Linq;

namespace Stubs
{
    internal static class Sc
    {
        const int ERROR_INVALID_PARAMETER = 87, ERROR_SERVICE_DOES_NOT_EXIST = 1060;

        public static int Run(string[] args)
        {
            if (args.Length < 2 || !args[0].Equals("delete", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("DESCRIPTION:\n        SC is a command line program used for communicating with the\n        Service Control Manager and services.\nUSAGE:\n        sc <server> delete [service name]");
                return ERROR_INVALID_PARAMETER;
            }
            var services = Machine.Read("services.json");
            var service = services.FirstOrDefault(s => Machine.Str(s, "ServiceName").Equals(args[1], StringComparison.OrdinalIgnoreCase));
            if (service == null)
            {
                Console.WriteLine("[SC] OpenService FAILED 1060:\n\nThe specified service does not exist as an installed service.\n");
                return ERROR_SERVICE_DOES_NOT_EXIST;
            }
            // The entry is removed at once, whereas sc delete on a running service only marks it
            // for deletion until it stops.
            service.Remove();
            Machine.Write("services.json", services);
            Console.WriteLine("[SC] DeleteService SUCCESS");
            return 0;
        }
    }
}
