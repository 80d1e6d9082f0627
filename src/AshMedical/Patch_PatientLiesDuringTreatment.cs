/*
 * A Harmony postfix on every Task.Update that filters down to a TaskPatient whose agent lies on a
 * medical bed. When the current toil is a ToilWait, it switches the toil's animation to the sleep
 * pose and drives its progress from a per-task counter. The counter lives in a
 * ConditionalWeakTable keyed by the task, so it disappears with the task. The bed is reserved for
 * the agent on every update that passes these checks.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using HarmonyLib;

namespace AshMedical;

/// <summary>
/// While a patient's TaskPatient runs on a medical bed, his waiting toil plays the sleep
/// pose and the bed stays reserved for him.
/// </summary>
[GamePatch(typeof(Task), nameof(Task.Update))]
internal static class Patch_PatientLiesDuringTreatment
{
    private static readonly FieldInfo? TaskAgentF = AccessTools.Field(typeof(Task), "Agent");
    private static readonly FieldInfo? CurrentToilF = AccessTools.Field(typeof(Task), "currentToil");
    /// <summary>
    /// Weak keys: an entry lasts only as long as its Task.
    /// </summary>
    private static readonly ConditionalWeakTable<Task, StrongBox<float>> _progress = new();

    /// <summary>Both Task fields were found by reflection.</summary>
    internal static bool FieldsResolved => TaskAgentF != null && CurrentToilF != null;

    public static void Postfix(Task __instance, double deltaTime)
    {
        try
        {
            if (!MedicalBeds.AnyDesignated) return;
            if (__instance is not TaskPatient) return;
            if (TaskAgentF == null || TaskAgentF.GetValue(__instance) is not Agent agent) return;
            var bed = MedicalBeds.MedicalBedUnder(agent);
            if (bed == null) return;

            ActionAnimType sleep = ActionAnimTypeOf.Sleep;
            if (sleep != null)
            {
                if (CurrentToilF?.GetValue(__instance) is ToilWait toil)
                {
                    var box = _progress.GetOrCreateValue(__instance);
                    // Example: deltaTime 0.016 with ScaleFactor 2 adds 0.032 per update. The
                    // toil's progress is overwritten with this running total rather than its own
                    // value.
                    box.Value += (float)deltaTime * sleep.ScaleFactor;
                    toil.AnimType = sleep;
                    toil.Progress = box.Value;
                }
            }
            // Keep the bed claimed so no other colonist takes it over the patient.
            ReservationManager.ReserveFor(bed, agent);
        }
        catch (Exception ex) { MedicalMod.LogOnce("bedrest-treatpose", $"[bedrest] treat-pose disabled this session: {ex.Message}"); }
    }
}
