/*
 * Stand-in for the game's save and load of a slot (namespace Ascent.Worlds): the world's maps,
 * time and entities (positions, decs, factions; humans with names, skills, priorities, needs and
 * wounds; items and stored stacks) plus the maker's loader's save data, as one JSON file. Loading
 * closes the open world first (WorldClosed), rebuilds it, then hands each add-on its data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Godot;
using RenriMex.Loader;

namespace Ascent.Worlds
{
    public static class SaveGame
    {
        public class WoundData { public string Part, Type, Label; public float Amount, Quality, Bleed; public bool Treated; }
        public class EntityData
        {
            public string Kind, Dec, Faction, First, Last;
            public float[] Pos, Rot;
            public int Stack;
            public float BloodLoss;
            public bool Dead;
            public Dictionary<string, int> Skills, Priorities;
            public Dictionary<string, float> Needs;
            public List<WoundData> Wounds;
            public List<EntityData> Contents;
        }
        public class MapData { public string Name; public int Width, Depth; public List<EntityData> Entities = new(); }
        public class SaveData
        {
            public double Seconds; public ulong Ticks; public string Home, Active;
            public List<MapData> Maps = new();
            public Dictionary<string, int> ModVersions = new();
            public Dictionary<string, string> ModData = new();
        }

        public static void Save(string path)
        {
            var w = World.Active ?? throw new InvalidOperationException("no world to save");
            var d = new SaveData { Seconds = w.Time.CurrentTime.TotalSeconds, Ticks = w.Time.Ticks, Home = w.HomeMap?.Name, Active = w.ActiveMap?.Name };
            foreach (var m in w.Maps)
                d.Maps.Add(new MapData { Name = m.Name, Width = m.Width, Depth = m.Depth, Entities = m.GetSpawnedEntities<Entity>().Select(Write).ToList() });
            foreach (var kv in NativeLoader.SaveAll()) { d.ModVersions[kv.Key] = kv.Value.Version; d.ModData[kv.Key] = kv.Value.Data; }
            File.WriteAllText(path, JsonSerializer.Serialize(d, new JsonSerializerOptions { IncludeFields = true }));
        }

        public static void Load(string path)
        {
            var d = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });
            Game.CloseWorld();
            var w = new World();
            w.Time.CurrentTime = TimeSpan.FromSeconds(d.Seconds);
            w.Time.Ticks = d.Ticks;
            foreach (var md in d.Maps)
            {
                var m = new Map(md.Name, md.Width, md.Depth);
                w.Maps.Add(m);
                foreach (var ed in md.Entities) Read(ed)?.Spawn(m, V(ed.Pos), V(ed.Rot), false);
            }
            w.HomeMap = w.Maps.FirstOrDefault(m => m.Name == d.Home);
            w.ActiveMap = w.Maps.FirstOrDefault(m => m.Name == d.Active);
            World.Active = w;
            NativeLoader.LoadAll(d.ModData.ToDictionary(kv => kv.Key, kv => (d.ModVersions[kv.Key], kv.Value)));
        }

        private static Vector3 V(float[] a) => new Vector3(a[0], a[1], a[2]);

        private static EntityData Write(Entity e)
        {
            var d = new EntityData
            {
                Kind = e.GetType().Name, Dec = e.Dec?.DecName, Faction = e.Faction?.DecName,
                Pos = new[] { e.PositionWorld.X, e.PositionWorld.Y, e.PositionWorld.Z },
                Rot = new[] { e.Rotation.X, e.Rotation.Y, e.Rotation.Z },
            };
            if (e is Item i) d.Stack = i.StackCount;
            if (e is StorageContainer c) d.Contents = c.GetContents().Select(Write).ToList();
            if (e is Human h)
            {
                d.First = h.Name.First; d.Last = h.Name.Last;
                d.Skills = Dec.Database<SkillDec>.List.ToDictionary(s => s.DecName, s => h.Skills.GetLevel(s));
                d.Priorities = Dec.Database<WorkCategoryDec>.List.ToDictionary(c2 => c2.DecName, c2 => h.Priorities.GetPriorityFor(c2));
                d.Needs = Dec.Database<NeedDec>.List.ToDictionary(n => n.DecName, n => h.Needs.GetNormalizedValue(n));
                if (h.Health is ComplexHealthTracker t)
                {
                    d.BloodLoss = t.BloodLoss; d.Dead = t.IsDead;
                    d.Wounds = t.Injuries.SelectMany(kv => kv.Value.Select(w => new WoundData
                    {
                        Part = kv.Key, Type = w.Type?.DecName, Label = w.ReportLabel, Amount = w.Amount,
                        Quality = w.TreatmentQuality, Bleed = w.BleedRate, Treated = w.IsTreated,
                    })).ToList();
                }
            }
            return d;
        }

        private static Entity Read(EntityData d)
        {
            var dec = d.Dec == null ? null : Dec.Database<EntityDec>.Get(d.Dec);
            Entity e = d.Kind == nameof(Human) ? new Human { Name = new HumanName { First = d.First, Last = d.Last } } : dec?.MakeEntity();
            if (e == null) return null;
            e.Faction = d.Faction == null ? null : Dec.Database<FactionDec>.Get(d.Faction);
            if (e is Item i) i.StackCount = d.Stack;
            if (e is StorageContainer c) foreach (var cd in d.Contents ?? new()) if (Read(cd) is Item ci) c.Store(ci);
            if (e is Human h)
            {
                foreach (var kv in d.Skills) h.Skills.SetLevel(Dec.Database<SkillDec>.Get(kv.Key), kv.Value);
                foreach (var kv in d.Priorities) h.Priorities.SetPriority(Dec.Database<WorkCategoryDec>.Get(kv.Key), kv.Value);
                foreach (var kv in d.Needs) { var n = Dec.Database<NeedDec>.Get(kv.Key); h.Needs.AddValue(n, kv.Value - h.Needs.GetNormalizedValue(n)); }
                var t = (ComplexHealthTracker)h.Health;
                t.SetBloodLoss(d.BloodLoss);
                if (d.Dead) t.Kill();
                foreach (var wd in d.Wounds ?? new())
                {
                    var part = t.Props.Body.AllParts[wd.Part];
                    var inj = new Injury(new DamageData { Amount = wd.Amount, Type = Dec.Database<DamageTypeDec>.Get(wd.Type), ReportLabel = wd.Label }, part);
                    if (wd.Treated) inj.Treat(wd.Quality);
                    inj.SetBleed(wd.Bleed);
                    if (!t.Injuries.TryGetValue(wd.Part, out var list)) t.Injuries[wd.Part] = list = new List<Injury>();
                    list.Add(inj);
                }
            }
            return e;
        }
    }
}
