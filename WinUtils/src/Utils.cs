using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Management;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using System.Threading.Tasks;
using WinUtils;
using DORVETRO.CM;
using DORVETRO.PKEY;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security;
using DORVETRO.Inf;
using System.Reflection;
using System.IO;

namespace WinUtils
{
	public class Utils
	{
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern IntPtr LoadLibrary(string lpFileName);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool FreeLibrary(IntPtr hModule);
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		static extern IntPtr CreateFile(
			string lpFileName,
			uint dwDesiredAccess,
			uint dwShareMode,
			IntPtr lpSecurityAttributes,
			uint dwCreationDisposition,
			uint dwFlagsAndAttributes,
			IntPtr hTemplateFile);
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool CloseHandle(IntPtr hObject);

		const int MOVEFILE_REPLACE_EXISTING = 0x00000001;
		const int MOVEFILE_COPY_ALLOWED = 0x00000002;
		const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004;

		// CreateFile constants
		const uint GENERIC_READ = 0x80000000;
		const uint GENERIC_WRITE = 0x40000000;
		const uint FILE_SHARE_NONE = 0x00000000;
		const uint OPEN_EXISTING = 3;
		const uint FILE_ATTRIBUTE_NORMAL = 0x80;
		static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		static int ERROR_SUCCESS = 0;
		static int ERROR_FAILED = 1;
		static int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;

		public static List<DeviceNode> MediaDevices = null;

		public delegate void DataReceivedDelegate(object sender, DataReceivedEventArgs e);

		// Delegate for receiving log messages. Parameters: message, eventType
		public delegate void LogWriteDelegate(string message, EventLogEntryType type = EventLogEntryType.Information);

		/// <summary>
		/// For file in the current dir, schedule a move to Temp folder.
		/// If locked or restricted, schedule a move to Temp on next reboot
		/// </summary>
		/// <param name="sourcePath"></param>
		/// <returns></returns>
		public static int MoveFileExTemp(String sourcePath)
		{
			int result = ERROR_SUCCESS;

			string tempPath;
			// Build temp path with original extension
			try
			{
				// GetTempFileName creates an empty file to reserve a unique name; it is deleted at
				// once so only the name is kept, and ".dll" is appended, so the final path is
				// never the reserved name itself.
				var temp = System.IO.Path.GetTempFileName();
				System.IO.File.Delete(temp);
				tempPath = temp + ".dll";
			}
			catch (Exception ex)
			{
				logWrite("Failed to create temp path: " + ex.Message, EventLogEntryType.Information);
				return ERROR_FAILED;
			}

			// Try to move immediately to temp
			bool moved = MoveFileEx(sourcePath, tempPath, MOVEFILE_REPLACE_EXISTING | MOVEFILE_COPY_ALLOWED);
			if (moved)
			{
				logWrite("File moved to temp folder '" + tempPath + "' immediately.", EventLogEntryType.Information);

				// Schedule deletion of the temp file on next reboot
				bool ok = MoveFileEx(tempPath, null, MOVEFILE_DELAY_UNTIL_REBOOT);
				if (ok)
				{
					logWrite("Temp file '" + tempPath + "' scheduled for deletion on next reboot.", EventLogEntryType.Information);
					// Success is still reported as 3010 and not 0, because the temp copy stays on
					// disk until the reboot.
					result = ERROR_SUCCESS_REBOOT_REQUIRED;
				}
				else
				{
					PrintWin32Error("Failed to schedule temp file '" + tempPath + "' deletion");
					return ERROR_FAILED;
				}

				return result;
			}
			else
			{
				// Immediate move failed (likely locked or permission issue). Fallback to scheduling a move on next reboot
				int error = Marshal.GetLastWin32Error();
				logWrite($"Immediate move failed (error {error}); scheduling move on next reboot...", EventLogEntryType.Information);

				// Delayed moves are carried out at boot in the order they were queued, so this
				// move has to be queued before the delete of the same temp path below it.
				bool scheduled = MoveFileEx(sourcePath, tempPath, MOVEFILE_DELAY_UNTIL_REBOOT | MOVEFILE_REPLACE_EXISTING);
				if (scheduled)
				{
					logWrite("Move to temp folder '" + tempPath + "' scheduled for next reboot.", EventLogEntryType.Information);
					result = ERROR_SUCCESS_REBOOT_REQUIRED;
				}
				else
				{
					PrintWin32Error("Failed to schedule move to temp '" + tempPath + "'");
					return ERROR_FAILED;
				}

				// Also ensure temp file will be removed on next reboot (paired action)
				bool ok = MoveFileEx(tempPath, null, MOVEFILE_DELAY_UNTIL_REBOOT);
				if (ok)
				{
					logWrite("Temp file '" + tempPath + "' scheduled for deletion on next reboot.", EventLogEntryType.Information);
					result = ERROR_SUCCESS_REBOOT_REQUIRED;
				}
				else
				{
					PrintWin32Error("Failed to schedule temp file '" + tempPath + "' deletion");
					return ERROR_FAILED;
				}

				// Every path that reaches this line has queued both actions, so the result is
				// always 3010 here.
				return result;
			}
		}

		/// <summary>
		/// Returns false when the delete could not be queued; the Win32 error has already been
		/// logged by then.
		/// </summary>
		public static bool ScheduleDeleteOnReboot(string path)
		{
			// MOVEFILE_DELAY_UNTIL_REBOOT with null destination → delete on reboot.
			bool ok = MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
			if (!ok)
			{
				PrintWin32Error("ScheduleDeleteOnReboot: MoveFileEx failed for '" + path + "'");
			}
			return ok;
		}

		/// <summary>
		/// Must be called straight after the failing P/Invoke, because it reads the thread's last
		/// Win32 error.
		/// </summary>
		static void PrintWin32Error(string context)
		{
			int err = Marshal.GetLastWin32Error();
			string msg;
			try
			{
				msg = new Win32Exception(err).Message;
			}
			catch
			{
				msg = "unknown error";
			}
			logWrite($"{context} (error {err}): {msg}", EventLogEntryType.Information);
		}

		// Allow external logging to be injected
		public static LogWriteDelegate LogWrite { get; set; }

		// Action label to prefix every log entry (e.g. current -install/-uninstall/-test action)
		public static string Action { get; set; }

		/// <summary>
		/// Every message gets the Action prefix when Action is set. It goes to the injected
		/// LogWrite delegate, or to the console when no delegate is set.
		/// </summary>
		static void logWrite(string message, EventLogEntryType type = EventLogEntryType.Information)
		{
			string fullMessage = message;
			if (Action != null)
				fullMessage = Action + ": " + message;

			if (LogWrite != null)
				LogWrite(fullMessage, type);
			else
				Console.WriteLine(fullMessage);
		}

		/// <summary>
		/// Shared static flag read by the default stdout and stderr handlers. It is overwritten on
		/// each ExecProcess call, so overlapping calls on different threads share one silent
		/// setting.
		/// </summary>
		static bool _execProcessSilent = false;

		/// <summary>
		/// Runs a process with no window and waits for it to exit. The output is not returned; it
		/// only reaches the callbacks, and the default handlers log it. Returns the exit code.
		/// </summary>
		public static int ExecProcess(string exePath, string exeArgs, string workingDir, DataReceivedDelegate outputDataFunction = null, DataReceivedDelegate errorDataFunction = null, bool silent = false)
		{
			// The default handlers run on thread-pool threads and cannot receive the silent
			// argument, so it is passed to them through a static field.
			_execProcessSilent = silent;
			if (!silent)
				logWrite("ExecProcess exePath:" + exePath + " exeArgs:" + exeArgs + " workingDir:" + workingDir);

			if (outputDataFunction == null)
				outputDataFunction = OutputDataReceived;
			if (errorDataFunction == null)
				errorDataFunction = ErrorDataReceived;

			using (Process p = new Process())
			{
				/// WARNING: Make sure to dispose of Process p when done
				/// to avoid resource leaks or file handle lock issues.
				/// The app may prevent the dll from being moved/deleted when replacing
				/// the dll during update
				///
				p.StartInfo.UseShellExecute = false; // Required to read StandardOutput
				p.StartInfo.FileName = exePath;
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.Arguments = exeArgs;
				p.StartInfo.WorkingDirectory = workingDir;
				// Set UseShellExecute to false for redirection.
				p.StartInfo.RedirectStandardOutput = true;
				p.StartInfo.RedirectStandardError = true;
				// Both streams are read asynchronously. Reading them one after the other with
				// blocking calls can deadlock when the child fills the other pipe.
				p.EnableRaisingEvents = true;

				p.OutputDataReceived += new DataReceivedEventHandler(outputDataFunction);
				p.ErrorDataReceived += new DataReceivedEventHandler(errorDataFunction);

				p.Start();
				p.BeginOutputReadLine();
				p.BeginErrorReadLine();

				// On .NET Framework, WaitForExit with no timeout also waits for the asynchronous
				// output to reach end of stream. Because of this, handler side effects such as
				// _pwshPath are complete once it returns.
				p.WaitForExit();
				if (!silent)
					logWrite($"ExecProcess exitCode:{p.ExitCode}");

				return p.ExitCode;
			}
		}

		/// <summary>
		/// Besides logging, this picks up the "pwshPath:" line printed by the probe in
		/// pwshPathValid and stores the path of the PowerShell executable that executePSCommand
		/// later runs.
		/// </summary>
		public static void OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (!_execProcessSilent)
				logWrite($"stdout: {e.Data}");

			if (e.Data != null)
			{
				if (e.Data.StartsWith("pwshPath:"))
				{
					// Only the last "pwshPath:" line seen is kept; it replaces any earlier value.
					_pwshPath = e.Data.Replace("pwshPath:", "");
					if (!_execProcessSilent)
						logWrite($"{Action}: _pwshPath is '" + _pwshPath + "'");
				}
			}
		}

		/// <summary>
		/// Returns ImagePath for the service with environment variables expanded and the outer
		/// quotes trimmed. Returns null when the key or value is missing or the read throws.
		/// Arguments after a quoted path are kept, because only the outer quote characters are
		/// trimmed.
		/// </summary>
		public static string GetServiceExecutablePathName(string serviceName)
		{
			if (string.IsNullOrWhiteSpace(serviceName))
				throw new ArgumentException("Service name cannot be null or empty.", nameof(serviceName));

			try
			{
				// Correct registry path for services
				string registryPath = $@"SYSTEM\CurrentControlSet\Services\{serviceName}";

				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
				{
					if (key != null)
					{
						object imagePath = key.GetValue("ImagePath");
						if (imagePath != null)
						{
							// Expand environment variables like %SystemRoot%
							string expandedPath = Environment.ExpandEnvironmentVariables(imagePath.ToString());

							// Remove quotes if present
							return expandedPath.Trim('"');
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Log the exception as needed
				Console.Error.WriteLine($"Error retrieving service path: {ex.Message}");
			}
			// Errors are written to stderr and not through logWrite, so they bypass the injected
			// logger and the Action prefix.
			return null; // Not found or inaccessible
		}

		public static void ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (!_execProcessSilent)
				logWrite($"stderr: {e.Data}");
		}

		/// <summary>
		/// Flattens an exception, its inner exceptions and every AggregateException child into
		/// indented lines. A null argument gives one placeholder line, never an empty list.
		/// </summary>
		public static List<string> GetStackTrace(Exception ex)
		{
			List<string> trace = new List<string>();
			if (ex == null)
			{
				trace.Add("No exception supplied");
				return trace;
			}

			// Local function recursion. Each nesting level adds two spaces and a tag to the
			// prefix, so depth can be read from the indentation.
			addException(ex, "");
			return trace;

			void addException(Exception e, string prefix)
			{
				if (e == null) return;

				// Basic exception line
				trace.Add(prefix + e.GetType().FullName + ": " + e.Message);

				// Try to extract per-frame file/line information
				try
				{
					// true asks for file and line numbers from the PDB. Without symbols these are
					// empty or zero, which is why the IL offset fallback below exists.
					var stackTrace = new StackTrace(e, true); // fNeedFileInfo = true
					StackFrame[] frames = stackTrace.GetFrames();
					if (frames != null && frames.Length > 0)
					{
						foreach (StackFrame f in frames)
						{
							var method = f.GetMethod();
							string methodName = method != null ? $"{method.DeclaringType?.FullName}.{method.Name}" : "<unknown method>";

							string file = f.GetFileName();
							int line = f.GetFileLineNumber();
							int col = f.GetFileColumnNumber();

							if (!string.IsNullOrEmpty(file) || line > 0)
							{
								trace.Add($"{prefix}  at {methodName} in {file}:line {line}, column {col}");
							}
							else
							{
								// PDB information wasn’t found — still show IL offset as fallback
								int il = f.GetILOffset();
								// GetILOffset can return a negative value when the offset is
								// unknown, so it is clamped to 0 before formatting.
								trace.Add($"{prefix}  at {methodName} (IL offset 0x{(il >= 0 ? il : 0):X})");
							}
						}
					}
					else
					{
						if (!string.IsNullOrEmpty(e.StackTrace))
						{
							trace.Add(prefix + "  StackTrace:");
							trace.AddRange(e.StackTrace
								.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
								.Select(s => prefix + "    " + s));
						}
						else
						{
							trace.Add(prefix + "  (no stacktrace available)");
						}
					}
				}
				catch (Exception traceEx)
				{
					trace.Add(prefix + "  (failed to read frames: " + traceEx.Message + ")");
					// The framework's own StackTrace text is kept as a last resort when frame
					// walking throws.
					if (!string.IsNullOrEmpty(e.StackTrace)) trace.Add(prefix + "  Raw StackTrace: " + e.StackTrace);
				}

				// AggregateException handling
				if (e is AggregateException aggr)
				{
					int idx = 0;
					foreach (var inner in aggr.InnerExceptions)
					{
						addException(inner, prefix + $"  [Aggregate-inner #{idx++}] ");
					}
				}
				else if (e.InnerException != null)
				{
					addException(e.InnerException, prefix + "  [Inner] ");
				}
			}
		}

		/// <summary>
		/// Set only from the output of pwshPathValid's probe. It stays null until a probe has
		/// printed a path.
		/// </summary>
		static string _pwshPath;

		/// <summary>
		/// Returns the instance IDs of media devices that belong to DORVETRO through their own
		/// provider, a child's provider or an extension INF. The match is case-sensitive.
		/// </summary>
		public static List<string> GetDORVETRODevices()
		{
			// The property key factory is set before every device query in this class; each entry
			// point sets it again, so none of them depends on call order.
			DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

			var dorvetroMediaDevices = DORVETRO.CM.DeviceClass.Media.Devices
				/// Filter DORVETRO Media Devices
				/// Either DeviceNode has
				///   DriverProvider contains 'DORVETRO'
				///   a Child DeviceNode with DriverProvider contains 'DORVETRO'
				///   an ExtensionInf containing Provider contains 'DORVETRO'
				///
				.Where(device =>
					device.DriverProvider.Contains("DORVETRO") ||
					device.Children.Any(child => child.DriverProvider.Contains("DORVETRO")) ||
					device.ExtensionInfs.Any(inf => inf.Provider.Contains("DORVETRO"))
				)
				.ToList();

			List<string> devices = new List<string>();

			/// Handle DORVETRO Devices
			dorvetroMediaDevices.ForEach(device =>
			{
				devices.Add(device.InstanceID);
			});

			return devices;
		}


		public static DeviceNode GetMediaDevice(string deviceId)
		{
			DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

			// SingleOrDefault throws when more than one media device has a hardware ID containing
			// deviceId. Pass a specific enough substring.
			var device = DORVETRO.CM.DeviceClass.Media.Devices
				/// Find Device with hardware Id that contains deviceId
				///
				.SingleOrDefault(device =>
					device.HardwareIds.Any(hardwareId => hardwareId.Contains(deviceId))
				);

			return device;
		}

		/// <summary>
		/// Get DeviceNode:
		///   match DeviceId against DeviceNode.HardwareIds
		///   if childHardwareId is supplied match it agaist corresponding child DeviceNode
		///
		/// </summary>
		/// <param name="hardwareId">Hardware Id</param>
		/// <param name="childHardwareId">Hardware Id of Child DeviceNode</param>
		/// <returns></returns>
		public static DeviceNode GetDeviceFromHardwareId(string hardwareId, string childHardwareId = null)
		{
			DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

			// The match is exact with Contains on the ID list, not a substring match as in
			// GetMediaDevice. More than one match throws.
			var device = DORVETRO.CM.DeviceClass.Media.Devices
				.SingleOrDefault(device => device.HardwareIds.Contains(hardwareId));

			if (device != null && childHardwareId != null)
			{
				// When childHardwareId is given, the child replaces the parent in the result. A
				// missing child returns null even though the parent was found.
				device = device.Children.SingleOrDefault(child => child.HardwareIds.Contains(childHardwareId));
			}

			return device;
		}

		/// <summary>
		/// Get DeviceNode:
		///   match instanceId against DeviceNode.InstanceID
		///
		/// </summary>
		/// <param name="hardwareId">InstanceID</param>
		/// <returns></returns>
		/// 
		public static DeviceNode GetDeviceFromInstanceId(string instanceId)
		{
			DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

			// search parent devices
			var device = DORVETRO.CM.DeviceClass.Media.Devices
				.SingleOrDefault(device => device.InstanceID == instanceId);

			// search child devices
			if(device == null)
				device = DORVETRO.CM.DeviceClass.Media.Devices.SelectMany(device => device.Children).SingleOrDefault(child => child.InstanceID == instanceId);

			return device;
		}

		/// <summary>
		/// Calls DORVETRO.Inf.Inf.GetDriverStoreName, return null on error
		/// </summary>
		/// <param name="oemInf">The published INF file name, e.g. oem7.inf</param>
		/// <returns>string</returns>
		public static string GetOriginalInf(string oemInf)
		{
			DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

			string originalInfPath = null;
			try
			{
				// The published name such as oem7.inf is resolved under %windir%\INF. Any failure
				// is logged and null is returned instead of throwing.
				originalInfPath = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", oemInf));
			}
			catch (Exception ex)
			{
				logWrite($"Warning: GetOriginalInf({oemInf})\n{ex}");
			}

			return originalInfPath;
		}

		/// <summary>
		/// Calls GetDeviceFromHardwareId
		/// get the DriverInfPath which is the published (oem), e.g. oem7.inf
		/// </summary>
		/// <param name="hardwareId"></param>
		/// <param name="childHardwareId"></param>
		/// <returns></returns>
		public static string GetPublishedInf(string hardwareId, string childHardwareId = null)
		{
			var device = GetDeviceFromHardwareId(hardwareId, childHardwareId);

			return device?.DriverInfPath;
		}

		public class DeviceInfo
		{
			public string PublishedInf { get; set; }
			public string OriginalInf { get; set; }
			public string InstanceId { get; set; }
			public string FriendlyName { get; set; }
			public string DriverVersion { get; set; }
			public DateTime DriverDate { get; set; }
			public bool Present { get; set; }
			public bool? PhantomDevice { get; set; }
			public override string ToString()
			{
				string phantom = null;
				if (PhantomDevice != null) phantom = $"Phantom: \t{PhantomDevice}\n";

				return $"PublishedInf: \t{PublishedInf}\nOriginalInf: \t{OriginalInf}\nInstanceId: \t{InstanceId}\nFriendlyName: \t{FriendlyName}\nDriverVersion: \t{DriverVersion}\nPresent: \t{Present}\n{phantom}";
			}
		}

		/// <summary>
		/// Uses the static MediaDevices cache. It is filled on the first call and never refreshed,
		/// so later device changes are not seen until it is reset to null.
		/// </summary>
		public static List<DeviceInfo> GetDevicesFromInf(string oemInf)
		{
			List<DeviceInfo> deviceInfo = new List<DeviceInfo>();

			DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

			if (MediaDevices == null)
				MediaDevices = DORVETRO.CM.DeviceClass.Media.Devices;

			// Recursive match over the whole device tree. Only nodes whose published INF equals
			// oemInf exactly, compared case-sensitively, are kept.
			List<DeviceNode> matchingDevices = findMatchingDevices(MediaDevices, oemInf);

			foreach (var device in matchingDevices)
			{
				string originalInf = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", device.DriverInfPath));
				if (originalInf != null)
					originalInf = Path.GetFileNameWithoutExtension(originalInf).ToUpper() + Path.GetExtension(originalInf);

				deviceInfo.Add(new DeviceInfo
				{
					PublishedInf = device.DriverInfPath,
					OriginalInf = originalInf,
					InstanceId = device.InstanceID,
					FriendlyName = device.FriendlyName,
					DriverVersion = device.Version,
					Present = device.IsPresent
				});
			}

			return deviceInfo;
		}

		private static List<DeviceNode> findMatchingDevices(IEnumerable<DeviceNode> devices, string oemInf)
		{
			List<DeviceNode> matchingDevices = new List<DeviceNode>();
			foreach (var device in devices)
			{
				// A node counts when its instance ID names a DORVETRO software-enumerated driver
				// or its provider starts with DORVETRO. It is added only when its published INF
				// equals oemInf.
				if ((device.InstanceID.Contains("SWD\\DRIVERENUM\\DORVETRO") || device.DriverProvider.StartsWith("DORVETRO", StringComparison.OrdinalIgnoreCase))
						&& device.DriverInfPath == oemInf)
					matchingDevices.Add(device);

				// Children are searched whether or not the parent matched, so a child can be
				// returned without its parent.
				if (device.Children != null && device.Children.Any())
				{
					matchingDevices.AddRange(findMatchingDevices(device.Children, oemInf));
				}
			}
			return matchingDevices;
		}

		public static List<DeviceInfo> GetDevicesFromInfViaWMI(string oemInf)
		{
			List<DeviceInfo> deviceInfo = new List<DeviceInfo>();

			// The backslashes are doubled twice: once for C# and once for WQL LIKE, so WMI sees
			// one literal backslash in each position.
			string query = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%SWD\\\\DRIVERENUM\\\\%DORVETRO%' OR Manufacturer = '(Generic USB Audio)' OR Manufacturer LIKE 'DORVETRO%'";
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

			foreach (ManagementObject entity in searcher.Get())
			{
				string deviceId = (string)entity["DeviceID"];
				string deviceStatus = (string)entity["Status"];

				// Each WMI hit is checked again against the device tree, because the WMI query
				// alone cannot give the published INF path.
				var device = GetDeviceFromInstanceId(deviceId);

				if (device?.DriverInfPath == oemInf)
				{
					string friendlyName = (string)entity["Name"];
					// The cast to bool throws when WMI returns null for Present.
					bool present = (bool)entity["Present"];

					deviceInfo.Add(new DeviceInfo { PublishedInf = oemInf, InstanceId = deviceId, FriendlyName = friendlyName, Present = present });
				}
			}

			return deviceInfo;
		}

		public static List<DeviceInfo> GetDevicesFromInfViaPS(string oemInf)
		{
			List<DeviceInfo> devices = enumDevicesViaPS();

			return devices.Where(x => x.PublishedInf == oemInf).ToList();
		}


		/// <summary>
		/// Runs powershell.exe as resolved from PATH and asks it for its own full path. The exit
		/// code is 0 only when that path contains the system folder. The probe also stores the path
		/// in _pwshPath through OutputDataReceived.
		/// </summary>
		private static bool pwshPathValid()
		{
			var sysFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);

			// Validate powershell path contains system32 folder (@pwshPath)
			int exitCode = ExecProcess("powershell.exe", $"-NoProfile -ExecutionPolicy ByPass -Command \"& {{ $psPath = (Get-Command powershell).Definition; Write-Output \\\"pwshPath:$psPath\\\"; if($psPath.ToLower().Contains('{sysFolder.ToLower()}')) {{ exit 0 }} else {{ exit 1 }} }}\"", sysFolder, null, null, true);
			return exitCode == 0;
		}
		/// <summary>
		/// Runs a PowerShell command with the path found by pwshPathValid and returns its stdout.
		/// Returns null when the probe fails or command is null. Stderr is only logged.
		/// </summary>
		private static string executePSCommand(string command)
		{
			string output = null;

			// Execute PowerShell command and capture output
			if (pwshPathValid() && (command is not null))
			{
				// CRLF is collapsed to spaces so a multi-line script passes as one -Command
				// argument. A bare LF is left as it is.
				string pwshCmd = "\"" + command.Replace("\r\n", " ") + "\"";
				ProcessStartInfo _psi = new ProcessStartInfo
				{
					FileName = _pwshPath ?? "",
					Arguments = $"-ExecutionPolicy Bypass -NoProfile -Command " + pwshCmd,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				// Start the process
				using (Process process = new Process { StartInfo = _psi })
				{
					process.Start();
					// Read the output, and the errors alongside it so neither pipe can fill and stall
					var errorTask = process.StandardError.ReadToEndAsync();
					output = process.StandardOutput.ReadToEnd();
					string error = errorTask.Result;
					process.WaitForExit();

					if (!string.IsNullOrEmpty(error))
						logWrite("Error: " + error, EventLogEntryType.Error);
				}
			}

			return output;
		}

		/// <summary>
		/// Lists DORVETRO and Generic USB Audio PnP devices, phantom ones included, through
		/// PowerShell. Each device is matched with INF data from %windir%\INF to fill the original
		/// name, version and date.
		/// </summary>
		private static List<DeviceInfo> enumDevicesViaPS()
		{
			List<DeviceInfo> deviceInfo = new List<DeviceInfo>();

			// ConvertTo-Json turns a single object into a JSON object, not an array. The one-item
			// case is wrapped in brackets so that deserializing into a List always works.
			string command = @"$devices = @();
            $devices += Get-PnpDevice | Where-Object {
                (($_.InstanceId -like '*SWD\DRIVERENUM\*DORVETRO*' -or $_.Manufacturer -eq '(Generic USB Audio)') -and $_.Problem -eq 'CM_PROB_PHANTOM') -or
                (($_.InstanceId -like '*SWD\DRIVERENUM\*DORVETRO*' -or $_.Manufacturer -like 'DORVETRO*'))
            } | ForEach-Object {
                $device = $_;
                $infName = Get-PnpDeviceProperty -InstanceId $device.InstanceId -KeyName 'DEVPKEY_Device_DriverInfPath';
                [PSCustomObject]@{
                    PhantomDevice = ($_.Problem -eq 'CM_PROB_PHANTOM');
                    Data = $device;
                    PublishedInf = $infName.Data;
                    InstanceId = $device.InstanceId;
                    Present = $device.Present;
                    FriendlyName = $device.FriendlyName;
                }
            } | Sort-Object -Property FriendlyName,Class;
            if ($devices.Count -eq 1) {
                '[' + $($devices | ConvertTo-Json -Depth 10) + ']';
            }
            else {
                $devices | ConvertTo-Json -Depth 10;
            }";
			string output = executePSCommand(command);

			if (!string.IsNullOrEmpty(output))
			{
				// Reads and parses every INF in %windir%\INF, once per call to this method.
				var infInfo = getInfInfo();

				if (output is not null)
				{
					/// Deserialize json array
					/// Publish Inf is converted to original Inf and add driver version and date
					deviceInfo = JsonConvert.DeserializeObject<List<DeviceInfo>>(output);
					if (deviceInfo is not null)
					{
						foreach (DeviceInfo device in deviceInfo)
						{
							if (device.PublishedInf is not null)
							{
								// Case-insensitive substring match against the full path of each
								// INF, e.g. "oem1.inf" also matches "...\oem12.inf"; the first
								// file in enumeration order wins.
								var info = infInfo.FirstOrDefault(x => (x.PublishedInf is not null) && (x.PublishedInf.ToLower().Contains(device.PublishedInf.ToLower())));
								if (info is not null)
								{
									device.OriginalInf = info.OriginalInf;
									device.DriverVersion = info.DriverVer;
									device.DriverDate = info.DriverDate;
								}
								else
								{
									// With no INF data, the published name stands in as the
									// original name and the date is MinValue, so callers can tell
									// that it was not resolved.
									device.OriginalInf = device.PublishedInf;
									device.DriverDate = DateTime.MinValue;
								}
							}
						}
					}
				}
			}

			return deviceInfo;
		}

		/// <summary>
		/// Details read from an INF file in the Windows INF folder:
		/// published file, original name (derived from CatalogFile), provider and DriverVer.
		/// </summary>
		public class InfInfo
		{
			public string PublishedInf { get; set; }
			public string OriginalInf { get; set; }
			public string Provider { get; set; }
			public string CatalogFile { get; set; }
			public string DriverVerFull { get; set; }
			public string DriverVer { get; set; }
			public DateTime DriverDate { get; set; }
		}


		/// <summary>
		/// searchString, when given, keeps only INFs whose provider line contains it, compared
		/// case-insensitively. An INF is listed only when provider, CatalogFile and DriverVer were
		/// all found.
		/// </summary>
		private static List<InfInfo> getInfInfo(string searchString = null)
		{
			List<InfInfo> infInfo = new List<InfInfo>();

			// Define the INF directory
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");

			// Get the list of .inf files in the directory
			string[] infFiles = Directory.GetFiles(path, "*.inf");
			if (infFiles.Length > 0)
			{
				/// Loop through files to get provider and DeviceVer
				foreach (string file in infFiles)
				{
					InfInfo inf = new InfInfo();
					inf.PublishedInf = file;
					// Every INF in the folder is read in full; a read error on any file is not
					// caught and ends the whole scan.
					string[] lines = File.ReadAllLines(file);
					string[] trimmedLines = lines.Select(line => line.Trim()).ToArray();

					bool validProvider = false;
					bool validCatalog = false;
					bool validDriverVer = false;

					foreach (var line in trimmedLines)
					{
						/// Check provider
						if (line.StartsWith("Provider", StringComparison.OrdinalIgnoreCase))
						{
							if (line.Contains("%"))
							{
								/// Find original from matching definition
								/// e.g. Provider   = "%DORVETRO%"
								///   %DORVETRO%         = ".
								///   DORVETRO Ltd.      =
								///
								string searchStr = line.Substring(line.IndexOf("%") + 1, line.LastIndexOf("%") - line.IndexOf("%") - 1);
								// Matches a line that starts with the token and then "=".
								// Regex.Escape keeps characters in the token from acting as regex
								// syntax.
								string providerLine = trimmedLines.FirstOrDefault(line => Regex.IsMatch(line.Trim(), $@"^{Regex.Escape(searchStr)}\s*="));
								if (providerLine is not null && (searchString is null || providerLine.ToLower().Contains(searchString.ToLower())))
								{
									validProvider = true;
									// Split('=')[1] keeps only the text between the first and
									// second '='. A provider string containing '=' is cut short.
									inf.Provider = providerLine.Split('=')[1].Replace("  ", " ").Replace("\"", "").Trim();
								}
							}
							else
							{
								if (searchString is null || line.ToLower().Contains(searchString.ToLower()))
								{
									validProvider = true;
									inf.Provider = line.Split('=')[1].Replace("  ", " ").Replace("\"", "").Trim();
								}
							}
						}

						/// CatalogFile and DriverVer may come before or after the provider line
						{
							/// Check catalogFile to compare with original name
							if (line.StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase))
							{
								validCatalog = true;
								/// Get catalogFile as an check
								inf.CatalogFile = line.Split('=')[1].Replace("  ", " ").Trim();
								// The original INF name comes from the catalog name with ".cat"
								// changed to ".inf", e.g. "thxhdaudio.cat" gives "thxhdaudio.inf".
								// This holds only when both files share a base name.
								inf.OriginalInf = inf.CatalogFile.Replace(" ", "").Replace(".cat", ".inf").Trim();
							}

							/// Check driver version
							if (line.StartsWith("DriverVer", StringComparison.OrdinalIgnoreCase))
							{
								validDriverVer = true;
								inf.DriverVerFull = line.Replace("  ", " ");

								/// Check if it matches the expected format (date,version)
								string[] verLineSplit = line.Split('=');
								if (verLineSplit.Length == 2)
								{
									string[] driverVerSplit = verLineSplit[1].Trim().Split(',');
									if (driverVerSplit.Length == 2)
									{
										/// Extract date and version
										inf.DriverDate = DateTime.Parse(driverVerSplit[0].Trim(), CultureInfo.InvariantCulture);
										inf.DriverVer = driverVerSplit[1].Trim();
									}
								}
							}
						}

						/// Got all data
						if (validProvider && validCatalog && validDriverVer)
						{
							break;
						}
					}

					/// We have driver info
					if (validProvider && validCatalog && validDriverVer)
						infInfo.Add(inf);
				}
			}
			return infInfo;
		}
		/// Generate output in same format as DorvetroAudioFix.exe -safe-uninstall
		///
		public class SafeUninstallJson
		{
			public SafeUninstallItemsJson SafeToRemove { get; set; }
			public List<UnSafeUninstallItemsJson> UnsafeToRemove { get; set; }
		}

		public class SafeUninstallItemsJson
		{
			public Dictionary<string, string> Drivers { get; set; }
			public List<string> Devices { get; set; }
		}

		public class UnSafeUninstallItemsJson
		{
			public string Driver { get; set; }
			public string OriginalName { get; set; }
			public List<string> Devices { get; set; }
		}

		public class SigningInfo
		{
			public string File { get; set; }
			public string Version { get; set; }
			public string Signer { get; set; }
		}

		/// <summary>
		/// Works out which drivers and devices can be removed with the given DORVETRO parent
		/// device. Returns null when the device is missing or has no DORVETRO child. A child INF
		/// that other kept devices also use is reported as unsafe.
		/// </summary>
		public static SafeUninstallJson SafeUninstall(string deviceInstanceId)
		{
			DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

			var dorvetroMediaDevices = DORVETRO.CM.DeviceClass.Media.Devices
				/// Filter DORVETRO Media Devices
				/// Either DeviceNode has
				///   DriverProvider contains 'DORVETRO'
				///   a Child DeviceNode with DriverProvider contains 'DORVETRO'
				///   an ExtensionInf containing Provider contains 'DORVETRO'
				///
				.Where(device =>
					device.DriverProvider.Contains("DORVETRO") ||
					device.Children.Any(child => child.DriverProvider.Contains("DORVETRO")) ||
					device.ExtensionInfs.Any(inf => inf.Provider.Contains("DORVETRO"))
				)
				.ToList();

			/// Filter out DORVETRO Media Devices based on list of instance ids to safe uninstall
			/// Produce a list of media devices that are not in instanceIds
			/// Used to compare DeviceNode children against not in instanceIds family devices
			///
			var nonDorvetroMediaDevices = dorvetroMediaDevices.Where(device => !device.InstanceID.Equals(deviceInstanceId)).ToList();

			/// Find matching DORVETRO Media Device to instance id, check if it has DORVETRO children
			var deviceToRemove = DORVETRO.CM.DeviceNode.GetByInstanceId(deviceInstanceId);
			if (deviceToRemove == null)
			{
				/// Device not found
				logWrite($"The device with instance ID {deviceInstanceId} was not found.");
				return null;
			}
			else if (!deviceToRemove.Children.Any(child => child.DriverProvider.Contains("DORVETRO")))
			{
				/// Device does not have DORVETRO children
				logWrite($"The device with instance ID {deviceInstanceId} does not have any DORVETRO children.");
				return null;
			}
			else
			{
				Dictionary<string, string> safeInfs = new Dictionary<string, string>();
				List<DeviceNode> safeDevices = new List<DeviceNode>();
				Dictionary<string, List<DeviceNode>> unsafeToRemove = new Dictionary<string, List<DeviceNode>>();

				/// Handle Parent Device with DORVETRO Inf
				if (deviceToRemove.DriverProvider.Contains("DORVETRO"))
				{
					string originalName = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", deviceToRemove.DriverInfPath));
					if (originalName is not null)
					{
						originalName = Path.GetFileName(originalName);
						// safeInfs is keyed by the published INF, which two nodes can share, e.g. two
						// children on one driver package.
						safeInfs[deviceToRemove.DriverInfPath] = originalName;
					}
				}

				/// Handle children of DORVETRO Media device to be removed
				/// Filter out children that have Providers other than DORVETRO, "some devices contain", e.g. (Generic USB Audio), but not at all children - e.g. DT990 Pro will show other providers..
				///
				/// Does child share HardwareId with devices not to be removed? (shares devices node)
				///   Yes - unsafe to uninstall, group the devices ndoes that share the same hardwareId and add to unsafeToRemove list
				///   No - child is safe to remove, get InfFile to lookup name in DriverStore, add to safeInfs
				

				/// Handle EnumeratorName USB
				if (deviceToRemove.EnumeratorName.Equals("USB"))
				{
						safeDevices.Add(deviceToRemove);
				}

				foreach (DeviceNode child in deviceToRemove.Children)
				{
					/// Skip children that aren't DORVETRO
					if (!child.DriverProvider.Contains("DORVETRO"))
						continue;

					/// Check if
					/// Filter nonDorvetroMediaDevices (Devices to keep) to see there are devices
					///   with children that share the same hardwareId as the device to be removed
					///
					var nonDorvetroChildren = nonDorvetroMediaDevices
						.SelectMany(device => device.Children)                                                  // Flattens group of devices into a single group of children
						.Where(other_child => child.HardwareIds.Intersect(other_child.HardwareIds).Any())       // Finds child devices that share a hardwareid with another group of children
						.ToList();

					/// nonDorvetroChildren > 0, we have child devices that share the device's hardwareId and have to stay
					if (nonDorvetroChildren.Count > 0)
					{
						// Keyed by published INF, which a second shared child can have too.
						unsafeToRemove[child.DriverInfPath] = nonDorvetroChildren;
					}
					/// nontDorvetroChildren == 0, not dependancy found, we can safely remove the device
					else
					{
						string originalName = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", child.DriverInfPath));
						if (originalName is not null)
						{
							originalName = Path.GetFileName(originalName);
							safeInfs[child.DriverInfPath] = originalName;
						}
					}

					// The child is listed for removal even when its driver is shared; only the
					// driver package is held back.
					safeDevices.Add(child);
				}

				/// Handle ExtensionInfs
				foreach (var extensionInf in deviceToRemove.ExtensionInfs)
				{
					if (!extensionInf.Provider.Contains("DORVETRO"))
						continue;

					// Extension INFs are always listed as safe, with no check against the devices
					// that stay.
					safeInfs[extensionInf.InfPath] = extensionInf.OriginalName;
				}

				var safeResults = new SafeUninstallJson
				{
					SafeToRemove = new SafeUninstallItemsJson
					{
						Drivers = safeInfs,
						Devices = safeDevices.Select(device => device.InstanceID).ToList()
					},
					UnsafeToRemove = unsafeToRemove.Select(kvp =>
					{
						string originalName = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", kvp.Key));
						if (originalName is not null) originalName = Path.GetFileName(originalName);
						var unsafeItems = new UnSafeUninstallItemsJson
						{
							Driver = kvp.Key,
							OriginalName = originalName,
							Devices = kvp.Value.Select(device => device.Parent.InstanceID).ToList()
						};
						return unsafeItems;
					}).ToList()
				};

				return safeResults;
			}
		}

		/// <summary>
		/// Writes media, audio processing object and software component devices to the console,
		/// with their problem code and presence, to help spot phantom devices.
		/// </summary>
		public static void ShowPhantomDevices()
		{
			DORVETRO.CM.PropertyKey.Factory = DORVETRO.PKEY.PropertyKey.DORVETROFactory;

			var dorvetroDevices = DORVETRO.CM.DeviceClass.Media.Devices
			.Where(device => device.Manufacturer == "(Generic USB Audio)")
			.ToList();

			Console.WriteLine("dorvetro_devices:");
			ShowDeviceInfo(dorvetroDevices);

			/// DORVETRO APO
			var dorvetroApoDevices = DORVETRO.CM.DeviceClass.AudioProcessingObject.Devices
			.Where(device => device.InstanceID.Contains("DORVETRO"))
			.ToList();

			Console.WriteLine("dorvetro_apo_devices:");
			ShowDeviceInfo(dorvetroApoDevices);

			/// DORVETRO Sw
			var dorvetroSwDevices = DORVETRO.CM.DeviceClass.SoftwareComponent.Devices
			.Where(device => device.InstanceID.Contains("DORVETRO"))
			.ToList();

			Console.WriteLine("dorvetro_sw_devices:");
			ShowDeviceInfo(dorvetroSwDevices);
		}

		static void ShowDeviceInfo(List<DeviceNode> devices)
		{
			foreach (DeviceNode device in devices)
			{
				// The default is phantom because reading ProblemCode can throw for a device that
				// is not present; the empty catch keeps that default.
				string problemCode = "CM_PROB_PHANTOM";
				try
				{
					uint pc = device.ProblemCode;
					if (pc == 0) problemCode = "CM_PROB_NONE";
				}
				catch
				{

				}
				Console.WriteLine($"Name:'{device.FriendlyName}'\n\tProvider: {device.DriverProvider} Inf:{Path.GetFileName(device.DriverInfPath)}\n\t{device.InstanceID} \n\t{string.Join("\n\t", device.HardwareIds)} \n\tProblemCode: {problemCode} Present: {device.IsPresent}");
			}
			Console.WriteLine("");
		}

		/// <summary>
		/// Find the published INF that references deviceId and list the other published INFs
		/// that share its DriverVer entry.
		/// </summary>
		public static void GetDeviceInfoByInf(string deviceId)
		{
			List<string> infFiles = GetInfFiles();
			List<DORVETRO.Inf.Inf> infList = new List<DORVETRO.Inf.Inf>();

			infFiles.ForEach(infFile =>
			{
				DORVETRO.Inf.Parser parser = new DORVETRO.Inf.Parser(infFile, DORVETRO.Inf.Parser.FileLocation.Published);
				try
				{
					DORVETRO.Inf.Inf parsed = parser.Parse();
					infList.Add(parsed);
				}
				catch (KeyNotFoundException)
				{
					// Skip INF files that cannot be parsed
				}
			});

			DORVETRO.Inf.Inf matchingInf = null;
			foreach (DORVETRO.Inf.Inf inf in infList)
			{
				foreach (DORVETRO.Inf.Section section in inf.Sections)
				{
					if (section.Entries.Any(entry => entry.Value.Contains(deviceId)))
					{
						matchingInf = inf;
						break;
					}
				}

				if (matchingInf != null)
					break;
			}

			if (matchingInf != null)
			{
				Console.WriteLine("Found matching Inf for " + deviceId + ": " + Path.GetFileName(matchingInf.PublishedName) + " (" + Path.GetFileName(matchingInf.OriginalName) + ")");

				var otherInfs = infList.Where(inf => !ReferenceEquals(inf, matchingInf)).ToList();
				string driverVer = GetDriverVerEntry(matchingInf);

				List<DORVETRO.Inf.Inf> childInfs = new List<DORVETRO.Inf.Inf>();
				foreach (DORVETRO.Inf.Inf other in otherInfs)
				{
					string otherDriverVer = GetDriverVerEntry(other);
					// When the matching INF has no DriverVer, driverVer is null and Equals is
					// false, so no child INFs are listed.
					if (otherDriverVer != null && otherDriverVer.Equals(driverVer, StringComparison.OrdinalIgnoreCase))
					{
						childInfs.Add(other);
					}
				}

				foreach (DORVETRO.Inf.Inf child in childInfs)
				{
					Console.WriteLine("\tChild INF: " + Path.GetFileName(child.PublishedName) + " (" + Path.GetFileName(child.OriginalName) + ")");
				}
			}
			else
			{
				Console.WriteLine("No matching Inf found.");
			}
		}

		private static string GetDriverVerEntry(DORVETRO.Inf.Inf inf)
		{
			// The section name is compared ignoring case, the key name case-sensitively. More
			// than one match throws.
			DORVETRO.Inf.Section versionSection = inf.Sections.SingleOrDefault(x => x.Name.ToLower() == "version");
			if (versionSection == null)
				return null;

			return versionSection.Entries.SingleOrDefault(x => x.Key == "DriverVer")?.Value;
		}

		private static List<string> GetInfFiles()
		{
			string infPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\INF";
			return Directory.EnumerateFiles(infPath, "oem*.inf").ToList();
		}

		/// <summary>
		/// Maps each supported feature to one CpuEnum flag; the result is NA when the value is
		/// missing or no bit is set.
		/// </summary>
		public static CpuEnum GetCpuSupport()
		{
			CpuEnum support = CpuEnum.NA;
			if (isFeatureSupported("SSE")) support |= CpuEnum.SSE;
			if (isFeatureSupported("SSE2")) support |= CpuEnum.SSE2;
			if (isFeatureSupported("AVX")) support |= CpuEnum.AVX;
			if (isFeatureSupported("AVX2")) support |= CpuEnum.AVX2;
			return support;
		}

		private static bool isFeatureSupported(string feature)
		{
			// Only processor 0's FeatureSet value is read. Each bit in the mask stands for one
			// feature.
			object featureSet = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "FeatureSet", null);
			// A REG_DWORD arrives as an int, so bit 31 shows as a negative value. The & test still
			// works because only individual bits are checked.
			if (featureSet is int value)
			{
				uint mask = getFeatureMask(feature);
				return (value & mask) != 0;
			}
			return false;
		}

		private static uint getFeatureMask(string feature)
		{
			switch (feature.ToUpper())
			{
				case "SSE":
					return 0x02000000;
				case "SSE2":
					return 0x04000000;
				case "AVX":
					return 0x10000000;
				case "AVX2":
					return 0x00000020;
				default:
					// Unknown feature names map to 0, so isFeatureSupported returns false for
					// them.
					return 0;
			}
		}

		/// <summary>
		/// With neither flag set the query has no WHERE clause and returns every PnP entity. system
		/// takes precedence over usb.
		/// </summary>
		public static List<HWIDInfo> GetHWID(bool? system = null, bool? usb = null)
		{
			string query = "SELECT * FROM Win32_PnPEntity ";
			if (system.HasValue && system.Value)
			{
				query += "WHERE PnPClass = 'Media' AND (DeviceID LIKE '%FUNC_01&VEN_10EC%' OR DeviceID LIKE '%FUNC_0721&TYPE_0B&VER_01%')";
			}
			else if (usb.HasValue && usb.Value)
			{
				query += "WHERE PnPClass = 'Media' AND DeviceID LIKE '%USB%VID_1532%'";
			}

			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
			List<HWIDInfo> hwids = new List<HWIDInfo>();

			ManagementObjectCollection results = searcher.Get();
			// Count on a ManagementObjectCollection runs through the results once, and the loop
			// below then runs through them again.
			if (results.Count > 0)
			{
				foreach (ManagementObject entity in results)
				{
					hwids.Add(new HWIDInfo
					{
						HardwareId = (string)entity["DeviceID"],
						Name = (string)entity["Name"],
						Class = (string)entity["PnpClass"]
					});
				}
			}

			return hwids;
		}

		/// <summary>
		/// Read the hardware ids listed in the DeviceExtensions sections of an INF
		/// and match them against present media devices.
		/// </summary>
		public static List<HWIDInfo> GetHWIDFromInf(string infPath)
		{
			string[] lines = File.ReadAllLines(infPath);
			List<string> patterns = new List<string>();
			string section = null;

			foreach (string rawLine in lines)
			{
				string line = rawLine.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					section = line.Substring(1, line.Length - 2).Trim();
					continue;
				}

				if (section == null)
					continue;

				// The second test already covers the first, since any "DeviceExtensions" name also
				// starts with "DeviceExtension".
				if (!section.StartsWith("DeviceExtensions", StringComparison.OrdinalIgnoreCase) && !section.StartsWith("DeviceExtension", StringComparison.OrdinalIgnoreCase))
					continue;

				if (string.IsNullOrEmpty(line) || line.StartsWith(";"))
					continue;

				string[] parts = line.Split(new char[] { '=' }, 2);
				if (parts.Length < 2)
					continue;

				string value = parts[1].Trim();
				// A ';' inside the value ends it, the same way INF comments are handled, even
				// inside quotes.
				int commentIndex = value.IndexOf(';');
				if (commentIndex >= 0)
					value = value.Substring(0, commentIndex).Trim();

				if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
					value = value.Substring(1, value.Length - 2).Trim();

				int commaIndex = value.LastIndexOf(',');
				// e.g. "Install, HDAUDIO\FUNC_01&VEN_10EC" gives "HDAUDIO\FUNC_01&VEN_10EC"; a
				// value with no comma is used whole.
				string hardwareId = commaIndex >= 0 ? value.Substring(commaIndex + 1).Trim() : value;
				if (!string.IsNullOrEmpty(hardwareId))
					patterns.Add(hardwareId);
			}

			if (patterns.Count == 0)
				return new List<HWIDInfo>();

			string query = "SELECT * FROM Win32_PnPEntity WHERE PnpClass = 'Media'";
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
			List<HWIDInfo> hwids = new List<HWIDInfo>();

			ManagementObjectCollection results = searcher.Get();
			if (results.Count > 0)
			{
				foreach (ManagementObject entity in results)
				{
					string deviceId = entity["DeviceID"] as string ?? string.Empty;
					// Case-insensitive substring match, so one device can match several patterns
					// and be added once per pattern before the grouping below.
					List<string> matches = patterns.Where(pattern => !string.IsNullOrEmpty(pattern) && deviceId.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
					foreach (string match in matches)
					{
						hwids.Add(new HWIDInfo
						{
							HardwareId = match,
							InstanceId = deviceId,
							Name = entity["Name"] as string,
							Class = entity["PnpClass"] as string,
							Description = entity["Description"] as string
						});
					}
				}
			}

			// DeviceId is never set in this method, so the grouping falls back to HardwareId and
			// keeps one device per pattern.
			return hwids.GroupBy(h => h.DeviceId ?? h.HardwareId).Select(g => g.First()).ToList();
		}

		/// <summary>
		/// Match hardware id patterns against present media devices,
		/// or monitor devices when a pattern contains MONITOR\
		/// </summary>
		public static List<HWIDInfo> GetHWIDFromList(string[] hardwareIds)
		{
			// hardwareIds is used here before the null check below, so a null array throws at this
			// line.
			logWrite($"GetHWIDFromList: Searching for {hardwareIds.Length} hardware ID patterns");
			bool monitor = false;
			foreach (string pattern in hardwareIds)
			{
				logWrite("  Pattern: " + pattern);
				// Any pattern containing MONITOR\ switches the whole query to monitor devices;
				// media patterns in the same call are then matched against monitors.
				if (pattern.IndexOf("MONITOR\\", StringComparison.OrdinalIgnoreCase) >= 0)
					monitor = true;
			}
			logWrite("-----\n");

			if (hardwareIds == null || hardwareIds.Length == 0)
				return new List<HWIDInfo>();

			List<string> patterns = hardwareIds
				.Where(p => !string.IsNullOrWhiteSpace(p))
				.Select(p => p.Trim())
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();

			if (patterns.Count == 0)
				return new List<HWIDInfo>();

			string query = "SELECT * FROM Win32_PnPEntity WHERE PnpClass = 'Media'";
			if (monitor)
			{
				query = "SELECT * FROM Win32_PnPEntity WHERE PnpClass = 'Monitor'";
			}

			List<HWIDInfo> hwids = new List<HWIDInfo>();
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
			{
				using (ManagementObjectCollection results = searcher.Get())
				{
					if (monitor)
						logWrite($"GetHWIDFromList: Found {results.Count} monitor devices from WMI");
					else
						logWrite($"GetHWIDFromList: Found {results.Count} media devices from WMI");

					foreach (ManagementBaseObject entity in results)
						logWrite($"  DeviceID: {entity["DeviceID"]}, Name: {entity["Name"]}");
					logWrite("-----\n");

					foreach (ManagementObject entity in results)
					{
						string deviceId = entity["DeviceID"] as string ?? string.Empty;
						if (monitor)
							deviceId = deviceId.Replace("DISPLAY", "MONITOR");

						List<string> matches = patterns.Where(p => !string.IsNullOrEmpty(p) && deviceId.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
						if (matches.Count == 0)
							continue;

						foreach (string match in matches)
						{
							hwids.Add(new HWIDInfo
							{
								HardwareId = match,
								DeviceId = deviceId,
								InstanceId = deviceId,
								Name = entity["Name"] as string,
								Class = entity["PnpClass"] as string,
								Description = entity["Description"] as string
							});
						}
					}
				}
			}

			// Groups by device ID, so each device appears once, with the first pattern that
			// matched it.
			return hwids.GroupBy(h => h.DeviceId ?? h.HardwareId).Select(g => g.First()).ToList();
		}

		/// <summary>
		/// List present devices of pnpClass (Media by default) whose device id starts with prefix,
		/// with the hardware id cut after the SUBSYS_ part
		/// </summary>
		public static List<HWIDInfo> GetHWIDFromWMI(string pnpClass = "Media", string prefix = "HDAUDIO")
		{
			logWrite("GetHWIDFromWMI: Querying Win32_PnPEntity for PnpClass='" + pnpClass + "'");
			string query = $"SELECT * FROM Win32_PnPEntity WHERE PnpClass = '{pnpClass}'";
			List<HWIDInfo> hwids = new List<HWIDInfo>();

			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
			{
				using (ManagementObjectCollection results = searcher.Get())
				{
					logWrite($"GetHWIDFromList: Found {results.Count} media devices from WMI");
					foreach (ManagementBaseObject entity in results)
						logWrite($"  DeviceID: {entity["DeviceID"]}, Name: {entity["Name"]}");
					logWrite("-----\n");

					foreach (ManagementObject entity in results)
					{
						string deviceId = entity["DeviceID"] as string ?? string.Empty;
						if (!deviceId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
							continue;

						string hardwareId;
						int subsysIndex = deviceId.IndexOf("SUBSYS_", StringComparison.OrdinalIgnoreCase);
						if (subsysIndex >= 0)
						{
							// Keeps "SUBSYS_" and the eight hex digits after it, e.g.
							// "HDAUDIO\FUNC_01&VEN_10EC&DEV_0287&SUBSYS_1028087C&REV_1000" gives
							// "...&SUBSYS_1028087C". Min stops the cut at a shorter string.
							int length = Math.Min(deviceId.Length, subsysIndex + "SUBSYS_".Length + 8);
							hardwareId = deviceId.Substring(0, length);
						}
						else
						{
							hardwareId = deviceId;
						}

						hwids.Add(new HWIDInfo
						{
							HardwareId = hardwareId,
							DeviceId = deviceId,
							InstanceId = deviceId,
							Name = entity["Name"] as string,
							Class = entity["PnpClass"] as string,
							Description = entity["Description"] as string
						});
					}
				}
			}

			return hwids.GroupBy(h => h.DeviceId ?? h.HardwareId).Select(g => g.First()).ToList();
		}

		public static bool IsExtensionInf(string path)
		{
			bool isExtension = false;
			string[] lines = File.ReadAllLines(path);
			if (lines != null)
			{
				// SingleOrDefault throws when more than one line contains both "class" and
				// "extension". Any line, including a comment, can match.
				string classLine = lines.SingleOrDefault(x => x.ToLower().Contains("class") && x.ToLower().Contains("extension"));
				if (classLine != null)
				{
					isExtension = true;
				}
			}
			return isExtension;
		}

		public static string GetExtensionInf(string path)
		{
			string extensionInf = null;
			// Returns the first INF found anywhere under path that looks like an extension INF, or
			// null. The same SingleOrDefault rule as IsExtensionInf applies to each file.
			string[] infFiles = Directory.GetFiles(path, "*.inf", SearchOption.AllDirectories);
			if (infFiles != null)
			{
				foreach (string infFile in infFiles)
				{
					string[] lines = File.ReadAllLines(infFile);
					if (lines != null)
					{
						string classLine = lines.SingleOrDefault(x => x.ToLower().Contains("class") && x.ToLower().Contains("extension"));
						if (classLine != null)
						{
							extensionInf = infFile;
							break;
						}
					}
				}
			}
			return extensionInf;
		}

		public static List<HWIDInfo> GetHWIDAudio()
		{
			List<HWIDInfo> hwids = new List<HWIDInfo>();
			string query = "SELECT * FROM Win32_SoundDevice";

			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
			{
				using (ManagementObjectCollection soundDevices = searcher.Get())
				{
					foreach (ManagementObject soundDevice in soundDevices)
					{
						string deviceId = soundDevice["DeviceID"]?.ToString();
						if (string.IsNullOrEmpty(deviceId))
							continue;

						// DeviceID contains backslashes, which must be doubled inside a WQL string
						// literal.
						string pnpQuery = "SELECT * FROM Win32_PnPEntity WHERE DeviceID = '" + EscapeWmiString(deviceId) + "'";
						using (ManagementObjectSearcher pnpSearcher = new ManagementObjectSearcher(pnpQuery))
						{
							using (ManagementObjectCollection pnpEntities = pnpSearcher.Get())
							{
								foreach (ManagementObject pnpEntity in pnpEntities)
								{
									string[] hardwareIds = (string[])pnpEntity["HardwareID"];
									if (hardwareIds != null)
									{
										foreach (string hardwareId in hardwareIds)
										{
											hwids.Add(new HWIDInfo
											{
												Name = soundDevice["Name"].ToString(),
												HardwareId = hardwareId,
												DeviceId = deviceId,
												Class = soundDevice.ClassPath.ClassName
											});
										}
									}
								}
							}
						}
					}
				}
			}

			return hwids;
		}

		/// <summary>
		/// Hardware ids listed in the INF's device section (taken from the Manufacturer
		/// section when infSection is not given) that match present sound devices.
		/// </summary>
		public static List<string> GetInfHwidFromDevices(string infPath, string infSection = null)
		{
			DORVETRO.Inf.Parser parser = new DORVETRO.Inf.Parser(infPath, DORVETRO.Inf.Parser.FileLocation.Absolute);
			DORVETRO.Inf.Inf inf = parser.Parse();

			if (infSection == null)
			{
				// More than one Manufacturer section, or more than one entry with values, makes
				// SingleOrDefault throw.
				DORVETRO.Inf.Section manufacturer = inf.Sections.SingleOrDefault(x => x.Name.ToLower() == "manufacturer");
				DORVETRO.Inf.Entry entry = manufacturer?.Entries.SingleOrDefault(x => x.Values.Count > 0);
				infSection = entry?.Values.FirstOrDefault() as string;
			}

			List<string> hwids = new List<string>();
			List<HWIDInfo> devices = GetHWIDAudio();
			foreach (HWIDInfo device in devices)
			{
				string hwid = device.HardwareId;
				if (hwid != null)
				{
					// FirstOrDefault is not null-checked, so an INF without a matching section
					// throws here.
					hwids.AddRange(inf.Sections
						.FirstOrDefault(x => x.Name.ToLower().StartsWith(infSection?.ToLower() + "."))
						.Entries
						.Select(x => x.Values)
						.SelectMany(list => list)
						.OfType<string>()
						.Where(entry => hwid.Contains(entry))
						.ToList());
				}
			}

			return hwids.Distinct().ToList();
		}

		private static string EscapeWmiString(string s)
		{
			// Only backslashes are escaped; quotes are left as they are and callers escape them
			// where needed.
			return s?.Replace("\\", "\\\\");
		}

		/// <summary>
		/// Lists the ComputerIds entries whose stored text is exactly
		/// "SystemManufacturer&amp;SystemFamily"; the braces are removed from each matching GUID
		/// name.
		/// </summary>
		public static List<CHIDInfo> GetCHID()
		{
			List<CHIDInfo> chids = new List<CHIDInfo>();
			// Open the "Current" key in SYSTEM\HardwareConfig where "SystemManufacturer" and "SystemFamily" are stored.
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\HardwareConfig\Current", false);

			if (key != null)
			{
				object systemManufacturer = key.GetValue("SystemManufacturer");
				object systemFamily = key.GetValue("SystemFamily");
				object baseBoardProduct = key.GetValue("BaseBoardProduct");
				object systemSku = key.GetValue("SystemSKU");

				string sysManu = $"{systemManufacturer}&{systemFamily}";
				RegistryKey ids = key.OpenSubKey("ComputerIds");
				if (ids != null)
				{
					string[] items = ids.GetValueNames();

					foreach (string item in items)
					{
						string sysInfo = (string)ids.GetValue(item);
						if (sysInfo == sysManu)
						{
							string chid = item.Replace("{", "").Replace("}", "");
							chids.Add(new CHIDInfo
							{
								SystemManufacturer = (string)systemManufacturer,
								SystemFamily = (string)systemFamily,
								CHID = chid,
								BaseBoardProduct = (string)baseBoardProduct,
								SystemSKU = (string)systemSku
							});
						}
					}
				}
			}
			return chids;
		}

		public static THXAPOSupportInfo GetTHXAPOSupport(string DORVETROExtInfPath)
		{

			THXAPOSupportInfo support = null;
			HWIDInfo hwid = GetHWID(system: true).FirstOrDefault();

			if (hwid is not null)
			{
				// Only the first system audio device is checked. A hardware ID without a SUBSYS_
				// part has no SSID, and is not found.
				var parts = GetSSID(hwid?.HardwareId);

				support = new THXAPOSupportInfo
				{
					HardwareId = hwid?.HardwareId,
					SSID = parts,
					Found = false
				};

				string infText = File.ReadAllText(DORVETROExtInfPath);
				// Plain substring test of the SSID against the whole INF text, case-sensitive and
				// with no parsing of the INF.
				support.Found = support.SSID is not null && infText.Contains(support.SSID);

				// Open the "SystemFamily" key
				RegistryKey systemFamilyKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\HardwareConfig\Current", false);
				if (systemFamilyKey != null)
				{
					support.Name = (string)systemFamilyKey.GetValue("SystemFamily");
					// Close the registry key
					systemFamilyKey.Close();
				}
			}

			return support;
		}

		/// <summary>
		/// Expected output : 
		/// pnputil.exe /enum-drivers
		///
		/// Microsoft PnP Utility
		///
		/// Published Name:     oem1.inf
		/// Original Name:      thxspatialaudioext64.inf
		/// Provider Name:      DORVETRO Ltd.
		/// Class Name:         Extensions
		/// Class GUID:         {e2f84ce7-8efa-411c-aa69-97454ca4cb57}
		/// Driver Version:     11/26/2015 1.0.0.0
		/// Signer Name:        Microsoft Windows Hardware Compatibility Publisher
		///
		/// Published Name:     oem2.inf
		/// Original Name:      thxspatialaudio64.inf
		/// Provider Name:      DORVETRO Ltd.
		/// Class Name:         Extensions
		/// Class GUID:         {e2f84ce7-8efa-411c-aa69-97454ca4cb57}
		/// Driver Version:     11/26/2015 1.0.0.0
		/// Signer Name:        DorvetroMediaDriversTest
		/// 
		public static List<EnumDriverItem> EnumDrivers()
		{
			// The captured pnputil output is cleared first, because the output handler appends to
			// it and the field is shared across calls.
			enumDORVETRODriversData = null;
			
			List<EnumDriverItem> items = new List<EnumDriverItem>();

			string execPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe");
			/// WARNING: This function can output a lot of formatting data, some of it unprintable control characters.
			ExecProcess(execPath, "/enum-drivers", null, EnumDORVETRODriversOutputDataReceived, EnumDORVETRODriversErrorDataReceived);

			if (enumDORVETRODriversData != null)
			{
				EnumDriverItem item = new EnumDriverItem();
				// Each record is expected to have exactly these seven fields in this order. Fields
				// are matched by position, not by the label before the colon.
				List<string> properties = enumPropertyNames.ToList();
				string[] lines = enumDORVETRODriversData.Split('\n');

				int count = 0;
				foreach (string line in lines)
				{
					// A blank line starts a new record. Lines before the first blank line, such as
					// the pnputil banner, are skipped because count starts at 0.
					if (line.Length == 0)
					{
						/// blank line
						/// Reset count for next record
						count = properties.Count();
						continue;
					}

					if (count > 0)
					{
						// e.g. with count 7 this gives index 0, "Published Name", and with count 1
						// it gives index 6, "Signer Name".
						string name = properties.ElementAt(properties.Count() - count);

						/// First in set
						if (count == properties.Count())
							item = new EnumDriverItem();

						// Only the first ':' separates label and value, so values with colons such
						// as GUIDs or times stay whole.
						string[] split = line.Split(new char[] { ':' }, 2);
						if (split.Length == 2)
							setEnumItem(name, split[1].Trim(), item);

						/// Add last in set
						if (properties.IndexOf(name) == properties.Count() - 1)
							items.Add(item);

						count--;
					}
				}
			}
			return items;
		}

		private static string enumDORVETRODriversData = null;

		public static string[] enumPropertyNames =
		{
			"Published Name",
			"Original Name",
			"Provider Name",
			"Class Name",
			"Class GUID",
			"Driver Version",
			"Signer Name",
		};

		static void setEnumItem(string name, string value, EnumDriverItem item)
		{
			switch (name)
			{
				case "Published Name":
					item.PublishedName = value;
					break;
				case "Original Name":
					item.OriginalName = value;
					break;
				case "Provider Name":
					item.ProviderName = value;
					break;
				case "Class Name":
					item.ClassName = value;
					break;
				case "Class GUID":
					item.ClassGuid = value;
					break;
				case "Driver Version":
					item.DriverVersion = value;
					break;
				case "Signer Name":
					item.SignerName = value;
					break;
			}
		}

		public static List<DeviceItem> EnumDORVETRODevices(string deviceId)
		{
			List<DeviceItem> devices = new List<DeviceItem>();

			if (!string.IsNullOrEmpty(deviceId))
			{
				DeviceNode device = GetMediaDevice(deviceId);
				if(device != null)
				{
					string originalName = null;
					/// Handle ExtensionInf, e.g. thxspatialaudioext64.inf
					if(device.ExtensionInfs.Count > 0)
					{
						// SingleOrDefault gives null when no extension INF has a DORVETRO
						// provider, and throws when more than one does.
						ExtensionInf extensionInf = device.ExtensionInfs.SingleOrDefault(x => x.Provider.Contains("DORVETRO"));
						originalName = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", extensionInf.InfPath));
						devices.Add(new DeviceItem { Name = device.FriendlyName, DeviceID = deviceId, InstanceID = extensionInf.HardwareId, PublishedName = extensionInf.InfPath, OriginalName = Path.GetFileName(originalName) });

					}
					else
					{
						originalName = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", device.DriverInfPath));
						devices.Add(new DeviceItem { Name = device.FriendlyName, DeviceID = deviceId, InstanceID = device.InstanceID, PublishedName = device.DriverInfPath, OriginalName = Path.GetFileName(originalName) });
					}

					/// Handle children, e.g. thxhdaudio.inf
					device.Children.Where(x => x.InstanceID.Contains("DORVETRO")).ToList().ForEach(child =>
					{
						originalName = DORVETRO.Inf.Inf.GetDriverStoreName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", child.DriverInfPath));
						devices.Add(new DeviceItem { Name = child.FriendlyName, DeviceID = deviceId, InstanceID = child.InstanceID, PublishedName = child.DriverInfPath, OriginalName = Path.GetFileName(originalName) });
					});
				}
			}
			return devices;
		}

		public static int THXUSBInstallCount(List<EnumDriverItem> driverList)
		{
			return driverList.Where(x => x.OriginalName?.ToLower() == "thxusbapo.inf").Count();
		}

		public static bool HasMultiTHXUSBInstall(List<EnumDriverItem> driverList)
		{
			return driverList.Where(x => x.OriginalName?.ToLower() == "thxusbapo.inf").Count() > 1;
		}

		public static bool HasTHXUSBInstall(List<EnumDriverItem> driverList)
		{
			return driverList.Where(x => x.OriginalName?.ToLower() == "thxusbapo.inf").Count() > 0;
		}

		public static bool HasDORVETROSystemInstall(List<EnumDriverItem> driverList)
		{
			return driverList.Where(x => x.OriginalName?.ToLower() == "thxhdaudio.inf").Count() > 0;
		}

		public static void EnumDORVETRODriversOutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			/// WARNING: This function can output a lot of formatting data, some of it unprintable control characters.
			if (e.Data != null) enumDORVETRODriversData = enumDORVETRODriversData + e.Data + "\n";
		}

		public static void EnumDORVETRODriversErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (e.Data != null) logWrite($"EnumDORVETRODriversErrorDataReceived stderr: {e.Data}");
		}

		/// <summary>
		/// Query Win32_PnPSignedDriver for the drivers with the given DriverName, e.g. RTKVHD64.sys
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public static List<PnpSignedDriverInfo> GetPnPSignedDrivers(string name = null)
		{
			// Constructing the WMI query
			string query = $"SELECT * FROM Win32_PnPSignedDriver WHERE DriverName = '{EscapeWmiString(name)?.Replace("'", "\\'")}'";

			// Initializing the ManagementObjectSearcher with the WMI query
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

			List<PnpSignedDriverInfo> drivers = new List<PnpSignedDriverInfo>();

			// Retrieving the results
			ManagementObjectCollection results = searcher.Get();
			if (results.Count > 0)
			{
				foreach (ManagementObject entity in results)
				{
					drivers.Add(new PnpSignedDriverInfo
					{
						ClassGuid = (string)entity["ClassGuid"],
						CompatID = (string)entity["CompatID"],
						Description = (string)entity["Description"],
						DeviceClass = (string)entity["DeviceClass"],
						DeviceID = (string)entity["DeviceID"],
						DeviceName = (string)entity["DeviceName"],
						DriverDate = (string)entity["DriverDate"],
						// driver name oem1.inf
						DriverName = (string)entity["DriverName"],
						DriverProviderName = (string)entity["DriverProviderName"],
						DriverVersion = (string)entity["DriverVersion"],
						FriendlyName = (string)entity["FriendlyName"],
						HardWareID = (string)entity["HardWareID"],
						// inf thxaudiofx.inf_amd64_9684a52317e6a49a
						InfName = (string)entity["InfName"],
						Manufacturer = (string)entity["Manufacturer"],
						Signer = (string)entity["Signer"]
					});
				}
			}

			return drivers;
		}

		/// <summary>
		/// Runs devcon only when its signature check passes. remove takes precedence over rescan,
		/// so both cannot run in one call.
		/// </summary>
		public static void Devcon(string devconPath, bool remove, bool rescan)
		{
			// Remove Realtek Device node
			if (SignCheck(devconPath + "\\devcon_amd64.exe") == SignCheckEnum.SignatureValid)
			{
				if (remove)
				{
					var deviceInfo = Utils.GetPnPSignedDrivers("RTKVHD64.sys");
					if (deviceInfo.Count > 0)
					{
						logWrite($"Devcon: Found DeviceID: {deviceInfo[0].DeviceID}");
						// Only the first device that uses the driver is removed, even when more
						// than one is listed.
						ExecProcess($"{devconPath}\\devcon_amd64.exe", $"remove \"{deviceInfo[0].DeviceID}\"", null);
					}
				}
				else if (rescan)
				{
					logWrite($"Devcon: Recan devices. Realtek should be back");
					ExecProcess($"{devconPath}\\devcon_amd64.exe", $"rescan", null);
				}
			}
			else
			{
				logWrite($"Devcon {devconPath}\\devcon_amd64.exe signature invalid");
			}
		}

		/// <summary>
		/// devcon remove locks HD Audio Service so it has to be restarted after
		/// devcon rescan, else you have to restart the system
		/// </summary>
		public static void RtkAudioSvc()
		{
			/// Restart Rtk Audio Svc to clear held write lock once Realtek device node is uninstalled
			string serviceName = "RtkAudioUniversalService";
			var svc = GetService(serviceName);
			if (svc != null)
			{
				StopService(serviceName);
				svc = GetService(serviceName);
				logWrite($"{serviceName} {svc?.Status}");
				System.Threading.Thread.Sleep(2000);
				StartService(serviceName);
				svc = GetService(serviceName);
				logWrite($"{serviceName} {svc?.Status}");
				System.Threading.Thread.Sleep(2000);
			}
		}

		public static ServiceController GetService(string name)
		{
			/// https://learn.microsoft.com/en-us/dotnet/api/system.serviceprocess.servicecontroller?view=dotnet-plat-ext-8.0
			///
			ServiceController svcManager = null;

			try
			{
				ServiceController[] myServices = ServiceController.GetServices();

				/// find service info for the service name
				svcManager = myServices.
						FirstOrDefault(s => s.ServiceName.ToLower()
							== (name.ToLower() ?? ""));

				if (svcManager == null)
					logWrite("GetService: " + name + " not found");
			}
			catch (Exception ex)
			{
				logWrite($"Warning GetService: {ex.Message}\n" + String.Join("\n", GetStackTrace(ex)));
			}

			return svcManager;
		}

		public static List<ServiceController> GetServices(string name)
		{
			/// https://learn.microsoft.com/en-us/dotnet/api/system.serviceprocess.servicecontroller?view=dotnet-plat-ext-8.0
			///
			List<ServiceController> svcManager = new List<ServiceController>();

			try
			{
				ServiceController[] myServices = ServiceController.GetServices();

				/// Find all service names matching @name
				svcManager = myServices.
						Where(s => s.ServiceName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
			}
			catch (Exception ex)
			{
				logWrite($"Warning GetServices: {ex.Message}\n" + String.Join("\n", GetStackTrace(ex)));
			}

			return svcManager;
		}

		public static void StartService(string name)
		{
			// https://learn.microsoft.com/en-us/dotnet/api/system.serviceprocess.servicecontroller?view=dotnet-plat-ext-8.0
			//
			try
			{
				/// get pointer to the array of service name info from GetServices()
				ServiceController[] myServices = ServiceController.GetServices();

				/// find service info for the service name
				ServiceController svcManager = myServices.
						FirstOrDefault(s => s.ServiceName.ToLower()
							== (name.ToLower() ?? ""));

				/// check to see if the service is defined
				if (svcManager == null)
					logWrite("StartService: " + name + " not found");

				/// if service isn't running then start it
				if ((svcManager != null) &&
					(svcManager.Status != ServiceControllerStatus.Running))
				{
					// Start returns at once, without waiting for Running.
					svcManager.Start();
				}
			}
			catch (Exception ex)
			{
				logWrite($"Warning StartService: {ex.Message}\n" + String.Join("\n", GetStackTrace(ex)));
			}
		}

		public static void StopService(string name)
		{
			// https://learn.microsoft.com/en-us/dotnet/api/system.serviceprocess.servicecontroller?view=dotnet-plat-ext-8.0
			//
			try
			{
				/// get pointer to the array of service name info from GetServices()
				ServiceController[] myServices = ServiceController.GetServices();

				/// find service info for the service name
				ServiceController svcManager = myServices.
						FirstOrDefault(s => s.ServiceName.ToLower()
							== (name.ToLower() ?? ""));

				/// check to see if the service is defined
				if (svcManager == null)
					logWrite("StopService: " + name + " not found");

				/// if service isn't stopped then stop it
				if ((svcManager != null) &&
					(svcManager.Status == ServiceControllerStatus.Running))
				{
					svcManager.Stop();
				}
			}
			catch (Exception ex)
			{
				logWrite($"Warning StopService: {ex.Message}\n" + String.Join("\n", GetStackTrace(ex)));
			}
		}

		public static void UninstallService(string name)
		{
			try
			{
				var psi = new ProcessStartInfo
				{
					FileName = "sc.exe",
					Arguments = $"delete \"{name?.Replace("\"", "")}\"",
					CreateNoWindow = true, // optional
					UseShellExecute = false,
					RedirectStandardOutput = true,  // optional
					RedirectStandardError = true    // optional
				};

				using (var process = System.Diagnostics.Process.Start(psi))
				{
					// When sc.exe runs longer than 10 s, the reads below still block until its
					// output ends.
					process.WaitForExit(10000); // Wait up to 10 seconds

					string output = process.StandardOutput.ReadToEnd();
					string errorOutput = process.StandardError.ReadToEnd();

					logWrite("UninstallService sc.exe output: " + output);
					if (!string.IsNullOrEmpty(errorOutput))
						logWrite("UninstallService sc.exe error: " + errorOutput);
				}
			}
			catch (System.Exception ex)
			{
				logWrite($"Warning UninstallService (sc.exe): {ex.Message}\n" + String.Join("\n", GetStackTrace(ex)));
			}
		}

		public static System.Diagnostics.Process[] GetProcess(string name)
		{
			System.Diagnostics.Process[] processes = null;
			logWrite("GetProcess: " + name);
			try
			{
				processes = System.Diagnostics.Process.GetProcessesByName(name);
				foreach (var process in processes)
					logWrite($"GetProcess: Found {name} id:{process.Id}");
			}
			catch (Exception ex)
			{
				logWrite($"Warning GetProcess: {ex.Message}\n" + String.Join("\n", GetStackTrace(ex)));
			}
			// Returns null only when the lookup throws; when no process is found the array is
			// empty.
			return processes;
		}

		public static void StopProcess(string name)
		{
			logWrite("StopProcess: " + name);
			try
			{
				System.Diagnostics.Process[] processes;
				processes = System.Diagnostics.Process.GetProcessesByName(name);
				foreach (var process in processes)
				{
					logWrite($"StopProcess: Terminating {name} id:{process.Id}");
					// Kill ends the process without a clean shutdown and does not wait for it to
					// exit.
					process.Kill();
				}
			}
			catch (Exception ex)
			{
				logWrite($"Warning StopProcess: {ex.Message}\n" + String.Join("\n", GetStackTrace(ex)));
			}
		}

		/// <summary>
		/// Looks for an installed package whose full name equals the dependency's file name without
		/// extension. When none is found, it logs installed packages whose full name starts with
		/// name.
		/// </summary>
		public static void AppxPackageDependancyCheck(string name, string depFileName)
		{
			string depName = Path.GetFileNameWithoutExtension(depFileName);
			bool found = false;
			var packages = GetAppxPackage();
			foreach (Package package in packages)
			{
				if (package.Id.FullName == depName)
				{
					found = true;
					break;
				}
			}

			if (found)
			{
				logWrite("Dependancy " + depName + " Found");
			}
			else
			{
				logWrite("Dependancy " + depName + " NOT Found");
				string msg = "";
				foreach (Package package in packages)
				{
					if (package.Id.FullName.StartsWith(name))
					{
						msg += "Found dependency '" + package.Id.FullName + "'\n";
					}
				}

				if (msg != "")
				{
					logWrite(msg ?? "");
				}
			}
		}

		public static void DisplayPackageInfo(Package package)
		{
			///
			///Name                 Microsoft.NET.Native.Framework.1.3
			///FullName             Microsoft.NET.Native.Framework.1.3_1.3.24213.0_x64__8wekyb3d8bbwe
			///FamilyName           Microsoft.NET.Native.Framework.1.3_8wekyb3d8bbwe
			///Version              Major    : 1
			///                     Minor    : 3
			///                     Build    : 24213
			///                     Revision : 0
			///Publisher            CN=Microsoft Corporation, O=Microsoft Corporation, L=Redmond, S=Washington, C=US
			///PublisherId          8wekyb3d8bbwe
			///InstalledPath        C:\Program Files\WindowsApps\Microsoft.NET.Native.Framework.1.3_1.3.24213.0_x64__8w
			///                     ekyb3d8bbwe
			///InstalledDate        9/8/2025 2:03:20 PM +00:00
			///IsBundle             False
			///IsFramework          True
			///
			try
			{
				ConsoleExtensions.TryWriteProperty("Name", () => package.Id.Name);
				ConsoleExtensions.TryWriteProperty("FullName", () => package.Id.FullName);
				ConsoleExtensions.TryWriteProperty("FamilyName", () => package.Id.FamilyName);
				ConsoleExtensions.TryWriteProperty("Version", () => package.Id.Version);
				ConsoleExtensions.TryWriteProperty("Publisher", () => package.Id.Publisher);
				ConsoleExtensions.TryWriteProperty("PublisherId", () => package.Id.PublisherId);
				ConsoleExtensions.TryWriteProperty("InstalledPath", () => package.InstalledPath);
				ConsoleExtensions.TryWriteProperty("InstalledDate", () => package.InstalledDate);
				ConsoleExtensions.TryWriteProperty("IsBundle", () => package.IsBundle);
				ConsoleExtensions.TryWriteProperty("IsFramework", () => package.IsFramework);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.ToString());
			}
			Console.WriteLine();
		}

		public static bool AppxPackageExists(string packageName, bool bundleType = false)
		{
			// Bundle looks only at bundle packages. Otherwise the lookup is by exact name over all
			// packages.
			PackageTypes packageTypes = bundleType == true ? PackageTypes.Bundle : PackageTypes.None;
			var packages = GetAppxPackage(packageName, packageTypes);
			// SingleOrDefault throws when more than one package has this name, e.g. several
			// versions or architectures.
			var package = packages.SingleOrDefault(x => x.Id.Name == packageName);
			return package is not null;
		}

		/// <summary>
		/// Name                      : DORVETROLtd.DORVETROSpatialAudioControl
		/// InstallLocation           : C:\Program Files\WindowsApps\DORVETROLtd.DORVETROSpatialAudioControl_1.4.3.0_x64__t3v2qs0ft
		///                             amzj
		/// Status                    : Ok
		/// DisplayName               : DORVETRO Spatial Audio
		/// Description               : DORVETRO Hardware Support Application
		/// Publisher                 : DORVETRO Ltd.
		/// PublisherDisplayName      : DORVETRO Ltd.
		/// PublicFolderName          : t3v2qs0ftamzj
		/// Logo                      : Assets/DORVETRO_Logo.png
		/// Capabilities              : {privateNetworkClientServer, runFullTrust}
		/// ActivityData              :
		/// PackageFullName           : DORVETROLtd.DORVETROSpatialAudioControl_1.4.3.0_x64__t3v2qs0ftamzj
		/// InstallTime               : 8/3/2025 4:21:49 AM +00:00
		/// SupportedCultures         :
		/// IsStub                    : False
		/// StubPackageOption         :
		/// PackageUserInformation    : {}
		/// IsPartiallyStaged         : False
		/// IsBlocking                : False
		/// OwnerTag                  :
		/// PublicPublisherId         :
		/// IsFullTrustPackage        : True
		/// PackageFamilyName         : DORVETROLtd.DORVETROSpatialAudioControl_t3v2qs0ftamzj
		/// PackageName               : DORVETROLtd.DORVETROSpatialAudioControl
		/// PackageOrigin             : DeveloperSigned
		/// IsDevelopmentMode         : False
		/// IsPackagedMFAAware        : False
		/// NonRemovable              : False
		/// IsBundle                  : False
		/// OperationInProgress       : False
		/// DependencyCheckSkipped    : False
		/// DependencyCheckTimedOut   : False
		/// PackageFileVersion        : 4660878804675079
		/// HasAppxLicense            : True
		/// SignatureKind             : Developer
		/// IsCrossPublisherForUpdate : False
		/// </summary>
		/// <param name="name"></param>
		/// <param name="packageTypes"></param>
		/// <returns></returns>
		public static List<Package> GetAppxPackage(string name = null, PackageTypes packageTypes = PackageTypes.None)
		{
			List<Package> packages = new List<Package>();

			// Equivalent of Get-AppxPackage -Name 'DORVETROLtd.DORVETROSpatialAudioControl'
			var pm = new PackageManager();
			if ((name is not null) && (packageTypes != PackageTypes.None))
				packages = pm.FindPackagesWithPackageTypes(packageTypes).Where(x => x.Id.Name == name).ToList();
			else if (name is not null)
				packages = pm.FindPackages().Where(x => x.Id.Name == name).ToList();
			else
				packages = pm.FindPackages().ToList();

			return packages;
		}
		/// <summary>
		/// Turns a WinRT deployment operation into a Task without blocking. The result comes from
		/// the Completed handler or from an early status check.
		/// </summary>
		private static Task<DeploymentResult> AwaitDeploymentOperation(IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> operation)
		{
			var tcs = new TaskCompletionSource<DeploymentResult>();

			// Register a completion handler so the TaskCompletionSource is notified
			// when the WinRT operation completes. This avoids calling .Get/.GetResults
			// directly in a way that can trigger RPC_E_WRONG_THREAD.
			operation.Completed = (op, status) =>
			{
				try
				{
					switch (status)
					{
						case AsyncStatus.Completed:
							// op here is the IAsyncOperationWithProgress<...> – call GetResults()
							// on the completed operation instance.
							tcs.TrySetResult(op.GetResults());
							break;
						case AsyncStatus.Error:
							tcs.TrySetException(op.ErrorCode ?? new Exception("WinRT operation failed with unknown error"));
							break;
						case AsyncStatus.Canceled:
							tcs.TrySetCanceled();
							break;
					}
				}
				catch (Exception ex)
				{
					tcs.TrySetException(ex);
				}
			};

			// In case the operation already reports a terminal status (rare), process it synchronously.
			if (operation.Status == AsyncStatus.Completed)
				tcs.TrySetResult(operation.GetResults());
			else if (operation.Status == AsyncStatus.Error)
				tcs.TrySetException(operation.ErrorCode ?? new Exception("WinRT operation failed with unknown error"));
			else if (operation.Status == AsyncStatus.Canceled)
				tcs.TrySetCanceled();

			return tcs.Task;
		}
		/// <summary>
		/// Bundles are removed before plain packages. Removing a bundle can take its member
		/// packages with it, so the second lookup finds only what is left.
		/// </summary>
		public static async Task RemoveAppxPackageAsync(string packageName)
		{

			PackageManager packageManager = new PackageManager();

			List<Package> packages = Utils.GetAppxPackage(packageName, PackageTypes.Bundle);

			foreach (var package in packages)
			{
				logWrite($"RemoveAppxPackageAsync: Removing bundle package " + package.Id.FullName + "...");
				var operation = packageManager.RemovePackageAsync(package.Id.FullName, RemovalOptions.RemoveForAllUsers);
				// ConfigureAwait(false) keeps the remaining steps off the caller's context,
				// because the caller waits with .Wait() and would otherwise deadlock.
				var result = await AwaitDeploymentOperation(operation).ConfigureAwait(false);
				if (!string.IsNullOrEmpty(result.ErrorText))
					logWrite("RemoveAppxPackageAsync: " + result.ErrorText);
				// "removed" is logged even when ErrorText reported a failure.
				logWrite($"RemoveAppxPackageAsync: Bundle package " + package.Id.FullName + " removed.");
			}

			packages = Utils.GetAppxPackage(packageName, PackageTypes.None);

			foreach (var package in packages)
			{
				logWrite($"RemoveAppxPackageAsync: Removing package " + package.Id.FullName + "...");
				var operation = packageManager.RemovePackageAsync(package.Id.FullName, RemovalOptions.RemoveForAllUsers);
				var result = await AwaitDeploymentOperation(operation).ConfigureAwait(false);
				if (!string.IsNullOrEmpty(result.ErrorText))
					logWrite("RemoveAppxPackageAsync: " + result.ErrorText);
				logWrite($"RemoveAppxPackageAsync: Package " + package.Id.FullName + " removed.");
			}
		}

		public static void AddAppxPackage(string packagePath, string packageName = null, string applicationId = null, bool includeShortcut = false, string shortcutName = null, string iconPath = null, string publisherId = null)
		{
			if (packageName is null)
				packageName = "DORVETROSpatialAudioClient";

			if (publisherId is null)
				publisherId = "t3v2qs0ftamzj";

			if (applicationId is null)
				applicationId = "DORVETROSpatialAudioClient";

			string appShortcutName = "DORVETRO Spatial Audio";
			if (shortcutName is not null)
				appShortcutName = shortcutName;

			// Convert path to URI
			var packageUri = new Uri(Path.GetFullPath(packagePath));
			var packageManager = new PackageManager();



			logWrite($"AddPackage {packageUri.ToString()} DeployOptions:{DeploymentOptions.None}");

			// Replace synchronous GetResults() call that can hit COM apartment marshaling issues
			DeploymentResult result;
			try
			{
				var deploymentOperation = packageManager.AddPackageAsync(packageUri, null, DeploymentOptions.None);
				// Blocks the calling thread on the task, since the method itself is synchronous.
				result = AwaitDeploymentOperation(deploymentOperation).GetAwaiter().GetResult();
			}
			catch (Exception ex)
			{
				logWrite("Error adding package: " + ex.Message, EventLogEntryType.Error);
				return;
			}

			// Check result
			if (!string.IsNullOrEmpty(result.ErrorText))
			{
				logWrite("Error adding package: " + result.ErrorText, EventLogEntryType.Error);
				logWrite("AddPackage ExtendedErrorCode: " + GetExtendedErrorCode(result), EventLogEntryType.Error);
			}
			else
			{
				logWrite("Package added successfully!", EventLogEntryType.Information);

				// Optionally provision for all users
				var packageFamilyName = packageName + "_" + publisherId;
				try
				{
					logWrite($"ProvisionPackageForAllUsersAsync called with '{packageFamilyName}'", EventLogEntryType.Information);
					var provisionOperation = packageManager.ProvisionPackageForAllUsersAsync(packageFamilyName);
					// The result is read once the operation has completed.
					var provisionResult = AwaitDeploymentOperation(provisionOperation).GetAwaiter().GetResult();
					if (!string.IsNullOrEmpty(provisionResult.ErrorText))
					{
						logWrite($"Provision ErrorText: {provisionResult.ErrorText}", EventLogEntryType.Error);
						logWrite($"Provision ExtendedErrorCode: {GetExtendedErrorCode(provisionResult)}", EventLogEntryType.Error);
					}
					else
					{
						logWrite("Package provisioned for all users successfully!", EventLogEntryType.Information);
						logWrite($"Provision ExtendedErrorCode: {GetExtendedErrorCode(provisionResult)}", EventLogEntryType.Information);
					}
				}
				catch (Exception ex)
				{
					logWrite("ProvisionPackageForAllUsers failed: " + ex.Message, EventLogEntryType.Error);
					// If this is a COM exception, log the HRESULT for easier diagnosis
					if (ex is COMException comEx)
						logWrite($"COM HRESULT: 0x{comEx.ErrorCode:X}", EventLogEntryType.Error);
					// Log stack for diagnostics
					logWrite(string.Join("\n", GetStackTrace(ex)), EventLogEntryType.Error);
					logWrite("Provisioning failed. Ensure the process is elevated (Administrator) to provision packages for all users.", EventLogEntryType.Error);
				}

				// Wait for the installed package to be observable by PackageManager
				bool installed = WaitForPackageInstalled(packageManager, packageName, packageFamilyName, timeoutSeconds: 90);
				if (installed)
					logWrite($"Package '{packageName}' observed as fully installed.", EventLogEntryType.Information);
				else
					logWrite($"Timeout waiting for package '{packageName}' to be observed after installation; continuing with caution.", EventLogEntryType.Warning);

				if (includeShortcut)
				{
					// Desktop Shortcut
					logWrite($"=================================", EventLogEntryType.Information);
					logWrite($"Appx Desktop Shortcut", EventLogEntryType.Information);
					logWrite($"=================================", EventLogEntryType.Information);

					var progFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

					string release = applicationId;

					// A Shell:AppsFolder target of the form family!appId starts the packaged app
					// through Explorer.
					string target = "Shell:AppsFolder\\" + packageFamilyName + "!" + release;

					if (iconPath is null)
						iconPath = Path.Combine(progFilesPath, "DORVETRO", "dorvetro_logo.ico");

					logWrite($"=================================", EventLogEntryType.Information);
					logWrite("AppName:       " + packageFamilyName, EventLogEntryType.Information);
					logWrite("Target:        " + target, EventLogEntryType.Information);
					logWrite("Program Files: " + progFilesPath, EventLogEntryType.Information);
					logWrite($"=================================", EventLogEntryType.Information);

					CreateDesktopShortcut(target, appShortcutName, iconPath, appShortcutName, usePublicDesktop: true);
				}
				else
				{
					bool found = false;
					// Tries up to 10 times with 2 s pauses, about 20 s, only to log whether the
					// package can be found.
					for (int i = 1; i <= 10; i++)
					{
						List<Package> packages = Utils.GetAppxPackage(packageName, PackageTypes.None);
						if (packages.Count > 0)
						{
							found = true;
							break;
						}
						else
						{
							logWrite("Searching for appx package " + packageName + "...");
							System.Threading.Thread.Sleep(2000);
						}
					}

					if (found == true)
						logWrite("Appx package " + packageName + " found.");
					else
						logWrite("Appx package " + packageName + " not found.");
				}
			}
		}

		/// <summary>
		/// Reads the ExtendedErrorCode property of a deployment result when it is available.
		/// </summary>
		private static string GetExtendedErrorCode(object res)
		{
			if (res == null)
				return "<no-result>";

			// Read through reflection so the code works whether or not the result type has
			// ExtendedErrorCode.
			PropertyInfo prop = res.GetType().GetProperty("ExtendedErrorCode");
			if (prop != null)
			{
				object val = prop.GetValue(res);
				if (val == null)
					return "<null>";
				return val.ToString() ?? "<null>";
			}

			return "<no-ExtendedErrorCode>";
		}

		/// <summary>
		/// Wait until the PackageManager observes the newly added package and (preferably)
		/// its InstalledLocation exists with expected identifiers. Returns true when the
		/// package appears installed within the timeout.
		///
		/// The code avoids making any assumptions about certain Package properties being
		/// present on all SDK/runtime versions. Determination of "fully installed" is
		/// conservative: package.InstalledLocation must exist and the package must be
		/// findable by name.
		/// </summary>
		private static bool WaitForPackageInstalled(PackageManager packageManager, string? packageName, string? familyName, int timeoutSeconds = 60)
		{
			if (string.IsNullOrEmpty(packageName) && string.IsNullOrEmpty(familyName))
				return false;

			// Poll for the package to appear
			for (int elapsed = 0; elapsed < timeoutSeconds; ++elapsed)
			{
				try
				{
					// Try finding by package name
					if (!string.IsNullOrEmpty(packageName))
					{
						var candidates = Utils.GetAppxPackage(packageName, PackageTypes.None);
						if (candidates != null && candidates.Count > 0)
						{
							// Pick the first candidate and inspect InstalledLocation if available
							var pkg = candidates[0];

							// Get installed path when the property is available on this platform
							string? installedPath = null;
							try {
								installedPath = TryGetInstalledPath(pkg);
							} catch {
							}
							// Falls back to InstalledLocation when InstalledPath is not present or
							// throws.
							if (installedPath is null) installedPath = pkg.InstalledLocation?.Path;

							if (!string.IsNullOrEmpty(installedPath) && Directory.Exists(installedPath))
							{
								// Directory exists — check for the appx manifest or some other marker file
								// Presence of the manifest file in the folder is a good sign the package is extracted
								string manifest = Path.Combine(installedPath, "AppxManifest.xml");
								if (File.Exists(manifest))
									return true;

								// If manifest isn't present but folder exists, optionally check for non-empty folder
								bool anyFiles = Directory.EnumerateFileSystemEntries(installedPath).Any();
								if (anyFiles)
									return true;
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Log but don't throw — we'll continue polling until timeout
					logWrite("WaitForPackageInstalled check threw: " + ex.Message, EventLogEntryType.Warning);
				}

				System.Threading.Thread.Sleep(1000);
			}

			return false;
		}

		private static string? TryGetInstalledPath(Package pkg)
		{
			try
			{
				// InstalledPath exists only on newer Windows builds; the check avoids a
				// missing-member failure on older ones.
				if (ApiInformation.IsPropertyPresent("Windows.ApplicationModel.Package", "InstalledPath"))
				{
					return pkg.InstalledPath;
				}
			}
			catch { }
			return null;
		}
		public static void AddAppxProvisionedPackage(string packagePath, string licensePath, string[] dependencyPackagePath)
		{
			// Convert paths to file URIs
			Uri packageUri = new Uri(Path.GetFullPath(packagePath));
			IEnumerable<Uri> dependencyPackagePathUris = dependencyPackagePath.Select(url => new Uri(Path.GetFullPath(url)));

			var packageManager = new PackageManager();
			// The result is read once the deployment has completed.
			var result = AwaitDeploymentOperation(packageManager.AddPackageAsync(packageUri, dependencyPackagePathUris, DeploymentOptions.None)).GetAwaiter().GetResult();

			// Check result
			if (!string.IsNullOrEmpty(result.ErrorText))
			{
				logWrite("Error adding package: " + result.ErrorText);
			}
			else
			{
				logWrite("Package added successfully!");

				// Optionally provision for all users
				try
				{
					// Provisioning takes the family name of the package just added, found by the
					// Identity name in the package's manifest.
					string identityName;
					using (var zip = ZipFile.OpenRead(packagePath))
					using (var stream = (zip.GetEntry("AppxMetadata/AppxBundleManifest.xml") ?? zip.GetEntry("AppxManifest.xml")).Open())
						identityName = (string)System.Xml.Linq.XDocument.Load(stream).Descendants().First(e => e.Name.LocalName == "Identity").Attribute("Name");
					var provisionResult = AwaitDeploymentOperation(packageManager.ProvisionPackageForAllUsersAsync(GetAppxPackage(identityName).First().Id.FamilyName)).GetAwaiter().GetResult();
					if (!string.IsNullOrEmpty(provisionResult.ErrorText))
						logWrite("Error provisioning package for all users: " + provisionResult.ErrorText);
					else
						logWrite("Package provisioned for all users successfully!");
				}
				catch (Exception ex)
				{
					logWrite("Error provisioning package for all users: " + ex.Message);
				}
			}

			// Add Package license
			if (!string.IsNullOrEmpty(licensePath))
			{
				// Convert paths to file URIs
				Uri licenseUri = new Uri(Path.GetFullPath(licensePath));

				var pm = new PackageManager();
				// The license file is passed to AddPackageAsync as if it were a package.
				var res = AwaitDeploymentOperation(pm.AddPackageAsync(licenseUri, null, DeploymentOptions.None)).GetAwaiter().GetResult();

				// Check result
				if (!string.IsNullOrEmpty(res.ErrorText))
				{
					logWrite("Error adding license: " + res.ErrorText);
				}
				else
				{
					logWrite("License added successfully!");
				}
			}
		}

		public static void AppxInstallDORVETRO(string tempPath, bool includeUWPShortcut, bool dependancyCheck = true)
		{
			string appID = "DORVETROLtd.DORVETROSpatialAudioControl";

			// A null tempPath is turned into "" for these four lookups, but the *.appxbundle
			// lookup below uses tempPath directly.
			var msExt64 = Directory.GetFiles(tempPath ?? "", $"Microsoft.NET.Native.Framework*x64*.appx");
			var msRun64 = Directory.GetFiles(tempPath ?? "", $"Microsoft.NET.Native.Runtime*x64*.appx");
			var msVCRdy = Directory.GetFiles(tempPath ?? "", $"Microsoft.VCLibs*x64*.appx").Where(x => !x.Contains("UWPDesktop")).ToArray();
			var msVCUWP = Directory.GetFiles(tempPath ?? "", $"Microsoft.VCLibs*x64*.appx").Where(x => x.Contains("UWPDesktop")).ToArray();

			List<string> dependency = new List<string>();
			foreach (var x in msExt64)
				dependency.Add(x);

			foreach (var x in msRun64)
				dependency.Add(x);

			foreach (var x in msVCRdy)
				dependency.Add(x);

			foreach (var x in msVCUWP)
				dependency.Add(x);

			string packagePath = null;
			/// Find Package Path

			var files = Directory.GetFiles(tempPath, "*.appxbundle");
			// When more than one bundle is present, only the first is used. Its extension is
			// removed so the license name can be built from it.
			if (files.Length > 0)
				packagePath = files[0].Replace(".appxbundle", "");

			// e.g. "X.appxbundle" gives the license "X_License1.xml". With no bundle the path is
			// just "_License1.xml".
			string licensePath = packagePath + "_License1.xml";

			logWrite($"=================================", EventLogEntryType.Information);
			logWrite($"Appx Installation Startup", EventLogEntryType.Information);
			logWrite("CWD: " + tempPath, EventLogEntryType.Information);
			logWrite("AppID: " + Path.GetFileName(packagePath), EventLogEntryType.Information);
			logWrite("License: " + licensePath, EventLogEntryType.Information);
			logWrite("Depend: " + string.Join("\n", dependency), EventLogEntryType.Information);
			logWrite($"=================================", EventLogEntryType.Information);

			if (dependancyCheck == true)
			{
				// [0] throws when no matching dependency file is present.
				AppxPackageDependancyCheck("Microsoft.NET.Native.Framework", msExt64[0]);
				AppxPackageDependancyCheck("Microsoft.NET.Native.Runtime", msRun64[0]);
				AppxPackageDependancyCheck("Microsoft.VCLibs", msVCRdy[0]);
				AppxPackageDependancyCheck("Microsoft.VCLibs", msVCUWP[0]);
			}

			/// Install DORVETRO Appx package
			// https://learn.microsoft.com/en-us/windows/msix/package/provision-package-for-all-users

			try
			{
				AddAppxProvisionedPackage(packagePath + ".appxbundle", licensePath, dependency.ToArray());
				logWrite($"AddAppxProvisionedPackage completed");
			}
			catch (Exception ex)
			{
				logWrite($"AddAppxProvisionedPackage failed: {ex.ToString()}");
			}

			/// Create Desktop Icon
			if (includeUWPShortcut)
			{
				// UWP Shortcut - bring up DORVETROSpatialAudioController.exe
				logWrite($"=================================", EventLogEntryType.Information);
				logWrite($"Appx Desktop Shortcut", EventLogEntryType.Information);
				logWrite($"=================================", EventLogEntryType.Information);
				// Tries up to 30 times with 2 s pauses, about 60 s, for the package to show up
				// before making the shortcut.
				for (int i = 1; i <= 30; i++)
				{
					List<Package> packages = Utils.GetAppxPackage(appID, PackageTypes.None);
					if (packages.Count > 0)
					{
						Package package = packages[0];
						string deskTopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
						string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
						string progFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
						string sourcePath = Path.Combine(windowsPath, "explorer.exe");
						string appName = package.Id.FamilyName;
						string iconPath = Path.Combine(progFilesPath, "DORVETRO", "dorvetro_logo.ico");

						logWrite($"=================================", EventLogEntryType.Information);
						logWrite($"AppName:       " + appName, EventLogEntryType.Information);
						logWrite("Desktop:       " + deskTopPath, EventLogEntryType.Information);
						logWrite("Program Files: " + progFilesPath, EventLogEntryType.Information);
						logWrite($"=================================", EventLogEntryType.Information);

						// The shortcut runs explorer.exe with a shell:AppsFolder argument. The app
						// ID is fixed to "App".
						CreateShortcutUWP("Desktop", appName, sourcePath, "DORVETRO Spatial Audio.lnk", iconPath, "DORVETRO APO Hardware Support Application");

						break;
					}
					else
					{

						logWrite("Searching for AppName...");
						System.Threading.Thread.Sleep(2000);
					}
				}
			}
		}

		public static void AppxUninstallDORVETRO(string packageName, string shortcutName = null)
		{
			/// find DORVETROLtd.DORVETROSpatialAudioControl
			var packages = Utils.GetAppxPackage();
			var dorvetroPackages = packages.Where(x => x.Id.Name == packageName);
			if (dorvetroPackages.Count() > 0)
			{
				/// Check process then stop
				var dorvetro_spa = Utils.GetProcess("THXSPA");
				if ((dorvetro_spa != null) && (dorvetro_spa.Length > 0))
				{
					foreach (Process sp in dorvetro_spa)
					{
						logWrite("Stopping " + sp.ProcessName);
						// StopProcess looks up by name again, so the first pass kills every THXSPA
						// instance and later passes find none.
						Utils.StopProcess(sp.ProcessName);
					}
				}

				logWrite($"=================================", EventLogEntryType.Information);
				logWrite($"Appx Uninstall Startup", EventLogEntryType.Information);
				logWrite($"DORVETROSpatialAudio", EventLogEntryType.Information);
				logWrite($"=================================", EventLogEntryType.Information);

				foreach (Package package in dorvetroPackages)
				{
					string name = package.Id.Name;
					logWrite("Removing package " + name);
					// Blocks on the async removal; it is safe from deadlock only because
					// RemoveAppxPackageAsync uses ConfigureAwait(false).
					Utils.RemoveAppxPackageAsync(name).Wait();
					// Waits up to about 10 s for the package to stop being listed.
					for (int i = 1; i <= 5; i++)
					{
						packages = Utils.GetAppxPackage();
						var packageRemove = packages.SingleOrDefault(x => x.Id.Name == name);
						if (packageRemove is not null)
							logWrite("Waiting for " + package.Id.Name + " removal to complete");
						else
							break;
						System.Threading.Thread.Sleep(2000);
					}
				}
				logWrite("Removal complete");
			}
			else
			{
				logWrite("Appx not found");
			}

			dynamic WshShell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
			string deskTopPath = WshShell.SpecialFolders("Desktop") + "\\";
			string appShortcutName = "DORVETRO Spatial Audio";
			if (shortcutName is not null)
			{
				appShortcutName = shortcutName;
			}

			// The shortcut is removed whether or not any package was found.
			RemoveDesktopShortcut(appShortcutName, usePublicDesktop : true);
		}

		public static void CreateDesktopShortcut(string shortcutLocation, string targetPath, string linkName, string iconPath, string description)
		{
			dynamic objShell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));

			// The link name is used as given, so it must include ".lnk" itself, unlike
			// CreateDesktopShortcutAt.
			string shortcutFile = objShell.SpecialFolders(shortcutLocation) + "\\" + linkName;

			if (System.IO.File.Exists(shortcutFile))
			{
				logWrite("Shortcut already exists deleting: " + shortcutFile);
				try
				{
					System.IO.File.Delete(shortcutFile);
				}
				catch (Exception er)
				{
					logWrite("Error deleting existing shortcut: " + er.Message);
				}
			}

			logWrite("Creating shortcut at: '" + shortcutFile + "' target: '" + targetPath + "'");
			dynamic shortcut = objShell.CreateShortcut(shortcutFile);
			shortcut.Description = description;
			shortcut.TargetPath = targetPath;
			shortcut.IconLocation = iconPath;
			shortcut.Save();
		}

		/// <summary>
		/// Improved shortcut creation: optionally create on the Public Desktop, otherwise
		/// create on the current user's Desktop(s) (handles OneDrive redirect).
		/// The function will create the shortcut only where the target directory exists.
		/// </summary>
		public static void CreateDesktopShortcut(string targetPath, string linkName, string iconPath, string description, bool usePublicDesktop = false)
		{
			dynamic objShell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));

			if (usePublicDesktop)
			{
				// Create in Public Desktop (shared by all users)
				string publicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
				CreateDesktopShortcutAt(objShell, publicDesktop, targetPath, linkName, iconPath, description);
			}
			else
			{
				// Create in current user's Desktop folder (may be redirected by OneDrive)
				string userDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
				string oneDriveDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive", "Desktop");

				// Only attempt to create if the directory exists
				if (Directory.Exists(userDesktop))
					CreateDesktopShortcutAt(objShell, userDesktop, targetPath, linkName, iconPath, description);
				if (Directory.Exists(oneDriveDesktop))
					CreateDesktopShortcutAt(objShell, oneDriveDesktop, targetPath, linkName, iconPath, description);
			}
		}

		private static void CreateDesktopShortcutAt(dynamic shell, string desktopPath, string targetPath, string linkName, string iconPath, string description)
		{
			// ".lnk" is added here, so linkName must be given without it.
			string shortcutFile = Path.Combine(desktopPath, linkName + ".lnk");

			logWrite("Creating shortcut at: '" + shortcutFile + "' target: '" + targetPath + "'");

			if (System.IO.File.Exists(shortcutFile))
				System.IO.File.Delete(shortcutFile);

			dynamic shortcut = shell.CreateShortcut(shortcutFile);
			shortcut.Description = description;
			shortcut.TargetPath = targetPath;
			shortcut.IconLocation = iconPath;
			shortcut.Save();
		}

		/// <summary>
		/// Safe removal: remove the public desktop shortcut when usePublicDesktop==true
		/// or check user desktop locations when false. Logs deletion failures instead of swallowing.
		/// </summary>
		public static void RemoveDesktopShortcut(string linkName, bool usePublicDesktop = false)
		{
			if (usePublicDesktop)
			{
				string publicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
				RemoveDesktopShortcutAt(publicDesktop, linkName);
			}
			else
			{
				string userDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
				string oneDriveDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive", "Desktop");

				if (Directory.Exists(userDesktop))
					RemoveDesktopShortcutAt(userDesktop, linkName);
				if (Directory.Exists(oneDriveDesktop))
					RemoveDesktopShortcutAt(oneDriveDesktop, linkName);
			}
		}

		private static void RemoveDesktopShortcutAt(string desktopPath, string linkName)
		{
			// Must use the same naming as CreateDesktopShortcutAt so the file created there is the
			// one removed.
			string shortcutFile = Path.Combine(desktopPath, linkName + ".lnk");
			logWrite("Removing shortcut at: '" + shortcutFile + "'");
			if (System.IO.File.Exists(shortcutFile))
			{
				try
				{
					System.IO.File.Delete(shortcutFile);
				}
				catch (Exception ex)
				{
					logWrite("Failed to delete shortcut at " + shortcutFile + ": " + ex.Message);
				}
			}
		}

		public static void CreateShortcut(string targetPath, string shortcutPath, string iconPath, string desc)
		{
			dynamic shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
			dynamic shortcut = shell.CreateShortcut(shortcutPath);

			shortcut.TargetPath = targetPath;
			shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath);

			shortcut.IconLocation = iconPath;
			shortcut.Description = desc;

			shortcut.Save();
		}

		public static void RemoveShortcut(string shortcutPath)
		{
			logWrite("Removing shortcut at: '" + shortcutPath + "'");
			if (System.IO.File.Exists(shortcutPath))
			{
				try
				{
					System.IO.File.Delete(shortcutPath);
				}
				catch (Exception ex)
				{
					logWrite("Failed to delete shortcut at " + shortcutPath + ": " + ex.Message);
				}
			}
		}

		public static void CreateShortcutUWP(string shortcutLocation, string appName, string targetPath, string linkName, string iconPath, string description)
		{
			dynamic objShell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));

			string shortcutFile = objShell.SpecialFolders(shortcutLocation) + "\\" + linkName;

			dynamic shortcut = objShell.CreateShortcut(shortcutFile);
			shortcut.Description = description;
			shortcut.Arguments = "shell:AppsFolder\\" + appName + "!App";
			shortcut.TargetPath = targetPath;
			shortcut.IconLocation = iconPath;
			shortcut.Save();
		}

		/// <summary>
		/// Check if Windows is in test mode
		/// </summary>
		/// <returns></returns>
		public static bool IsWindowsInTestMode()
		{
			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control"))
				{
					if (key != null)
					{
						// The boot options hold TESTSIGNING when test signing is on.
						var startOptions = key.GetValue("SystemStartOptions");
						if (startOptions != null)
						{
							if (startOptions.ToString().Contains("TEST"))
							{
								return true;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("IsWindowsInTestMode Error occurred: " + ex.Message);
			}
			return false;
		}

		public static string GetSSID(string hardwareId)
		{
			string SSID = null;
			if (hardwareId is not null && hardwareId.ToUpper().Contains("SUBSYS_"))
				SSID = hardwareId.Substring(hardwareId.ToUpper().IndexOf("SUBSYS_") + 7, 8);

			return SSID;
		}

		/// <summary>
		/// Validate all find files and find the certificate and get it's subject.
		/// Required by cleanAppCheck
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static List<SigningInfo> GetSigning(string path)
		{
			List<SigningInfo> signingInfo = new List<SigningInfo>();

			List<string> paths = null;

			string searchPath = path;
			/// if directory - we want to use search any files for signatures
			/// if file - we just the specific file for signature
			if (Directory.Exists(path))
			{
				searchPath = Path.GetFullPath(path);
				string[] extensions = { "*.exe", "*.dll", "*.cat", "*.sys", "*.cab", "*.bin" };

				paths = extensions.SelectMany(ext => Directory.GetFiles(searchPath, ext, SearchOption.AllDirectories)).ToList();
			}
			else
			{
				if (File.Exists(path))
					paths = new List<string> { path };
			}

			if (paths is not null)
			{
				foreach (string filePath in paths)
				{
					X509Certificate2 cert = null;
					// GetVersionInfo is outside the try, so a file that cannot be read ends the
					// whole listing.
					FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);

					// Get the certificate of the signed file
					try
					{
						// A nested signature is preferred when present, so the signer shown comes
						// from the nested signature and not the outer one.
						AuthenticodeSignatureInfo info = AuthenticodeSignatureEx.GetAuthenticodeSignatures(filePath).FirstOrDefault();
						if (info?.NestedSignature is not null)
						{
							info = info.NestedSignature;
						}

						cert = info?.SignerCertificate;
					}
					catch (Exception ex)
					{
						logWrite("Error getting signature for " + filePath + ": " + ex.Message);
					}
					// GetFileName already drops the folder, so Replace finds nothing and the
					// result is the bare file name even for files in subfolders.
					string file = Path.GetFileName(filePath).Replace(searchPath + Path.DirectorySeparatorChar, "");
					string version = versionInfo.FileVersion;
					string signer = cert != null ? GetCommonName(cert.Subject) : "Unknown";

					signingInfo.Add(new SigningInfo { File = file, Version = version, Signer = signer });
				}
			}

			return signingInfo;
		}

		private static string GetCommonName(string subject)
		{
			// Split the subject string into components
			var components = subject.Split(',');

			// Find the component that starts with "CN"
			var cnComponent = components.FirstOrDefault(s => s.Trim().StartsWith("CN"));

			// Return the value after the "CN" identifier
			return cnComponent != null ? cnComponent.Trim().Split('=')[1] : "Unknown";
		}

		/// <summary>
		/// Returns Certificate of execut
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public static X509Certificate2 GetCertificateFromExecutable(string filePath)
		{
			try
			{
				if (filePath is not null)
				{
					FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);
					// FileVersionInfo has no GetCertificate in the framework, so this resolves to
					// an extension method. Any failure returns null.
					var rawCert = versionInfo.GetCertificate();
					if (rawCert is not null)
						return new X509Certificate2(rawCert);
				}
				return null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Returns SignatureValid for files signed by DORVETRO, Ixtelin or Microsoft
		/// </summary>
		/// <param name="filePath"></param>
		/// <returns></returns>
		public static SignCheckEnum SignCheck(string filePath)
		{
			try
			{
				if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
				{
					/// hard error exit
					logWrite($"SignCheck: file not found '" + filePath + "'", EventLogEntryType.Warning);
					return SignCheckEnum.FileNotFound;
				}

				X509Certificate2 cert = GetCertificateFromExecutable(filePath);
				// Requires both a readable certificate and a Valid status from PowerShell. The
				// subject's common name must be one of the trusted publishers' names, whole.
				if (cert is not null && authenticodeSignatureValid(filePath))
				{
					if (new[] { "DORVETRO Ltd.", "Ixtelin Inc.", "Microsoft Corporation", "Microsoft Windows", "Microsoft Windows Hardware Compatibility Publisher" }.Contains(cert.GetNameInfo(X509NameType.SimpleName, false)))
					{
						Console.WriteLine("Signature is valid and from a trusted source.");
						return SignCheckEnum.SignatureValid;
					}
					else
					{
						Console.WriteLine("Signature is valid but not from a trusted source.");
						return SignCheckEnum.SignatureInvalid;
					}
				}

				Console.WriteLine("Signature is not valid.");
				return SignCheckEnum.SignatureInvalid;
			}
			catch (Exception ex)
			{
				Console.WriteLine("An error occurred: " + ex.Message);
				// Any exception is reported as FileNotFound, so callers cannot tell an error apart
				// from a missing file.
				return SignCheckEnum.FileNotFound;
			}
		}

		/// <summary>
		/// Verifies the Authenticode signature and certificate chain of a file with Get-AuthenticodeSignature
		/// </summary>
		private static bool authenticodeSignatureValid(string filePath)
		{
			// Single quotes are doubled for a single-quoted PowerShell literal. -LiteralPath stops
			// wildcard expansion of the path.
			string literalPath = Path.GetFullPath(filePath).Replace("'", "''");
			string output = executePSCommand($"(Get-AuthenticodeSignature -LiteralPath '{literalPath}').Status.ToString()");
			// Returns false when PowerShell could not be validated or printed nothing.
			return output != null && output.Trim().Equals("Valid", StringComparison.OrdinalIgnoreCase);
		}

		public enum SignCheckEnum
		{
			SignatureValid,
			SignatureInvalid,
			FileNotFound,
		}

		/// <summary>
		/// Values are single bits, combined by GetCpuSupport with |=.
		/// </summary>
		[Flags]
		public enum CpuEnum
		{
			NA = 0,
			SSE = 1,
			SSE2 = 2,
			AVX = 4,
			AVX2 = 8,
		}

		public static void ExpandArchive(string zipPath, string destPath, bool overwrite = false)
		{
			if (overwrite)
			{
				// Extracts to a scratch folder inside destPath first, because ExtractToDirectory
				// fails on existing files. The files are then copied over with overwrite.
				string tempPath = Path.Combine(destPath, "extractTemp");

				Directory.CreateDirectory(tempPath);

				// Throws when extractTemp is left over from an earlier failed run and holds files
				// of the same names.
				ZipFile.ExtractToDirectory(zipPath, tempPath);
				string[] files = Directory.GetFiles(tempPath);
				foreach (var file in files)
				{
					string dest = Path.Combine(destPath, Path.GetFileName(file));
					try
					{
						File.Copy(file, dest, true);
					}
					catch (Exception ex)
					{
						logWrite("Problem when trying to copy file " + file + " :" + ex.Message + "\n" + String.Join("\n", GetStackTrace(ex)));
						// The exception is rethrown after logging, so extractTemp is not deleted
						// on this path.
						throw;
					}
				}

				string[] directories = Directory.GetDirectories(tempPath);
				foreach (var directory in directories)
				{
					string dest = Path.Combine(destPath, Path.GetFileName(directory));
					try
					{
						CopyDirectory(directory, dest, true);
					}
					catch (Exception ex)
					{
						logWrite("Problem when trying to copy directory " + directory + " :" + ex.Message + "\n" + String.Join("\n", GetStackTrace(ex)));
						throw;
					}
				}

				try
				{
					Directory.Delete(tempPath, true);
				}
				catch (Exception ex)
				{
					logWrite("Problem when trying to delete " + tempPath + " :" + ex.Message + "\n" + String.Join("\n", GetStackTrace(ex)));
				}
			}
			else
			{
				//ExtractToDirectory has no overwrite option
				ZipFile.ExtractToDirectory(zipPath, destPath);
			}
		}

		/// <summary>
		/// Recursive copy that creates destDir first. Existing files are replaced only when
		/// overwrite is true; otherwise the first conflict throws.
		/// </summary>
		public static void CopyDirectory(string sourceDir, string destDir, bool overwrite = true)
		{
			Directory.CreateDirectory(destDir);

			foreach (string file in Directory.GetFiles(sourceDir))
			{
				string dest = Path.Combine(destDir, Path.GetFileName(file));
				File.Copy(file, dest, overwrite);
			}

			foreach (string directory in Directory.GetDirectories(sourceDir))
			{
				string dest = Path.Combine(destDir, Path.GetFileName(directory));
				CopyDirectory(directory, dest, overwrite);
			}
		}
	}
}
