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
        Assert.Matches(@"\[patch\] \d+ applied \(0 through the RenriMex loader's Harmony copy\), 0 failed", log);
        Assert.DoesNotContain("[patch] FAILED", log);
        Assert.Contains("[seam] all reflected fields resolved", log);
        Assert.Contains("settings declared", log);
        Assert.Contains("46 dev commands registered", log);
        Assert.Equal(46, NativeLoader.DevCommands.Count);
        Assert.Equal(8, NativeLoader.Settings.Count);
        // The dec seam check waits for the 15-tick job. It runs once per process, so the test that
        // ticks first gets its lines: they are looked for in the whole log.
        var later = Colony.Run("tick 15");
        Assert.True((bool)Colony.Static("AshMedical.MedicalMod", "_decSeamsChecked"));
        using (var f = new System.IO.FileStream(GameConsole.LogPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            later += new System.IO.StreamReader(f).ReadToEnd();
        Assert.Contains("[seam] work category 'Doctor' found", later);
        Assert.Contains("HumanBehavior has DecisionNode_WorkByPriority", later);
    }

    [Fact]
    public void ASecondStartThroughTheLoaderStandsDown()
    {
        Colony.Fresh();
        NativeLoader.StartFromLoader(Colony.ModFolder());
        Assert.Contains("already started through the game mod loader; the copy loaded through the RenriMex loader stands down.", GameConsole.NewLogLines());
        Assert.Equal(46, NativeLoader.DevCommands.Count);
    }
}
