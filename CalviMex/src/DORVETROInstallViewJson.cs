/*
 * Plain data classes give the shapes of the installer metadata JSON, one class per installer kind,
 * plus a package record and a resolver that trims properties from a contract. Newtonsoft.Json
 * reads and writes the classes through their public get/set properties. IgnorePropertiesResolver
 * can be passed in serializer settings to drop chosen property names from any of these types. The
 * audio service mode enum is declared inside InstallerMetadataEx and reused by the system and USB
 * metadata classes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CalviMex
{
    /// <summary>
    /// Path is typed as object, so whatever JSON value appears there is kept without conversion to
    /// a fixed type.
    /// </summary>
    public class Cimsystemproperties
    {
        public string Namespace { get; set; }
        public string ServerName { get; set; }
        public string ClassName { get; set; }
        public object Path { get; set; }
    }

    /// <summary>
    /// Removes named properties from each contract it builds, so those members are neither written
    /// nor read.
    /// </summary>
    public class IgnorePropertiesResolver : DefaultContractResolver
    {
        /// <summary>
        /// Matching ignores case, so "devopscommit" and "DevopsCommit" name the same property.
        /// </summary>
        private readonly HashSet<string> _propsToIgnore;

        public IgnorePropertiesResolver(IEnumerable<string> propNamesToIgnore)
        {
            // A null name list is treated as empty, and then every property is kept.
            _propsToIgnore = new HashSet<string>(propNamesToIgnore ?? Enumerable.Empty<string>(),
                                                 StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Filters on JsonProperty.PropertyName, which is the JSON name after any renaming, not
        /// always the C# member name.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization memberSerialization)
        {
            IList<JsonProperty> props = base.CreateProperties(type, memberSerialization);
            // ToList gives the caller a new list, leaving the base result unchanged.
            return props.Where(p => !_propsToIgnore.Contains(p.PropertyName)).ToList();
        }
    }

    /// <summary>
    /// Every field here is a string, including IncludeUWPApp, so its JSON value is kept as text
    /// rather than parsed as a bool.
    /// </summary>
    public class InstallerMetadataSystemLegacy
    {
        public string JobNumberAPO { get; set; }
        public string JobNumberInstaller { get; set; }
        public string DevopsCommit { get; set; }
        public string ProductId { get; set; }
        public string DriverZip { get; set; }
        public string IncludeUWPApp { get; set; }
    }

    public class InstallerMetadataEx
    {
        /// <summary>
        /// The Description texts are read back by AudioSrvModeText; the member values 0 and 1 are
        /// what Newtonsoft writes unless an enum converter is set.
        /// </summary>
        public enum AudioSrvModeEnum
        { 
            [System.ComponentModel.Description("Stop / Start (Begin / End)")] 
            StopStartBeginEnd = 0,
            [System.ComponentModel.Description("No Stop / Start")] 
            NoStopStart = 1
        }

        public string InstallerType { get; set; }
        public string Version { get; set; }
        public string JobNumberAPO { get; set; }
        public string JobNumberInstaller { get; set; }
        public string DevopsCommit { get; set; }
        public string ProductName { get; set; }
        public string[] ProductIds { get; set; }
        public InstallerDeviceJson[] Devices { get; set; }
        public string DriverZip { get; set; }
        public string VIDPID { get; set; }
        public bool TBTAudio { get; set; }
        public string ClientAppZip { get; set; }
        public bool IncludeClientApp { get; set; }
        public bool IncludeClientShortcut { get; set; }
        public string UpgradeCode { get; set; }
        public string UpgradeCodeBundle { get; set; }
        public bool UseSetupApi { get; set; }
        public string LogName { get; set; }
        /// <summary>
        /// When the JSON omits this member, the StopStartBeginEnd default stays in place.
        /// </summary>
        public AudioSrvModeEnum AudioSrvMode { get; set; } = AudioSrvModeEnum.StopStartBeginEnd;

        /// <summary>
        /// Has a getter only, so Newtonsoft writes it into output but skips it when reading.
        /// </summary>
        public string AudioSrvModeText
        {
            get
            {
                // Looks up the enum member by its name; for NoStopStart this finds the field that
                // carries "No Stop / Start".
                System.Reflection.FieldInfo fi = typeof(AudioSrvModeEnum).GetField(AudioSrvMode.ToString());

                System.ComponentModel.DescriptionAttribute attribute
                        = fi != null ? fi.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()
                        : null;

                // An undefined value such as a cast 5 has no matching field, so "5" is returned as
                // the text.
                return attribute != null ? attribute.Description : AudioSrvMode.ToString();            }
        }


        /// <summary>
        /// One entry of Devices, pairing a device type with its INF and hardware ID.
        /// </summary>
        public class InstallerDeviceJson
        {
            public string Type { get; set; }
            public string Inf { get; set; }
            public string HardwareId { get; set; }
        }
    }

    public class InstallerMetadataSystem
    {
        public string JobNumberAPO { get; set; }
        public string JobNumberInstaller { get; set; }
        public string DevopsCommit { get; set; }
        public string ProductName { get; set; }
        public string[] ProductIds { get; set; }
        /// <summary>
        /// Holds both a ProductIds array and a single ProductId; nothing in this class ties the two
        /// together.
        /// </summary>
        public string ProductId { get; set; }
        public string DriverZip { get; set; }
        public string ClientAppZip { get; set; }
        public string Service { get; set; }
        /// <summary>
        /// Reuses the enum from InstallerMetadataEx with the same default, so both classes accept
        /// the same JSON values.
        /// </summary>
        public CalviMex.InstallerMetadataEx.AudioSrvModeEnum AudioSrvMode { get; set; } = CalviMex.InstallerMetadataEx.AudioSrvModeEnum.StopStartBeginEnd;
    }

    public class InstallerMetadataHT
    {
        public string JobNumberInstaller { get; set; }
        public string DevopsCommit { get; set; }
        public string PackageZip { get; set; }
        public string DriverZip { get; set; }
        public string Service { get; set; }
    }

    public class InstallerMetadataAPPX
    {
        public string JobNumberInstaller { get; set; }
        public string DevopsCommit { get; set; }
        public string ClientAppZip { get; set; }
        public string ClientAppInstallType { get; set; }
        public string UpgradeCode { get; set; }
        public string UpgradeCodeBundle { get; set; }
        public string ClientApplicationId { get; set; }
        public string ClientPackageName { get; set; }
        public string ClientDisplayName { get; set; }
        public string ClientPublisherId { get; set; }
    }

    /// <summary>
    /// Every member is a string, IsFramework included, so values come through as text.
    /// </summary>
    public class AppxPackageMetadata
    {
        public string PackageFullName { get; set; }
        public string PackageFamilyName { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string Architecture { get; set; }
        public string ResourceId { get; set; }
        public string InstallLocation { get; set; }
        public string IsFramework { get; set; }
        public string PackageUserInformation { get; set; }
    }

    public class InstallerMetadataPresets
    {
        public string JobNumberAPO { get; set; }
        public string JobNumberInstaller { get; set; }
        public string DevopsCommit { get; set; }
        public string ProductId { get; set; }
        public string DriverZip { get; set; }
    }

    public class InstallerMetadataUSB
    {
        public string JobNumberAPO { get; set; }
        public string JobNumberInstaller { get; set; }
        public string DevopsCommit { get; set; }
        public string ProductName { get; set; }
        public string[] ProductIds { get; set; }
        public string ProductId { get; set; }
        public string DriverZip { get; set; }
        public string ClientAppZip { get; set; }
        public string DeviceFriendlyName { get; set; }
        public string USBDeviceName { get; set; }
        public string VIDPID { get; set; }
        public string HardwareId { get; set; }
        public string Service { get; set; }
        /// <summary>
        /// Same enum and default as InstallerMetadataSystem.
        /// </summary>
        public CalviMex.InstallerMetadataEx.AudioSrvModeEnum AudioSrvMode { get; set; } = CalviMex.InstallerMetadataEx.AudioSrvModeEnum.StopStartBeginEnd;
    }

    public class InstallerMetadataVAD
    {
        public string Version { get; set; }
        public string JobNumberPackage { get; set; }
        public string JobNumberInstaller { get; set; }
        public string PackageZip { get; set; }
        public string PackageBranch { get; set; }
        public string PackageCommitHash { get; set; }
        public string DevopsCommit { get; set; }
        public string VIDPID { get; set; }
        public string DeviceFriendlyName { get; set; }
        public bool IncludeTestApp { get; set; }
        public string ServiceName { get; set; }
        /// <summary>
        /// Has no initializer and stays null when the JSON lacks it, unlike ProductIds below.
        /// </summary>
        public string[] HardwareIds {get; set;}
        /// <summary>
        /// Starts as an empty array, so code reading it sees zero items instead of null when the
        /// JSON omits it.
        /// </summary>
        public string[] ProductIds { get; set; } = new string[] { };
        public bool UseSetupApi { get; set; }
        public string Service { get; set; }
    }

    /// <summary>
    /// Only three strings, and none of them has a default value.
    /// </summary>
    public class InstallerMetadataSophie
    {
        public string Version { get; set; }
        public string DeviceFriendlyName { get; set; }
        public string Service { get; set; }
    }

}
