/*
 * Three Harmony postfixes make tending look like surgery. The first rewrites the tend task's toil
 * sequence so the walk to the patient ends at an operating, bedside or floor spot, and starts the
 * matching tend at each ToilTend. The second turns the tend toil towards the wound point that the
 * same helpers report. The third runs whenever the rig asks for attachments. It maps the tend's
 * progress onto an ordered instrument list, swaps the shown tool and clip, and plays clink, saw
 * and wrap sounds, keeping per-surgeon state in a weak table.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;
using AshMedical.Native;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;
using HarmonyLib;

namespace AshMedical
{
	/// <summary>
	/// Stand the surgeon where the operation wants her instead of on the body: at the
	/// operating spot, beside a bed, or beside the body on the floor. With no such spot,
	/// the game's own walk to the body stands.
	/// </summary>
	[GamePatch(typeof(TaskTendInjuries), "GetToils")]
	internal static class Patch_OperationWalk
	{
		private static void Postfix(TaskTendInjuries __instance, ref IEnumerable<Toil> __result)
		{
			// Without both a medic and a patient, the game's toils stand unchanged.
			var medic = TaskAgentF(__instance);
			var patient = __instance.Patient;

			if (medic == null || patient == null)
				return;

			// A medic tending herself has no walk to move, so she is only noted at work.
			if (medic == patient)
			{
				Surgery.NoteAtWork(medic as Human, patient);
				return;
			}

			// The operation spot is chosen here, when the toils are built. The bedside and floor
			// spots are chosen later, inside Walk.
			bool operation = Surgery.TryGetStand(medic, patient, out Vector3 spot);
			// Walk is an iterator, so none of its body runs until the game enumerates the new
			// result.
			__result       = Walk(__result, medic, patient, operation, spot);
		}

		/// <summary>
		/// The task's toils, with the walk to the body sent to the chosen spot, and the
		/// bedside or floor tend begun at each tend.
		/// </summary>
		private static IEnumerable<Toil> Walk(IEnumerable<Toil> toils, Agent medic, Agent patient,
			bool operation, Vector3 spot)
		{
			// These locals carry the choice made at the walk toil forward to every later tend toil
			// in the same enumeration.
			bool atBedside = false;
			Vector3 bedside = default;
			bool onFloor = false;
			// A move is recognised as the walk to the body only by its target matching the
			// patient's current position. Walks anywhere else pass through untouched.
			foreach (var toil in toils)
			{
				// The walk to the body: to the chosen spot instead, when there is one.
				if (toil is ToilMove walk &&
					TargetF(walk).IsEqualApprox(patient.PositionWorld))
				{
					if (!operation)
					{
						// The choice goes operation first, then bedside; when there is no
						// operation, TryStand overwrites the spot.
						atBedside = BedsideTend.TryStand(medic, patient, out spot, out bedside);
					}
					// Floor is the last resort, tried only when neither an operation nor a bedside
					// stand was found.
					onFloor = !operation && !atBedside && FloorTend.TryStand(medic, patient, out spot);
					// The replacement move asks the pathfinder to end exactly on the spot and is
					// flagged with HasPurpose. With no spot at all, the game's own walk is kept.
					yield return operation || atBedside || onFloor
						? new ToilMove(medic, spot, Ascent.Maps.Pathfinder.PathEndBehavior.Exact)
						  { HasPurpose = true }
						: toil;
					// The replaced walk must not also be yielded, or the medic would still walk
					// onto the body afterwards.
					continue;
				}

				// One tend on the body.
				if (toil is ToilTend tend)
				{
					// There can be several tend toils, and each one begins its own bedside or
					// floor tend. The bedside value goes by ref, so Begin can update it for the
					// next tend.
					if (atBedside)
						BedsideTend.Begin(medic, patient, tend, ref bedside);
					else if (onFloor)
						FloorTend.Begin(medic, patient, tend, spot);

					// Every tend toil is noted at work, whichever kind of stand was chosen.
					Surgery.NoteAtWork(medic as Human, patient);
				}
				yield return toil;
			}
		}
		/// <summary>
		/// The agent doing the task.
		/// </summary>
		private static readonly AccessTools.FieldRef<Task, Agent> TaskAgentF =
			AccessTools.FieldRefAccess<Task, Agent>("Agent");
		/// <summary>
		/// This reads the move's private target, and is used only to recognise the walk to the
		/// body.
		/// </summary>
		private static readonly AccessTools.FieldRef<ToilMove, Vector3> TargetF =
			AccessTools.FieldRefAccess<ToilMove, Vector3>("targetPosition");
	}

	/// <summary>
	/// Turn the surgeon towards the wound she's working on, wherever she stands.
	/// </summary>
	[GamePatch(typeof(ToilTend), "GetFacingAngle")]
	internal static class Patch_FaceTheWound
	{
		/// <summary>
		/// The first helper with an answer wins: the operation's wound, then the bedside wound,
		/// then the floor facing. With none, the game's angle stays.
		/// </summary>
		private static void Postfix(ToilTend __instance, ref float __result)
		{
			var injury = SurgeryTools.InjuryF(__instance);
			if (Surgery.TryGetWoundAt(injury, out Vector3 wound)
				|| BedsideTend.TryGetWoundAt(injury, out wound)
				|| FloorTend.TryGetFace(__instance, out wound))
			{
				// The angle is worked out from where the medic stands now, so it stays right
				// wherever the walk left her.
				__result = Ascent.Engine.MathUtility.CalculateFacingTo(ToilAgentF(__instance).PositionWorld, wound);
			}
		}

		private static readonly AccessTools.FieldRef<Toil, Agent> ToilAgentF =
			AccessTools.FieldRefAccess<Toil, Agent>("Agent");
	}

	/// <summary>
	/// While the surgeon is at work, the tools that are actually in her hand follow the
	/// operation: a different instrument at each stage, and a bandage where nothing is cut.
	/// </summary>
	[GamePatch(typeof(RigNode), "GetCurrentAttachments")]
	internal static class SurgeryTools
	{
		/// <summary>
		/// The instruments of a fragment operation, in the order they're used.
		/// </summary>
		private static readonly string[] FragmentTools =
		{ ToolScalpel, ToolRetractor, ToolClamp, ToolNeedle };

		/// <summary>
		/// The severe list extends the fragment list with more instruments, and AllTools returns it
		/// as the full set.
		/// </summary>
		private static readonly string[] SevereTools =
		{ ToolScalpel, ToolRetractor, ToolClamp, ToolBoneSaw, ToolScissors, ToolNeedle, ToolSutureNeedle };
		/// <summary>
		/// The whole spread of instruments.
		/// </summary>
		internal static string[] AllTools => SevereTools;

		/// <summary>
		/// The instruments an operation of this kind runs through.
		/// </summary>
		internal static string[] ToolsOf(Surgery.Kind kind) =>
			kind == Surgery.Kind.Severe ? SevereTools : FragmentTools;

		/// <summary>
		/// How many seconds a tool is used for in one pass — the length of its clip.
		/// </summary>
		internal static float CycleOf(string tool)
		{
			// Tool durations come from the clips, so a tool's slice of the pass matches how long
			// its animation runs.
			return SurgeonClip.CycleOf(tool);
		}

		/// <summary>
		/// How long a whole pass takes, in seconds — the spread of the work.
		/// </summary>
		internal static float WorkOf(Surgery.Kind kind)
		{
			// This is the sum of the kind's tool cycles; for example, four tools of 2 s each make
			// an 8 s pass.
			float t = 0f;
			foreach (string tool in ToolsOf(kind)) t += CycleOf(tool);
			return t;
		}

		/// <summary>
		/// Which instrument should be in her hand for this much of the work — the slice of the
		/// pass that belongs to each, in the order they're used.
		/// </summary>
		private static int StepAt(string[] tools, float done)
		{
			// done is clamped to 0..1 and scaled to seconds. The first tool whose running end
			// passes that point is chosen. With cycles 2, 3 and 5, done 0.45 gives 4.5 s, which is
			// past 2 but short of 5, so index 1. At done 1, or when every cycle is zero, no sum is
			// passed and the last index is returned.
			float total = 0f;
			float acc = 0f;
			foreach (string t in tools) total += CycleOf(t);

			float into = Math.Max(0f, Math.Min(1f, done)) * total;
			for (int i = 0; i < tools.Length; i++)
			{
				acc += CycleOf(tools[i]);
				if (into < acc) return i;
			}
			return tools.Length - 1;
		}
		/// <summary>
		/// Per surgeon: when each sound may next be heard, the task and step she's on,
		/// and the progress last seen.
		/// </summary>
		private sealed class Heard
		{
			/// <summary>
			/// The task last seen; when it changes, the step is reset.
			/// </summary>
			public object Task;
			/// <summary>
			/// NextSaw and NextWrap are NowReal seconds before which that sound stays silent.
			/// </summary>
			public double NextSaw;
			public double NextWrap;
			/// <summary>
			/// Step starts at -1, so the first instrument always clinks. Progress starts at -1, so
			/// the first reading of 0 or more counts as moving.
			/// </summary>
			public int Step = -1;
			public float Progress = -1f;
		}
		/// <summary>
		/// Keyed by the tracked agent. The weak table does not keep the agent alive, so no cleanup
		/// is needed when she goes.
		/// </summary>
		private static readonly ConditionalWeakTable<object, Heard> HeardOf =
			new ConditionalWeakTable<object, Heard>();
		/// <summary>
		/// An agent shown in a preview: while set, her hand cycles through the whole spread
		/// of instruments, one every PreviewEachMs.
		/// </summary>
		internal static Agent PreviewOn;
		/// <summary>
		/// With seven severe tools at 3 s each, the preview cycle repeats every 21 s.
		/// </summary>
		internal const ulong PreviewEachMs = 3000UL;

		private static readonly System.Random SoundRng = new System.Random();
		private const string ToolScalpel = "AshMed_ToolScalpel";
		private const string ToolRetractor = "AshMed_ToolRetractor";
		private const string ToolClamp = "AshMed_ToolClamp";
		private const string ToolBoneSaw = "AshMed_ToolBoneSaw";
		private const string ToolScissors = "AshMed_ToolScissors";
		private const string ToolNeedle = "AshMed_ToolNeedleHolder";
		private const string ToolSutureNeedle = "AshMed_ToolSutureNeedle";
		/// <summary>
		/// The bandage is in no instrument list. It is shown only when the wound has no operation.
		/// </summary>
		private const string Bandage = "AshMed_ToolBandage";

		/// <summary>
		/// InjuryF is shared with the facing patch and the tend-speed patch.
		/// </summary>
		internal static readonly AccessTools.FieldRef<Task, Toil> CurrentToilF =
			AccessTools.FieldRefAccess<Task, Toil>("currentToil");
		internal static readonly AccessTools.FieldRef<ToilTend, Injury> InjuryF =
			AccessTools.FieldRefAccess<ToilTend, Injury>("injury");

		/// <summary>
		/// Seconds since launch, from the engine's monotonic clock.
		/// </summary>
		private static double NowReal => Time.GetTicksMsec() / 1000.0;

		/// <summary>
		/// Did the work advance since last heard of.
		/// </summary>
		private static bool Moving(Heard h, float progress)
		{
			// The small margin ignores float noise. The stored value is updated on every call, so
			// a drop in progress, such as a new tend starting at zero, reads as not moving.
			bool moving = progress > h.Progress + 0.0001f;
			h.Progress = progress;
			return moving;
		}

		private static void Postfix(RigNode __instance, ref AttachmentData __result)
		{
			try
			{
				// The tool index is elapsed milliseconds over 3000, wrapped by the list length:
				// 10000 ms gives 3, and 22000 ms gives 7, which wraps to 0. Returning here means a
				// previewed agent never gets the real surgery handling.
				if (PreviewOn != null && __instance.TrackedAgent == PreviewOn)
				{
					__result.DisplayTool = Dec.Database<DisplayToolDec>
						.Get(SevereTools[(int)((Godot.Time.GetTicksMsec() / PreviewEachMs) % (ulong)SevereTools.Length)]);
					return;
				}
				// Attachments change only while the agent's active task is a tend and its current
				// toil is a ToilTend.
				if (__instance.TrackedAgent?.ActiveTask is not TaskTendInjuries task) return;

				if (CurrentToilF(task) is not ToilTend tend) return;

				var injury = InjuryF(tend);

				// The hands are kept for the instrument.
				__result.HauledItem = null;

				// The first call for an agent creates a Heard with its default values.
				var heard = HeardOf.GetOrCreateValue(__instance.TrackedAgent);

				// No operation on this wound: it's bandaged.
				if (!Surgery.TryGetOperation(injury, __instance.TrackedAgent, out var kind, out float workStart))
				{
					__result.DisplayTool = Dec.Database<DisplayToolDec>.Get(Bandage);

					// The wrapping sound, now and then while the work moves.
					if (Moving(heard, tend.Progress) && NowReal >= heard.NextWrap)
					{
						// The next wrap is allowed after a random 1.4–1.8 s gap.
						heard.NextWrap = NowReal + 1.4 + 0.4 * SoundRng.NextDouble();
						ModSound.Shot(__instance.TrackedAgent.PositionWorld, 0.8f,
							"bandage_wrap_1", "bandage_wrap_2");
					}
					return;
				}

				// workStart is the progress point from which this operation's pass is counted.
				string[] tools = ToolsOf(kind);

				// How far through the pass is she.
				float span = injury.Amount - workStart;
				// For example, Amount 10, workStart 4 and progress 7 give span 6 and cover 0.5. A
				// span of zero or less pins cover to 0, so the first tool is shown; StepAt clamps
				// any overshoot.
				float cover = span > 0f ? (tend.Progress - workStart) / span : 0f;
				int step = StepAt(tools, cover);
				// This is called every time so the stored progress stays current, even when no saw
				// sound is due.
				bool moving = Moving(heard, tend.Progress);

				// A new operation or a new task entirely.
				if (heard.Task != task) { heard.Task = task; heard.Step = -1; }

				// A clink at each change of instrument.
				if (step != heard.Step)
				{
					heard.Step = step;
					ModSound.Shot(__instance.TrackedAgent.PositionWorld, 0.8f,
						"tool_clink_1", "tool_clink_2", "tool_clink_3");
				}

				// The saw only while the bone saw is in her hand and the work moves.
				if (moving && tools[step] == ToolBoneSaw && NowReal >= heard.NextSaw)
				{
					// The saw is heard at most once every 4.6 s.
					heard.NextSaw = NowReal + 4.6;
					ModSound.Shot(__instance.TrackedAgent.PositionWorld, 0.9f, "bonesaw");
				}

				// Which clip to play matters as much as which tool; a tool with no clip of
				// its own keeps the one the task already wanted.
				var wanted = SurgeonClip.ForTool(tend.AnimType, tools[step]);
				// The clip is assigned, and the change logged, only when it differs, so the log
				// shows each change once rather than every frame.
				if (wanted != null && tend.AnimType != wanted)
				{
					tend.AnimType = wanted;
					// Every instrument name shares the tool prefix, so stripping it leaves a short
					// name for the log.
					MedicalMod.Log($"[surgery] {tools[step].Substring("AshMed_Tool".Length)}: {wanted.DecName}");
				}

				// During a tool clip the "_Take" variant is preferred; when that lookup yields
				// null, the plain tool is shown.
				bool take = tend.AnimType != null && SurgeonClip.IsToolClip(tend.AnimType);
				__result.DisplayTool = (take ? Dec.Database<DisplayToolDec>.Get(tools[step] + "_Take") : null)
					?? Dec.Database<DisplayToolDec>.Get(tools[step]);
			}
			catch (Exception ex)
			{
				// On any failure, __result keeps whatever was already set, and only the first
				// message under this key is logged.
				MedicalMod.LogOnce("surgery-tools", "[surgery] no tool in the surgeon's hand this session: " + ex.Message);
			}
		}
	}
}
