/*
 * Changes the game's injury-tending task, but only for tasks passed through Mark, which records
 * them in a weak table. When a marked task initializes, its active injury list is replaced by the
 * untreated bleeding injuries, heaviest bleed first. When a marked task gathers medicine, its
 * toils are replaced by a haul from the tender's own inventory. The two counters tally marks and
 * replaced gathers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Ascent.AI;
using Ascent.Entities;
using RenriMex.NativeKit;

namespace AshMedical
{
    // Marked tends treat bleeding injuries first, using only medicine the tender already carries.
    internal static class BleedFirst
    {
        internal static long Started;          // marked tends, for the probe
        internal static long StockpileSkipped; // stockpile walks replaced by carried medicine

        /// <summary>
        /// Returns the same task, so a caller can mark inline. A null task is neither stored nor
        /// counted.
        /// </summary>
        internal static TaskTendInjuries Mark(TaskTendInjuries t)
        {
            // AddOrUpdate makes marking a task twice harmless, though Started counts both calls.
            if (t != null) { Marked.AddOrUpdate(t, null); Started++; }
            return t;
        }

        internal static bool IsMarked(TaskTendInjuries t) => t != null && Marked.TryGetValue(t, out _);

        private static readonly ConditionalWeakTable<TaskTendInjuries, object> Marked = new();

        private static readonly FieldInfo ActiveInjuries = typeof(TaskTendInjuries)
            .GetField("activeInjuries", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PatientHealth = typeof(TaskTendInjuries)
            .GetField("patientHealth", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo TaskAgent = typeof(Task)
            .GetField("Agent", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo HaulCarried = typeof(TaskTendInjuries)
            .GetMethod("HaulBestInventoryMedicine", BindingFlags.Instance | BindingFlags.NonPublic,
                       null, new Type[] { typeof(int) }, null);

        // 1) Bleed-only task while bleeding, else the game's original pick.
        [GamePatch(typeof(TaskTendInjuries), "Initialize")]
        internal static class OnlyBleeding
        {
            public static void Postfix(TaskTendInjuries __instance)
            {
                try
                {
                    if (!IsMarked(__instance) || ActiveInjuries == null) return;
                    if (PatientHealth?.GetValue(__instance) is not ComplexHealthTracker c) return;
                    // Open, bleeding, untreated — else leave the task exactly as the game picked it.
                    var bleeding = c.AllInjuries
                        .Where(i => !i.IsTreated && i.BleedRate > 0f)
                        .OrderByDescending(i => i.BleedRate);
                    // The stored query is lazy, so each time the game enumerates it the patient's
                    // injuries are filtered and sorted again. When no injury is bleeding, the
                    // game's own list stays.
                    if (bleeding.Any()) ActiveInjuries.SetValue(__instance, bleeding);
                }
                catch (System.Exception) { } // leave the game's task exactly as it was
            }
        }

        // 2) A marked tend skips the stockpile walk and hauls medicine from the tender's own inventory instead.
        [GamePatch(typeof(TaskTendInjuries), "GatherMedicine", new System.Type[] { typeof(int) })]
        internal static class NoStockpileWalk
        {
            public static void Postfix(TaskTendInjuries __instance, int medicineRequired,
                ref IEnumerable<Toil> __result)
            {
                if (IsMarked(__instance))
                {
                    // Counted on every marked gather, whether or not the tender carries any
                    // medicine.
                    StockpileSkipped++;
                    __result = CarriedOnly(__instance, medicineRequired);
                }
            }

            // Never yields a toil; its only effect is the haul call. That call runs when the game
            // first enumerates the sequence, not when the postfix assigns it. Every early exit,
            // and any exception, leaves the task with no gather toils.
            private static IEnumerable<Toil> CarriedOnly(TaskTendInjuries t, int required)
            {
                try
                {
                    var agent = TaskAgent?.GetValue(t) as Agent;
                    // hands already full of medicine: the game's carrier path
                    if (agent?.Haul?.HauledItem != null && agent.Haul.HauledItem.IsMedicine) yield break;
                    if (required <= 0) yield break;
                    if (agent?.Inventory == null) yield break;
                    if (!agent.Inventory.StoredItems.Any(i => i.IsMedicine && i.StackCount > 0)) yield break;
                    HaulCarried?.Invoke(t, new object[] { required });
                }
                catch { }
            }
        }
    }
}
