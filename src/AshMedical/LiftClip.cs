/*
 * Plays a lift animation for carry jobs. Prepare writes the clip's length and rise window onto a
 * job, points the approach at a walkable spot beside the body, and installs an OnReach callback
 * that settles the final lift position and facing. Tick rebuilds a table from animation-tree
 * instance id to lifting job. The UpdateParams prefix uses whatever table Tick built last to force
 * the lift clip and its progress onto that carrier's tree.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Godot;
using HarmonyLib;

namespace AshMedical
{
    // The lift clip a carrier plays while picking a body up off the floor, and the spot beside the
    // body where that lift starts (LiftClip.Prepare).
    [GamePatch(typeof(AgentAnimationTree), "UpdateParams")]
    internal static class LiftClip
    {
        private const string Name = "AshMed_Medic_Lift";

        // In seconds: the tree clock is game seconds.
        private const double Seconds = 5.03;

        // The part of the clip over which the body rises.
        private const float RiseFrom = 0.377f;
        /// <summary>
        /// With the 5.03 s clip, this window runs from about 1.90 s to 4.68 s into the lift.
        /// </summary>
        private const float RiseTo = 0.93f;

        // How far beside the body the carrier stands when the lift starts.
        private const float Beside = 0.72f;

        private static readonly FieldInfo RenderNodeF = AccessTools.Field(typeof(RigRenderer), "RenderNode");
        /// <summary>
        /// Keyed by the Godot instance id of each carrier's animation tree, and holds only jobs
        /// that are lifting.
        /// </summary>
        private static readonly Dictionary<ulong, CarryJob> _trees = new Dictionary<ulong, CarryJob>();

        /// <summary>
        /// Null when the tree has no clip under Name, and every user checks for that.
        /// </summary>
        internal static ActionAnimType Type { get { return SurgeonClip.Type(Name); } }

        // Sets the clip timing on the job, places the meeting spot and names it as the walk's end.
        internal static void Prepare(CarryJob job, Human medic, Human patient)
        {
            // Without the clip, the job's timing and approach fields are left as they were.
            if (Type == null) { MedicalMod.LogOnce("lift-none", "[carry] no lift clip in the tree: bodies are lifted at once"); return; }

            job.LiftSeconds = Seconds;
            job.RiseFrom = RiseFrom;
            job.RiseTo = RiseTo;

            Vector3 spot, mid;
            // When neither side spot is walkable, Approach is left unset.
            if (TryPlace(medic, patient, out spot, out mid))
                job.Approach = spot; // the approach ends at this point, not at the feet

            // On arrival: lift from the side spot when the carrier stands close to it, otherwise
            // just face the body where it lies.
            job.OnReach = delegate(CarryJob j)
            {
                Vector3 liftAt, liftFace;
                // Placement is recomputed from current positions on arrival. The side spot is used
                // only when the carrier is within 1.6 units of it.
                if (TryPlace(j.Carrier, j.Body, out liftAt, out liftFace) && liftAt.DistanceTo(j.Carrier.PositionWorld) < 1.6f)
                {
                    j.LiftAt = liftAt;
                    j.LiftFace = liftFace;
                }
                else j.LiftFace = j.Body.PositionWorld;
                return null;
            };
        }

        // The meeting spot: a side-step clear of the body, first on the side the carrier arrived from,
        // then on the other; a spot only counts when it is walkable.
        private static bool TryPlace(Agent medic, Agent patient, out Vector3 at, out Vector3 mid)
        {
            at = default(Vector3);
            try
            {
                Vector3 across, shaft;
                // mid and across come from FloorTend.TryBody. The shaft it returns is discarded
                // and the variable is reused for the carrier's offset.
                if (!FloorTend.TryBody(patient, out mid, out shaft, out across)) return false;

                shaft = medic.PositionWorld - mid;
                // A non-negative dot product puts the carrier on the +across side. For example,
                // a dot of 0.4 tries +0.72 across first, then −0.72.
                float side = shaft.Dot(across) >= 0f ? 1f : -1f;
                foreach (float s in new float[] { side, -side })
                {
                    at = mid + across * (s * Beside);
                    if (RenriMex.NativeKit.CarryCore.Walkable(patient.Map, at.ToMapSpace())) return true;
                }
            }
            catch (Exception e) { MedicalMod.LogOnce("lift-place", "[carry] no place beside the body this session: " + e.Message); }
            // On failure, at may still hold the last unwalkable candidate, so callers use neither
            // output when this returns false.
            mid = default(Vector3);
            return false;
        }

        // Every frame, map each lifting carrier's animation tree to its job; UpdateParams' Prefix
        // reads that answer.
        internal static void Tick()
        {
            if (_trees.Count > 0) _trees.Clear(); // the mapping is remade each frame from the pack
            IReadOnlyList<CarryJob> jobs = RenriMex.NativeKit.CarryCore.Jobs;
            for (int i = 0; i < jobs.Count; i++)
            {
                CarryJob job = jobs[i];
                if (!job.Lifting) continue;
                try
                {
                    RigRenderer r = job.Carrier?.Renderer as RigRenderer;
                    RigNode n = r == null ? null : RenderNodeF?.GetValue(r) as RigNode;
                    // If two lifting jobs share a tree, the later one overwrites the earlier.
                    if (n != null && n.AnimTree != null) _trees[n.AnimTree.GetInstanceId()] = job;
                }
                catch { }
            }
        }

        private static void Prefix(AgentAnimationTree __instance, ref AnimStateData state)
        {
            if (_trees.Count == 0 || __instance == null) return;
            CarryJob job;
            // Lifting is checked again because the job may have stopped lifting since Tick built
            // the table.
            if (!_trees.TryGetValue(__instance.GetInstanceId(), out job) || !job.Lifting) return;
            ActionAnimType clip = Type;
            if (clip == null) return;

            state.ActionType = clip;
            state.ActionTime = Mathf.Min(job.LiftT, 0.995f); // the clip's end is the rise's end
            // Movement and hauling are zeroed so that only the lift clip drives the pose while
            // lifting.
            state.MoveDirection = Vector2.Zero;
            state.MoveSpeedFactor = 0f;
            state.IsHauling = false;
        }
    }
}
