// Stand-in for the vendor's DORVETRO.CM library (the configuration manager's device tree): reads
// the stand-in machine's devices.json afresh on each query.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORVETRO.CM
{
    /// <summary>Reads the vendor's own device property keys; set before each device query.</summary>
    public abstract class PropertyKeyFactory { }

    public static class PropertyKey
    {
        public static PropertyKeyFactory Factory { get; set; }
    }

    public class DeviceClass
    {
        public static DeviceClass Media { get; } = new DeviceClass("MEDIA");
        public static DeviceClass AudioProcessingObject { get; } = new DeviceClass("AudioProcessingObject");
        public static DeviceClass SoftwareComponent { get; } = new DeviceClass("SoftwareComponent");

        private readonly string name;
        private DeviceClass(string name) => this.name = name;

        public List<DeviceNode> Devices
        {
            get
            {
                var tree = StandIn.ReadDevices();
                return tree.Where(d => d.Class.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(d => new DeviceNode(d, tree)).ToList();
            }
        }
    }

    public class DeviceNode
    {
        // CM_PROB_* names and their numbers, as devices.json names them.
        private static readonly string[] ProblemNames =
        {
            "NONE", "NOT_CONFIGURED", "DEVLOADER_FAILED", "OUT_OF_MEMORY", "ENTRY_IS_WRONG_TYPE", "LACKED_ARBITRATOR",
            "BOOT_CONFIG_CONFLICT", "FAILED_FILTER", "DEVLOADER_NOT_FOUND", "INVALID_DATA", "FAILED_START", "LIAR",
            "NORMAL_CONFLICT", "NOT_VERIFIED", "NEED_RESTART", "REENUMERATION", "PARTIAL_LOG_CONF", "UNKNOWN_RESOURCE",
            "REINSTALL", "REGISTRY", "VXDLDR", "WILL_BE_REMOVED", "DISABLED", "DEVLOADER_NOT_READY", "DEVICE_NOT_THERE",
            "MOVED", "TOO_EARLY", "NO_VALID_LOG_CONF", "FAILED_INSTALL", "HARDWARE_DISABLED", "CANT_SHARE_IRQ",
            "FAILED_ADD", "DISABLED_SERVICE", "TRANSLATION_FAILED", "NO_SOFTCONFIG", "BIOS_TABLE", "IRQ_TRANSLATION_FAILED",
            "FAILED_DRIVER_ENTRY", "DRIVER_FAILED_PRIOR_UNLOAD", "DRIVER_FAILED_LOAD", "DRIVER_SERVICE_KEY_INVALID",
            "LEGACY_SERVICE_NO_DEVICES", "DUPLICATE_DEVICE", "FAILED_POST_START", "HALTED", "PHANTOM", "SYSTEM_SHUTDOWN",
            "HELD_FOR_EJECT", "DRIVER_BLOCKED", "REGISTRY_TOO_LARGE", "SETPROPERTIES_FAILED", "WAITING_ON_DEPENDENCY",
            "UNSIGNED_DRIVER", "USED_BY_DEBUGGER", "DEVICE_RESET", "CONSOLE_LOCKED", "NEED_CLASS_CONFIG",
        };

        private readonly DeviceRecord record;
        private readonly List<DeviceRecord> tree;

        internal DeviceNode(DeviceRecord record, List<DeviceRecord> tree)
        {
            this.record = record;
            this.tree = tree;
        }

        public string InstanceID => record.InstanceId;
        public string[] HardwareIds => record.HardwareIds;
        public string DriverInfPath => record.DriverInfPath;
        public string DriverProvider => record.DriverProvider;
        public string FriendlyName => record.FriendlyName;
        public string Manufacturer => record.Manufacturer;
        public string Version => record.DriverVersion;
        public bool IsPresent => record.Present;
        public string EnumeratorName => record.InstanceId.Split('\\')[0];

        /// <summary>The device's CM_PROB_* number; a device that is not present has none.</summary>
        public uint ProblemCode
        {
            get
            {
                if (!record.Present) throw new InvalidOperationException($"CR_NO_SUCH_DEVNODE: {InstanceID} is not present");
                var name = string.IsNullOrEmpty(record.Problem) ? "NONE" : record.Problem.Replace("CM_PROB_", "");
                var code = Array.IndexOf(ProblemNames, name.ToUpperInvariant());
                if (code < 0) throw new FormatException("Unknown problem: " + record.Problem);
                return (uint)code;
            }
        }

        public DeviceNode Parent => tree.Where(d => d.InstanceId.Equals(record.Parent, StringComparison.OrdinalIgnoreCase)).Select(d => new DeviceNode(d, tree)).FirstOrDefault();

        public List<DeviceNode> Children => tree.Where(d => d.Parent.Equals(record.InstanceId, StringComparison.OrdinalIgnoreCase)).Select(d => new DeviceNode(d, tree)).ToList();

        public List<ExtensionInf> ExtensionInfs => record.ExtensionInfs.Select(e => new ExtensionInf(e)).ToList();

        public static DeviceNode GetByInstanceId(string instanceId)
        {
            var tree = StandIn.ReadDevices();
            return tree.Where(d => d.InstanceId.Equals(instanceId, StringComparison.OrdinalIgnoreCase)).Select(d => new DeviceNode(d, tree)).FirstOrDefault();
        }
    }

    public class ExtensionInf
    {
        private readonly ExtensionInfRecord record;
        internal ExtensionInf(ExtensionInfRecord record) => this.record = record;

        public string Provider => record.Provider;
        public string InfPath => record.InfPath;
        public string OriginalName => record.OriginalName;
        public string HardwareId => record.HardwareId;
    }
}
