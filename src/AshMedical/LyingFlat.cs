/*
 * Keeps a registry of humans lying on operating-table beds, keyed by their skeleton's instance id,
 * and rewrites those skeletons' poses after the renderer's own update so they lie flat. Sync
 * rebuilds the registry from a map and sends anyone who was lying at the last sweep, and no longer
 * is, down from the table. The renderer postfix looks its skeleton up in the registry, gets that
 * rig's flat pose from a per-skeleton cache (worked out on first use), and applies it. Postfix
 * does nothing until Sync has registered someone, and Clear empties both the registry and the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Godot;

namespace AshMedical
{
    /// <summary>
    /// Patient on the operating table, lying face-UP. The stock <c>RigRenderer.OnUpdate</c>
    /// poses the skeleton itself; the <c>Sleep</c> clip does not lie a man flat on his back.
    /// <para>We hook the renderer after it, and for every skeleton of a patient lying on a
    /// table we write the pose back ourselves: the body's bones turned to a flat rest pose,
    /// with the arms and legs laid a little out from the body, and the hips placed as a
    /// <i>global</i> pose at the spot on the table where the man lies, his head toward
    /// the table's head.</para>
    /// <para>This modifies the pose, not the animation in the game, so nothing else that
    /// uses the clip changes.</para>
    /// </summary>
    [GamePatch(typeof(RigRenderer), "OnUpdate")]
    internal static class LyingFlat
    {
        /// <summary>
        /// World-space offsets: the back sits 0.13 above the bed's sleep-spot height, and the spot
        /// is moved 0.3 along the table's rotated Back axis, the axis the head is turned onto in
        /// Apply.
        /// </summary>
        private const float BackAboveTop = 0.13f;
        private const float TowardsHead = 0.3f;
        private const float ArmsOut = 9f;
        private const float LegsOut = 2f;

        /// <summary>
        /// Reflection on RigRenderer's non-public instance field; if the field does not exist this
        /// is null, and Postfix returns without posing.
        /// </summary>
        static readonly FieldInfo SkeletonF = typeof(RigRenderer).GetField("Skeleton", BindingFlags.Instance | BindingFlags.NonPublic);

        private sealed class Lying
        {
            public Bed Table;
            public Human Who;
        }

        /// <summary>
        /// Skeleton3D instance id to table and patient. Sync rebuilds it from scratch each time it
        /// runs.
        /// </summary>
        private static readonly Dictionary<ulong, Lying> _on = new();
        /// <summary>
        /// Filled once per skeleton and kept until Clear, so each rig's rest pose is analysed only
        /// once.
        /// </summary>
        private static readonly Dictionary<ulong, Body> _bodies = new(); // null = the rig had no such bones

        internal static void Clear() { _on.Clear(); _bodies.Clear(); }

        /// <summary>
        /// Which patients are lying on an operating table, keyed by their skeleton.
        /// Asleep, downed and waiting on an operation all count; a patient who was
        /// lying there at the last sweep and no longer is gets down from the table.
        /// </summary>
        internal static void Sync(Map map)
        {
            // A snapshot taken before clearing, so the step-down pass can compare the last sweep
            // with this one.
            var before = _on.Values.ToList();
            _on.Clear();
            // With no table on the map this returns before the step-down pass, so nobody from the
            // last sweep is sent down.
            if (!map.GetSpawnedEntities<Bed>().Any(BedTiers.IsTable)) return;
            foreach (var h in map.GetSpawnedEntities<Human>())
            {
                // Carried humans are neither registered nor sent down.
                if (h == null || h.IsDestroyed || CarryCore.IsHeldByAnyMod(h)) continue;
                var t = MedicalBedSleep.BedUnder(h);
                if (!BedTiers.IsTable(t) || !IsLying(h)) continue;
                // A patient whose skeleton cannot be found is not registered, so he keeps the
                // stock pose.
                if (DrapePosePatch.GetSkeleton(h) is { } skel) _on[skel.GetInstanceId()] = new Lying { Table = t, Who = h };
            }
            // Everyone from the last sweep who still exists, is no longer lying and is not being
            // carried gets down. StepDown itself checks that he is still on that table.
            foreach (var was in before)
                if (was.Who is { } h && !h.IsDestroyed && !IsLying(h) && !CarryCore.IsHeldByAnyMod(h))
                    StepDown(h, was.Table);
        }

        /// <summary>
        /// Downed, asleep or waiting as a patient all count as lying. Any other task means he is
        /// up.
        /// </summary>
        private static bool IsLying(Human h)
            => h.Health?.IsDowned == true || h.ActiveTask is TaskSleep || h.ActiveTask is TaskPatient;

        /// <summary>
        /// Cured, and still on the table: he gets off and goes about his day. He is
        /// moved to where he stands if that can be walked on, else to a reachable tile
        /// beside the table.
        /// </summary>
        private static void StepDown(Human h, Bed table)
        {
            try
            {
                // Both candidate tiles are worked out first: the tile he stands on, and a
                // reachable tile that CarryCore picks from the table's tile.
                var tile = h.PositionWorld.ToMapSpace();
                var side = CarryCore.Reachable(table.PositionWorld.ToMapSpace(), null);
                if (MedicalBedSleep.BedUnder(h) != table) return; // something else already moved him
                // The standing tile wins if it is walkable. Otherwise he moves to the tile from
                // CarryCore.Reachable.
                h.MoveTo((CarryCore.Walkable(table.Map, tile) ? tile : side).ToWorldSpace());
                MedicalMod.Log($"[bed] {h.ShortNameOrLabel} gets down from the operating table");
            }
            catch (Exception ex) { MedicalMod.LogOnce("table-stepdown", $"[bed] getting down from the table failed: {ex.Message}"); }
        }

        /// <summary>
        /// Runs after every RigRenderer.OnUpdate, so the stock pose is overwritten each frame for
        /// as long as the patient is registered.
        /// </summary>
        static void Postfix(RigRenderer __instance)
        {
            // Cheap exit for the usual case with nobody on a table.
            if (_on.Count == 0) return;
            try
            {
                if (SkeletonF?.GetValue(__instance) is not Skeleton3D skel) return;
                if (!_on.TryGetValue(skel.GetInstanceId(), out var p)) return;
                if (p.Table == null || p.Table.IsDestroyed) return;
                // BodyOf gives null for rigs without the needed bones, and those keep the pose the
                // renderer set.
                if (BodyOf(skel) is { } body) Apply(skel, body, p.Table);
            }
            catch (Exception ex) { MedicalMod.LogOnce("lying-flat", $"[bed] lying flat failed: {ex}"); }
        }

        /// <summary>Which way this rig's bones run lying flat, worked out once from its own rest pose.</summary>
        private sealed class Body
        {
            /// <summary>
            /// Index of the hips bone. It is posed globally in Apply, not through Bones.
            /// </summary>
            public int Hips;
            public Basis HipsRest;      // the hips' orientation in the global rest pose
            public Vector3 HipsRestAt;  // the hips' position in the global rest pose
            public Vector3 Middle;      // a point partway up the body, toward the head
            public Vector3 Facing;      // along the toes, flat
            /// <summary>
            /// Bone index and local rotation for every body bone except the hips.
            /// </summary>
            public readonly List<(int Bone, Quaternion Pose)> Bones = new();
        }

        /// <summary>
        /// Bundles the skeleton with the limb overrides being gathered, so the helpers can share
        /// them by ref.
        /// </summary>
        private struct Rig
        {
            public Skeleton3D skel;
            /// <summary>
            /// Bone index to local rotation. It overrides the rest rotation for laid-out limbs.
            /// </summary>
            public Dictionary<int, Quaternion> limbs;
        }

        static int Find(string name, ref Rig rig)
        {
            // Gives -1 for a bone the rig does not have.
            return rig.skel.FindBone(name);
        }

        static Transform3D RestOf(int b, ref Rig rig)
        {
            return rig.skel.GetBoneGlobalRest(b);
        }

        /// <summary>
        /// Works out the local rotation that points a limb bone out from the body. Its rest
        /// direction is taken from its origin to the next bone's origin. The target is straight
        /// down (-Y) in the standing frame, tilted sideways along X by outDeg. For example, side 1
        /// and 9 degrees give (0.156, -0.988, 0). The shortest-arc rotation from one direction to
        /// the other, applied on top of the bone's global rest rotation, gives the wanted global
        /// rotation. That is then made local to the parent's global rest rotation.
        /// </summary>
        static void Lay(string bone, string next, float side, float outDeg, ref Rig rig)
        {
            var i = Find(bone, ref rig);
            var c = Find(next, ref rig);
            // If either bone is missing, no override is stored, and the main loop falls back to
            // the bone's local rest rotation.
            if (i < 0 || c < 0) return;
            var along = (RestOf(c, ref rig).Origin - RestOf(i, ref rig).Origin).Normalized();
            var r = Mathf.DegToRad(outDeg);
            var away = new Vector3(side * Mathf.Sin(r), -Mathf.Cos(r), 0f).Normalized();
            var want = new Quaternion(along, away) * RestOf(i, ref rig).Basis.GetRotationQuaternion();
            var p = rig.skel.GetBoneParent(i);
            var parentRest = p < 0 ? Quaternion.Identity : RestOf(p, ref rig).Basis.GetRotationQuaternion();
            rig.limbs[i] = (parentRest.Inverse() * want).Normalized();
        }

        /// <summary>
        /// Works out, from this rig's own rest pose, where the hips stand, which way the
        /// feet face and how high the body's middle is, and the pose every other body
        /// bone takes lying flat. Finger, thumb and palm bones are left alone.
        /// </summary>
        private static Body BodyOf(Skeleton3D skel)
        {
            var id = skel.GetInstanceId();
            // Null is cached too, so a rig without the bones is checked and logged only once.
            if (_bodies.TryGetValue(id, out var cached)) return cached;

            var rig = default(Rig); rig.skel = skel;
            var hips = Find("DEF-Hips", ref rig);
            var head = Find("DEF-Head", ref rig);
            var foot = Find("DEF-foot.L", ref rig);
            var toe = Find("DEF-toe.L", ref rig);
            if (hips < 0 || head < 0 || foot < 0 || toe < 0)
            {
                MedicalMod.LogOnce("lying-flat-rig", "[bed] this rig has no hips, head, foot or toe bone: the Sleep clip stays");
                return _bodies[id] = null;
            }

            // The foot-to-toe offset with its height removed gives the direction the toes point on
            // the ground.
            var facing = RestOf(toe, ref rig).Origin - RestOf(foot, ref rig).Origin;
            facing.Y = 0;
            var body = new Body
            {
                Hips = hips,
                HipsRest = RestOf(hips, ref rig).Basis,
                HipsRestAt = RestOf(hips, ref rig).Origin,
                Middle = new Vector3(0f, RestOf(head, ref rig).Origin.Y * 0.54f, 0f),
                Facing = facing.Normalized(),
            };

            // The arms lie 9 degrees out from the body and the legs 2, in the sideways
            // plane. Which side the left arm is on depends on the rig.
            rig.limbs = new Dictionary<int, Quaternion>();
            var upperArmL = Find("DEF-upper_arm.L", ref rig);
            // If the left upper arm rests at negative X, arSide is -1, so the left limbs tilt
            // toward -X, further out on their own side. The right limbs take the opposite sign. A
            // missing upper arm gives +1.
            var arSide = upperArmL >= 0 && RestOf(upperArmL, ref rig).Origin.X < 0 ? -1f : 1f;
            Lay("DEF-upper_arm.L", "DEF-forearm.L", arSide, ArmsOut, ref rig);
            Lay("DEF-upper_arm.R", "DEF-forearm.R", -arSide, ArmsOut, ref rig);
            Lay("DEF-thigh.L", "DEF-shin.L", arSide, LegsOut, ref rig);
            Lay("DEF-thigh.R", "DEF-shin.R", -arSide, LegsOut, ref rig);

            // Every DEF- bone except the hips and the skipped hand bones takes its Lay override if
            // it has one, else its own local rest rotation, so the body goes to its rest pose with
            // the limbs laid out. Bones without the DEF- prefix are not touched.
            for (var i = 0; i < skel.GetBoneCount(); i++)
            {
                if (i == hips) continue;
                var n = skel.GetBoneName(i);
                if (!n.StartsWith("DEF-", StringComparison.Ordinal)) continue;
                if (n.StartsWith("DEF-f_", StringComparison.Ordinal)) continue; // finger and toe curve handles
                if (n.StartsWith("DEF-thumb", StringComparison.Ordinal)) continue;
                if (n.StartsWith("DEF-palm", StringComparison.Ordinal)) continue;
                body.Bones.Add((i, rig.limbs.TryGetValue(i, out var q) ? q : skel.GetBoneRest(i).Basis.GetRotationQuaternion()));
            }
            MedicalMod.Log($"[bed] lying flat worked out for a rig of {skel.GetBoneCount()} bones: facing {body.Facing}, " +
                           $"upper arm rest along {(RestOf(Find("DEF-forearm.L", ref rig), ref rig).Origin - RestOf(upperArmL, ref rig).Origin).Normalized()}");
            return _bodies[id] = body;
        }

        /// <summary>
        /// One man on the table, face up. Every body bone gets its flat pose, then the
        /// hips are placed where the man lies on the table, turned so his head points
        /// toward the table's head and his back faces down.
        /// </summary>
        private static void Apply(Skeleton3D skel, Body body, Bed table)
        {
            // Local rotations go first. The hips are then set as a global pose, and every child
            // follows through its local rotation.
            foreach (var (i, q) in body.Bones) skel.SetBonePoseRotation(i, q);

            // Converts world positions and directions into skeleton space.
            var toBone = skel.GlobalTransform.AffineInverse();
            var turn = table.Rotation.Y;
            // The table's rotated Back axis, in skeleton space.
            var headward = (toBone.Basis * Vector3.Back.Rotated(Vector3.Up, turn)).Normalized();
            var up = (toBone.Basis * Vector3.Up).Normalized();
            // The rig's own standing frame, and the same frame lying on the table.
            var sideways = Vector3.Up.Cross(body.Facing);
            var standing = new Basis(sideways, Vector3.Up, body.Facing);
            // mapped sends the rig's standing frame onto the lying one. Sideways goes to headward ×
            // up, the rig's up (feet to head) goes to the table's Back axis, and the toe direction
            // goes to world up, so the front faces up and the back down.
            var mapped = new Basis(headward.Cross(up), headward, up) * standing.Inverse();

            // The spot is the bed's position raised by its sleep-spot height (0.9 when the bed has
            // no BedDec) plus BackAboveTop. A sleep spot at 0.5 gives 0.63 above the bed.
            var spot = table.PositionWorld + Vector3.Up * ((table.BedDec?.SleepSpot.Y ?? 0.9f) + BackAboveTop);
            // The spot, moved TowardsHead along the head axis, goes into skeleton space. The hips'
            // rest offset from Middle is then turned by mapped and added, so Middle, not the hips,
            // lands on the spot.
            var atHips = toBone * (spot + Vector3.Back.Rotated(Vector3.Up, turn) * TowardsHead)
                       + mapped * (body.HipsRestAt - body.Middle);
            skel.SetBoneGlobalPose(body.Hips, new Transform3D(mapped * body.HipsRest, atHips));
        }
    }
}
