/*
 * When TaskWorker_Sleep.TryGetTaskFor returns a TaskSleep on a medical bed for a player colonist
 * who does not need rest, the Harmony postfix swaps it for a TaskSleep on a free ordinary bed and
 * leaves the result true. It is the counterpart of the wounded-seek postfix, which acts only when
 * no task was found. The ShouldRest check also keeps it from undoing a medical-bed task that
 * postfix has just set, if that one runs first.
 */
using System;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using HarmonyLib;

namespace AshMedical;

/// <summary>
/// Keeps healthy colonists out of medical beds. Postfix on TaskWorker_Sleep.TryGetTaskFor:
/// when a player colonist who does not need rest is given a TaskSleep on a medical bed,
/// the task is moved to a free ordinary bed if there is one.
/// </summary>
[GamePatch(typeof(TaskWorker_Sleep), nameof(TaskWorker_Sleep.TryGetTaskFor))]
internal static class Patch_HealthyAvoidMedicalBed
{
    [HarmonyPriority(Priority.High)]
    public static void Postfix(Agent agent, ref Task? task, ref bool __result)
    {
        try
        {
            if (!__result) return;
            if (!MedicalTunables.AutoTreatEnabled) return;
            if (!MedicalBeds.AnyDesignated) return;
            if (agent is not Human a) return;

            if (a.Faction != FactionDecOf.Player) return;
            if (a.Mental?.InMentalState == true) return;
            if (a.Combat?.IsDrafted == true) return;
            if (BedRest.ShouldRest(a)) return; // Patch_WoundedSeekMedicalBed owns these

            // Only sleep tasks carry a bed to inspect.
            if (task is not TaskSleep ts) return;
            var bed = MedicalBeds.SleepTaskBed(ts);
            if (bed == null || !MedicalBeds.IsMedical(bed)) return;

            // Send him to an ordinary bed instead, if one is free.
            var dest = MedicalBeds.FreeOrdinaryBedFor(a);
            // With no ordinary bed free, the colonist keeps the medical bed, so nobody is left
            // without a bed.
            if (dest == null) return; // none free — leave him the medical bed

            // Only the task changes; the result is already true.
            task = new TaskSleep(a, dest);
            MedicalMod.LogOnce(
                $"bed-healthy-redirect-{a.ShortNameOrLabel}",
                $"[bed] {a.ShortNameOrLabel} kept out of a medical bed → ordinary bed @ {MedicalBeds.Anchor(dest)}");
        }
        catch (Exception ex) { MedicalMod.LogOnce("bed-healthy-redirect", $"[bed] healthy-avoid disabled this session: {ex.Message}"); }
    }
}
