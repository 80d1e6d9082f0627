/*
 * Starts the mod from the Dec loader: PostLoad calls Start only once HarmonyHome.Ensure returns
 * true, and reports any exception through HarmonyHome.Report.
 */
namespace AshMedical.Native
{
    using System;
    using System.Runtime.CompilerServices;
    using RenriMex.NativeKit;
    using Dec;

    public class Bootstrap : Dec
    {
        public override void PostLoad(Action<string> reporter)
        {
            try
            {
                // Start only once Harmony is available beside the assembly.
                if (HarmonyHome.Ensure("Under the Knife", "ashmedical.log")) Start();
            }
            catch (Exception ex) { HarmonyHome.Report("Under the Knife", "ashmedical.log", "could not start: " + ex); }
        }

        /// <summary>
        /// Not inlined, so MedicalMod's code is compiled only after Ensure succeeds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start()
        {
            MedicalMod.ApplyAll("game mod loader");
        }
    }
}
