/*
 * Runs the example as separate dotnet processes joined over local TCP. One process named Host
 * listens on a port, and the others join it. All are driven through standard input and read back
 * through their output. The tests check that a pickup reaches the server's on-disk history and
 * other players, that malformed frames are counted, and how a restart and each side's settings
 * affect sharing.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VikingCodex.Core;
using VikingCodex.Example;
using Xunit;

namespace VikingCodex.Tests;

/// <summary>Example processes joined by the stand-in network, as the README starts them.</summary>
public class SharedDiscoveryTests : IDisposable
{
    const string Status = "console vikingcodex status";
    readonly string root = Directory.CreateTempSubdirectory("codex-net").FullName;

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port, which is released at once so
    /// the server process can take it.
    /// </summary>
    static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Each player's world history lives under its own root, so the test can open the server's
    /// store straight from disk.
    /// </summary>
    string Worlds(string name) => Path.Combine(root, name, "BepInEx", "config", "VikingCodex", "worlds");

    ExampleProcess Start(string name, params string[] args) => new(Path.Combine(root, name), new[] { "--name", name }.Concat(args).ToArray());

    [Fact]
    public void AClientsFindReachesTheServersHistoryAndEveryOtherPlayer()
    {
        var port = FreePort();
        using var server = Start("Host", "--port", port.ToString());
        server.Send("world Meadows"); server.Until("Registry:");
        using var alice = Start("Alice");
        // Repeating the status command until the cursor line appears waits out the handshake.
        alice.Send($"join {port}"); alice.Until("Shared history cursor 0", Status);
        alice.Send("pickup Wood");
        server.Until("Shared history committed 1 discoveries; total 1.");
        Assert.Equal(new[] { "Wood" }, new WorldKnowledgeStore(Worlds("Host"), Host.StableId("Meadows")).Entries);
        using var bob = Start("Bob");
        bob.Send($"join {port}"); bob.Until("Shared history cursor 1", Status);
        bob.Send("key F8"); bob.Send("screen"); bob.Until("[Wood  ·  Item  NEW]");
        server.Until("applied 1;", Status);
        alice.Until("Shared history cursor 1; pending 0", Status);

        using (var raw = new TcpClient("127.0.0.1", port))
        {
            var stream = raw.GetStream();
            void Frame(string kind, byte[] data)
            {
                var body = new MemoryStream();
                // The body holds a long, a length-prefixed kind string and a length-prefixed
                // payload; it is preceded by a four-byte length from BitConverter.
                using (var w = new BinaryWriter(body)) { w.Write(99L); w.Write(kind); w.Write(data.Length); w.Write(data); }
                var bytes = body.ToArray();
                stream.Write(BitConverter.GetBytes(bytes.Length)); stream.Write(bytes);
            }
            Frame("hello", new byte[0]); Thread.Sleep(300);
            Frame("Discovery.v2", new byte[] { 1, 2 });
            // The two-byte payload is counted as malformed and adds nothing to history, which
            // stays at 1.
            server.Until("malformed 1;", Status);
        }
        Assert.Contains("Sharing enabled; history 1", server.Until("history 1", Status));
    }

    [Fact]
    public void ARestartedServerKeepsItsHistoryAndItsSettingsDecideWhoGetsIt()
    {
        var port = FreePort();
        using (var first = Start("Host", "--port", port.ToString()))
        {
            first.Send("world Meadows"); first.Send("pickup Wood");
            first.Until("Sharing enabled; history 1", Status);
        }
        // The epoch is read from disk after the first server quits, and it must be unchanged after
        // the restart, showing the history was kept.
        var epoch = new WorldKnowledgeStore(Worlds("Host"), Host.StableId("Meadows")).Epoch;
        var cfg = Path.Combine(root, "Host", "BepInEx", "config", "com.vikingcodex.cfg");
        // With OfflineCatchUp off, a client that joins later starts at the current cursor and gets
        // no older ids, so Carol sees Flint but not Wood.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("OfflineCatchUp = true", "OfflineCatchUp = false"));
        port = FreePort();
        using var server = Start("Host", "--port", port.ToString());
        server.Send("world Meadows"); server.Until("Sharing enabled; history 1", Status);
        Assert.Equal(epoch, new WorldKnowledgeStore(Worlds("Host"), Host.StableId("Meadows")).Epoch);

        using var carol = Start("Carol");
        carol.Send($"join {port}"); carol.Until("Shared history cursor 1", Status);
        server.Send("pickup Flint");
        carol.Until("Shared history cursor 2", Status);
        carol.Send("key F8"); carol.Send("screen");
        var screen = carol.Until("[Flint  ·  Item  NEW]");
        Assert.DoesNotContain("[Wood  ·", screen);

        Directory.CreateDirectory(Path.Combine(root, "Dave", "BepInEx", "config"));
        // Dave's own config turns sharing off, so his pickup stays out of the queue (pending 0);
        // three seconds later the server history is still 2.
        File.WriteAllText(Path.Combine(root, "Dave", "BepInEx", "config", "com.vikingcodex.cfg"), "[Server]\nEnableSharedDiscovery = false\n");
        using var dave = Start("Dave");
        dave.Send($"join {port}"); dave.Send("pickup Stone");
        Assert.Contains("pending 0", dave.Until("Sharing disabled", Status));
        Thread.Sleep(3000);
        Assert.Contains("Sharing enabled; history 2", server.Until("history 2", Status));
    }
}

/// <summary>An example process fed commands on standard input; Until waits for a text in its output.</summary>
sealed class ExampleProcess : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new();

    public ExampleProcess(string root, string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        // The accuracy-capture test sets this variable in the test process while these run beside it.
        info.Environment.Remove("VIKING_CODEX_ACCURACY_CAPTURE");
        foreach (var arg in new[] { typeof(Host).Assembly.Location, "--root", root }.Concat(args)) info.ArgumentList.Add(arg);
        process = Process.Start(info);
        // Output lines arrive on a reader thread, so the buffer is locked both here and in Until.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
    }

    public void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

    /// <summary>Sends the command (if any) every half second until the text appears; returns the output.</summary>
    public string Until(string text, string command = null)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            string seen; lock (output) seen = output.ToString();
            if (seen.Contains(text)) return seen;
            if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException($"'{text}' not seen in:\n{seen}");
            if (command != null) Send(command);
            Thread.Sleep(500);
        }
    }

    public void Dispose()
    {
        // Sending quit can throw IOException once the process has exited; a process still running
        // after five seconds is killed.
        try { Send("quit"); } catch (IOException) { }
        if (!process.WaitForExit(5000)) process.Kill();
    }
}
