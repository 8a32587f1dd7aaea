// Stand-in for the WinRT APPX deployment APIs (Windows.Management.Deployment, Windows.ApplicationModel,
// Windows.Foundation), which do not exist under Mono on Linux: packages are the stand-in machine's
// appx.json, installed under WindowsApps/<PackageFullName>/. Operations run at once and complete.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        TResult GetResults();
    }

    /// <summary>An operation already run to its end; a handler set afterwards is called at once, as WinRT does.</summary>
    internal class CompletedOperation<TResult, TProgress> : IAsyncOperationWithProgress<TResult, TProgress>
    {
        private readonly TResult result;
        private AsyncOperationWithProgressCompletedHandler<TResult, TProgress> completed;

        public CompletedOperation(TResult result) => this.result = result;

        public AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed
        {
            get => completed;
            set { completed = value; value?.Invoke(this, Status); }
        }

        public AsyncStatus Status => AsyncStatus.Completed;
        public Exception ErrorCode => null;
        public TResult GetResults() => result;
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        /// <summary>
        /// Answers from this assembly's own classes by reflection, so a property is present exactly
        /// when this stub declares it, whatever Windows version is running.
        /// </summary>
        public static bool IsPropertyPresent(string typeName, string propertyName) =>
            Type.GetType(typeName + ", " + typeof(ApiInformation).Assembly.FullName)?.GetProperty(propertyName) != null;
    }
}

namespace Windows.Storage
{
    public class StorageFolder
    {
        public string Path { get; internal set; }
    }
}

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major, Minor, Build, Revision;
    }

    public class PackageId
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public string FamilyName { get; internal set; }
        public PackageVersion Version { get; internal set; }
        public string Publisher { get; internal set; }
        public string PublisherId { get; internal set; }
    }

    public class Package
    {
        public PackageId Id { get; internal set; }
        public string InstalledPath { get; internal set; }
        public Windows.Storage.StorageFolder InstalledLocation { get; internal set; }
        public DateTimeOffset InstalledDate { get; internal set; }
        public bool IsBundle { get; internal set; }
        public bool IsFramework { get; internal set; }
    }
}

namespace Windows.Management.Deployment
{
    using Windows.ApplicationModel;
    using Windows.Foundation;

    [Flags]
    public enum PackageTypes : uint { None = 0, Main = 1, Framework = 2, Resource = 4, Bundle = 8, Xap = 16, Optional = 32 }

    [Flags]
    public enum RemovalOptions : uint { None = 0, PreserveApplicationData = 4096, PreserveRoamableApplicationData = 128, RemoveForAllUsers = 524288 }

    [Flags]
    public enum DeploymentOptions : uint { None = 0, ForceApplicationShutdown = 1, DevelopmentMode = 2 }

    public struct DeploymentProgress
    {
        public uint percentage;
    }

    public class DeploymentResult
    {
        public string ErrorText { get; internal set; } = "";
        public Exception ExtendedErrorCode { get; internal set; }
    }

    public class PackageManager
    {
        /// <summary>An entry of appx.json.</summary>
        private class Record
        {
            public string Name = "", PackageFullName = "", PackageFamilyName = "", Publisher = "", PublisherId = "", Version = "0.0.0.0";
            public string Architecture = "", InstallLocation = "";
            public bool IsFramework, IsBundle;
            public int SignatureKind;
            public DateTimeOffset InstalledDate;
        }

        public IEnumerable<Package> FindPackages() => StandIn.Read<Record>("appx.json").Select(ToPackage).ToList();

        public IEnumerable<Package> FindPackagesWithPackageTypes(PackageTypes packageTypes) =>
            StandIn.Read<Record>("appx.json")
                .Where(r => (packageTypes.HasFlag(PackageTypes.Bundle) && r.IsBundle) || (packageTypes.HasFlag(PackageTypes.Framework) && r.IsFramework)
                    || (packageTypes.HasFlag(PackageTypes.Main) && !r.IsBundle && !r.IsFramework))
                .Select(ToPackage).ToList();

        /// <summary>
        /// removalOptions is never read, so PreserveApplicationData and RemoveForAllUsers change
        /// nothing: the entry and any installed folder are deleted.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> RemovePackageAsync(string packageFullName, RemovalOptions removalOptions)
        {
            var records = StandIn.Read<Record>("appx.json");
            var record = records.FirstOrDefault(r => r.PackageFullName.Equals(packageFullName, StringComparison.OrdinalIgnoreCase));
            if (record == null) return Failed($"Removal failed. The package {packageFullName} is not installed.", 0x80073CF1);
            records.Remove(record);
            StandIn.Write("appx.json", records);
            var location = InstallPath(record);
            if (Directory.Exists(location)) Directory.Delete(location, true);
            return Done(new DeploymentResult());
        }

        /// <summary>
        /// deploymentOptions is never read and no package signature is checked, so an unsigned
        /// package installs here where Windows would refuse it.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> AddPackageAsync(Uri packageUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            foreach (var uri in (dependencyPackageUris ?? Enumerable.Empty<Uri>()).Concat(new[] { packageUri }))
            {
                var error = Install(uri.LocalPath);
                if (error != null) return Failed(error, 0x80073CF3);
            }
            return Done(new DeploymentResult());
        }

        /// <summary>
        /// Only checks that a package of the family is in appx.json and changes nothing, where
        /// Windows provisions the package so that user accounts receive it at sign-in.
        /// </summary>
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> ProvisionPackageForAllUsersAsync(string packageFamilyName)
        {
            if (!StandIn.Read<Record>("appx.json").Any(r => r.PackageFamilyName.Equals(packageFamilyName, StringComparison.OrdinalIgnoreCase)))
                return Failed($"Provisioning failed. No package of the family {packageFamilyName} is installed.", 0x80073CF1);
            return Done(new DeploymentResult());
        }

        /// <summary>Installs a package file from the identity in its manifest; the error text, or null.</summary>
        private static string Install(string path)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(path))
                {
                    var bundleManifest = zip.GetEntry("AppxMetadata/AppxBundleManifest.xml");
                    var manifest = bundleManifest ?? zip.GetEntry("AppxManifest.xml") ?? throw new InvalidDataException("The package has no manifest.");
                    XElement root;
                    using (var stream = manifest.Open()) root = XDocument.Load(stream).Root;
                    var identity = root.Elements().First(e => e.Name.LocalName == "Identity");
                    var publisher = (string)identity.Attribute("Publisher");
                    var record = new Record
                    {
                        Name = (string)identity.Attribute("Name"),
                        Publisher = publisher,
                        PublisherId = PublisherId(publisher),
                        Version = (string)identity.Attribute("Version"),
                        Architecture = (string)identity.Attribute("ProcessorArchitecture") ?? "neutral",
                        IsBundle = bundleManifest != null,
                        IsFramework = root.Descendants().Any(e => e.Name.LocalName == "Framework" && e.Value.Trim() == "true"),
                        SignatureKind = zip.GetEntry("AppxSignature.p7x") != null ? 1 : 0,
                        InstalledDate = DateTimeOffset.Now,
                    };
                    record.PackageFamilyName = record.Name + "_" + record.PublisherId;
                    record.PackageFullName = $"{record.Name}_{record.Version}_{record.Architecture}_{(record.IsBundle ? "~" : "")}_{record.PublisherId}";
                    record.InstallLocation = Path.Combine(StandIn.Root, "WindowsApps", record.PackageFullName);

                    var records = StandIn.Read<Record>("appx.json");
                    // Only an entry with the same full name is replaced, so installing another
                    // version of a family adds a second entry, where Windows replaces the
                    // installed version of a main package.
                    records.RemoveAll(r => r.PackageFullName == record.PackageFullName);
                    records.Add(record);
                    if (Directory.Exists(record.InstallLocation)) Directory.Delete(record.InstallLocation, true);
                    zip.ExtractToDirectory(record.InstallLocation);
                    StandIn.Write("appx.json", records);
                    return null;
                }
            }
            catch (Exception ex)
            {
                return $"Deployment failed for {path}: {ex.Message}";
            }
        }

        /// <summary>The publisher id of a family name: SHA-256 of the UTF-16 publisher, its first
        /// 8 bytes in Crockford base32 (13 characters).</summary>
        private static string PublisherId(string publisher)
        {
            const string alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.Unicode.GetBytes(publisher));
            var bits = string.Concat(hash.Take(8).Select(b => Convert.ToString(b, 2).PadLeft(8, '0'))) + "0";
            return string.Concat(Enumerable.Range(0, 13).Select(i => alphabet[Convert.ToInt32(bits.Substring(i * 5, 5), 2)]));
        }

        private static string InstallPath(Record r) => Path.Combine(StandIn.Root, r.InstallLocation);

        private static Package ToPackage(Record r)
        {
            var v = r.Version.Split('.').Select(ushort.Parse).Concat(new ushort[4]).ToArray();
            return new Package
            {
                Id = new PackageId
                {
                    Name = r.Name, FullName = r.PackageFullName, FamilyName = r.PackageFamilyName, Publisher = r.Publisher, PublisherId = r.PublisherId,
                    Version = new PackageVersion { Major = v[0], Minor = v[1], Build = v[2], Revision = v[3] },
                },
                InstalledPath = InstallPath(r),
                InstalledLocation = new Windows.Storage.StorageFolder { Path = InstallPath(r) },
                InstalledDate = r.InstalledDate,
                IsBundle = r.IsBundle,
                IsFramework = r.IsFramework,
            };
        }

        private static IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> Done(DeploymentResult result) =>
            new CompletedOperation<DeploymentResult, DeploymentProgress>(result);

        /// <summary>
        /// A failure still reports Status Completed with a null ErrorCode and carries the error
        /// only in the result, where WinRT ends a failed deployment with Status Error; and
        /// Win32Exception keeps the code in NativeErrorCode, leaving ExtendedErrorCode.HResult at
        /// E_FAIL.
        /// </summary>
        private static IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> Failed(string error, uint hresult) =>
            Done(new DeploymentResult { ErrorText = error, ExtendedErrorCode = new System.ComponentModel.Win32Exception(unchecked((int)hresult), error) });
    }
}
