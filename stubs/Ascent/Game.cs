/*
 * Stand-in for the game itself (namespace Ascent): its mod loader (stock decs, then each add-on's
 * assemblies and decs, PostLoad, then ArchitectUtility.InitializeDecs), a small colony on a home
 * map, and the game loop: each tick is one game second in which every agent thinks and works,
 * the renderer updates, deferred destroys run, and the maker's loader runs its tick handlers and
 * scheduled work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using RenriMex.Loader;

namespace Ascent
{
    public static class Game
    {
        public const double SecondsPerTick = 1.0;
        private static bool _booted;
        public static readonly List<Assembly> ModAssemblies = new List<Assembly>();
        public static Action<string> Report = s => Console.Error.WriteLine("[decs] " + s);

        /// <summary>Loads the stock decs and the add-on in modFolder; loaderRoute starts it through the maker's loader first.</summary>
        public static void Boot(string modFolder, bool loaderRoute = false)
        {
            if (_booted) return;
            _booted = true;
            GameConsole.SkipOldLog();
            NativeLoader.Install();
            var game = typeof(Game).Assembly;
            foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data"), "*.xml").OrderBy(f => f))
                Dec.DecLoader.AddFile(f, new[] { game }, Report);
            Dec.DecLoader.Finish(Report);
            if (loaderRoute) NativeLoader.StartFromLoader(modFolder);
            LoadMod(modFolder);
            ArchitectUtility.InitializeDecs();
        }

        /// <summary>The game's mod loader: the add-on's assemblies, then its decs, then PostLoad on each.</summary>
        private static void LoadMod(string modFolder)
        {
            foreach (var dll in Directory.GetFiles(Path.Combine(modFolder, "Assemblies"), "*.dll"))
            {
                var name = AssemblyName.GetAssemblyName(dll).Name;
                var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                if (name == "0Harmony") { if (loaded == null) Assembly.LoadFrom(dll); continue; }
                // Libraries the game itself ships are the game's, not the add-on's.
                if (typeof(Game).Assembly.GetReferencedAssemblies().Any(r => r.Name == name)) continue;
                ModAssemblies.Add(loaded ?? Assembly.LoadFrom(dll));
            }
            // The add-on's art is mounted at res:// (res://renrimex.medical/... is Textures/renrimex.medical/...).
            ProjectSettings.LoadResourcePack(Path.Combine(modFolder, "Textures"));
            var decs = Path.Combine(modFolder, "Decs");
            if (Directory.Exists(decs))
                foreach (var f in Directory.GetFiles(decs, "*.xml").OrderBy(f => f))
                    Dec.DecLoader.AddFile(f, ModAssemblies.Prepend(typeof(Game).Assembly), Report);
            Dec.DecLoader.Finish(Report);
        }

        /// <summary>Closes any open world and starts a small colony: three colonists, three beds, medicine.</summary>
        public static World NewColony()
        {
            CloseWorld();
            var w = new World();
            var home = new Map("Home", 24, 24);
            w.Maps.Add(home); w.HomeMap = home; w.ActiveMap = home;
            World.Active = w;
            // A new game: every add-on hears that it has no saved data.
            NativeLoader.LoadAll(new Dictionary<string, (int, string)>());
            var player = FactionDecOf.Player;
            w.FactionManager.SetHostile(player, Dec.Database<FactionDec>.Get("Raiders"), true);
            var doctor = Dec.Database<WorkCategoryDec>.Get("Doctor");
            (string first, string last, int medical, int doc, int x, int z)[] people =
            {
                ("Ada", "Reyes", 8, 1, 5, 5), ("Bram", "Holt", 2, 0, 8, 5), ("Cleo", "Marsh", 4, 2, 11, 5),
            };
            foreach (var p in people)
            {
                var h = new Human { Name = new HumanName { First = p.first, Last = p.last }, Faction = player };
                h.Skills.SetLevel(SkillDecOf.Medical, p.medical);
                h.Priorities.SetPriority(doctor, p.doc);
                h.Spawn(home, new Vector3I(p.x, 0, p.z).ToWorldSpace(), Vector3.Zero, true);
            }
            for (int i = 0; i < 3; i++)
                Dec.Database<BedDec>.Get("Bed").MakeEntity().Spawn(home, new Vector3I(4 + 3 * i, 0, 12).ToWorldSpace(), Vector3.Zero, true);
            var shelf = (StorageContainer)Dec.Database<StorageDec>.Get("Shelf").MakeEntity();
            shelf.Spawn(home, new Vector3I(16, 0, 8).ToWorldSpace(), Vector3.Zero, true);
            shelf.Store(new Item { Dec = Dec.Database<ItemDec>.Get("Medicine"), StackCount = 10 });
            return w;
        }

        /// <summary>Tells every listener the world is going away, then drops it.</summary>
        public static void CloseWorld()
        {
            if (World.Active == null) return;
            NativeLoader.Emit("WorldClosed");
            Ascent.UI.Selection.Clear(); // nothing of a closed world stays selected
            ReservationManager.Clear();
            RigRenderer.FreeAll();
            World.Active = null;
        }

        private static readonly System.Diagnostics.Stopwatch _wall = System.Diagnostics.Stopwatch.StartNew();
        private static double _lastTickWall = -1;

        public static void Tick(int n = 1)
        {
            for (int i = 0; i < n; i++)
            {
                var w = World.Active;
                if (w == null) return;
                w.Time.Ticks++;
                w.Time.CurrentTime += TimeSpan.FromSeconds(SecondsPerTick);
                foreach (var a in w.GetSpawnedEntities<Agent>()) a.Tick(SecondsPerTick);
                foreach (var m in w.Maps) RigRenderer.UpdateAll(m, SecondsPerTick);
                EntitySpawner.Flush();
                // The loop runs as fast as it can: its speed is the game time of a tick over the real time since the last one.
                double wall = _wall.Elapsed.TotalSeconds;
                if (_lastTickWall >= 0) w.Time.TimeScale = (float)(SecondsPerTick / Math.Max(1e-6, wall - _lastTickWall));
                _lastTickWall = wall;
                NativeLoader.Tick();
                // One engine frame: node processing, audio, queued frees and the frame counters.
                (Godot.Engine.GetMainLoop() as SceneTree)?.Step(SecondsPerTick);
            }
        }
    }
}
