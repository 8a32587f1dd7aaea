using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>A stand-in machine in a temp folder (see DESIGN): its registry, its files, and the
    /// programs run in it as a user runs them, after sourcing stubs/env.sh.</summary>
    internal sealed class Machine : IDisposable
    {
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string RepoRoot = FindRepoRoot();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> outside = new List<string>();
        private readonly List<string> keys = new List<string>();

        static Machine()
        {
            // What stubs/env.sh sets, for the code called in this process and what it starts.
            Environment.SetEnvironmentVariable("PATH", RepoRoot + "/stubs/bin:" + RepoRoot + "/.tools:" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("PSModulePath", RepoRoot + "/stubs/powershell");
            // Mono reads the registry's folder once, so this process keeps one; tests remove their keys.
            var registry = Path.Combine(BinDir, "registry");
            if (Directory.Exists(registry)) Directory.Delete(registry, true);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        /// <summary>Makes the machine, and points this process at it (STANDIN_WINDOWS, working directory).</summary>
        public Machine()
        {
            Directory.CreateDirectory(Path.Combine(Root, "registry"));
            Directory.CreateDirectory(Path.Combine(Root, "INF"));
            Link("\\INF", "INF"); // for code that writes Windows + "\\INF"
            Environment.SetEnvironmentVariable("STANDIN_WINDOWS", Root);
            Directory.SetCurrentDirectory(Root);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string link);
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(BinDir);
            while (!System.IO.File.Exists(Path.Combine(dir.FullName, "DORVETRO.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        // Mono keeps a key as a folder (its name lowercased) holding values.xml.
        public string KeyDir(string key) => Path.Combine(Root, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
        public bool KeyExists(string key) => Directory.Exists(KeyDir(key));

        /// <summary>A value in Mono's form: type "string", "int" (DWORD), "qword", "bytearray" (base64),
        /// "string-array" (string elements).</summary>
        public void SetValue(string key, string name, object value, string type = "string")
        {
            Directory.CreateDirectory(KeyDir(key));
            var file = Path.Combine(KeyDir(key), "values.xml");
            var doc = System.IO.File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
            doc.Root.Elements().Where(v => (string)v.Attribute("name") == name).Remove();
            doc.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value));
            doc.Save(file);
        }

        /// <summary>A value as "type:text", in Mono's form.</summary>
        public string GetValue(string key, string name)
        {
            var file = Path.Combine(KeyDir(key), "values.xml");
            return System.IO.File.Exists(file) ? XDocument.Load(file).Root.Elements().Where(v => (string)v.Attribute("name") == name).Select(v => (string)v.Attribute("type") + ":" + v.Value).FirstOrDefault() : null;
        }

        /// <summary>A key of this process's registry, removed on dispose.</summary>
        public RegistryKey Key(string path)
        {
            keys.Add(path);
            return Registry.LocalMachine.CreateSubKey(path);
        }

        /// <summary>Writes a file of the machine; returns its full path.</summary>
        public string File(string path, string text)
        {
            var full = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, text);
            return full;
        }

        /// <summary>A link of the machine, for a path the code writes with a backslash, which Mono
        /// keeps in a file name but reads as a separator in a program it starts.</summary>
        public void Link(string link, string target) => symlink(target, Path.Combine(Root, link));

        /// <summary>Writes a program (a script) of the machine; returns its full path.</summary>
        public string Executable(string path, string text)
        {
            var full = File(path, text);
            chmod(full, 0x1ED); // rwxr-xr-x
            return full;
        }

        /// <summary>A published INF and its driver-store original (the same bytes).</summary>
        public void PublishInf(string published, string original, string text)
        {
            File(Path.Combine("INF", published), text);
            File(Path.Combine("DriverStore", "FileRepository", original + "_amd64_" + published.Replace(".inf", ""), original), text);
        }

        public string Read(string path) => System.IO.File.ReadAllText(Path.Combine(Root, path));

        /// <summary>A folder outside the machine (as ProgramData under Mono); it and the parents it
        /// needs that are not there yet are removed on dispose.</summary>
        public string Outside(string path)
        {
            var top = path;
            while (!Directory.Exists(Path.GetDirectoryName(top))) top = Path.GetDirectoryName(top);
            outside.Add(top);
            return path;
        }

        /// <summary>Runs a program of the build under Mono in the machine; args in shell syntax.</summary>
        public (int ExitCode, string Output) Run(string exe, string args, string input = "")
        {
            var psi = new ProcessStartInfo("bash")
            {
                Arguments = "-c '. \"$REPO/stubs/env.sh\" && eval \"$RUN_COMMAND\" 2>&1'",
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            psi.EnvironmentVariables["STANDIN_WINDOWS"] = Root;
            psi.EnvironmentVariables["REPO"] = RepoRoot;
            psi.EnvironmentVariables["RUN_COMMAND"] = "exec mono '" + Path.Combine(BinDir, exe) + "' " + args;
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(300000)) { p.Kill(); throw new TimeoutException(exe + " " + args); }
                return (p.ExitCode, output.Result);
            }
        }

        public void Dispose()
        {
            foreach (var key in keys) Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Directory.SetCurrentDirectory(BinDir);
            foreach (var path in outside.Where(Directory.Exists)) Directory.Delete(path, true);
            Directory.Delete(Root, true);
        }
    }
}
