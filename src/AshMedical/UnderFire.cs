/*
 * The mod links lazily to a combat core's service, found in a dictionary stored in AppDomain data.
 * It reads the core's "seen" and "sheltering" predicates and registers Decide with the core. When
 * the core asks about a pawn, Decide hands a free, sheltering medic a tend for the most urgent
 * reachable bleeder that no known enemy sees. Tick, called repeatedly, retries the link. Each
 * sweep it finds the nearest suitable medic for the first such bleeder and makes her re-decide.
 * The counters tally answers, nudges and seen checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenriMex.NativeKit;
using AshMedical.Native;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshMedical
{
	/// <summary>
	/// A medic sheltering from a fight can still answer a bleed-out that no known enemy can
	/// see. This links to the combat core's published surface (SeenByKnownEnemy, Sheltering,
	/// Register) and registers a behaviour that hands a sheltering medic the tend. Without
	/// the core, nothing changes.
	/// </summary>
	internal static class UnderFire
	{
		/// <summary>
		/// This key reads the capabilities dictionary that mods share through AppDomain data;
		/// SurfaceKey selects the core's entry in it.
		/// </summary>
		private const string CapabilitiesKey = "renrimex.native.capabilities";
		private const string SurfaceKey      = "renrimex.combat/core@1";

		/// <summary>
		/// The id this mod's behaviour is registered under.
		/// </summary>
		internal const string BehaviourId = "medical.bleedout_from_shelter";

		/// <summary>
		/// Set once an attempt ends conclusively: linked, predicates missing, or an exception.
		/// Earlier returns leave it false, so the next Tick tries again.
		/// </summary>
		private static bool _linked;
		/// <summary>
		/// True only when Register accepted the behaviour.
		/// </summary>
		private static bool _registered;

		/// <summary>
		/// The core's <c>SeenByKnownEnemy</c>.
		/// </summary>
		private static Func<object, bool> _seen;

		/// <summary>
		/// The core's <c>Sheltering</c>.
		/// </summary>
		private static Func<object, bool> _sheltering;

		// ── counters ──
		internal static long Answered;
		/// <summary>
		/// Nudged also caps the nudge log at the first 100 entries.
		/// </summary>
		internal static long Nudged;
		/// <summary>
		/// HeldSeen counts every seen check from both Decide and Tick, not distinct patients.
		/// </summary>
		internal static long HeldSeen;

		private static void TryLink()
		{
			if (_linked) return;
			try
			{
				if (AppDomain.CurrentDomain.GetData(CapabilitiesKey)
						is not System.Collections.Generic.Dictionary<string, Func<object>> caps) return;
				Func<object> get;
				// The dictionary is shared between mods in the AppDomain, so the lookup locks on
				// it.
				lock (caps) caps.TryGetValue(SurfaceKey, out get);
				if (get?.Invoke() is not System.Collections.Generic.Dictionary<string, object> surface) return;

				_seen = surface.TryGetValue("SeenByKnownEnemy", out var seen)
					? seen as Func<object, bool> : null;
				_sheltering = surface.TryGetValue("Sheltering", out var sheltering)
					? sheltering as Func<object, bool> : null;

				// An older core without either answer: bleed-out under fire stays off.
				if (_seen == null || _sheltering == null)
				{
					MedicalMod.LogOnce("underfire-old-core",
						"[underfire] Combat Core has no SeenByKnownEnemy/Sheltering (an older core) — bleed-out under fire off");
					_linked = true; return;
				}

				_linked = true; // link once, whatever the answer
				// Without a Register entry of this exact delegate type, nothing is registered.
				// Tick still uses the two predicates.
				if (surface.TryGetValue("Register", out var r) && r is Func<System.Collections.Generic.Dictionary<string, object>, string> reg)
				{
					string err = reg(new System.Collections.Generic.Dictionary<string, object>
					{
						["id"]       = BehaviourId,
						["owner"]    = "renrimex.medical",
						["anchor"]   = "civil",
						["priority"] = 99,
						["sides"]    = "colony",
						["decide"]   = (Func<object, object>)Decide,
					});
					// A null error string means the core accepted the behaviour.
					_registered = err == null;
					MedicalMod.Log(_registered
						? "[underfire] linked to Combat Core: a sheltering medic answers a bleed-out the enemy can't see (civil 99)"
						: "[underfire] Combat Core refused the behaviour: " + err);
				}
			}
			catch (Exception e)
			{
				MedicalMod.LogOnce("underfire-link", "[underfire] link failed: " + e.Message);
				// A failed link is not retried.
				_linked = true;
			}
		}

		/// <summary>
		/// Whether no known enemy sees this patient. Without the core, or when it fails,
		/// the patient counts as unseen.
		/// </summary>
		internal static bool Unseen(Agent patient)
		{
			// Until a link succeeds, every patient counts as unseen.
			if (_seen == null) return true;
			try
			{
				bool seen = _seen(patient);
				if (seen) HeldSeen++;
				return !seen;
			}
			catch { return true; }
		}

		/// <summary>
		/// Whether the core says this body is sheltering. A core that isn't there or
		/// fails answers false.
		/// </summary>
		private static bool Sheltering(Agent a)
		{
			// With no core, this is always false, so Decide never answers. Tick still nudges,
			// because every patient counts as unseen.
			try { return _sheltering != null && _sheltering(a); }
			catch { return false; }
		}

		/// <summary>
		/// May this medic START a fresh tend herself: one of the player's, neither dead nor
		/// downed, not drafted, not in a mental state, not already tending, and willing to
		/// doctor at all.
		/// </summary>
		private static bool MayAnswer(Human m)
		{
			if (m == null || m.Faction != FactionDecOf.Player || m.IsDeadOrDowned) return false;
			if (m.Combat?.IsDrafted == true || m.Mental?.InMentalState == true
				|| m.ActiveTask is TaskTendInjuries) return false;
			// The final test is a positive result from Doctor.Priority for this medic.
			return Doctor.Priority(m, 1) > 0;
		}

		/// <summary>
		/// The most urgent bleeder a medic may take: not herself, not claimed, accepting
		/// her, reachable, and unseen by any known enemy.
		/// </summary>
		private static Human PatientFor(Human medic)
		{
			var map = medic.Map;
			if (map == null) return null;
			var claimed = AutoTend.ClaimedPatients(map);
			// Bleeders are sorted by time left, shortest first, so the first one that passes every
			// check is the most urgent.
			foreach (var (p, _) in EmergencyTend.Bleeders(map).OrderBy(b => EmergencyTend.TimeLeft(b.Tracker)))
			{
				if (p == medic || claimed.Contains(p)) continue;
				if (!Doctor.WillAcceptTreatment(p, medic)) continue;
				if (!Doctor.CanReach(medic, p)) continue;
				// Unseen is checked last because it calls into the core and bumps HeldSeen.
				if (Unseen(p)) return p;
			}
			return null;
		}

		/// <summary>
		/// The answer this mod gives when the core asks about a pawn: a tend for a sheltering
		/// medic, or null.
		/// </summary>
		internal static object Decide(object pawn)
		{
			try
			{
				if (!MedicalTunables.AutoTreatEnabled) return null;
				// Only a Human who may answer and is sheltering gets a task.
				if (pawn is not Human m || !MayAnswer(m) || !Sheltering(m)) return null;
				var patient = PatientFor(m);
				if (patient == null) return null;
				Answered++;
				MedicalMod.Log($"[underfire] {m.ShortNameOrLabel} leaves cover → bleed-out {patient.ShortNameOrLabel} (no known enemy sees them)");
				// The new tend task goes through BleedFirst.Mark before it is returned to the
				// core.
				return BleedFirst.Mark(new TaskTendInjuries(m, patient));
			}
			catch (Exception e)
			{
				MedicalMod.LogOnce("underfire-decide", "[underfire] decide failed: " + e.Message);
				return null;
			}
		}

		// When each medic was last nudged.
		private static readonly Dictionary<Agent, double> _nudgedAt = new();

		/// <summary>
		/// For the most urgent unclaimed bleeder no known enemy sees, make the nearest free
		/// medic who can reach it re-decide now. One nudge per sweep, and a medic is nudged
		/// at most every ten seconds.
		/// </summary>
		internal static void Tick()
		{
			// This runs on every tick; it is a no-op once linked.
			TryLink();
			if (!MedicalTunables.AutoTreatEnabled) return;
			var map = World.Active?.ActiveMap;
			if (map == null) return;
			var bleeders = EmergencyTend.Bleeders(map);
			if (bleeders.Count == 0) return;

			var claimed = AutoTend.ClaimedPatients(map);
			// The cooldown runs on the game clock, so it pauses with the game, unlike the surgery
			// sounds' real-time clock.
			double now = World.Active.Time.CurrentTime.TotalSeconds;

			foreach (var (p, t) in bleeders.OrderBy(b => EmergencyTend.TimeLeft(b.Tracker)))
			{
				// One already being answered: never two.
				if (claimed.Contains(p)) continue;
				// A seen bleeder is skipped here, but a later, less urgent one may still get a
				// medic.
				if (!Unseen(p)) continue;

				Human nudge = null;
				float nudgeD = float.MaxValue;
				foreach (var c in map.GetSpawnedEntities<Human>())
				{
					if (c == p || !MayAnswer(c)) continue;
					var ct = c.ActiveTask;
					// A busy medic only out of a task that can be interrupted, or out of cover.
					if (ct != null && !ct.IsInterruptible && !Sheltering(c)) continue;
					// A medic nudged less than 10 game seconds ago is passed over.
					if (_nudgedAt.TryGetValue(c, out double nt) && now - nt < 10) continue;
					if (!Doctor.WillAcceptTreatment(p, c)) continue;

					// Only a medic who can reach the body.
					if (!Doctor.CanReach(c, p)) continue;
					// Squared distance keeps the same nearest-medic ordering without a square
					// root.
					float d = c.PositionWorld.DistanceSquaredTo(p.PositionWorld);
					if (d < nudgeD) { nudgeD = d; nudge = c; }
				}
				// When no medic qualifies, the sweep moves on to the next bleeder.
				if (nudge == null) continue;

				_nudgedAt[nudge] = now;
				Nudged++;
				if (Nudged <= 100)
					MedicalMod.Log($"[underfire] nudge: {nudge.ShortNameOrLabel} ({nudge.ActiveTask?.GetType().Name ?? "idle"}) re-decides now for bleed-out {p.ShortNameOrLabel} ({EmergencyTend.TimeLeft(t):0}s left)");
				try { nudge.RefreshActiveTask(); }
			catch (Exception e) { MedicalMod.LogOnce("underfire-nudge", "[underfire] nudge failed: " + e.Message); }
				// Returning after the first nudge keeps it to one nudge per sweep.
				return;
			}
		}
	}
}
