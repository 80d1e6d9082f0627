/*
 * Adds a fragment injury after some hits, and changes how injuries heal on a part that holds one.
 * The AddInjury postfix checks four things in order: the damage type is in Types, the amount is at
 * least MinDamage, the part has no fragment yet, and a one-in-three roll passes. It then appends a
 * fixed-size injury labelled Label. IsFragment recognises these by label prefix, and both Restore
 * patches depend on it. The Restore prefix snapshots every injury on parts that hold a fragment,
 * and the postfix compares against that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenriMex.NativeKit;
using Ascent.Entities;
using HarmonyLib;

namespace AshMedical
{
    // A bullet, piercing or blast wound of at least MinDamage may leave a fragment behind: a small extra
    // injury on the same body part, at most one per part.
    [GamePatch(typeof(ComplexHealthTracker), "AddInjury")]
    internal static class Fragments
    {
        internal const string Label = "Fragment";
        /// <summary>
        /// The roll returns when NextDouble() is at or above this value, so roughly one qualifying
        /// hit in three leaves a fragment.
        /// </summary>
        internal const float Chance = 0.33333334f;
        internal const float MinDamage = 3f;
        private const float Size = 2f;

        /// <summary>
        /// Stays null until a scan completes without throwing, then is reused for the rest of the
        /// session.
        /// </summary>
        private static HashSet<DamageTypeDec> _types;

        // Damage types that leave fragments, picked by name from the dec database once.
        internal static HashSet<DamageTypeDec> Types
        {
            get
            {
                if (_types != null) return _types;
                HashSet<DamageTypeDec> types = new HashSet<DamageTypeDec>();
                List<string> names = new List<string>();
                try
                {
                    foreach (DamageTypeDec dec in Dec.Database<DamageTypeDec>.List)
                    {
                        if (dec == null) continue;
                        names.Add(dec.DecName);
                        string name = dec.DecName.ToLowerInvariant();
                        // A case-insensitive substring test on the dec name, so any damage type
                        // whose name contains one of these fragments qualifies.
                        if (name.Contains("ballist") || name.Contains("bullet") || name.Contains("pierc") || name.Contains("shrapnel")
                            || name.Contains("gun") || name.Contains("projectile") || name.Contains("explos"))
                            types.Add(dec);
                    }
                }
                catch { return types; } // not cached: the next call tries again
                _types = types;
                // Lists every damage type name and the chosen ones, once per successful scan.
                MedicalMod.Log("[fragment] damage types: " + string.Join(", ", names) + "; leave fragments: " + string.Join(", ", types.Select(t => t.DecName)));
                return _types;
            }
        }

        internal static bool IsFragment(Injury inj)
        {
            // The test is case-sensitive and prefix-only, so any label that begins with Label
            // counts as a fragment.
            return inj?.ReportLabel != null && inj.ReportLabel.StartsWith(Label, StringComparison.Ordinal);
        }

        private static void Postfix(ComplexHealthTracker __instance, string bodyPart, Injury injury)
        {
            try
            {
                // A fragment never spawns another. A hit below 3 damage, for example 2.5, never
                // leaves one.
                if (injury == null || IsFragment(injury) || injury.Type == null || injury.Amount < MinDamage) return;
                if (!Types.Contains(injury.Type)) return;
                Human owner = OwnerF(__instance) as Human;
                if (owner == null || owner.Health == null || owner.IsDestroyed) return;

                List<Injury> injuries;
                // A part with no injury list yet, or one already holding a fragment, gets nothing.
                if (!__instance.Injuries.TryGetValue(bodyPart, out injuries) || injuries.Any(IsFragment)) return;
                if (_rng.NextDouble() >= Chance) return;
                BodyPartData part;
                if (!__instance.Props.Body.AllParts.TryGetValue(bodyPart, out part)) return;

                // The fragment is added straight to the part's list rather than through AddInjury,
                // so this postfix does not run for it. It has Amount 2 and shares the hit's damage
                // type.
                injuries.Add(new Injury(new DamageData { Amount = Size, Type = injury.Type, ReportLabel = Label }, part));
                MedicalMod.Log("[fragment] " + owner.ShortNameOrLabel + ": a fragment is left in the " + Surgery.PartName(bodyPart));
            }
            catch (Exception e) { MedicalMod.LogOnce("fragment-add", "[fragment] disabled this session: " + e.Message); }
        }

        private static readonly Random _rng = new Random();
        private static readonly AccessTools.FieldRef<HealthTracker, Entity> OwnerF = AccessTools.FieldRefAccess<HealthTracker, Entity>("Owner");
    }

    // A fragment does not heal on its own, and the other injuries on its body part heal at half pace.
    [GamePatch(typeof(ComplexHealthTracker), "Restore")]
    internal static class Patch_FragmentHealing
    {
        // Remember every injury on each part that holds a fragment, with its amount before healing.
        private static void Prefix(ComplexHealthTracker __instance, out List<(string, Injury, float)> __state)
        {
            // A null state tells the postfix that no part held a fragment and nothing needs
            // restoring.
            __state = null;
            try
            {
                foreach (KeyValuePair<string, List<Injury>> part in __instance.Injuries)
                {
                    List<Injury> injuries = part.Value;
                    if (injuries == null) continue;
                    bool hasFragment = false;
                    for (int i = 0; i < injuries.Count; i++)
                    {
                        if (Fragments.IsFragment(injuries[i])) { hasFragment = true; break; }
                    }
                    if (!hasFragment) continue;
                    if (__state == null) __state = new List<(string, Injury, float)>();
                    // Every injury on the part is recorded, including the fragment, along with its
                    // amount before Restore changes it.
                    foreach (Injury inj in injuries)
                        __state.Add((part.Key, inj, inj.Amount));
                }
            }
            catch { __state = null; }
        }

        private static void Postfix(ComplexHealthTracker __instance, List<(string, Injury, float)> __state)
        {
            if (__state == null) return;
            try
            {
                foreach (var entry in __state)
                {
                    string partName = entry.Item1;
                    Injury inj = entry.Item2;
                    float before = entry.Item3;
                    BodyPartData part;
                    if (!__instance.Props.Body.AllParts.TryGetValue(partName, out part)) continue;

                    List<Injury> injuries;
                    __instance.Injuries.TryGetValue(partName, out injuries);
                    // Presence is checked by reference in the part's current list after healing.
                    bool present = injuries != null && injuries.Contains(inj);
                    // A fragment is restored to its snapshot size, for example back to 2 after
                    // healing took it to 1.4. Any other injury keeps half its healing: 10 healed
                    // to 6 becomes 10 − 4 × 0.5 = 8. An injury that healed away entirely is not
                    // brought back.
                    if (Fragments.IsFragment(inj))
                    {
                        // healed away: put it back, at its old size
                        if (!present)
                        {
                            // If the part's list no longer exists, the fragment cannot be put back
                            // and is dropped.
                            injuries?.Add(inj);
                            present = injuries != null;
                        }
                        if (present && inj.Amount != before) inj.SetAmount(before, part);
                    }
                    else if (present && inj.Amount < before)
                        inj.SetAmount(before - (before - inj.Amount) * 0.5f, part);
                }
            }
            catch (Exception e) { MedicalMod.LogOnce("fragment-heal", "[fragment] healing rule disabled this session: " + e.Message); }
        }

        private static readonly AccessTools.FieldRef<HealthTracker, Entity> OwnerF = AccessTools.FieldRefAccess<HealthTracker, Entity>("Owner");
    }
}
