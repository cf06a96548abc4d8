// Stand-in for the Android platform, not the platform: the console that runs the app on the stand-in device.
using System;
using System.IO;
using System.Linq;

namespace SolsaVia.Device
{
    static class Program
    {
        const string DefaultApp = "SolsaViaTeeBookingMobileUI/bin/Debug/net10.0/SolsaViaTeeBookingMobileUI.dll";

        static int Main(string[] args)
        {
            var data = args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault();
            var app = args.TakeWhile(a => a != "--data").FirstOrDefault() ?? Path.Combine(RepositoryRoot(), DefaultApp);
            if (!File.Exists(app))
            {
                Console.Error.WriteLine("App not found: " + app + " (build it first, or pass its path).");
                return 1;
            }

            using (var device = new Android.Hosting.Device(app, data))
            {
                device.Start();
                device.Repl(Console.In, Console.Out);
            }

            return 0;
        }

        static string RepositoryRoot() => FindRoot(Directory.GetCurrentDirectory()) ?? FindRoot(AppContext.BaseDirectory) ?? Directory.GetCurrentDirectory();

        static string FindRoot(string start)
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "SolsaVia.sln")) || Directory.Exists(Path.Combine(dir.FullName, ".git")))
                {
                    return dir.FullName;
                }
            }

            return null;
        }
    }
}
