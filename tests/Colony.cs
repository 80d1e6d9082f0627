// Starts the add-on once per process the way the program does (the game's mod loader runs the
// Bootstrap dec), then gives each test a fresh colony of the stand-in game.
using System;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.Entities;
using Ascent.Worlds;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class Colony
{
    private static readonly object Gate = new object();
    private static bool _booted;
    private static long _bootOffset;
    /// <summary>The add-on's log lines written while it started.</summary>
    public static string StartLog { get; private set; }

    public static string ModFolder()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var mod = Path.Combine(d.FullName, "build", "UnderTheKnife");
            if (Directory.Exists(Path.Combine(mod, "Assemblies"))) return mod;
        }
        throw new DirectoryNotFoundException("build/UnderTheKnife not found: build the add-on first");
    }

    /// <summary>Starts the game with the add-on (once) and opens a new colony; returns the log so far.</summary>
    public static World Fresh()
    {
        lock (Gate)
        {
            if (!_booted)
            {
                _booted = true;
                _bootOffset = File.Exists(GameConsole.LogPath) ? new FileInfo(GameConsole.LogPath).Length : 0;
                Game.Boot(ModFolder());
                StartLog = GameConsole.NewLogLines();
            }
        }
        var w = Game.NewColony();
        GameConsole.NewLogLines();
        return w;
    }

    public static Human Named(string first) => World.Active.HomeMap.GetSpawnedEntities<Human>().First(h => h.Name.First == first);

    /// <summary>Every log line the add-on wrote since this process started it (once-only lines may come from any test).</summary>
    public static string LogSinceBoot()
    {
        using var f = new FileStream(GameConsole.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        f.Seek(_bootOffset, SeekOrigin.Begin);
        return new StreamReader(f).ReadToEnd();
    }

    /// <summary>Runs a console command and returns its output plus the add-on's new log lines.</summary>
    public static string Run(string command) => GameConsole.Execute(command) + "\n" + GameConsole.NewLogLines();

    /// <summary>A static of the add-on, read by name (the add-on is loaded by the game, not referenced).</summary>
    public static object Static(string type, string member)
    {
        var t = Game.ModAssemblies.Select(a => a.GetType(type)).First(x => x != null);
        var f = t.GetField(member, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        return f != null ? f.GetValue(null)
            : t.GetProperty(member, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(null);
    }
}
