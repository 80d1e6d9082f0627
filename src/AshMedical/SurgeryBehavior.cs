/*
 * Decides when a wound is operated on rather than bandaged, and places and animates the medic
 * while treating a patient. The CompleteWork patch lets Surgery take over an open wound's tend,
 * then holds a well-bandaged severe wound at poor quality. The GetToils patch turns a patient's
 * toils into a short wait unless their medic is tending them. SurgeryStand and SurgeonClip pick
 * the station and the clip. BedsideTend and FloorTend keep static lists: TryStand chooses a spot,
 * Begin registers it with its toil, and Tick, called every frame, walks the medic toward it until
 * the toil changes. Clear empties the lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using RenriMex.NativeKit;
using Dec;
using HarmonyLib;
using Godot;

namespace AshMedical;

/// <summary>
/// The mechanical rules surgery and bedside treatment ride on, kept
/// apart so each rule reads in one place: the patches at the top are
/// the game-side rules (the operation's roll and the severe wound that
/// a bandage can't stop), <see cref="SurgeryStand"/> finds the bench
/// stations, <see cref="SurgeonClip"/> picks the work clips, and
/// <see cref="BedsideTend"/> and <see cref="FloorTend"/> hold the medic
/// beside a bed or a patient on the ground.
/// </summary>
[GamePatch(typeof(ToilTend), nameof(ToilTend.CompleteWork))]
internal static class Patch_ToilTend_Operate
{
  /// <summary>
  /// Harmony prefix, where returning false skips the game's CompleteWork. A wound that Surgery
  /// doesn't count as open always gets the normal bandage. For an open wound the original is
  /// skipped only when TryOperate returns true, so a false result still bandages. A patient that
  /// isn't an Agent is passed as null.
  /// </summary>
  private static bool Prefix(Agent ___Agent, Injury ___injury, Item ___medicine, Entity ___patient)
  {
    try
    {
      if (!Surgery.IsOpen(___injury)) return true;
      return !Surgery.TryOperate(___Agent, ___patient as Agent, ___medicine, ___injury);
    }
    catch (Exception ex)
    {
      // Any exception returns true, so the ordinary bandage still runs and the tend is never left
      // without a result.
      MedicalMod.LogOnce("surgery-roll", "[surgery] the roll failed, bandaged instead: " + ex);
      return true;
    }
  }

  /// <summary>
  /// Harmony postfixes run even when the prefix skipped the original, so the injury's own state is
  /// checked here. Only a wound that ended up treated, that Surgery didn't operate on, and whose
  /// quality is above 0.25 is considered.
  /// </summary>
  private static void Postfix(Injury ___injury, Entity ___patient)
  {
    try
    {
      if (___injury == null || !___injury.IsTreated || Surgery.WasOperated(___injury)) return;
      // At SevereQuality or below, the wound keeps whatever quality the bandage gave it.
      if (___injury.TreatmentQuality <= Surgery.SevereQuality) return;
      if (___patient is not Agent patient || patient.Health is not ComplexHealthTracker health) return;
      // Searches for the body part holding this injury. The first part containing it decides, and
      // a wound that isn't severe there ends the check without searching further.
      foreach (var part in health.Injuries)
      {
        if (part.Value == null || !part.Value.Contains(___injury)) continue;
        if (!Surgery.IsSevere(health, part.Key, ___injury)) return;
        Surgery.HoldPoor(___injury);
        MedicalMod.Log($"[surgery] {patient.ShortNameOrLabel}: the {Surgery.PartName(part.Key)} wound is too severe for a bandage — it needs an operation");
        return;
      }
    }
    catch (Exception ex)
    {
      // An exception leaves the bandage's result as it stood.
      MedicalMod.LogOnce("surgery-severe", "[surgery] severe-wound rule disabled this session: " + ex.Message);
    }
  }
}

/// <summary>
/// Postfix: unless the medic is actually tending this patient, the
/// patient's toils become a short wait, so the task never runs empty.
/// </summary>
[GamePatch(typeof(TaskPatient), nameof(TaskPatient.GetToils))]
internal static class Patch_TaskPatient_NeverEmpty
{
  /// <summary>
  /// Harmony field refs that read TaskPatient's "medic" field and Task's "Agent" field by name,
  /// without per-call reflection.
  /// </summary>
  private static readonly AccessTools.FieldRef<TaskPatient, Agent> MedicF = AccessTools.FieldRefAccess<TaskPatient, Agent>("medic");
  private static readonly AccessTools.FieldRef<Task, Agent> AgentF = AccessTools.FieldRefAccess<Task, Agent>("Agent");

  /// <summary>
  /// The game's toils are kept only when the patient's medic is running TaskTendInjuries for this
  /// same patient. With no medic, another task or another patient, the result becomes a single 0.1
  /// wait toil, so the list is never empty.
  /// </summary>
  private static void Postfix(TaskPatient __instance, ref IEnumerable<Toil> __result)
  {
    Agent patient = AgentF.Invoke(__instance);
    // A null medic yields a null task through ?. and as, so that case also falls to the wait.
    TaskTendInjuries task = MedicF.Invoke(__instance)?.ActiveTask as TaskTendInjuries;
    if (task != null && task.Patient == patient) return;
    __result = new Toil[] { new ToilWait(patient, 0.1) };
  }
}

/// <summary>
/// Harmony postfix on the health tracker's Restore. No instance is handed to HoldBleeds, so the
/// tracker being restored isn't passed along.
/// </summary>
[GamePatch(typeof(ComplexHealthTracker), nameof(ComplexHealthTracker.Restore))]
internal static class Patch_HoldBleedAfterHealing
{
  private static void Postfix() => Surgery.HoldBleeds();
}

/// <summary>
/// Where the surgeon stands for an operation: beside the bed on the
/// wound's side, falling back to the other side when that side is
/// walled off.
/// </summary>
internal static class SurgeryStand
{
  /// <summary>
  /// How far the step-in point sits back from the station toward the bed. StepIn applies where no
  /// bench clip plays; TryFind picks one of the others by bed and clip.
  /// </summary>
  internal const float StepIn = 0.15f;
  internal const float StepInAtTable = 0.45f;
  internal const float StepInAtBed = 0.38f;
  internal const float StepInKneeling = 0.4f;
  /// The step per frame a held medic walks toward their station.
  internal const float StepPerFrame = 0.012f;

  /// The skeleton's bone for the named wound part, with the chest as the fallback.
  private static string BoneOf(string part)
  {
    // Maps part names by prefix and suffix: "LeftLeg" gives "DEF-shin.L" and "RightHand" gives
    // "DEF-hand.R". A name without a Left or Right prefix gets no side suffix. Unmatched names
    // such as "Torso" fall back to the chest bone.
    string side = part.StartsWith("Left", StringComparison.Ordinal) ? ".L" : part.StartsWith("Right", StringComparison.Ordinal) ? ".R" : "";
    if (part.EndsWith("Leg", StringComparison.Ordinal)) return "DEF-shin" + side;
    if (part.EndsWith("Foot", StringComparison.Ordinal)) return "DEF-foot" + side;
    if (part.EndsWith("Arm", StringComparison.Ordinal)) return "DEF-forearm" + side;
    if (part.EndsWith("Hand", StringComparison.Ordinal)) return "DEF-hand" + side;
    if (part == "Head") return "DEF-Head";
    if (part == "Neck") return "DEF-Neck";
    return "DEF-Chest";
  }

  /// A station for the surgeon beside the patient's bed, never on it:
  /// the wound's side first (the surgeon's side when the wound lies
  /// mid-bed), the other side when it's walled off. Bed tiles are
  /// never stations.
  internal static bool TryFind(Human surgeon, Agent patient, string part,
                               out Vector3 spot, out Vector3 stepIn, out Vector3 wound)
  {
    // All outputs are zeroed first, so every false return leaves them at default.
    wound = spot = stepIn = default;
    Bed bed = MedicalBedSleep.BedUnder(patient);
    if (bed == null || bed.Map == null || !TryWoundAt(patient, part, out wound)) return false;
    float yaw = bed.Rotation.Y;
    // along is the bed's local X axis after its yaw, and across its local Z axis. TrySide steps
    // outward on the first and shifts along the second by the wound's place.
    Vector3 along = Vector3.Right.Rotated(Vector3.Up, yaw);
    Vector3 across = Vector3.Back.Rotated(Vector3.Up, yaw);
    Vector3 from = wound - bed.PositionWorld;
    float alongWound = from.Dot(along);
    // The wound's offset on the across axis is clamped to ±1, so a stand tile is never sought more
    // than one unit from the bed's centre that way.
    float acrossWound = Mathf.Clamp(from.Dot(across), -1.0f, 1.0f);
    // Which half the surgeon is on relative to the bed's centre, with exactly zero counting as +1.
    float surgeonSide = (surgeon.PositionWorld - bed.PositionWorld).Dot(along) >= 0f ? 1f : -1f;
    // A wound within 0.05 of the centre, such as alongWound 0.03, has no side of its own, so the
    // surgeon's current side is tried first. An alongWound of -0.3 tries side -1 first.
    float first = Mathf.Abs(alongWound) > 0.05f ? Mathf.Sign(alongWound) : surgeonSide;
    foreach (float side in new[] { first, -first })
    {
      if (TrySide(surgeon, bed, along * side, across * acrossWound, out Vector3 at))
      {
        spot = at;
        // The step-in point is the station moved back toward the bed. The distance is 0.45 for a
        // table with a bench clip, 0.4 for kneeling, 0.38 for another bench clip, and 0.15 with no
        // bench clip. The table test comes first.
        stepIn = at - along * side * (BedTiers.IsTable(bed) && SurgeonClip.PlaysAt(bed) ? StepInAtTable :
                                      SurgeonClip.Kneels(bed) ? StepInKneeling :
                                      SurgeonClip.PlaysAt(bed) ? StepInAtBed : StepIn);
        if (SurgeonClip.PlaysAt(bed))
        {
          // With a bench clip, the step-in also slides toward the wound on the across axis, at
          // most 0.5 either way, so the medic works over it.
          stepIn += across * Mathf.Clamp((wound - at).Dot(across), -0.5f, 0.5f);
        }
        MedicalMod.Log($"[surgery] {surgeon.ShortNameOrLabel} will stand at {at.ToMapSpace()} for the {part} " +
          $"({(side == first ? "the wound's side" : "the far side: no room on the wound's")})");
        return true;
      }
    }
    MedicalMod.Log($"[surgery] no room beside the bed for the {part}: {surgeon.ShortNameOrLabel} stands where the game puts them");
    return false;
  }

  /// The wound part's bone position in world terms.
  internal static bool TryWoundAt(Agent patient, string part, out Vector3 wound)
  {
    wound = default;
    // A missing skeleton or an unknown bone gives -1, and the method returns false.
    Skeleton3D skeleton = DrapePosePatch.GetSkeleton(patient);
    int bone = skeleton == null ? -1 : skeleton.FindBone(BoneOf(part));
    if (bone < 0) return false;
    // The bone pose is in skeleton space, so the skeleton's global transform carries it into world
    // space.
    wound = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(bone).Origin;
    return true;
  }

  /// Whether a free stand-tile off the side of the bed exists, and
  /// where: outward points away from the bed, alongBed is how far
  /// along the bed the wound is.
  private static bool TrySide(Human surgeon, Bed bed, Vector3 outward, Vector3 alongBed, out Vector3 at)
  {
    at = default;
    // Tries 1.0, 1.5, then 2.0 units out, skipping tiles the bed covers. The first tile past the
    // bed decides: if walkable, the result is whether the surgeon can path there; if not, this
    // side is given up. If all three tiles lie on the bed, the result is false.
    var body = bed.GetOccupiedTiles();
    for (float step = 1.0f; step <= 2.0f; step += 0.5f)
    {
      Vector3I tile = (bed.PositionWorld + outward * step + alongBed).ToMapSpace();
      if (body != null && body.Contains(tile)) continue;
      if (!CarryCore.Walkable(bed.Map, tile)) return false; //the first tile off the bed isn't walkable: this side is walled
      at = tile.ToWorldSpace();
      // The station is the tile converted back to world space, so it sits on the map grid rather
      // than at the raw offset.
      return surgeon.PathFinder.IsPathReachable(at);
    }
    return false;
  }

}

/// <summary>
/// The surgeon's and medic's own work clips: the bench clips by the
/// bed's height, the closing wraps, the floor clip and one clip per
/// tool, each with its own cycle.
/// </summary>
internal static class SurgeonClip
{
  /// <summary>
  /// Clip names looked up in the Dec database. A tool clip is ToolClipPrefix plus a ToolCycles key,
  /// with "_Lean" appended for the leaning variant, e.g. "AshMed_Surgeon_Scalpel_Lean".
  /// </summary>
  private const string WorkName = "AshMed_Surgeon_Work";
  private const string KneelName = "AshMed_Surgeon_Kneel";
  private const string LeanName = "AshMed_Surgeon_Lean";
  private const string WrapName = "AshMed_Medic_Wrap";
  private const string WrapKneelName = "AshMed_Medic_Wrap_Kneel";
  private const string WrapLeanName = "AshMed_Medic_Wrap_Lean";
  private const string FloorName = "AshMed_Medic_Floor";
  private const string ToolClipPrefix = "AshMed_Surgeon_";

  /// The sleep spot height from which a bed counts as table-high.
  private const float LowestSpot = 0.75f;

  /// The sleep spot height up to which the medic kneels at the bed.
  private const float HighestKneelingSpot = 0.5f;

  /// The medic's clip for a patient on the ground.
  internal static ActionAnimType Floor => Type(FloorName);

  /// The tool's short name after the "AshMed_Tool" prefix, or null.
  private static string ShortOf(string tool)
  {
    // "AshMed_ToolScalpel" gives "Scalpel". Null, or anything without the prefix, gives null.
    return tool != null && tool.StartsWith("AshMed_Tool", StringComparison.Ordinal) ? tool.Substring("AshMed_Tool".Length) : null;
  }
  /// A tool's clip cycle in seconds, 4 when it has none.
  internal static float CycleOf(string tool)
  {
    string key = ShortOf(tool);
    // Unknown tools and tools with no cycle entry get 4 s, the same as the bench clips in OwnPace.
    return key == null || !ToolCycles.TryGetValue(key, out double seconds) ? 4f : (float)seconds;
  }

  /// The tool's own work clip in place of a surgeon work clip, keeping its forward or leaning variant; null when the current clip isn't one of them.
  internal static ActionAnimType ForTool(ActionAnimType now, string tool)
  {
    // Sorts the current clip by posture: the plain work clip is forward, the lean clip is abreast,
    // and a tool clip keeps its own _Lean suffix. Kneel, wrap and floor clips return null, so they
    // are never swapped for a tool clip.
    if (now == null) return null;
    string name = now.DecName;
    bool abreast;
    if (name == WorkName) abreast = false;
    else if (name == LeanName) abreast = true;
    else if (name.StartsWith(ToolClipPrefix, StringComparison.Ordinal) && ToolCycles.ContainsKey(name.Substring(ToolClipPrefix.Length).Replace("_Lean", "")))
      abreast = name.EndsWith("_Lean", StringComparison.Ordinal);
    else return null;
    string key = ShortOf(tool);
    // Prefers the tool's clip in the same posture. When the tool is unknown or its clip isn't in
    // the tree, this falls back to the plain work or lean clip, which is itself null if absent.
    // E.g. the lean clip with "AshMed_ToolClamp" gives "AshMed_Surgeon_Clamp_Lean".
    return (key != null && ToolCycles.ContainsKey(key) ? Type(ToolClipPrefix + key + (abreast ? "_Lean" : "")) : null)
      ?? Type(abreast ? LeanName : WorkName);
  }

  /// Whether the clip is one of the tools' own clips.
  internal static bool IsToolClip(ActionAnimType type) =>
    type.DecName.StartsWith(ToolClipPrefix, StringComparison.Ordinal) &&
    ToolCycles.ContainsKey(type.DecName.Substring(ToolClipPrefix.Length).Replace("_Lean", ""));

  /// Whether a clip plays on its own clock, and its cycle in seconds. False for the rest, which keep the animator's clock.
  internal static bool OwnPace(ActionAnimType type, out double seconds)
  {
    // The floor clip and the six bench and wrap clips run a 4 s cycle, and tool clips take their
    // ToolCycles entry. E.g. "AshMed_Surgeon_Scalpel_Lean" strips to "Scalpel" and gives 5.7 s.
    seconds = 0;
    if (type == null) return false;
    string name = type.DecName;
    if (name == FloorName)
    {
      seconds = 4.0;
      return true;
    }
    // The bench clips share the tool prefix, but "Work", "Kneel" and "Lean" aren't ToolCycles
    // keys, so they reach the check below.
    if (name.StartsWith(ToolClipPrefix, StringComparison.Ordinal) &&
        ToolCycles.TryGetValue(name.Substring(ToolClipPrefix.Length).Replace("_Lean", ""), out seconds)) return true;
    if (name == WrapName || name == WrapKneelName || name == WrapLeanName ||
        name == WorkName || name == KneelName || name == LeanName)
    {
      seconds = 4.0;
      return true;
    }
    return false;
  }

  /// A registered clip, or null when it is absent or the humanoid tree has no action for it.
  internal static ActionAnimType Type(string name)
  {
    // A clip counts only when the Humanoid tree has an action for it, so callers read null as
    // leaving the game's clip alone.
    var type = Database<ActionAnimType>.Get(name);
    var tree = Database<AnimTreeDec>.Get("Humanoid");
    return type != null && tree?.Actions != null && tree.Actions.ContainsKey(type) ? type : null;
  }

  /// The bench clip for the bed the patient lies on: the work clip at a table's height, the kneeling clip at a low bed and the leaning clip in between. Null without a bed.
  private static ActionAnimType For(Bed bed)
  {
    if (bed?.BedDec == null) return null;
    float spot = bed.BedDec.SleepSpot.Y;
    // The sleep spot's height sets the clip: 0.75 or more is table height, 0.5 or less kneels, and
    // anything between leans. E.g. 0.6 picks the lean clip.
    return Type(spot >= LowestSpot ? WorkName : spot <= HighestKneelingSpot ? KneelName : LeanName);
  }

  /// Whether a bench clip plays at that bed.
  internal static bool PlaysAt(Bed bed) => For(bed) != null;

  /// Whether the bench clip at that bed is the kneeling one.
  internal static bool Kneels(Bed bed) =>
    bed?.BedDec != null && bed.BedDec.SleepSpot.Y <= HighestKneelingSpot && For(bed) != null;

  /// The bench clip when the patient lies abed (the game's work clips otherwise).
  internal static void Apply(ToilTend tend, Agent patient)
  {
    // Without a bed or a registered clip, the tend keeps its own clip.
    ActionAnimType type = For(MedicalBedSleep.BedUnder(patient));
    if (type != null) tend.AnimType = type;
  }

  /// The closing wrap for the patient's bed, cut by the same heights as the bench clip.
  internal static void ApplyWrap(ToilTend tend, Agent patient)
  {
    Bed bed = MedicalBedSleep.BedUnder(patient);
    if (bed?.BedDec == null) return;
    float spot = bed.BedDec.SleepSpot.Y;
    ActionAnimType type = Type(spot >= LowestSpot ? WrapName :
      spot <= HighestKneelingSpot ? WrapKneelName : WrapLeanName);
    if (type != null) tend.AnimType = type;
  }

  /// Each tool clip's cycle in seconds, by tool.
  private static readonly Dictionary<string, double> ToolCycles = new()
  {
    ["Scalpel"] = 5.7, ["Retractor"] = 3.0, ["Clamp"] = 4.0, ["BoneSaw"] = 5.0,
    ["Scissors"] = 3.8, ["NeedleHolder"] = 3.8, ["SutureNeedle"] = 5.0,
  };
}

/// <summary>
/// Holds the medic at a station beside the patient's bed while they
/// tend the patient there.
/// </summary>
internal static class BedsideTend
{
  /// How far along the bed the stand may be from the wound before it is shifted toward it.
  private const float ReachAlong = 0.25f;

  /// Drops all held stations.
  internal static void Clear() => _working.Clear();

  /// The body part an injury belongs to.
  private static string PartOf(ComplexHealthTracker health, Injury wound)
  {
    // The first part whose list contains the injury wins.
    foreach (var part in health.Injuries)
      if (part.Value != null && part.Value.Contains(wound)) return part.Key;
    return null;
  }

  /// A station beside the bed for the untreated wound that bleeds most; false when there is none or no room.
  internal static bool TryStand(Agent medic, Agent patient, out Vector3 spot, out Vector3 stepIn)
  {
    // Picks the untreated injury with the highest BleedRate. The comparison is strict, so a tie
    // keeps the earlier one. With no untreated wound there is no part and no station.
    spot = stepIn = default;
    try
    {
      if (medic is not Human surgeon || patient.Health is not ComplexHealthTracker health) return false;
      Injury pick = null;
      foreach (var wound in health.AllInjuries)
        if (!wound.IsTreated && (pick == null || wound.BleedRate > pick.BleedRate)) pick = wound;
      string part = pick == null ? null : PartOf(health, pick);
      return part != null && SurgeryStand.TryFind(surgeon, patient, part, out spot, out stepIn, out _);
    }
    catch (Exception ex)
    {
      MedicalMod.LogOnce("bedside-stand", "[treat] no place beside the bed this session: " + ex.Message);
      return false;
    }
  }

  /// Starts a bedside tend: the wrap clip, the stand shifted along the bed toward the wound when it's too far off,
  /// and the medic held there while the tend runs.
  internal static void Begin(Agent medic, Agent patient, ToilTend tend, ref Vector3 stepTo)
  {
    try
    {
      Bed bed = MedicalBedSleep.BedUnder(patient);
      if (bed == null || medic is not Human surgeon || patient.Health is not ComplexHealthTracker health) return;
      // The wrap clip is set before the part and wound checks, so it applies even when no stand is
      // held.
      SurgeonClip.ApplyWrap(tend, patient);
      Injury wound = SurgeryTools.InjuryF.Invoke(tend);
      string part = PartOf(health, wound);
      if (part == null || !SurgeryStand.TryWoundAt(patient, part, out Vector3 woundAt)) return;
      // The bed's length axis here is the rotated Back axis, the same as TryFind's across axis.
      Vector3 along = Vector3.Back.Rotated(Vector3.Up, bed.Rotation.Y);
      // drift is how far the wound lies from the stand along the bed. Beyond 0.25 either way, the
      // stand moves the whole distance if that tile is walkable: drift 0.4 moves stepTo 0.4 along
      // the bed. stepTo is ref, so the caller sees the shift.
      float drift = (woundAt - stepTo).Dot(along);
      if (Mathf.Abs(drift) > ReachAlong && CarryCore.Walkable(bed.Map, (stepTo + along * drift).ToMapSpace()))
        stepTo = stepTo + along * drift;
      // An entry is registered only after every check passes. Tick holds the medic at StepTo, and
      // TryGetWoundAt serves WoundAt until the entry is dropped.
      _working.Add(new Bedside { Medic = surgeon, Toil = tend, Wound = wound, StepTo = stepTo, WoundAt = woundAt });
      MedicalMod.Log($"[treat] {surgeon.ShortNameOrLabel} tends the {part} of {patient.ShortNameOrLabel}, {stepTo.DistanceTo(bed.PositionWorld):0.00} m from the bed's middle");
    }
    catch (Exception ex)
    {
      MedicalMod.LogOnce("bedside-begin", "[treat] bedside tend: " + ex.Message);
    }
  }

  /// Holds every running bedside tend at its station (see Begin).
  internal static void Tick()
  {
    // Walks backwards so RemoveAt doesn't skip entries.
    for (int i = _working.Count - 1; i >= 0; i--)
    {
      Bedside work = _working[i];
      TaskTendInjuries task = work.Medic.ActiveTask as TaskTendInjuries;
      // An entry waits until its toil is current. Once it has run (Started), any change of toil
      // drops it. It is also dropped whenever the medic leaves TaskTendInjuries.
      if (task == null || SurgeryTools.CurrentToilF.Invoke(task) != work.Toil)
      {
        if (work.Started || !(work.Medic.ActiveTask is TaskTendInjuries)) _working.RemoveAt(i);
        continue;
      }
      work.Started = true;
      // Moves at most StepPerFrame (0.012) per call and stops within 0.01, so a stand 0.3 away
      // takes 25 calls.
      if (work.Medic.PositionWorld.DistanceTo(work.StepTo) > 0.01f)
        work.Medic.MoveTo(work.Medic.PositionWorld.MoveToward(work.StepTo, SurgeryStand.StepPerFrame));
    }
  }

  /// <summary>The wound's position for a running bedside tend, or false once the work is over.</summary>
  internal static bool TryGetWoundAt(Injury wound, out Vector3 at)
  {
    // When the same injury is registered twice, the earlier entry answers.
    foreach (Bedside work in _working)
      if (work.Wound == wound) { at = work.WoundAt; return true; }
    at = default;
    return false;
  }

  private sealed class Bedside
  {
    public Human Medic;
    public ToilTend Toil;
    public Injury Wound;
    public Vector3 StepTo;
    public Vector3 WoundAt;
    public bool Started;
  }

  private static readonly List<Bedside> _working = new();
}

/// <summary>
/// The medic's station beside a downed patient on the ground: they kneel
/// beside the body, and claims keep two medics off the same spot.
/// </summary>
internal static class FloorTend
{
  /// How far out from the body's middle the medic kneels.
  private const float Beside = 0.58f;

  /// Game seconds counted by Tick, scaled by the world's time scale.
  internal static double OwnSeconds => _own;
  /// <summary>
  /// _own only grows in CountTime, and Clear doesn't reset it. _lastWall is the stopwatch reading
  /// from the previous CountTime.
  /// </summary>
  private static double _own;
  private static double _lastWall;

  /// Drops all claims and held steps.
  internal static void Clear()
  {
    _claims.Clear();
    _steps.Clear();
  }
  /// <summary>
  /// Reserves the kneeling spot At beside a patient whose waist was at Mid; Begin reads Mid to keep
  /// the same place along the body.
  /// </summary>
  private sealed class Claim
  {
    public Human Medic;
    public Agent Patient;
    public Vector3 At;
    public Vector3 Mid;
  }
  private static readonly List<Claim> _claims = new();

  /// A free, reachable spot beside a downed patient on the ground, claimed for the medic. Stale claims are dropped first.
  internal static bool TryStand(Agent medic, Agent patient, out Vector3 spot)
  {
    spot = default;
    try
    {
      // Only a downed patient off any bed, with the floor clip registered, gets a floor station.
      if (medic is not Human human || patient?.Health == null || !patient.Health.IsDowned) return false;
      if (MedicalBedSleep.BedUnder(patient) != null) return false; //a bed is BedsideTend's station
      if (SurgeonClip.Floor == null) return false;
      if (!TryBody(patient, out Vector3 mid, out Vector3 along, out Vector3 side)) return false;
      // Drops claims whose medic no longer tends that patient, and this medic's own earlier claim,
      // so each medic holds at most one claim.
      _claims.RemoveAll(c => !(c.Medic.ActiveTask is TaskTendInjuries task && task.Patient == c.Patient) || c.Medic == human);
      Vector3 best = default;
      float bestScore = float.MaxValue;
      bool got = false;
      //Waist level is preferred on either side; the head and feet levels cost more.
      foreach (float offset in new[] { 0f, 0.42f, -0.42f })
      foreach (float sideD in new[] { 1f, -1f })
      {
        // Six candidates: the waist, 0.42 toward the head and 0.42 toward the feet, each 0.58 out
        // on either side.
        Vector3 at = mid + side * (sideD * Beside) + along * offset;
        // Skips any spot within 0.3 (0.09 squared) of an existing claim on this patient.
        if (_claims.Exists(c => c.Patient == patient && c.At.DistanceSquaredTo(at) < 0.09f)) continue;
        if (!CarryCore.Walkable(patient.Map, at.ToMapSpace())) continue;
        if (!human.PathFinder.IsPathReachable(at)) continue;
        // Squared distance to the medic plus four times the squared offset, so 0.42 adds about
        // 0.71. E.g. a waist spot 1.5 away scores 2.25, and a foot spot 1.0 away scores 1.71 and
        // wins.
        float score = at.DistanceSquaredTo(medic.PositionWorld) + offset * offset * 4f;
        if (score < bestScore) { bestScore = score; best = at; got = true; }
      }
      if (got)
      {
        spot = best;
        _claims.Add(new Claim { Medic = human, Patient = patient, At = best, Mid = mid });
      }
      return got;
    }
    catch (Exception ex)
    {
      MedicalMod.LogOnce("floor-stand", "[treat] no place beside a patient on the ground this session: " + ex.Message);
      return false;
    }
  }

  /// The downed body's waist in world terms, its length axis and the axis across it.
  internal static bool TryBody(Agent patient, out Vector3 mid, out Vector3 along, out Vector3 side)
  {
    along = side = default;
    // The torso bone gives the waist. Its height is replaced by the patient's own, so stations lie
    // on the floor plane.
    if (!SurgeryStand.TryWoundAt(patient, "Torso", out mid)) return false;
    mid = new Vector3(mid.X, patient.PositionWorld.Y, mid.Z);
    Vector3 forward = Vector3.Back.Rotated(Vector3.Up, patient.Rotation.Y); //the rig's facing
    // Head minus LeftFoot gives the body's length axis; if either bone is missing, the rig's
    // facing is used.
    along = SurgeryStand.TryWoundAt(patient, "Head", out Vector3 head) &&
            SurgeryStand.TryWoundAt(patient, "LeftFoot", out Vector3 feet)
      ? head - feet : forward; //from the feet to the head
    along.Y = 0f;
    // After flattening, a length under 0.5 (0.25 squared) falls back to the facing. side is along
    // crossed with Up, perpendicular to the body on the floor.
    along = along.LengthSquared() > 0.25f ? along.Normalized() : forward;
    side = along.Cross(Vector3.Up);
    return true;
  }

  /// <summary>Counts the clock, then walks each running floor tend's medic toward their stand and drops the tends that are over.</summary>
  internal static void Tick()
  {
    // The clock advances once per Tick before the steps run, so OwnSeconds moves only while Tick
    // is called.
    CountTime();
    for (int i = _steps.Count - 1; i >= 0; i--)
    {
      Step work = _steps[i];
      // Same lifecycle as BedsideTend.Tick: a step waits for its toil and is dropped after that
      // toil ends or when the medic leaves TaskTendInjuries.
      if (work.Medic.ActiveTask is not TaskTendInjuries task || SurgeryTools.CurrentToilF.Invoke(task) != work.Toil)
      {
        if (work.Started || !(work.Medic.ActiveTask is TaskTendInjuries)) _steps.RemoveAt(i);
        continue;
      }
      work.Started = true;
      if (work.Medic.PositionWorld.DistanceTo(work.To) > 0.01f)
        work.Medic.MoveTo(work.Medic.PositionWorld.MoveToward(work.To, SurgeryStand.StepPerFrame));
    }
  }

  /// Adds the frame's wall time, capped, scaled by the world's time scale.
  private static readonly System.Diagnostics.Stopwatch _wall = System.Diagnostics.Stopwatch.StartNew();
  private static void CountTime()
  {
    double wall = _wall.Elapsed.TotalSeconds;
    // Steps are clamped to 0–0.25 s, so a 0.6 s hitch adds 0.25 × TimeScale. With no active world
    // or time the scale is 0 and the clock stands still. An exception adds nothing, but _lastWall
    // has already moved on.
    double dt = Math.Max(0.0, Math.Min(0.25, wall - _lastWall)); //a stalled frame counts at most a quarter second
    _lastWall = wall;
    try { _own += dt * (Ascent.Worlds.World.Active?.Time?.TimeScale ?? 0f); } catch { }
  }

  /// The center a running floor tend's clip faces.
  internal static bool TryGetFace(ToilTend tend, out Vector3 at)
  {
    Step own = _steps.Find(w => w.Toil == tend);
    at = own?.Face ?? default;
    return own != null;
  }

  /// <summary>
  /// Sets the floor clip and, for a Human medic, registers a Step that Tick walks toward. Without
  /// the floor clip nothing changes, and a non-Human medic gets the clip but no held step.
  /// </summary>
  internal static void Begin(Agent medic, Agent patient, ToilTend tend, Vector3 spot)
  {
    ActionAnimType floor = SurgeonClip.Floor;
    if (floor == null) return;  //the vanilla clip rules
    tend.AnimType = floor;
    Vector3 face = patient.PositionWorld;
    if (medic is Human human)
    {
      //The kneel is re-aimed at the body's current waist, on the medic's side and along the body as claimed,
      //when that spot is walkable and close by.
      var claim = _claims.Find(c => c.Medic == human);
      Vector3 center = claim?.Mid ?? patient.PositionWorld;
      if (TryBody(patient, out Vector3 live, out Vector3 along, out Vector3 side))
      {
        // The medic's current side of the body picks the sign. The claimed offset along the body,
        // clamped to ±0.42, keeps a head or foot end, but anything under 0.2 snaps to the waist.
        Vector3 offset = medic.PositionWorld - live;
        float sign = offset.Dot(side) >= 0.0f ? 1f : -1f;
        float claimedAlong = claim == null ? 0f : Mathf.Clamp((claim.At - claim.Mid).Dot(along), -0.42f, 0.42f);
        Vector3 candidate = live + side * (sign * Beside) + along * (Mathf.Abs(claimedAlong) < 0.2f ? 0f : claimedAlong);
        // The re-aimed spot is used only when walkable and within 1.6 of the medic; otherwise the
        // given spot and the claimed Mid stay.
        if (CarryCore.Walkable(patient.Map, candidate.ToMapSpace()) && candidate.DistanceTo(medic.PositionWorld) < 1.6f)
        {
          spot = candidate;
          center = live;
          if (claim != null) { claim.At = candidate; claim.Mid = live; } //the claim follows the new spot
        }
      }
      // Face is the waist, live or claimed, that TryGetFace returns for this toil.
      _steps.Add(new Step { Medic = human, Toil = tend, To = spot, Face = center });
    }
    MedicalMod.Log($"[treat] {medic.ShortNameOrLabel} kneels by {patient.ShortNameOrLabel} on the ground, {medic.PositionWorld.DistanceTo(patient.PositionWorld):0.00} m from their middle");
  }

  /// A running floor tend's held stand.
  private sealed class Step
  {
    public Human Medic;
    public ToilTend Toil;
    public Vector3 To;
    /// The center the medic's clip faces.
    public Vector3 Face;
    public bool Started;
  }

  private static readonly List<Step> _steps = new();
}
