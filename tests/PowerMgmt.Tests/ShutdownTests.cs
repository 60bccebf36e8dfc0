/*
 * Runs PowerMgmt with -p 0 and reads the task files created under the machine's Tasks folder. Each
 * run must create two tasks. Shutdown runs as USERS and passes Turnoff.exe a minute count.
 * ShutdownLO runs as SYSTEM and passes -S.
 */
namespace PowerMgmt.Tests;

public class ShutdownTests
{
    static readonly DateTime Day = DateTime.UtcNow.Date.AddDays(10);
    static readonly string When = $"-m {Day.Month} -d {Day.Day} -y {Day.Year} -c 22:05";

    static string Task(Machine machine, string name) => File.ReadAllText(machine.PathOf(Path.Combine("Tasks", name)));

    [Fact]
    public void OnceSchedulesBothTasks()
    {
        using var machine = new Machine();

        var (exit, output) = machine.Start($"-p 0 {When} -o 0 -t 5");

        Assert.Equal(0, exit);
        // Trimming each line lets \r\n endings still match. Exactly two means one success per
        // task.
        Assert.Equal(2, output.Split('\n').Count(line => line.Trim() == "Scheduled task success"));
        string shutdown = Task(machine, "Shutdown");
        Assert.Contains("Schedule: ONCE", shutdown);
        Assert.Contains($"Start date: {Day:MM/dd/yyyy}", shutdown);
        Assert.Contains("Start time: 22:05", shutdown);
        Assert.Contains("Run as: USERS", shutdown);
        Assert.Contains($"Command: \"{machine.PathOf("Turnoff.exe")}\" 5", shutdown);
        string loggedOff = Task(machine, "ShutdownLO");
        Assert.Contains("Run as: SYSTEM", loggedOff);
        Assert.Contains($"Command: \"{machine.PathOf("Turnoff.exe")}\" -S", loggedOff);
    }

    [Fact]
    public void WeeklyRunsEveryDayWithTheDefaultMinute()
    {
        using var machine = new Machine();

        // Without -t, the Shutdown command must pass 1 as its minutes. -o 1 asks for a weekly task
        // on all seven days.
        var (exit, _) = machine.Start($"-p 0 {When} -o 1");

        Assert.Equal(0, exit);
        foreach (string name in new[] { "Shutdown", "ShutdownLO" })
        {
            Assert.Contains("Schedule: WEEKLY", Task(machine, name));
            Assert.Contains("Days: MON,TUE,WED,THU,FRI,SAT,SUN", Task(machine, name));
            Assert.Contains("Start time: 22:05", Task(machine, name));
        }
        Assert.Contains($"Command: \"{machine.PathOf("Turnoff.exe")}\" 1", Task(machine, "Shutdown"));
    }

    [Fact]
    public void SlowDeleteLeavesTheNewTasks()
    {
        using var machine = new Machine();
        // "Schtasks" is the name the program deletes with; "Schtasks.exe" creates.
        File.WriteAllText(machine.PathOf("Schtasks"), "#!/usr/bin/env bash\nsleep 1\nexec \"$(dirname \"$0\")/Schtasks.exe\" \"$@\"\n");

        var (exit, _) = machine.Start($"-p 0 {When} -o 0");

        Assert.Equal(0, exit);
        Assert.Contains("Schedule: ONCE", Task(machine, "Shutdown"));
        Assert.Contains("Schedule: ONCE", Task(machine, "ShutdownLO"));
    }

    [Theory]
    [InlineData("C", "MM/dd/yyyy")]
    [InlineData("en_GB.UTF-8", "dd/MM/yyyy")]
    public void StartDateFollowsTheCulturesDateOrder(string language, string order)
    {
        using var machine = new Machine();

        // The C culture gives MM/dd/yyyy and en_GB gives dd/MM/yyyy for the same Day.
        var (exit, _) = machine.Start($"-p 0 {When} -o 0", language: language);

        Assert.Equal(0, exit);
        Assert.Contains($"Start date: {Day.ToString(order)}", Task(machine, "Shutdown"));
    }

    [Fact]
    public void PowerOffNeedsAnOccurrence()
    {
        using var machine = new Machine();

        var (exit, output) = machine.Start($"-p 0 {When}");

        Assert.Equal(1, exit);
        Assert.Contains("Missing information.  When using Power off, make sure -p -o are used", output);
    }

    [Fact]
    public void MissingTurnoffSchedulesNothing()
    {
        using var machine = new Machine();
        // Turnoff.exe fails verification, and no Tasks folder means no task was created.
        File.Delete(machine.PathOf("Turnoff.exe"));

        var (exit, output) = machine.Start($"-p 0 {When} -o 0");

        Assert.Equal(1, exit);
        Assert.Contains("Issues found with digital verification on files", output);
        Assert.False(Directory.Exists(machine.PathOf("Tasks")));
    }
}
