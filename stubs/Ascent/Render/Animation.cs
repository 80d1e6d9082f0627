/*
 * Stand-in for the game's animation data and animation tree (Ascent.AI: ActionAnimType,
 * ActionAnimTypeOf, AnimTreeDec; Ascent.Entities: AgentAnimationTree, AnimStateData). An action
 * type names a clip of a tree; a tree dec lists the clips its library holds, and an action type
 * joins the tree's Actions when its clip is there. The tree node takes the frame's parameters
 * (UpdateParams) and poses the skeleton from them: the action's clip at ActionTime, else walking
 * by speed and direction, with the arms held forward while hauling. Clips are worked out from
 * the bones (no animation files): each is a few joint turns over the rest pose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Godot;

namespace Ascent.AI
{
    public class ActionAnimType : Dec.Dec
    {
        /// <summary>Cycles of the clip per game second.</summary>
        public float ScaleFactor = 1f;
        /// <summary>The tree this action plays in; it joins that tree's Actions when the clip is there.</summary>
        public AnimTreeDec Tree;
        /// <summary>The clip it plays (its own name when unset).</summary>
        public string Clip;
        /// <summary>The tool shown in hand while it plays, if any.</summary>
        public DisplayToolDec DisplayTool;

        public override void PostLoad(Action<string> reporter)
        {
            if (Tree == null) return;
            var clip = Clip ?? DecName;
            if (Tree.Clips != null && Tree.Clips.Contains(clip)) Tree.Actions[this] = clip;
            else reporter?.Invoke($"{DecName}: the {Tree.DecName} tree has no clip {clip}");
        }
    }

    public static class ActionAnimTypeOf
    {
        public static ActionAnimType Sleep => Dec.Database<ActionAnimType>.Get("Sleep");
        /// <summary>Lying where one fell; the renderer plays it for a downed agent without an action.</summary>
        public static ActionAnimType Downed => Dec.Database<ActionAnimType>.Get("Downed");
    }

    public class AnimTreeDec : Dec.Dec
    {
        /// <summary>The clips of the tree's animation library.</summary>
        public List<string> Clips = new List<string>();
        /// <summary>Each action the tree can play, with its clip.</summary>
        public readonly Dictionary<ActionAnimType, string> Actions = new Dictionary<ActionAnimType, string>();

        public override void PostLoad(Action<string> reporter)
        {
            foreach (var c in Clips ?? new List<string>())
                if (!HumanoidClips.Has(c)) reporter?.Invoke($"{DecName}: no pose for clip {c}");
        }
    }
}

namespace Ascent.Entities
{
    using Ascent.AI;

    /// <summary>One frame's parameters of an agent's animation tree.</summary>
    public struct AnimStateData
    {
        public ActionAnimType ActionType;
        /// <summary>Where in the action's clip, 0–1.</summary>
        public float ActionTime;
        /// <summary>Walking direction in the agent's own frame (X right, Y forward), or zero.</summary>
        public Vector2 MoveDirection;
        /// <summary>Speed over the walking speed.</summary>
        public float MoveSpeedFactor;
        public bool IsHauling;
    }

    public class AgentAnimationTree : Node
    {
        private const float Stride = 1.2f;
        private float walkPhase;

        public AnimTreeDec TreeDec { get; }
        public Skeleton3D Skeleton { get; }
        /// <summary>The parameters of the last update, as the tree took them.</summary>
        public AnimStateData Params { get; private set; }
        /// <summary>The clip playing for the action, or null when walking or standing.</summary>
        public string PlayingClip { get; private set; }

        public AgentAnimationTree(AnimTreeDec tree, Skeleton3D skeleton)
        {
            Name = "AnimationTree";
            TreeDec = tree;
            Skeleton = skeleton;
        }

        /// <summary>Takes the frame's parameters; an action plays only when this tree has it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateParams(ref AnimStateData state)
        {
            Params = state;
            PlayingClip = state.ActionType != null && TreeDec != null
                && TreeDec.Actions.TryGetValue(state.ActionType, out var clip) && HumanoidClips.Has(clip) ? clip : null;
        }

        /// <summary>Poses the skeleton from the parameters: the bones go back to rest, then the clip or the walk.</summary>
        public void Advance(double delta)
        {
            if (Skeleton == null) return;
            Skeleton.ResetBonePoses();
            var p = new Poser(Skeleton);
            var s = Params;
            if (PlayingClip != null)
            {
                HumanoidClips.Play(PlayingClip, p, Mathf.Clamp(s.ActionTime, 0f, 1f));
                return;
            }
            float amount = Mathf.Clamp(s.MoveSpeedFactor, 0f, 1f);
            float dir = s.MoveDirection.Y < 0f ? -1f : 1f;
            walkPhase = (walkPhase + dir * (float)delta * s.MoveSpeedFactor * RigRenderer.WalkSpeed / Stride * Mathf.Tau) % Mathf.Tau;
            if (amount > 0.001f) HumanoidClips.Walk(p, walkPhase, amount);
            else HumanoidClips.Play("Idle", p, 0f);
            if (s.IsHauling) HumanoidClips.Haul(p);
        }
    }

    /// <summary>Writes joint turns over the bones' current pose.</summary>
    internal sealed class Poser
    {
        private readonly Skeleton3D s;
        public Poser(Skeleton3D skeleton) { s = skeleton; }

        /// <summary>Turns a bone by degrees about an axis of its parent's frame.</summary>
        public void Turn(string bone, Vector3 axis, float degrees)
        {
            int i = s.FindBone(bone);
            if (i < 0 || degrees == 0f) return;
            s.SetBonePoseRotation(i, (new Quaternion(axis, Mathf.DegToRad(degrees)) * s.GetBonePoseRotation(i)).Normalized());
        }

        /// <summary>Pitch: + tips a bone's far end toward the front (+Z) for bones pointing up, toward the back for bones pointing down.</summary>
        public void Pitch(string bone, float degrees) => Turn(bone, Vector3.Right, degrees);
        public void Pair(string bone, float left, float right) { Pitch(bone + ".L", left); Pitch(bone + ".R", right); }
        public void Shift(string bone, Vector3 by)
        {
            int i = s.FindBone(bone);
            if (i >= 0) s.SetBonePosePosition(i, s.GetBonePosePosition(i) + by);
        }
    }

    /// <summary>The humanoid clip library: each clip poses the rig at a time 0–1.</summary>
    internal static class HumanoidClips
    {
        private static readonly Dictionary<string, Action<Poser, float>> Library = new Dictionary<string, Action<Poser, float>>
        {
            ["Idle"] = (p, t) => p.Pitch("DEF-Chest", 1.5f * Mathf.Sin(Mathf.Tau * t)),
            ["Sleep"] = (p, t) => { Lie(p); p.Pitch("DEF-Chest", 2f * Mathf.Sin(Mathf.Tau * t)); },
            ["Downed"] = (p, t) =>
            {
                Lie(p);
                p.Turn("DEF-upper_arm.L", Vector3.Back, 25f);
                p.Turn("DEF-upper_arm.R", Vector3.Back, -25f);
                p.Turn("DEF-Head", Vector3.Up, 20f);
            },
            ["Work"] = (p, t) => { p.Pitch("DEF-Chest", 15f); Arms(p, -50f, -45f, t); },
            ["Lean"] = (p, t) => { p.Pitch("DEF-Spine", 20f); p.Pitch("DEF-Chest", 25f); Arms(p, -40f, -30f, t); },
            ["Kneel"] = (p, t) => { Kneel(p); p.Pitch("DEF-Chest", 20f); Arms(p, -60f, -40f, t); },
            ["KneelWork"] = (p, t) => { Kneel(p); p.Pitch("DEF-Spine", 25f); p.Pitch("DEF-Chest", 30f); Arms(p, -70f, -30f, t); },
            ["Lift"] = (p, t) =>
            {
                // Down into a squat over the first 30 %, hold, then stand up with the load.
                float c = t < 0.3f ? Smooth(t / 0.3f) : t < 0.38f ? 1f : 1f - Smooth((t - 0.38f) / 0.62f);
                // The hips go down and back so the feet stay where they stand.
                p.Shift("DEF-Hips", new Vector3(0f, -0.52f * c, -0.33f * c));
                p.Pair("DEF-thigh", -100f * c, -100f * c);
                p.Pair("DEF-shin", 110f * c, 110f * c);
                p.Pair("DEF-foot", -10f * c, -10f * c);
                p.Pitch("DEF-Chest", 35f * c);
                p.Pair("DEF-upper_arm", -30f - 50f * c, -30f - 50f * c);
                p.Pair("DEF-forearm", -40f, -40f);
            },
        };

        public static bool Has(string clip) => clip != null && Library.ContainsKey(clip);
        public static void Play(string clip, Poser p, float t) { if (Library.TryGetValue(clip, out var f)) f(p, t); }

        /// <summary>A step cycle: legs swing opposite the arms, the trailing knee bends, the hips bob.</summary>
        public static void Walk(Poser p, float phase, float amount)
        {
            float s = Mathf.Sin(phase);
            p.Pair("DEF-thigh", -25f * s * amount, 25f * s * amount);
            p.Pair("DEF-shin", 30f * Mathf.Max(0f, s) * amount, 30f * Mathf.Max(0f, -s) * amount);
            p.Pair("DEF-upper_arm", 18f * s * amount, -18f * s * amount);
            p.Shift("DEF-Hips", new Vector3(0f, -0.03f * Mathf.Abs(s) * amount, 0f));
        }

        /// <summary>Arms held forward round a load.</summary>
        public static void Haul(Poser p) { p.Pair("DEF-upper_arm", -60f, -60f); p.Pair("DEF-forearm", -50f, -50f); }

        private static float Smooth(float x) { x = Mathf.Clamp(x, 0f, 1f); return x * x * (3f - 2f * x); }

        /// <summary>Flat on the back: the hips turned face-up (head toward -Z) and lowered to the ground.</summary>
        private static void Lie(Poser p)
        {
            p.Pitch("DEF-Hips", -90f);
            p.Shift("DEF-Hips", new Vector3(0f, 0.12f - HumanoidRig.HipsHeight, 0f));
        }

        /// <summary>Upright kneel: knees on the ground, shins back along it.</summary>
        private static void Kneel(Poser p)
        {
            p.Shift("DEF-Hips", new Vector3(0f, -0.42f, 0f));
            p.Pair("DEF-shin", 90f, 90f);
            p.Pair("DEF-foot", 80f, 80f);
        }

        /// <summary>Arms forward at the work, the hands going to and fro once a cycle.</summary>
        private static void Arms(Poser p, float upper, float fore, float t)
        {
            float w = 10f * Mathf.Sin(Mathf.Tau * t);
            p.Pair("DEF-upper_arm", upper, upper);
            p.Pair("DEF-forearm", fore + w, fore - w);
        }
    }
}
