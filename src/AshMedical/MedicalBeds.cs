using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Dec;
using HarmonyLib;
using Godot;

namespace AshMedical;

// ===========================================================================
//  Medical beds  —  the "this bed is a hospital bed" designation
//
//  Status is a Dictionary<"x,y,z",decName> keyed by the bed's anchor tile.
//  The designated dec name is stored too, so a different bed at the same tile
//  does not inherit the designation. The map is written to a JSON blob by
//  Save, staged by Load and re-attached to live beds by Reconcile.
//
//  A colonist counts as ON a medical bed when its map-space position is one
//  of the bed's occupied tiles or the bed's sleep spot (rotated by the bed
//  entity's Rotation.Y) — see `IsOnMedicalBed` and `MedicalBedUnder`.
// ===========================================================================

internal static class MedicalBeds
{
    // v1 — one blob entry per designated bed, keyed by the bed's anchor tile
    // ("x,y,z") with its designated decName as the value.
    internal const int BlobVersion = 1;

    private static readonly Dictionary<string, string> _medical = new(StringComparer.Ordinal);
    private static readonly System.Reflection.FieldInfo SleepBedF = AccessTools.Field(typeof(TaskSleep), "bed");

    private sealed class Blob
    {
        public Dictionary<string, string> beds { get; set; } = new(StringComparer.Ordinal);
    }

    // Staged payload from Load, reconciled against live beds then cleared.
    private static Dictionary<string, string>? _pending;

    // Memoized footprint+sleep-spot tile set of the designated beds on the
    // home map, used by IsOnMedicalBed. Invalidated by SetMedical / Load /
    // Reconcile / Prune whenever the designated-bed set changes.
    private static HashSet<Vector3I>? _tiles;

    // A purpose-built tier counts as medical without a designation.
    internal static bool AnyDesignated => _medical.Count > 0 || AllBeds().Any(b => BedTiers.BuiltTier(b) > 0);

    private static string Key(Vector3I t) => $"{t.X},{t.Y},{t.Z}";

    // Anchor == world-position->map-space tile: the bed's designation key.
    internal static Vector3I Anchor(Bed bed) => bed.PositionWorld.ToMapSpace();

    private static bool OnHomeMap(Entity? entity)
    {
        try
        {
            Map? home = World.Active?.HomeMap;
            return entity?.Map == home;
        }
        catch { return false; }
    }

    // Live beds on the active world's home map.
    internal static IEnumerable<Bed> AllBeds()
    {
        Map? home = World.Active?.HomeMap;
        if (home is null) return Enumerable.Empty<Bed>();
        return home.GetSpawnedEntities<Bed>().Where(b => b is not null && !b.IsDestroyed);
    }

    public static bool IsMedical(Bed bed)
    {
        if (bed?.Dec is null) return false;
        if (!OnHomeMap(bed)) return false;
        if (BedTiers.BuiltTier(bed) > 0) return true;
        return _medical.TryGetValue(Key(Anchor(bed)), out string? decName) && decName == bed.Dec.DecName;
    }

    public static void SetMedical(Bed bed, bool medical)
    {
        if (bed?.Dec is null) return;
        if (!OnHomeMap(bed))
        {
            MedicalMod.Log("[bed] not stored — bed is not on the home map (v1 scopes designations to the home colony)");
            return;
        }
        string k = Key(Anchor(bed));
        if (medical) _medical[k] = bed.Dec.DecName;
        else _medical.Remove(k);
        Invalidate();
        MedicalMod.Log($"[bed] {bed.ShortNameOrLabel} @ {Anchor(bed)} → {(medical ? "MEDICAL" : "ordinary")}");
    }

    internal static void Invalidate() => _tiles = null;

    // Footprint + sleep-spot tiles of every designated bed, for the
    // IsOnMedicalBed query path below. Memoized; invalidation is whole-cache.
    private static HashSet<Vector3I> Tiles()
    {
        if (_tiles is not null) return _tiles;
        var set = new HashSet<Vector3I>();
        foreach (Bed bed in AllBeds())
        {
            if (!IsMedical(bed)) continue;
            try
            {
                Vector3I[]? occupied = bed.GetOccupiedTiles();
                if (occupied is not null)
                    foreach (Vector3I t in occupied) set.Add(t);
            }
            catch { set.Add(Anchor(bed)); }
            // The sleep spot itself, rotated by the bed entity's Rotation.Y,
            // folded in as a secondary anchor.
            try
            {
                Vector3 sleepWorld = bed.PositionWorld + bed.BedDec.SleepSpot.Rotated(Vector3.Up, bed.Rotation.Y);
                set.Add(sleepWorld.ToMapSpace());
            }
            catch { }
        }
        _tiles = set;
        return _tiles;
    }

    public static bool IsOnMedicalBed(Agent? a)
    {
        if (a is null) return false;
        HashSet<Vector3I> tiles = Tiles();
        if (tiles.Count == 0) return false;
        if (!OnHomeMap(a)) return false;
        try { return tiles.Contains(a.PositionWorld.ToMapSpace()); }
        catch { return false; }
    }

    // The medical bed (if any) the agent is currently on. Re-verifies the
    // designation at read time.
    public static Bed? MedicalBedUnder(Agent? a)
    {
        if (a is null || !AnyDesignated || !OnHomeMap(a)) return null;
        Vector3I at;
        try { at = a.PositionWorld.ToMapSpace(); }
        catch { return null; }
        foreach (Bed bed in AllBeds())
        {
            if (!IsMedical(bed)) continue;
            try
            {
                Vector3I[]? occupied = bed.GetOccupiedTiles();
                if (occupied is not null && occupied.Any(t => t == at)) return bed;
            }
            catch { }
            try
            {
                Vector3 sleepWorld = bed.PositionWorld + bed.BedDec.SleepSpot.Rotated(Vector3.Up, bed.Rotation.Y);
                if (sleepWorld.ToMapSpace() == at) return bed;
            }
            catch { }
        }
        return null;
    }

    public static Bed? FreeMedicalBedFor(Agent? a, Func<Bed, bool>? kind = null)
    {
        if (a is null) return null;
        try
        {
            return EntitySelector.GetSpawned<Bed>(
                    bed => IsMedical(bed) && (kind == null || kind(bed))
                        && !ReservationManager.IsReservedBySomeoneElse(bed, a)
                        && !IsOccupiedByOther(bed, a)
                        && !ClaimedBySleeper(bed, a))
                .Closest(a.PositionWorld, bed => a.PathFinder.IsPathReachable(bed.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.Adjacent));
        }
        catch (Exception ex)
        {
            MedicalMod.Log("[bed] free-bed query failed: " + ex.Message);
            return null;
        }
    }

    // The tier of the medical bed under the agent: 0 for none, 1 for a marked ordinary bed.
    internal static int TierUnder(Agent? a)
    {
        Bed? bed = MedicalBedUnder(a);
        return bed is null ? 0 : Math.Max(1, BedTiers.BuiltTier(bed));
    }

    // A bed suits a patient when it is a table exactly when he waits on an operation there.
    internal static bool Suits(Bed bed, Human patient) => BedTiers.IsTable(bed) == Surgery.WantsTable(patient);

    public static Bed? FreeTableFor(Agent? a) => FreeMedicalBedFor(a, BedTiers.IsTable);

    public static Bed? FreeWardBedFor(Agent? a) => FreeMedicalBedFor(a, b => !BedTiers.IsTable(b));

    public static Bed? FreeOrdinaryBedFor(Agent? a)
    {
        if (a is null) return null;
        try
        {
            return EntitySelector.GetSpawned<Bed>(
                    bed => !IsMedical(bed)
                        && !ReservationManager.IsReservedBySomeoneElse(bed, a)
                        && !IsOccupiedByOther(bed, a)
                        && !ClaimedBySleeper(bed, a))
                .Closest(a.PositionWorld, bed => a.PathFinder.IsPathReachable(bed.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.Adjacent));
        }
        catch (Exception ex)
        {
            MedicalMod.Log("[bed] ordinary-bed query failed: " + ex.Message);
            return null;
        }
    }

    // TaskSleep holds its bed in a private "bed" field, read by reflection.
    internal static bool FieldsResolved => SleepBedF != null;

    public static Bed? SleepTaskBed(TaskSleep? ts)
    {
        if (ts is null || SleepBedF is null) return null;
        try { return SleepBedF.GetValue(ts) as Bed; }
        catch { return null; }
    }

    // Another colonist whose active sleep task targets this same bed.
    private static bool ClaimedBySleeper(Bed bed, Agent asker)
    {
        if (SleepBedF is null) return false;
        try
        {
            Map? map = bed?.Map;
            if (map is null) return false;
            foreach (Human h in map.GetSpawnedEntities<Human>())
            {
                if (ReferenceEquals(h, asker)) continue;
                if (h.ActiveTask is TaskSleep sleep
                    && ReferenceEquals(SleepBedF.GetValue(sleep) as Bed, bed))
                    return true;
            }
        }
        catch { }
        return false;
    }

    // Physical occupancy by another colonist standing on one of the bed's
    // occupied tiles.
    private static bool IsOccupiedByOther(Bed bed, Agent asker)
    {
        try
        {
            Map? map = bed.Map;
            if (map is null) return false;
            var tiles = new HashSet<Vector3I>();
            Vector3I[]? occupied = bed.GetOccupiedTiles();
            if (occupied is not null)
                foreach (Vector3I t in occupied) tiles.Add(t);
            foreach (Human h in map.GetSpawnedEntities<Human>())
            {
                if (ReferenceEquals(h, asker)) continue;
                if (tiles.Contains(h.PositionWorld.ToMapSpace())) return true;
            }
        }
        catch { }
        return false;
    }

    // ---- persistence -------------------------------------------------------

    public static string Save()
    {
        var b = new Blob();
        foreach (KeyValuePair<string, string> kv in _medical) b.beds[kv.Key] = kv.Value;
        if (_pending != null)
            foreach (KeyValuePair<string, string> kv in _pending)
                if (!b.beds.ContainsKey(kv.Key)) b.beds[kv.Key] = kv.Value;
        return JsonSerializer.Serialize(b);
    }

    public static void Load(SaveLoad info)
    {
        _medical.Clear();
        _pending = null;
        Invalidate();
        if (info is null || !info.Existed || string.IsNullOrEmpty(info.Data)) return;
        if (info.Version != BlobVersion)
        {
            MedicalMod.Log($"[load] sidecar v{info.Version} != v{BlobVersion} — ignoring (no medical beds)");
            return;
        }
        try
        {
            Blob? b = JsonSerializer.Deserialize<Blob>(info.Data);
            if (b?.beds != null && b.beds.Count > 0)
            {
                _pending = new Dictionary<string, string>(b.beds, StringComparer.Ordinal);
                MedicalMod.Log($"[bed] staged {_pending.Count} medical bed(s)");
            }
        }
        catch (Exception ex) { MedicalMod.Log("[load] sidecar unreadable — no medical beds: " + ex.Message); }
    }

    // One-shot scan: re-attach staged designations to live beds (entries
    // whose tile no longer holds the designated bed are dropped), then clear
    // the staged payload.
    public static void Reconcile()
    {
        if (_pending is null) return;
        if (World.Active?.HomeMap is null) return;
        var byKey = AllBeds().ToDictionary(b => Key(Anchor(b)), b => b, StringComparer.Ordinal);
        int ok = 0, dropped = 0;
        foreach (KeyValuePair<string, string> p in _pending)
        {
            if (byKey.TryGetValue(p.Key, out Bed? b) && b.Dec?.DecName == p.Value)
            {
                _medical[p.Key] = p.Value;
                ok++;
            }
            else dropped++;
        }
        _pending = null;
        Invalidate();
        MedicalMod.Log($"[bed] reconciled — {ok} kept, {dropped} dropped (bed gone or replaced)");
    }

    // Drop designations whose anchor tile no longer holds a live bed.
    public static void Prune()
    {
        if (_medical.Count == 0) { Invalidate(); return; }
        HashSet<string> live = AllBeds().Select(b => Key(Anchor(b))).ToHashSet(StringComparer.Ordinal);
        foreach (string k in _medical.Keys.Where(k => !live.Contains(k)).ToList()) _medical.Remove(k);
        Invalidate();
    }

    internal static IEnumerable<Bed> Designated() => AllBeds().Where(IsMedical);
}
