/*
 * Replaces ActionTime for every clip SurgeonClip.OwnPace names, driving it from FloorTend's clock
 * instead of the animator's. Each tree keeps the clip's start, when it was last seen, and its
 * cycle. The phase is elapsed time over the cycle, wrapped to 0–1.
 */
using System;
using Ascent.Entities;
using RenriMex.NativeKit;
using Godot;

namespace AshMedical;

/// <summary>
/// Runs the clips that keep their own pace on the mod's clock: each
/// clip's time is counted from when it started, one cycle at a time,
/// whatever the tend's speed.
/// </summary>
[GamePatch(typeof(AgentAnimationTree), "UpdateParams")]
internal static class Patch_FloorClipTime
{
  private static bool _failed;
  private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AgentAnimationTree, double[]> _since = new();

  private static void Prefix(AgentAnimationTree __instance, ref AnimStateData state)
  {
    if (_failed || state.ActionType == null) return;
    try
    {
      if (!SurgeonClip.OwnPace(state.ActionType, out double seconds)) return;
      double now = FloorTend.OwnSeconds;
      double[] clip = _since.GetValue(__instance, _ => new[] { now, now, 0.0 });
      // A gap over 1.5 s, a clock running backwards, or a new cycle length restarts the clip. E.g.
      // 6 s into a 4 s cycle gives 0.5.
      if (now - clip[1] > 1.5 || now < clip[0] || clip[2] != seconds)
      {
        clip[0] = now;
        clip[2] = seconds;
      }
      clip[1] = now;
      state.ActionTime = (float)(((now - clip[0]) / seconds) % 1.0);
      MedicalMod.LogOnce("floor-clip-on", "[treat] the floor clip runs on its own clock (one pace, whatever the tend's speed)");
    }
    catch (Exception ex)
    {
      _failed = true;
      MedicalMod.LogOnce("floor-clip-time", "[treat] the floor clip keeps the game's pace this session: " + ex.Message);
    }
  }
}
