/*
 * Runs after the work-priority decision and may swap the chosen task for tending an injured player
 * pawn. Emergency candidates come from Bleeders, a sweep cached per map and world time, and are
 * tried from least time left. A patient is skipped if AutoTend has claimed him, he refuses
 * treatment, the doctor cannot reach him, or UnderFire.Unseen fails. IsEmergency splits emergency
 * from slow bleeders, so a pawn is never in both lists. SlowBleeders is tried only after the
 * emergency pass finds nobody.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using HarmonyLib;

namespace AshMedical
{
    // Emergency tending. After the work-priority node has picked a task, a player doctor who is not in a
    // mental state, not drafted and not already tending is sent to the unclaimed player pawn closest to
    // bleeding out. Only when no emergency bleeder is left unclaimed does he leave work for the heaviest
    // slow bleeder that does not belong in a bed.
    [GamePatch(typeof(DecisionNode_WorkByPriority), "TryGetTaskFor")]
    internal static class EmergencyTend
    {
        public static void Postfix(Agent agent, ref Ascent.AI.Task task, ref bool __result)
        {
            if (!MedicalTunables.AutoTreatEnabled) return;
            Human medic = agent as Human;
            if (medic == null) return;
            if (medic.Faction != FactionDecOf.Player) return;
            if (medic.Mental?.InMentalState ?? false) return;
            if (medic.Combat?.IsDrafted ?? false) return;
            // A tending task already picked by the normal work search is kept as it is.
            if (__result && task is TaskTendInjuries) return;
            // A doctor whose Doctor.Priority result is zero or less is left with his normal task.
            if (Doctor.Priority(medic, 1) <= 0) return;
            Map map = medic.Map;
            if (map == null) return;

            // This is the cached list shared with every other caller in the same tick, so it is
            // only read here, never changed.
            List<(Human, ComplexHealthTracker)> bleeders = Bleeders(map);
            HashSet<Agent> claimed = AutoTend.ClaimedPatients(map);
            // A bleeder with no bleedout coming sorts last via double.MaxValue. For example, a
            // pawn 12 s from bleedout is tried before one at 40 s.
            foreach (var entry in bleeders.OrderBy(b => TimeLeft(b.Item2)))
            {
                Human patient = entry.Item1;
                ComplexHealthTracker health = entry.Item2;
                if (claimed.Contains(patient) || !Doctor.WillAcceptTreatment(patient, medic) || !Doctor.CanReach(medic, patient) || !UnderFire.Unseen(patient)) continue;

                // Only emergency tasks pass through BleedFirst.Mark. The slow-bleeder task below
                // is created plain.
                task = BleedFirst.Mark(new TaskTendInjuries(medic, patient));
                __result = true;
                MedicalMod.Log($"[emergency] {medic.ShortNameOrLabel} DROPS work → bleedout {patient.ShortNameOrLabel} "
                             + $"(bleed={health.BleedRate:P0}, {TimeLeft(health):0}s to bleedout)");
                return;
            }

            if (__result && task is TaskTendInjuries) return;
            // An unclaimed emergency the doctor could not take still outranks a slow bleeder.
            if (bleeders.Any(b => !claimed.Contains(b.Item1))) return;

            foreach (var entry in SlowBleeders(map).OrderByDescending(b => b.Item2.BleedRate))
            {
                Human patient = entry.Item1;
                ComplexHealthTracker health = entry.Item2;
                // The doctor never picks himself as a slow bleeder, and patients that AutoTend
                // says belong in a bed are left to that path.
                if (claimed.Contains(patient) || patient == medic || AutoTend.BelongsInABed(patient)) continue;
                if (!Doctor.WillAcceptTreatment(patient, medic) || !Doctor.CanReach(medic, patient) || !UnderFire.Unseen(patient)) continue;

                task = new TaskTendInjuries(medic, patient);
                __result = true;
                MedicalMod.Log($"[bleeding] {medic.ShortNameOrLabel} leaves work → {patient.ShortNameOrLabel} is bleeding (bleed={health.BleedRate:P0})");
                return;
            }
        }

        // Living player pawns that bleed, but not fast enough to count as an emergency.
        private static List<(Human, ComplexHealthTracker)> SlowBleeders(Map map)
        {
            return map.GetSpawnedEntities<Human>()
                .Where(h =>
                {
                    if (h.Faction != FactionDecOf.Player || h.Health.IsDead) return false;
                    ComplexHealthTracker ht = h.Health as ComplexHealthTracker;
                    // Excluding emergencies here keeps this list disjoint from Bleeders.
                    return ht != null && ht.BleedRate > 0f && !IsEmergency(ht);
                })
                .Select(h => (h, (ComplexHealthTracker)h.Health))
                .ToList();
        }

        internal static bool IsEmergency(ComplexHealthTracker ht)
        {
            // Either condition is enough. A fast bleed counts even when bleedout is still far off,
            // and a slow bleed counts once bleedout is within EmergencyBleedoutSeconds.
            return ht != null && ht.BleedRate > 0f
                && (ht.TimeUntilBleedout <= MedicalTunables.EmergencyBleedoutSeconds || ht.BleedRate >= MedicalTunables.EmergencyBleedRate);
        }

        // Seconds until bleedout; a negative reading means none is coming.
        internal static double TimeLeft(ComplexHealthTracker ht)
        {
            return ht.TimeUntilBleedout < 0d ? double.MaxValue : ht.TimeUntilBleedout;
        }

        // Player pawns in an emergency bleed. One sweep per map and world time: every worker asking
        // in the same tick shares it.
        internal static List<(Human Patient, ComplexHealthTracker Tracker)> Bleeders(Map map)
        {
            World world = World.Active;
            // With no active world the stamp stays 0, so the first sweep is reused until a world
            // exists.
            double now = world == null ? 0d : world.Time.CurrentTime.TotalSeconds;
            BleedCache cache = _cache.GetOrCreateValue(map);
            // Stamp starts as NaN, and NaN never equals any value, so the first call on a map
            // always sweeps.
            if (now != cache.Stamp || cache.Bleeders == null)
            {
                cache.Stamp = now;
                cache.Bleeders = map.GetSpawnedEntities<Human>()
                    .Where(h =>
                    {
                        if (h.Faction != FactionDecOf.Player) return false;
                        ComplexHealthTracker ht = h.Health as ComplexHealthTracker;
                        return ht != null && IsEmergency(ht);
                    })
                    .Select(h => (h, (ComplexHealthTracker)h.Health))
                    .ToList();
            }
            return cache.Bleeders;
        }

        /// <summary>
        /// Maps are held weakly, so a map's cache entry lives only as long as the map does.
        /// </summary>
        private static readonly ConditionalWeakTable<Map, BleedCache> _cache = new ConditionalWeakTable<Map, BleedCache>();

        private sealed class BleedCache
        {
            public List<(Human, ComplexHealthTracker)> Bleeders;
            public double Stamp = double.NaN;
        }
    }
}
