/*
 * Adds the surgical kit to the smithing bench's craftables once the game has initialized its decs,
 * and logs either the kit's treatment quality or why it was skipped.
 */
using System;
using System.Collections.Generic;
using RenriMex.NativeKit;
using Ascent.Entities;

namespace AshMedical
{
    // Registers the surgical kit in code as a craftable at the smithing bench.
    internal static class Content
    {
        const string Station = "SmithingBench";

        internal static void Apply()
        {
            try
            {
                var bench = Dec.Database<CraftingStationDec>.Get(Station);
                var kit = Dec.Database<ItemDec>.Get("AshMed_SurgicalKit");
                if (bench == null || kit == null) { MedicalMod.Log("[content] AshMed_SurgicalKit or the SmithingBench is missing: no kit recipe"); return; }

                // Creates the list when the bench has none, so the kit still gets added.
                var list = bench.Craftables ?? (bench.Craftables = new List<ItemDec>());
                // Repeated dec initialization adds the kit only once.
                if (list.Contains(kit)) return;

                list.Add(kit);
                MedicalMod.Log($"[content] AshMed_SurgicalKit on the {Station}, treatment quality {kit.TreatmentQuality}");
            }
            catch (Exception ex) { MedicalMod.Log("[content] the kit recipe failed: " + ex); }
        }

        // Runs after the game has initialized its decs.
        [GamePatch(typeof(Ascent.Engine.ArchitectUtility), "InitializeDecs")]
        internal static class Patch_InitializeDecs
        {
            static void Postfix() => Apply();
        }
    }
}
