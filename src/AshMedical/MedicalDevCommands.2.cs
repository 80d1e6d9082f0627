/*
 * Developer commands that wound, heal, tire or rest player colonists on the active map, and that
 * log diagnostics about auto-tend dispatch and medical beds through MedicalMod.Log. Each command
 * first picks its colonists through Map, Colonists, SelectedColonist or NearestColonist. It then
 * calls into the health tracker, the needs, Doctor, EmergencyTend, BedRest or MedicalBeds, and
 * logs what happened. The class keeps no state between calls, so the world, map and selection are
 * read again every time.
 */
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Dec;

namespace AshMedical;

/// <summary>
/// Dev conveniences for testing medicine without waiting for combat or a doctor: wound a
/// colonist so an idle doctor reacts, heal everyone, or report the auto-tend decision.
/// </summary>
internal static class MedicalDevCommands
{
    /// <summary>
    /// Null when there is no active world or it has no active map; the helpers below turn that into
    /// empty results rather than throwing.
    /// </summary>
    private static Map? Map => World.Active?.ActiveMap;

    /// <summary>
    /// Keeps only spawned humans of the player faction; with no map this is an empty sequence, so
    /// every loop over it simply does nothing.
    /// </summary>
    private static IEnumerable<Human> Colonists =>
        Map?.GetSpawnedEntities<Human>().Where(h => h.Faction == FactionDecOf.Player) ?? Enumerable.Empty<Human>();

    /// The first selected entity that is a player colonist, or null.
    private static Human? SelectedColonist()
    {
        // Returns the first player colonist in selection order; any exception while reading the
        // selection is swallowed and the method falls through to null.
        try { foreach (var entity in Selection.Entities) if (entity is Human h && h.Faction == FactionDecOf.Player) return h; }
        catch { }
        return null;
    }

    /// <summary>
    /// Fallback order: the selected colonist, then the first colonist whose health is a
    /// ComplexHealthTracker (the type that exposes bleed rate), then any colonist, and finally
    /// null.
    /// </summary>
    private static Human? NearestColonist() => SelectedColonist()
        ?? Colonists.FirstOrDefault(h => h.Health is ComplexHealthTracker)
        ?? Colonists.FirstOrDefault();

    public static void WoundNearestBleeding() => Wound(NearestColonist(), bleeding: true);

    /// Gash the SELECTED colonist's limb, so you can pin down which colonist has the problem
    /// when it reproduces.
    public static void WoundSelectedBleeding() => Wound(SelectedColonist(), bleeding: true);

    public static void BruiseNearest() => Wound(NearestColonist(), bleeding: false);

    private static void Wound(Human? h, bool bleeding)
    {
        // One check covers both a missing colonist and a colonist with no health component.
        if (h?.Health == null) { MedicalMod.Log("[dev] no colonist to wound (select one, or spawn a colony)"); return; }

        var name = bleeding ? "Slashing" : "Blunt";
        // The damage type is looked up by name, Slashing for bleeding wounds and Blunt otherwise;
        // an unknown name aborts with a log line before any damage is dealt.
        if (Database<DamageTypeDec>.Get(name) is not { } type) { MedicalMod.Log($"[dev] no '{name}' damage type"); return; }

        // 100 penetration so the armour doesn't soften the limb hit into a graze.
        h.Health.Damage(new DamageData
        {
            Amount = bleeding ? 8f : 6f,
            Penetration = 100f,
            Type = type,
            HitPart = bleeding ? "LeftLeg" : "Torso",
            ReportLabel = "wound",
        });

        // Health may not be a ComplexHealthTracker, in which case the null-conditional reads below
        // leave the bleed and health fields blank in the log.
        var tracker = h.Health as ComplexHealthTracker;
        MedicalMod.Log($"[dev] wounded {h.ShortNameOrLabel} ({name} → {(bleeding ? "LeftLeg" : "Torso")}): "
            + $"bleed={tracker?.BleedRate:P1}, health={tracker?.CurrentHealth:P0}. "
            + "An idle Doctor-priority colonist should now walk over and treat — no right-click.");
    }

    /// Cut damage onto limbs until `EmergencyTend.IsEmergency` becomes true (or the limbs run
    /// out), then report the resulting bleed and time to bleedout.
    public static void CauseBleedoutNearest()
    {
        var h = NearestColonist();
        if (h?.Health == null) { MedicalMod.Log("[dev] no colonist to wound"); return; }
        if (Database<DamageTypeDec>.Get("Slashing") is not { } type) { MedicalMod.Log("[dev] no Slashing damage type"); return; }

        // Hit one limb after another; stop the moment it's an emergency.
        string[] parts = { "LeftLeg", "RightArm", "Torso", "LeftArm", "RightLeg" };
        var tracker = h.Health as ComplexHealthTracker;
        // Emergency is tested before each hit, so a colonist already in an emergency takes no
        // damage at all; otherwise at most five hits of 12 land, one per listed part.
        for (int i = 0; i < parts.Length && !EmergencyTend.IsEmergency(tracker); i++)
        {
            h.Health.Damage(new DamageData
            {
                Amount = 12f, Penetration = 100f, Type = type,
                HitPart = parts[i], ReportLabel = "wound",
            });
            // Read again after each hit so the next loop check and the final report use what the
            // health component holds now.
            tracker = h.Health as ComplexHealthTracker;
        }

        // False here means every listed part was hit without reaching an emergency, which adds the
        // tuning note to the log.
        bool emergency = EmergencyTend.IsEmergency(tracker);
        MedicalMod.Log($"[dev] {h.ShortNameOrLabel}: bleed={tracker?.BleedRate:P0}, " +
                       $"{tracker?.TimeUntilBleedout:0}s to bleedout, emergency={emergency}. " +
                       "A Doctor-enabled colonist should now DROP work and rush over." +
                       (emergency ? "" : "  (not in emergency range — thresholds may need tuning)"));
    }

    public static void HealAllColonists()
    {
        int healed = 0;
        // ToList takes a snapshot before any health changes; the counter also counts colonists
        // whose Health is null, so it reports colonists visited rather than colonists actually
        // restored.
        foreach (var h in Colonists.ToList())
        {
            h.Health?.Restore(9999f);
            healed++;
        }
        MedicalMod.Log($"[dev] healed {healed} colonists — clean slate for the next test.");
    }

    // --- sleep: make the selected pawn sleepy, so you can watch where they lie down -------
    public static void MakeSelectedSleepy() => SetSleep(SelectedColonist(), 0.05f, "sleepy");

    public static void MakeSelectedRested() => SetSleep(SelectedColonist(), 1f, "rested");

    private static void SetSleep(Human? h, float target, string word)
    {
        if (h?.Needs == null) { MedicalMod.Log($"[dev] no colonist to make {word} (select one)"); return; }
        try
        {
            float before = h.Needs.GetNormalizedValue(NeedDecOf.Sleep);
            // Adds the gap between target and current value; for example 0.60 before and a 0.05
            // target adds -0.55. The value read back afterwards shows where the need actually
            // landed.
            h.Needs.AddValue(NeedDecOf.Sleep, target - before);
            float after = h.Needs.GetNormalizedValue(NeedDecOf.Sleep);
            MedicalMod.Log(
                $"[dev] {h.ShortNameOrLabel} Sleep {before:P0} → {after:P0} ({word}). " +
                (target < 0.5f
                    ? "They should now head for a bed (vanilla sleeps at ≤25% day / ≤50% night)."
                    : "Reset — they no longer want a bed."));
        }
        catch (Exception e) { MedicalMod.Log("[dev] could not set Sleep need: " + e.Message); }
    }

    /// Why isn't one of your doctors tending?
    public static void ReportAutoTend()
    {
        var map = Map;
        if (map == null) { MedicalMod.Log("[dev] no active map"); return; }

        // May be null; the medic filter then admits every colonist, and SafePriority reports -1
        // for each of them.
        var medicineCat = Doctor.Category;
        MedicalMod.Log("[dev] ===== auto-tend diagnosis =====");
        MedicalMod.Log($"[dev] 'Doctor' work category found: {medicineCat != null}");

        // Medics are colonists with a Doctor work priority above zero.
        var medics = Colonists.Where(h => medicineCat == null || SafePriority(h, medicineCat) > 0).ToList();
        if (medics.Count == 0)
        {
            MedicalMod.Log("[dev]   NO colonist has Doctor priority > 0 — the dispatch never even asks. Assign one.");
        }
        foreach (var m in medics)
        {
            // A medic counts as idle only when it has no active task.
            MedicalMod.Log($"[dev]   medic {m.ShortNameOrLabel}: Doctor priority={SafePriority(m, medicineCat)}, " +
                           $"idle={m.ActiveTask == null}, active={m.ActiveTask?.GetType().Name ?? "none"}");
        }

        // Who is currently being tended, and by whom, read from the live map.
        var tendedBy = new Dictionary<Agent, Human>();
        // Scans every spawned human on the map, not only colonists; the first tender found for a
        // patient is kept and later ones are ignored.
        foreach (var other in map.GetSpawnedEntities<Human>())
        {
            if (other.ActiveTask is TaskTendInjuries t && t.Patient != null &&
                !tendedBy.ContainsKey(t.Patient))
                tendedBy[t.Patient] = other;
        }

        // A patient needs at least one injury that is not treated. The score multiplies bleed by
        // 1000, so bleeding dominates: bleed 0.02 at 70% health scores 20 + 0.3 = 20.3, while a
        // patient with no bleed at 10% health scores only 0.9.
        var wounded = Colonists
            .Where(h => h.Health is ComplexHealthTracker t && !t.AllInjuries.All(i => i.IsTreated))
            .Select(h => (h, t: (ComplexHealthTracker)h.Health!))
            .OrderByDescending(p => p.t.BleedRate * 1000f + (1f - p.t.CurrentHealth))
            .ToList();

        if (wounded.Count == 0)
        {
            MedicalMod.Log("[dev]   no wounded colonists — use 'Wound nearest colonist' first.");
        }
        foreach (var (h, t) in wounded)
        {
            // Marks patients that already appear as the Patient of someone's TaskTendInjuries.
            string skip = tendedBy.TryGetValue(h, out var tender)
                ? $"  ← already tended by {tender.ShortNameOrLabel} (SKIPPED)" : "";
            string emergency = EmergencyTend.IsEmergency(t)
                ? $"  ★EMERGENCY ({t.TimeUntilBleedout:0}s to bleedout — pre-empts work)" : "";
            MedicalMod.Log($"[dev]   patient {h.ShortNameOrLabel}: bleed={t.BleedRate:P1}, " +
                           $"health={t.CurrentHealth:P0}, downed={t.IsDowned}, " +
                           $"score={t.BleedRate * 1000f + (1f - t.CurrentHealth):0.00}{emergency}{skip}");
        }

        // Can any medic reach the worst-off patient, and will that patient accept treatment?
        if (wounded.Count > 0 && medics.Count > 0)
        {
            // The list is sorted by descending score, so this is the patient ranked worst off.
            var (h, _) = wounded[0];
            MedicalMod.Log($"[dev]   -- can a medic take the worst-off ({h.ShortNameOrLabel})? --");
            foreach (var medic in medics)
            {
                bool reach = Doctor.CanReach(medic, h);
                bool accepts = Doctor.WillAcceptTreatment(h, medic);
                MedicalMod.Log($"[dev]     {medic.ShortNameOrLabel}: canReach={reach} patientWillAccept={accepts}"
                    + (reach ? "" : "  (blocked — different map, or no path to them)")
                    + (accepts ? "" : "  (patient is in a mental state or an AgentGroup — TaskPatient would never start)"));
            }
        }
        MedicalMod.Log("[dev] ===============================");
    }

    /// <summary>
    /// Returns -1 when the category is missing or the priority lookup throws; -1 fails the "&gt; 0"
    /// medic test, so such a colonist is treated as having no Doctor priority.
    /// </summary>
    private static int SafePriority(Human h, WorkCategoryDec? cat)
    {
        try { return cat == null ? -1 : h.Priorities.GetPriorityFor(cat); } catch { return -1; }
    }

    // --- medical beds ----------------------------------------------------------------------
    // These two commands make both ends checkable — the beds you've actually designated,
    // and exactly why a given pawn is or isn't held in one.

    public static void ReportMedicalBeds()
    {
        MedicalMod.Log("[dev] ===== MEDICAL BEDS =====");
        // Materialised once so the count and the loop below see the same set of beds.
        var designated = MedicalBeds.Designated().ToList();
        MedicalMod.Log($"[dev] designated: {designated.Count}  (AnyDesignated={MedicalBeds.AnyDesignated})");
        if (designated.Count == 0)
            MedicalMod.Log("[dev]   none — select a bed → Treatment tab → 'Medical bed', or use the toggle command");

        foreach (var bed in designated)
        {
            // The occupant is the first human on any medical bed within 2 world units of this
            // bed's position; it is matched by distance, not by a link to this bed.
            var occupant = Map?.GetSpawnedEntities<Human>()
                .FirstOrDefault(h => MedicalBeds.IsOnMedicalBed(h)
                    && (h.PositionWorld - bed.PositionWorld).Length() < 2f);
            // ShouldRest is tested first, so a held patient is reported as awaiting treatment even
            // when NeedsTreatment would also be true.
            string who = occupant == null ? "empty"
                : $"{occupant.ShortNameOrLabel} — "
                  + (BedRest.ShouldRest(occupant) ? "AWAITING TREATMENT (held)"
                     : BedRest.NeedsTreatment(occupant) ? "minor untreated wounds (NOT held — free to go)"
                     : "treated (free to go)");
            MedicalMod.Log($"[dev]   bed @ {MedicalBeds.Anchor(bed)}  {who}");
        }

        // Everyone with anything unhandled, or lying on a medical bed.
        foreach (var h in Colonists)
        {
            // Colonists without a ComplexHealthTracker are skipped, since their bleed and health
            // ratio cannot be read.
            if (h.Health is not ComplexHealthTracker t) continue;
            if (!BedRest.NeedsTreatment(h) && !MedicalBeds.IsOnMedicalBed(h)) continue;
            MedicalMod.Log($"[dev]   {h.ShortNameOrLabel}: shouldRest={BedRest.ShouldRest(h)} "
                + $"onMedicalBed={MedicalBeds.IsOnMedicalBed(h)} untreated={BedRest.NeedsTreatment(h)} "
                + $"starving={BedRest.Starving(h)} bleed={t.BleedRate:P0} hp={t.HealthRatio:P0} "
                + $"task={h.ActiveTask?.GetType().Name ?? "none"}");
        }
        MedicalMod.Log("[dev] =======================");
    }

    /// Select a bed and run this to mark/unmark that bed as a medical bed.
    public static void ToggleSelectedBedMedical()
    {
        Bed? bed = null;
        try
        {
            foreach (var entity in Selection.Entities)
            {
                // Only the first bed in the selection is used; a failure while reading the
                // selection leaves bed null and leads to the "select a bed" message.
                if (entity is Bed b) { bed = b; break; }
            }
        }
        catch { }
        if (bed == null) { MedicalMod.Log("[dev] select a bed first"); return; }

        // Flips the current flag, so running the command twice on the same bed returns it to its
        // original state.
        bool now = !MedicalBeds.IsMedical(bed);
        MedicalBeds.SetMedical(bed, now);
        MedicalMod.Log($"[dev] {bed.ShortNameOrLabel} @ {MedicalBeds.Anchor(bed)} → {(now ? "MEDICAL" : "ordinary")}");
    }
}
