/*
 * Checks what happens before any scheduling: the log header, the switch validation and its
 * messages, and the Windows 7 check.
 */
namespace PowerMgmt.Tests;

public class StartTests
{
    const string Usage = "Usage: PowerMgmt.exe -p [1|0]";

    [Fact]
    public void FewerThanThreeSwitchesPrintTheUsage()
    {
        using var machine = new Machine();

        // Two inputs, fewer than the three needed.
        var (exit, output) = machine.Start("-p 1");

        Assert.Equal(1, exit);
        Assert.Contains(Usage, output);
        Assert.Contains(" - Begin EWS", machine.Log);
        Assert.Contains("Found Windows 7 version Microsoft Windows NT 6.1.7601", machine.Log);
    }

    [Fact]
    public void AnInvalidValueIsNamedBeforeTheUsage()
    {
        using var machine = new Machine();

        var (exit, output) = machine.Start("-p 2 -m 12 -d 24 -y 2030 -c 7:30 -o 0 -s 0");

        Assert.Equal(1, exit);
        Assert.Contains("Invalid Input for -p", output);
        // The bad switch is named before the usage text is printed.
        Assert.True(output.IndexOf("Invalid Input for -p") < output.IndexOf(Usage));
    }

    [Fact]
    public void ATokenAfterTheTimeThatIsNeitherAmNorPmIsTheTimesError()
    {
        using var machine = new Machine();

        // XM follows the time, so it is read as its AM/PM part and reported against -c.
        var (exit, output) = machine.Start("-p 0 -m 12 -d 24 -y 2030 -c 7:30 XM -o 0");

        Assert.Equal(1, exit);
        Assert.Contains("Invalid Input for -c", output);
        Assert.Contains("AM/PM part of the time is not valid", machine.Log);
    }

    [Fact]
    public void AnyOsButWindows7IsRefused()
    {
        using var machine = new Machine();

        // Without the Windows7 host, OSVersion reports Unix, and the program stops before parsing
        // any input.
        var (exit, output) = machine.Start("-p 0 -m 12 -d 24 -y 2030 -c 7:30 -o 0", program: "PowerMgmt.exe");

        Assert.Equal(1, exit);
        Assert.Contains("OS Version not supported.  Must be Windows 7 and found Unix", output);
        Assert.DoesNotContain("ParsingInput", machine.Log);
    }
}
