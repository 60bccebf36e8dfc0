/*
 * Runs PowerMgmt with -p 1 through Machine. Checks the alarms the HLAPI stub writes to
 * AMTDevice.txt, along with the output and the log. Day is ten days past today's UTC date, so
 * scheduled times lie ahead. -o 0 asks for a single alarm and -o 1 for a daily one. Runs without
 * -a also succeed, since the stub checks user and password only for Digest.
 */
using System.Globalization;

namespace PowerMgmt.Tests;

public class PowerOnTests
{
    /// <summary>
    /// Must equal the User and Password in the shipped AMTDevice.txt, or the stub refuses the
    /// Digest connection.
    /// </summary>
    const string Digest = "-a admin P@ssw0rd";
    static readonly DateTime Day = DateTime.UtcNow.Date.AddDays(10);

    /// <summary>
    /// H:mm has no leading zero: 07:30 becomes 7:30 and 19:30 stays 19:30.
    /// </summary>
    static string When(DateTime at) => $"-m {at.Month} -d {at.Day} -y {at.Year} -c {at:H:mm}";

    static DateTime StoredAlarm(Machine machine) =>
        DateTime.ParseExact(Assert.Single(machine.Alarms)[6..25], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    [Fact]
    public void SingleAlarmWithDigest()
    {
        using var machine = new Machine();

        var (exit, output) = machine.Start($"-p 1 {When(Day.AddHours(7.5))} -o 0 -s 0 {Digest}");

        Assert.Equal(0, exit);
        Assert.Contains("Successfuly scheduled single alarm clock", output);
        // Stored 07:30 equals the given time because TZ is UTC, and the success here implies the
        // shipped clock offset is 0.
        Assert.Equal([$"Alarm={Day:yyyy-MM-dd} 07:30:00; none"], machine.Alarms);
    }

    [Fact]
    public void WrongPasswordLeavesTheAlarmsAlone()
    {
        using var machine = new Machine();
        machine.SetDevice("Alarm", "2030-01-02 03:04:00; none");

        var (exit, output) = machine.Start($"-p 1 {When(Day.AddHours(7.5))} -o 0 -s 0 -a admin wrong");

        // The password fails when the version is fetched, before any alarm change, so the seeded
        // alarm survives.
        Assert.Equal(1, exit);
        Assert.Contains("Failed to get AMT version", output);
        Assert.Equal(["Alarm=2030-01-02 03:04:00; none"], machine.Alarms);
    }

    [Fact]
    public void RecurringAlarmWithKerberosTlsAnd12HourTime()
    {
        using var machine = new Machine();

        // "7:30 PM" is two tokens and must become 19:30. -o 1 stores a one-day interval.
        var (exit, output) = machine.Start($"-p 1 -m {Day.Month} -d {Day.Day} -y {Day.Year} -c 7:30 PM -o 1 -s 1");

        Assert.Equal(0, exit);
        Assert.Contains("Successfuly scheduled reoccurring alarm clock", output);
        Assert.Equal([$"Alarm={Day:yyyy-MM-dd} 19:30:00; 1 days 0 hours 0 minutes"], machine.Alarms);
    }

    [Fact]
    public void DeleteRemovesEveryAlarm()
    {
        using var machine = new Machine();
        machine.SetDevice("Alarm", "2030-01-02 03:04:00; 1 days 0 hours 0 minutes");

        var (exit, output) = machine.Start($"-del -s 0 {Digest}");

        Assert.Equal(0, exit);
        Assert.Contains("Successfully deleted all alarm clocks", output);
        Assert.Empty(machine.Alarms);
        // The existing alarm is logged as MM/dd/yyyy HH:mm:ss under the C culture before it is
        // deleted.
        Assert.Contains("Current Alarm time is set to 01/02/2030 03:04:00 but will be deleted", machine.Log);
    }

    [Fact]
    public void DeleteTakesNoSchedulingSwitch()
    {
        using var machine = new Machine();

        var (exit, output) = machine.Start("-del -s 0 -d 5");

        Assert.Equal(1, exit);
        Assert.Contains("Too many switches for -del", output);
    }

    /// <summary>
    /// The device fires when its own clock reads the alarm time, so the alarm is stored in the
    /// AMT clock's time: the universal time of the local time given, plus the clock's offset.
    /// </summary>
    [Theory]
    [InlineData(-120, "UTC")]
    [InlineData(120, "UTC")]
    [InlineData(0, "America/New_York")]
    public void AlarmIsStoredInTheAmtClocksTime(int offsetMinutes, string timeZone)
    {
        using var machine = new Machine();
        machine.SetDevice("ClockOffsetMinutes", offsetMinutes.ToString(CultureInfo.InvariantCulture));
        DateTime given = Day.AddHours(7.5);

        var (exit, _) = machine.Start($"-p 1 {When(given)} -o 0 -s 0", timeZone: timeZone);

        Assert.Equal(0, exit);
        // Example: 07:30 in New York in winter (UTC-5) is 12:30 UTC; with offset 0 it is stored as
        // 12:30. In UTC with offset -120, 07:30 is stored as 05:30.
        DateTime expected = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(given, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(timeZone)).AddMinutes(offsetMinutes);
        Assert.InRange(StoredAlarm(machine), expected.AddSeconds(-5), expected.AddSeconds(5));
    }

    [Fact]
    public void SingleAlarmInThePastIsRefused()
    {
        using var machine = new Machine();

        // Ten days before today.
        var (exit, output) = machine.Start($"-p 1 {When(Day.AddDays(-20).AddHours(7.5))} -o 0 -s 0");

        Assert.Equal(1, exit);
        Assert.Contains("Single occurrence found but date and time have already passed", output);
        Assert.Empty(machine.Alarms);
    }

    [Fact]
    public void RecurringAlarmInThePastMovesToTheNextTimeThatClockTimeComes()
    {
        using var machine = new Machine();
        DateTime now = DateTime.UtcNow;
        // One hour before the current UTC time of day, wrapped into 0 to 24 hours. For example,
        // 00:20 gives 23:20.
        TimeSpan clock = new TimeSpan(now.Hour, now.Minute, 0).Add(TimeSpan.FromHours(-1));
        clock = clock < TimeSpan.Zero ? clock.Add(TimeSpan.FromDays(1)) : clock;
        // The first coming of that clock time after now. At 14:10 the clock is 13:10, already past
        // today, so the answer is tomorrow 13:10. At 00:20 it is 23:20 today.
        DateTime next = now.Date + clock > now ? now.Date + clock : now.Date.AddDays(1) + clock;

        var (exit, _) = machine.Start($"-p 1 {When(now.Date.AddDays(-3) + clock)} -o 1 -s 0");

        Assert.Equal(0, exit);
        Assert.Equal([$"Alarm={next:yyyy-MM-dd HH:mm:ss}; 1 days 0 hours 0 minutes"], machine.Alarms);
    }

    [Fact]
    public void AmtBefore61IsRefused()
    {
        using var machine = new Machine();
        // Below 6.1, the lowest version the tests accept.
        machine.SetDevice("Version", "6.0");

        var (exit, output) = machine.Start($"-p 1 {When(Day.AddHours(7.5))} -o 0 -s 0");

        Assert.Equal(1, exit);
        Assert.Contains("Unsupported Version of AMT", output);
        Assert.Empty(machine.Alarms);
    }

    [Fact]
    public void MissingLibraryStopsBeforeAnyConnection()
    {
        using var machine = new Machine();
        File.Delete(machine.PathOf("DotNetWSManClient.dll"));

        var (exit, output) = machine.Start($"-p 1 {When(Day.AddHours(7.5))} -o 0 -s 0");

        Assert.Equal(1, exit);
        Assert.Contains("Issues found with digital verification on files", output);
        Assert.Contains("DotNetWSManClient.dll has signing or verfication issues", machine.Log);
        // No AMTVersion in the log shows the device was never asked.
        Assert.DoesNotContain("AMTVersion", machine.Log);
    }
}
