/*
 * When the base tend-injuries worker finds no task for a human doctor, the Harmony postfix asks
 * PatientsByTriage for a ranked list of patients. It hands out a TaskTendInjuries for the first
 * patient that Doctor.WillAcceptTreatment and Doctor.CanReach both allow. Ranking skips people who
 * may not be treated, people already claimed by another TaskTendInjuries, people with nothing
 * untreated, and people the bed-rest path would route to a free medical bed. A queued operation
 * (Surgery.TryDispatch) and then the carry of a downed colonist (MedicalCarry.TryDispatch) are
 * handed out before the triage. ClaimedPatients is
 * rebuilt from every spawned human's active task on each call and is also reachable from other
 * classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshMedical;

/// <summary>
/// Make doctors treat stranded patients. Postfix on TaskWorker.TryGetTaskFor —
/// if the wanted task is TaskWorker_TendInjuries and nothing found a patient,
/// we pick the most urgent one the doctor can reach.
/// </summary>
[GamePatch(typeof(TaskWorker), nameof(TaskWorker.TryGetTaskFor))]
internal static class AutoTend
{
    public static void Postfix(TaskWorker __instance, Agent agent, ref Task? task, ref bool __result)
    {
        if (__result) return;  // base found something — doctor is busy
        if (__instance is not TaskWorker_TendInjuries) return;
        if (agent is not Human doctor) return;

        // A queued operation is a player order: it goes first, whatever the auto-treat setting.
        if (Surgery.TryDispatch(doctor, out var operation)) { task = operation; __result = true; return; }
        // The carry of the downed to a bed keeps its own setting gate.
        if (MedicalCarry.TryDispatch(doctor, out var carry)) { task = carry; __result = true; return; }
        if (!MedicalTunables.AutoTreatEnabled) return;

        // The iterator is lazy, but its sort scores every candidate before the first one is
        // yielded.
        foreach (var patient in PatientsByTriage(doctor))
        {
            if (!Doctor.WillAcceptTreatment(patient, doctor)) continue;
            if (!Doctor.CanReach(doctor, patient)) continue;

            task = new TaskTendInjuries(doctor, patient);
            __result = true;
            MedicalMod.Log($"[autotend] {doctor.ShortNameOrLabel} → treating {patient.ShortNameOrLabel}");
            return;
        }
    }

    /// <summary>Player colonists unconditionally; others only when not hostile and on a medical bed.</summary>
    private static bool MayTreat(Human patient, Human medic)
    {
        // Player colonists skip both the hostility check and the bed check.
        if (patient.Faction == FactionDecOf.Player)
            return true;

        // Any exception from the faction lookup counts as not treatable.
        try
        {
            var fm = World.Active?.FactionManager;
            if (fm == null) return false;

            if (fm.IsRelationshipHostile(FactionDecOf.Player, patient.Faction))
                return false;
        }
        catch
        {
            return false;
        }

        // A non-hostile outsider is treated only while lying on a medical bed.
        return MedicalBeds.IsOnMedicalBed(patient);
    }

    /// <summary>
    /// Every entity with untreated injuries, yielded most-urgent first, skipping
    /// anyone another medic is already working on.
    /// </summary>
    private static IEnumerable<Human> PatientsByTriage(Human medic)
    {
        var map = medic.Map;
        if (map == null) yield break;

        // Built once per call, so each candidate costs a single hash lookup.
        var claimed = ClaimedPatients(map);
        var candidates = new List<KeyValuePair<Human, float>>();

        foreach (var h in map.GetSpawnedEntities<Human>())
        {
            if (!MayTreat(h, medic)) continue;
            if (claimed.Contains(h)) continue;
            if (h.Health is not ComplexHealthTracker ht) continue;
            if (ht.AllInjuries.All(inj => inj.IsTreated)) continue;
            // Patients who need a bed belong to BedRest, not doctors.
            if (BelongsInABed(h)) continue;
            // Example score: a bleed rate of 0.02 gives 20, CurrentHealth 0.4 adds 0.6, and being
            // on a medical bed adds 0.25, for 20.85. Bleeding therefore dominates the other two
            // terms.
            candidates.Add(new KeyValuePair<Human, float>(h, ht.BleedRate * 1000f + (1f - ht.CurrentHealth) + MedicalBedPreference(h)));
        }

        // OrderByDescending is stable, so tied scores keep the map's enumeration order.
        foreach (var kv in candidates.OrderByDescending(kv => kv.Value))
            yield return kv.Key;
    }

    /// <summary>
    /// Returns true only when all of the following hold: medical beds exist, the patient should
    /// rest, the patient is not yet on one, a medic exists, and a free medical bed is available. If
    /// any of these fails, doctors may treat the patient where they lie.
    /// </summary>
    internal static bool BelongsInABed(Human h)
    {
        if (!MedicalBeds.AnyDesignated) return false;
        if (!BedRest.ShouldRest(h)) return false;
        if (MedicalBeds.IsOnMedicalBed(h)) return false;
        if (!BedRest.AnyMedicAvailable(h)) return false;
        return MedicalBeds.FreeMedicalBedFor(h) != null;
    }

    /// <summary>Small bonus for patients already on a medical bed so doctors prefer them over floor-lying patients of equal urgency.</summary>
    private static float MedicalBedPreference(Human h) =>
        MedicalBeds.IsOnMedicalBed(h) ? 0.25f : 0f;

    /// <summary>Patients someone else is already treating. Keyed by patient, so a second doctor is never dealt the same casualty.</summary>
    internal static HashSet<Agent> ClaimedPatients(Map map)
    {
        var claimed = new HashSet<Agent>();
        foreach (var h in map.GetSpawnedEntities<Human>())
        {
            if (h.ActiveTask is TaskTendInjuries { Patient: { } patient })
                claimed.Add(patient);
        }
        // The set includes the patient of any active TaskTendInjuries, the asking doctor's own
        // included.
        return claimed;
    }
}
