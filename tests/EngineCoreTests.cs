/*
 * Tests that call the CalviMex engine's static members directly (EngineCore, JsonConfig, Utils,
 * Log) against a Machine created for each test. Several of these members change process-wide
 * state: JsonConfig.Configure changes JsonConvert's defaults, and the logging test turns on the
 * event log and points Mono's event log at a folder. Dispose clears those three settings and then
 * disposes the machine, so tests that run later in the non-parallel run see the defaults again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CalviMex;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>The engine's public calls, as the start and its callers make them.</summary>
    public class EngineCoreTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets its own
        /// Machine.
        /// </summary>
        readonly Machine machine = new Machine();

        public void Dispose()
        {
            JsonConvert.DefaultSettings = null;
            Log.EventLogEnabled = false;
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            machine.Dispose();
        }

        // V7
        [Fact]
        public void MetadataAppendedToAnInstallerIsExtractedAgain()
        {
            // 5000 bytes of 'x' give the installer a body for the metadata to follow; the second
            // file of the same size has nothing appended and must give null.
            var installer = machine.File("setup.exe", new string('x', 5000));
            // The Ω checks that non-ASCII text is the same after being appended and extracted
            // again.
            EngineCore.AppendMetadataToFile(installer, "{ \"InstallerType\": \"System\", \"ProductName\": \"Spatial Ω\" }", "DORVETROMETA");
            Assert.Equal("{ \"InstallerType\": \"System\", \"ProductName\": \"Spatial Ω\" }", EngineCore.ExtractMetadataFromFile(installer, "DORVETROMETA"));
            Assert.Null(EngineCore.ExtractMetadataFromFile(machine.File("plain.exe", new string('x', 5000)), "DORVETROMETA"));
        }

        // V8
        [Fact]
        public void JsonConfigWritesAndReadsEnumsByDescription()
        {
            // Configure changes JsonConvert's process-wide defaults, which the plain JsonConvert
            // calls below then use.
            JsonConfig.Configure();
            var json = JsonConvert.SerializeObject(new ListItem { ItemType = ItemType.Driver, Name = "x" });
            Assert.DoesNotContain("null", json);
            Assert.Equal("\"APO Data\"", JsonConvert.SerializeObject(InstallerType.APOData));
            // Enums are read back by their description without regard to case, by their member
            // name (USBV2), and an unknown text throws.
            Assert.Equal(InstallerType.HTPFData, JsonConvert.DeserializeObject<InstallerType>("\"headtracker program files data\""));
            Assert.Equal(InstallerType.USBV2, JsonConvert.DeserializeObject<InstallerType>("\"USBV2\""));
            Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<InstallerType>("\"Nothing\""));
        }

        [Fact]
        public void PlainTextAlignsKeysAndUnwrapsSingleItemArrays()
        {
            var text = JsonConfig.ConvertJsonToPlainText("{ \"ProductIds\": [ \"0520\" ], \"Devices\": [ \"a\", \"b\" ], \"Empty\": [], \"JobNumberAPO\": \"100\", \"Missing\": null }");
            // The single-item ProductIds becomes ProductId with a bare value, while the empty
            // array and the null are dropped. Values line up after the longest key: JobNumberAPO
            // has 12 characters, so each value starts at column 15, giving "ProductId :" plus four
            // spaces. Replace makes the check independent of the platform's line ending.
            Assert.Equal("ProductId :    0520\nDevices :      [ a, b ]\nJobNumberAPO : 100", text.Replace("\r\n", "\n"));
            // The plain splitter keeps an array's commas inside its value.
            Assert.Equal("Ids :  [ 0520, 0527 ]\nName : x", JsonConfig.ConvertJsonToPlainTextX("{ \"Ids\": [ \"0520\", \"0527\" ], \"Name\": \"x\" }").Replace("\r\n", "\n"));
        }

        [Fact]
        public void ExecuteProcessWithoutWaitingReturnsWhileTheChildRuns()
        {
            // sleep still has two seconds to run when the call returns; the test checks only that
            // it returns 0 instead of blocking or failing.
            Assert.Equal(0, CalviMex.Utils.ExecuteProcess("sleep", "2", machine.Root, waitForExit: false));
        }

        [Fact]
        public void LogWritesTheConsoleTheFileAndTheEventLog()
        {
            // The "local:" form makes Mono keep event log entries as files under this folder, so
            // the Application log read at the end belongs to this test's machine.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(machine.Root, "eventlog"));
            EngineCore.ConsoleMode = true;
            Log.EventLogEnabled = true;
            var console = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(console);
            try { Log.Write("\nDeleting driver oem1.inf", EventLogEntryType.Warning); }
            finally { Console.SetOut(stdout); }

            // The message's leading "\n" reaches the console as is; in the log file it comes
            // before the timestamp, and the event log gets the text unchanged.
            Assert.Equal(Environment.NewLine + "Deleting driver oem1.inf" + Environment.NewLine, console.ToString());
            Assert.Matches(@"\n\d{4}-\d\d-\d\d \d\d:\d\d:\d\d Deleting driver oem1.inf\n$", File.ReadAllText(Log.LogPath));
            var entry = new EventLog("Application").Entries.Cast<EventLogEntry>().Last();
            Assert.Equal("DORVETROInstallView", entry.Source);
            Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
            Assert.Equal("\nDeleting driver oem1.inf", entry.Message);
        }
    }
}
