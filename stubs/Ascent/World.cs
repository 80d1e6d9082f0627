/*
 * Stand-in for the game's world, maps, pathfinding and engine helpers (namespaces Ascent.Worlds,
 * Ascent.Maps, Ascent.Maps.Pathfinder, Ascent.Engine). A map is a grid of tile columns with a
 * terrain height; static entities that obstruct block a tile; rooms are the walkable regions
 * walls close off; paths are found breadth-first over walkable tiles. One game tick is one game
 * second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Maps.Pathfinder;
using Godot;

namespace Ascent.Engine
{
    public struct FloatRange
    {
        public float Min, Max;
        public FloatRange(float min, float max) { Min = min; Max = max; }
        public float RandomInRange() => Min + (float)Random.Shared.NextDouble() * (Max - Min);
    }

    public static class MathUtility
    {
        /// <summary>The yaw, in radians, that turns something at from to face to (0 faces +Z).</summary>
        public static float CalculateFacingTo(Vector3 from, Vector3 to) => MathF.Atan2(to.X - from.X, to.Z - from.Z);
    }

    public static class MapSpace
    {
        public static Vector3I ToMapSpace(this Vector3 v) => new Vector3I((int)MathF.Floor(v.X), (int)MathF.Floor(v.Y + 0.01f), (int)MathF.Floor(v.Z));
        public static Vector3 ToWorldSpace(this Vector3I t) => new Vector3(t.X + 0.5f, t.Y, t.Z + 0.5f);
        /// <summary>One of the eight tiles around, at any height step of one.</summary>
        public static bool IsNextTo(this Vector3I a, Vector3I b)
            => a != b && Math.Abs(a.X - b.X) <= 1 && Math.Abs(a.Z - b.Z) <= 1 && Math.Abs(a.Y - b.Y) <= 1;
    }

    public static class StringExtensions
    {
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    public static class ArchitectUtility
    {
        /// <summary>Run by the game once every mod's decs are loaded.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void InitializeDecs() { }
    }
}

namespace Ascent.Maps.Pathfinder
{
    using Ascent.Engine;

    public enum PathEndBehavior { Exact, Adjacent, EndRouteAtAdjacent }

    public class PathFinder
    {
        private readonly Agent agent;
        public PathFinder(Agent agent) { this.agent = agent; }

        public bool IsPathReachable(Vector3 target, PathEndBehavior end = PathEndBehavior.Exact) => FindPath(target, end) != null;

        /// <summary>The tiles to step through (start excluded), or null when the target can't be reached.</summary>
        public List<Vector3I> FindPath(Vector3 target, PathEndBehavior end)
        {
            var map = agent.Map;
            if (map == null) return null;
            var start = agent.PositionWorld.ToMapSpace();
            var goal = target.ToMapSpace();
            // A target off the map has no tile to reach.
            if (!map.InBounds(goal.X, goal.Z)) return null;
            bool exact = end == PathEndBehavior.Exact;
            bool Done(Vector3I t) => t == goal || (!exact && t.IsNextTo(goal));
            if (Done(start)) return new List<Vector3I>();
            var from = new Dictionary<Vector3I, Vector3I> { [start] = start };
            var open = new Queue<Vector3I>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                var t = open.Dequeue();
                foreach (var n in map.Neighbours(t))
                {
                    if (from.ContainsKey(n)) continue;
                    bool walk = map.IsWalkable(n);
                    if (!walk && !(exact && n == goal && map.HasGroundSupportAt(n))) continue;
                    from[n] = t;
                    if (Done(n))
                    {
                        var path = new List<Vector3I>();
                        for (var c = n; c != start; c = from[c]) path.Add(c);
                        path.Reverse();
                        return path;
                    }
                    open.Enqueue(n);
                }
            }
            return null;
        }
    }
}

namespace Ascent.Maps
{
    using Ascent.Engine;

    public class Room { public int Id; }
    public class RoomData { public Room parentRoom; }

    public class RoomManager
    {
        private readonly Map map;
        private Dictionary<Vector3I, RoomData> _rooms;
        public RoomManager(Map map) { this.map = map; }
        internal void Invalidate() => _rooms = null;

        public bool TryGetRoomData(Vector3I tile, out RoomData data)
        {
            _rooms ??= Build();
            return _rooms.TryGetValue(tile, out data);
        }

        /// <summary>Flood-fills the walkable tiles into rooms separated by obstructions.</summary>
        private Dictionary<Vector3I, RoomData> Build()
        {
            var rooms = new Dictionary<Vector3I, RoomData>();
            int id = 0;
            foreach (var t in map.AllTiles().Where(map.IsWalkable))
            {
                if (rooms.ContainsKey(t)) continue;
                var data = new RoomData { parentRoom = new Room { Id = ++id } };
                var open = new Queue<Vector3I>();
                open.Enqueue(t); rooms[t] = data;
                while (open.Count > 0)
                    foreach (var n in map.Neighbours(open.Dequeue()))
                        if (!rooms.ContainsKey(n) && map.IsWalkable(n)) { rooms[n] = data; open.Enqueue(n); }
            }
            return rooms;
        }
    }

    public class Map
    {
        private readonly List<Entity> _entities = new List<Entity>();
        public int Width { get; }
        public int Depth { get; }
        public string Name { get; }
        public RoomManager RoomManager { get; }

        public Map(string name, int width, int depth)
        {
            Name = name; Width = width; Depth = depth;
            RoomManager = new RoomManager(this);
        }

        internal void Add(Entity e) { if (!_entities.Contains(e)) _entities.Add(e); RoomManager.Invalidate(); }
        internal void Remove(Entity e) { _entities.Remove(e); RoomManager.Invalidate(); }

        public IEnumerable<T> GetSpawnedEntities<T>() where T : Entity => _entities.OfType<T>().Where(e => !e.IsDestroyed).ToList();

        public int GetTerrainHeightAtPosition(int x, int z) => 0;
        public bool InBounds(int x, int z) => x >= 0 && z >= 0 && x < Width && z < Depth;
        public bool HasGroundSupportAt(Vector3I t) => InBounds(t.X, t.Z) && t.Y == GetTerrainHeightAtPosition(t.X, t.Z);
        public bool HasNavigationObstructionAt(Vector3I t)
            => _entities.Any(e => e.Dec != null && e.Dec.Obstructs && !e.IsDestroyed && e.GetOccupiedTiles().Contains(t));
        public bool IsWalkable(Vector3I t) => HasGroundSupportAt(t) && !HasNavigationObstructionAt(t);

        internal IEnumerable<Vector3I> AllTiles()
        {
            for (int x = 0; x < Width; x++)
                for (int z = 0; z < Depth; z++) yield return new Vector3I(x, GetTerrainHeightAtPosition(x, z), z);
        }

        internal IEnumerable<Vector3I> Neighbours(Vector3I t)
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if ((dx != 0 || dz != 0) && InBounds(t.X + dx, t.Z + dz))
                        yield return new Vector3I(t.X + dx, GetTerrainHeightAtPosition(t.X + dx, t.Z + dz), t.Z + dz);
        }

        public override string ToString() => Name;
    }
}

namespace Ascent.Worlds
{
    public class GameTime
    {
        public TimeSpan CurrentTime { get; internal set; }
        /// <summary>Game seconds per real second: 0 paused, 1 normal speed (the game loop sets it from how fast it runs).</summary>
        public float TimeScale { get; set; } = 1f;
        public ulong Ticks { get; internal set; }
    }

    public class FactionManager
    {
        private readonly HashSet<(FactionDec, FactionDec)> _hostile = new HashSet<(FactionDec, FactionDec)>();
        public void SetHostile(FactionDec a, FactionDec b, bool hostile)
        {
            if (hostile) { _hostile.Add((a, b)); _hostile.Add((b, a)); }
            else { _hostile.Remove((a, b)); _hostile.Remove((b, a)); }
        }
        public bool IsRelationshipHostile(FactionDec a, FactionDec b) => a != b && _hostile.Contains((a, b));
    }

    public class World
    {
        public static World Active { get; set; }
        public List<Map> Maps { get; } = new List<Map>();
        public Map HomeMap { get; set; }
        public Map ActiveMap { get; set; }
        public GameTime Time { get; } = new GameTime();
        public FactionManager FactionManager { get; } = new FactionManager();

        public IEnumerable<T> GetSpawnedEntities<T>() where T : Entity => Maps.SelectMany(m => m.GetSpawnedEntities<T>()).ToList();
    }
}
