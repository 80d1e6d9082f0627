/*
 * ShouldRest, NeedsTreatment and Starving read patient state from the health tracker and needs.
 * OnCooldown both checks a patient and records the proposal, so calling it changes state. The
 * medic queries count player humans who are not dead or downed and have a positive
 * Doctor.Priority, caching the count per map and per game time. On an exception, Starving and
 * OnCooldown return false and the medic queries return true, so errors fall back to letting
 * callers go ahead.
 */
using System.Collections.Generic;
using System.Linq;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshMedical;

/// <summary>
/// Shared by the hospital-bed patches: the one question "does <paramref name="a"/>
/// belong in a bed", and the small amount of state that keeps the mod from re-proposing
/// the same patient every frame.
/// </summary>
internal static class BedRest
{
    /// <summary>At or below this normalized food need a patient counts as starving.</summary>
    internal const float StarvingBelow = 0.15f;

    /// <summary>Seconds a proposed patient is left alone before being asked again.</summary>
    private const double ReproposeCooldownSeconds = 60;

    /// <summary>
    /// Maps each agent reference to the game-seconds time it was last proposed; entries are removed
    /// only by the pruning in OnCooldown.
    /// </summary>
    private static readonly Dictionary<Agent, double> _lastProposed = new();

    /// <summary>The injury-ratio threshold, read from the settings on every call.</summary>
    internal static float RestHealthRatio => MedicalTunables.RestHealthRatio;

    /// <summary>
    /// Untreated injuries, and either bleeding or badly hurt.
    /// </summary>
    internal static bool ShouldRest(Agent? a)
    {
        if (a?.Health is not ComplexHealthTracker ht) return false;
        if (!ht.AllInjuries.Any(inj => !inj.IsTreated)) return false;
        // Example: with a threshold of 0.5, a patient at ratio 0.6 who is not bleeding stays up,
        // while any positive bleed rate sends him to rest.
        return ht.BleedRate > 0 || ht.HealthRatio < RestHealthRatio;
    }

    /// <summary>Has any injury left untreated.</summary>
    internal static bool NeedsTreatment(Agent? a) =>
        a?.Health is ComplexHealthTracker ht && ht.AllInjuries.Any(inj => !inj.IsTreated);

    /// <summary>
    /// Starving: the food need is at or below <see cref="StarvingBelow"/>.
    /// </summary>
    internal static bool Starving(Agent? a)
    {
        // A null agent throws inside the try and ends up as false.
        try { return a!.Needs.GetNormalizedValue(NeedDecOf.Food) <= StarvingBelow; }
        catch { return false; }
    }

    /// <summary>
    /// True if this patient was proposed for rest less than a minute of game time ago.
    /// Keyed by the agent object, so a game reload (which recreates them) clears it.
    /// </summary>
    internal static bool OnCooldown(Agent? a)
    {
        try
        {
            // With no active world, the time is taken as 0.
            var now = World.Active?.Time.CurrentTime.TotalSeconds ?? 0;
            // Example: proposed at 100 s and asked at 130 s, the 30 s gap is under 60, so this
            // returns true without refreshing the stamp. Asked at 170 s, the stamp becomes 170 and
            // the method returns false.
            if (_lastProposed.TryGetValue(a!, out var then) && now - then < ReproposeCooldownSeconds)
                return true;

            // The first call for an agent records the time and returns false, so the caller
            // proceeds and the following 60 seconds are blocked.
            _lastProposed[a!] = now;

            // Bounded: dropping expired entries keeps memory flat over a long session.
            if (_lastProposed.Count > 32)
                foreach (var gone in _lastProposed.Where(kv => now - kv.Value > ReproposeCooldownSeconds).Select(kv => kv.Key).ToList())
                    _lastProposed.Remove(gone);

            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Is there anyone assigned to Doctor work who could treat the patient, not counting
    /// the patient himself?
    /// </summary>
    internal static bool AnyMedicAvailable(Agent? patient)
    {
        // An agent with no map is treated as having a medic, so callers are not blocked.
        if (patient?.Map is not Map map) return true;

        try
        {
            var medics = QualifyingMedicCount(map);
            // Example: with two qualifying medics and the patient being one of them, the count
            // drops to 1 and this returns true. If the patient is the only medic, the count drops
            // to 0 and this returns false.
            if (patient is Human h && QualifiesAsMedic(h))
                medics--;
            return medics > 0;
        }
        catch { return true; }
    }

    /// <summary>
    /// Is there any player colonist on the map who is up and assigned to Doctor work?
    /// </summary>
    internal static bool AnyMedicOnMap(Map map)
    {
        // A null map is treated as having a medic.
        if (map == null) return true;
        try { return QualifyingMedicCount(map) > 0; }
        catch { return true; }
    }

    /// <summary>
    /// Cached per map and per game time, because several gates ask this on the same tick.
    /// </summary>
    private static double _medicStamp = double.NaN;
    private static Map? _medicStampMap;
    private static int _medicCount;

    private static int QualifyingMedicCount(Map map)
    {
        var now = World.Active?.Time.CurrentTime.TotalSeconds ?? 0;
        // The NaN initial stamp never equals any time, so the first call always counts.
        if (now == _medicStamp && ReferenceEquals(map, _medicStampMap))
            return _medicCount;

        _medicStamp = now;
        _medicStampMap = map;
        // The assignment both refreshes the cache and returns the count.
        return _medicCount = map.GetSpawnedEntities<Human>().Count(QualifiesAsMedic);
    }

    private static bool QualifiesAsMedic(Human h)
    {
        if (h.Faction != FactionDecOf.Player) return false;
        if (h.IsDeadOrDowned) return false;
        // A positive Doctor.Priority result counts as being assigned to Doctor work.
        return Doctor.Priority(h, 1) > 0;
    }
}
