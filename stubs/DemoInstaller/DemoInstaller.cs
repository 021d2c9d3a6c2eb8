// Stand-in for an upgrade installer, not part of the client. Arguments (the server's and the plugin's):
//   /version:VERSION  the version it installs
//   /state:FILE       DemoProduct's state file, whose InstalledVersion it sets
//   /whoami:FILE      optional: writes the effective uid it runs as (read from /proc/self/status)
// It writes progress percentages to standard output and what went wrong to standard error (exit code 1).
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace DemoInstaller
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Func<string, string> arg = name => args.Where(a => a.StartsWith("/" + name + ":")).Select(a => a.Substring(name.Length + 2)).FirstOrDefault();
            var version = arg("version");
            var state = arg("state");
            if (arg("whoami") != null)
            {
                File.WriteAllText(arg("whoami"), File.ReadAllLines("/proc/self/status").First(l => l.StartsWith("Uid:")).Split('\t')[2]);
            }

            if (string.IsNullOrEmpty(version) || state == null || !File.Exists(state))
            {
                Console.Error.WriteLine("DemoInstaller: needs /version:VERSION and /state:FILE of an existing product.");
                return 1;
            }

            for (var percent = 25; percent <= 100; percent += 25)
            {
                Console.WriteLine(percent);
                Thread.Sleep(200);
            }

            var lines = File.ReadAllLines(state).Where(l => !l.StartsWith("InstalledVersion=")).ToList();
            lines.Add("InstalledVersion=" + version);
            File.WriteAllLines(state, lines);
            return 0;
        }
    }
}
