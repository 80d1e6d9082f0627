/*
 * Stand-in for the game's developer console (namespace Ascent): typed commands that tick the
 * game, run the maker's loader's dev commands, change settings, select entities, open their
 * tabs, show and press the open window, click alerts, save and load, and print the add-on's new
 * log lines. Also spawns buildings and humans of any faction, sets work priorities, puts items in
 * a colonist's inventory, and loads or takes out the combat core add-on (stubs/CombatCore).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.Loader;

namespace Ascent
{
    public static class GameConsole
    {
        public const string Help =
            "tick N | devs | dev LABEL | settings | set KEY VALUE | status | beds | select NAME or X,Z | deselect\n" +
            "tabs | tab LABEL | window | press NAME | alerts | alert LABEL | wound NAME PART AMOUNT [TYPE]\n" +
            "order NAME X,Z | draft NAME\n" +
            "spawn DEC X,Z or FACTION NAME X,Z | priority NAME WORK N | give NAME ITEM N | combat [on|off]\n" +
            "save FILE | load FILE | camera | log | help | quit";

        private static long _logRead;
        public static string LogPath => Path.Combine(Path.GetTempPath(), "ashmedical.log");

        /// <summary>Runs one typed command and returns what it prints.</summary>
        public static string Execute(string line)
        {
            var parts = (line ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            string cmd = parts[0].ToLowerInvariant(), arg = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (cmd)
                {
                    case "help": return Help;
                    case "tick": Game.Tick(arg == "" ? 1 : int.Parse(arg)); return $"t={World.Active?.Time.CurrentTime.TotalSeconds:0}s";
                    case "devs": return string.Join("\n", NativeLoader.DevCommands.Select(c => $"[{c.Category}] {c.Label}")) + $"\n{NativeLoader.DevCommands.Count} dev commands";
                    case "dev": return NativeLoader.RunDevCommand(arg) ? "ran " + arg : "no such dev command: " + arg;
                    case "settings": return string.Join("\n", NativeLoader.Settings.Select(s => $"{s.Key} = {s.Value.ToString(CultureInfo.InvariantCulture)}  ({s.Label})")) + $"\n{NativeLoader.Settings.Count} settings";
                    case "set":
                        var kv = arg.Split(' ', 2);
                        return kv.Length == 2 && NativeLoader.Set(kv[0], kv[1]) ? "set " + arg : "no such setting or value: " + arg;
                    case "status": return Status();
                    case "beds": return string.Join("\n", Map.GetSpawnedEntities<Bed>().Select(b => $"{b.Dec.DecName} @ {b.PositionWorld.ToMapSpace()}"));
                    case "select": return Select(arg);
                    case "deselect": Selection.Clear(); return "nothing selected";
                    case "tabs": return Selected() is { } e ? string.Join("\n", UiConsole.Tabs(e)) : "nothing selected";
                    case "tab": return Selected() is { } t && UiConsole.OpenTab(t, arg) ? UiConsole.Describe() : "no tab " + arg;
                    case "window": return UiConsole.Describe();
                    case "press": return UiConsole.Press(arg) ? "pressed " + arg + "\n" + UiConsole.Describe() : "no button " + arg;
                    case "alerts": return string.Join("\n", AlertsPanel.Shown().Select(a => $"{a.Label} ({a.DecName})"));
                    case "alert": return AlertsPanel.Click(arg) ? "clicked " + arg + "; selected " + string.Join(", ", Selection.Entities) + "; camera at " + CameraManager.Position.ToMapSpace() : "no alert " + arg;
                    case "wound": return Wound(arg);
                    case "order": return Order(arg);
                    case "draft": return Draft(arg);
                    case "spawn": return Spawn(arg);
                    case "priority": return Priority(arg);
                    case "give": return Give(arg);
                    case "combat": return Combat(arg);
                    case "save": SaveGame.Save(arg); return "saved " + arg;
                    case "load": SaveGame.Load(arg); return "loaded " + arg;
                    case "log": return NewLogLines();
                    case "camera": return $"camera at {CameraManager.Position}, rotation {CameraManager.Rotation}, zoom {CameraManager.Zoom}";
                    default: return "unknown command; " + Help;
                }
            }
            catch (Exception ex) { return "error: " + ex.Message; }
        }

        /// <summary>Reads commands until quit or the end of input.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                output.WriteLine("> " + line);
                output.WriteLine(Execute(line));
            }
        }

        private static Map Map => World.Active?.ActiveMap ?? throw new InvalidOperationException("no world");
        private static Entity Selected() => Selection.Entities.FirstOrDefault();

        private static Human Colonist(string name)
            => Map.GetSpawnedEntities<Human>().FirstOrDefault(h => h.Name.FullName.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                                                              || h.Name.Last.Equals(name, StringComparison.OrdinalIgnoreCase));

        private static string Select(string what)
        {
            Entity e = Colonist(what);
            var xz = what.Split(',');
            if (e == null && xz.Length == 2 && int.TryParse(xz[0], out int x) && int.TryParse(xz[1], out int z))
                e = Map.GetSpawnedEntities<Entity>().Where(en => en is not Human).FirstOrDefault(en => en.GetOccupiedTiles().Any(t => t.X == x && t.Z == z));
            if (e == null) return "nothing there: " + what;
            Selection.Clear();
            Selection.Select(e);
            return "selected " + e.ShortNameOrLabel + " @ " + e.PositionWorld.ToMapSpace();
        }

        private static string Wound(string arg)
        {
            var a = arg.Split(' ');
            var h = Colonist(a[0]) ?? throw new InvalidOperationException("no colonist " + a[0]);
            h.Health.Damage(new DamageData
            {
                HitPart = a[1], Amount = float.Parse(a[2], CultureInfo.InvariantCulture), Penetration = 100f, ReportLabel = "wound",
                Type = Dec.Database<DamageTypeDec>.Get(a.Length > 3 ? a[3] : "Slashing"),
            });
            return Status();
        }

        /// <summary>The player's move order: the colonist drops what he does and walks to the tile.</summary>
        private static string Order(string arg)
        {
            var a = arg.Split(' ', 2);
            var h = Colonist(a[0]) ?? throw new InvalidOperationException("no colonist " + a[0]);
            var xz = a.Length > 1 ? a[1].Split(',') : Array.Empty<string>();
            if (xz.Length != 2 || !int.TryParse(xz[0], out int x) || !int.TryParse(xz[1], out int z)) return "order NAME X,Z";
            var to = new Vector3I(x, Map.GetTerrainHeightAtPosition(x, z), z);
            h.Tasks.Enqueue(new Ascent.AI.TaskMove(h, to.ToWorldSpace(), false, false), clearPrevious: true);
            return $"{h.ShortNameOrLabel} ordered to {to}";
        }

        /// <summary>Drafts or releases a colonist; a drafted one drops his work.</summary>
        private static string Draft(string arg)
        {
            var h = Colonist(arg) ?? throw new InvalidOperationException("no colonist " + arg);
            h.Combat.IsDrafted = !h.Combat.IsDrafted;
            if (h.Combat.IsDrafted) h.Tasks.Clear();
            return $"{h.ShortNameOrLabel} {(h.Combat.IsDrafted ? "drafted" : "released")}";
        }

        /// <summary>A building or item of a dec on a tile, or a human of a faction (outsiders do none of the colony's work).</summary>
        private static string Spawn(string arg)
        {
            var a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var xz = a[^1].Split(',');
            var at = new Vector3I(int.Parse(xz[0]), 0, int.Parse(xz[1])).ToWorldSpace();
            var faction = Dec.Database<FactionDec>.Get(a[0]);
            Entity e;
            if (faction != null && a.Length == 3)
            {
                var h = new Human { Name = new HumanName { First = a[1], Last = a[0] }, Faction = faction };
                if (faction != FactionDecOf.Player)
                    foreach (var work in Dec.Database<Ascent.AI.WorkCategoryDec>.List) h.Priorities.SetPriority(work, 0);
                e = h;
            }
            else e = (Dec.Database<EntityDec>.Get(a[0]) ?? throw new InvalidOperationException("no dec or faction " + a[0])).MakeEntity();
            e.Spawn(Map, at, Vector3.Zero, true);
            return "spawned " + e.ShortNameOrLabel + " @ " + e.PositionWorld.ToMapSpace();
        }

        private static string Priority(string arg)
        {
            var a = arg.Split(' ');
            var h = Colonist(a[0]) ?? throw new InvalidOperationException("no colonist " + a[0]);
            var work = Dec.Database<Ascent.AI.WorkCategoryDec>.Get(a[1]) ?? throw new InvalidOperationException("no work " + a[1]);
            h.Priorities.SetPriority(work, int.Parse(a[2]));
            return $"{h.Name.FullName}: {work.DecName} priority {h.Priorities.GetPriorityFor(work)}";
        }

        private static string Give(string arg)
        {
            var a = arg.Split(' ');
            var h = Colonist(a[0]) ?? throw new InvalidOperationException("no colonist " + a[0]);
            var dec = Dec.Database<ItemDec>.Get(a[1]) ?? throw new InvalidOperationException("no item " + a[1]);
            h.Inventory.Add(new Item { Dec = dec, StackCount = a.Length > 2 ? int.Parse(a[2]) : 1 });
            return h.Name.First + " carries " + string.Join(", ", h.Inventory.StoredItems.Select(i => i.ShortNameOrLabel));
        }

        /// <summary>Loads or takes out the combat core add-on; with no argument, who the enemy sees.</summary>
        private static string Combat(string arg)
        {
            if (arg == "on") RenriMex.Combat.CombatCore.Install();
            else if (arg == "off") RenriMex.Combat.CombatCore.Uninstall();
            if (!RenriMex.Combat.CombatCore.Installed) return "combat core not loaded";
            return $"combat core loaded; behaviours: {string.Join(", ", RenriMex.Combat.CombatCore.Behaviours)}; " +
                   $"enemies: {string.Join(", ", RenriMex.Combat.CombatCore.KnownEnemies(Map).Select(e => e.Name.First + " @ " + e.PositionWorld.ToMapSpace()))}\n" +
                   string.Join("\n", Map.GetSpawnedEntities<Human>().Where(h => h.Faction == FactionDecOf.Player).Select(h =>
                       $"{h.Name.First}: {(RenriMex.Combat.CombatCore.Seen(Map, h.PositionWorld) ? "seen" : "unseen")}{(RenriMex.Combat.CombatCore.Sheltering(h) ? ", sheltering" : "")}"));
        }

        public static string Status()
            => string.Join("\n", Map.GetSpawnedEntities<Human>().Select(h =>
            {
                var t = (ComplexHealthTracker)h.Health;
                var wounds = string.Join(", ", t.Injuries.SelectMany(kv => kv.Value.Select(i =>
                    $"{kv.Key} {i.Amount:0.#}{(i.IsTreated ? $" treated q={i.TreatmentQuality:0.00}" : " untreated")}")));
                return $"{h.Name.FullName} @ {h.PositionWorld.ToMapSpace()} health={t.CurrentHealth:P0} bleed={t.BleedRate:0.###}/h " +
                       $"{(t.IsDead ? "DEAD" : t.IsDowned ? "downed" : "up")} task={h.ActiveTask?.GetType().Name ?? "none"} [{wounds}]";
            }));

        /// <summary>Lines written before the game started are not new.</summary>
        public static void SkipOldLog() => _logRead = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;

        /// <summary>The add-on's log lines written since the last call.</summary>
        public static string NewLogLines()
        {
            if (!File.Exists(LogPath)) return "";
            using var f = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (_logRead > f.Length) _logRead = 0;
            f.Seek(_logRead, SeekOrigin.Begin);
            var text = new StreamReader(f).ReadToEnd();
            _logRead = f.Length;
            return text.TrimEnd();
        }
    }
}
