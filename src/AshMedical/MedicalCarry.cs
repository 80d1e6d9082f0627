/*
 * Chooses a downed player colonist and a bed for an idle player medic, then hands the carry to
 * CarryCore. TryDispatch wraps Dispatch, which checks the medic, walks Candidates nearest first
 * and asks BedFor for each one. The first patient who gets a bed and an accepted job wins, and
 * that job's Move becomes the medic's task. Every failure, whether at dispatch or through the
 * job's abort callback, goes through Later into the shared retry table, and Placed clears it. Both
 * static tables are keyed by Agent, and only Clear empties them when the world is dropped.
 */
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;

namespace AshMedical
{
    // A medic carries a downed colonist to a free bed. The carry itself lives
    // in RenriMex.NativeKit.CarryCore; this file picks the patient and the bed.
    internal static class MedicalCarry
    {
        // A man nobody could carry is not re-asked for a while.
        private const double RetryGameSeconds = 900;

        /// <summary>
        /// Game time in seconds before which a patient is skipped without a word. Later sets it to
        /// now + 900, so a man refused at 1000 is not looked at again until 1900. Only Placed
        /// removes an entry early.
        /// </summary>
        private static readonly Dictionary<Agent, double> _retryAt = new Dictionary<Agent, double>();

        // The last reason logged per downed man, so it is shown once per change.
        private static readonly Dictionary<Agent, string> _why = new Dictionary<Agent, string>();

        // The world being dropped: no carrier, no patient.
        public static void Clear()
        {
            _retryAt.Clear();
            _why.Clear();
            CarryCore.Clear();
        }

        /// <summary>
        /// The only entry point. It returns true with move set to the carry's Move task. Any
        /// exception is logged once under a fixed key and reported as no carry.
        /// </summary>
        internal static bool TryDispatch(Human medic, out Ascent.AI.Task move)
        {
            move = null;
            try { return Dispatch(medic, out move); }
            catch (System.Exception ex)
            {
                MedicalMod.LogOnce("carry-dispatch", "[carry] dispatch failed: " + ex);
                return false;
            }
        }

        private static bool Dispatch(Human medic, out Ascent.AI.Task move)
        {
            move = null;
            // Each gate returns false, which leaves the medic free for other work. A null Combat,
            // Health or Mental tracker counts as passing that gate.
            if (!MedicalTunables.CarryEnabled) { MedicalMod.LogOnce("carry-off", "[carry] off in the settings"); return false; }
            if (medic?.Map == null) return false;
            if (medic.Faction != FactionDecOf.Player) return false;
            // A drafted medic keeps his draft: he is the formation's, not idle.
            if (medic.Combat?.IsDrafted ?? false) return false;
            if (medic.Health?.IsDowned ?? false) return false;
            if (medic.Mental?.InMentalState ?? false) return false;
            // Cargo already in hand, by any mod.
            if (CarryCore.IsHeldByAnyMod(medic)) return false;

            // Read once per pass, so the retry comparisons and any new retry times all share one
            // clock value.
            double now = CarryCore.NowSeconds();
            // Never the same man another medic is already on.
            HashSet<Agent> claimed = AutoTend.ClaimedPatients(medic.Map);

            // A patient who fails here gets a retry time, so later passes skip him and reach the
            // next man in the list.
            foreach (Human patient in Candidates(medic, claimed, now))
            {
                Bed bed = BedFor(medic, patient);
                if (bed == null) { Later(patient, now, "no free bed to carry them to"); continue; }

                // Non-null only for a man already lying in a bed. Candidates lets such a man
                // through only when Surgery wants him on a table. His old bed reservation is
                // dropped only after CarryCore has accepted the job.
                Bed leaving = MedicalBedSleep.BedUnder(patient);
                CarryJob job = CarryCore.Start(medic, patient, bed.PositionWorld.ToMapSpace(), false, null, j =>
                {
                    j.StillValid = StillValid;
                    j.OnPlaced = Placed;
                    // Only a man lifted off the floor gets the lift clip.
                    if (leaving == null) LiftClip.Prepare(j, medic, patient);
                    // The abort callback reads the clock again, so the retry counts from the
                    // moment of the abort, not from dispatch.
                    j.OnAborted = (jj, why) => Later(jj.Body, CarryCore.NowSeconds(), why);
                }, false);
                if (job == null) { Later(patient, now, "the carry was refused"); continue; }
                // Kept on the job so that Placed can reserve this exact bed for the patient.
                job.ClaimedBed = bed;

                // The bed he is taken out of no longer holds him.
                try { if (leaving != null) ReservationManager.CleanReservationForAgent(leaving, patient); }
                catch { }

                move = job.Move;
                MedicalMod.Log($"[carry] {medic.ShortNameOrLabel} → carrying {patient.ShortNameOrLabel} to {(MedicalBeds.IsMedical(bed) ? "a medical bed" : "a bed")} at {bed.PositionWorld.ToMapSpace()}");
                return true;
            }
            return false;
        }

        // Every downed colonist, nearest first.
        private static IEnumerable<Human> Candidates(Human medic, HashSet<Agent> claimed, double now)
        {
            List<Human> ok = new List<Human>();
            foreach (Human h in medic.Map.GetSpawnedEntities<Human>())
            {
                if (h == null || h == medic || h.IsDestroyed) continue;
                if (h.Faction != FactionDecOf.Player) continue;
                ComplexHealthTracker ht = h.Health as ComplexHealthTracker;
                if (ht == null || !ht.IsDowned) continue;

                // Why he does not come this pass: null is a silent skip while
                // a retry is pending, empty means he is carried.
                string why =
                    EmergencyTend.IsEmergency(ht) ? "bleeding badly: bandaged where they lie first"
                    : claimed.Contains(h) ? "a medic is treating them where they lie"
                    : CarryCore.IsHeldByAnyMod(h) ? "already being carried"
                    : _retryAt.TryGetValue(h, out double t) && now < t ? null
                    : OnAnyBed(h) && !Surgery.WantsTable(h) ? "already in a bed"
                    : !Doctor.CanReach(medic, h) ? medic.ShortNameOrLabel + " cannot reach them"
                    : UnderFire(medic, h) ? "an enemy can see them: the medic waits"
                    : "";
                // The checks in the chain above run in order, and the first match wins. The retry
                // check comes after the bleeding, treated and held checks, so those reasons are
                // still logged while a retry is pending. It comes before the bed, reach and
                // enemy-sight checks, so those are skipped until the retry time passes. Only the
                // empty string adds the man as a candidate.
                if (why != null) { if (why.Length > 0) Why(h, why); else ok.Add(h); continue; }
            }
            // Squared distance keeps the same order as true distance without a square root.
            return ok.OrderBy(h => h.PositionWorld.DistanceSquaredTo(medic.PositionWorld));
        }

        // One line per man per reason, not one per pass.
        private static void Why(Agent patient, string why)
        {
            // Logs only when the reason differs from the last one stored for this man. Entries are
            // never removed except by Clear, so a reason that comes back after a carry is not
            // logged again.
            if (_why.TryGetValue(patient, out string was) && was == why) return;
            _why[patient] = why;
            MedicalMod.Log("[carry] " + patient?.ShortNameOrLabel + " not carried: " + why);
        }

        // Asks Combat Core, when it is loaded, whether an enemy could see the
        // medic standing at the patient.
        private static bool UnderFire(Human medic, Human patient)
        {
            try
            {
                // Reads version 1 of the shared combat dictionary. When it is absent, medics never
                // wait.
                if (!Shared.TryRead<Dictionary<string, object>>("renrimex.combat", "core", 1, out var core)
                    || core == null)
                    return false;
                if (!core.TryGetValue("SeenStandingAt", out object reader)
                    || !(reader is System.Func<object, double, double, double, bool> seen))
                {
                    MedicalMod.LogOnce("carry-combat", "[carry] Combat Core is here but has no SeenStandingAt: medics do not wait under fire");
                    return false;
                }
                MedicalMod.LogOnce("carry-combat", "[carry] Combat Core found: a medic waits while an enemy could see them at the patient");
                Vector3 at = patient.PositionWorld;
                // Passes the patient's position with the medic. The question is whether the medic,
                // once standing at the patient, could be seen. Any exception counts as not under
                // fire.
                return seen(medic, at.X, at.Y, at.Z);
            }
            catch { return false; }
        }

        private static void Later(Agent patient, double now, string why)
        {
            if (patient == null) return;
            // Overwrites any earlier retry time. Unlike Why, this logs on every call.
            _retryAt[patient] = now + RetryGameSeconds;
            MedicalMod.Log("[carry] " + patient?.ShortNameOrLabel + " not carried for now: " + why);
        }

        /// <summary>
        /// The carry goes on only while the body is a player colonist and still downed. A null
        /// Health counts as not downed and ends the job.
        /// </summary>
        private static bool StillValid(CarryJob job)
        {
            if (job.Body.Faction != FactionDecOf.Player) return false;
            return job.Body.Health?.IsDowned ?? false;
        }

        private static void Placed(CarryJob job)
        {
            // Clearing the retry lets him be considered at once if he is downed again. If the
            // reservation fails, the failure is ignored and the log line is still written.
            _retryAt.Remove(job.Body);
            try { if (job.ClaimedBed != null) ReservationManager.ReserveFor(job.ClaimedBed, job.Body); }
            catch { }
            MedicalMod.Log($"[carry] {job.Carrier?.ShortNameOrLabel} laid {job.Body?.ShortNameOrLabel} in bed at {job.PlaceTile}");
        }

        // ------------------------------------------------------------------
        // Beds
        // ------------------------------------------------------------------

        private static Bed BedFor(Human medic, Human patient)
        {
            try
            {
                // Keeps beds that are not destroyed, not reserved by anyone but this patient, not
                // claimed by a carry, not occupied by someone else, and that hold a colonist or
                // medical role. A man already lying in a bed (let through only when he waits on a
                // table) is moved only to a table, never into his own bed or another like it.
                bool inBed = MedicalBedSleep.BedUnder(patient) != null;
                IEnumerable<Bed> all = EntitySelector.GetSpawned<Bed>(b =>
                    b != null && !b.IsDestroyed
                    && !ReservationManager.IsReservedBySomeoneElse(b, patient)
                    && !CarryCore.IsBedClaimed(b)
                    && !Occupied(b, patient)
                    && IsColonistBed(b)
                    && (!inBed || BedTiers.IsTable(b)));

                // Reachable from where the medic stands.
                bool Reachable(Bed b)
                    => medic.PathFinder.IsPathReachable(b.PositionWorld, Ascent.Maps.Pathfinder.PathEndBehavior.Adjacent);

                // Medical beds that suit the man first, then any medical bed,
                // then any other bed.
                List<Bed> medical = all.Where(MedicalBeds.IsMedical).ToList();
                // Suitable medical beds come first, then any medical bed, then plain beds, each
                // group nearest to the patient and reachable by the medic. A reachable suitable
                // medical bed 50 away beats one 30 away that cannot be reached, and both beat a
                // plain bed 5 away.
                Bed bed = Closest(medical.Where(b => MedicalBeds.Suits(b, patient)).ToList(), patient.PositionWorld, Reachable)
                          ?? Closest(medical, patient.PositionWorld, Reachable);
                if (bed != null) return bed;

                return Closest(all.Where(b => !MedicalBeds.IsMedical(b)).ToList(), patient.PositionWorld, Reachable);
            }
            catch (System.Exception ex)
            {
                MedicalMod.Log("[carry] bed query failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sorts by distance from the patient and returns the first bed that passes ok, so the path
        /// check stops at the first reachable bed. An empty list yields null.
        /// </summary>
        private static Bed Closest(List<Bed> beds, Vector3 from, System.Func<Bed, bool> ok)
        {
            foreach (Bed b in beds.OrderBy(b => b.PositionWorld.DistanceSquaredTo(from)))
                if (ok(b)) return b;
            return null;
        }

        // A colonist's bed, by the role another mod gives it. Fails open where
        // that mod is absent.
        private static bool IsColonistBed(Bed b)
        {
            // If the role reader is missing or throws, the bed counts as a colonist's. A null role
            // is accepted as well.
            if (!Shared.TryRead<System.Func<object, string>>("renrimex.chains", "bed.role", 1, out var role) || role == null) return true;
            try { string r = role(b); return r == null || r == "Colonist" || r == "Medical"; }
            catch { return true; }
        }

        private static bool Occupied(Bed b, Agent patient)
        {
            // Anyone standing or lying on the bed's tiles.
            var tiles = new HashSet<Vector3I>();
            // A failed tile query leaves the set smaller. The bed is then judged only by the tiles
            // that were found.
            try { var occ = b.GetOccupiedTiles(); if (occ != null) foreach (Vector3I t in occ) tiles.Add(t); }
            catch { }
            // The sleep spot itself.
            try { tiles.Add((b.PositionWorld + b.BedDec.SleepSpot.Rotated(Vector3.Up, b.Rotation.Y)).ToMapSpace()); }
            catch { }

            foreach (Human h in b.Map.GetSpawnedEntities<Human>())
            {
                // The patient himself is excluded, so a bed he already lies in is not marked
                // occupied for him.
                if (h == patient) continue;
                if (tiles.Contains(h.PositionWorld.ToMapSpace())) return true;
                // Someone whose sleep task is headed for this bed.
                if (h.ActiveTask is TaskSleep slept && MedicalBeds.SleepTaskBed(slept) == b)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when BedUnder finds a bed beneath the agent.
        /// </summary>
        internal static bool OnAnyBed(Agent a)
            => MedicalBedSleep.BedUnder(a) != null;
    }
}
