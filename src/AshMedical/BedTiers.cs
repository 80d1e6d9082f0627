/*
 * Maps a built bed's fixture name to a tier and turns that tier into heal and quality numbers. A
 * null bed, a missing name or an unlisted name gives tier 0.
 */
using System;
using System.Collections.Generic;
using RenriMex.NativeKit;

namespace AshMedical
{
    // Medical bed tiers, keyed by the built fixture's DecName, with each tier's heal multiplier and quality factor.
    internal static class BedTiers
    {
        internal const string OperatingTableDec = "AshMed_OperatingTable";
        internal const int OperatingTable = 4;

        /// <summary>
        /// Ordinal comparison, so names must match exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, int> Tiers = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "FacMedBedCurved", 2 },
            { "FacMedBedMonitor", 3 },
            { OperatingTableDec, OperatingTable },
        };

        internal static bool IsTable(Ascent.Entities.Bed bed) => BuiltTier(bed) == OperatingTable;

        internal static int BuiltTier(Ascent.Entities.Bed bed) =>
            bed?.Dec?.DecName is string name && Tiers.TryGetValue(name, out int tier) ? tier : 0;

        /// <summary>
        /// Tier 0 and the operating table (4) both fall through to MedicalBedMultiplier.
        /// </summary>
        internal static float HealMultiplier(int tier) => tier switch
        {
            2 => MedicalTunables.Tier2HealMultiplier,
            3 => MedicalTunables.Tier3HealMultiplier,
            _ => MedicalTunables.MedicalBedMultiplier,
        };

        /// <summary>
        /// Every tier except 2 and 3, including 0 and the table, has a quality factor of 1.
        /// </summary>
        internal static float QualityFactor(int tier) => tier switch
        {
            2 => MedicalTunables.Tier2QualityFactor,
            3 => MedicalTunables.Tier3QualityFactor,
            _ => 1f,
        };
    }
}
