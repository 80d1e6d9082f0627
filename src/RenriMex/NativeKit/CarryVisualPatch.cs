/*
 * Keeps a lifted or carried body's render root on its carrier. The game's renderer puts every
 * agent's root at the agent's own position each update; the postfix then moves the body's root
 * over the carrier's right shoulder (hips on the shoulder, turned to hang down the carrier's
 * back), blending from where the body lay by the job's Rise while a timed lift runs, with the
 * walking sway CarryWobble keeps. The ground transform is read once per lift (HasGround).
 * ResetToGround puts a body's root back on the ground at once, and CamFollowZoom makes the
 * camera follow the first carrier while a carry is on.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Godot;
using HarmonyLib;

namespace RenriMex.NativeKit;

[GamePatch(typeof(RigRenderer), "OnUpdate")]
public static class CarryVisualPatch
{
    /// <summary>
    /// 0 = off. While above 0 and a body is lifted or carried, the camera follows the first such
    /// carrier at this zoom.
    /// </summary>
    public static float CamFollowZoom;

    /// <summary>Where the carried hips rest, from the carrier's shoulder joint: on top of it.</summary>
    private const float AboveShoulder = 0.1f;
    /// <summary>Fallback shoulder, in the carrier root's frame, for a rig without DEF-upper_arm.R.</summary>
    private static readonly Vector3 ShoulderAt = new Vector3(-0.18f, 1.45f, 0f);
    /// <summary>Fallback hips rest, in the body root's frame, for a rig without DEF-Hips.</summary>
    private static readonly Vector3 HipsAt = new Vector3(0f, 0.95f, 0f);

    private static readonly FieldInfo RenderNodeF = AccessTools.Field(typeof(RigRenderer), "RenderNode");
    /// <summary>Each lift's ground transform of the body's root, read once when HasGround is false.</summary>
    private static readonly ConditionalWeakTable<CarryJob, StrongBox<Transform3D>> _ground = new();
    private static bool _failed;

    /// <summary>The agent's render root, or null without a rig renderer.</summary>
    public static Node3D GetCarrierRoot(Agent agent)
        => agent?.Renderer is RigRenderer r ? RenderNodeF?.GetValue(r) as Node3D : null;

    /// <summary>Puts the body's root back where the body is, facing its way, with its bones at rest until the next update poses them.</summary>
    public static void ResetToGround(Agent body)
    {
        if (body == null) return;
        try
        {
            var root = GetCarrierRoot(body);
            if (root == null) return;
            root.GlobalTransform = new Transform3D(new Basis(Vector3.Up, body.Rotation.Y), body.PositionWorld);
            DrapePosePatch.GetSkeleton(body)?.ResetBonePoses();
        }
        catch (Exception ex) { CarryCore.Log("[carry] reset to ground failed: " + ex.Message); }
    }

    private static void Postfix(RigRenderer __instance, double delta)
    {
        if (_failed || CarryCore.Jobs.Count == 0) return;
        try
        {
            if (RenderNodeF?.GetValue(__instance) is not RigNode node || node.TrackedAgent is not Agent agent) return;

            // The body's own update: it just went back to the ground, so it goes back on its carrier.
            var held = CarryCore.LiftedJobOf(agent) ?? CarryCore.LiftingJobOf(agent);
            if (held != null) Place(held, node);

            // The carrier's update: the sway steps on, and the body follows the carrier's new pose.
            var jobs = CarryCore.Jobs;
            for (int i = 0; i < jobs.Count; i++)
            {
                var job = jobs[i];
                if (job.Carrier != agent || !(job.Phase == 1 || job.Lifting)) continue;
                CarryWobble.Step(job, node.GlobalTransform.Origin, delta);
                if (GetCarrierRoot(job.Body) is Node3D bodyRoot) Place(job, bodyRoot);
                if (CamFollowZoom > 0f && FirstCarry() == job)
                    Ascent.Maps.CameraManager.OverridePositionAndRotation(agent.PositionWorld + Vector3.Up, null, CamFollowZoom);
            }
        }
        catch (Exception ex)
        {
            _failed = true;
            CarryCore.Log("[carry] the carried body stays where it lies this session: " + ex);
        }
    }

    /// <summary>The first job whose body is off the ground.</summary>
    private static CarryJob FirstCarry()
    {
        var jobs = CarryCore.Jobs;
        for (int i = 0; i < jobs.Count; i++)
            if (jobs[i].Phase == 1 || jobs[i].Lifting) return jobs[i];
        return null;
    }

    /// <summary>
    /// The body's root on the carrier's shoulder: turned half round from the carrier (so the drape
    /// hangs the torso down the carrier's back), rolled by the sway, its hips on top of the
    /// shoulder joint. While lifting, the root blends from the ground by Rise.
    /// </summary>
    private static void Place(CarryJob job, Node3D bodyRoot)
    {
        var carrierRoot = job.CarrierRoot ?? GetCarrierRoot(job.Carrier);
        if (carrierRoot == null || bodyRoot == null) return;

        if (!job.HasGround)
        {
            _ground.AddOrUpdate(job, new StrongBox<Transform3D>(bodyRoot.GlobalTransform));
            job.HasGround = true;
        }

        var carrier = carrierRoot.GlobalTransform;
        var (roll, bob) = CarryWobble.Sway(job);
        var turn = carrier.Basis * new Basis(Vector3.Up, Mathf.Pi) * new Basis(Vector3.Back, roll);
        var top = ShoulderOf(job.Carrier, carrier) + carrier.Basis * new Vector3(0f, AboveShoulder + bob, 0f);
        var carried = new Transform3D(turn, top - turn * HipsRestOf(job));

        float w = job.Phase == 1 ? 1f : Mathf.Clamp(job.Rise, 0f, 1f);
        bodyRoot.GlobalTransform = w >= 1f || !_ground.TryGetValue(job, out var ground)
            ? carried
            : ground.Value.InterpolateWith(carried, w);
    }

    /// <summary>The carrier's right shoulder joint as posed this frame, in world space.</summary>
    private static Vector3 ShoulderOf(Agent carrier, Transform3D carrierRoot)
    {
        var skel = DrapePosePatch.GetSkeleton(carrier);
        int b = skel == null ? -1 : skel.FindBone("DEF-upper_arm.R");
        return b < 0 ? carrierRoot * ShoulderAt : skel.GlobalTransform * skel.GetBoneGlobalPose(b).Origin;
    }

    /// <summary>The body's hips at rest, in its root's frame.</summary>
    private static Vector3 HipsRestOf(CarryJob job)
    {
        var skel = job.Skeleton;
        int b = skel == null ? -1 : skel.FindBone("DEF-Hips");
        return b < 0 ? HipsAt : skel.Transform * skel.GetBoneGlobalRest(b).Origin;
    }
}
