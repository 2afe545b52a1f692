// A plain stand-in for QBAutoNumber.exe and QBAutoNumberSetup.exe (a copy of it), the product's
// main and setup programs, which the installer custom action starts from the target folder and
// which are not in this code. Each run appends its name and arguments to stand-ins.log in its own
// folder; "-d" records a registration there and exits 1 when one is already recorded, and
// "-uninstall" removes it.
using System;
using System.IO;
using System.Reflection;

namespace QBAutoNumber.StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Under Mono the path arrives as it was started, "dir\QBAutoNumber.exe".
            string path = Assembly.GetEntryAssembly().Location.Replace('\\', Path.DirectorySeparatorChar);
            string folder = Path.GetDirectoryName(path);
            File.AppendAllText(Path.Combine(folder, "stand-ins.log"), Path.GetFileName(path) + " " + string.Join(" ", args) + Environment.NewLine);
            string registration = Path.Combine(folder, "registration");
            if (Array.IndexOf(args, "-d") >= 0)
            {
                if (File.Exists(registration)) return 1;
                File.WriteAllText(registration, path);
            }
            if (Array.IndexOf(args, "-uninstall") >= 0) File.Delete(registration);
            return 0;
        }
    }
}
