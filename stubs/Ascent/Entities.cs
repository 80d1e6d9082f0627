/*
 * Stand-in for the game's entities (namespace Ascent.Entities): plain working replacements of the
 * members the add-on calls. Entities live on a map at a world position; agents carry health,
 * needs, skills, work priorities, a task queue, a haul slot and an inventory; items stack; beds
 * have a footprint and a sleep spot. No renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Maps.Pathfinder;
using Ascent.Worlds;
using Godot;

namespace Ascent.Entities
{
    public class EntityDec : Dec.Dec
    {
        public string Label;
        /// <summary>Footprint in tiles along X and Z before rotation.</summary>
        public Vector3I Size = new Vector3I(1, 1, 1);
        public bool Obstructs;
        public virtual Entity MakeEntity() => new StaticEntity { Dec = this };
    }

    public class StaticEntityDec : EntityDec
    {
        public bool NeedsPower;
        /// <summary>What building it costs.</summary>
        public Dictionary<ItemDec, int> Costs;
    }
    public class FactionDec : Dec.Dec { }
    public static class FactionDecOf
    {
        public static FactionDec Player => Dec.Database<FactionDec>.Get("Player");
    }

    public partial class Entity
    {
        private static int _nextId;
        public readonly int Id = ++_nextId;
        public EntityDec Dec;
        public Map Map { get; private set; }
        public Vector3 PositionWorld { get; private set; }
        public Vector3 Rotation { get; private set; }
        public bool IsDestroyed { get; private set; }
        public FactionDec Faction { get; set; }
        public virtual string ShortNameOrLabel => Dec?.Label ?? Dec?.DecName ?? GetType().Name;

        public virtual void Spawn(Map map, Vector3 position, Vector3 rotation, bool snapToGround)
        {
            if (snapToGround) position = new Vector3(position.X, map.GetTerrainHeightAtPosition((int)Math.Floor(position.X), (int)Math.Floor(position.Z)), position.Z);
            Map = map;
            PositionWorld = position;
            Rotation = rotation;
            IsDestroyed = false;
            map.Add(this);
        }

        /// <summary>Whether every footprint tile has ground and no obstruction or other building.</summary>
        public bool CanSpawnAt(Map map, Vector3 position, Vector3 rotation, bool snapToGround)
        {
            var taken = map.GetSpawnedEntities<StaticEntity>().SelectMany(e => e.GetOccupiedTiles()).ToHashSet();
            return FootprintAt(position, rotation.Y)
                .Select(t => new Vector3I(t.X, map.GetTerrainHeightAtPosition(t.X, t.Z), t.Z))
                .All(t => map.IsWalkable(t) && !taken.Contains(t));
        }

        public void MoveTo(Vector3 position) => PositionWorld = position;
        public void Rotate(Vector3 rotation) => Rotation = rotation;

        public virtual void Destroy()
        {
            if (IsDestroyed) return;
            IsDestroyed = true;
            Map?.Remove(this);
            ReservationManager.CleanAllFor(this);
        }

        /// <summary>The tiles this entity stands on: its footprint turned by its Y rotation.</summary>
        public Vector3I[] GetOccupiedTiles() => FootprintAt(PositionWorld, Rotation.Y);

        /// <summary>The footprint of this entity's dec at a position, turned by a yaw.</summary>
        private Vector3I[] FootprintAt(Vector3 position, float yaw)
        {
            var at = position.ToMapSpace();
            var size = Dec?.Size ?? new Vector3I(1, 1, 1);
            var tiles = new List<Vector3I>();
            for (int x = 0; x < Math.Max(1, size.X); x++)
                for (int z = 0; z < Math.Max(1, size.Z); z++)
                {
                    var off = new Vector3(x, 0, z).Rotated(Vector3.Up, yaw);
                    tiles.Add(new Vector3I(at.X + (int)Math.Round(off.X), at.Y, at.Z + (int)Math.Round(off.Z)));
                }
            return tiles.ToArray();
        }

        public override string ToString() => ShortNameOrLabel;
    }

    public class StaticEntity : Entity
    {
        /// <summary>Present on buildings whose dec needs power.</summary>
        public PoweredComp Power => (Dec as StaticEntityDec)?.NeedsPower == true ? _power ??= new PoweredComp() : null;
        private PoweredComp _power;
        public bool TryGetComponent<T>(ref T component) where T : class
        {
            component = (this as T) ?? (Power as T);
            return component != null;
        }
    }

    public class PoweredComp
    {
        public bool HasPower { get; set; } = true;
    }

    public class BedDec : StaticEntityDec
    {
        /// <summary>Where the sleeper lies, from the bed's anchor (the middle of its first tile), before rotation.</summary>
        public Vector3 SleepSpot = new Vector3(0f, 0.4f, 0f);
        public override Entity MakeEntity() => new Bed { Dec = this };
    }

    public class Bed : StaticEntity
    {
        public BedDec BedDec => Dec as BedDec;
        public Vector3 SleepPosition => PositionWorld + BedDec.SleepSpot.Rotated(Vector3.Up, Rotation.Y);
    }

    public class ItemDec : EntityDec
    {
        public int MaxStackCount = 25;
        public bool IsMedicine;
        public Recipe Recipe;
        public Godot.Texture2D Icon;
        public float TreatmentQuality = 0.5f;
        public override Entity MakeEntity() => new Item { Dec = this, StackCount = 1 };
    }

    public class Item : Entity
    {
        public ItemDec ItemDec => Dec as ItemDec;
        public int StackCount { get; set; } = 1;
        public bool IsMedicine => ItemDec?.IsMedicine ?? false;
        /// <summary>Where the item sits when it is not on the ground: a container, a hand or an inventory.</summary>
        public object Holder { get; internal set; }
        public override string ShortNameOrLabel => base.ShortNameOrLabel + (StackCount > 1 ? " x" + StackCount : "");

        /// <summary>Splits off a stack of count (the whole item when it has no more).</summary>
        public Item TakeQuantity(int count)
        {
            if (count >= StackCount) return this;
            StackCount -= count;
            return new Item { Dec = Dec, StackCount = count };
        }

        /// <summary>Takes the item out of wherever it is: a container, an inventory, a hand or the ground.</summary>
        internal void Detach()
        {
            switch (Holder)
            {
                case StorageContainer c: c.Contents.Remove(this); break;
                case InventoryTracker i: i.StoredItems.Remove(this); break;
                case HaulTracker h when h.HauledItem == this: h.HauledItem = null; break;
            }
            Holder = null;
            Map?.Remove(this);
        }

        public override void Destroy()
        {
            Detach();
            base.Destroy();
        }
    }

    public enum StoragePriority { Low, Normal, Preferred, Important, Critical }

    public class StorageDec : StaticEntityDec
    {
        public int Stacks = 10;
        public override Entity MakeEntity() => new StorageContainer { Dec = this };
    }

    public class StorageContainer : StaticEntity
    {
        internal readonly List<Item> Contents = new List<Item>();
        public StoragePriority CurrentPriority { get; set; } = StoragePriority.Normal;
        /// <summary>Stacks it can still take.</summary>
        public int FreeVolume => Math.Max(0, (StorageDec?.Stacks ?? 10) - Contents.Count);
        public StorageDec StorageDec => Dec as StorageDec;
        public IEnumerable<Item> GetContents() => Contents.ToList();

        public void Store(Item item)
        {
            if (item.Map != null) item.Map.Remove(item);
            var same = Contents.FirstOrDefault(i => i.Dec == item.Dec && i.StackCount < i.ItemDec.MaxStackCount);
            if (same != null) same.StackCount += item.StackCount;
            else { Contents.Add(item); item.Holder = this; }
        }
    }

    public class CraftingStationDec : StaticEntityDec
    {
        public List<ItemDec> Craftables;
        public override Entity MakeEntity() => new CraftingStation { Dec = this };
    }

    public class Recipe
    {
        public Dictionary<ItemDec, int> Ingredients = new Dictionary<ItemDec, int>();
        public float WorkAmount = 100f;
    }

    public enum BillTargetMode { Forever, SetAmount }

    public class Bill
    {
        public ItemDec OutputItem;
        public BillTargetMode TargetMode { get; private set; } = BillTargetMode.Forever;
        public int TargetQuantity { get; set; } = 1;
        /// <summary>Work done on the current item, and who does it.</summary>
        public float Work;
        public Agent Worker;
        public void SetTargetMode(BillTargetMode mode) => TargetMode = mode;
    }

    public class CraftingStation : StaticEntity
    {
        public CraftingStationDec StationDec => Dec as CraftingStationDec;
        public readonly List<Bill> Bills = new List<Bill>();

        public Bill AddBill(ItemDec item)
        {
            if (StationDec?.Craftables == null || !StationDec.Craftables.Contains(item)) return null;
            var bill = new Bill { OutputItem = item };
            Bills.Add(bill);
            return bill;
        }
    }

    /// <summary>A plan for a building: the entity it becomes once built.</summary>
    public class BuildSiteDec : EntityDec
    {
        public EntityDec Builds;
        public override Entity MakeEntity() => new BuildSite { Dec = this };
    }

    public class BuildSite : StaticEntity
    {
        public EntityDec Builds => (Dec as BuildSiteDec)?.Builds;
        public Dictionary<ItemDec, int> GetBuildCosts() => (Builds as StaticEntityDec)?.Costs ?? new Dictionary<ItemDec, int>();
    }

    public static class EntitySelector
    {
        private static IEnumerable<Map> Maps => World.Active?.Maps ?? Enumerable.Empty<Map>();

        public static IEnumerable<T> GetSpawned<T>(Func<T, bool> predicate = null) where T : Entity
            => Maps.SelectMany(m => m.GetSpawnedEntities<T>()).Where(e => predicate == null || predicate(e)).ToList();

        /// <summary>Items on the ground and in storage containers.</summary>
        public static IEnumerable<Item> GetSpawnedOrStoredItems(Func<Item, bool> predicate = null)
            => GetSpawned<Item>().Concat(GetSpawned<StorageContainer>().SelectMany(c => c.GetContents()))
                .Where(i => predicate == null || predicate(i)).ToList();

        public static T Closest<T>(this IEnumerable<T> entities, Vector3 from, Func<T, bool> predicate = null) where T : Entity
            => entities.OrderBy(e => e.PositionWorld.DistanceSquaredTo(from)).FirstOrDefault(e => predicate == null || predicate(e));
    }

    public static class EntitySpawner
    {
        private static readonly List<Entity> _doomed = new List<Entity>();
        public static void DestroyDeferred(Entity e) { if (e != null) _doomed.Add(e); }
        /// <summary>Run by the game loop at the end of a tick.</summary>
        public static void Flush() { foreach (var e in _doomed.ToList()) e.Destroy(); _doomed.Clear(); }
    }
}
