// Stand-in for System.ServiceProcess's service control manager (ServiceController), which throws
// under Mono on Linux: the services of the stand-in machine's services.json.
using System;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7,
    }

    public class ServiceController
    {
        private class Record
        {
            public string ServiceName = "", DisplayName = "";
            public ServiceControllerStatus Status = ServiceControllerStatus.Stopped;
        }

        private readonly Record record;
        private ServiceController(Record record) => this.record = record;

        public string ServiceName => record.ServiceName;
        public ServiceControllerStatus Status => record.Status;

        public static ServiceController[] GetServices() => global::Windows.StandIn.Read<Record>("services.json").Select(r => new ServiceController(r)).ToArray();

        /// <summary>
        /// Start and Stop set the final status at once and never throw for a service already in it;
        /// .NET reports pending states and throws InvalidOperationException then.
        /// </summary>
        public void Start() => SetStatus(ServiceControllerStatus.Running);
        public void Stop() => SetStatus(ServiceControllerStatus.Stopped);

        private void SetStatus(ServiceControllerStatus status)
        {
            var services = global::Windows.StandIn.Read<Record>("services.json");
            var service = services.FirstOrDefault(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
            service.Status = record.Status = status;
            global::Windows.StandIn.Write("services.json", services);
        }
    }
}
