/*
 * Stand-in for the RenriMex Combat Core, another add-on of the maker's that the medical add-on
 * reaches only through the shared capability dictionary ("renrimex.native.capabilities" in
 * AppDomain data). Install is the game loading it: it publishes "renrimex.combat/core@1", a
 * dictionary of plain delegates (SeenByKnownEnemy, Sheltering, SeenStandingAt, Register), and
 * hooks its tick through the maker's loader. Known enemies are the standing humans of a faction
 * hostile to the player on the same map; one sees a spot within SightRange tiles when no
 * obstructing tile lies on the straight line between. A civilian colonist (neither drafted nor
 * down) is sheltering while enemies are on his map and none of them sees him. Each tick the core
 * asks the registered behaviours, highest priority first, what every civilian colonist on such a
 * map should do, and gives him the first task one answers. Uninstall is the add-on taken out: its
 * capability goes, its tick stops and its delegates answer as if no enemy were there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace RenriMex.Combat
{
    public static class CombatCore
    {
        public const string CapabilitiesKey = "renrimex.native.capabilities";
        public const string SurfaceKey = "renrimex.combat/core@1";
        /// <summary>How far, in tiles, an enemy sees.</summary>
        public const float SightRange = 12f;

        private static bool _hooked;
        private static readonly List<Dictionary<string, object>> _behaviours = new List<Dictionary<string, object>>();
        private static readonly Dictionary<string, object> Surface = new Dictionary<string, object>
        {
            ["SeenByKnownEnemy"] = (Func<object, bool>)(pawn => pawn is Entity e && Seen(e.Map, e.PositionWorld)),
            ["Sheltering"] = (Func<object, bool>)Sheltering,
            ["SeenStandingAt"] = (Func<object, double, double, double, bool>)((pawn, x, y, z)
                => pawn is Entity e && Seen(e.Map, new Vector3((float)x, (float)y, (float)z))),
            ["Register"] = (Func<Dictionary<string, object>, string>)Register,
        };

        public static bool Installed { get; private set; }
        /// <summary>The ids of the registered behaviours, highest priority first.</summary>
        public static IEnumerable<string> Behaviours => _behaviours.Select(b => b["id"] as string).ToList();

        /// <summary>Publishes the surface and hooks the tick (once) through the maker's loader.</summary>
        public static void Install()
        {
            var domain = AppDomain.CurrentDomain;
            if (domain.GetData(CapabilitiesKey) is not Dictionary<string, Func<object>> caps)
                domain.SetData(CapabilitiesKey, caps = new Dictionary<string, Func<object>>());
            lock (caps) caps[SurfaceKey] = () => Surface;
            Installed = true;
            if (!_hooked && domain.GetData("renrimex.native.loader") is Func<string, Dictionary<string, object>> loader
                && loader("renrimex.combat").TryGetValue("OnGameTick", out var hook) && hook is Action<Action> onTick)
            {
                onTick(Tick);
                _hooked = true;
            }
        }

        public static void Uninstall()
        {
            if (AppDomain.CurrentDomain.GetData(CapabilitiesKey) is Dictionary<string, Func<object>> caps)
                lock (caps) caps.Remove(SurfaceKey);
            Installed = false;
        }

        /// <summary>Standing humans of a faction hostile to the player on this map.</summary>
        public static List<Human> KnownEnemies(Map map)
        {
            var factions = World.Active?.FactionManager;
            if (!Installed || map == null || factions == null) return new List<Human>();
            return map.GetSpawnedEntities<Human>()
                .Where(h => !h.IsDeadOrDowned && factions.IsRelationshipHostile(FactionDecOf.Player, h.Faction)).ToList();
        }

        /// <summary>Whether a known enemy on the map sees this spot.</summary>
        public static bool Seen(Map map, Vector3 at) => KnownEnemies(map).Any(e => Sees(e, at));

        /// <summary>In range, with no obstructing tile on the line between.</summary>
        private static bool Sees(Human enemy, Vector3 at)
        {
            Vector3I from = enemy.PositionWorld.ToMapSpace(), to = at.ToMapSpace();
            int dx = to.X - from.X, dz = to.Z - from.Z;
            if (dx * dx + dz * dz > SightRange * SightRange) return false;
            int steps = Math.Max(Math.Abs(dx), Math.Abs(dz));
            for (int i = 1; i < steps; i++)
            {
                int x = from.X + (int)Math.Round(dx * (double)i / steps), z = from.Z + (int)Math.Round(dz * (double)i / steps);
                if (enemy.Map.HasNavigationObstructionAt(new Vector3I(x, enemy.Map.GetTerrainHeightAtPosition(x, z), z))) return false;
            }
            return true;
        }

        /// <summary>A colonist who may act for himself: the player's, not drafted, not down.</summary>
        private static bool Civilian(Human h)
            => h.Faction == FactionDecOf.Player && !h.Combat.IsDrafted && !h.IsDeadOrDowned;

        public static bool Sheltering(object pawn)
            => pawn is Human h && Civilian(h) && KnownEnemies(h.Map).Count > 0 && !Seen(h.Map, h.PositionWorld);

        /// <summary>Null when the behaviour is taken (a second one with the same id replaces the first), else why not.</summary>
        public static string Register(Dictionary<string, object> behaviour)
        {
            if (behaviour == null || !(behaviour.TryGetValue("id", out var id) && id is string name)) return "a behaviour needs an id";
            if (!(behaviour.TryGetValue("decide", out var d) && d is Func<object, object>)) return "behaviour " + name + " has no decide";
            _behaviours.RemoveAll(b => (string)b["id"] == name);
            _behaviours.Add(behaviour);
            _behaviours.Sort((a, b) => Priority(b).CompareTo(Priority(a)));
            return null;
        }

        private static int Priority(Dictionary<string, object> b) => b.TryGetValue("priority", out var p) && p is int i ? i : 0;

        /// <summary>Asks the behaviours about every civilian colonist on a map with known enemies.</summary>
        private static void Tick()
        {
            if (!Installed || World.Active == null) return;
            foreach (var map in World.Active.Maps)
            {
                if (KnownEnemies(map).Count == 0) continue;
                foreach (var pawn in map.GetSpawnedEntities<Human>().Where(Civilian))
                    foreach (var b in _behaviours.ToList())
                    {
                        object answer = null;
                        try { answer = ((Func<object, object>)b["decide"])(pawn); } catch { }
                        if (answer is not Task task) continue;
                        pawn.Tasks.Enqueue(task, true);
                        break;
                    }
            }
        }
    }
}
