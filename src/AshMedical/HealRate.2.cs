using System;
using System.Reflection;
using Ascent.Entities;
using RenriMex.NativeKit;
using HarmonyLib;

namespace AshMedical;

/// <summary>
/// Wounded colonists heal faster while they are resting in a bed marked as medical.
///
/// `ComplexHealthTracker.Restore(float value)` is prefixed to scale the healing amount whenever
/// the tracker's owner lies on a medical bed. The check is made at Restore TIME, never cached.
/// </summary>
[GamePatch(typeof(ComplexHealthTracker), nameof(ComplexHealthTracker.Restore))]
internal static class HealRate
{
    /// <summary>How much faster wounds mend on a medical bed.</summary>
    internal static float MedicalBedMultiplier => MedicalTunables.MedicalBedMultiplier;

    internal static bool FieldsResolved => OwnerF is not null;

    /// <summary>
    /// `Owner` is declared on the non-generic HealthTracker base.
    /// </summary>
    private static readonly FieldInfo OwnerF = AccessTools.Field(typeof(Ascent.Entities.HealthTracker), "Owner");

    // Hot path: runs on every Restore call.
    public static void Prefix(ComplexHealthTracker __instance, ref float value)
    {
        try
        {
            if (!MedicalBeds.AnyDesignated) return;
            if (value <= 0f) return;
            if (OwnerF is null) return;
            if (OwnerF.GetValue(__instance) is not Agent agent) return;
            if (!MedicalBeds.IsOnMedicalBed(agent)) return;

            value = value * MedicalBedMultiplier;
        }
        catch (Exception e)
        {
            MedicalMod.LogOnce("healrate-prefix", $"[healrate] disabled for this session: {e.Message}");
        }
    }
}
