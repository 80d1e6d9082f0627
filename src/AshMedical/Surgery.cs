/*
 * Keeps a queue of operations ordered against a patient's fragment or severe wound on one body
 * part, and turns them into tend tasks for player medics. TryDispatch picks a reachable, bedded
 * patient from the queue, records the operation in weak tables keyed on the wound and in the
 * under-way list, and returns a tend task. StretchWork, called repeatedly, then lengthens that
 * tend's work and holds the wound's bleeding, and TryOperate, reached when the tend gets to the
 * wound, spends a kit and medicine and applies the rolled outcome. Odds come from a skill ladder
 * scaled by the bed and the decorations around it, which Look reads into shared cached fields.
 * Save writes the queue as JSON keyed on full names, Load stages it, and Reconcile later turns
 * staged orders into queue entries once the patients are spawned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Ascent.Engine;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using RenriMex.NativeKit;
using Godot;
using Dec;
using HarmonyLib;

namespace AshMedical
{
    /// <summary>
    /// Invasive treatment for two kinds of wound: a foreign fragment and a severe wound.
    /// Operations are queued per patient, body part and kind. A free player medic with
    /// enough Medicine skill takes the first queued patient they can reach who lies on a
    /// medical bed or operating table, and the operation runs as a tend task whose work is
    /// stretched to an operation's length. It spends one surgical kit (stored, spawned or
    /// hauled) and, if at hand, one medicine, and the attempt is rolled from the medic's
    /// skill, the bed, the gear around it and the medicine: success, failure, a failure
    /// that hurts the patient until they are down, or death.
    /// Success removes a fragment outright, or treats a severe wound and takes a third of
    /// its damage off. While an operation is under way the wound does not bleed.
    /// </summary>
    internal static class Surgery
    {
        /// <summary>Medicine below this is an amateur: no permit to operate.</summary>
        internal const int MinSkill = 3;
        /// <summary>The least work an operation takes, however far the wound has healed.</summary>
        internal const float MinWork = 20f;
        internal const string SaveKey = "renrimex.medical.surgery";
        /// <summary>
        /// Load ignores saved data whose version differs from this one, which leaves the queue
        /// empty.
        /// </summary>
        internal const int BlobVersion = 1;
        /// <summary>
        /// Saved orders read by Load whose patients have not been found yet; null when nothing is
        /// staged. Save writes them back beside the live queue.
        /// </summary>
        private static List<SavedOrder> _pending;
        /// <summary>
        /// Fragment aims at the first fragment in a part; Severe aims at the largest severe wound
        /// that is untreated or held at SevereQuality.
        /// </summary>
        internal enum Kind { Fragment, Severe }
        /// <summary>
        /// Chosen in TryOperate by one roll against the cumulative odds from Odds.
        /// </summary>
        internal enum Outcome { Success, Failure, BadFailure, Death }

        // The treatment quality a severe wound is held at: a severe wound treated above
        // it is no longer a target, and a failed operation falls back to it.
        internal const float SevereQuality = 0.25f;
        /// <summary>
        /// Bed factor for a medical bed of any tier that BedFactor has no case for, that is, any
        /// tier other than 0, 2, 3 and 4.
        /// </summary>
        internal const double MedicalBedFactor = 0.85;
        // Decorations that count when they stand within GearReach of the patient's bed.
        internal const string TrayDec = "AshMed_InstrumentTray";
        internal const string LampDec = "AshMed_SurgicalLamp";
        internal const string DripDec = "AshMed_DripStand";
        internal const string ScreenDec = "AshMed_SterileScreen";
        // A sterile screen by the bed multiplies the bed factor.
        private const double ScreenBonus = 1.04;
        // A drip by the bed keeps this share of the death chance; the rest becomes a plain failure.
        private const double DripDeathKept = 0.6666666666666666;
        // Per instrument tray and per powered lamp by an operating table.
        private const double GearBonus = 1.05;
        /// <summary>
        /// World distance between a decoration and the bed's position, compared in Look.
        /// </summary>
        private const float GearReach = 3.5f;
        // A bed's gear reading is reused for this many drawn frames.
        private const int GearCheckFrames = 60;
        // Which bed the gear reading below belongs to, and when it was taken.
        private static Bed _gearTable;
        /// <summary>
        /// Drawn-frame count when _gearTable was read; it is compared with GearCheckFrames.
        /// </summary>
        private static int _gearCheckedAt;
        /// <summary>
        /// Results of the last Look. Every reader calls Look just before reading them, so they
        /// describe the bed that was just asked about.
        /// </summary>
        private static bool _gearTray;
        private static bool _gearLamp;
        private static bool _gearDrip;
        private static bool _gearScreen;
        // BestSurgeon's answer: the patient it was asked about, the process frame it was
        // taken in, and the answer (null included).
        private static ulong _surgeonFrame;
        /// <summary>
        /// Set together with _surgeonFrame and _surgeon at the end of BestSurgeon.
        /// </summary>
        private static Agent _surgeonFor;
        private static Human _surgeon;
        /// <summary>The item every operation consumes.</summary>
        internal const string KitName = "AshMed_SurgicalKit";
        // Whether a kit exists is rechecked at most this often (process frames).
        private const ulong KitCheckEveryFrames = 60;
        /// <summary>
        /// Zero means no check has been made yet. Clear and TryOperate reset it to zero so that the
        /// next KitAvailable call searches again.
        /// </summary>
        private static ulong _kitCheckedAt;
        private static bool _kitSeen;
        /// <summary>
        /// The Slashing damage type, looked up by SlashType and kept once it is found.
        /// </summary>
        private static DamageTypeDec _slash;
        /// <summary>
        /// Operations handed out by TryDispatch. An entry lives only while its wound still maps to
        /// the same Open record in _open, and StretchWork checks this.
        /// </summary>
        private static readonly List<(Human surgeon, Injury inj, Open op)> _underWay
            = new List<(Human, Injury, Open)>();
        /// <summary>
        /// Ordered operations, at most one per patient, part and kind. TryDispatch scans the queue
        /// in order, so earlier orders are served first.
        /// </summary>
        private static readonly List<Order> _queue = new List<Order>();
        // One pending operation per wound: the weak keys hold the wound exactly as long
        // as the game does.
        private static readonly ConditionalWeakTable<Injury, Open> _open = new ConditionalWeakTable<Injury, Open>();
        /// <summary>
        /// Shared by every roll in TryOperate.
        /// </summary>
        private static readonly Random _rng = new Random();
        /// <summary>
        /// Wounds a surgeon has operated on, whatever the outcome. Only the presence of a key
        /// matters; the value is null.
        /// </summary>
        private static readonly ConditionalWeakTable<Injury, object> _operated = new ConditionalWeakTable<Injury, object>();
        /// <summary>
        /// Gives by-reference access to Injury's private fields, so that TryDispatch, HoldBleeds
        /// and HoldPoor can write them directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Injury, bool> IsTreatedF = AccessTools.FieldRefAccess<Injury, bool>("isTreated");
        private static readonly AccessTools.FieldRef<Injury, float> QualityF = AccessTools.FieldRefAccess<Injury, float>("treatmentQuality");
        private static readonly AccessTools.FieldRef<Injury, float> BleedF = AccessTools.FieldRefAccess<Injury, float>("bleedRate");
        // Who is mid-operation and whose body they are working on.
        internal static Human SurgeonAtWork { get; private set; }
        /// <summary>
        /// Set by StretchWork when an operation begins and by NoteAtWork; Clear resets both to
        /// null.
        /// </summary>
        internal static Agent PatientAtWork { get; private set; }
        internal static void NoteAtWork(Human medic, Agent patient) { SurgeonAtWork = medic; PatientAtWork = patient; }

        /// <summary>Keeps the wounds under operation from bleeding, drops entries whose
        /// operation is gone, steps a working surgeon towards their stand, and stretches the
        /// tend toil to an operation's work once it reaches the wound.</summary>
        internal static void StretchWork()
        {
            // Bleeds are held first, for every under-way wound, before the stale entries are
            // dropped below.
            HoldBleeds();
            // Walks backwards so that RemoveAt does not skip the entry after a removed one.
            for (int i = _underWay.Count - 1; i >= 0; i--)
            {
                var (surgeon, inj, op) = _underWay[i];
                // An entry is stale once TryOperate has taken the wound out of _open, or once
                // TryDispatch has replaced its record with a newer one.
                if (!_open.TryGetValue(inj, out var cur) || !ReferenceEquals(cur, op)) { _underWay.RemoveAt(i); continue; }
                // Only after the work is stretched does the surgeon move, at most 0.012 per call,
                // towards StepTo; the surgeon stops within 0.01 of it.
                if (op.Stretched && op.HasStand && surgeon.ActiveTask is TaskTendInjuries
                    && surgeon.PositionWorld.DistanceTo(op.StepTo) > 0.01f)
                    surgeon.MoveTo(surgeon.PositionWorld.MoveToward(op.StepTo, SurgeryStand.StepPerFrame));
                // Stretching happens once, on the first call in which the surgeon's current tend
                // toil is working on this very wound.
                if (!op.Stretched && surgeon.ActiveTask is TaskTendInjuries task
                    && SurgeryTools.CurrentToilF(task) is ToilTend toil
                    && ReferenceEquals(SurgeryTools.InjuryF(toil), inj))
                {
                    // Progress starts at or below zero, so the toil's work (the logged inj.Amount
                    // − WorkStart) is at least the larger of MinWork and the kind's work. With a
                    // wound of Amount 12 and that larger value at 30, WorkStart is 12 − 30 = −18
                    // and the work is 30. With Amount 50 it is min(0, 20) = 0 and the work is 50.
                    op.WorkStart = Math.Min(0f, inj.Amount - Math.Max(MinWork, SurgeryTools.WorkOf(op.Order.Kind)));
                    toil.Progress = op.WorkStart;
                    SurgeonClip.Apply(toil, op.Order.Patient);
                    op.Stretched = true;
                    SurgeonAtWork = surgeon; PatientAtWork = op.Order.Patient;
                    MedicalMod.Log($"[surgery] {surgeon.ShortNameOrLabel} begins: {(inj.Amount - op.WorkStart):0.#} work");
                }
            }
        }

        /// <summary>True when a surgeon has operated on this wound.</summary>
        internal static bool WasOperated(Injury inj) { return inj != null && _operated.TryGetValue(inj, out _); }

        public static IReadOnlyList<Order> Queue => _queue;
        public static void Clear() { _queue.Clear(); _pending = null; _surgeonFor = null; _surgeon = null; _kitCheckedAt = 0; _underWay.Clear(); SurgeonAtWork = null; PatientAtWork = null; }

        // Saved orders are keyed on the patient's full name.
        private static string FullNameOf(Agent a)
            => a is Human h && h.Name != null ? h.Name.FullName : null;

        /// <summary>
        /// Writes the live queue as JSON. It keeps only orders whose patient has a full name, is
        /// not destroyed and still has the target wound, so an order on a nameless patient is never
        /// saved.
        /// </summary>
        public static string Save()
        {
            var blob = new Blob();
            foreach (var o in _queue)
            {
                // The full name is the key that Reconcile matches saved orders on.
                var nm = FullNameOf(o.Patient);
                if (nm == null || o.Patient.IsDestroyed || TargetOf(o) == null) continue;
                blob.orders.Add(new SavedOrder { patient = nm, part = o.Part, kind = o.Kind.ToString() });
            }
            // A queued order whose patient is still unloaded is carried forward, never
            // dropped only because the map has not reached it yet this session.
            if (_pending != null) blob.orders.AddRange(_pending);
            return System.Text.Json.JsonSerializer.Serialize(blob);
        }

        /// <summary>
        /// Resets all surgery state, then stages the saved orders in _pending; nothing reaches the
        /// queue until Reconcile finds the patients. Missing, empty, unreadable or other-version
        /// data leaves the queue empty.
        /// </summary>
        public static void Load(SaveLoad info)
        {
            Clear();
            if (info == null || !info.Existed || string.IsNullOrEmpty(info.Data)) return;
            if (info.Version != BlobVersion)
            {
                MedicalMod.Log($"[surgery] sidecar v{info.Version} != v{BlobVersion}: ignoring the queued operations");
                return;
            }
            try
            {
                var blob = System.Text.Json.JsonSerializer.Deserialize<Blob>(info.Data);
                // An empty order list leaves _pending null, so Save then writes only the live
                // queue.
                if (blob?.orders == null || blob.orders.Count == 0) return;
                _pending = blob.orders;
                MedicalMod.Log($"[surgery] staged {_pending.Count} queued operation(s)");
            }
            catch (Exception e) { MedicalMod.Log("[surgery] sidecar unreadable, no queued operations: " + e.Message); }
        }

        /// <summary>
        /// Turns staged orders into queue entries for patients now spawned on the home or active
        /// map. It returns at once when there is no world, and it keeps everything staged while no
        /// named human is found.
        /// </summary>
        public static void Reconcile()
        {
            if (_pending == null) return;
            var w = World.Active;
            if (w == null) return;
            // Patients are looked up by full name on the home and active maps; the first
            // human with a name wins, except that a player-faction human takes the name over.
            var byName = new Dictionary<string, Human>(StringComparer.Ordinal);
            // Distinct keeps a home map that is also the active map from being walked twice.
            foreach (var m in new[] { w.HomeMap, w.ActiveMap }.Where(x => x != null).Distinct())
                foreach (var h in m.GetSpawnedEntities<Human>())
                {
                    var nm = FullNameOf(h);
                    if (nm == null) continue;
                    // Suppose two humans share a full name, the first not of the player faction
                    // and the second of it. The second overwrites the entry, while a later
                    // non-player human would not.
                    if (!byName.ContainsKey(nm) || h.Faction == FactionDecOf.Player) byName[nm] = h;
                }
            if (byName.Count == 0) return;
            var keep = new List<SavedOrder>();
            foreach (var so in _pending)
            {
                // An entry with a missing patient or part, or with a kind that is not a Kind name,
                // is dropped rather than kept.
                if (so?.patient == null || so.part == null || !Enum.TryParse<Kind>(so.kind, out var kind)) continue;
                // a patient not found yet keeps the order staged for a later pass
                if (!byName.TryGetValue(so.patient, out var p)) { keep.Add(so); continue; }
                var o = new Order { Patient = p, Part = so.part, Kind = kind };
                if (TargetOf(o) == null) { MedicalMod.Log($"[surgery] a saved order to {o} of {p.ShortNameOrLabel} is dropped: the wound has gone"); continue; }
                // Enqueue ignores an order already queued for the same patient, part and kind, so
                // a repeated saved order adds nothing.
                Enqueue(o);
            }
            _pending = keep.Count > 0 ? keep : null;
        }

        internal static bool IsFragment(Injury inj) => Fragments.IsFragment(inj);

        /// <summary>
        /// Severe means any wound that is not a fragment and whose damage is at least half the
        /// part's scaled max health. With 40 max health, wounds of 20 or more are severe. Any
        /// exception, such as one from an unknown part, reads as not severe.
        /// </summary>
        internal static bool IsSevere(ComplexHealthTracker ht, string part, Injury inj)
        {
            try
            {
                return inj != null && !IsFragment(inj) &&
                       inj.Amount >= ht.GetScaledMaxHealthFor(part) * 0.5f;
            }
            catch { return false; }
        }

        /// <summary>
        /// The wound an order now aims at on the patient. It is null when the patient has no
        /// complex health, the part has no wounds or no wound matches.
        /// </summary>
        internal static Injury TargetOf(Order o)
        {
            var ht = o?.Patient?.Health as ComplexHealthTracker;
            if (ht == null) return null;
            if (!ht.Injuries.TryGetValue(o.Part, out var list) || list == null) return null;
            return o.Kind == Kind.Fragment
                ? list.FirstOrDefault(IsFragment)
                : list.Where(i => IsSevere(ht, o.Part, i) && (!i.IsTreated || i.TreatmentQuality <= SevereQuality + 0.0001f)).OrderByDescending(i => i.Amount).FirstOrDefault();
        }

        internal static bool HasFragment(ComplexHealthTracker ht, string part)
            => ht.Injuries.TryGetValue(part, out var l) && l != null && l.Any(IsFragment);

        internal static bool HasSevere(ComplexHealthTracker ht, string part)
            => ht.Injuries.TryGetValue(part, out var l) && l != null && l.Any(i => IsSevere(ht, part, i));

        /// <summary>
        /// Yields at most two orders per part: a fragment order when any fragment is there, and a
        /// severe order when TargetOf finds a severe target.
        /// </summary>
        internal static IEnumerable<Order> Operable(Agent patient)
        {
            // A patient without complex health yields nothing.
            if (!(patient?.Health is ComplexHealthTracker ht)) yield break;
            foreach (var kv in ht.Injuries)
            {
                if (kv.Value == null) continue;
                if (kv.Value.Any(IsFragment)) yield return new Order { Patient = patient, Part = kv.Key, Kind = Kind.Fragment };
                var o = new Order { Patient = patient, Part = kv.Key, Kind = Kind.Severe };
                if (TargetOf(o) != null) yield return o;
            }
        }

        /// <summary>
        /// Unlike Queued, this counts only orders whose wound is still present.
        /// </summary>
        public static bool HasQueued(Agent patient)
        {
            for (int i = 0; i < _queue.Count; i++)
                if (ReferenceEquals(_queue[i].Patient, patient) && TargetOf(_queue[i]) != null) return true;
            return false;
        }

        /// <summary>
        /// Matches on patient reference, part and kind only; it does not check whether the wound
        /// still exists.
        /// </summary>
        public static bool Queued(Agent patient, string part, Kind kind)
            => _queue.Any(o => ReferenceEquals(o.Patient, patient) && o.Part == part && o.Kind == kind);

        /// <summary>
        /// Null orders, orders with no patient, and duplicates are ignored.
        /// </summary>
        public static void Enqueue(Order o)
        {
            if (o?.Patient == null || Queued(o.Patient, o.Part, o.Kind)) return;
            _queue.Add(o);
            MedicalMod.Log($"[surgery] queued: {o} of {o.Patient.ShortNameOrLabel}");
        }

        /// <summary>
        /// Removes every matching order; nothing happens when none match.
        /// </summary>
        public static void Dequeue(Agent patient, string part, Kind kind)
            => _queue.RemoveAll(o => ReferenceEquals(o.Patient, patient) && o.Part == part && o.Kind == kind);

        /// <summary>The odds of an attempt, interpolated between the rows of Table and
        /// normalised. The bed factor and medicine (without it the chance is 0.7 of itself)
        /// scale the chance of success, capped at 95%; the failures share what is left in
        /// their own proportions, and deathKept turns part of the death chance into a
        /// plain failure.</summary>
        internal static (double success, double minorFail, double badFail, double death) Odds(
            int skill, double bedFactor, bool medicine, double deathKept = 1.0)
        {
            // Skill is clamped to 3..20, so a pair of rows always exists. For skill 12 the scan
            // stops at lo 3, and the code interpolates between the rows for 10 and 15 with t = 2/5
            // = 0.4, which gives a raw success of 0.62 + 0.17 × 0.4 = 0.688.
            skill = Math.Max(MinSkill, Math.Min(20, skill));
            int lo = 0; while (lo < Table.Length - 2 && skill > Table[lo + 1].s) lo++;
            var a = Table[lo]; var b = Table[lo + 1];
            // Guards against two rows with equal skill, which would divide by zero.
            double t = b.s == a.s ? 0 : (double)(skill - a.s) / (b.s - a.s);
            double s = a.success + (b.success - a.success) * t, f = a.minorFail + (b.minorFail - a.minorFail) * t;
            double bd = a.badFail + (b.badFail - a.badFail) * t, d = a.death + (b.death - a.death) * t;
            // Normalising makes the four interpolated chances sum to one before they are scaled.
            double sum = s + f + bd + d; s /= sum; f /= sum; bd /= sum; d /= sum;
            // At skill 20 with medicine, the normalised success is 0.95 / 1.0005 ≈ 0.9495. With a
            // bed factor of 1.1025 it is capped at 0.95. Without medicine on a 0.85 bed it falls
            // to about 0.565.
            double success = Math.Min(0.95, s * bedFactor * (medicine ? 1.0 : 0.7));
            double rest = f + bd + d, left = 1.0 - success;
            // The failures are rescaled to fill exactly 1 − success and keep their ratios; rest is
            // zero only when all three are zero.
            if (rest > 0) { f *= left / rest; bd *= left / rest; d *= left / rest; }
            // Suppose death is 0.02 and deathKept is 0.5. Death becomes 0.01 and the minor failure
            // gains 0.01, so the total stays one.
            if (deathKept < 1.0) { f += d * (1.0 - deathKept); d *= deathKept; }
            return (success, f, bd, d);
        }

        /// <summary>The outcome ladder by Medicine skill.</summary>
        private static readonly (int s, double success, double minorFail, double badFail, double death)[] Table = {
            (3, 0.40, 0.44, 0.10, 0.058823529411764705), (5, 0.46, 0.40, 0.09, 0.043478260869565216), (8, 0.56, 0.34, 0.07, 0.02702702702702703),
            (10, 0.62, 0.30, 0.06, 0.018867924528301886), (15, 0.79, 0.18, 0.03, 0.005555555555555556), (20, 0.95, 0.045, 0.005, 0.0005) };

        /// <summary>
        /// The Medicine level of a human. Non-humans, missing skills or a failing lookup give 0,
        /// which is below MinSkill.
        /// </summary>
        internal static int SkillOf(Agent a)
        {
            try { return (a as Human)?.Skills?.GetLevel(SkillDecOf.Medical) ?? 0; }
            catch { return 0; }
        }

        /// <summary>The bed's factor on the chance of success, or null when the patient
        /// lies on no medical bed. An operating table (tier 4) earns its tray and lamp,
        /// and every kind of bed earns the sterile screen.</summary>
        internal static double? BedFactor(Agent patient)
        {
            // A TierUnder of 0 means no medical bed. On tier 4 the tray and lamp factors of the
            // bed are multiplied together; tier 2 gives 1.05 and tier 3 gives 1.12, each times the
            // screen factor. Tier 4 with tray, lamp and screen gives 1.05 × 1.05 × 1.04 ≈ 1.147.
            switch (MedicalBeds.TierUnder(patient))
            {
                case 0:  return null;
                case BedTiers.OperatingTable: return GearFactor(MedicalBeds.MedicalBedUnder(patient)) * ScreenFactor(patient);
                case 2:  return GearBonus * ScreenFactor(patient);
                case 3:  return 1.12 * ScreenFactor(patient);
                default: return MedicalBedFactor * ScreenFactor(patient);
            }
        }

        /// <summary>True for a downed patient with a queued operation who is not on an
        /// operating table while a free one is available.</summary>
        internal static bool WantsTable(Human patient)
        {
            // The cheapest tests come first; FreeTableFor runs only for a downed patient with a
            // live order who is not yet on a table.
            if (!HasQueued(patient)) return false;
            if (!(patient.Health?.IsDowned ?? false)) return false;
            if (MedicalBeds.TierUnder(patient) == BedTiers.OperatingTable) return false;
            return MedicalBeds.FreeTableFor(patient) != null;
        }

        /// <summary>Where the surgeon operating on this patient stands, if a stand was found.</summary>
        internal static bool TryGetStand(Agent surgeon, Agent patient, out Vector3 spot)
        {
            // The surgeon and the patient must match the same entry, so only the medic the
            // operation was handed to gets a stand.
            foreach (var (s, _, op) in _underWay)
                if (ReferenceEquals(s, surgeon) && op.HasStand && ReferenceEquals(op.Order.Patient, patient))
                { spot = op.StandAt; return true; }
            spot = default; return false;
        }

        /// <summary>Where the wound under operation is, if a stand was found for it.</summary>
        internal static bool TryGetWoundAt(Injury inj, out Vector3 at)
        {
            if (inj != null && _open.TryGetValue(inj, out var op) && op.HasStand)
            { at = op.WoundAt; return true; }
            at = default; return false;
        }

        /// <summary>No wound with a pending operation bleeds.</summary>
        internal static void HoldBleeds()
        {
            // _underWay can hold stale entries until StretchWork prunes them, so only wounds still
            // in _open have their bleed zeroed.
            foreach (var (_, inj, _) in _underWay)
                if (IsOpen(inj)) BleedF(inj) = 0f;
        }

        /// <summary>The share of the death chance that is kept: halved on a tier 3 bed,
        /// and reduced again by a drip.</summary>
        internal static double DeathKept(Agent patient)
        {
            // On a tier 3 bed with a drip, kept is 0.5 × 2/3, which is one third of the death
            // chance.
            double kept = MedicalBeds.TierUnder(patient) == 3 ? 0.5 : 1.0;
            Look(MedicalBeds.MedicalBedUnder(patient));
            return _gearDrip ? kept * DripDeathKept : kept;
        }

        /// <summary>
        /// Returns 1.04 when a sterile screen stands within GearReach of the patient's bed, and 1.0
        /// otherwise, including when there is no bed.
        /// </summary>
        internal static double ScreenFactor(Agent patient)
        {
            Look(MedicalBeds.MedicalBedUnder(patient));
            return _gearScreen ? ScreenBonus : 1.0;
        }

        /// <summary>
        /// Describes where the patient lies, for example "operating table with tray, screened". Any
        /// bed other than tier 4 reads as a medical bed.
        /// </summary>
        internal static string PlaceName(Agent patient)
        {
            Look(MedicalBeds.MedicalBedUnder(patient));
            string extras = _gearScreen && _gearDrip ? ", screened, on a drip"
                : _gearScreen ? ", screened"
                : _gearDrip ? ", on a drip" : "";
            if (MedicalBeds.TierUnder(patient) != BedTiers.OperatingTable) return "medical bed" + extras;
            return (_gearTray && _gearLamp ? "operating table with tray and lamp"
                : _gearTray ? "operating table with tray"
                : _gearLamp ? "operating table under a lamp" : "operating table") + extras;
        }

        /// <summary>
        /// Returns 1.0 with no table or no map; otherwise it gives 1.05 per tray or powered lamp,
        /// and 1.1025 with both.
        /// </summary>
        internal static double GearFactor(Bed table)
        {
            if (table?.Map == null) return 1.0;
            Look(table);
            return (_gearTray ? GearBonus : 1.0) * (_gearLamp ? GearBonus : 1.0);
        }

        // Reads which decorations stand around the bed; a reading is reused for the same
        // bed for GearCheckFrames drawn frames. A lamp counts only while powered.
        private static void Look(Bed bed)
        {
            // A bed without a map clears the reading, so the readers see no gear.
            if (bed?.Map == null)
            {
                _gearTable = null;
                _gearTray = _gearLamp = _gearDrip = _gearScreen = false;
                return;
            }
            int frame = Engine.GetFramesDrawn();
            // Asking about the same bed again within 60 drawn frames reuses the reading, while a
            // different bed forces a new reading at once.
            if (ReferenceEquals(bed, _gearTable) && frame - _gearCheckedAt < GearCheckFrames) return;
            _gearTable = bed;
            _gearCheckedAt = frame;
            _gearTray = _gearLamp = _gearDrip = _gearScreen = false;
            PoweredComp power = default;
            // Scans every spawned static entity on the bed's map, and several pieces of one kind
            // still count once.
            foreach (var c in bed.Map.GetSpawnedEntities<StaticEntity>())
            {
                var name = c?.Dec?.DecName;
                if (name != TrayDec && name != LampDec && name != DripDec && name != ScreenDec) continue;
                if (c.PositionWorld.DistanceTo(bed.PositionWorld) > GearReach) continue;
                // A lamp counts only when it has a PoweredComp that reports power. The component
                // is read into the power variable.
                if (name == TrayDec) _gearTray = true;
                else if (name == DripDec) _gearDrip = true;
                else if (name == ScreenDec) _gearScreen = true;
                else if (c.TryGetComponent<PoweredComp>(ref power) && power.HasPower) _gearLamp = true;
            }
        }

        /// <summary>
        /// Both checks are cached: the surgeon per process frame and patient, and the kit for 60
        /// process frames.
        /// </summary>
        internal static bool CanGoAhead(Agent patient)
            => BestSurgeon(patient) != null && KitAvailable();

        /// <summary>The most skilled free player medic on the patient's map who may operate,
        /// computed once per process frame for the same patient.</summary>
        internal static Human BestSurgeon(Agent patient)
        {
            var map = patient?.Map;
            if (map == null) return null;
            // The cache key is the process frame, not the drawn frame that Look uses.
            ulong tick = Engine.GetProcessFrames();
            // A repeat call in the same process frame for the same patient returns the stored
            // answer, null included.
            if (tick == _surgeonFrame && ReferenceEquals(patient, _surgeonFor)) return _surgeon;
            Human best = null;
            int bestSkill = 0;
            foreach (var h in map.GetSpawnedEntities<Human>())
            {
                if (ReferenceEquals(h, patient) || h.IsDestroyed) continue;
                if (h.Faction != FactionDecOf.Player) continue;
                if (h.Health?.IsDowned ?? false) continue;
                // A medic whose Doctor.Priority(h, 1) is not positive is skipped.
                if (Doctor.Priority(h, 1) <= 0) continue;
                int s = SkillOf(h);
                if (s < MinSkill) continue;
                // The strict comparison keeps the first medic found when skills tie.
                if (s > bestSkill) { best = h; bestSkill = s; }
            }
            _surgeonFrame = tick; _surgeonFor = patient; _surgeon = best;
            return best;
        }

        /// <summary>Whether the surgeon carries medicine or any is spawned or stored.</summary>
        internal static bool MedicineAvailable(Human surgeon)
        {
            try
            {
                // The world-wide search below runs only when the surgeon carries none. Any
                // exception counts as medicine being available.
                bool carrying = surgeon?.Inventory?.StoredItems is { } si && si.Any(i => i.IsMedicine && i.StackCount > 0);
                if (!carrying && EntitySelector.GetSpawnedOrStoredItems(i => i.IsMedicine && i.StackCount > 0).Any()) return true;
                return carrying;
            }
            catch { return true; }
        }

        /// <summary>
        /// Null when the kit item is not in the database or the lookup throws, and FindKit then
        /// finds nothing.
        /// </summary>
        private static ItemDec KitDec
        {
            get
            {
                try { return Database<ItemDec>.Get(KitName); }
                catch { return null; }
            }
        }
        private static Item FindKit(Agent surgeon)
        {
            var dec = KitDec;
            if (dec == null) return null;
            // When a surgeon is given, kits reserved by someone else are passed over; with null,
            // as KitAvailable calls it, any kit counts.
            var kit = EntitySelector.GetSpawnedOrStoredItems(i => ReferenceEquals(i.ItemDec, dec) && i.StackCount > 0
                && (surgeon == null || !Ascent.AI.ReservationManager.IsReservedBySomeoneElse(i, surgeon))).FirstOrDefault();
            if (kit != null) return kit;
            // A kit someone on the home map is hauling counts too.
            var home = World.Active?.HomeMap;
            if (home == null) return null;
            foreach (var h in home.GetSpawnedEntities<Human>())
                if (h.Haul?.HauledItem is Item held && ReferenceEquals(held.ItemDec, dec) && held.StackCount > 0)
                    return held;
            return null;
        }
        internal static bool KitAvailable()
        {
            // The answer is cached for 60 process frames, and an exception during the search
            // counts as no kit.
            ulong tick = Engine.GetProcessFrames();
            if (_kitCheckedAt != 0UL && tick - _kitCheckedAt < KitCheckEveryFrames) return _kitSeen;
            _kitCheckedAt = tick;
            try { _kitSeen = FindKit(null) != null; } catch { _kitSeen = false; }
            return _kitSeen;
        }

        /// <summary>Hands a free, skilled player medic the first queued operation they can
        /// carry out, as a tend task on the patient.</summary>
        internal static bool TryDispatch(Human surgeon, out Task task)
        {
            task = null;
            try
            {
                // Each test returns false before the queue is touched, so a drafted, carried,
                // unskilled or non-player medic gets nothing.
                if (_queue.Count == 0 || surgeon?.Map == null) return false;
                if (!ReferenceEquals(surgeon.Faction, FactionDecOf.Player)) return false;
                if (surgeon.Combat?.IsDrafted ?? false) return false;
                if (SkillOf(surgeon) < MinSkill) return false;
                if (CarryCore.IsHeldByAnyMod(surgeon)) return false;
                // no kit on the map is no order either
                if (!KitAvailable()) return false;
                // Orders whose patient is gone, or whose wound is no longer a target, are pruned
                // here.
                _queue.RemoveAll(o => o.Patient == null || o.Patient.IsDestroyed || TargetOf(o) == null);
                var claimed = AutoTend.ClaimedPatients(surgeon.Map);
                foreach (var o in _queue)
                {
                    var p = o.Patient;
                    // Skips operating on oneself, patients on another map and patients already
                    // claimed by another tend.
                    if (ReferenceEquals(p, surgeon) || !ReferenceEquals(p.Map, surgeon.Map) || claimed.Contains(p)) continue;
                    if (CarryCore.IsHeldByAnyMod(p)) continue;
                    // a downed patient with a free operating table waiting is not operated on where they lie
                    if (p is Human th && WantsTable(th)) continue;
                    // A patient who is not on a medical bed, refuses treatment or is out of reach
                    // is skipped, and the order stays queued for later.
                    if (BedFactor(p) == null || !Doctor.WillAcceptTreatment(p, surgeon) || !Doctor.CanReach(surgeon, p)) continue;
                    var inj = TargetOf(o);
                    if (inj == null) continue;
                    // stale entry for this wound, resolved or not, is dropped before the
                    // fresh record goes in
                    _open.Remove(inj);
                    var op = new Open { Order = o, Surgeon = surgeon, WasQuality = inj.TreatmentQuality, Since = CarryCore.NowSeconds(), BloodAtStart = (p.Health as ComplexHealthTracker)?.BloodLoss ?? 0f };
                    // The stand search fills StandAt, StepTo and WoundAt. Without a stand,
                    // StretchWork never steps the surgeon, and TryGetStand and TryGetWoundAt
                    // report nothing.
                    op.HasStand = SurgeryStand.TryFind(surgeon, p, o.Part, out op.StandAt, out op.StepTo, out op.WoundAt);
                    _open.Add(inj, op);
                    _underWay.Add((surgeon, inj, op));
                    // The wound is marked untreated and stops bleeding while the operation is
                    // pending. Every outcome in TryOperate treats the wound again or removes it.
                    IsTreatedF(inj) = false; BleedF(inj) = 0f;
                    task = new TaskTendInjuries(surgeon, p);
                    MedicalMod.Log($"[surgery] {surgeon.ShortNameOrLabel} (Medicine {SkillOf(surgeon)}) → operating to {o} of {p.ShortNameOrLabel}");
                    return true;
                }
            }
            catch (Exception e) { MedicalMod.LogOnce("surgery-dispatch", "[surgery] dispatch failed: " + e); }
            return false;
        }

        /// <summary>Carries out the pending operation on this wound when the tend reaches it.
        /// False when there is none, or when it cannot go ahead and the wound is bandaged
        /// instead.</summary>
        internal static bool TryOperate(Agent surgeon, Agent patient, Item medicine, Injury inj)
        {
            // The record is taken out before any check, so the wound is no longer open whether or
            // not the operation goes ahead, and StretchWork then drops its under-way entry.
            if (inj == null || !_open.TryGetValue(inj, out var op)) return false;
            _open.Remove(inj);
            var bed = BedFactor(patient);
            // The operation goes ahead only for the medic it was handed to, only with the patient
            // still on a medical bed, and only while the order is still queued.
            var ht = ReferenceEquals(op.Surgeon, surgeon) && bed != null ? patient.Health as ComplexHealthTracker : null;
            if (ht == null || !Queued(patient, op.Order.Part, op.Order.Kind))
            {
                MedicalMod.Log($"[surgery] {op.Order} of {patient.ShortNameOrLabel} did not go ahead (a different medic, the patient left the bed, or the order was cancelled): bandaged instead");
                return false;
            }
            // The search includes the surgeon, so a kit reserved by someone else is not used.
            var kit = FindKit(surgeon);
            if (kit == null)
            {
                MedicalMod.Log($"[surgery] {op.Order} of {patient.ShortNameOrLabel} did not go ahead (the last surgical kit went while the surgeon walked over): bandaged instead");
                return false;
            }
            // The bed factor and the death share are read now, at the time of the operation, not
            // at dispatch.
            var (success, failure, bad, death) = Odds(SkillOf(surgeon), bed.Value, medicine != null && medicine.StackCount > 0, DeathKept(patient));
            double roll = _rng.NextDouble();
            // One roll is made against cumulative bands. With odds of 0.7/0.2/0.08/0.02, a roll of
            // 0.85 falls in the failure band, from 0.7 to 0.9.
            var outcome = roll < success ? Outcome.Success
                : roll < success + failure ? Outcome.Failure
                : roll < success + failure + bad ? Outcome.BadFailure : Outcome.Death;
            MedicalMod.Log($"[surgery] {surgeon.ShortNameOrLabel} operates to {op.Order} of {patient.ShortNameOrLabel}: odds {success:P0}/{failure:P0}/{bad:P0}/{death:P1} (success/failure/bad/death), rolled {roll:0.000} → {outcome}; blood loss {op.BloodAtStart:P1} → {ht.BloodLoss:P1}");
            _operated.Remove(inj);
            // Removing before adding keeps a second operation on the same wound from throwing.
            _operated.Add(inj, null);
            UseMedicine(medicine);
            // One kit is taken from the found item and destroyed.
            EntitySpawner.DestroyDeferred(kit.TakeQuantity(1));
            // Forces the next KitAvailable call to search again, since a kit was just used.
            _kitCheckedAt = 0;
            // The order leaves the queue whatever the outcome, so after a failure it must be
            // queued again for another try.
            Dequeue(patient, op.Order.Part, op.Order.Kind);
            var partData = ht.Props.Body.AllParts[op.Order.Part];
            switch (outcome)
            {
                case Outcome.Success:
                    if (op.Order.Kind == Kind.Fragment)
                    {
                        ht.Injuries[op.Order.Part].Remove(inj);
                        // Capacities are recalculated after the fragment is removed.
                        TryRecalc(ht);
                    }
                    else
                    {
                        // A quality of 1.5 lifts the wound above SevereQuality, so TargetOf no
                        // longer picks it. Its damage then drops by a third, for example from 30
                        // to 20.
                        inj.Treat(1.5f);
                        inj.SetAmount(inj.Amount * 0.6666667f, partData);
                    }
                    break;
                case Outcome.Failure:
                    // Restores the quality the wound had at dispatch, or SevereQuality when it had
                    // none, then adds a cut of 10% of the part's health.
                    inj.Treat(op.WasQuality > 0f ? op.WasQuality : SevereQuality);
                    Hurt(patient, ht, op.Order.Part, 0.1f, "a failed operation");
                    break;
                case Outcome.BadFailure:
                    inj.Treat(op.WasQuality > 0f ? op.WasQuality : SevereQuality);
                    HurtUntilDown(patient, ht);
                    break;
                case Outcome.Death:
                    // Death restores the quality from dispatch, which may be zero. The patient is
                    // moved to the nearest walkable cell, a failed move is ignored, and the
                    // patient is then killed.
                    inj.Treat(op.WasQuality);
                    try
                    {
                        var cell = CarryCore.NearestWalkable(patient.PositionWorld.ToMapSpace());
                        patient.MoveTo(cell.ToWorldSpace());
                    }
                    catch { }
                    patient.Health.Kill();
                    break;
            }
            MedicalMod.Log("[surgery] " + patient.ShortNameOrLabel + ": " + Says(outcome, op.Order));
            return true;
        }

        private static string Says(Outcome o, Order order)
        {
            switch (o)
            {
                case Outcome.Success:
                    return order.Kind == Kind.Fragment ? "the fragment is out" : "the wound is repaired";
                case Outcome.Failure:
                    return "the operation failed; the wound is no better and bleeds again (it can be tried again)";
                case Outcome.BadFailure:
                    return "the operation went badly wrong; the patient is down and must be kept from bleeding out";
                default:
                    return "died on the table";
            }
        }

        /// <summary>
        /// Takes one unit of the medicine, if there is any, and destroys it. A failure is logged
        /// once and does not stop the operation.
        /// </summary>
        private static void UseMedicine(Item medicine)
        {
            if (medicine == null || medicine.StackCount <= 0) return;
            try { EntitySpawner.DestroyDeferred(medicine.TakeQuantity(1)); }
            catch (Exception e) { MedicalMod.LogOnce("surgery-medicine", "[surgery] medicine use failed: " + e.Message); }
        }

        /// <summary>
        /// Calls the capacity recalculation on the tracker by name; a missing method or a throwing
        /// call is ignored.
        /// </summary>
        private static void TryRecalc(ComplexHealthTracker ht)
        {
            try { AccessTools.Method(typeof(ComplexHealthTracker), "RecalculateAllCapacities")?.Invoke(ht, null); }
            catch { }
        }

        // Slashing damage of a share of the part's health, never taking the part past 70% damaged.
        private static void Hurt(Agent patient, ComplexHealthTracker ht, string part, float share, string label)
        {
            var type = SlashType();
            if (type == null) return;
            float max = ht.GetScaledMaxHealthFor(part);
            // With max 40 and 20 damage, the amount is min(4, 28 − 20) = 4; with 26 damage it is
            // 2. Below 1 nothing is dealt, and a part at or past 70% takes nothing.
            float amount = Math.Min(max * share, max * 0.7f - ht.GetTotalDamageFor(part));
            if (amount < 1f) return;
            patient.Health.Damage(new DamageData { Amount = amount, Penetration = 100f, Type = type, HitPart = part, ReportLabel = label });
        }

        // Hurts part after part until the patient's pain downs them, for at most 20 rounds.
        private static void HurtUntilDown(Agent patient, ComplexHealthTracker ht)
        {
            // Each round deals 10% of max health to every part that would stay at or under 70%
            // damaged. It stops as soon as pain reaches 1.05, when no part can take more, or after
            // 20 rounds.
            var parts = ht.Props.Body.AllParts.Keys.ToList();
            for (int round = 0; round < 20 && ht.Pain < 1.05f; round++)
            {
                bool hurt = false;
                foreach (var part in parts)
                {
                    if (ht.Pain >= 1.05f) break;
                    float max = ht.GetScaledMaxHealthFor(part);
                    if (ht.GetTotalDamageFor(part) + max * 0.1f > max * 0.7f) continue;
                    Hurt(patient, ht, part, 0.1f, "a botched operation");
                    hurt = true;
                }
                if (!hurt) break;
            }
        }

        private static DamageTypeDec SlashType()
        {
            // A failed lookup leaves the value null, so it is retried on the next call, and Hurt
            // deals nothing meanwhile.
            if (_slash != null) return _slash;
            try { _slash = Database<DamageTypeDec>.Get("Slashing"); }
            catch { }
            return _slash;
        }

        /// <summary>Holds a wound's treatment quality at SevereQuality.</summary>
        internal static void HoldPoor(Injury inj)
        {
            QualityF(inj) = SevereQuality;
        }

        internal static bool IsOpen(Injury inj) => inj != null && _open.TryGetValue(inj, out _);

        /// <summary>
        /// Reports the kind and stretched start of the operation on this wound, but only to the
        /// medic it was handed to; otherwise it returns false with Fragment and 0. WorkStart stays
        /// 0 until StretchWork stretches it.
        /// </summary>
        internal static bool TryGetOperation(Injury inj, Agent surgeon, out Kind kind, out float workStart)
        {
            kind = Kind.Fragment;
            workStart = 0f;
            if (inj == null || !_open.TryGetValue(inj, out var op) || !ReferenceEquals(op.Surgeon, surgeon)) return false;
            kind = op.Order.Kind;
            workStart = op.WorkStart;
            return true;
        }

        /// <summary>A body part's key as words: "LeftArm" reads "left arm".</summary>
        internal static string PartName(string part)
        {
            // Null or empty gives "body", and a space goes before each capital except the first.
            if (string.IsNullOrEmpty(part)) return "body";
            var sb = new StringBuilder();
            for (int i = 0; i < part.Length; i++)
            {
                if (i > 0 && char.IsUpper(part[i])) sb.Append(' ');
                sb.Append(char.ToLowerInvariant(part[i]));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The record for one operation on one wound, held in _open and shared with its _underWay
        /// entry; WasQuality, Since and BloodAtStart are taken at dispatch.
        /// </summary>
        private sealed class Open
        {
            public Order Order; public Agent Surgeon; public float WasQuality; public double Since;
            public bool Stretched; public float WorkStart; public float BloodAtStart;
            /// <summary>Whether a stand beside the patient was found, where the surgeon stands
            /// and steps to, and where the wound is.</summary>
            public bool HasStand; public Vector3 StandAt, StepTo, WoundAt;
        }
        /// <summary>
        /// The property names are the JSON names that Save writes and Load reads, and kind holds a
        /// Kind name.
        /// </summary>
        private sealed class SavedOrder { public string patient { get; set; } public string part { get; set; } public string kind { get; set; } }
        private sealed class Blob { public List<SavedOrder> orders { get; set; } = new(); }

        /// <summary>
        /// A queue entry. The queue matches entries by patient reference, part and kind, never by
        /// the identity of the Order.
        /// </summary>
        internal sealed class Order
        {
            public Agent Patient;
            public string Part;
            public Kind Kind;
            /// <summary>
            /// Reads, for example, "repair the left arm" in log lines.
            /// </summary>
            public override string ToString() => (Kind == Surgery.Kind.Fragment ? "remove the fragment from" : "repair") + " the " + Surgery.PartName(Part);
        }
    }
}
