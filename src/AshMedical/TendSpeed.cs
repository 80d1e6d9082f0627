/*
 * Medical work is scaled by skill and place. A prefix saves the tend toil's progress before
 * DoWork. The postfix then adds extra progress from the medic's skill multiplier, and for a
 * triaged wound divides by the triage work fraction. Around CompleteWork, a quality factor chosen
 * by bed tier, triage or field is stored in the thread-static Pending. The Injury.Treat prefix
 * multiplies that into the quality, and the factor is cleared once CompleteWork returns.
 */
using System;
using System.Reflection;
using RenriMex.NativeKit;
using AshMedical.Native;
using Ascent.AI;
using Ascent.Entities;
using HarmonyLib;

namespace AshMedical
{
	/// <summary>
	/// Medical skill speeds tending: what a DoWork adds to the toil's progress is scaled by
	/// the medic's multiplier, and a triaged wound needs only a fraction of the work. An open
	/// operation keeps its own pace.
	/// </summary>
	[GamePatch(typeof(ToilTend), "DoWork")]
	internal static class TendSpeed
	{
	/// <summary>
	/// This reads Toil's private Agent by reflection; a null result gives a multiplier of 1.
	/// </summary>
	private static readonly FieldInfo ToilAgent =
		typeof(Toil).GetField("Agent", BindingFlags.Instance | BindingFlags.NonPublic);

		internal static float Multiplier(Agent a)
		{
			if (a is not Human h || h.Skills == null) return 1f;
			int lvl = h.Skills.GetLevel(SkillDecOf.Medical);
			// A negative level counts as zero. For example, 0.05 per level at level 10 gives 1.5.
			return 1f + MedicalTunables.TendSpeedPerSkillLevel * (lvl < 0 ? 0 : lvl);
		}

		/// <summary>
		/// __state carries the pre-DoWork progress to the postfix.
		/// </summary>
		public static void Prefix(ToilTend __instance, out float __state)
			=> __state = __instance.Progress;

		public static void Postfix(ToilTend __instance, float __state, bool __result)
		{
			try
			{
				if (__result) return; // finished — nothing carries over
				// An open operation keeps its own pace.
				if (Surgery.IsOpen(SurgeryTools.InjuryF(__instance))) return;
				float gained = __instance.Progress - __state;
				if (gained <= 0f) return;
				float m = Multiplier(ToilAgent?.GetValue(__instance) as Agent);
				// A triaged wound needs only part of the work.
				if (MedicalTunables.AutoTreatEnabled && Triage.IsTriage(__instance))
					m /= Math.Max(0.05f, MedicalTunables.TriageWorkFraction);
				// Only the excess over the game's own gain is added, so the total is gained × m.
				// For example, gained 2 with m 3 adds 4. An m of 1 or less leaves the base pace
				// and never slows work.
				if (m > 1f)
					__instance.Progress += gained * (m - 1f);
			}
			catch { /* a missing skill / tracker leaves the base pace */ }
		}
	}

	/// <summary>
	/// Quality of a tend by where it happens: a bedded patient gets the bed tier's quality,
	/// a triaged wound the triage quality, anything else the field quality. While
	/// ToilTend.CompleteWork runs, the quality Injury.Treat is given is scaled by it.
	/// </summary>
	internal static class Triage
	{
		// The toil's private fields, looked up once.
		private static readonly FieldInfo PatientF =
			typeof(ToilTend).GetField("patient", BindingFlags.Instance | BindingFlags.NonPublic);
		/// <summary>
		/// This is a separate reflection lookup from SurgeryTools.InjuryF; both read the same
		/// private field.
		/// </summary>
		private static readonly FieldInfo InjuryF =
			typeof(ToilTend).GetField("injury", BindingFlags.Instance | BindingFlags.NonPublic);

		/// <summary>
		/// Set by the prefix while CompleteWork runs; read by the Treat patch, which
		/// CompleteWork calls synchronously.
		/// </summary>
		[ThreadStatic] internal static float Pending;

		internal static Entity PatientOf(ToilTend t)
		{
			// Any reflection failure, or a value that isn't an Entity, reads as no patient.
			try { return PatientF?.GetValue(t) as Entity; } catch { return null; }
		}

		internal static Injury InjuryOf(ToilTend t)
		{
			try { return InjuryF?.GetValue(t) as Injury; } catch { return null; }
		}

		/// <summary>
		/// Whether this patient lies on a bed of any tier.
		/// </summary>
		private static bool InBed(Entity patient)
			=> BedTier(patient) > 0;

		private static int BedTier(Entity patient)
		{
			// A non-human patient, or any lookup failure, counts as not bedded.
			try { return patient is Human h ? MedicalBeds.TierUnder(h) : 0; }
			catch { return 0; }
		}

		internal static bool IsTriage(ToilTend t)
		{
			var patient = PatientOf(t) as Agent;
			var injury = InjuryOf(t);
			if (patient is null || injury is null) return false;
			// A patient with no Health component counts as not downed, so she is never triage.
			bool downed = patient.Health?.IsDowned ?? false;
			// A downed patient with a live bleed, not on a bed.
			return downed && injury.BleedRate > 0f && !InBed(patient);
		}

		internal static float QualityFactor(ToilTend t)
		{
			var patient = PatientOf(t);
			// No patient: the game's own quality.
			if (patient is null) return 1f;
			// A BEDDED patient is a hospital job at every severity — the tier's own
			// quality.
			int tier = BedTier(patient);
			// A bed tier outranks triage, even for a downed bleeder.
			if (tier > 0)
				return BedTiers.QualityFactor(tier);
			return IsTriage(t) ? MedicalTunables.TriageQuality : MedicalTunables.FieldQuality;
		}
	}

	[GamePatch(typeof(ToilTend), "CompleteWork")]
	internal static class TriageComplete
	{
		public static void Prefix(ToilTend __instance)
		{
			// A Pending of 0 is the "no scaling" value; it is used when auto-treat is off or when
			// choosing the factor fails.
			try { Triage.Pending = MedicalTunables.AutoTreatEnabled ? Triage.QualityFactor(__instance) : 0f; }
			catch { Triage.Pending = 0f; }
		}

		/// <summary>
		/// Clearing it means a Treat call outside CompleteWork is never scaled.
		/// </summary>
		public static void Postfix() => Triage.Pending = 0f;
	}

	[GamePatch(typeof(Injury), "Treat")]
	internal static class TreatQuality
	{
		public static void Prefix(ref float quality)
		{
			float f = Triage.Pending;
			// A factor of 1 would change nothing, so it is skipped. For example, quality 0.8 with
			// factor 0.5 becomes 0.4.
			if (f > 0f && f != 1f) quality *= f;
		}
	}
}
