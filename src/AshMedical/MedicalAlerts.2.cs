using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;

namespace AshMedical;

/// <summary>
/// Player alerts for wounded colonists. The alert defs are created in code, one per wound tier,
/// plus one for when nobody is assigned to Doctor work.
/// </summary>
internal static class MedicalAlerts
{
    internal const string FatalDec = "AshFatalWoundAlert";
    internal const string MajorDec = "AshMajorWoundAlert";
    internal const string MinorDec = "AshMinorWoundAlert";
    internal const string NoMedicDec = "AshNoMedicAlert";

    // One AlertDec per tier, so a colonist who is badly wounded never advertises as "wounded".
    private static AlertDec _fatal, _major, _minor, _noMedic;

    /// <summary>Idempotent — cheap once resolved.</summary>
    public static void Ensure()
    {
        try
        {
            if (_fatal is not null && _major is not null && _minor is not null && _noMedic is not null &&
                Dec.Database<AlertDec>.Get(FatalDec) == _fatal && Dec.Database<AlertDec>.Get(MajorDec) == _major &&
                Dec.Database<AlertDec>.Get(MinorDec) == _minor && Dec.Database<AlertDec>.Get(NoMedicDec) == _noMedic)
                return;

            _fatal = Make(FatalDec, "Colonist dying", "A colonist is bleeding out and will die without treatment. Make sure someone has Doctor priority in the jobs tab, or right-click the wound and choose Treat. Click to cycle the camera through every dying colonist.", "MajorThreat", new AlertWorker_WoundTier(WoundTier.Fatal));
            _major = Make(MajorDec, "Colonist badly wounded", "A colonist is badly hurt. Assign a colonist to Doctor work and they will be treated automatically. Click to cycle the camera through the badly wounded.", "MinorThreat", new AlertWorker_WoundTier(WoundTier.Major));
            _minor = Make(MinorDec, "Colonist wounded", "A colonist has a minor untreated wound. A colonist on Doctor work will tend it. Click to cycle the camera through the lightly wounded.", "Neutral", new AlertWorker_WoundTier(WoundTier.Minor));
            _noMedic = Make(NoMedicDec, "No medic assigned", "A colonist is wounded but nobody is assigned to Doctor work, so no one will treat them. Open the jobs tab and give a colonist Doctor priority, or treat the wound by right-clicking the patient.", "MajorThreat", new AlertWorker_NoMedic());
        }
        catch (Exception e)
        {
            MedicalMod.Log($"[alert] Ensure failed: {e.Message}");
        }
    }

    /// <summary>Reuses an existing AlertDec of this name.</summary>
    private static AlertDec Make(string decName, string label, string description,
        string severity, AlertWorker worker)
    {
        var a = Dec.Database<AlertDec>.Get(decName) ?? Dec.Database.Create<AlertDec>(decName);
        if (a is null) { MedicalMod.Log($"[alert] could not get/create {decName}"); return null; }
        a.Label = label;
        a.Description = description;
        a.Worker = worker;
        a.Severity = Dec.Database<EventSeverityDec>.Get(severity);
        if (a.Severity is null)
        {
            a.Worker = new AlertWorker_Never();
            MedicalMod.Log($"[alert] severity '{severity}' not found — {decName} disabled to protect the alert panel");
        }
        return a;
    }

    // ── worker logic, shared by every variant ─────────────────────────────────

    /// <summary>
    /// What counts as wounded, and how badly.
    /// </summary>
    internal static WoundTier TierOf(Human h) =>
        h?.Health is not ComplexHealthTracker ht ||
        !ht.AllInjuries.Any(i => !i.IsTreated)
            ? WoundTier.None
            : ht.BleedRate > 0 ? WoundTier.Fatal
            : ht.HealthRatio < BedRest.RestHealthRatio ? WoundTier.Major
            : WoundTier.Minor;

    internal static IEnumerable<Human> InTier(WoundTier tier) =>
        PlayerHumans().Where(h => TierOf(h) == tier);

    internal static IEnumerable<Human> AllWounded() =>
        PlayerHumans().Where(h => TierOf(h) != WoundTier.None);

    /// <summary>Spawned, alive, player-faction humans on the active map.</summary>
    private static IEnumerable<Human> PlayerHumans()
    {
        var map = World.Active?.ActiveMap;
        if (map == null) return Enumerable.Empty<Human>();
        return map.GetSpawnedEntities<Human>()
                  .Where(h => h != null && !h.IsDestroyed && h.Faction == FactionDecOf.Player);
    }

    /// <summary>
    /// Select the colonist AFTER the last selected one and centre the camera on them, using the
    /// game's own Selection + CameraManager.OverridePositionAndRotation.
    /// </summary>
    internal static void CycleTo(IEnumerable<Human> pawns)
    {
        var list = pawns.ToArray();
        if (list.Length == 0) return;

        int start = 0;
        var last = list.LastOrDefault(Selection.IsSelected);
        if (last != null) start = (Array.IndexOf(list, last) + 1) % list.Length;

        var pawn = list[start];
        Selection.Clear();
        Selection.Select(pawn);
        CameraManager.OverridePositionAndRotation(pawn.PositionWorld);
    }
}

/// <summary>Shows while any player colonist is wounded at the given tier.</summary>
internal sealed class AlertWorker_WoundTier : AlertWorker
{
    private readonly WoundTier _tier;
    public AlertWorker_WoundTier(WoundTier tier) => _tier = tier;

    public override bool ShouldDisplay()
    {
        try { return MedicalAlerts.InTier(_tier).Any(); }
        catch { return false; }
    }

    public override void OnClick() => MedicalAlerts.CycleTo(MedicalAlerts.InTier(_tier));
}

/// <summary>
/// Shows while someone is wounded and no medic is on the active map.
/// </summary>
internal sealed class AlertWorker_NoMedic : AlertWorker
{
    public override bool ShouldDisplay()
    {
        try
        {
            return MedicalAlerts.AllWounded().Any()
                && !BedRest.AnyMedicOnMap(World.Active?.ActiveMap);
        }
        catch { return false; }
    }

    public override void OnClick() => MedicalAlerts.CycleTo(MedicalAlerts.AllWounded());
}

/// <summary>Fallback worker for an alert whose severity could not be found; never shows.</summary>
internal sealed class AlertWorker_Never : AlertWorker
{
    public override bool ShouldDisplay() => false;
}
