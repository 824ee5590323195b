using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

/** Starts the realm stand-in on a free loopback port with the sample events */
public class RealmFixture : IDisposable
{
    public readonly Process realm = start("realm.dll", "0", "events.tsv");
    public readonly String rname;

    public RealmFixture()
    {
        rname = "nsp://localhost:" + realm.StandardOutput.ReadLine().Split(':')[^1];
    }

    public static Process start(params String[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet", args)
        {
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        return Process.Start(info);
    }

    public void Dispose()
    {
        // The realm's accept loop never ends on its own, so it has to be killed.
        realm.Kill();
    }
}

/** Runs qpeek as users do and checks what it prints and its exit code */
public class qpeekTests : IClassFixture<RealmFixture>
{
    private readonly String rname;

    public qpeekTests(RealmFixture fixture)
    {
        rname = fixture.rname;
    }

    private static (int, String) qpeek(params String[] args)
    {
        // qpeek is launched the same way as the realm, through dotnet from the test output
        // directory.
        Process process = RealmFixture.start(new[] { "qpeek.dll" }.Concat(args).ToArray());
        String output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static String ids(String output)
    {
        // Collects the printed event ids in order, for example "0,2" for the first selector case.
        return String.Join(",", Regex.Matches(output, @"Event id : (\d+)").Select(m => m.Groups[1].Value));
    }

    [Fact]
    public void statusAndPeek()
    {
        var (code, output) = qpeek(rname, "demo", "3");
        Assert.Equal(0, code);
        Assert.Contains("Current queue size = 7\n", output);
        Assert.Equal("0,1,2,3,4,5,6", ids(output));
        Assert.Contains("Event tag : greeting\nEvent data : hello world\nAttribute priority = high\n", output);
        Assert.Contains("Property size = 3\n", output);
        Assert.Single(Regex.Matches(output, "End of channel reached"));
        Assert.Contains("Event id : 6\nEnd of channel reached\n", output);
    }

    [Fact]
    public void selector()
    {
        Assert.Equal("0,2", ids(qpeek(rname, "demo", "2", "colour = 'red' AND size > 2").Item2));
        Assert.EndsWith("No events received...\n", qpeek(rname, "demo", "2", "size > 100").Item2);
        // An unbalanced quote makes the selector unparsable, which must end qpeek with exit code
        // 1.
        Assert.Equal(1, qpeek(rname, "demo", "2", "colour = 'red").Item1);
    }

    [Fact]
    public void summary()
    {
        String output = qpeek(rname, "demo", "1", "", "2").Item2;
        Assert.Equal(3, Regex.Matches(output, "Received 2 ").Count);
        Assert.Equal(3, Regex.Matches(output, "Bandwidth data").Count);
        Assert.DoesNotContain("Event id", output);
        Assert.DoesNotContain("Received", qpeek(rname, "demo", "0", "", "2").Item2);
    }

    [Fact]
    public void usage()
    {
        var (code, output) = qpeek(rname);
        Assert.Equal(2, code);
        Assert.StartsWith("qpeek <rname> <queue name>", output);
    }

    [Fact]
    public void errors()
    {
        var (code, output) = qpeek(rname, "nope");
        Assert.Equal(1, code);
        Assert.StartsWith("The queue specified could not be found.", output);

        // A port is taken from the system and freed again, so that it is very likely nothing
        // listens there and connecting must fail.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint) listener.LocalEndpoint).Port;
        listener.Stop();
        (code, output) = qpeek("nsp://localhost:" + port, "demo");
        Assert.Equal(1, code);
        Assert.StartsWith("Could not connect to the realm at nsp://localhost:" + port, output);
    }
}
