/*
 * Before Restore runs, multiplies positive recovery by the heal multiplier of the medical-bed tier
 * under the owner. Owner is read by reflection. Any missing piece leaves the value unchanged, and
 * any exception is logged once.
 */
using System;
using System.Reflection;
using RenriMex.NativeKit;
using Ascent.Entities;
using HarmonyLib;

namespace AshMedical
{
    // Healing is faster while the pawn lies in a medical bed: positive recovery is scaled by the
    // multiplier of the bed tier under him.
    [GamePatch(typeof(ComplexHealthTracker), "Restore")]
    internal static class HealRate
    {
        internal static float MedicalBedMultiplier { get { return MedicalTunables.MedicalBedMultiplier; } }

        // HealthTracker.Owner is protected, hence the string.
        private static readonly FieldInfo OwnerF = AccessTools.Field(typeof(HealthTracker), "Owner");
        /// <summary>
        /// Reports whether the reflection lookup for Owner succeeded.
        /// </summary>
        internal static bool FieldsResolved { get { return OwnerF != null; } }

        public static void Prefix(ComplexHealthTracker __instance, ref float value)
        {
            try
            {
                if (!MedicalBeds.AnyDesignated) return; // no medical bed: leave the rates exactly as vanilla
                if (value <= 0f) return;    // only ever scale positive recovery
                if (OwnerF == null) return; // prefix is gameplay-critical: never raise
                Agent owner = OwnerF.GetValue(__instance) as Agent;
                if (owner == null) return;

                int tier = MedicalBeds.TierUnder(owner);
                // Tier 0 leaves the value unchanged. With a multiplier of 2, for instance, a value
                // of 0.5 becomes 1.
                if (tier == 0) return;

                value = value * BedTiers.HealMultiplier(tier);
            }
            catch (Exception e) { MedicalMod.LogOnce("healrate-prefix", "[healrate] disabled for this session: " + e.Message); }
        }
    }
}
