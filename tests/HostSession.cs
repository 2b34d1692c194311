/*
 * Gives each test a fresh temporary game folder and one example Host, and returns whatever Start
 * or Run printed to the console. Dispose shuts the host and deletes the folder.
 */
using System.IO;
using VikingCodex.Example;
using Xunit;

namespace VikingCodex.Tests;

/// <summary>
/// Tests in this collection run one at a time, because Capture swaps the process-wide Console.Out.
/// </summary>
[CollectionDefinition("host", DisableParallelization = true)]
public class HostCollection { }

/// <summary>One example host per test, in its own game folder; Run returns what it printed.</summary>
[Collection("host")]
public abstract class HostSession : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("codex-game").FullName;
    protected Host Host;
    protected string Config => Path.Combine(Root, "BepInEx", "config");

    protected string Run(params string[] commands) => Capture(() => { foreach (var command in commands) Host.Command(command); });

    protected string Start(bool dedicated = false) => Capture(() => Host = new Host(Root, dedicated));

    static string Capture(Action action)
    {
        var console = Console.Out; var output = new StringWriter();
        Console.SetOut(output);
        // Console.Out is restored in finally, so a failing command cannot leave later output
        // redirected.
        try { action(); } finally { Console.SetOut(console); }
        return output.ToString();
    }

    public void Dispose() { Host?.Dispose(); Directory.Delete(Root, true); }
}
