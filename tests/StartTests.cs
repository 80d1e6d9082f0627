/*
 * Checks the three ways the add-on can start. It starts through the game's mod loader in this
 * process, and a second start through the RenriMex loader then stands down. It also starts in a
 * separate Play process launched with the loader flag, where the game-mod-loader copy stands down
 * instead. The assertions read the start log, the console's new lines and the loader's registries
 * of dev commands and settings.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ascent;
using RenriMex.Loader;
using Xunit;

public class StartTests
{
    [Fact]
    public void TheGameModLoaderStartsTheAddOnThroughBootstrap()
    {
        Colony.Fresh();
        var log = Colony.StartLog;
        Assert.Contains("Under the Knife initialising through the game mod loader", log);
        // Any number of patches may apply, but none may come through the RenriMex loader's Harmony
        // copy and none may fail. The next line also rejects any single failure line.
        Assert.Matches(@"\[patch\] \d+ applied \(0 through the RenriMex loader's Harmony copy\), 0 failed", log);
        Assert.DoesNotContain("[patch] FAILED", log);
        Assert.Contains("[seam] all reflected fields resolved", log);
        Assert.Contains("settings declared", log);
        Assert.Contains("46 dev commands registered", log);
        // The registries must hold what the log announced: 46 dev commands and 8 settings.
        Assert.Equal(46, NativeLoader.DevCommands.Count);
        Assert.Equal(8, NativeLoader.Settings.Count);
        // The dec seam check waits for the 15-tick job, and runs once per process.
        Colony.Run("tick 15");
        Assert.Contains("[seam] work category 'Doctor' found", Colony.LogSinceStart());
        Assert.Contains("HumanBehavior has DecisionNode_WorkByPriority", Colony.LogSinceStart());
    }

    [Fact]
    public void ASecondStartThroughTheLoaderStandsDown()
    {
        Colony.Fresh();
        // Starts the loader a second time in the same process. The command count staying at 46
        // shows nothing was registered twice.
        NativeLoader.StartFromLoader(Colony.ModFolder());
        Assert.Contains("already started through the game mod loader; the copy loaded through the RenriMex loader stands down.", GameConsole.NewLogLines());
        Assert.Equal(46, NativeLoader.DevCommands.Count);
    }

    [Fact]
    public void TheMakersLoaderStartsItInAProcessOfItsOwnAndTheGameRouteStandsDown()
    {
        // The Play build output sits under examples, one level above the mod folder's parent, so
        // it must already be built as Debug for net10.0.
        var play = Path.Combine(Path.GetDirectoryName(Colony.ModFolder()), "..", "examples", "Play", "bin", "Debug", "net10.0", "Play.dll");
        var psi = new ProcessStartInfo("dotnet", $"\"{play}\" --loader \"{Colony.ModFolder()}\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        using var p = Process.Start(psi);
        // Both lines are written before reading, and quit lets the process end so ReadToEnd
        // returns. Reading before WaitForExit keeps a full output pipe from blocking the child.
        p.StandardInput.WriteLine("devs");
        p.StandardInput.WriteLine("quit");
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Contains("Under the Knife initialising through the RenriMex loader", output);
        Assert.Contains("[seam] all reflected fields resolved", output);
        // Here the RenriMex loader starts first, so the game-mod-loader copy is the one that
        // stands down, the reverse of the first test.
        Assert.Contains("already started through the RenriMex loader; the copy loaded through the game mod loader stands down.", output);
        Assert.Contains("46 dev commands", output);
    }
}
