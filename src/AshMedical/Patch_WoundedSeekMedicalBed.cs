/*
 * When TaskWorker_Sleep.TryGetTaskFor finds nothing for a player colonist who should rest, the
 * Harmony postfix hands out a TaskSleep on a free medical bed. The colonist must also not be in a
 * mental state, drafted or starving. The gates run from cheapest to those with side effects: the
 * medic count is cached, the bed search follows, and OnCooldown records the proposal, so it comes
 * last. Each refusal is logged once per patient and reason.
 */
using System;
using RenriMex.NativeKit;
using Ascent.Entities;
using Ascent.Worlds;
using HarmonyLib;

namespace AshMedical;

/// <summary>
/// Sends badly hurt colonists to a medical bed. Postfix on TaskWorker_Sleep.TryGetTaskFor:
/// when the game found no sleep task for a player colonist who should rest, a TaskSleep
/// on a free medical bed is handed out instead, provided he is not starving and a medic
/// is available.
/// </summary>
[GamePatch(typeof(TaskWorker_Sleep), nameof(TaskWorker_Sleep.TryGetTaskFor))]
internal static class Patch_WoundedSeekMedicalBed
{
    /// <summary>
    /// Runs ahead of any postfixes on this method that use Harmony's default priority.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    public static void Postfix(Agent agent, ref Task? task, ref bool __result)
    {
        try
        {
            // It only fills in when the game found no sleep task.
            if (__result) return;
            if (!MedicalTunables.AutoTreatEnabled) return;
            if (!MedicalBeds.AnyDesignated) return;
            if (agent is not Human a) return;

            if (a.Faction != FactionDecOf.Player) return;
            // Colonists in a mental state or drafted are left to the game.
            if (a.Mental?.InMentalState == true) return;
            if (a.Combat?.IsDrafted == true) return;

            if (!BedRest.ShouldRest(a)) return;

            // A patient who is starving eats first.
            if (BedRest.Starving(a))
            {
                Decline(a, "starving — eating first");
                return;
            }

            // Nobody could treat him there.
            if (!BedRest.AnyMedicAvailable(a))
            {
                Decline(a, "no colonist is assigned to Doctor work — nobody could treat them there");
                return;
            }

            var bed = MedicalBeds.FreeMedicalBedFor(a);
            if (bed == null)
            {
                Decline(a, "no free medical bed they can reach — carrying on working");
                return;
            }
            // Last, so a patient with no free bed or nobody coming does not clear his own
            // cooldown on every one of those returns.
            if (BedRest.OnCooldown(a)) return;

            // OnCooldown has just stamped the patient, so calls in the next 60 seconds return
            // before reaching here.
            task = new TaskSleep(a, bed);
            __result = true;
            MedicalMod.Log($"[bedrest] {a.ShortNameOrLabel} is badly hurt → heading to a medical bed @ {MedicalBeds.Anchor(bed)}");
        }
        catch (Exception ex) { MedicalMod.LogOnce("bedrest-seek", $"[bedrest] seek disabled this session: {ex.Message}"); }
    }

    /// <summary>Logged once per patient per reason.</summary>
    private static void Decline(Human h, string why)
    {
        // The key includes the reason, so a patient whose reason changes logs each reason once.
        MedicalMod.LogOnce(
            $"bedrest-decline-{h.ShortNameOrLabel}-{why}",
            $"[bedrest] {h.ShortNameOrLabel} wants a medical bed but: {why}");
    }
}
