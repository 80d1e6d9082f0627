/*
 * Loads Ogg Vorbis files from an Assets/Sounds folder next to the assembly's parent directory and
 * plays one as a positional 3D sound under the game's main node. Get looks for each id on disk
 * once and caches the result, including a null for a missing or unreadable file, so later shots
 * skip the disk. Shot picks a take, loads it, logs the id through Played the first time it is
 * heard, then builds a player that frees itself. Every step swallows its exceptions, so a failed
 * sound is silent rather than fatal.
 */
namespace AshMedical;

using System;
using System.Collections.Generic;
using Ascent.Engine;
using Godot;

/// <summary>
/// Plays the mod's own sound files as world sounds, loaded from disk and
/// streamed from Ogg Vorbis, so nothing has to be imported by the editor. A sound
/// at a point is audible only nearby, which is what a gunshot should be.
/// </summary>
internal static class ModSound
{
    /// <summary>
    /// Keyed by sound id. A null value records a miss, so an absent file is looked for only once.
    /// </summary>
    private static readonly Dictionary<string, AudioStream?> Cache =
        new(StringComparer.Ordinal);

    private static readonly Random Rng = new();

    /// <summary>
    /// Only the first Add of an id returns true, so each id is appended to the log once per
    /// process.
    /// </summary>
    private static readonly HashSet<string> Heard = new(StringComparer.Ordinal);

    /// <summary>
    /// Notes a sound id the first time it is played, in a log in the temp folder,
    /// so the output shows which ids are actually used.
    /// </summary>
    internal static void Played(string mod, string id)
    {
        try
        {
            lock (Heard)
            {
                if (!Heard.Add(id))
                {
                    return;
                }
            }
            // The whole write sits inside the try, so a log failure never reaches the caller or
            // stops the sound.
            System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "renrimex_sounds.log"),
                $"{DateTime.Now:HH:mm:ss} {mod} {id}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>The folder holding the sound files: the mod's own Assets/Sounds.</summary>
    private static string Dir
    {
        get
        {
            try
            {
                var location = typeof(ModSound).Assembly.Location;
                var assemblyDir = System.IO.Path.GetDirectoryName(location);
                // Goes up one level from the assembly's folder. For example, an assembly in
                // Mod/Assemblies gives Mod/Assets/Sounds.
                return string.IsNullOrEmpty(assemblyDir)
                    ? ""
                    : System.IO.Path.GetFullPath(System.IO.Path.Combine(
                        assemblyDir, "..", "Assets", "Sounds"));
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>One sound file as a stream, or null if it is absent or unreadable.</summary>
    private static AudioStream? Get(string id)
    {
        if (Cache.TryGetValue(id, out var cached))
        {
            return cached;
        }
        try
        {
            var path = System.IO.Path.Combine(Dir, id + ".ogg");
            AudioStream? stream = System.IO.File.Exists(path)
                ? AudioStreamOggVorbis.LoadFromFile(path)
                : null;
            if (stream is AudioStreamOggVorbis ogg)
            {
                // Forces one-shot playback, so the Finished signal fires and Shot's player can
                // free itself.
                ogg.Loop = false;
            }
            cached = stream;
        }
        catch
        {
            cached = null;
        }
        // Hits and misses are both stored, so the try above runs at most once per id.
        Cache[id] = cached;
        return cached;
    }

    /// <summary>
    /// Fires a shot at a point, played from the given takes picked at random.
    /// It fades with distance. The node frees itself when done.
    /// </summary>
    internal static void Shot(Vector3 at, float volume, params string[] takes)
    {
        try
        {
            var root = GameRoot.MainNode;
            if (root == null || takes.Length == 0)
            {
                return;
            }
            // Each take is equally likely. For example, three takes give Rng.Next(3), which is 0,
            // 1 or 2.
            var id = takes[Rng.Next(takes.Length)];
            var stream = Get(id);
            if (stream == null)
            {
                return;
            }
            // The id is logged only after a stream loaded, so the log lists sounds that actually
            // played.
            Played("UtK", id);
            var player = new AudioStreamPlayer3D
            {
                Stream = stream,
                Bus = "SFX",
                UnitSize = 3f,
                MaxDistance = 30f,
                VolumeDb = Mathf.LinearToDb(Math.Max(0.01f, volume)),
            };
            root.AddChild(player);
            // Set after AddChild, because a global position needs the node to be inside the tree.
            player.GlobalPosition = at;
            player.Finished += player.QueueFree;
            player.Play();
        }
        catch
        {
        }
    }
}
