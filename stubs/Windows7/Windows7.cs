// Stand-in for the Windows 7 host, the start command here. PowerMgmt runs only on Windows 7,
// which it knows by Environment.OSVersion. This host makes that report Windows 7 SP1 (only its
// text: the platform stays Unix, which Mono's own Process and Dns code read), puts its own folder
// first on PATH as Windows has System32 there, and runs PowerMgmt.exe from its own folder in this
// process with the same arguments, returning its exit code.
using System;
using System.IO;
using System.Reflection;

namespace Windows7
{
    static class Program
    {
        static int Main(string[] args)
        {
            typeof(OperatingSystem)
                .GetField("_versionString", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(Environment.OSVersion, "Microsoft Windows NT 6.1.7601 Service Pack 1");

            string folder = Path.GetDirectoryName(Path.GetFullPath(typeof(Program).Assembly.Location));
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            return AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(folder, "PowerMgmt.exe"), args);
        }
    }
}
