/*
 * Finds the bed under an agent, and every 10 ticks keeps each downed human who lies on a bed laid
 * in it: on the bed's sleep spot, the bed reserved for him. The same beat runs LyingFlat.Sync for
 * the home map. Clear, on WorldClosed, forgets who was laid and clears LyingFlat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;

namespace AshMedical
{
    internal static class MedicalBedSleep
    {
        /// <summary>Who was laid in which bed at the last beat.</summary>
        private static readonly Dictionary<Agent, Bed> _laid = new Dictionary<Agent, Bed>();

        private static Vector3 SleepSpot(Bed bed) => bed.PositionWorld + bed.BedDec.SleepSpot.Rotated(Vector3.Up, bed.Rotation.Y);

        /// <summary>The bed whose footprint or sleep spot holds the agent's tile, or null.</summary>
        internal static Bed BedUnder(Agent a)
        {
            if (a?.Map == null) return null;
            Vector3I at = a.PositionWorld.ToMapSpace();
            foreach (Bed bed in a.Map.GetSpawnedEntities<Bed>())
            {
                if (bed.IsDestroyed) continue;
                if (bed.GetOccupiedTiles()?.Contains(at) == true) return bed;
                if (bed.BedDec != null && SleepSpot(bed).ToMapSpace() == at) return bed;
            }
            return null;
        }

        internal static void OnTick()
        {
            var map = World.Active?.HomeMap;
            if (map == null) return;
            foreach (Human h in map.GetSpawnedEntities<Human>())
            {
                // A carried body is the carry's; the dead and those on their feet are left alone.
                if (h.IsDestroyed || h.Health?.IsDowned != true || RenriMex.NativeKit.CarryCore.IsHeldByAnyMod(h)) { _laid.Remove(h); continue; }
                Bed bed = BedUnder(h);
                if (bed?.BedDec == null) { _laid.Remove(h); continue; }
                if (!_laid.TryGetValue(h, out var was) || was != bed)
                    MedicalMod.Log($"[bed] {h.ShortNameOrLabel} laid in the bed @ {MedicalBeds.Anchor(bed)}");
                _laid[h] = bed;
                h.MoveTo(SleepSpot(bed));
                ReservationManager.ReserveFor(bed, h);
            }
            LyingFlat.Sync(map);
        }

        internal static void Clear()
        {
            _laid.Clear();
            LyingFlat.Clear();
        }
    }
}
