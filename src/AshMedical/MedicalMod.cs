/*
 * Starts the medical add-on at most once per process and wires every feature into the host. Start
 * claims an AppDomain-wide marker under a lock, so only the first copy to arrive, by any route,
 * goes on; a copy that finds an older assembly loaded stands down. The winner patches every
 * [GamePatch] class by reflection, declares the settings, registers save data, and schedules the
 * periodic jobs. It then hooks the game-tick handlers, the WorldClosed cleanup and the dev
 * commands. Each job and tick handler has its own try, so one failing feature doesn't stop the
 * rest, and a repeating failure is logged once per key. Doctor answers the Doctor work priority,
 * whether a patient accepts treatment, and whether a path reaches them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RenriMex.NativeKit;
using Ascent.AI;
using TreeDec = Ascent.AI.BehaviorTreeDec;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Maps.Pathfinder;

namespace AshMedical
{
    // AshMedical — medical treatment made tactical: auto-treating medics, medical beds
    // that heal faster, carrying the downed to a bed, and surgery.
    //
    // SETTINGS: ESC ▸ Mod Settings.
    // DEV COMMANDS: see MedicalDevCommands.cs.
    public static class MedicalMod
    {
        /// <summary>
        /// The one id serves as the Harmony id, the key for the beds' save data and
        /// CarryCore.ModId.
        /// </summary>
        private const string ModId = "renrimex.medical";
        /// <summary>
        /// The marker lives in AppDomain data rather than a static field, because every loaded copy
        /// of this assembly has its own statics but they all share the domain. It holds the route
        /// of the copy that started, or "older copy".
        /// </summary>
        private const string AppliedKey = "renrimex.medical.applied";
        /// <summary>
        /// DeclaredOnly limits the lookup to static methods declared on the patch class itself, at
        /// any visibility; inherited ones are not found.
        /// </summary>
        private const BindingFlags PatchStatics = BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Guards the check and the set of the marker, so that two Start calls in this assembly
        /// cannot both find it empty.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Assembly names that mean an earlier copy of the add-on is loaded in the domain.
        /// </summary>
        private static readonly string[] OlderAssemblies = { "AshMedical" };
        /// <summary>
        /// Set once the dec seam check has either run or thrown, never while the behavior tree is
        /// still missing.
        /// </summary>
        private static bool _decSeamsChecked;
        /// <summary>
        /// The order matches Harmony.Patch's parameters (prefix, postfix, transpiler, finalizer),
        /// so handlers[0..3] line up with them.
        /// </summary>
        private static readonly string[] PatchKinds = { "Prefix", "Postfix", "Transpiler", "Finalizer" };

        public static void ApplyAll(string route)
        {
            // Goes on only when LoaderRequired.Check returns true; otherwise nothing is patched or
            // registered.
            if (!LoaderRequired.Check("Under the Knife", Log)) return;
            Start(new NativeHost(ModId, route, Log, "Under the Knife"));
        }

        public static void StartFromLoader(Dictionary<string, object> spec)
        {
            // The loader hands over a spec dictionary, which DelegateHost adapts to the host
            // interface Start expects.
            Start(new DelegateHost(spec, Log));
        }

        public static void Start(IModHost2 host)
        {
            lock (Gate)
            {
                // A non-null marker means some copy already started, so this call returns without
                // patching. It logs only when the route differs, so a repeat call through the same
                // route is silent.
                var startedRoute = AppDomain.CurrentDomain.GetData(AppliedKey) as string;
                if (startedRoute != null)
                {
                    if (startedRoute != host.Route)
                        Log($"already started through the {startedRoute}; the copy loaded through the {host.Route} stands down.");
                    return;
                }
                // The scan runs only while no marker exists. A hit sets the marker to "older
                // copy", so later calls stand down without scanning again.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                    if (Array.IndexOf(OlderAssemblies, a.GetName().Name) >= 0)
                    {
                        Log($"an older copy of Under the Knife ({a.GetName().Name}, {a.GetName().Version}) is already running, most likely " +
                            "installed through the RenriMex Hub; this copy stands down. Update Under the Knife in the Hub, or remove one copy.");
                        AppDomain.CurrentDomain.SetData(AppliedKey, "older copy");
                        return;
                    }
                // The marker is set before any patching. If initialisation then fails, later Start
                // calls still return early, so a failed start is not retried.
                AppDomain.CurrentDomain.SetData(AppliedKey, host.Route);
            }
            // Runs outside the lock. Any exception that no inner handler catches lands in the last
            // catch, and everything registered after the throwing step is skipped.
            try
            {
                Log("Under the Knife initialising through the " + host.Route + "…");
                PatchEachFeature(new Harmony(ModId));
                LogSeamCheck();
                // Caught on its own, so that MedicalTunables keeps its field defaults and the rest
                // of initialisation still runs.
                try { MedicalSettings.Declare(host); Log("settings declared (ESC ▸ Mod Settings)."); }
                catch (Exception ex) { Log("[settings] declare failed — running on defaults: " + ex.Message); }
                // Beds and surgery save under separate keys, both at version 1, so each loads or
                // fails apart from the other.
                host.RegisterSaveData(ModId, MedicalBeds.BlobVersion, MedicalBeds.Save, MedicalBeds.Load);
                host.RegisterSaveData(Surgery.SaveKey, Surgery.BlobVersion, Surgery.Save, Surgery.Load);
                // This job also keeps retrying CheckDecSeamsOnce until the behavior tree exists.
                // Reconcile and Ensure each have their own try, so a bed failure doesn't skip the
                // alerts.
                host.ScheduleEvery(15, () => { CheckDecSeamsOnce(); try { MedicalBeds.Reconcile(); } catch (Exception ex) { Log("[bed] reconcile: " + ex.Message); } try { MedicalAlerts.Ensure(); } catch (Exception ex) { Log("[alert] ensure: " + ex.Message); } });
                host.ScheduleEvery(120, () => { try { MedicalBeds.Prune(); } catch (Exception ex) { Log("[bed] prune: " + ex.Message); } });
                // LogOnce keys a failure that repeats every period, so only its first message
                // reaches the log.
                host.ScheduleEvery(120, () => { try { Surgery.Reconcile(); } catch (Exception ex) { LogOnce("surgery-reconcile", "[surgery] reconcile: " + ex.Message); } });
                // Lift and bedside-carry visuals, driven by the carry core on the game tick.
                CarryCore.Log = Log;
                // CarryCore gets its log, id and clock before its tick is hooked, so its first
                // tick already has them.
                CarryCore.ModId = ModId;
                CarryCore.OwnClock = () => FloorTend.OwnSeconds;
                // Load the default pose once here, not on every shown frame.
                DrapePosePatch.LoadDefaultPose();
                // Each OnGameTick registration is separate, so a throw in one tick handler leaves
                // the others running.
                host.OnGameTick(() => { try { CarryCore.OnTick(); } catch (Exception ex) { LogOnce("carry-tick", "[carry] tick failed: " + ex.Message); } });
                // Bedside tends and floor triage resolve on the game tick.
                host.OnGameTick(() => { try { BedsideTend.Tick(); FloorTend.Tick(); LiftClip.Tick(); } catch (Exception ex) { LogOnce("bedside-tick", "[treat] bedside tick: " + ex.Message); } });
                // The operation length is applied on the game tick (see Surgery.StretchWork).
                host.OnGameTick(() => { try { Surgery.StretchWork(); } catch (Exception ex) { LogOnce("surgery-stretch", "[surgery] operation length not applied: " + ex.Message); } });
                host.ScheduleEvery(10, () => { try { MedicalBedSleep.OnTick(); } catch (Exception ex) { LogOnce("bed-sleep", "[bed] lay-in-bed failed: " + ex.Message); } });
                // Clears the static per-world state of five features when the world closes. Any
                // exception is swallowed without a log line.
                host.Subscribe("WorldClosed", (object _) => { try { MedicalCarry.Clear(); MedicalBedSleep.Clear(); Surgery.Clear(); BedsideTend.Clear(); FloorTend.Clear(); } catch { } });
                host.ScheduleEvery(60, () => { try { UnderFire.Tick(); } catch (Exception ex) { LogOnce("underfire-tick", "[underfire] tick: " + ex.Message); } });
                host.AddDevCommand("Under the Knife", "Wound nearest colonist (bleeding leg)", MedicalDevCommands.WoundNearestBleeding);
                host.AddDevCommand("Under the Knife", "Wound SELECTED colonist (bleeding leg)", MedicalDevCommands.WoundSelectedBleeding);
                host.AddDevCommand("Under the Knife", "Bruise nearest colonist (no bleed)", MedicalDevCommands.BruiseNearest);
                host.AddDevCommand("Under the Knife", "Cause BLEEDOUT emergency on nearest", MedicalDevCommands.CauseBleedoutNearest);
                host.AddDevCommand("Under the Knife", "Report auto-tend (triage + why/why-not)", MedicalDevCommands.ReportAutoTend);
                host.AddDevCommand("Under the Knife", "Heal all colonists (reset test)", MedicalDevCommands.HealAllColonists);
                host.AddDevCommand("Under the Knife", "Make SELECTED colonist sleepy (seek bed)", MedicalDevCommands.MakeSelectedSleepy);
                host.AddDevCommand("Under the Knife", "Make SELECTED colonist rested (reset)", MedicalDevCommands.MakeSelectedRested);
                host.AddDevCommand("Under the Knife", "Report MEDICAL BEDS (designations + who's in them)", MedicalDevCommands.ReportMedicalBeds);
                host.AddDevCommand("Under the Knife", "Mark SELECTED bed medical (toggle)", MedicalDevCommands.ToggleSelectedBedMedical);
                host.AddDevCommand("Under the Knife", "Knock out nearest colonist (carry test)", MedicalDevCommands.KnockOutNearest);
                host.AddDevCommand("Under the Knife", "Mark the bed nearest the colonists medical", MedicalDevCommands.MarkNearestBedMedical);
                host.AddDevCommand("Under the Knife", "Surgery: give nearest colonist a severe wound, then knock them out", MedicalDevCommands.SevereWoundAndKnockOut);
                host.AddDevCommand("Under the Knife", "Surgery: shoot nearest colonist (fragments)", MedicalDevCommands.ShootNearest);
                host.AddDevCommand("Under the Knife", "Surgery: severe UNtreated wound on nearest", MedicalDevCommands.SevereUntreatedNearest);
                host.AddDevCommand("Under the Knife", "Surgery: place an operating table", MedicalDevCommands.PlaceOperatingTable);
                host.AddDevCommand("Under the Knife", "Surgery: place a straw bed as the ward", MedicalDevCommands.PlaceStrawBed);
                host.AddDevCommand("Under the Knife", "Treat: wound the patient in bed (leg, arm, head, untreated)", MedicalDevCommands.WoundPatientInBed);
                host.AddDevCommand("Under the Knife", "Surgery: place a monitor bed as the ward", () => MedicalDevCommands.PlaceTestBed("AshMedBedTest_Monitor"));
                host.AddDevCommand("Under the Knife", "Surgery: place a curved bed as the ward", () => MedicalDevCommands.PlaceTestBed("AshMedBedTest_Curved"));
                host.AddDevCommand("Under the Knife", "Surgery: camera on the operating table", MedicalDevCommands.CameraOnTable);
                host.AddDevCommand("Under the Knife", "Surgery: place the rest of the gear by the table", MedicalDevCommands.PlaceGear);
                host.AddDevCommand("Under the Knife", "Surgery: camera on the medicine cabinet", MedicalDevCommands.CameraOnCabinet);
                host.AddDevCommand("Under the Knife", "Surgery: proof: plans for all the gear and a kit bill", MedicalDevCommands.ProofBegin);
                host.AddDevCommand("Under the Knife", "Surgery: proof: report", MedicalDevCommands.ProofReport);
                host.AddDevCommand("Under the Knife", "Surgery: proof: stock the cabinet", MedicalDevCommands.ProofStockCabinet);
                host.AddDevCommand("Under the Knife", "Surgery: report the surgeon's clearance from the bed", MedicalDevCommands.ReportSurgeonClearance);
                host.AddDevCommand("Under the Knife", "Report every colonist's health bar values", MedicalDevCommands.ReportHealthBars);
                host.AddDevCommand("Under the Knife", "Surgery: queue every operable wound", MedicalDevCommands.QueueAllOperations);
                host.AddDevCommand("Under the Knife", "Surgery: report the queue and the odds", MedicalDevCommands.ReportSurgery);
                host.AddDevCommand("Under the Knife", "Surgery: open an operable patient's Surgery tab", MedicalDevCommands.OpenPatientPanel);
                host.AddDevCommand("Under the Knife", "Surgery: click the next body part on the chart", MedicalDevCommands.ClickNextBodyPart);
                host.AddDevCommand("Under the Knife", "Surgery: open the ward bed's Treatment tab", MedicalDevCommands.OpenWardBedPanel);
                host.AddDevCommand("Under the Knife", "Surgery: press the first Operate button", MedicalDevCommands.PressFirstOperate);
                host.AddDevCommand("Under the Knife", "Surgery: screenshot the game viewport", MedicalDevCommands.ScreenshotViewport);
                host.AddDevCommand("Under the Knife", "Surgery: spawn 2 surgical kits", MedicalDevCommands.SpawnKits);
                host.AddDevCommand("Under the Knife", "Surgery: report the kits", () => MedicalDevCommands.ReportKits());
                host.AddDevCommand("Under the Knife", "Surgery: camera on the surgeon at work, as close as it goes", MedicalDevCommands.CameraOnSurgeon);
                host.AddDevCommand("Under the Knife", "Carry: camera on the lift, from the side", MedicalDevCommands.CameraOnLift);
                host.AddDevCommand("Under the Knife", "Surgery: clear the selection (closes the panel)", MedicalDevCommands.ClearSelection);
                host.AddDevCommand("Under the Knife", "Surgery: preview the tools in a colonist's hand (toggle)", MedicalDevCommands.PreviewTools);
                host.AddDevCommand("Under the Knife", "Surgery: camera on the tool preview", MedicalDevCommands.CameraOnPreview);
                host.AddDevCommand("Under the Knife", "Surgery: record viewport frames (toggle)", MedicalDevCommands.ToggleRecording);
                // Registered beside the dev commands, so the recording step runs on every game
                // tick.
                host.OnGameTick(() => { try { MedicalDevCommands.RecordTick(); } catch (Exception ex) { LogOnce("record", "[dev] recording failed: " + ex.Message); } });
                host.AddDevCommand("Under the Knife", "Surgery: save the test game", MedicalDevCommands.SaveTestGame);
                host.AddDevCommand("Under the Knife", "Surgery: reload the test game", MedicalDevCommands.ReloadTestGame);
                host.AddDevCommand("Under the Knife", "Camera follows carries (toggle, for recording)", () =>
                {
                    // Flips between 0 (off) and 0.5. Any positive value counts as on, so the next
                    // press turns it off.
                    CarryVisualPatch.CamFollowZoom = CarryVisualPatch.CamFollowZoom > 0 ? 0f : 0.5f;
                    Log($"[dev] carry camera follow {CarryVisualPatch.CamFollowZoom}");
                });
                Log("Under the Knife ready — auto-treating doctors + medical beds online. 46 dev commands registered.");
            }
            catch (Exception e) { Log("Init failed: " + e); }
        }

        // Each feature is its own [GamePatch] class wiring its own Harmony patches;
        // a class whose Prepare() returns false is skipped whole.
        private static void PatchEachFeature(Harmony harmony)
        {
            // loaderOwned counts the classes routed through the loader's copy, so it is a subset
            // of applied.
            int applied = 0, failed = 0, loaderOwned = 0;
            // When this is null, every class patches through this add-on's own Harmony instance.
            var loaderCopy = LoaderCopy.TryCreate(harmony.Id);
            foreach (var t in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
            {
                // With inherit set to false, the attribute must sit on the class itself. A class
                // may carry several attributes, and each names one target.
                var marks = (GamePatchAttribute[])t.GetCustomAttributes(typeof(GamePatchAttribute), false);
                if (marks.Length == 0) continue;
                try
                {
                    // Only a parameterless static Prepare that returns bool is consulted. A class
                    // with none, or with a different signature, is patched.
                    var prepare = t.GetMethod("Prepare", PatchStatics, null, Type.EmptyTypes, null);
                    if (prepare != null && prepare.ReturnType == typeof(bool) && !(bool)prepare.Invoke(null, null))
                    { Log("[patch] skipped " + t.Name + " (Prepare returned false)"); continue; }
                    // Always four entries, with null in the kinds the class doesn't declare, so
                    // the slots stay aligned with PatchKinds.
                    var handlers = PatchKinds.Select(k => t.GetMethod(k, PatchStatics))
                        .Select(m => m == null ? null : new HarmonyMethod(m)).ToArray();
                    // A class with no handler at all is counted as failed rather than skipped
                    // quietly.
                    if (handlers.All(p => p == null)) throw new InvalidOperationException("no Prefix, Postfix, Transpiler or Finalizer method");
                    var methods = PatchKinds.Select(k => t.GetMethod(k, PatchStatics)).ToArray();
                    // The loader's copy is used only when it exists and none of the class's patch
                    // methods TouchesOwnHarmony. Otherwise the class goes through its own Harmony.
                    var copyOwned = loaderCopy != null && !methods.Any(LoaderCopy.TouchesOwnHarmony);
                    // If a later target throws, the targets before it stay patched while the class
                    // is counted as failed.
                    foreach (var target in PatchTargets(t, marks))
                    {
                        if (copyOwned) loaderCopy.Patch(target, methods);
                        else harmony.Patch(target, handlers[0], handlers[1], handlers[2], handlers[3]);
                    }
                    applied++;
                    if (copyOwned) loaderOwned++;
                    Log("[patch] applied " + t.Name + (copyOwned ? " (loader's Harmony copy)" : ""));
                }
                catch (Exception ex)
                {
                    // Prepare and TargetMethod run through reflection, so their exceptions arrive
                    // wrapped in TargetInvocationException; unwrapping logs the real type and
                    // message.
                    if (ex is TargetInvocationException tie && tie.InnerException != null) ex = tie.InnerException;
                    failed++;
                    Log($"[patch] FAILED {t.Name} — that feature is OFF this session: {ex.GetType().Name}: {ex.Message}");
                }
            }
            Log($"[patch] {applied} applied ({loaderOwned} through the RenriMex loader's Harmony copy), {failed} failed");
        }

        // A class names its target by TargetMethod()/TargetMethods(), or by the attributes.
        private static IEnumerable<MethodBase> PatchTargets(Type t, GamePatchAttribute[] marks)
        {
            // Order of precedence: TargetMethod(), then TargetMethods(), then the attributes. The
            // attributes name no target when either method exists.
            var single = t.GetMethod("TargetMethod", PatchStatics, null, Type.EmptyTypes, null);
            if (single != null) return new[] { (single.Invoke(null, null) as MethodBase) ?? throw new InvalidOperationException("TargetMethod() returned null") };
            var many = t.GetMethod("TargetMethods", PatchStatics, null, Type.EmptyTypes, null);
            if (many != null)
            {
                // Null entries are dropped. A null or empty result counts as an error, not as zero
                // targets.
                var list = ((IEnumerable<MethodBase>)many.Invoke(null, null))?.Where(m => m != null).ToList();
                if (list == null || list.Count == 0) throw new InvalidOperationException("TargetMethods() returned nothing");
                return list;
            }
            var targets = new List<MethodBase>();
            foreach (var a in marks)
            {
                // TYPE AND MEMBER, RESOLVED AT PATCH TIME: kind getter/setter/constructor
                // pin the member the attribute already named.
                if (a.Type == null) throw new InvalidOperationException("no target: give the attribute a type, or add TargetMethod()");
                // Getter, Setter and Constructor resolve the named property accessor or
                // constructor. Every other kind looks up a method by Member and Args, with Args
                // picking among overloads.
                MethodBase target = a.Kind switch
                {
                    GamePatchKind.Getter => AccessTools.PropertyGetter(a.Type, a.Member),
                    GamePatchKind.Setter => AccessTools.PropertySetter(a.Type, a.Member),
                    GamePatchKind.Constructor => AccessTools.Constructor(a.Type, a.Args),
                    _ => AccessTools.Method(a.Type, a.Member, a.Args),
                };
                // A member that doesn't resolve throws, and the whole class fails.
                targets.Add(target ?? throw new InvalidOperationException($"{a.Kind} {a.Type.FullName}.{a.Member} not found"));
            }
            return targets;
        }

        /// <summary>
        /// Reports which patch classes could not resolve the private fields they reach by
        /// reflection, naming the fields each one needs. It only logs; those classes decide for
        /// themselves to stay off.
        /// </summary>
        private static void LogSeamCheck()
        {
            try
            {
                var bad = new System.Collections.Generic.List<string>();
                if (!Patch_StayInBedUntilTreated.FieldsResolved) bad.Add("Toil.Agent/ToilSleepOnBed.bed");
                if (!Patch_PatientLiesDuringTreatment.FieldsResolved) bad.Add("Task.Agent/Task.currentToil");
                if (!HealRate.FieldsResolved) bad.Add("HealthTracker.Owner");
                if (!MedicalBeds.FieldsResolved) bad.Add("TaskSleep.bed");
                Log(bad.Count == 0 ? "[seam] all reflected fields resolved"
                    : "[seam] UNRESOLVED fields (their features are off): " + string.Join(", ", bad));
            }
            catch (Exception ex) { Log("[seam] check failed: " + ex.Message); }
        }

        // The dec seams are only meaningful once the behavior tree exists; until then
        // the check waits and runs again on the next beat.
        internal static void CheckDecSeamsOnce()
        {
            // After the first real check, each call costs one field read. Until then the 15-period
            // job keeps calling here.
            if (_decSeamsChecked) return;
            try
            {
                var tree = Dec.Database<TreeDec>.Get("HumanBehavior");
                // The flag stays unset, so the check runs again on the next beat.
                if (tree == null) return;
                _decSeamsChecked = true;
                // Doctor.Category returns null on a failed lookup as well as on a missing dec.
                Log(Doctor.Category != null
                    ? "[seam] work category 'Doctor' found"
                    : "[seam] work category 'Doctor' NOT FOUND — priority gates fail open (every colonist counts as a medic)");
                // A null Nodes list counts as the node being absent, through the == true
                // comparison.
                bool hasWbp = tree.Nodes?.Any(n => n is DecisionNode_WorkByPriority) == true;
                Log(hasWbp
                    ? "[seam] HumanBehavior has DecisionNode_WorkByPriority — auto-treat and the emergency pre-empt ride on it"
                    : "[seam] HumanBehavior has NO DecisionNode_WorkByPriority — auto-treat and the emergency pre-empt will never be asked");
            }
            catch (Exception ex) { _decSeamsChecked = true; Log("[seam] dec check failed: " + ex.Message); }
        }

        internal static void Log(string m)
        {
            // Appends a line stamped HH:mm:ss to ashmedical.log in the temp folder. File errors
            // are swallowed, so logging never throws into a caller.
            try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "ashmedical.log"), DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine); } catch { }
        }

        /// <summary>
        /// Keys are never removed, so each key logs at most once for the life of the process.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _said = new System.Collections.Generic.HashSet<string>();
        internal static void LogOnce(string key, string m) { try { if (_said.Add(key)) Log(m); } catch { } }
    }

    internal static class Doctor
    {
        internal const string CategoryName = "Doctor";
        /// <summary>
        /// Looked up again on every access. A lookup that throws yields null, the same as a missing
        /// category.
        /// </summary>
        internal static WorkCategoryDec Category { get { try { return Dec.Database<WorkCategoryDec>.Get(CategoryName); } catch { return null; } } }
        /// <summary>
        /// Returns onError when there is no Doctor category or the lookup throws, so each caller
        /// picks its own fallback. For example, Priority(h, 1) returns 1 when the category is
        /// missing.
        /// </summary>
        internal static int Priority(Human h, int onError)
        {
            var cat = Category;
            if (cat == null) return onError;
            try { return h.Priorities.GetPriorityFor(cat); } catch { return onError; }
        }

        // Whether a patient accepts treatment: the medic themselves and the downed always,
        // never one in a mental state, otherwise only one outside a group.
        internal static bool WillAcceptTreatment(Agent patient, Agent medic)
        {
            try
            {
                if (patient == null) return false;
                // The checks run in order. A downed patient is accepted before the mental-state
                // check is reached, so a downed colonist in a mental state still accepts.
                if (patient == medic) return true;
                if (patient.Health?.IsDowned == true) return true;
                if (patient.Mental?.InMentalState == true) return false;
                // A patient who passed every earlier check is accepted only when they have no
                // Group.
                return patient.Group == null;
            }
            catch { return false; }
        }

        // A real path on the same map, not map identity alone.
        internal static bool CanReach(Agent medic, Agent patient)
        {
            try
            {
                if (medic == null || patient == null) return false;
                if (medic == patient) return true;
                // Different maps, or no map at all, fail before any pathfinding is tried.
                if (medic.Map != patient.Map || medic.Map == null) return false;
                // With PathEndBehavior.Adjacent, the medic needs a path to a tile beside the
                // patient, not onto the patient's own tile.
                return medic.PathFinder.IsPathReachable(patient.PositionWorld, PathEndBehavior.Adjacent);
            }
            catch { return false; }
        }
    }
}
