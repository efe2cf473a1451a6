/*
 * Runs Program.exe end to end under mono, against Device.exe, with each started as a child process
 * on a loopback port, and checks its whole standard output and exit code. ReadDevice writes the
 * records to a temp file and starts the device on a free port. It waits for the device's LISTENING
 * line before running Program.exe, and afterwards always kills the device and deletes the file.
 * The expected results show exit code 2 for missing arguments or no connection, 0 for a table or
 * #EMPTY, and 3 when reading fails after connecting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// What Program.exe is used for, each run as a user does: the device stand-in and Program.exe as
/// processes on a free loopback port.
/// </summary>
public class JobTests
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

    static int FreePort()
    {
        // Port 0 lets the OS pick an unused port. The listener is stopped right away so the child
        // process can bind that number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static Process Start(string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = Dir
        };
        return Process.Start(info);
    }

    static (string Output, int ExitCode) RunProgram(params string[] args)
    {
        using(var program = Start("Program.exe", args))
        {
            // Standard output is read to the end before waiting for exit, so a child writing more
            // than the pipe buffer holds (as in the 256 KiB test) does not block forever.
            var output = program.StandardOutput.ReadToEnd();
            Assert.True(program.WaitForExit(60000));
            // CRLF is turned into LF, so the expected strings match whichever line ending the
            // runtime writes.
            return (output.Replace("\r\n", "\n"), program.ExitCode);
        }
    }

    /// <summary>Starts a device of the kind with the records, runs Program.exe against it and ends the device.</summary>
    static (string Output, int ExitCode) ReadDevice(string kind, params string[] records)
    {
        var file = Path.GetTempFileName();
        File.WriteAllLines(file, records);
        var port = FreePort().ToString();
        var device = Start("Device.exe", port, kind, "\"" + file + "\"");
        try
        {
            // Program.exe only starts after the device reports LISTENING. Otherwise it could
            // connect first and fail with #ERR connect.
            Assert.StartsWith("LISTENING", device.StandardOutput.ReadLine());
            return RunProgram("127.0.0.1", port);
        }
        finally
        {
            // Killing the device in finally ends it even when an assertion fails.
            device.Kill();
            device.WaitForExit();
            File.Delete(file);
        }
    }

    [Fact]
    public void MissingArgumentsEndWithExitCode2()
    {
        Assert.Equal(("#ERR missing ip/port\n", 2), RunProgram());
        Assert.Equal(("#ERR missing ip/port\n", 2), RunProgram("127.0.0.1"));
    }

    [Fact]
    public void NothingListeningIsAConnectError()
    {
        Assert.Equal(("#ERR connect\n", 2), RunProgram("127.0.0.1", FreePort().ToString()));
    }

    [Fact]
    public void PanelPrintsItsTable()
    {
        // A pull device prints comma-separated rows with the time exactly as stored, so 24-1-5
        // 17:30:5 is not reformatted.
        var result = ReadDevice("pull", "1\t2024-01-05 08:00:00\t0", "22\t24-1-5 17:30:5\t1");
        Assert.Equal(("#CONNECTED\n#OK\nPin,Time,Status\n1,2024-01-05 08:00:00,0\n22,24-1-5 17:30:5,1\n", 0), result);
    }

    [Fact]
    public void PanelTableOver256KiBComesWhole()
    {
        var records = Enumerable.Range(1, 12000).Select(i => i + "\t2024-01-05 08:00:00\t0").ToArray();
        var result = ReadDevice("pull", records);
        var lines = result.Output.TrimEnd('\n').Split('\n');
        Assert.Equal(0, result.ExitCode);
        // 262144 bytes is 256 KiB, which the output must exceed.
        Assert.True(result.Output.Length > 262144);
        Assert.Equal(new[] { "#CONNECTED", "#OK", "Pin,Time,Status", "1,2024-01-05 08:00:00,0" }, lines.Take(4));
        // 12000 rows plus #CONNECTED, #OK and the header make 12003 lines.
        Assert.Equal(12003, lines.Length);
        Assert.Equal("12000,2024-01-05 08:00:00,0", lines.Last());
    }

    [Fact]
    public void TerminalPrintsValidRows()
    {
        var result = ReadDevice("ssr", "7\t2024-01-05 08:00:09\t0", "8\t24-1-5 17:3:5\t1", "9\t2024-13-40 08:00:00\t0", "10\t2024-2-31 23:59:59\t5");
        // Terminal rows are tab-separated, and the time is rebuilt from its numbers: 24-1-5 17:3:5
        // becomes 2024-01-05 17:03:05. The row with month 13 is dropped, while 2024-02-31 and
        // Status 5 pass through.
        Assert.Equal(("#CONNECTED\n#OK\nPin\tTime\tStatus\n7\t2024-01-05 08:00:09\t0\n8\t2024-01-05 17:03:05\t1\n10\t2024-02-31 23:59:59\t5\n", 0), result);
    }

    [Fact]
    public void OlderTerminalRowsComeThroughLegacyCalls()
    {
        var result = ReadDevice("legacy", "7\t2024-01-05 08:00:09\t0", "8\t24-1-5 17:3:5\t1");
        // The legacy calls return no seconds, so every time ends in :00.
        Assert.Equal(("#CONNECTED\n#OK\nPin\tTime\tStatus\n7\t2024-01-05 08:00:00\t0\n8\t2024-01-05 17:03:00\t1\n", 0), result);

        // The legacy calls carry the Pin as a number, so a Pin that is not one makes them throw.
        var error = ReadDevice("legacy", "A7\t2024-01-05 08:00:09\t0");
        Assert.Equal(3, error.ExitCode);
        Assert.StartsWith("#CONNECTED\n#ERR ", error.Output);
    }

    [Theory]
    [InlineData("pull")]
    [InlineData("ssr")]
    public void DeviceWithNoRecordsIsEmpty(string kind)
    {
        // With no records, #EMPTY replaces the header for both pull and ssr devices.
        Assert.Equal(("#CONNECTED\n#EMPTY\n", 0), ReadDevice(kind));
    }
}
