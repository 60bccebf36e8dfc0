// Stand-in for Turnoff.exe, the shutdown runner that the tasks "Shutdown" and "ShutdownLO" start.
// It only says what it would do: with a number of minutes, shut this computer down after that
// many minutes; with -S, shut it down now. It never shuts anything down.
using System;
using System.Globalization;

namespace Turnoff
{
    static class Program
    {
        static int Main(string[] args)
        {
            int minutes;
            if (args.Length == 1 && args[0].Equals("-S", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Turnoff: would shut this computer down now.");
                return 0;
            }
            if (args.Length == 1 && int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes))
            {
                Console.WriteLine("Turnoff: would shut this computer down in " + minutes + " minutes.");
                return 0;
            }
            Console.WriteLine("Usage: Turnoff.exe minutes | -S");
            return 1;
        }
    }
}
