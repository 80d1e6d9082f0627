/*
 * Static balance values that the features read directly. The eight exposed through the settings
 * have the same defaults as their sliders and toggles, so behavior is identical until a setting
 * changes.
 */
namespace AshMedical
{
    // The medical balance values; the settings overwrite the ones they expose.
    internal static class MedicalTunables
    {
        public static bool AutoTreatEnabled = true;
        public static float RestHealthRatio = 0.5f;
        public static double EmergencyBleedoutSeconds = 3600d;
        public static float EmergencyBleedRate = 0.2f;
        /// <summary>
        /// From here on, except CarryEnabled and the two tier heal multipliers, no setting writes
        /// these values, so they keep their defaults.
        /// </summary>
        public static float TendSpeedPerSkillLevel = 0.15f;
        public static float MedicalBedMultiplier = 2f;
        public static bool CarryEnabled = true;
        public static float Tier2HealMultiplier = 2.5f;
        public static float Tier3HealMultiplier = 3f;
        public static float Tier2QualityFactor = 1.1f;
        public static float Tier3QualityFactor = 1.2f;
        public static float Tier2SurgeryBonus = 0.1f;
        public static float Tier3SurgeryBonus = 0.2f;
        public static float TriageWorkFraction = 0.25f;
        public static float TriageQuality = 0.6f;
        public static float FieldQuality = 0.75f;
    }
}
