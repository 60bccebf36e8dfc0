/*
 * Each test owns a Machine. Tests edit device state through SetDevice, run the program with Start,
 * and then read Alarms, Log or files via PathOf. Dispose deletes the whole folder. Start returns
 * the exit code with stdout and stderr joined.
 */
using System.Diagnostics;

namespace PowerMgmt.Tests;

/// <summary>
/// A fresh copy of the built bin/ folder, with the shipped AMTDevice.txt, in which the program is
/// run the way a user runs it: mono Windows7.exe switches.
/// </summary>
sealed class Machine : IDisposable
{
    /// <summary>
    /// Found once per test run by walking up from the test binaries to the folder that holds
    /// PowerMgmt.slnx.
    /// </summary>
    public static readonly string Root = FindRoot();
    public readonly string Folder = Directory.CreateTempSubdirectory("PowerMgmt.").FullName;

    public Machine()
    {
        foreach (string file in Directory.GetFiles(Path.Combine(Root, "bin")))
        {
            // Skipped so the log holds only this machine's runs.
            if (Path.GetFileName(file) != "PowerMgmt.log")
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
        }
        // Overwrites any AMTDevice.txt copied from bin, so every machine starts from the shipped
        // device state.
        File.Copy(Path.Combine(Root, "stubs", "HLAPI", "AMTDevice.txt"), PathOf("AMTDevice.txt"), true);
    }

    public string PathOf(string name) => Path.Combine(Folder, name);

    public string Log => File.ReadAllText(PathOf("PowerMgmt.log"));

    public string[] Alarms => File.ReadAllLines(PathOf("AMTDevice.txt")).Where(line => line.StartsWith("Alarm=")).ToArray();

    /// <summary>Sets one "Key=value" line of AMTDevice.txt, or adds it.</summary>
    public void SetDevice(string key, string value)
    {
        // Drops every line starting with key=, then appends one line. For Alarm this leaves
        // exactly the one seeded alarm.
        var lines = File.ReadAllLines(PathOf("AMTDevice.txt")).Where(line => !line.StartsWith(key + "=")).ToList();
        lines.Add(key + "=" + value);
        File.WriteAllLines(PathOf("AMTDevice.txt"), lines);
    }

    public (int Exit, string Output) Start(string switches, string program = "Windows7.exe", string timeZone = "UTC", string language = "C")
    {
        var start = new ProcessStartInfo("mono", program + " " + switches)
        {
            WorkingDirectory = Folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // TZ sets the local time zone the program sees. LANG alone sets its culture once every LC_
        // variable, which would override it, is removed.
        start.Environment["TZ"] = timeZone;
        start.Environment["LANG"] = language;
        foreach (string name in start.Environment.Keys.Where(name => name.StartsWith("LC_")).ToList())
        {
            start.Environment.Remove(name);
        }
        using Process process = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read, so neither full pipe can stall
        // the child.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public void Dispose() => Directory.Delete(Folder, true);

    static string FindRoot()
    {
        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "PowerMgmt.slnx")))
        {
            // GetDirectoryName gives null above the filesystem root, ending the search with an
            // exception.
            folder = Path.GetDirectoryName(folder) ?? throw new InvalidOperationException("PowerMgmt.slnx not found");
        }
        return folder;
    }
}
