/*
 * The Harmony postfix runs after the sleep-on-bed toil's DoWork. When DoWork reports the toil
 * would end, it flips the result to false so the patient keeps lying on the medical bed. It reads
 * the toil's agent and bed through fields looked up once by reflection; if either lookup failed,
 * it does nothing. The hold is re-checked on every DoWork call and lifts once ShouldRest turns
 * false, the patient starves, or no medic remains. Release messages use per-patient LogOnce keys.
 */
using System;
using System.Reflection;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using HarmonyLib;

namespace AshMedical;

/// <summary>
/// Keeps a patient who should rest lying on a medical bed until treated. Postfix on
/// ToilSleepOnBed.DoWork: when the toil would finish, it is kept running instead, unless
/// the patient is starving or no medic is available.
/// </summary>
[GamePatch(typeof(ToilSleepOnBed), "DoWork")]
internal static class Patch_StayInBedUntilTreated
{
    /// <summary>
    /// AccessTools.Field yields null when a field is not found, and FieldsResolved reports that to
    /// other code.
    /// </summary>
    private static readonly FieldInfo? AgentF = AccessTools.Field(typeof(Toil), "Agent");
    private static readonly FieldInfo? BedF = AccessTools.Field(typeof(ToilSleepOnBed), "bed");

    /// <summary>Both fields were found by reflection.</summary>
    internal static bool FieldsResolved => AgentF != null && BedF != null;

    public static void Postfix(ToilSleepOnBed __instance, ref bool __result)
    {
        try
        {
            // It only steps in when the toil reports it would finish.
            if (!__result) return;
            if (!MedicalTunables.AutoTreatEnabled) return;
            if (!MedicalBeds.AnyDesignated) return;
            if (AgentF == null || BedF == null) return;
            if (AgentF.GetValue(__instance) is not Agent agent) return;
            // bed is private, so it is read by reflection.
            if (BedF.GetValue(__instance) is not Bed bed) return;
            if (!MedicalBeds.IsMedical(bed)) return;
            if (!BedRest.ShouldRest(agent)) return;

            // A patient who is starving gets up to eat.
            if (BedRest.Starving(agent))
            {
                // The key includes the patient's name, so each patient's release is logged once.
                MedicalMod.LogOnce(
                    "bedrest-starve-" + agent.ShortNameOrLabel,
                    $"[bedrest] {agent.ShortNameOrLabel} released from a medical bed to eat — still untreated (no medic has come; check the Doctor work assignment)");
                return;
            }

            // With nobody to treat him, holding him there would be pointless.
            if (!BedRest.AnyMedicAvailable(agent))
            {
                MedicalMod.LogOnce(
                    "bedrest-nomedic-" + agent.ShortNameOrLabel,
                    $"[bedrest] {agent.ShortNameOrLabel} released from a medical bed — no colonist is assigned to Doctor work (nobody is coming)");
                return;
            }

            // Reporting the toil as unfinished keeps it running, and the decision is made again on
            // the next DoWork call.
            __result = false;
        }
        catch (Exception ex)
        {
            // All patients share this one key, so only the first failure message appears.
            MedicalMod.LogOnce("bedrest-hold", $"[bedrest] hold disabled this session: {ex.Message}");
        }
    }
}
