/*
 * The run must trim a 2150-line log, which has a Begin EWS marker every 100 lines. The trimmed log
 * starts at a marker, keeps 1 to 2000 old lines, and then holds this run's four lines.
 */
namespace PowerMgmt.Tests;

public class LogTests
{
    [Fact]
    public void TrimmedLogStartsAtARunAndKeepsEveryLineOfThisRun()
    {
        using var machine = new Machine();
        File.WriteAllLines(machine.PathOf("PowerMgmt.log"),
            Enumerable.Range(0, 2150).Select(n => n % 100 == 50 ? $"old {n} - Begin EWS" : $"old {n}"));

        // Too few switches, so the run ends after logging its 2 inputs.
        machine.Start("-p 1");

        string[] lines = File.ReadAllLines(machine.PathOf("PowerMgmt.log"));
        Assert.EndsWith(" - Begin EWS", lines[0]);
        Assert.InRange(lines.Count(line => line.StartsWith("old ")), 1, 2000);
        string[] run = lines.Where(line => !line.StartsWith("old ")).ToArray();
        Assert.Equal(4, run.Length);
        Assert.EndsWith(" - Begin EWS", run[0]);
        Assert.EndsWith(" - ParsingInput: 2 inputs", run[3]);
    }
}
