/*
 * Drapes a lifted or carried body over its carrier's shoulder. The drape is a pose over the rig's
 * rest: the hips turned so the torso hangs head-down (down the carrier's back, as CarryVisualPatch
 * turns the root), the legs folded at the hips to hang down the carrier's front, the arms hanging
 * toward the ground. LoadDefaultPose works the table out once; the postfix blends every bone of a
 * draped skeleton from the pose the game's renderer gave it toward the drape by
 * CarryCore.DrapeWeight, so a lift raises the body from lying into the drape as it rises.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Ascent.Entities;
using Godot;
using HarmonyLib;

namespace RenriMex.NativeKit;

[GamePatch(typeof(RigRenderer), "OnUpdate")]
public static class DrapePosePatch
{
    private static readonly FieldInfo SkeletonF = AccessTools.Field(typeof(RigRenderer), "Skeleton");

    /// <summary>Bone name to its turn over the rest rotation in the drape; bones not named go to rest.</summary>
    private static Dictionary<string, Quaternion> _drape;
    private static bool _failed;

    /// <summary>
    /// The drape, in degrees about the parent's axes (X pitch, Y yaw, Z roll), for a rig facing +Z
    /// with its left at +X. The hips turn 135° about X: the spine, up at rest, then points down
    /// and behind. The thighs fold back about 100° at the hips, so the legs hang down the other way, and
    /// the arms turn 160° to hang from the shoulders toward the ground.
    /// </summary>
    private static readonly (string Bone, Vector3 Degrees)[] DefaultPose =
    {
        ("DEF-Hips", new Vector3(135f, 0f, 0f)),
        ("DEF-Spine", new Vector3(8f, 0f, 0f)),
        ("DEF-Chest", new Vector3(10f, 0f, 0f)),
        ("DEF-Neck", new Vector3(10f, 0f, 0f)),
        ("DEF-Head", new Vector3(15f, 10f, 0f)),
        ("DEF-upper_arm.L", new Vector3(160f, 0f, -10f)),
        ("DEF-upper_arm.R", new Vector3(160f, 0f, 10f)),
        ("DEF-forearm.L", new Vector3(-15f, 0f, 0f)),
        ("DEF-forearm.R", new Vector3(-10f, 0f, 0f)),
        ("DEF-thigh.L", new Vector3(-98f, 0f, 0f)),
        ("DEF-thigh.R", new Vector3(-92f, 0f, 0f)),
        ("DEF-shin.L", new Vector3(25f, 0f, 0f)),
        ("DEF-shin.R", new Vector3(20f, 0f, 0f)),
        ("DEF-foot.L", new Vector3(40f, 0f, 0f)),
        ("DEF-foot.R", new Vector3(40f, 0f, 0f)),
    };

    /// <summary>The agent's skeleton through its renderer, or null.</summary>
    public static Skeleton3D GetSkeleton(Agent agent)
        => agent?.Renderer is RigRenderer r ? SkeletonF?.GetValue(r) as Skeleton3D : null;

    /// <summary>Works the drape table out once; later calls keep it.</summary>
    public static void LoadDefaultPose()
    {
        if (_drape != null) return;
        var pose = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        foreach (var (bone, deg) in DefaultPose)
            pose[bone] = (new Quaternion(Vector3.Back, Mathf.DegToRad(deg.Z))
                        * new Quaternion(Vector3.Up, Mathf.DegToRad(deg.Y))
                        * new Quaternion(Vector3.Right, Mathf.DegToRad(deg.X))).Normalized();
        _drape = pose;
        CarryCore.Log($"[carry] drape pose loaded: {pose.Count} bones");
    }

    private static void Postfix(RigRenderer __instance)
    {
        if (_failed || CarryCore.Jobs.Count == 0) return;
        try
        {
            if (SkeletonF?.GetValue(__instance) is not Skeleton3D skel) return;
            float w = CarryCore.DrapeWeight(skel);
            if (w <= 0f) return;
            LoadDefaultPose();
            Drape(skel, Mathf.Min(w, 1f));
        }
        catch (Exception ex)
        {
            _failed = true;
            CarryCore.Log("[carry] the carried body keeps the game's pose this session: " + ex);
        }
    }

    /// <summary>Every bone blends by w from its current pose toward its rest turned by the drape, and toward its rest position.</summary>
    private static void Drape(Skeleton3D skel, float w)
    {
        for (int i = 0; i < skel.GetBoneCount(); i++)
        {
            var rest = skel.GetBoneRest(i);
            var restRot = rest.Basis.GetRotationQuaternion();
            var want = _drape.TryGetValue(skel.GetBoneName(i), out var turn) ? (turn * restRot).Normalized() : restRot;
            skel.SetBonePoseRotation(i, skel.GetBonePoseRotation(i).Slerp(want, w).Normalized());
            skel.SetBonePosePosition(i, skel.GetBonePosePosition(i).Lerp(rest.Origin, w));
        }
    }
}
