// Stand-in for Windows' reg.exe: "reg.exe import <file>" writes the keys and values of a .reg file
// (as InstallerCleaner's ExportRegistryKeyToReg writes them) into Mono's registry.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace Stubs
{
    internal static class Reg
    {
        public static int Run(string[] args)
        {
            if (args.Length < 2 || !args[0].Equals("import", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("ERROR: Invalid syntax. Usage: REG IMPORT FileName");
                return 1;
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(args[1], Encoding.Unicode);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: Error opening the file. " + ex.Message);
                return 1;
            }

            RegistryKey key = null;
            // Lines are not joined: a hex value wrapped onto more lines with a trailing backslash,
            // which reg import joins, fails to parse here.
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    key?.Close();
                    // A [-key] line, which reg import treats as deleting that key, reaches
                    // CreateKey with a leading '-' and throws as an unknown hive.
                    key = CreateKey(line.Substring(1, line.Length - 2));
                }
                else if (key != null && (line.StartsWith("@=") || line.StartsWith("\"")))
                {
                    string name = "";
                    int pos = 1;
                    if (line[0] == '"') name = ReadQuoted(line, ref pos);
                    var data = line.Substring(pos + 1); // skip '='
                    SetValue(key, name, data);
                }
            }
            key?.Close();
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        private static RegistryKey CreateKey(string fullPath)
        {
            var slash = fullPath.IndexOf('\\');
            var hiveName = slash < 0 ? fullPath : fullPath.Substring(0, slash);
            var sub = slash < 0 ? "" : fullPath.Substring(slash + 1);
            RegistryKey hive;
            switch (hiveName.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": hive = Registry.LocalMachine; break;
                case "HKEY_CURRENT_USER": hive = Registry.CurrentUser; break;
                case "HKEY_CLASSES_ROOT": hive = Registry.ClassesRoot; break;
                case "HKEY_USERS": hive = Registry.Users; break;
                default: throw new InvalidDataException("Unknown hive: " + hiveName);
            }
            return sub.Length == 0 ? hive : hive.CreateSubKey(sub);
        }

        // Reads a quoted string starting at line[pos - 1] == '"'; leaves pos after the closing quote.
        private static string ReadQuoted(string line, ref int pos)
        {
            var sb = new StringBuilder();
            for (; pos < line.Length; pos++)
            {
                var c = line[pos];
                if (c == '\\' && pos + 1 < line.Length) sb.Append(line[++pos]);
                else if (c == '"') { pos++; break; }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static void SetValue(RegistryKey key, string name, string data)
        {
            // Only strings, dword, hex, hex(2), hex(7) and hex(b) are written; a - that makes reg
            // import delete the value, or any other hex(n) type, is skipped.
            if (data.StartsWith("\""))
            {
                int pos = 1;
                key.SetValue(name, ReadQuoted(data, ref pos), RegistryValueKind.String);
            }
            else if (data.StartsWith("dword:"))
                key.SetValue(name, unchecked((int)uint.Parse(data.Substring(6), NumberStyles.HexNumber)), RegistryValueKind.DWord);
            else if (data.StartsWith("hex(7):"))
                key.SetValue(name, Encoding.Unicode.GetString(ParseHex(data.Substring(7))).TrimEnd('\0').Split('\0'), RegistryValueKind.MultiString);
            else if (data.StartsWith("hex(2):"))
                key.SetValue(name, Encoding.Unicode.GetString(ParseHex(data.Substring(7))).TrimEnd('\0'), RegistryValueKind.ExpandString);
            else if (data.StartsWith("hex(b):"))
                key.SetValue(name, BitConverter.ToInt64(ParseHex(data.Substring(7)), 0), RegistryValueKind.QWord);
            else if (data.StartsWith("hex:"))
                key.SetValue(name, ParseHex(data.Substring(4)), RegistryValueKind.Binary);
        }

        private static byte[] ParseHex(string s)
        {
            return s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(b => byte.Parse(b.Trim(), NumberStyles.HexNumber)).ToArray();
        }
    }
}
