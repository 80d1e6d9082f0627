/*
 * The loader finds this class as a Dec and runs its PostLoad. That makes sure the Harmony home
 * exists, then applies all of the mod's patches, and any exception is reported to the mod's log.
 */
using System;
using System.Runtime.CompilerServices;
using AshMedical;
using AshMedical.Native;

namespace AshMedical.Native
{
	/// <summary>
	/// First-PostLoad entry: brings up the Harmony home and applies the mod's patches;
	/// a failure to start is reported to the mod's log.
	/// </summary>
	public class Bootstrap : Dec.Dec
	{
		public override void PostLoad(Action<string> reporter)
		{
			try
			{
				if (!RenriMex.NativeKit.HarmonyHome.Ensure("Under the Knife", "ashmedical.log")) return;
				Start();
			}
			catch (Exception e)
			{
				RenriMex.NativeKit.HarmonyHome.Report("Under the Knife", "ashmedical.log", "could not start: " + e);
			}
		}

		/// <summary>
		/// Because Start is not inlined, the JIT compiles the MedicalMod call separately, so a load
		/// failure there surfaces inside the try.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void Start() => MedicalMod.ApplyAll("game mod loader");
	}
}
