// Stand-in for a product plugin (IManagedProduct), not part of the client. Its state is the file
// product.txt beside the dll, one "Key=Value" a line: ProductName, InstalledVersion (none: not installed),
// Executables (comma separated process names), ServerAddress, CommandLineArgs, SupportedVersion.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GalsaNia.Shared.ManagedProducts;

namespace DemoProduct
{
    public class DemoProduct : IManagedProduct
    {
        public static string StateFile
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(DemoProduct).Assembly.Location), "product.txt"); }
        }

        public string ProductName
        {
            get { return Read("ProductName"); }
        }

        public bool IsInstalled
        {
            get { return !string.IsNullOrEmpty(InstalledVersion); }
        }

        public string InstalledVersion
        {
            get { return Read("InstalledVersion"); }
        }

        public string SupportedVersion
        {
            get { return Read("SupportedVersion"); }
            set { Write(StateFile, "SupportedVersion", value); }
        }

        public string[] Executables
        {
            get { return Read("Executables").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        public string ServerAddress
        {
            get { return Read("ServerAddress"); }
        }

        public string CommandLineArgs
        {
            get { return Read("CommandLineArgs"); }
        }

        /// <summary>Asks each running process of the product to end (SIGTERM, as a window is asked to close).</summary>
        public string CloseProduct()
        {
            var errors = new List<string>();
            foreach (var process in Executables.SelectMany(Process.GetProcessesByName))
            {
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                if (!process.WaitForExit(2000))
                {
                    errors.Add(process.ProcessName + " (" + process.Id + ") did not close");
                }
            }

            return errors.Count == 0 ? null : "Could not close " + string.Join(", ", errors);
        }

        public static Dictionary<string, string> Load(string file)
        {
            return File.ReadAllLines(file).Where(l => l.Contains("="))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
        }

        /// <summary>Sets one key of a state file (the installer stand-ins use it too).</summary>
        public static void Write(string file, string key, string value)
        {
            var state = Load(file);
            state[key] = value;
            File.WriteAllLines(file, state.Select(kv => kv.Key + "=" + kv.Value));
        }

        private static string Read(string key)
        {
            string value;
            return Load(StateFile).TryGetValue(key, out value) ? value : string.Empty;
        }
    }
}
