/*
 * Defines four alerts in the game's AlertDec database, each with a worker that decides whether it
 * shows and what a click does. The three wound alerts share one worker class, set to a tier.
 * TierOf sorts a player human's untreated wounds into one tier, and InTier and AllWounded filter
 * the active map's player humans by it. The no-medic alert shows when someone is wounded and
 * BedRest.AnyMedicOnMap says no. A click hands the matching humans to CycleTo, which selects one
 * at a time and moves the camera to him. Ensure must run before the alerts exist, and repeated
 * calls are cheap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.UI;
using Ascent.Worlds;
using Ascent.Entities;
using Ascent.Maps;
using Dec;

namespace AshMedical
{
    /// <summary>
    /// The medical alerts panel: one host-owned <see cref="AlertDec"/> per wound
    /// severity plus one when nobody is assigned to Doctor work. Each decides for
    /// itself whether it should display (a wounded pawn somewhere; no medic on the map)
    /// and clicking it frames a wounded pawn.
    /// </summary>
    internal static class MedicalAlerts
    {
        /// <summary>
        /// Database keys. Make looks each one up, or creates it under that name.
        /// </summary>
        internal const string FatalDec = "AshFatalWoundAlert";
        internal const string MajorDec = "AshMajorWoundAlert";
        internal const string MinorDec = "AshMinorWoundAlert";
        internal const string NoMedicDec = "AshNoMedicAlert";

        /// <summary>
        /// Kept to check whether the database still holds these exact objects.
        /// </summary>
        static AlertDec _fatal, _major, _minor, _noMedic;

        /// <summary>
        /// Idempotently (re)create the four AlertDecs; display logic lives in their workers.
        /// </summary>
        public static void Ensure()
        {
            try
            {
                // If any field is null, or the database now returns a different object for any
                // name, all four are rebuilt.
                if (_fatal != null && _major != null && _minor != null && _noMedic != null
                    && Database<AlertDec>.Get(FatalDec) == _fatal
                    && Database<AlertDec>.Get(MajorDec) == _major
                    && Database<AlertDec>.Get(MinorDec) == _minor
                    && Database<AlertDec>.Get(NoMedicDec) == _noMedic) return;

                // Severity 'MajorThreat'/'MinorThreat'/'Neutral' resolve from the stock EventSeverityDecs.
                _fatal   = Make(FatalDec,   "Colonist dying",       "A colonist is bleeding out and will die without treatment. Make sure someone has Doctor priority in the jobs tab, or right-click the wound and choose Treat. Click to cycle the camera through every dying colonist.", "MajorThreat", new AlertWorker_WoundTier(WoundTier.Fatal));
                _major   = Make(MajorDec,   "Colonist badly wounded", "A colonist is badly hurt. Assign a colonist to Doctor work and they will be treated automatically. Click to cycle the camera through the badly wounded.", "MinorThreat", new AlertWorker_WoundTier(WoundTier.Major));
                _minor   = Make(MinorDec,   "Colonist wounded",      "A colonist has a minor untreated wound. A colonist on Doctor work will tend it. Click to cycle the camera through the lightly wounded.", "Neutral", new AlertWorker_WoundTier(WoundTier.Minor));
                _noMedic = Make(NoMedicDec, "No medic assigned",     "A colonist is wounded but nobody is assigned to Doctor work, so no one will treat them. Open the jobs tab and give a colonist Doctor priority, or treat the wound by right-clicking the patient.", "MajorThreat", new AlertWorker_NoMedic());
            }
            catch (Exception e) { MedicalMod.Log("[alert] Ensure failed: " + e.Message); }
        }

        /// <summary>
        /// Create-or-update one AlertDec and attach the custom <paramref name="worker"/>
        /// (AlertDec.Worker is public). Severity is resolved from the stock EventSeverityDec
        /// database; if that ever came back null, <see cref="AlertWorker_Never"/> is used so
        /// the alert is never shown without a severity.
        /// </summary>
        static AlertDec Make(string decName, string label, string description, string severity, AlertWorker worker)
        {
            // An existing dec is reused and overwritten, so calling this again does not make
            // duplicates.
            var a = Database<AlertDec>.Get(decName) ?? Database.Create<AlertDec>(decName);
            // A null return leaves that field null, so the next Ensure fails its check and
            // rebuilds all four.
            if (a == null) { MedicalMod.Log("[alert] could not get/create " + decName); return null; }
            a.Label = label;                 // host property (alert tooltip title)
            a.Description = description;     // host property (alert tooltip body)
            a.Worker = worker;
            a.Severity = Database<EventSeverityDec>.Get(severity);
            if (a.Severity == null)
            {
                // The worker set above is replaced, so an alert with no severity never shows.
                a.Worker = new AlertWorker_Never();
                MedicalMod.Log($"[alert] severity '{severity}' not found — {decName} disabled to protect the alert panel");
            }
            return a;
        }

        /// <summary>
        /// The wound tier used by the alerts, for a pawn with any untreated injury:
        /// fatal: bleeding (bleedRate &gt; 0),
        /// major: not bleeding and healthRatio below <see cref="BedRest.RestHealthRatio"/>,
        /// minor: not bleeding otherwise.
        /// A bleeding wound is intentionally never "Major".
        /// </summary>
        internal static WoundTier TierOf(Human h)
        {
            // A missing human or a health tracker of another type counts as unwounded.
            if (h?.Health is not ComplexHealthTracker hc) return WoundTier.None;
            // No injuries, or only treated ones, give None.
            if (!hc.AllInjuries.Any(i => !i.IsTreated)) return WoundTier.None;
            // Any bleeding gives Fatal, however high the health ratio is.
            if (hc.BleedRate > 0f) return WoundTier.Fatal;
            // Without bleeding, a ratio below the rest threshold gives Major and one at or above
            // it gives Minor. The tiers never overlap, so each wounded colonist shows in exactly
            // one wound alert.
            return hc.HealthRatio < BedRest.RestHealthRatio ? WoundTier.Major : WoundTier.Minor;
        }

        /// <summary>Player-faction humans in the active map wearing the given wound tier.</summary>
        internal static IEnumerable<Human> InTier(WoundTier tier) =>
            PlayerHumans().Where(h => TierOf(h) == tier);

        /// <summary>Player-faction humans in the active map with any untreated wound.</summary>
        internal static IEnumerable<Human> AllWounded() =>
            PlayerHumans().Where(h => TierOf(h) != WoundTier.None);

        /// <summary>
        /// Every player-faction pawn in the active map, regardless of wounds.
        /// </summary>
        private static IEnumerable<Human> PlayerHumans()
        {
            var map = Ascent.Worlds.World.Active?.ActiveMap;
            // With no active world or map, every alert sees nobody.
            if (map == null) return Enumerable.Empty<Human>();
            return map.GetSpawnedEntities<Human>()
                .Where(h => h != null && !h.IsDestroyed && h.Faction == FactionDecOf.Player);
        }

        /// <summary>
        /// Clicking an alert cycles through one colonist at a time: it selects the
        /// next matching pawn after the currently-selected one (or the first match)
        /// and moves the camera to them. The selection is cleared first so only that
        /// colonist ends up selected.
        /// </summary>
        internal static void CycleTo(IEnumerable<Human> pawns)
        {
            // One snapshot, so the selection test and the index lookup see the same order.
            var list = pawns.ToArray();
            if (list.Length == 0) return;

            var curIdx = 0;
            // If several matches are selected, the last one in list order is the current one.
            var sel = list.LastOrDefault(Selection.IsSelected);
            // The next index wraps around. With three matches and the second selected, the index
            // is 2; with the third selected, it is 0; with none selected, it stays at 0.
            if (sel != null) curIdx = (Array.IndexOf(list, sel) + 1) % list.Length;

            var target = list[curIdx];
            Selection.Clear();
            Selection.Select(target);
            // Only the position is given. Both null arguments are left to the camera manager.
            CameraManager.OverridePositionAndRotation(target.PositionWorld, null, null);
        }
    }

    /// <summary>Display when any player pawn has an untreated wound of the given tier.</summary>
    internal sealed class AlertWorker_WoundTier : AlertWorker
    {
        private readonly WoundTier _tier;
        public AlertWorker_WoundTier(WoundTier tier) { _tier = tier; }

        public override bool ShouldDisplay()
        {
            // An exception hides the alert instead of reaching the panel.
            try { return MedicalAlerts.InTier(_tier).Any(); } catch { return false; }
        }

        /// <summary>
        /// The list is worked out again at click time, so it matches the current wounds.
        /// </summary>
        public override void OnClick() => MedicalAlerts.CycleTo(MedicalAlerts.InTier(_tier));
    }

    /// <summary>
    /// Display when someone is wounded but no medic is on the map — the actionable
    /// "nobody is assigned to Doctor work" alert.
    /// </summary>
    internal sealed class AlertWorker_NoMedic : AlertWorker
    {
        public override bool ShouldDisplay()
        {
            try
            {
                var map = Ascent.Worlds.World.Active?.ActiveMap;
                // Both checks must hold: someone has an untreated wound of any tier, and no medic
                // is found.
                return MedicalAlerts.AllWounded().Any() && !BedRest.AnyMedicOnMap(map);
            }
            catch { return false; }
        }

        /// <summary>
        /// Cycles through every wounded colonist, whatever the tier.
        /// </summary>
        public override void OnClick() => MedicalAlerts.CycleTo(MedicalAlerts.AllWounded());
    }

    /// <summary>Fallback worker that never displays (severity lookup failed).</summary>
    internal sealed class AlertWorker_Never : AlertWorker
    {
        public override bool ShouldDisplay() => false;
    }
}
