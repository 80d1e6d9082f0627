using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RenriMex.NativeKit;
using HarmonyLib;

namespace AshMedical
{
    /// <summary>
    /// Under the Knife — overhauled healthcare. Medical beds (heal faster)
    /// + medics auto-treating wounds + critical alerts. Harmony instance id
    /// "renrimex.medical".
    ///
    /// Entry paths (either lands here):
    ///   * native loader -> <see cref="ApplyAll"/> or <see cref="StartFromLoader"/>
    ///   * Dec loader (PostLoad) -> our Bootstrap Dec
    /// </summary>
    public static class MedicalMod
    {
        private const string ModId = "renrimex.medical";
        private const string AppliedKey = "renrimex.medical.applied";
        private const BindingFlags PatchStatics = BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly object Gate = new object();

        /// <summary>Assembly names of older releases of this mod; when one is already loaded, this copy stands down.</summary>
        private static readonly string[] OlderAssemblies = { "AshMedical" };

        /// <summary>One patch kind per method of a [GamePatch] class, in Harmony's argument order.</summary>
        private static readonly string[] PatchKinds = { "Prefix", "Postfix", "Transpiler", "Finalizer" };

        public static void ApplyAll(string route)
        {
            Start(new NativeHost(ModId, route, Log, "Under the Knife"));
        }

        /// <summary>Loader entry taking the manifest's start block as one argument.</summary>
        public static void StartFromLoader(System.Collections.Generic.Dictionary<string, object> spec)
        {
            Start(new DelegateHost(spec, Log));
        }

        public static void Start(IModHost2 host)
        {
            // Gate: more than one route can reach Start. Reading, checking and setting
            // the applied key happens under one lock so only the first route starts the mod.
            lock (Gate)
            {
                var decided = AppDomain.CurrentDomain.GetData(AppliedKey) as string;
                if (decided != null)
                {
                    if (decided != host.Route)
                        Log("already started through the " + decided + "; the copy loaded through the " + host.Route
                            + " stands down.");
                    return;
                }

                // An older copy of this mod is already running: this copy stands down and says so.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (Array.IndexOf(OlderAssemblies, a.GetName().Name) < 0) continue;
                    Log("an older copy of Under the Knife (" + a.GetName().Name + ", " + a.GetName().Version + ") is already running, most likely "
                        + "installed through the RenriMex Hub; this copy stands down. Update Under the Knife in the Hub, or remove one copy.");
                    AppDomain.CurrentDomain.SetData(AppliedKey, "older copy");
                    return;
                }

                AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
            }

            try
            {
                Log("Under the Knife initialising through the " + host.Route + "…");
                var harmony = new Harmony(ModId);
                // PER FEATURE, never one try around the whole set: a feature that fails to apply
                // must not take the others with it. Scans for classes carrying [GamePatch].
                PatchEachFeature(harmony);
                LogSeamCheck();

                try
                {
                    MedicalSettings.Declare(host);
                    Log("settings declared (ESC ▸ Mod Settings).");
                }
                catch (Exception sx)
                {
                    Log("[settings] declare failed — running on defaults: " + sx.Message);
                }

                host.RegisterSaveData(ModId, 1, MedicalBeds.Save, MedicalBeds.Load);

                // Slow reconcile (try-guarded per call — an exception inside a timer
                // must never crash the game tick).
                host.ScheduleEvery(15, () =>
                {
                    CheckDecSeamsOnce();
                    try { MedicalBeds.Reconcile(); } catch (Exception e) { Log("[bed] reconcile: " + e.Message); }
                    try { MedicalAlerts.Ensure(); } catch (Exception e) { Log("[alert] ensure: " + e.Message); }
                });
                host.ScheduleEvery(120, () =>
                {
                    try { MedicalBeds.Prune(); } catch (Exception e) { Log("[bed] prune: " + e.Message); }
                });

                // Dev commands (QA reach).
                host.AddDevCommand("Under the Knife", "Wound nearest colonist (bleeding leg)",
                    MedicalDevCommands.WoundNearestBleeding);
                host.AddDevCommand("Under the Knife", "Wound SELECTED colonist (bleeding leg)",
                    MedicalDevCommands.WoundSelectedBleeding);
                host.AddDevCommand("Under the Knife", "Bruise nearest colonist (no bleed)",
                    MedicalDevCommands.BruiseNearest);
                host.AddDevCommand("Under the Knife", "Cause BLEEDOUT emergency on nearest",
                    MedicalDevCommands.CauseBleedoutNearest);
                host.AddDevCommand("Under the Knife", "Report auto-tend (triage + why/why-not)",
                    MedicalDevCommands.ReportAutoTend);
                host.AddDevCommand("Under the Knife", "Heal all colonists (reset test)",
                    MedicalDevCommands.HealAllColonists);
                host.AddDevCommand("Under the Knife", "Make SELECTED colonist sleepy (seek bed)",
                    MedicalDevCommands.MakeSelectedSleepy);
                host.AddDevCommand("Under the Knife", "Make SELECTED colonist rested (reset)",
                    MedicalDevCommands.MakeSelectedRested);
                host.AddDevCommand("Under the Knife", "Report MEDICAL BEDS (designations + who's in them)",
                    MedicalDevCommands.ReportMedicalBeds);
                host.AddDevCommand("Under the Knife", "Mark SELECTED bed medical (toggle)",
                    MedicalDevCommands.ToggleSelectedBedMedical);

                Log("Under the Knife ready — auto-treating doctors + medical beds online. " +
                    "10 dev commands registered.");
            }
            catch (Exception e)
            {
                Log("Init failed: " + e);
            }
        }

        /// <summary>Apply one Harmony patch per [GamePatch] class, in isolation.</summary>
        private static void PatchEachFeature(Harmony harmony)
        {
            int ok = 0, failed = 0;
            foreach (var t in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                // Only classes carrying this mod's own [GamePatch] attribute.
                var declared = (GamePatchAttribute[])t.GetCustomAttributes(typeof(GamePatchAttribute), false);
                if (declared.Length == 0) continue;
                try
                {
                    var prepare = t.GetMethod("Prepare", PatchStatics, null, Type.EmptyTypes, null);
                    if (prepare != null && prepare.ReturnType == typeof(bool) && !(bool)prepare.Invoke(null, null)) { Log("[patch] skipped " + t.Name + " (Prepare returned false)"); continue; }

                    HarmonyMethod[] slots = Array.ConvertAll(PatchKinds, k =>
                    {
                        var m = t.GetMethod(k, PatchStatics);
                        return m == null ? null : new HarmonyMethod(m);
                    });
                    if (Array.TrueForAll(slots, s => s == null)) throw new InvalidOperationException("no Prefix, Postfix, Transpiler or Finalizer method");

                    foreach (var target in PatchTargets(t, declared))
                        harmony.Patch(target, slots[0], slots[1], slots[2], slots[3]);
                    ok++;
                    Log("[patch] applied " + t.Name);
                }
                catch (Exception e)
                {
                    var tie = e as TargetInvocationException;
                    if (tie != null && tie.InnerException != null) e = tie.InnerException;
                    failed++;
                    Log("[patch] FAILED " + t.Name + " — that feature is OFF this session: " + e.GetType().Name + ": " + e.Message);
                }
            }
            Log("[patch] " + ok + " applied, " + failed + " failed");
        }

        /// <summary>The ways a [GamePatch] class names its target: TargetMethod() (one method),
        /// TargetMethods() (several), or the attributes themselves.
        ///
        /// `marks` is the already-read attribute instances of the class.
        /// MAY THROW: the caller logs it as FAILED and that patch is off.</summary>
        private static IEnumerable<System.Reflection.MethodBase> PatchTargets(Type t, GamePatchAttribute[] marks)
        {
            var one = t.GetMethod("TargetMethod", PatchStatics, null, Type.EmptyTypes, null);
            if (one != null) return new[] { one.Invoke(null, null) as System.Reflection.MethodBase
                ?? throw new InvalidOperationException("TargetMethod() returned null") };
            var many = t.GetMethod("TargetMethods", PatchStatics, null, Type.EmptyTypes, null);
            if (many != null)
            {
                var found = ((System.Collections.Generic.IEnumerable<System.Reflection.MethodBase>)many.Invoke(null, null))
                    ?.Where(m => m != null).ToList();
                if (found == null || found.Count == 0) throw new InvalidOperationException("TargetMethods() returned nothing");
                return found;
            }
            var list = new System.Collections.Generic.List<System.Reflection.MethodBase>();
            foreach (var p in marks)
            {
                if (p.Type == null) throw new InvalidOperationException(
                    "no target: give the attribute a type, or add TargetMethod()");
                System.Reflection.MethodBase target;
                switch (p.Kind)
                {
                    case GamePatchKind.Getter:      target = AccessTools.PropertyGetter(p.Type, p.Member); break;
                    case GamePatchKind.Setter:      target = AccessTools.PropertySetter(p.Type, p.Member); break;
                    case GamePatchKind.Constructor: target = AccessTools.Constructor(p.Type, p.Args); break;
                    default:                        target = AccessTools.Method(p.Type, p.Member, p.Args); break;
                }
                if (target == null) throw new InvalidOperationException(p.Kind
                    + " " + p.Type.FullName + "." + p.Member + " not found");
                list.Add(target);
            }
            return list;
        }

        /// <summary>ONCE per session: report which reflected fields this mod relies on came back
        /// unresolved. A feature whose field resolved null simply runs off through its null-guard.</summary>
        private static void LogSeamCheck()
        {
            try
            {
                var off = new System.Collections.Generic.List<string>();
                if (!Patch_StayInBedUntilTreated.FieldsResolved) off.Add("Toil.Agent/ToilSleepOnBed.bed");
                if (!Patch_PatientLiesDuringTreatment.FieldsResolved) off.Add("Task.Agent/Task.currentToil");
                if (!HealRate.FieldsResolved) off.Add("HealthTracker.Owner");
                if (!MedicalBeds.FieldsResolved) off.Add("TaskSleep.bed");
                Log(off.Count == 0
                    ? "[seam] all reflected fields resolved"
                    : "[seam] UNRESOLVED fields (their features are off): " + string.Join(", ", off.ToArray()));
            }
            catch (Exception e) { Log("[seam] check failed: " + e.Message); }
        }

        /// <summary>The Decs load after mod apply, so the Doctor category and the HumanBehavior
        /// priority node are checked later; while HumanBehavior is not loaded yet, the check waits
        /// for a later call.</summary>
        internal static void CheckDecSeamsOnce()
        {
            if (_decSeamsChecked) return;
            try
            {
                var hb = Dec.Database<Ascent.AI.BehaviorTreeDec>.Get("HumanBehavior");
                if (hb == null) return;      // not loaded yet — check again on a later call
                _decSeamsChecked = true;
                Log(Doctor.Category != null ? "[seam] work category 'Doctor' found"
                    : "[seam] work category 'Doctor' NOT FOUND — priority gates fail open (every colonist counts as a medic)");
                Log(hb.Nodes != null && System.Linq.Enumerable.Any(hb.Nodes, n => n is Ascent.AI.DecisionNode_WorkByPriority)
                    ? "[seam] HumanBehavior has DecisionNode_WorkByPriority — auto-treat and the emergency pre-empt ride on it"
                    : "[seam] HumanBehavior has NO DecisionNode_WorkByPriority — auto-treat and the emergency pre-empt will never be asked");
            }
            catch (Exception e) { _decSeamsChecked = true; Log("[seam] dec check failed: " + e.Message); }
        }

        private static bool _decSeamsChecked;

        internal static void Log(string m)
        {
            try { System.IO.File.AppendAllText(
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashmedical.log"),
                DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine); }
            catch { }
        }

        private static readonly System.Collections.Generic.HashSet<string> _said =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>Per-key one-shot diagnostic: emits once per distinct
        /// key, so repeated conditions don't spam the log.</summary>
        internal static void LogOnce(string key, string m)
        {
            try { if (_said.Add(key)) Log(m); }
            catch { }
        }
    }

    /// <summary>Behaviour knobs, set from the mod settings.</summary>
    internal static class MedicalTunables
    {
        public static bool AutoTreatEnabled = true;
        public static float RestHealthRatio = 0.5f;       // go-to-bed threshold (fraction of max health)
        public static double EmergencyBleedoutSeconds = 3600.0;
        public static float EmergencyBleedRate = 0.2f;
        public static float MedicalBedMultiplier = 2.0f;
    }

    internal static class MedicalSettings
    {
        private static ISetting _autoTreat;
        private static ISetting _restRatio;
        private static ISetting _bleedoutSecs;
        private static ISetting _bleedRate;
        private static ISetting _bedMult;

        public static void Declare(IModHost host)
        {
            _autoTreat = host.AddToggle("auto_treat", "Auto-treat wounds", true,
                "Assigned medics automatically treat the wounded (bleeding first), and a colonist bleeding out " +
                "pulls a medic off other work. Turn this off for fully manual, right-click treatment — medical " +
                "beds still heal faster and the alerts still fire.", Apply);
            _restRatio = host.AddSlider("rest_ratio", "Go-to-bed health threshold", 0.1, 0.9, 0.5, false,
                "How hurt a colonist must be (as a fraction of full health) before they walk to a medical bed on " +
                "their own. Higher = they lie down for lighter wounds. Bleeding always counts.", Apply);
            _bleedoutSecs = host.AddSlider("emergency_bleedout_secs", "Bleedout emergency window (game-seconds)", 600, 7200, 3600, true,
                "How close to bleeding out a colonist must be before a medic drops everything to treat them, even " +
                "at low Doctor priority. Lower = medics only scramble for near-death bleeds.", Apply);
            _bleedRate = host.AddSlider("emergency_bleed_rate", "Bleedout emergency bleed rate", 0.05, 1.0, 0.2, false,
                "…or a medic drops everything when the bleed is at least this fast, regardless of blood left.", Apply);
            _bedMult = host.AddSlider("bed_heal_mult", "Medical bed heal multiplier", 1.0, 5.0, 2.0, false,
                "How much faster wounds mend while a colonist rests in a medical bed. Stacks with treatment.", Apply);
            Apply();
        }

        private static void Apply()
        {
            if (_autoTreat != null) MedicalTunables.AutoTreatEnabled = _autoTreat.Bool;
            if (_restRatio != null) MedicalTunables.RestHealthRatio = (float)_restRatio.Number;
            if (_bleedoutSecs != null) MedicalTunables.EmergencyBleedoutSeconds = _bleedoutSecs.Number;
            if (_bleedRate != null) MedicalTunables.EmergencyBleedRate = (float)_bleedRate.Number;
            if (_bedMult != null) MedicalTunables.MedicalBedMultiplier = (float)_bedMult.Number;
        }
    }

    internal static class Doctor
    {
        internal const string CategoryName = "Doctor";

        internal static Ascent.AI.WorkCategoryDec Category
        {
            get { try { return Dec.Database<Ascent.AI.WorkCategoryDec>.Get(CategoryName); } catch { return null; } }
        }

        /// <summary>This colonist's priority for the Doctor category; <paramref name="onError"/> when the category is missing or the lookup fails.</summary>
        internal static int Priority(Ascent.Entities.Human h, int onError)
        {
            var cat = Category;
            if (cat == null) return onError;
            try { return h.Priorities.GetPriorityFor(cat); }
            catch { return onError; }
        }

        /// <summary>Will this colonist allow medical treatment right now —
        /// true for self-treatment or while downed, false while in a mental
        /// state, otherwise true only when not in a group.</summary>
        internal static bool WillAcceptTreatment(Ascent.Entities.Agent patient, Ascent.Entities.Agent medic)
        {
            try
            {
                if (patient == null) return false;
                if (patient == medic) return true;                 // self-treatment
                if (patient.Health?.IsDowned == true) return true; // can't refuse
                if (patient.Mental?.InMentalState == true) return false;
                return patient.Group == null;
            }
            catch { return false; }
        }

        internal static bool CanReach(Ascent.Entities.Agent medic, Ascent.Entities.Agent patient)
        {
            try
            {
                if (medic == null || patient == null) return false;
                if (medic == patient) return true;
                if (medic.Map != patient.Map || medic.Map == null) return false;
                // INTERACT end behaviour: the medic only needs to reach the patient, not stand on its tile.
                return medic.PathFinder.IsPathReachable(patient.PositionWorld,
                    Ascent.Maps.Pathfinder.PathEndBehavior.INTERACT);
            }
            catch { return false; }
        }
    }
}
