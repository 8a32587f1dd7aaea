/*
 * Creates test certificates and signed files by running openssl and osslsigncode in a given
 * folder: a self-signed root CA, a code-signing leaf that the root issues, Authenticode-signed PE
 * files and a CMS-signed catalog. Every output is named after the name passed in, so Leaf needs
 * Root to have run first in the same folder with the same root name, and SignFile and SignCatalog
 * need a Leaf there. Each tool goes through Run, which throws an IOException holding the command
 * line and the tool's error text on a nonzero exit.
 */
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>Certificates made with openssl in a folder: root CAs and code-signing leaves they issue.</summary>
    internal static class Certificates
    {
        /// <summary>
        /// -nodes leaves the private key unencrypted, so later commands can read {name}.key without
        /// a passphrase.
        /// </summary>
        public static void Root(string dir, string name) =>
            OpenSsl(dir, $"req -x509 -newkey rsa:2048 -nodes -keyout {name}.key -out {name}.pem -days 30 -subj \"/CN={name}\"");

        public static void Leaf(string dir, string name, string subject, string root)
        {
            // The extension file makes the leaf a non-CA certificate limited to code signing; it
            // is rewritten on every call, so leaves made one after another in one folder get the
            // same extensions.
            File.WriteAllText(Path.Combine(dir, "ext.cnf"), "basicConstraints=CA:FALSE\nkeyUsage=digitalSignature\nextendedKeyUsage=codeSigning\n");
            OpenSsl(dir, $"req -newkey rsa:2048 -nodes -keyout {name}.key -out {name}.csr -subj \"/CN={subject}\"");
            // -CAcreateserial writes a serial file next to the root the first time, so the root's
            // folder must be writable.
            OpenSsl(dir, $"x509 -req -in {name}.csr -CA {root}.pem -CAkey {root}.key -CAcreateserial -out {name}.pem -days 30 -extfile ext.cnf");
        }

        /// <summary>Signs a PE file with osslsigncode, as a vendor signs its binaries.</summary>
        public static void SignFile(string dir, string leaf, string input, string output) =>
            Run(dir, "osslsigncode", $"sign -certs {leaf}.pem -key {leaf}.key -in \"{input}\" -out \"{output}\"");

        /// <summary>A PKCS#7 signed catalog, as a driver package carries.</summary>
        public static void SignCatalog(string dir, string leaf, string output)
        {
            File.WriteAllText(Path.Combine(dir, "catalog.txt"), "catalog");
            // -nodetach embeds the fixed catalog.txt content in the DER output, so the catalog
            // file stands on its own without the text file.
            OpenSsl(dir, $"cms -sign -in catalog.txt -signer {leaf}.pem -inkey {leaf}.key -outform DER -out \"{output}\" -nodetach -binary");
        }

        private static void OpenSsl(string dir, string args) => Run(dir, "openssl", args);

        private static void Run(string dir, string program, string args)
        {
            var psi = new ProcessStartInfo(program, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                // Output is read to the end and thrown away; only the error text is kept, for the
                // exception message.
                p.StandardOutput.ReadToEnd();
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException(program + " " + args + ": " + error);
            }
        }
    }
}
