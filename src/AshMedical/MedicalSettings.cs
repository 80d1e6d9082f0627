/*
 * Declares the settings with the host and copies their values into MedicalTunables. Every toggle
 * and slider registers Apply as its change callback, and Apply rewrites all eight tunables from
 * the current values. Declare ends with one explicit Apply, so the tunables match the stored
 * settings before any change is made.
 */
using RenriMex.NativeKit;

namespace AshMedical
{
    // ESC ▸ MOD SETTINGS (NativeKit): the medical features' settings, pushed into
    // MedicalTunables on every change.
    internal static class MedicalSettings
    {
        /// <summary>
        /// Handles returned by the host. Apply reads their current values each time it runs.
        /// </summary>
        private static ISetting _autoTreat, _restRatio, _bleedoutSecs, _bleedRate, _bedMult,
            _carry, _tier2Mult, _tier3Mult;

        public static void Declare(IModHost host)
        {
            _autoTreat = host.AddToggle("auto_treat", "Auto-treat wounds", true,
                "Assigned medics automatically treat the wounded (bleeding first), and a colonist bleeding out pulls " +
                "a medic off other work. Turn this off for fully manual, right-click treatment — medical beds still " +
                "heal faster and the alerts still fire.", Apply);
            // For a slider the arguments are key, label, minimum, maximum and default; the default
            // of 0.5 matches MedicalTunables.RestHealthRatio.
            _restRatio = host.AddSlider("rest_ratio", "Go-to-bed health threshold", 0.1, 0.9, 0.5, false,
                "How hurt a colonist must be (as a fraction of full health) before they walk to a medical bed on " +
                "their own. Higher = they lie down for lighter wounds. Bleeding always counts.", Apply);
            _bleedoutSecs = host.AddSlider("emergency_bleedout_secs", "Bleedout emergency window (game-seconds)", 600, 7200, 3600, true,
                "How close to bleeding out a colonist must be before a medic drops everything to treat them, even at " +
                "low Doctor priority. Lower = medics only scramble for near-death bleeds.", Apply);
            _bleedRate = host.AddSlider("emergency_bleed_rate", "Bleedout emergency bleed rate", 0.05, 1.0, 0.2, false,
                "…or a medic drops everything when the bleed is at least this fast, regardless of blood left.", Apply);
            _bedMult = host.AddSlider("bed_heal_mult", "Medical bed heal multiplier", 1, 5, 2, false,
                "How much faster wounds mend while a colonist rests in a medical bed. Stacks with treatment.", Apply);
            _carry = host.AddToggle("carry_downed", "Carry the downed to a bed", true,
                "An idle medic picks up a downed colonist and carries them to a free medical bed (or any free colonist bed), " +
                "then treats them there. Someone bleeding badly is bandaged where they lie first. Off: the downed " +
                "are treated where they fell.", Apply);
            _tier2Mult = host.AddSlider("tier2_heal_mult", "Tier 2 medical bed heal multiplier", 1, 6, 2.5, false,
                "The same, in a tier 2 bed built for treatment (the Remnant's curved medical bed).", Apply);
            _tier3Mult = host.AddSlider("tier3_heal_mult", "Tier 3 medical bed heal multiplier", 1, 8, 3, false,
                "The same, in a tier 3 bed built for treatment (the Remnant's monitor bed).", Apply);
            // Pushes the values loaded at declaration into the tunables without waiting for a
            // change.
            Apply();
        }

        private static void Apply()
        {
            // Each handle is null-checked, so Apply writes nothing for a setting that has not been
            // declared yet.
            if (_autoTreat != null) MedicalTunables.AutoTreatEnabled = _autoTreat.Bool;
            // Number is a double. It is narrowed to float for the float tunables, while the
            // bleedout window stays a double.
            if (_restRatio != null) MedicalTunables.RestHealthRatio = (float)_restRatio.Number;
            if (_bleedoutSecs != null) MedicalTunables.EmergencyBleedoutSeconds = _bleedoutSecs.Number;
            if (_bleedRate != null) MedicalTunables.EmergencyBleedRate = (float)_bleedRate.Number;
            if (_bedMult != null) MedicalTunables.MedicalBedMultiplier = (float)_bedMult.Number;
            if (_carry != null) MedicalTunables.CarryEnabled = _carry.Bool;
            if (_tier2Mult != null) MedicalTunables.Tier2HealMultiplier = (float)_tier2Mult.Number;
            if (_tier3Mult != null) MedicalTunables.Tier3HealMultiplier = (float)_tier3Mult.Number;
        }
    }
}
