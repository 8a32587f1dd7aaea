/*
 * Helpers for an installer-style program: extract embedded resources to disk, run external
 * processes with their output captured, add files to zip archives, start and stop Windows
 * services, log messages, and turn JSON into aligned key/value text. ExecuteProcess and its
 * default handlers share the static OutputData and ErrorData strings, so a run's output is only
 * valid until the next call resets them. Log.Write always appends to a file, and before that
 * writes either to the console or to a window's text box reached by reflection.
 * JsonConfig.Configure installs DescriptionEnumConverter as a global Json.NET default, so enum
 * text follows Description attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace CalviMex
{
    /// <summary>
    /// Static helpers; most of them catch their own exceptions and report them instead of throwing,
    /// apart from ExtractEmbeddedResource and ExecuteProcess.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Process-wide buffers filled by the default output handlers; every ExecuteProcess call
        /// resets them, so concurrent runs would mix into the same strings.
        /// </summary>
        public static string OutputData;
        public static string ErrorData;

        /// <summary>
        /// Copies the first manifest resource whose full name ends with resourceName into
        /// outputPath, replacing any existing file.
        /// </summary>
        public static void ExtractEmbeddedResource(Assembly assembly,string resourceName, string outputPath)
        {
            var resourceNames = assembly.GetManifestResourceNames();
            // Full resource names carry a namespace and folder prefix, so matching uses the
            // suffix, ignoring case; if several resources share the suffix, the first one listed
            // wins.
            var fullResourceName = resourceNames.FirstOrDefault(r => r.EndsWith(resourceName, StringComparison.CurrentCultureIgnoreCase));

            if (fullResourceName == null) {
                throw new FileNotFoundException($"Resource '{resourceName}' not found.");
                }

            using (var resourceStream = assembly.GetManifestResourceStream(fullResourceName))
            {
                if (resourceStream == null) {
                    throw new InvalidOperationException($"Could not obtain stream for resource '{resourceName}'.");
                    }

                // FileMode.Create truncates an existing file, so a shorter resource leaves no
                // trailing bytes from an older one.
                using (var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                {
                    resourceStream.CopyTo(fileStream);
                }
            }
        }

        /// <summary>
        /// Returns the names of the executing assembly's resources whose full name contains dirName
        /// anywhere; the match is case-sensitive and an empty dirName matches every resource.
        /// </summary>
        public static List<string> GetEmbeddedResourceNames(string dirName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var resourceNames = executingAssembly.GetManifestResourceNames();

            //get the matching names in the list
            return resourceNames.Where(name => name.Contains(dirName)).ToList();
        }

        /// <summary>
        /// Starts exePath without a shell or window and streams stdout and stderr line by line to
        /// the given handlers; returns the exit code, or 0 when not waiting.
        /// </summary>
        public static int ExecuteProcess(string exePath, string exeArgs, string workingDir, DataReceivedDelegate outputDataFunction = null, DataReceivedDelegate errorDataFunction = null, bool waitForExit = true)
        {
            // OutputData starts with a header line describing the command, so it holds that header
            // even when a custom output handler is passed and the default one never runs.
            OutputData = $"ExecuteProcess exePath:{exePath} exeArgs:{exeArgs} workingDir:{workingDir}\n";
            ErrorData = null;

            // When no handler is passed, stdout lines are appended to OutputData and stderr lines
            // to ErrorData, one line each.
            if (outputDataFunction == null) outputDataFunction = OutputDataReceived;
            if (errorDataFunction == null) errorDataFunction = ErrorDataReceived;

            using (Process proc = new Process())
            {
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.FileName = exePath;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.Arguments = exeArgs;
                proc.StartInfo.WorkingDirectory = workingDir;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.EnableRaisingEvents = true;
                proc.OutputDataReceived += new DataReceivedEventHandler(outputDataFunction);
                proc.ErrorDataReceived += new DataReceivedEventHandler(errorDataFunction);
                proc.Start();
                // Asynchronous reading must begin after Start; reading both pipes at the same time
                // keeps the child from blocking when one pipe's buffer fills.
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();
                // With waitForExit false, the process may still be running and has no exit code
                // yet, so 0 is returned once it has started.
                if (waitForExit) proc.WaitForExit();
                return waitForExit ? proc.ExitCode : 0;
            }
        }

        public delegate void DataReceivedDelegate(object sender, DataReceivedEventArgs e);

        /// <summary>
        /// Default stdout handler; a null Data marks end of stream and is skipped, so no extra
        /// newline is added at the end.
        /// </summary>
        public static void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
                OutputData += e.Data + "\n";
        }

        /// <summary>
        /// Default stderr handler; ErrorData stays null when the process writes nothing to stderr,
        /// because it is only appended to here.
        /// </summary>
        public static void ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
                ErrorData += e.Data + "\n";
        }

        /// <summary>
        /// Adds or replaces one file, stored under its bare file name, inside zipPath, creating the
        /// directory and archive when missing; failures are written to the console and not
        /// rethrown.
        /// </summary>
        public static void CompressArchive(string sourceFilePath, string zipPath)
        {
            try
            {
                // Ensure the destination directory exists
                var dir = Path.GetDirectoryName(zipPath);
                // Path.GetDirectoryName returns an empty string for a bare file name, and
                // Directory.Exists of that is false, so CreateDirectory is then called with an
                // empty path and throws, which ends up in the catch below.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Open or create the zip file
                using (var zipFileStream = new FileStream(zipPath, FileMode.OpenOrCreate))
                using (var archive = new System.IO.Compression.ZipArchive(zipFileStream, System.IO.Compression.ZipArchiveMode.Update))
                {
                    // Get the file name to store in the archive
                    var entryName = Path.GetFileName(sourceFilePath);

                    // Delete any existing entry with the same name
                    var existingEntry = archive.GetEntry(entryName);
                    // Update mode allows two entries with the same name, so the old one is removed
                    // first to keep a single copy.
                    existingEntry?.Delete();

                    // Create a new entry for the source file
                    var entry = archive.CreateEntry(entryName);

                    // Copy the source file content into the zip entry
                    using (var entryStream = entry.Open())
                    using (var sourceFileStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
                    {
                        sourceFileStream.CopyTo(entryStream);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go to the console rather than Log, so a failed compression leaves no
                // entry in the log file.
                Console.WriteLine($"Exception CompressArchive: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Looks up an installed service by name, ignoring case, and returns null when none matches
        /// or the lookup fails.
        /// </summary>
        public static ServiceController GetService(string name)
        {
            ServiceController s2 = null;
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                // A null name makes ToLower throw before the ?? is reached; the exception is
                // logged and null is returned.
                s2 = services.FirstOrDefault(s => s.ServiceName.ToLower() == (name.ToLower() ?? ""));
            }
            catch (Exception ex)
            {
                Log.Write($"Exception GetService: {ex.Message}\n{ex.StackTrace}");
            }

                return s2;
        }

        /// <summary>
        /// Starts the named service unless it is already running; unlike GetService, the name must
        /// match exactly, including case.
        /// </summary>
        public static void StartService(string name)
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                ServiceController s2 = services.FirstOrDefault(s => s.ServiceName == (name ?? ""));
                if (s2 != null)
                {
                    // Start only sends the request and does not wait, so the service may still be
                    // in StartPending when this returns.
                    if (s2.Status != ServiceControllerStatus.Running)
                        s2.Start();
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Exception StartService: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Stops the named service only when its status is Running, so a service still starting or
        /// already stopping is left alone; the name match is case-sensitive.
        /// </summary>
        public static void StopService(string name)
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                ServiceController s2 = services.FirstOrDefault(s => s.ServiceName == (name ?? ""));
                if (s2 != null)
                {
                    if (s2.Status == ServiceControllerStatus.Running)
                        s2.Stop();
                }
            }
            catch (Exception ex)
            {
                Log.Write($"Exception StopService: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }

    /// <summary>
    /// Writes messages to the console or a window, then to a log file and, optionally, the Windows
    /// event log.
    /// </summary>
    public class Log
    {
        // Holds a reference to the window whose log TextBox receives the messages.
        public static object MainWindow { get; set; }

        /// <summary>
        /// The log file sits in the application's base directory and is opened for append on each
        /// write.
        /// </summary>
        public static string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DORVETROInstallView.log");

        /// <summary>
        /// When true, each message is also passed to EventLogger together with its entry type.
        /// </summary>
        public static bool EventLogEnabled = false;

        /// <summary>
        /// A null message is dropped; every other message reaches the log file, and any exception
        /// is printed to the console instead of being thrown to the caller.
        /// </summary>
        public static void Write(string message, EventLogEntryType type = EventLogEntryType.Information)
        {
            if (message == null)
                return;

            try
            {
                // Normalize newlines in the message.
                string normalized = message.Replace("\r\n", "\n");

                // If the console mode is enabled then just output to the console.
                if (EngineCore.ConsoleMode)
                {
                    // Console mode skips the window path entirely, but the file write below still
                    // runs.
                    Console.WriteLine(normalized.Replace("\n", Environment.NewLine));
                }
                else if (MainWindow != null)
                {
                    try
                    {
                        // MainWindow is typed as object, so its Dispatcher and text box are
                        // reached only through reflection; if either is missing, the window update
                        // is skipped silently.
                        object dispCandidate = MainWindow;
                        var dispProp = dispCandidate.GetType().GetProperty("Dispatcher", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        var disp = dispProp?.GetValue(dispCandidate);
                        if (disp != null)
                        {
                            // define ui update action but only use it after we find a working BeginInvoke overload
                            Action uiAction = () =>
                            {
                                try
                                {
                                    // The target text box is looked up first as a field and then
                                    // as a property named tbContent, public or not.
                                    var fi = dispCandidate.GetType().GetField("tbContent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                    var tb = fi != null ? fi.GetValue(dispCandidate) : null;
                                    if (tb == null)
                                    {
                                        var pi = dispCandidate.GetType().GetProperty("tbContent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                        tb = pi?.GetValue(dispCandidate);
                                    }

                                    if (tb != null)
                                    {
                                        var tbType = tb.GetType();
                                        // AppendText and ScrollToEnd are called only if the text
                                        // box type has them with these exact signatures; otherwise
                                        // the matching step is skipped.
                                        var appendMi = tbType.GetMethod("AppendText", new Type[] { typeof(string) });
                                        var scrollMi = tbType.GetMethod("ScrollToEnd", Type.EmptyTypes);

                                        // Each message becomes one block ending in a newline, with
                                        // inner newlines turned into the platform newline.
                                        string snippet = normalized.Replace("\n", Environment.NewLine) + Environment.NewLine;
                                        appendMi?.Invoke(tb, new object[] { snippet });
                                        scrollMi?.Invoke(tb, null);
                                    }
                                }
                                catch
                                {
                                    // ignore UI update errors
                                }
                            };

                            // Try several BeginInvoke overloads, prefer availability of matching parameter types.
                            bool invoked = false;
                            // Overloads are tried in the order reflection returns them, and the
                            // first one whose shape fits is used, so a message is queued at most
                            // once.
                            var methods = disp.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                                .Where(m => m.Name == "BeginInvoke")
                                .ToArray();

                            foreach (var m in methods)
                            {
                                var pms = m.GetParameters();
                                try
                                {
                                    // A single-parameter BeginInvoke is taken to accept a
                                    // delegate; if it needs another type, Invoke throws and the
                                    // loop moves on.
                                    if (pms.Length == 1)
                                    {
                                        m.Invoke(disp, new object[] { uiAction });
                                        invoked = true;
                                        break;
                                    }
                                    else if (pms.Length == 2)
                                    {
                                        var p0 = pms[0].ParameterType;
                                        var p1 = pms[1].ParameterType;
                                        // A priority enum is recognised by its type name and set
                                        // to its Normal member; the action itself runs later on
                                        // the UI thread.
                                        if (p0.IsEnum && p0.Name.Contains("DispatcherPriority"))
                                        {
                                            var priorityVal = Enum.Parse(p0, "Normal");
                                            m.Invoke(disp, new object[] { priorityVal, uiAction });
                                            invoked = true;
                                            break;
                                        }
                                        else if (p1 == typeof(object[]))
                                        {
                                            // For an overload taking a delegate and an argument
                                            // array, null passes no arguments to the parameterless
                                            // action.
                                            m.Invoke(disp, new object[] { uiAction, null });
                                            invoked = true;
                                            break;
                                        }
                                    }
                                    else if (pms.Length == 3)
                                    {
                                        var p0 = pms[0].ParameterType;
                                        if (p0.IsEnum && p0.Name.Contains("DispatcherPriority"))
                                        {
                                            var priorityVal = Enum.Parse(p0, "Normal");
                                            m.Invoke(disp, new object[] { priorityVal, uiAction, null });
                                            invoked = true;
                                            break;
                                        }
                                    }
                                }
                                catch
                                {
                                    // try next overload
                                }
                            }

                            // The synchronous Invoke fallback blocks the logging thread until the
                            // UI thread has run the action.
                            if (!invoked)
                            {
                                // If BeginInvoke didn't work, try Invoke variants as a fallback
                                var inv = disp.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                                    .Where(m => m.Name == "Invoke")
                                    .ToArray();

                                foreach (var m in inv)
                                {
                                    var pms = m.GetParameters();
                                    try
                                    {
                                        if (pms.Length == 1)
                                        {
                                            m.Invoke(disp, new object[] { uiAction });
                                            invoked = true;
                                            break;
                                        }
                                        else if (pms.Length == 2)
                                        {
                                            var p0 = pms[0].ParameterType;
                                            if (p0.IsEnum && p0.Name.Contains("DispatcherPriority"))
                                            {
                                                var priorityVal = Enum.Parse(p0, "Normal");
                                                m.Invoke(disp, new object[] { priorityVal, uiAction });
                                                invoked = true;
                                                break;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        // continue through overloads
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // swallow any exceptions when trying to use dynamic MainWindow
                    }
                }

                // Preserve existing leading newlines in the file while writing the log entry.
                using (StreamWriter sw = File.AppendText(LogPath))
                {
                    string prefix = null;
                    // Leading newlines are moved in front of the timestamp, so "\nStep" writes an
                    // empty line and then "<timestamp> Step" rather than a timestamp followed by
                    // an empty line.
                    while (normalized.StartsWith("\n"))
                    {
                        prefix += "\n";
                        normalized = normalized.Substring(1);
                    }
                    // The timestamp uses local time; lines after the first in a multi-line message
                    // carry no timestamp of their own.
                    sw.WriteLine($"{prefix}{DateTime.Now:yyyy-MM-dd HH:mm:ss} {normalized.Replace("\n", Environment.NewLine)}");
                }

                // The event log receives the original message, not the newline-normalized one.
                if (EventLogEnabled)
                    EventLogger.WriteEntry("DORVETROInstallView", message, type);
            }
            catch (Exception ex)
            {
                // This catch also covers failures of the file write, so a locked or unwritable log
                // path only produces console output.
                Console.WriteLine($"Exception LogWrite: {ex.Message}\n{ex.StackTrace}");
            }
        }
    }

    public static class JsonConfig
    {
        /// <summary>
        /// Installs process-wide Json.NET defaults: null properties omitted, compact output and
        /// enums written by description; only JsonConvert calls made after this without explicit
        /// settings use them.
        /// </summary>
        public static void Configure()
        {
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.None,
                Converters = { new DescriptionEnumConverter() }
            };
        }

        /// <summary>
        /// Turns flat JSON text into aligned "key : value" lines by text manipulation alone,
        /// without parsing the JSON.
        /// </summary>
        public static string ConvertJsonToPlainTextX(string jsonText)
        {
            // 1) Remove the braces, quotes, extra colons, etc.
            string intext = jsonText.Replace("{", "").Replace("}", "").Replace("\"", "").Replace(":\t", ": ");
            // 2) Split on the commas that start a new "key:" pair, so commas inside a value stay
            string[] pairs = System.Text.RegularExpressions.Regex.Split(intext, ",(?=[^,]*:)").Where(pair => pair.Length > 0).ToArray();

            // 3) Find the longest key (trimmed) so we know how wide to pad
            int maxKeyLength = pairs
                .Select(pair => pair.Substring(0, pair.IndexOf(':')).Trim().Length)
                .Max();

            // Example: {"Name":"A","Ports":"1,2"} becomes Name:A,Ports:1,2, splits into "Name:A"
            // and "Ports:1,2" because the comma in 1,2 has no colon after it, and the longest key
            // is 5.
            var sb = new StringBuilder();

            // 4) Build each line
            foreach (var pair in pairs)
            {
                // Find first colon to handle any colons in the value
                int colonIndex = pair.IndexOf(':');
                // A piece with no colon gives an index of -1 and Substring throws; the same
                // happens earlier in the Max step, and an input that leaves no pieces makes Max
                // throw as well.
                string key = pair.Substring(0, colonIndex).Trim();
                string value = pair.Substring(colonIndex + 1).Trim();

                // Calculate how many spaces needed to pad this key
                int pad = maxKeyLength - key.Length;
                // With the key padded after " :", values start in one column: "Name :  A" and
                // "Ports : 1,2".
                sb.AppendLine(key + " :" + new string(' ', pad + 1) + value);
            }

            // TrimEnd removes the final newline added by AppendLine, along with any trailing
            // whitespace of the last value.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Parses a top-level JSON object and prints one aligned "key : value" line per property,
        /// skipping nulls and empty arrays.
        /// </summary>
        public static string ConvertJsonToPlainText(string jsonText)
        {
            var sb = new StringBuilder();

            // Json.NET yields JArray for arrays, JObject for objects and plain CLR values for
            // primitives, which the branches below tell apart; an empty object makes the Max call
            // below throw.
            var dict = JsonConvert
              .DeserializeObject<Dictionary<string, object>>(jsonText);

            //get longest key so we can pad the others for a nice text alignment
            int maxKeyLength = dict.Keys.Max(k => k.Length);

            // The width comes from the untrimmed keys, so a key shortened by one 's' gets one more
            // space of padding than the others.
            foreach (var kv in dict)
            {
                string key = kv.Key;
                string val;

                // Arrays are flattened with each element's ToString, so string elements appear
                // without quotes, e.g. ["a","b"] gives "[ a, b ]".
                if (kv.Value is JArray arr)
                {
                    // if empty, skip
                    if (arr.Count == 0) continue;
                    // if only one element, print it directly
                    if (arr.Count == 1)
                    {
                        // A single-element array is printed under its key with one trailing 's'
                        // removed, e.g. "Ports" becomes "Port".
                        if (key.EndsWith("s")) key = key.Substring(0, key.Length - 1);
                        // Example: "Ports": [8080] is printed as "Port" with the value 8080.
                        val = arr[0].ToString();
                    }
                    else
                    {
                        // otherwise bracket‐surround with spaces
                        val = "[ " + string.Join(", ", arr.Select(x => x.ToString())) + " ]";
                    }
                }
                else if (kv.Value is JObject o)
                {
                    // nested object? dump in one line
                    val = JsonConvert.SerializeObject(o, Formatting.None);
                }
                else
                {
                    // skip null values
                    if (kv.Value == null) continue;
                    // Primitives use their own ToString, so booleans print as True or False and
                    // dates in the current culture's format.
                    val = kv.Value.ToString();
                }

                // pad the key to align the colon column
                int padCount = maxKeyLength - key.Length;
                // Same layout as the X variant: padding after " :" makes the values start in one
                // column.
                sb.AppendLine(key + " :" + new string(' ', padCount + 1) + val);
            }

            return sb.ToString().TrimEnd();
        }

    }

    /// <summary>
    /// Json.NET converter that writes enums as their Description text and reads back either that
    /// text or the member name.
    /// </summary>
    public class DescriptionEnumConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Nullable enums are accepted too, so enum? properties use this converter as well.
            Type t = Nullable.GetUnderlyingType(objectType) ?? objectType;
            return t.IsEnum;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            Type t = value.GetType();
            // GetName returns null for values that are not a single defined member, such as
            // combined flags or a cast number.
            string name = Enum.GetName(t, value);
            if (name == null)
            {
                // not a defined constant, just output as string
                writer.WriteValue(value.ToString());
                return;
            }
            // Example: a member Fast marked [Description("High speed")] is written as "High
            // speed"; a member without the attribute is written by name.
            FieldInfo fi = t.GetField(name);
            DescriptionAttribute attr = (DescriptionAttribute)fi?
                .GetCustomAttribute(typeof(DescriptionAttribute));
            string desc = attr?.Description ?? name;
            writer.WriteValue(desc);
        }

        public override object ReadJson(JsonReader reader, Type objectType,
                                        object existingValue, JsonSerializer serializer)
        {
            // A JSON null is allowed only when the target type is a nullable enum; otherwise it is
            // a serialization error.
            bool isNullable = Nullable.GetUnderlyingType(objectType) != null;
            Type enumType = Nullable.GetUnderlyingType(objectType) ?? objectType;

            if (reader.TokenType == JsonToken.Null)
            {
                if (!isNullable)
                    throw new JsonSerializationException("Cannot convert null value to non-nullable enum.");
                return null;
            }
            // For numeric tokens the value becomes its digit string, which the name-based fallback
            // below can still parse.
            string str = reader.Value.ToString();
            // Descriptions are compared ignoring case and are checked before member names, so
            // "high speed" reads back as Fast.
            foreach (FieldInfo fi in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                DescriptionAttribute attr = (DescriptionAttribute)fi
                    .GetCustomAttribute(typeof(DescriptionAttribute));
                if (attr != null && String.Equals(attr.Description, str,
                                                  StringComparison.OrdinalIgnoreCase))
                    return Enum.Parse(enumType, fi.Name);
            }
            // fallback to name‑based parsing
            try
            {
                // Enum.Parse accepts member names in any case, comma-separated names and numeric
                // strings, e.g. "fast" or "3".
                return Enum.Parse(enumType, str, ignoreCase: true);
            }
            catch
            {
                // Any parse failure is rethrown as a JsonSerializationException that names the
                // text and the enum type.
                throw new JsonSerializationException(
                    $"Cannot convert '{str}' to enum {enumType.Name}");
            }
        }
    }
}
