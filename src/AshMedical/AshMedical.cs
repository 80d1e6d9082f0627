/*
 * Decides when a wounded player colonist should lie in a medical bed, and changes the game's sleep
 * and patient tasks to match. BedRest holds the checks that every patch asks in the same order:
 * first whether the colonist needs rest, then whether they are starving, then whether a medic
 * other than the patient exists. The two sleep-task postfixes either send a hurt colonist to a
 * free medical bed or move healthy colonists and non-surgery sleepers away from medical beds and
 * operating tables. The bed-sleep postfix keeps the patient lying there, and the task-update
 * postfix poses the patient and reserves the bed during treatment. Per-agent cooldown stamps and
 * per-map medic counts live in weak tables, so each entry goes away with its agent or map.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;

namespace AshMedical
{
    // When a hurt colonist should rest in a medical bed. These are pure functions, so they can be tested without the engine.
    internal static class BedRest
    {
        /// <summary>
        /// Compared with &lt;= against the normalized food need, so a value of exactly 0.15 already
        /// counts as starving.
        /// </summary>
        internal const float StarvingBelow = 0.15f;
        internal static float RestHealthRatio => MedicalTunables.RestHealthRatio;
        private const double ReproposeCooldownSeconds = 60.0;
        /// <summary>
        /// Weak tables hold entries only as long as their key agent or map is alive, so nothing has
        /// to remove them.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Agent, System.Runtime.CompilerServices.StrongBox<double>> _lastProposed = new();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Map, MedicCache> _medicCache = new();

        /// <summary>
        /// Returns true when a queued surgery can go ahead, or when at least one injury is
        /// untreated and the colonist is either bleeding or below RestHealthRatio. Example: an
        /// untreated wound that has stopped bleeding gives false at full health and true while it
        /// still bleeds.
        /// </summary>
        internal static bool ShouldRest(Agent a)
        {
            if (a?.Health is not ComplexHealthTracker c) return false; // colonists get ComplexHealthTracker

            // A queued surgery that can go ahead means going to bed now.
            if (Surgery.HasQueued(a) && Surgery.CanGoAhead(a)) return true;

            bool anyUntreated = c.AllInjuries.Any(inj => !inj.IsTreated);
            if (!anyUntreated) return false; // never bed a healthy body
            // Bleeding alone is enough even at high health; otherwise health must be strictly
            // below the ratio.
            return c.BleedRate > 0f || c.HealthRatio < RestHealthRatio;
        }

        /// <summary>
        /// Looser than ShouldRest: any untreated injury counts, whatever the bleeding or health.
        /// </summary>
        internal static bool NeedsTreatment(Agent a)
            => a?.Health is ComplexHealthTracker c && c.AllInjuries.Any(inj => !inj.IsTreated);

        // Eating comes first below StarvingBelow.
        internal static bool Starving(Agent a)
        {
            // Any failure while reading the need counts as not starving, so the rest logic still
            // runs.
            try { return a.Needs.GetNormalizedValue(NeedDecOf.Food) <= StarvingBelow; }
            catch { return false; }
        }

        // A medical bed is proposed to a colonist at most once per cooldown. The stamp is set each time the check passes.
        internal static bool OnCooldown(Agent a)
        {
            try
            {
                // Without an active world the clock reads 0, and the check below treats a stamp of
                // 0 as never proposed, so the cooldown then never blocks.
                double now = World.Active?.Time.CurrentTime.TotalSeconds ?? 0.0;
                var box = _lastProposed.GetOrCreateValue(a);
                // Example: a colonist proposed at 100 s gets true at 130 s, and the stamp stays
                // unchanged. At 161 s the check passes and the stamp becomes 161.
                if (box.Value > 0 && now - box.Value < ReproposeCooldownSeconds) return true;
                box.Value = now;
                return false;
            }
            catch { return false; }
        }

        // A qualified medic other than the patient is on the map. A missing map or a failed check never blocks.
        internal static bool AnyMedicAvailable(Agent patient)
        {
            Map map = patient?.Map;
            // Without a map no count can be taken, so the patient is not held back.
            if (map == null) return true;
            try
            {
                int n = QualifyingMedicCount(map);
                // A patient who qualifies can't treat themselves. With one qualifying doctor who
                // is the patient, 1 - 1 = 0 and the result is false.
                if (patient is Ascent.Entities.Human ph && QualifiesAsMedic(ph)) n -= 1;
                return n > 0;
            }
            catch { return true; }
        }

        /// <summary>
        /// Unlike AnyMedicAvailable, this excludes nobody, so a lone wounded doctor still counts.
        /// </summary>
        internal static bool AnyMedicOnMap(Map map)
        {
            if (map == null) return true;                           // can't tell → don't block
            try { return QualifyingMedicCount(map) > 0; } catch { return true; }
        }

        // The medic count is cached per map and refreshed only when world time has moved on.
        private sealed class MedicCache { public double Stamp = double.NaN; public int Count; }

        private static int QualifyingMedicCount(Map map)
        {
            double now = World.Active?.Time.CurrentTime.TotalSeconds ?? 0.0;
            var box = _medicCache.GetOrCreateValue(map);
            // Stamp starts as NaN, which equals no time, so the first call always counts. Calls at
            // the same world time reuse the count, and a new time triggers one fresh scan of
            // spawned humans.
            if (now == box.Stamp) return box.Count;
            box.Stamp = now;
            box.Count = map.GetSpawnedEntities<Ascent.Entities.Human>().Count(QualifiesAsMedic);
            return box.Count;
        }

        // A medic is a living player colonist with a Doctor work priority above zero.
        private static bool QualifiesAsMedic(Ascent.Entities.Human h)
        {
            if (h.Faction != FactionDecOf.Player) return false; // hostile colonists would never count as help
            if (h.IsDeadOrDowned) return false;
            return Doctor.Priority(h, 1) > 0;
        }
    }

    // An untreated patient stays lying in a medical bed while a medic is available and they are not starving.
    [GamePatch(typeof(ToilSleepOnBed), "DoWork")]
    internal static class Patch_StayInBedUntilTreated
    {
        /// <summary>
        /// Both fields are looked up once by reflection. If either lookup comes back null,
        /// FieldsResolved is false and the postfix does nothing.
        /// </summary>
        private static readonly FieldInfo AgentF = AccessTools.Field(typeof(Toil), "Agent");
        private static readonly FieldInfo BedF = AccessTools.Field(typeof(ToilSleepOnBed), "bed");

        internal static bool FieldsResolved => AgentF != null && BedF != null;

        public static void Postfix(ToilSleepOnBed __instance, ref bool __result)
        {
            try
            {
                // Only a true result from the game is overridden; a false passes through
                // untouched.
                if (!__result) return;
                if (!MedicalTunables.AutoTreatEnabled) return;
                if (!MedicalBeds.AnyDesignated) return;
                if (AgentF == null || BedF == null) return;

                if (AgentF.GetValue(__instance) is not Agent agent) return;
                if (BedF.GetValue(__instance) is not Bed bed) return;
                if (!MedicalBeds.IsMedical(bed)) return;
                if (!BedRest.ShouldRest(agent)) return;

                // Checked before the medic test, so a starving patient is let go to eat even when
                // a doctor is coming. Each release reason is logged once per colonist name.
                if (BedRest.Starving(agent))
                {
                    MedicalMod.LogOnce("bedrest-starve-" + agent.ShortNameOrLabel, "[bedrest] " + agent.ShortNameOrLabel + " released from a medical bed to eat — still untreated (no medic has come; check the Doctor work assignment)");
                    return;
                }
                if (!BedRest.AnyMedicAvailable(agent))
                {
                    MedicalMod.LogOnce("bedrest-nomedic-" + agent.ShortNameOrLabel, "[bedrest] " + agent.ShortNameOrLabel + " released from a medical bed — no colonist is assigned to Doctor work (nobody is coming)");
                    return;
                }
                // Clearing the game's true result is what keeps the patient in the bed. An
                // exception anywhere above leaves the game's result as it was.
                __result = false;
            }
            catch (Exception ex) { MedicalMod.LogOnce("bedrest-hold", "[bedrest] hold disabled this session: " + ex.Message); }
        }
    }

    // A badly hurt colonist who got no sleep task from the game is sent to a free medical bed when a medic can treat them there.
    [GamePatch(typeof(TaskWorker_Sleep), "TryGetTaskFor")]
    static class Patch_WoundedSeekMedicalBed
    {
        [HarmonyPriority(Priority.High)]
        public static void Postfix(Agent agent, ref Task task, ref bool __result)
        {
            try
            {
                if (__result) return;                                 // game already gave this agent a bed
                if (!MedicalTunables.AutoTreatEnabled) return;
                if (!MedicalBeds.AnyDesignated) return;               // nobody marked a medical bed

                if (agent is not Ascent.Entities.Human h) return;
                if (h.Faction != FactionDecOf.Player) return;          // colonists only
                if (h.Mental?.InMentalState == true) return;          // raging/krazed colonist gets no bed
                if (h.Combat?.IsDrafted == true) return;              // drafted colonist fights, doesn't sleep

                if (!BedRest.ShouldRest(h)) return;

                // Decline builds its log key from the name and the reason, so each reason is
                // logged once per colonist.
                if (BedRest.Starving(h)) { Decline(h, "starving — eating first"); return; }
                if (!BedRest.AnyMedicAvailable(h)) { Decline(h, "no colonist is assigned to Doctor work — nobody could treat them there"); return; }

                Bed best = MedicalBeds.FreeMedicalBedFor(h);
                if (best == null) { Decline(h, "no free medical bed they can reach — carrying on working"); return; }

                // Checked only after a free bed was found, so the stamp is set only when a bed is
                // actually proposed. Within 60 seconds after that, the colonist is left to the
                // game's own choice.
                if (BedRest.OnCooldown(h)) return;
                // Setting both the task and a true result hands the game a sleep task aimed at the
                // chosen medical bed.
                task = new Ascent.AI.TaskSleep(h, best);
                __result = true;
                MedicalMod.Log($"[bedrest] {h.ShortNameOrLabel} is badly hurt → heading to a medical bed @ {MedicalBeds.Anchor(best)}");
            }
            catch (Exception ex) { MedicalMod.LogOnce("bedrest-seek", $"[bedrest] seek disabled this session: {ex.Message}"); }
        }

        static void Decline(Ascent.Entities.Human h, string why)
        {
            MedicalMod.LogOnce("bedrest-decline-" + h.ShortNameOrLabel + "-" + why, $"[bedrest] {h.ShortNameOrLabel} wants a medical bed but: {why}");
        }
    }

    // A patient in a medical bed lies in the sleep pose during treatment, and the bed stays reserved for them.
    [GamePatch(typeof(Task), "Update")]
    internal static class Patch_PatientLiesDuringTreatment
    {
        private static readonly FieldInfo TaskAgentF = AccessTools.Field(typeof(Task), "Agent");
        private static readonly FieldInfo CurrentToilF = AccessTools.Field(typeof(Task), "currentToil");
        /// <summary>
        /// Animation progress for each patient task, dropped together with the task.
        /// </summary>
        private static readonly ConditionalWeakTable<Task, StrongBox<float>> _progress = new();

        internal static bool FieldsResolved => TaskAgentF != null && CurrentToilF != null;

        public static void Postfix(Task __instance, double deltaTime)
        {
            try
            {
                if (__instance is not TaskPatient) return;
                if (!MedicalBeds.AnyDesignated) return;
                if (TaskAgentF == null) return;

                if (TaskAgentF.GetValue(__instance) is not Agent agent) return;
                Bed bed = MedicalBeds.MedicalBedUnder(agent);
                if (bed == null) return;

                ActionAnimType sleepAnim = ActionAnimTypeOf.Sleep;
                // Only a wait toil gets the sleep pose; the patient task's other toils keep their
                // own animation.
                if (sleepAnim != null && CurrentToilF?.GetValue(__instance) is ToilWait wait)
                {
                    StrongBox<float> progress = _progress.GetOrCreateValue(__instance);
                    // Each update adds deltaTime times ScaleFactor: at deltaTime 0.5 and
                    // ScaleFactor 2, progress grows by 1.0.
                    progress.Value += (float)deltaTime * sleepAnim.ScaleFactor;
                    wait.AnimType = sleepAnim;
                    wait.Progress = progress.Value;
                }
                // Renewed on every update, so the bed stays held for this patient throughout
                // treatment.
                ReservationManager.ReserveFor(bed, agent);
            }
            catch (Exception ex) { MedicalMod.LogOnce("bedrest-treatpose", "[bedrest] treat-pose disabled this session: " + ex.Message); }
        }
    }

    // Nobody sleeps on an operating table without a queued surgery, and healthy colonists are moved out of medical beds.
    [GamePatch(typeof(TaskWorker_Sleep), "TryGetTaskFor")]
    internal static class Patch_HealthyAvoidMedicalBed
    {
        [HarmonyPriority(Priority.High)]
        public static void Postfix(Agent agent, ref Task task, ref bool __result)
        {
            try
            {
                if (!__result) return;

                // The table rule applies to any player colonist without a queued surgery. It comes
                // before, and does not depend on, the AutoTreatEnabled and AnyDesignated checks.
                if (agent is Ascent.Entities.Human colonist && colonist.Faction == FactionDecOf.Player
                    && task is TaskSleep tableSleep && BedTiers.IsTable(MedicalBeds.SleepTaskBed(tableSleep))
                    && !Surgery.HasQueued(colonist))
                {
                    // A colonist who should rest tries a ward bed first and then an ordinary one;
                    // everyone else tries them in the reverse order.
                    Bed other = BedRest.ShouldRest(colonist)
                        ? MedicalBeds.FreeWardBedFor(colonist) ?? MedicalBeds.FreeOrdinaryBedFor(colonist)
                        : MedicalBeds.FreeOrdinaryBedFor(colonist) ?? MedicalBeds.FreeWardBedFor(colonist);
                    if (other != null)
                    {
                        task = new TaskSleep(colonist, other);
                    }
                    else
                    {
                        // With no other bed free, the sleep task is withdrawn rather than left on
                        // the table.
                        task = null;
                        __result = false;
                    }
                    MedicalMod.LogOnce("bed-table-sleep-" + colonist.ShortNameOrLabel,
                        "[bed] " + colonist.ShortNameOrLabel + " kept off the operating table → "
                        + (other != null ? "bed @ " + MedicalBeds.Anchor(other) : "no other bed free, no sleep task"));
                    return;
                }

                if (!MedicalTunables.AutoTreatEnabled) return;
                if (!MedicalBeds.AnyDesignated) return;

                if (agent is not Ascent.Entities.Human h) return;
                if (h.Faction != FactionDecOf.Player) return;
                if (h.Mental?.InMentalState == true) return;
                if (h.Combat?.IsDrafted == true) return;
                // Colonists who should rest keep their medical bed; only the healthy are
                // redirected.
                if (BedRest.ShouldRest(h)) return;

                if (task is not TaskSleep sleep) return;
                Bed medical = MedicalBeds.SleepTaskBed(sleep);
                if (medical == null || !MedicalBeds.IsMedical(medical)) return;

                Bed ordinary = MedicalBeds.FreeOrdinaryBedFor(h);
                // If no ordinary bed is free, the healthy colonist keeps the medical bed.
                if (ordinary == null) return;

                task = new TaskSleep(h, ordinary);
                MedicalMod.LogOnce("bed-healthy-redirect-" + h.ShortNameOrLabel, $"[bed] {h.ShortNameOrLabel} kept out of a medical bed → ordinary bed @ {MedicalBeds.Anchor(ordinary)}");
            }
            catch (Exception ex) { MedicalMod.LogOnce("bed-healthy-redirect", "[bed] healthy-avoid disabled this session: " + ex.Message); }
        }
    }
}
