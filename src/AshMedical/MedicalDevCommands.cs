/*
 * Provides developer commands, each a static method, that act on the player-faction colonists of
 * the active map. They deal scripted damage through the health tracker, shift needs, and spawn
 * beds, gear, items and build plans. They also drive the selection and UI by emitting button
 * signals, move the camera, save and load one fixed slot, and log state. Most commands find a
 * subject through SelectedColonist, NearestColonist or the first colonist, and stop with a log
 * line when there is no subject or a dec lookup gives null. The only shared state is the body-part
 * click counter and the recording flag with its last-frame time; RecordTick must be polled each
 * frame for ToggleRecording to save anything.
 */
using System;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;
using Godot;
using HarmonyLib;

namespace AshMedical;

/// <summary>
/// Debug commands for testing the medical features in a running game.
/// </summary>
internal static class MedicalDevCommands
{
    /// <summary>
    /// Null when no world is active or the world has no active map; every command that needs a map
    /// reads it here or from a colonist's Map.
    /// </summary>
    static Map Map => World.Active?.ActiveMap;
    /// <summary>
    /// Spawned Humans of the player faction, queried again on each enumeration; with no map the
    /// coalescing yields an empty sequence, so callers enumerate without a null check.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Human> Colonists =>
        Map?.GetSpawnedEntities<Human>().Where(h => h.Faction == FactionDecOf.Player)
        ?? Enumerable.Empty<Human>();

    /// <summary>
    /// Returns the first selected entity that is a player-faction Human, or null; a selection
    /// holding only a bed or a non-player Human gives null.
    /// </summary>
    static Human SelectedColonist()
    {
        // Any exception while walking the selection is swallowed and treated as no selection.
        try
        {
            foreach (var e in Selection.Entities)
                if (e is Human h && h.Faction == FactionDecOf.Player) return h;
        }
        catch { /* nothing selected */ }
        return null;
    }

    /// <summary>
    /// Falls back from the selection to the first colonist with a ComplexHealthTracker, then to any
    /// colonist; null only when there are no colonists at all.
    /// </summary>
    static Human NearestColonist()
    {
        var picked = SelectedColonist();
        if (picked != null) return picked;
        // Prefer a colonist with a per-part health tracker.
        return Colonists.FirstOrDefault(h => h.Health is ComplexHealthTracker)
               ?? Colonists.FirstOrDefault();
    }

    /// <summary>
    /// Bleeding wound on the selected colonist, or on the fallback chain of NearestColonist when
    /// nothing player-owned is selected.
    /// </summary>
    public static void WoundNearestBleeding()
    {
        Wound(NearestColonist(), bleeding: true);
    }

    /// <summary>
    /// Uses the selection only, so with nothing selected Wound logs and does nothing.
    /// </summary>
    public static void WoundSelectedBleeding() => Wound(SelectedColonist(), bleeding: true);
    /// <summary>
    /// Non-bleeding variant: a 6-point Blunt hit on the torso of the selected or nearest colonist.
    /// </summary>
    public static void BruiseNearest() => Wound(NearestColonist(), bleeding: false);

    // Slashing on a leg bleeds; Blunt on the torso only bruises.
    static void Wound(Human h, bool bleeding)
    {
        // Covers both a null Human and a Human without a health tracker.
        if (h?.Health == null)
        {
            MedicalMod.Log("[dev] no colonist to wound (select one, or spawn a colony)");
            return;
        }
        // The damage type is looked up by name on each call; a null result is logged and stops the
        // command before any damage.
        var dt = Dec.Database<Ascent.Entities.DamageTypeDec>.Get(bleeding ? "Slashing" : "Blunt");
        if (dt == null) { MedicalMod.Log($"[dev] no '{(bleeding ? "Slashing" : "Blunt")}' damage type"); return; }
        // Bleeding picks 8 points of Slashing aimed at LeftLeg, otherwise 6 points of Blunt aimed
        // at Torso, both with penetration 100.
        h.Health.Damage(new DamageData
        {
            Amount = bleeding ? 8f : 6f,
            Penetration = 100f,
            Type = dt,
            HitPart = bleeding ? "LeftLeg" : "Torso",
            ReportLabel = "wound",
        });
        // Read after the damage so the log shows the new bleed rate and health; on a tracker that
        // isn't a ComplexHealthTracker both values print empty.
        var t = h.Health as ComplexHealthTracker;
        // BleedRate prints as a percentage with one decimal and CurrentHealth with none, so both
        // are read as fractions.
        MedicalMod.Log(
            $"[dev] wounded {h.ShortNameOrLabel} ({(bleeding ? "Slashing" : "Blunt")} → {(bleeding ? "LeftLeg" : "Torso")}): " +
            $"bleed={t?.BleedRate:P1}, health={t?.CurrentHealth:P0}. " +
            $"An idle Doctor-priority colonist should now walk over and treat — no right-click.");
    }

    /// <summary>
    /// Slashes one colonist on several parts in turn until the bleeding counts as an
    /// emergency, then reports the bleed rate and the time left to bleed out.
    /// </summary>
    public static void CauseBleedoutNearest()
    {
        // Uses NearestColonist, so a selected colonist is the one bled.
        var h = NearestColonist();
        if (h?.Health == null) { MedicalMod.Log("[dev] no colonist to wound"); return; }
        var dt = Dec.Database<Ascent.Entities.DamageTypeDec>.Get("Slashing");
        if (dt == null) { MedicalMod.Log("[dev] no Slashing damage type"); return; }
        // At most five hits, one per part in this order; the emergency test runs before each hit,
        // so a colonist already in emergency takes no damage at all.
        string[] parts = { "LeftLeg", "RightArm", "Torso", "LeftArm", "RightLeg" };
        ComplexHealthTracker t = h.Health as ComplexHealthTracker;
        for (int i = 0; i < parts.Length && !EmergencyTend.IsEmergency(t); i++)
        {
            h.Health.Damage(new DamageData
            {
                Amount = 12f,
                Penetration = 100f,
                Type = dt,
                HitPart = parts[i],
                ReportLabel = "wound",
            });
            // Re-read after every hit so the next emergency check sees the current tracker.
            t = h.Health as ComplexHealthTracker;
        }
        // Recomputed after the loop, so the verdict also covers the case where all five parts were
        // hit without reaching emergency.
        bool emergency = EmergencyTend.IsEmergency(t);
        // TimeUntilBleedout prints in whole seconds and BleedRate as a whole percentage.
        MedicalMod.Log(
            $"[dev] {h.ShortNameOrLabel}: bleed={t?.BleedRate:P0}, {t?.TimeUntilBleedout:0}s to bleedout, " +
            $"emergency={emergency}. A Doctor-enabled colonist should now DROP work and rush over." +
            (emergency ? "" : "  (not in emergency range — thresholds may need tuning)"));
    }

    /// <summary>
    /// Restores every colonist, so the next test starts from a clean slate.
    /// </summary>
    public static void HealAllColonists()
    {
        int n = 0;
        // ToList snapshots the colonists before any of them is restored.
        foreach (var h in Colonists.ToList())
        {
            // Restore is given a large amount; a colonist with no tracker is skipped by the null
            // check but still counted in n.
            h.Health?.Restore(9999f);
            n++;
        }
        MedicalMod.Log($"[dev] healed {n} colonists — clean slate for the next test.");
    }

    /// <summary>Makes one colonist sleepy enough that vanilla sends them to a bed.</summary>
    public static void MakeSelectedSleepy() => SetSleep(SelectedColonist(), 0.05f, "sleepy");

    /// <summary>Resets Sleep to full, so NOBODY wants a bed and the behaviour can be seen.</summary>
    public static void MakeSelectedRested() => SetSleep(SelectedColonist(), 1f, "rested");

    /// <summary>
    /// Moves the Sleep need to target by adding the difference from its current normalized value;
    /// e.g. from 0.70 toward 0.05 it adds -0.65.
    /// </summary>
    static void SetSleep(Human h, float target, string word)
    {
        // A null Needs also covers no selection, so with nothing selected both sleep commands only
        // log.
        if (h?.Needs == null)
        {
            MedicalMod.Log($"[dev] no colonist to make {word} (select one)");
            return;
        }
        try
        {
            float before = h.Needs.GetNormalizedValue(NeedDecOf.Sleep);
            // AddValue takes a delta, hence target minus before; the value is then read back
            // rather than assumed, so the log shows what the need actually holds.
            h.Needs.AddValue(NeedDecOf.Sleep, target - before);
            float after = h.Needs.GetNormalizedValue(NeedDecOf.Sleep);
            // Targets below one half get the head-for-bed message; MakeSelectedRested's 1.0 gets
            // the reset message.
            MedicalMod.Log($"[dev] {h.ShortNameOrLabel} Sleep {before:P0} → {after:P0} ({word}). " +
                (target < 0.5f ? "They should now head for a bed (vanilla sleeps at ≤25% day / ≤50% night)."
                               : "Reset — they no longer want a bed."));
        }
        catch (System.Exception e) { MedicalMod.Log("[dev] could not set Sleep need: " + e.Message); }
    }

    /// <summary>
    /// Dumps everything the auto-tend dispatch looks at, per colonist, and WHY each patient is
    /// or is not eligible.
    /// </summary>
    public static void ReportAutoTend()
    {
        var map = Map;
        if (map == null) { MedicalMod.Log("[dev] no active map"); return; }
        // The work category that decides who counts as a medic here.
        var medicineCat = Doctor.Category;
        MedicalMod.Log("[dev] ===== auto-tend diagnosis =====");
        MedicalMod.Log($"[dev] 'Doctor' work category found: {medicineCat != null}");

        // With no category the filter admits every colonist, and SafePriority then reports -1 for
        // each; otherwise only a priority above zero counts.
        var medics = Colonists.Where(h => medicineCat == null || SafePriority(h, medicineCat) > 0).ToList();
        if (medics.Count == 0)
            MedicalMod.Log("[dev]   NO colonist has Doctor priority > 0 — the dispatch never even asks. Assign one.");
        foreach (var m in medics)
            MedicalMod.Log($"[dev]   medic {m.ShortNameOrLabel}: Doctor priority={SafePriority(m, medicineCat)}, " +
                           $"idle={m.ActiveTask == null}, active={m.ActiveTask?.GetType().Name ?? "none"}");

        // Maps each patient to the first Human found running TaskTendInjuries on them; later
        // tenders of the same patient are dropped by the ContainsKey check.
        var tending = new System.Collections.Generic.Dictionary<Agent, Human>();
        // Scans every spawned Human, not only colonists, so tending by any faction is recorded.
        foreach (var h in map.GetSpawnedEntities<Human>())
            if (h.ActiveTask is TaskTendInjuries t && t.Patient != null && !tending.ContainsKey(t.Patient))
                tending[t.Patient] = h;

        // A patient is a colonist with a ComplexHealthTracker and at least one untreated injury.
        // The sort key is BleedRate times 1000 plus missing health: bleed 0.02 with health 0.6
        // scores 20.4, ahead of bleed 0 with health 0.1 at 0.9, so bleeding dominates the order.
        var patients = Colonists
            .Where(h =>
            {
                if (!(h.Health is ComplexHealthTracker t)) return false;
                var injuries = t.AllInjuries.ToList();
                // All is true on an empty list, so the Count test is what excludes the uninjured.
                return injuries.Count > 0 && !injuries.All(i => i.IsTreated);
            })
            .Select(h => (h, t: (ComplexHealthTracker)h.Health))
            .OrderByDescending(p => p.t.BleedRate * 1000f + (1f - p.t.CurrentHealth))
            .ToList();

        if (patients.Count == 0)
            MedicalMod.Log("[dev]   no wounded colonists — use 'Wound nearest colonist' first.");
        foreach (var (h, t) in patients)
        {
            // Patients already present in the tending map are marked as skipped, naming their
            // tender.
            string owner = tending.TryGetValue(h, out var m) ? $"  ← already tended by {m.ShortNameOrLabel} (SKIPPED)" : "";
            string em = EmergencyTend.IsEmergency(t)
                ? $"  ★EMERGENCY ({t.TimeUntilBleedout:0}s to bleedout — pre-empts work)" : "";
            // The score uses the same formula as the sort, so the printed numbers match the
            // printed order.
            MedicalMod.Log($"[dev]   patient {h.ShortNameOrLabel}: bleed={t.BleedRate:P1}, health={t.CurrentHealth:P0}, " +
                           $"downed={t.IsDowned}, score={t.BleedRate * 1000f + (1f - t.CurrentHealth):0.00}{em}{owner}");
        }

        // Only the top-scored patient is tried against each medic, through Doctor.CanReach and
        // Doctor.WillAcceptTreatment.
        if (patients.Count > 0 && medics.Count > 0)
        {
            var target = patients[0].h;
            MedicalMod.Log($"[dev]   -- can a medic take the worst-off ({target.ShortNameOrLabel})? --");
            foreach (var m in medics)
            {
                bool reach = Doctor.CanReach(m, target);
                // Argument order is patient first, then medic, the reverse of CanReach.
                bool allow = Doctor.WillAcceptTreatment(target, m);
                MedicalMod.Log($"[dev]     {m.ShortNameOrLabel}: canReach={reach} patientWillAccept={allow}" +
                               (reach ? "" : "  (blocked — different map, or no path to them)") +
                               (allow ? "" : "  (patient is in a mental state or an AgentGroup — TaskPatient would never start)"));
            }
        }
        MedicalMod.Log("[dev] ===============================");
    }

    /// <summary>
    /// Returns -1 for a missing category or any exception from the lookup, so such a colonist never
    /// passes the above-zero medic test.
    /// </summary>
    static int SafePriority(Human h, WorkCategoryDec cat)
    {
        try { return cat == null ? -1 : h.Priorities.GetPriorityFor(cat); } catch { return -1; }
    }

    /// <summary>
    /// Full medical-bed state: which beds are marked, which colonist is on which, and whether
    /// each is actually held by the rest gate.
    /// </summary>
    public static void ReportMedicalBeds()
    {
        MedicalMod.Log("[dev] ===== MEDICAL BEDS =====");
        // Materialised once so the count and the loop below see the same beds.
        var designated = MedicalBeds.Designated().ToList();
        MedicalMod.Log($"[dev] designated: {designated.Count}  (AnyDesignated={MedicalBeds.AnyDesignated})");
        if (designated.Count == 0)
            MedicalMod.Log("[dev]   none — select a bed → Treatment tab → 'Medical bed', or use the toggle command");
        foreach (var bed in designated)
        {
            // The occupant is the first Human that is on a medical bed and whose position lies
            // within 2 units of this bed's position.
            var occupant = Map?.GetSpawnedEntities<Human>()
                .FirstOrDefault(h => MedicalBeds.IsOnMedicalBed(h)
                                     && (h.PositionWorld - bed.PositionWorld).Length() < 2f);
            // Three states: ShouldRest means held for treatment; otherwise NeedsTreatment alone
            // means untreated but free to leave; otherwise treated.
            string who = occupant == null ? "empty"
                : $"{occupant.ShortNameOrLabel} — {(BedRest.ShouldRest(occupant) ? "AWAITING TREATMENT (held)" : BedRest.NeedsTreatment(occupant) ? "minor untreated wounds (NOT held — free to go)" : "treated (free to go)")}";
            MedicalMod.Log($"[dev]   bed @ {MedicalBeds.Anchor(bed)}  {who}");
        }
        // Lists each colonist with a ComplexHealthTracker who needs treatment or lies on a medical
        // bed, with the BedRest flags, bleed, health ratio and current task.
        foreach (var h in Colonists)
        {
            var t = h.Health as ComplexHealthTracker;
            if (t == null) continue;
            if (!BedRest.NeedsTreatment(h) && !MedicalBeds.IsOnMedicalBed(h)) continue;
            MedicalMod.Log(
                $"[dev]   {h.ShortNameOrLabel}: shouldRest={BedRest.ShouldRest(h)} " +
                $"onMedicalBed={MedicalBeds.IsOnMedicalBed(h)} untreated={BedRest.NeedsTreatment(h)} " +
                $"starving={BedRest.Starving(h)} bleed={t.BleedRate:P0} hp={t.HealthRatio:P0} " +
                $"task={h.ActiveTask?.GetType().Name ?? "none"}");
        }
        MedicalMod.Log("[dev] =======================");
    }

    /// <summary>
    /// Knocks out the selected colonist, or else the first one standing and not in a bed.
    /// </summary>
    public static void KnockOutNearest()
    {
        // With no selection, the first colonist not downed and on no bed is chosen; only if none
        // exists does NearestColonist supply one, which may already be down. Health?.IsDowned ==
        // false also excludes colonists with no tracker.
        var subject = SelectedColonist()
            // Prefer someone standing, so a second knockout doesn't pick someone already down.
            ?? Colonists.FirstOrDefault(c => c.Health?.IsDowned == false && !MedicalCarry.OnAnyBed(c))
            ?? NearestColonist();
        KnockOut(subject);
    }

    /// <summary>
    /// Knocks one colonist out with repeated blunt hits, and reports downedness, pain,
    /// bleeding and the number of injuries.
    /// </summary>
    internal static void KnockOut(Human subject)
    {
        // Blunt hits are used so the knockout comes from pain rather than from bleeding wounds.
        if (subject?.Health == null) { MedicalMod.Log("[dev] no colonist to knock out"); return; }
        var dt = Dec.Database<Ascent.Entities.DamageTypeDec>.Get("Blunt");
        if (dt == null) { MedicalMod.Log("[dev] no Blunt damage type"); return; }
        var tracker = subject.Health as ComplexHealthTracker;
        // Stops when the tracker is not complex or has no body data, since hits are aimed by part
        // name.
        if (tracker?.Props?.Body?.AllParts == null) { MedicalMod.Log("[dev] no body to knock out"); return; }
        // Part names are copied once; every round hits them in this order.
        var parts = tracker.Props.Body.AllParts.Keys.ToList();
        // Up to forty rounds of 10% of each part's maximum: any hit that would carry a limb
        // past 70% is skipped, and it stops once Pain reaches 1.3.
        for (int round = 0; round < 40 && tracker.Pain < 1.3f; round++)
        {
            // Records whether this round landed any hit; a round in which every part is at its cap
            // ends the loop.
            bool hitOne = false;
            foreach (var partName in parts)
            {
                // Pain is checked again between parts so a full round does not overshoot the
                // target.
                if (tracker.Pain >= 1.3f) break;
                float max = tracker.GetScaledMaxHealthFor(partName);
                // Each hit is 10% of the part's scaled maximum, at least 1 point. For a part with
                // max 30, hits of 3 continue until 3 more would pass 21, so it takes at most seven
                // hits if each registers in full.
                float hit = Math.Max(1f, max * 0.1f);
                if (tracker.GetTotalDamageFor(partName) + hit > max * 0.7f) continue;
                subject.Health.Damage(new DamageData
                {
                    Amount = hit,
                    Penetration = 100f,
                    Type = dt,
                    HitPart = partName,
                    ReportLabel = "wound",
                });
                hitOne = true;
            }
            // With every part at its cap, further rounds would change nothing.
            if (!hitOne) break;
        }
        // Re-read for the report; pain prints to two decimals and injuries as a count.
        var fresh = subject.Health as ComplexHealthTracker;
        MedicalMod.Log($"[dev] knocked out {subject.ShortNameOrLabel} at {subject.PositionWorld.ToMapSpace()}: " +
                       $"downed={subject.Health.IsDowned}, " +
                       $"pain={fresh?.Pain:0.00}, bleed={fresh?.BleedRate:P0}, " +
                       $"injuries={fresh?.AllInjuries.Count()}. An idle medic should carry them to a bed.");
    }

    /// <summary>
    /// Gives a colonist a severe slashing wound on their largest limb, bandages it poorly,
    /// then knocks them out.
    /// </summary>
    public static void SevereWoundAndKnockOut()
    {
        // Unlike KnockOutNearest there is no NearestColonist fallback, so with no selection and
        // only downed or bedded colonists it logs and stops.
        var h = SelectedColonist()
            ?? Colonists.FirstOrDefault(c => c.Health?.IsDowned == false && !MedicalCarry.OnAnyBed(c));
        var tracker = h?.Health as ComplexHealthTracker;
        if (tracker == null) { MedicalMod.Log("[dev] no colonist to wound"); return; }
        // A limb, not the head, torso or neck: the largest one by maximum health.
        var slashing = Dec.Database<Ascent.Entities.DamageTypeDec>.Get("Slashing");
        // Drops every part whose name contains Head, Torso or Neck and keeps the one with the
        // highest scaled maximum health.
        var part = tracker.Props.Body.AllParts.Keys.Where(k => !k.Contains("Head") && !k.Contains("Torso") && !k.Contains("Neck")).OrderByDescending(k => tracker.GetScaledMaxHealthFor(k)).FirstOrDefault();
        if (slashing == null || part == null) { MedicalMod.Log("[dev] no Slashing damage type or no limb"); return; }
        float max = tracker.GetScaledMaxHealthFor(part);
        // One Slashing hit of 55% of that part's maximum.
        h.Health.Damage(new DamageData { Amount = max * 0.55f, Penetration = 100f, Type = slashing, HitPart = part, ReportLabel = "wound" });
        // The largest injury on the part is taken as the new wound; it is treated at quality 0.25
        // only if nothing has treated it yet.
        var wnd = tracker.Injuries[part].OrderByDescending(i => i.Amount).First();
        if (!wnd.IsTreated) wnd.Treat(Surgery.SevereQuality);
        MedicalMod.Log($"[dev] {h.ShortNameOrLabel}: severe wound on the {part} ({wnd.Amount:0} of {max:0}), bandaged at {wnd.TreatmentQuality:0.00}");
        // KnockOut skips any hit that would push a part past 70%; this limb already stands at 55%,
        // so it can take at most one more 10% hit.
        KnockOut(h);
    }

    /// <summary>
    /// Shoots a colonist's limbs with a damage type that leaves fragments, up to six hits,
    /// skipping any limb a hit would carry past 70%, and reports the fragments left.
    /// </summary>
    public static void ShootNearest()
    {
        var h = SelectedColonist()
            ?? Colonists.FirstOrDefault(c => c.Health?.IsDowned == false && !MedicalCarry.OnAnyBed(c));
        var t = h?.Health as ComplexHealthTracker;
        if (t == null) { MedicalMod.Log("[dev] no colonist to shoot"); return; }
        // The first damage type listed in Fragments.Types is used for every hit.
        var dt = Fragments.Types.FirstOrDefault();
        if (dt == null) { MedicalMod.Log("[dev] no damage type leaves fragments (see the [fragment] damage types line)"); return; }
        var limbs = t.Props.Body.AllParts.Keys.Where(k => !k.Contains("Head") && !k.Contains("Torso") && !k.Contains("Neck")).ToList();
        int applied = 0;
        // Up to twelve attempts cycle through the limbs by index and stop at six hits; an attempt
        // skipped at the cap still uses up its turn. With four limbs, the attempts visit limbs 0,
        // 1, 2, 3, 0, 1 and so on.
        for (int attempt = 0; attempt < 12 && applied < 6; attempt++)
        {
            var part = limbs[attempt % limbs.Count];
            float max = t.GetScaledMaxHealthFor(part);
            // Hits are 4 points: a limb with max 20 is hit until 4 more would pass 14, so it takes
            // at most three hits.
            if (t.GetTotalDamageFor(part) + 4f > max * 0.7f) continue;
            h.Health.Damage(new DamageData { Amount = 4f, Penetration = 100f, Type = dt, HitPart = part, ReportLabel = "gunshot" });
            applied++;
        }
        // Counts fragments across all injuries, including any present before these hits.
        int f = t.AllInjuries.Count(Fragments.IsFragment);
        MedicalMod.Log($"[dev] shot {h.ShortNameOrLabel} {applied} times ({dt.DecName}): {f} fragment(s) in them now");
    }

    /// <summary>
    /// Leaves one untreated Blunt wound of 55% of a part's maximum on the selected or first
    /// standing, unbedded colonist.
    /// </summary>
    public static void SevereUntreatedNearest()
    {
        var h = SelectedColonist()
            ?? Colonists.FirstOrDefault(c => c.Health?.IsDowned == false && !MedicalCarry.OnAnyBed(c));
        var t = h?.Health as ComplexHealthTracker;
        if (t == null) { MedicalMod.Log("[dev] no colonist to wound"); return; }
        var dt = Dec.Database<Ascent.Entities.DamageTypeDec>.Get("Blunt");
        // Prefer an arm; fall back to the first part.
        var part = t.Props.Body.AllParts.Keys.Where(k => k.Contains("Arm")).FirstOrDefault()
                   ?? t.Props.Body.AllParts.Keys.First();
        // The log reports the requested 55% amount, not an amount read back from the tracker.
        float max = t.GetScaledMaxHealthFor(part);
        h.Health.Damage(new DamageData { Amount = max * 0.55f, Penetration = 100f, Type = dt, HitPart = part, ReportLabel = "wound" });
        MedicalMod.Log($"[dev] {h.ShortNameOrLabel}: severe untreated wound on the {part} ({max * 0.55f:0} of {max:0})");
    }

    /// <summary>
    /// The overall health ratio, pain and injury counts for every colonist, flagging any
    /// wound whose amount is NaN, infinite or negative.
    /// </summary>
    public static void ReportHealthBars()
    {
        foreach (var h in Colonists)
        {
            if (!(h.Health is ComplexHealthTracker t)) continue;
            var injuries = t.AllInjuries.ToList();
            // Pain is checked only for NaN; the amount is also checked for infinity and negative
            // values.
            bool anyBad = injuries.Any(i => System.Single.IsNaN(i.Amount) || System.Single.IsInfinity(i.Amount) || i.Amount < 0f || System.Single.IsNaN(i.Pain));
            // The health ratio and pain print to three decimals so small drifts show.
            MedicalMod.Log($"[dev] {h.ShortNameOrLabel}: ratio={t.HealthRatio:0.000} pain={t.Pain:0.000} injuries={injuries.Count} " +
                           $"fragments={injuries.Count(Fragments.IsFragment)} " +
                           $"untreated={injuries.Count(i => !i.IsTreated)}" +
                           (anyBad ? " ★ NaN/negative wound" : ""));
        }
    }

    /// <summary>
    /// Queues every operable entry of every colonist without clicking.
    /// </summary>
    public static void QueueAllOperations()
    {
        // n counts the calls to Enqueue, while the logged queue size is read from the queue
        // itself, so the two numbers are reported separately.
        int n = 0;
        foreach (var h in Colonists)
            foreach (var e in Surgery.Operable(h))
            {
                Surgery.Enqueue(e);
                n++;
            }
        MedicalMod.Log($"[dev] {n} operation(s) found; queue now {Surgery.Queue.Count}");
    }

    /// <summary>
    /// A colonist with operable wounds, preferring the selected one.
    /// </summary>
    static Human OperablePatient()
    {
        // The selection wins only if it has an operable wound; otherwise the first colonist that
        // has one, or null.
        var selected = SelectedColonist();
        if (selected != null && Surgery.Operable(selected).Any()) return selected;
        return Colonists.FirstOrDefault(c => Surgery.Operable(c).Any());
    }

    /// <summary>
    /// Selects the patient and opens their Surgery tab.
    /// </summary>
    public static void OpenPatientPanel()
    {
        var h = OperablePatient();
        if (h == null) { MedicalMod.Log("[dev] nobody has an operable wound"); return; }
        // Cleared first so the patient ends up as the only selected entity.
        Ascent.UI.Selection.Clear();
        Ascent.UI.Selection.Select(h);
        // A fresh PatientChartInfo is handed to OpenEntityInfo and then filled with EnsureContent,
        // so the tab has content before the log line runs.
        var info = new PatientChartInfo();
        Ascent.UI.SelectionInfo.OpenEntityInfo(info, h);
        info.EnsureContent();
        MedicalMod.Log($"[dev] opened the Surgery tab of {h.ShortNameOrLabel}: {Surgery.Operable(h).Count()} operable");
    }

    /// <summary>
    /// Presses the body-part buttons on the visible chart in turn, by emitting the button's
    /// Pressed signal.
    /// </summary>
    static int _clickedPart;
    /// <summary>
    /// _clickedPart keeps rising across calls and is taken modulo the number of buttons found on
    /// this call, so repeated calls step through the parts and wrap: with five buttons the sixth
    /// call presses the first again.
    /// </summary>
    public static void ClickNextBodyPart()
    {
        var parts = new System.Collections.Generic.List<TextureButton>();
        // Depth-first walk from the game UI root that collects visible TextureButtons whose node
        // name starts with "Part ", in scene-tree order.
        void Walk(Godot.Node n)
        {
            if (n is TextureButton tb && tb.Name.ToString().StartsWith("Part ") && tb.IsVisibleInTree()) parts.Add(tb);
            foreach (var c in n.GetChildren(false)) Walk(c);
        }
        Walk(GameUI.Instance);
        if (parts.Count == 0) { MedicalMod.Log("[dev] no body chart on screen"); return; }
        var b = parts[_clickedPart++ % parts.Count];
        MedicalMod.Log($"[dev] clicking {b.Name} of {parts.Count}");
        // Runs the handlers connected to the Pressed signal without any input event.
        b.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Opens the first medical bed's Treatment tab.
    /// </summary>
    public static void OpenWardBedPanel()
    {
        // Takes the first designated bed and opens it the same way OpenPatientPanel opens a
        // patient, using MedicalBedInfo.
        var bed = MedicalBeds.Designated().FirstOrDefault();
        if (bed == null) { MedicalMod.Log("[dev] no medical bed"); return; }
        Ascent.UI.Selection.Clear();
        Ascent.UI.Selection.Select(bed);
        var info = new MedicalBedInfo();
        Ascent.UI.SelectionInfo.OpenEntityInfo(info, bed);
        info.EnsureContent();
        MedicalMod.Log($"[dev] opened the Treatment tab of {bed.ShortNameOrLabel} @ {MedicalBeds.Anchor(bed)}");
    }

    /// <summary>
    /// Presses the first visible "Operate" button the way a player would: if it is DISABLED,
    /// say so and stop, exactly as a player could not; if it is enabled, emit the game's own
    /// Pressed signal.
    /// </summary>
    public static void PressFirstOperate()
    {
        // The first visible Button named Operate in depth-first tree order, searched from the game
        // UI root.
        var b = FindButton(GameUI.Instance, "Operate");
        if (b == null) { MedicalMod.Log("[dev] no Operate button on screen"); return; }
        // Logs text, disabled state, parent row, size and position so the button that was picked
        // can be checked.
        MedicalMod.Log($"[dev] pressing '{b.Text}' (disabled={b.Disabled}) in row {b.GetParent()?.Name}, size {b.Size}, at {b.GlobalPosition}");
        if (b.Disabled)
        {
            MedicalMod.Log("[dev] the button is disabled: a player could not press it, so neither do we");
            return;
        }
        b.EmitSignal(BaseButton.SignalName.Pressed);
    }

    /// <summary>
    /// Depth-first search for the first visible Button whose node name equals name; a matching
    /// button that is not visible is passed over, but its children are still searched.
    /// </summary>
    static Button FindButton(Godot.Node n, string name)
    {
        if (n == null) return null;
        if (n is Button b && b.Name == name && b.IsVisibleInTree()) return b;
        foreach (var c in n.GetChildren(false))
        {
            var r = FindButton(c, name);
            if (r != null) return r;
        }
        return null;
    }

    /// <summary>
    /// Writes the root viewport's image as a PNG under a fixed name in the temp folder, replacing
    /// the previous shot; the logged value is the Error that SavePng returns.
    /// </summary>
    public static void ScreenshotViewport()
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashmedical_shot.png");
        var err = GameUI.Instance.GetTree().Root.GetTexture().GetImage().SavePng(path);
        MedicalMod.Log($"[dev] screenshot {path}: {err}");
    }

    /// <summary>
    /// One stack of two kits is spawned at the walkable cell nearest the map cell offset by (4, 0,
    /// 4) from the first colonist.
    /// </summary>
    public static void SpawnKits()
    {
        var h = Colonists.FirstOrDefault();
        var dec = Dec.Database<ItemDec>.Get("AshMed_SurgicalKit");
        if (h == null || dec == null) { MedicalMod.Log($"[dev] no colonist, or no kit dec ({dec})"); return; }
        var at = RenriMex.NativeKit.CarryCore.NearestWalkable(h.PositionWorld.ToMapSpace() + new Godot.Vector3I(4, 0, 4));
        var kit = (Item)dec.MakeEntity();
        kit.StackCount = 2;
        kit.Spawn(h.Map, at.ToWorldSpace(), Vector3.Zero, false);
        // ReportKits logs its own line as well and returns the same text, which is embedded here.
        MedicalMod.Log($"[dev] 2 surgical kits at {at}; {ReportKits()}");
    }

    /// <summary>
    /// Counts spawned or stored kits through EntitySelector by summing stack sizes, and checks
    /// whether the SmithingBench dec lists the kit among its craftables.
    /// </summary>
    public static string ReportKits()
    {
        var dec = Dec.Database<ItemDec>.Get("AshMed_SurgicalKit");
        int have = EntitySelector.GetSpawnedOrStoredItems(i => i.ItemDec == dec).Sum(i => i.StackCount);
        // The coalescing turns a missing bench dec or craftables list into false.
        bool craftable = Dec.Database<CraftingStationDec>.Get("SmithingBench")?.Craftables?.Contains(dec) ?? false;
        var msg = $"kits in the colony: {have}, on the smithing bench: {craftable}, treatment quality: {dec?.TreatmentQuality}, icon: {dec?.Icon != null}";
        MedicalMod.Log("[dev] " + msg);
        return msg;
    }

    /// <summary>
    /// Moves the camera to the first carry job, between the lift spot and the body, turned
    /// toward the body.
    /// </summary>
    public static void CameraOnLift()
    {
        // Only the first carry job is framed.
        var j = RenriMex.NativeKit.CarryCore.Jobs.FirstOrDefault();
        if (j == null) { MedicalMod.Log("[dev] nobody is carrying"); return; }
        // The standing spot falls back from the lift point to the approach point to the carrier's
        // position; the facing point falls back from the lift face to the body.
        var spot = j.LiftAt ?? j.Approach ?? j.Carrier.PositionWorld;
        var face = j.LiftFace ?? j.Body.PositionWorld;
        // Zeroing Y keeps the direction horizontal, so it yields only a yaw.
        var d = face - spot;
        d.Y = 0;
        // Atan2(X, Z) gives the heading of d in degrees, 0 along +Z; e.g. d = (1, 0, 1) gives 45,
        // and the added 70 swings the view off that line.
        float yaw = Mathf.RadToDeg(Mathf.Atan2(d.X, d.Z)) + 70f;
        // The camera sits halfway from the spot toward the face point and 0.8 above it.
        Ascent.Maps.CameraManager.OverridePositionAndRotation(
            spot + d * 0.5f + new Vector3(0f, 0.8f, 0f),
            new Vector3(0f, yaw, 0f),
            0.22f,
            true);
        MedicalMod.Log($"[dev] camera on {j.Carrier.ShortNameOrLabel} lifting {j.Body.ShortNameOrLabel}, yaw {yaw:0}");
    }

    public static void CameraOnSurgeon()
    {
        var s = Surgery.SurgeonAtWork;
        if (s == null) { MedicalMod.Log("[dev] no surgeon at work"); return; }
        var p = Surgery.PatientAtWork;
        // With no patient the direction is Vector3.Forward, so the camera still gets a heading.
        var dir = p != null ? (p.PositionWorld - s.PositionWorld) : Vector3.Forward;
        // From the surgeon toward the patient, close and at table height.
        float yaw = Mathf.RadToDeg(Mathf.Atan2(dir.X, dir.Z)) + 30f;
        // Placed 1.1 units from the surgeon toward the patient and 1.0 up.
        Ascent.Maps.CameraManager.OverridePositionAndRotation(
            s.PositionWorld + dir.Normalized() * 1.1f + new Vector3(0f, 1.0f, 0f),
            new Vector3(0f, yaw, 0f),
            0.065f,
            true);
        MedicalMod.Log($"[dev] camera on {s.ShortNameOrLabel}'s hands, yaw {yaw:0}");
    }

    /// <summary>
    /// How far the surgeon's bones stand from the bed's centre line, and where the patient's
    /// bones lie across it.
    /// </summary>
    public static void ReportSurgeonClearance()
    {
        var s = Surgery.SurgeonAtWork;
        // The bed is found under the patient, not under the surgeon.
        var bed = Surgery.PatientAtWork != null ? MedicalBedSleep.BedUnder(Surgery.PatientAtWork) : null;
        var skel = RenriMex.NativeKit.DrapePosePatch.GetSkeleton(s);
        // Stops unless both a bed under the patient and the surgeon's skeleton are found.
        if (bed == null || skel == null) { MedicalMod.Log("[dev] no surgeon at a bed"); return; }
        // World right turned by the bed's Y rotation is the bed's sideways axis, so a dot product
        // with it gives the offset from the bed's centre line.
        var across = Vector3.Right.Rotated(Vector3.Up, bed.Rotation.Y);
        foreach (var bone in new[] { "DEF-foot.L", "DEF-foot.R", "DEF-shin.L", "DEF-shin.R",
                                     "DEF-thigh.L", "DEF-thigh.R", "DEF-Hips", "DEF-Chest",
                                     "DEF-Head", "DEF-hand.L", "DEF-hand.R" })
        {
            // Bones that are missing from the rig are skipped.
            int b = skel.FindBone(bone);
            if (b < 0) continue;
            // GetBoneGlobalPose is relative to the skeleton, so it is multiplied by the skeleton's
            // global transform to reach world space.
            var at = skel.GlobalTransform * skel.GetBoneGlobalPose(b).Origin;
            // Absolute value: only the distance counts, not the side.
            MedicalMod.Log($"[dev] clearance {bone}: {Mathf.Abs((at - bed.PositionWorld).Dot(across)):0.00} m from the bed's centre line, height {at.Y:0.00}");
        }
        MedicalMod.Log($"[dev] clearance {s.ShortNameOrLabel} root: {Mathf.Abs((s.PositionWorld - bed.PositionWorld).Dot(across)):0.00} m");
        MedicalMod.Log($"[dev] bed {bed.Dec?.DecName}: spot height {bed.BedDec.SleepSpot.Y:0.00}, floor {bed.PositionWorld.Y:0.00}");
        // The patient's bones, signed across the bed.
        var patient = RenriMex.NativeKit.DrapePosePatch.GetSkeleton(Surgery.PatientAtWork);
        if (patient == null) return;
        foreach (var bone in new[] { "DEF-Head", "DEF-Chest", "DEF-Hips", "DEF-thigh.L",
                                     "DEF-shin.L", "DEF-foot.L", "DEF-forearm.L", "DEF-hand.L", "DEF-hand.R" })
        {
            int b = patient.FindBone(bone);
            if (b < 0) continue;
            var at = patient.GlobalTransform * patient.GetBoneGlobalPose(b).Origin;
            // The patient's offsets keep their sign, printed with an explicit plus or minus, so
            // the two sides of the bed can be told apart.
            MedicalMod.Log($"[dev] patient {bone}: across {(at - bed.PositionWorld).Dot(across):+0.00;-0.00}, height {at.Y:0.00}");
        }
    }

    /// <summary>
    /// Empties the selection, so commands that start from SelectedColonist use their fallbacks.
    /// </summary>
    public static void ClearSelection() => Ascent.UI.Selection.Clear();

    /// <summary>
    /// Toggles the surgery tool preview on a standing colonist, logging each tool's mesh
    /// bounds and material beside the game's own tools.
    /// </summary>
    public static void PreviewTools()
    {
        // PreviewOn doubles as the toggle: non-null means the preview is on, and this call turns
        // it off.
        if (SurgeryTools.PreviewOn != null)
        {
            SurgeryTools.PreviewOn = null;
            MedicalMod.Log("[dev] tool preview off");
            return;
        }
        // IsDowned != true also admits a colonist whose Health is null.
        var h = Colonists.FirstOrDefault(c => !MedicalCarry.OnAnyBed(c) && c.Health?.IsDowned != true);
        if (h == null) { MedicalMod.Log("[dev] no colonist to hold the tools"); return; }
        SurgeryTools.PreviewOn = h;

        // Logs each tool dec's mesh bounds, or NONE when the dec or its mesh is missing.
        foreach (var n in SurgeryTools.AllTools)
        {
            var dec = Dec.Database<DisplayToolDec>.Get(n);
            var a = dec?.Mesh?.GetAabb();
            MedicalMod.Log($"[dev] {n}: mesh {(a.HasValue ? a.Value.ToString() : "NONE")}, material {dec?.Material?.GetType().Name}");
        }
        // The game's own equipment, for comparison.
        foreach (var n in new[] { "Hammer", "WoodAxe" })
        {
            var dec = Dec.Database<DisplayToolDec>.Get(n);
            var a = dec?.Mesh?.GetAabb();
            MedicalMod.Log($"[dev] game's {n}: mesh {a}");
        }
        // Aims 1.0 above the holder and passes null for the rotation.
        Ascent.Maps.CameraManager.OverridePositionAndRotation(
            h.PositionWorld + new Vector3(0f, 1.0f, 0f),
            null, 0.065f, true);
        MedicalMod.Log($"[dev] {h.ShortNameOrLabel} holds the tools at {h.PositionWorld}");
    }

    public static void CameraOnPreview()
    {
        // Does nothing while the preview is off.
        var h = SurgeryTools.PreviewOn;
        if (h != null)
            Ascent.Maps.CameraManager.OverridePositionAndRotation(
                h.PositionWorld + new Vector3(0f, 1.0f, 0f),
                null, 0.065f, true);
    }

    /// <summary>
    /// Places the tray, lamp, drip stand, screen and cabinet at fixed offsets around the first
    /// operating table on the map.
    /// </summary>
    public static void PlaceGear()
    {
        // Local helper that returns null when the StaticEntityDec is missing.
        Entity Static(string n) => Dec.Database<StaticEntityDec>.Get(n)?.MakeEntity();
        var map = Colonists.FirstOrDefault()?.Map;
        // The first spawned Bed that BedTiers.IsTable accepts.
        var table = map?.GetSpawnedEntities<Bed>().FirstOrDefault(BedTiers.IsTable);
        if (table == null) { MedicalMod.Log("[dev] place a table first"); return; }
        // Every piece is offset by whole map cells from the table's cell.
        var at = table.PositionWorld.ToMapSpace();
        void Put(Entity e, string name, int dx, int dz)
        {
            int x = at.X + dx, z = at.Z + dz;
            // Y is the terrain height at that cell, so each piece sits on the ground.
            var p = new Vector3I(x, map.GetTerrainHeightAtPosition(x, z), z);
            e.Spawn(map, p.ToWorldSpace(), Vector3.Zero, true);
            MedicalMod.Log($"[dev] {name} at {p}");
        }
        Put(Static("AshMed_InstrumentTray"), "tray", 2, 1);
        Put(Static("AshMed_SurgicalLamp"), "lamp", -2, 0);
        Put(Static("AshMed_DripStand"), "drip stand", 2, -1);
        Put(Static("AshMed_SterileScreen"), "screen", 0, 3);
        // The cabinet comes from the StorageDec database rather than StaticEntityDec.
        Put(Dec.Database<StorageDec>.Get("AshMed_MedicineCabinet")?.MakeEntity(),
            "cabinet", -3, 3);
    }

    /// <summary>
    /// Queues a build plan for every piece, has a smithing bench bill two kits, and lays the
    /// materials for all of it on the ground near the first colonist.
    /// </summary>
    public static void ProofBegin()
    {
        var h = Colonists.FirstOrDefault();
        var map = h?.Map;
        if (map == null) { MedicalMod.Log("[proof] no colony"); return; }

        // Everyone builds, hauls and crafts, and does nothing else.
        foreach (var colonist in Colonists)
            foreach (var w in Dec.Database<WorkCategoryDec>.List)
                colonist.Priorities.SetPriority(w,
                    w.DecName == "Construction" ? 1 :
                    w.DecName == "Hauling"      ? 2 :
                    w.DecName == "Crafting"     ? 3 : 0);
        // c is the first colonist's cell; plans, the bench and the material piles are all placed
        // relative to it.
        var c = h.PositionWorld.ToMapSpace();

        int planned = 0;
        // Running total per item, from each spawned site's build costs and the doubled kit recipe.
        var mats = new System.Collections.Generic.Dictionary<ItemDec, int>();
        // dx and dz persist across pieces, so each piece continues the scan where the previous one
        // stopped.
        int dx = -12, dz = -9;
        foreach (var name in GearDecs)
        {
            var plan = Dec.Database<EntityDec>.Get("BuildSite_" + name);
            if (plan == null) { MedicalMod.Log("[proof] FAIL no construction plan for " + name); continue; }
            bool done = false;
            for (int tries = 0; tries < 200 && !done; tries++)
            {
                int x = c.X + dx, z = c.Z + dz;
                // The grid steps 4 cells in x from -12 to 12, then moves 4 in z. From (-12, -9)
                // the spots run (-12, -9), (-8, -9) up to (12, -9), then (-12, -5); once dz passes
                // 16 it restarts at -16.
                dx += 4;
                if (dx > 12) { dx = -12; dz += 4; }
                if (dz > 16) dz = -16;
                var p = new Vector3I(x, map.GetTerrainHeightAtPosition(x, z), z).ToWorldSpace();
                // A new entity on each attempt; rejected ones are never spawned.
                var e = plan.MakeEntity();
                if (!e.CanSpawnAt(map, p, Vector3.Zero, false)) continue;
                // A spot must also be reachable by the first colonist, with the route ending
                // beside it.
                if (!h.PathFinder.IsPathReachable(p, Ascent.Maps.Pathfinder.PathEndBehavior.EndRouteAtAdjacent)) continue;
                e.Spawn(map, p, Vector3.Zero, false);
                // Only a spawned BuildSite that reports costs adds to the totals.
                if (e is BuildSite site && site.GetBuildCosts() is { } costs)
                    foreach (var kv in costs)
                        mats[kv.Key] = (mats.TryGetValue(kv.Key, out int cur) ? cur : 0) + kv.Value;
                MedicalMod.Log($"[proof] plan for {name} at {p.ToMapSpace()}");
                planned++;
                done = true;
            }
            if (!done) MedicalMod.Log("[proof] FAIL the game refused every spot for " + name);
        }

        // Use the first smithing bench on the map, or place one.
        CraftingStation bench = map.GetSpawnedEntities<CraftingStation>()
            .FirstOrDefault(b => b?.Dec?.DecName == "SmithingBench");
        // A missing bench is spawned 3 cells along both axes from the colonist.
        if (bench == null)
        {
            bench = (CraftingStation)Dec.Database<CraftingStationDec>.Get("SmithingBench").MakeEntity();
            int bx = c.X + 3, bz = c.Z + 3;
            bench.Spawn(map, new Vector3I(bx, map.GetTerrainHeightAtPosition(bx, bz), bz).ToWorldSpace(), Vector3.Zero, true);
            MedicalMod.Log("[proof] no smithing bench here: one placed");
        }

        // A bill for two kits.
        var kit = Dec.Database<ItemDec>.Get("AshMed_SurgicalKit");
        // A fixed-amount bill for two kits; the recipe ingredients are doubled into the totals to
        // match.
        var bill = bench.AddBill(kit);
        bill.SetTargetMode(Ascent.Entities.BillTargetMode.SetAmount);
        bill.TargetQuantity = 2;
        foreach (var kv in kit.Recipe.Ingredients)
            mats[kv.Key] = (mats.TryGetValue(kv.Key, out int cur) ? cur : 0) + kv.Value * 2;

        // 25% over what is needed, in stacks of the item's own stack size, laid in rows
        // near the colonist.
        int px = c.X - 4, pz = c.Z - 4;
        int sx = 0;
        foreach (var kv in mats)
        {
            // Each total is raised by 25% and rounded up: 10 becomes 13, and with a stack size of
            // 5 that lays stacks of 5, 5 and 3.
            int left = (int)Math.Ceiling(kv.Value * 1.25);
            while (left > 0)
            {
                var item = (Item)kv.Key.MakeEntity();
                // Max with 1 keeps a stack size of zero from leaving left unchanged and looping
                // forever.
                int take = Math.Min(left, Math.Max(1, kv.Key.MaxStackCount));
                item.StackCount = take;
                left -= take;
                sx++;
                item.Spawn(map, new Vector3I(px, map.GetTerrainHeightAtPosition(px, pz), pz).ToWorldSpace(), Vector3.Zero, true);
                // Piles run along x from c.X-4 to c.X+4, nine to a row, and each new row is one
                // cell lower in z.
                if (++px > c.X + 4) { px = c.X - 4; pz -= 1; }
            }
        }

        MedicalMod.Log($"[proof] {planned} of {GearDecs.Length} plans, a bill for 2 kits, {sx} stacks of materials: " +
                       string.Join(", ", mats.Select(k => $"{k.Value} {k.Key.DecName}")));
    }

    /// <summary>
    /// Raises the medicine cabinet's storage priority, sets everyone to doctoring and hauling,
    /// and lays medicine and kits on the floor beside the cabinet.
    /// </summary>
    public static void ProofStockCabinet()
    {
        var map = Colonists.FirstOrDefault()?.Map;
        var cab = map?.GetSpawnedEntities<StorageContainer>()
            .FirstOrDefault(e => e?.Dec?.DecName == "AshMed_MedicineCabinet");
        if (cab == null) { MedicalMod.Log("[proof] no cabinet"); return; }
        // The largest value of the StoragePriority enum.
        cab.CurrentPriority = Enum.GetValues(typeof(StoragePriority)).Cast<StoragePriority>().Max();
        // Doctor work is set to 1, Hauling to 2 and every other category to 0.
        foreach (var h in Colonists)
            foreach (var w in Dec.Database<WorkCategoryDec>.List)
                h.Priorities.SetPriority(w,
                    w.DecName == "Doctor" ? 1 :
                    w.DecName == "Hauling" ? 2 : 0);
        var c = cab.PositionWorld.ToMapSpace();
        // Piles go two cells past the cabinet in z, one cell apart in x: medicine at (c.X+2,
        // c.Z+2), kits at (c.X+3, c.Z+2).
        int x = c.X + 2;
        foreach (var (name, n) in new[] { ("Medicine", 6), ("AshMed_SurgicalKit", 2) })
        {
            var it = (Item)Dec.Database<ItemDec>.Get(name).MakeEntity();
            it.StackCount = n;
            it.Spawn(map, new Vector3I(x, map.GetTerrainHeightAtPosition(x, c.Z + 2), c.Z + 2).ToWorldSpace(),
                Vector3.Zero, true);
            x += 1;
        }
        MedicalMod.Log($"[proof] cabinet priority {cab.CurrentPriority}; 6 medicine and 2 kits on the floor beside it; free volume {cab.FreeVolume}");
    }

    public static void CameraOnCabinet()
    {
        var h = Colonists.FirstOrDefault();
        // The cabinet is looked up by dec name among StaticEntities and the camera aims 1 unit
        // above it.
        var cab = h?.Map?.GetSpawnedEntities<StaticEntity>()
            .FirstOrDefault(e => e?.Dec?.DecName == "AshMed_MedicineCabinet");
        if (cab != null)
            Ascent.Maps.CameraManager.OverridePositionAndRotation(
                cab.PositionWorld + new Vector3(0f, 1.0f, 0f),
                null, 0.08f, true);
        else MedicalMod.Log("[dev] no medicine cabinet on the map");
    }

    /// <summary>
    /// The punch list in one line: construction sites left, what is built, the kit bill,
    /// kit count and the cabinet's contents.
    /// </summary>
    public static void ProofReport()
    {
        var map = Colonists.FirstOrDefault()?.Map;
        // Silent when there is no colony.
        if (map == null) return;
        int sites = 0;
        foreach (var e in map.GetSpawnedEntities<BuildSite>())
            if (e?.Dec?.DecName is string n && n.StartsWith("BuildSite_AshMed_", StringComparison.Ordinal)) sites++;
        // For each piece the prefix is dropped from the name and spawned entities with that dec
        // are counted, e.g. OperatingTable=1.
        var built = GearDecs.Select(n => $"{n.Replace("AshMed_", "")}={map.GetSpawnedEntities<Entity>().Count(e => e?.Dec?.DecName == n)}");
        var bench = map.GetSpawnedEntities<CraftingStation>().FirstOrDefault(b => b?.Dec?.DecName == "SmithingBench");
        // The first bill on the bench whose output is the kit; when none is listed the report says
        // finished or gone.
        var kitBill = bench?.Bills.FirstOrDefault(b => b.OutputItem?.DecName == "AshMed_SurgicalKit");
        var kitBillState = kitBill != null
            ? $"kit bill: left {kitBill.TargetQuantity}, work {kitBill.Work:0.#}/{kitBill.OutputItem.Recipe.WorkAmount}, worker {kitBill.Worker?.ShortNameOrLabel ?? "none"}"
            : "kit bill finished or gone";
        // Kits are counted on the ground, in storage and in colonists' hands.
        var cabs = map.GetSpawnedEntities<StorageContainer>().Where(e => e?.Dec?.DecName == "AshMed_MedicineCabinet").ToList();
        var cabBits = cabs.Count == 0 ? "no cabinet yet"
            : "cabinet holds: " + string.Join(", ", cabs.SelectMany(k => k.GetContents()).Select(i => $"{i.StackCount} {i.ItemDec.DecName}"));
        // The sum is built from spawned items, then from every storage container's contents, then
        // from kits being hauled by any Human.
        int kits = map.GetSpawnedEntities<Item>().Where(i => i?.ItemDec?.DecName == "AshMed_SurgicalKit").Sum(i => i.StackCount);
        kits += map.GetSpawnedEntities<StorageContainer>().SelectMany(k => k.GetContents()).Where(i => i.ItemDec.DecName == "AshMed_SurgicalKit").Sum(i => i.StackCount);
        kits += map.GetSpawnedEntities<Human>().Where(h => h?.Haul?.HauledItem?.ItemDec?.DecName == "AshMed_SurgicalKit").Sum(h => h.Haul.HauledItem.StackCount);
        MedicalMod.Log($"[proof] sites left {sites}; built {string.Join(" ", built)}; {kitBillState}; kits {kits}; {cabBits}");
    }

    public static void CameraOnTable()
    {
        var h = Colonists.FirstOrDefault();
        // Aims 0.5 above the first table with a fixed yaw of -135 degrees.
        var t = h?.Map?.GetSpawnedEntities<Bed>().FirstOrDefault(BedTiers.IsTable);
        if (t != null)
            Ascent.Maps.CameraManager.OverridePositionAndRotation(
                t.PositionWorld + new Vector3(0f, 0.5f, 0f), new Vector3(0, -135f, 0),
                0.12f, true);
        else MedicalMod.Log("[dev] no operating table on the map");
    }


    /// <summary>
    /// While on, saves the viewport as numbered JPEG frames, about fifteen a second.
    /// </summary>
    static bool _recording;
    /// <summary>
    /// Minimum gap in milliseconds between saved frames: 1000 / 66 is about 15.
    /// </summary>
    const ulong RecordEveryMs = 66; // ~15 fps

    /// <summary>
    /// Fixed folder under the temp path, created when recording is turned on.
    /// </summary>
    static readonly string RecordDir = System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "ashmedical_frames");

    public static void ToggleRecording()
    {
        // CreateDirectory does nothing if the folder exists, so turning recording on again reuses
        // it and earlier frames stay.
        _recording = !_recording;
        if (_recording) System.IO.Directory.CreateDirectory(RecordDir);
        MedicalMod.Log($"[dev] recording {(_recording ? "on" : "off")}: {RecordDir}");
    }

    /// <summary>
    /// Engine ticks of the last saved frame; it starts at zero, so the first tick after turning on
    /// saves a frame at once.
    /// </summary>
    static ulong _lastFrameMs;

    /// <summary>
    /// Polled every frame; saves one frame whenever the interval has passed.
    /// </summary>
    internal static void RecordTick()
    {
        if (!_recording) return;
        var now = Godot.Time.GetTicksMsec();
        // Skips frames until at least 66 ms have passed since the last save.
        if (now - _lastFrameMs < RecordEveryMs) return;
        _lastFrameMs = now;
        var img = GameUI.Instance.GetTree().Root.GetTexture().GetImage();
        // Names are the tick count padded to twelve digits, so they sort by time; JPEG quality
        // 0.88.
        img.SaveJpg(System.IO.Path.Combine(RecordDir, $"f{now:D12}.jpg"), 0.88f);
    }

    /// <summary>
    /// Slot name shared by SaveTestGame and ReloadTestGame.
    /// </summary>
    const string TestSave = "utk-surgery-test";

    /// <summary>
    /// Saves to the dedicated test slot.
    /// </summary>
    public static void SaveTestGame()
    {
        // Invoked by name, so a change in the game's signature degrades at run time.
        HarmonyLib.AccessTools.Method(typeof(SaveMenu), "StartSaveToFile",
            new[] { typeof(string), typeof(bool) }).Invoke(null, new object[] { TestSave, false });
        // The queue count is read when the save is started.
        MedicalMod.Log($"[dev] saving to {TestSave}; {Surgery.Queue.Count} queued");
    }

    /// <summary>
    /// Loads the test slot, then closes the main menu and any dialogue.
    /// </summary>
    public static void ReloadTestGame()
    {
        // Callback for after the load: closes the main menu if it is open, opens the game UI and
        // closes all dialogs; an exception is logged rather than passed back to the loader.
        System.Action close = () =>
        {
            try { if (MainMenu.IsOpen) MainMenu.Close(); GameUI.Open(); DialogMaker.CloseAll(); }
            catch (System.Exception e) { MedicalMod.Log("[dev] after load: " + e.Message); }
        };
        // Resolved by name without a parameter list; the slot name and the callback are passed in
        // that order.
        HarmonyLib.AccessTools.Method(typeof(Ascent.UI.SaveMenu), "StartLoadFromFile")
            .Invoke(null, new object[] { TestSave, close });
        MedicalMod.Log($"[dev] loading {TestSave}");
    }

    /// <summary>
    /// The surgery queue with each order's wound and odds, every surgeon's odds on a medical
    /// bed, and the wounds of every colonist with an operable one.
    /// </summary>
    public static void ReportSurgery()
    {
        MedicalMod.Log($"[dev] ===== surgery: {Surgery.Queue.Count} queued =====");
        foreach (var o in Surgery.Queue)
        {
            // Null means the wound the order points at no longer exists.
            var inj = Surgery.TargetOf(o);
            MedicalMod.Log($"[dev]   {o} of {o.Patient.ShortNameOrLabel}: in a medical bed=" +
                           $"{Surgery.BedFactor(o.Patient) != null}, " +
                           (inj == null ? "wound gone" : $"wound {inj.Amount:0} treated={inj.IsTreated} quality={inj.TreatmentQuality:0.00}"));
            // The odds the best surgeon would get here.
            var s = Surgery.BestSurgeon(o.Patient);
            // Odds are computed only when BedFactor gives a value; with no best surgeon, a skill
            // of 10 is assumed.
            var factor = Surgery.BedFactor(o.Patient);
            if (factor != null)
            {
                // Odds returns a four-item tuple, printed as four percentages.
                var od = Surgery.Odds(s != null ? Surgery.SkillOf(s) : 10, factor.Value,
                    true, Surgery.DeathKept(o.Patient));
                MedicalMod.Log($"[dev]     place: {Surgery.PlaceName(o.Patient)}, factor {factor.Value:0.###}, " +
                               $"death kept {Surgery.DeathKept(o.Patient):0.##}; " +
                               $"{(s != null ? s.ShortNameOrLabel : "a Medicine 10")} {od.Item1:P1}/{od.Item2:P1}/{od.Item3:P1}/{od.Item4:P1}");
            }
        }
        // And each surgeon's odds on a medical bed with medicine.
        foreach (var h in Colonists)
        {
            int lvl = Surgery.SkillOf(h);
            // Colonists whose Medicine skill is below 3 are left out; the rest are scored with a
            // fixed factor of 0.85, medicine present and death kept 1.0.
            if (lvl >= Surgery.MinSkill)
            {
                var od = Surgery.Odds(lvl, Surgery.MedicalBedFactor, true, 1.0);
                MedicalMod.Log($"[dev]   surgeon {h.ShortNameOrLabel} Medicine {lvl}: medical bed with medicine " +
                               $"{od.Item1:P0}/{od.Item2:P0}/{od.Item3:P0}/{od.Item4:P1}");
            }
        }
        // And every wound, per part, of colonists with something operable.
        foreach (var h in Colonists)
        {
            var t = h.Health as ComplexHealthTracker;
            // Only colonists with a ComplexHealthTracker and something operable are listed.
            if (t == null || Surgery.Operable(h).Count() == 0) continue;
            foreach (var kv in t.Injuries)
            {
                if (kv.Value == null || kv.Value.Count == 0) continue;
                // Amounts print to three decimals, fragments are marked, and treated wounds show
                // their quality.
                string bits = string.Join(", ", kv.Value.Select(i => $"{(Fragments.IsFragment(i) ? "FRAGMENT " : "")}{i.Amount:0.000}{(i.IsTreated ? $" q{i.TreatmentQuality:0.00}" : " untreated")}"));
                MedicalMod.Log($"[dev]   {h.ShortNameOrLabel} {kv.Key}: {bits}");
            }
        }
    }

    /// <summary>
    /// Dec names of the gear pieces: ProofBegin looks up BuildSite_ plus each name, and ProofReport
    /// counts built entities by these names.
    /// </summary>
    static readonly string[] GearDecs = {
        "AshMed_OperatingTable", "AshMed_InstrumentTray", "AshMed_SurgicalLamp",
        "AshMed_MedicineCabinet", "AshMed_DripStand", "AshMed_SterileScreen" };

    /// <summary>
    /// Places an operating table near the first colonist.
    /// </summary>
    public static void PlaceOperatingTable()
    {
        // The first colonist both supplies the map and serves as the origin of the search.
        var subject = Colonists.FirstOrDefault();
        var map = subject?.Map;
        if (map == null) { MedicalMod.Log("[dev] no colonist to measure from"); return; }
        PlaceBed(subject, map, "AshMed_OperatingTable");
    }

    /// <summary>
    /// Gives the first downed colonist in a bed fresh slashing wounds on the leg, arm and head.
    /// </summary>
    public static void WoundPatientInBed()
    {
        // Only a colonist who is downed and on any bed qualifies.
        var subject = Colonists.FirstOrDefault(c => c.Health?.IsDowned == true && MedicalCarry.OnAnyBed(c));
        if (subject == null) { MedicalMod.Log("[dev] nobody downed in a bed"); return; }
        var dt = Dec.Database<Ascent.Entities.DamageTypeDec>.Get("Slashing");
        // 4 points of Slashing on each of LeftLeg, RightArm and Head.
        foreach (var part in new[] { "LeftLeg", "RightArm", "Head" })
            subject.Health.Damage(new DamageData { Amount = 4f, Penetration = 100f, Type = dt, HitPart = part, ReportLabel = "wound" });
        MedicalMod.Log($"[dev] {subject.ShortNameOrLabel}: fresh wounds on the leg, arm and head");
    }

    public static void PlaceStrawBed()
    {
        var h = Colonists.FirstOrDefault();
        if (h?.Map != null) PlaceBed(h, h.Map, "AshFarm_StrawBed");
    }

    /// <summary>Places a bed of the given dec near the first colonist.</summary>
    public static void PlaceTestBed(string decName)
    {
        var h = Colonists.FirstOrDefault();
        if (h?.Map != null) PlaceBed(h, h.Map, decName);
    }

    /// <summary>
    /// Rings run from 3 to 11 cells out, but each ring scans only the row at z = origin + ring,
    /// from x - ring to x + ring; ring 3 tries seven cells from x-3 to x+3 at z+3.
    /// </summary>
    static void PlaceBed(Agent c, Map map, string decName)
    {
        var dec = Dec.Database<BedDec>.Get(decName);
        if (dec == null) { MedicalMod.Log($"[dev] no {decName} dec"); return; }
        // The bed list is taken once, before the search.
        var beds = map.GetSpawnedEntities<Bed>().ToList();
        var origin = c.PositionWorld.ToMapSpace();
        for (int ring = 3; ring < 12; ring++)
            for (int i = -ring; i <= ring; i++)
            {
                int x = origin.X + i, z = origin.Z + ring;
                var p = new Vector3I(x, map.GetTerrainHeightAtPosition(x, z), z);
                var w = p.ToWorldSpace();
                // Keep 4 m from every other bed (squared distance 16), so footprints don't overlap.
                if (beds.Any(b => b.PositionWorld.DistanceSquaredTo(w) < 16f)) continue;
                if (!c.PathFinder.IsPathReachable(w, Ascent.Maps.Pathfinder.PathEndBehavior.EndRouteAtAdjacent)) continue;
                var e = (Bed)dec.MakeEntity();
                e.Spawn(map, w, Vector3.Zero, true);
                // Prune runs after the new bed is spawned and before it is marked.
                MedicalBeds.Prune();
                // Tables are never marked medical; any other bed placed here is.
                if (!BedTiers.IsTable(e)) MedicalBeds.SetMedical(e, true);
                // IsMedical is read back, so the log shows the bed's actual state.
                MedicalMod.Log($"[dev] {decName} at {p}, medical={MedicalBeds.IsMedical(e)}");
                return;
            }
        MedicalMod.Log($"[dev] no room for {decName} near the colonist");
    }

    /// <summary>
    /// Marks the bed nearest the first colonist medical.
    /// </summary>
    public static void MarkNearestBedMedical()
    {
        var h = Colonists.FirstOrDefault();
        if (h?.Map == null) { MedicalMod.Log("[dev] no colonist to measure from"); return; }
        var beds = h.Map.GetSpawnedEntities<Bed>();
        // Squared distance gives the same order as distance.
        var bed = beds.OrderBy(b => b.PositionWorld.DistanceSquaredTo(h.PositionWorld)).FirstOrDefault();
        if (bed == null) { MedicalMod.Log("[dev] no bed on the map"); return; }
        // Always sets true, so running this twice leaves the bed medical.
        MedicalBeds.SetMedical(bed, true);
        MedicalMod.Log($"[dev] {bed.ShortNameOrLabel} @ {MedicalBeds.Anchor(bed)} → MEDICAL");
    }

    /// <summary>
    /// Toggles whether the selected bed is a medical bed.
    /// </summary>
    public static void ToggleSelectedBedMedical()
    {
        // The first Bed in the selection, whatever else is selected with it.
        Bed bed = null;
        try
        {
            foreach (var entity in Selection.Entities)
            {
                if (entity is Bed selected) { bed = selected; break; }
            }
        }
        catch { /* an empty or transient selection is handled below */ }
        if (bed == null) { MedicalMod.Log("[dev] select a bed first"); return; }
        // The new state is the opposite of the current one, read just before it is set.
        bool next = !MedicalBeds.IsMedical(bed);
        MedicalBeds.SetMedical(bed, next);
        MedicalMod.Log($"[dev] {bed.ShortNameOrLabel} @ {MedicalBeds.Anchor(bed)} → {(next ? "MEDICAL" : "ordinary")}");
    }
}
