// Stand-in for the patch installer that the client runs for a .msp upgrade ("PATCHFILE" client), not part
// of the client. A test patch is a text file of "Key=Value" lines: State (DemoProduct's state file) and
// Version (the version the patch installs). It logs each line of the patch to standard output and sets that
// version in the state file; exit code 0 when applied.
using System;
using System.IO;
using System.Linq;

namespace PatchInstaller
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                var patchLines = File.ReadAllLines(args[0]);
                foreach (var line in patchLines)
                {
                    Console.WriteLine("PatchInstaller: " + line);
                }

                var patch = patchLines.Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
                var lines = File.ReadAllLines(patch["State"]).Where(l => !l.StartsWith("InstalledVersion=")).ToList();
                lines.Add("InstalledVersion=" + patch["Version"]);
                File.WriteAllLines(patch["State"], lines);
                Console.WriteLine(100);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("PatchInstaller: " + e.Message);
                return -1;
            }
        }
    }
}
