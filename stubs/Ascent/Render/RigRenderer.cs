/*
 * Stand-in for the game's agent rendering (Ascent.Entities): EntityRenderer, RigRenderer (one per
 * agent; the game calls OnUpdate on every spawned agent each frame), RigNode (the agent's render
 * root, with its skeleton, animation tree and attachments), AttachmentData, DisplayToolDec and the
 * humanoid rig every agent gets. No renderer: the nodes keep their transforms and the skeleton its
 * pose, and the pose is worked out from the agent's state each update (see Animation.cs).
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Maps;
using Godot;

namespace Ascent.Entities
{
    public abstract class EntityRenderer
    {
        public Entity Owner { get; }
        protected EntityRenderer(Entity owner) { Owner = owner; }
    }

    public class RigRenderer : EntityRenderer
    {
        /// <summary>Metres per game second at MoveSpeedFactor 1.</summary>
        public const float WalkSpeed = 1f;

        private static readonly List<RigRenderer> _live = new List<RigRenderer>();

        private readonly Agent agent;
        private RigNode RenderNode;
        private Skeleton3D Skeleton;
        private ActionAnimType lastAction;
        private double actionClock;
        private Vector3 lastPosition;
        private bool seen;

        public RigRenderer(Agent agent) : base(agent)
        {
            this.agent = agent;
            Skeleton = HumanoidRig.Build();
            RenderNode = new RigNode(agent, Skeleton) { Name = "Rig" + agent.Id };
            GameRoot.MainNode.AddChild(RenderNode);
            // The root starts where the agent is, before its first update.
            RenderNode.GlobalTransform = new Transform3D(new Basis(Vector3.Up, agent.Rotation.Y), agent.PositionWorld);
            _live.Add(this);
        }

        /// <summary>
        /// The game's frame for one map: renderers of agents that left their map are freed, then
        /// every spawned agent of the map is updated once.
        /// </summary>
        public static void UpdateAll(Map map, double delta)
        {
            for (int i = _live.Count - 1; i >= 0; i--)
                if (_live[i].agent.IsDestroyed || _live[i].agent.Map == null) _live[i].Free();
            if (map == null) return;
            foreach (var a in map.GetSpawnedEntities<Agent>())
                (a.Renderer as RigRenderer)?.OnUpdate(delta);
        }

        /// <summary>Frees every renderer (a world closing).</summary>
        public static void FreeAll()
        {
            for (int i = _live.Count - 1; i >= 0; i--) _live[i].Free();
        }

        private void Free()
        {
            _live.Remove(this);
            RenderNode.GetParent()?.RemoveChild(RenderNode);
            RenderNode.QueueFree();
            agent.DropRenderer(this);
        }

        /// <summary>
        /// One frame: the render root goes to the agent's position and facing, the animation tree
        /// takes the state of the agent's active toil and poses the skeleton, and the attachments
        /// are shown at the hand and chest.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate(double delta)
        {
            if (agent == null || RenderNode == null) return;
            RenderNode.GlobalTransform = new Transform3D(new Basis(Vector3.Up, agent.Rotation.Y), agent.PositionWorld);
            var state = StateOf(delta);
            RenderNode.AnimTree.UpdateParams(ref state);
            RenderNode.AnimTree.Advance(delta);
            RenderNode.ShowAttachments(RenderNode.GetCurrentAttachments());
        }

        /// <summary>The tree's parameters from the agent: its toil's action on the animator's clock, its motion since the last frame, its load.</summary>
        private AnimStateData StateOf(double delta)
        {
            var type = agent.ActiveTask?.CurrentToil?.AnimType;
            if (type == null && agent.Health?.IsDowned == true) type = ActionAnimTypeOf.Downed;
            if (type != lastAction) { lastAction = type; actionClock = 0; }
            else actionClock += delta * (type?.ScaleFactor ?? 1f);

            var moved = seen ? agent.PositionWorld - lastPosition : Vector3.Zero;
            lastPosition = agent.PositionWorld;
            seen = true;
            var flat = new Vector2(moved.X, moved.Z);
            float speed = delta > 0 ? flat.Length() / (float)delta : 0f;
            float yaw = agent.Rotation.Y;
            // The agent's own frame: forward is (sin yaw, cos yaw), right is (-cos yaw, sin yaw) for a rig facing +Z.
            var local = new Vector2(-flat.X * MathF.Cos(yaw) + flat.Y * MathF.Sin(yaw), flat.X * MathF.Sin(yaw) + flat.Y * MathF.Cos(yaw));

            return new AnimStateData
            {
                ActionType = type,
                ActionTime = (float)(actionClock - Math.Floor(actionClock)),
                MoveDirection = speed > 0f ? local.Normalized() : Vector2.Zero,
                MoveSpeedFactor = Math.Clamp(speed / WalkSpeed, 0f, 2f),
                IsHauling = agent.Haul?.HauledItem != null,
            };
        }
    }

    /// <summary>What an agent shows in hand this frame.</summary>
    public struct AttachmentData
    {
        public DisplayToolDec DisplayTool;
        public Item HauledItem;
    }

    /// <summary>A tool model shown in an agent's hand (a box of the given size here).</summary>
    public class DisplayToolDec : Dec.Dec
    {
        /// <summary>The tool's extent in metres, its length along Z.</summary>
        public Vector3 Size = new Vector3(0.04f, 0.04f, 0.3f);
        public Mesh Mesh;
        public Material Material;

        public override void PostLoad(Action<string> reporter)
        {
            Mesh = new BoxMesh { Size = Size };
            Material = new StandardMaterial3D();
        }
    }

    /// <summary>An agent's render root: skeleton, animation tree and the slots its attachments show in.</summary>
    public class RigNode : Node3D
    {
        public AgentAnimationTree AnimTree { get; }
        public Agent TrackedAgent { get; }
        /// <summary>At the right hand; shows the display tool.</summary>
        public MeshInstance3D ToolSlot { get; }
        /// <summary>In front of the chest; shows the hauled item.</summary>
        public Node3D HaulSlot { get; }
        /// <summary>What was shown at the last update.</summary>
        public AttachmentData Shown { get; private set; }

        private readonly Skeleton3D skeleton;

        public RigNode(Agent agent, Skeleton3D skeleton)
        {
            TrackedAgent = agent;
            this.skeleton = skeleton;
            AddChild(skeleton);
            AnimTree = new AgentAnimationTree(Dec.Database<AnimTreeDec>.Get("Humanoid"), skeleton);
            AddChild(AnimTree);
            ToolSlot = new MeshInstance3D { Name = "Tool", Visible = false };
            HaulSlot = new Node3D { Name = "Hauled", Visible = false };
            AddChild(ToolSlot);
            AddChild(HaulSlot);
        }

        /// <summary>The tool of the action the agent's toil plays, and the item in its hands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AttachmentData GetCurrentAttachments()
            => new AttachmentData
            {
                DisplayTool = TrackedAgent?.ActiveTask?.CurrentToil?.AnimType?.DisplayTool,
                HauledItem = TrackedAgent?.Haul?.HauledItem,
            };

        /// <summary>Puts the attachments at the posed hand and chest.</summary>
        internal void ShowAttachments(AttachmentData a)
        {
            Shown = a;
            ToolSlot.Mesh = a.DisplayTool?.Mesh;
            ToolSlot.MaterialOverride = a.DisplayTool?.Material;
            ToolSlot.Visible = a.DisplayTool != null;
            HaulSlot.Visible = a.HauledItem != null;
            int hand = skeleton.FindBone("DEF-hand.R");
            if (hand >= 0) ToolSlot.Transform = skeleton.Transform * skeleton.GetBoneGlobalPose(hand);
            int chest = skeleton.FindBone("DEF-Chest");
            if (chest >= 0) HaulSlot.Transform = skeleton.Transform * skeleton.GetBoneGlobalPose(chest) * new Transform3D(Basis.Identity, new Vector3(0f, 0.05f, 0.35f));
        }
    }

    /// <summary>The humanoid rig: a small bone set with the rigged model's DEF- names, facing +Z, its left at +X.</summary>
    public static class HumanoidRig
    {
        public const float HipsHeight = 0.95f;

        private static readonly (string Name, string Parent, Vector3 At)[] Bones =
        {
            ("DEF-Hips", null, new Vector3(0f, HipsHeight, 0f)),
            ("DEF-Spine", "DEF-Hips", new Vector3(0f, 0.10f, 0f)),
            ("DEF-Chest", "DEF-Spine", new Vector3(0f, 0.20f, 0f)),
            ("DEF-Neck", "DEF-Chest", new Vector3(0f, 0.25f, 0f)),
            ("DEF-Head", "DEF-Neck", new Vector3(0f, 0.10f, 0f)),
            ("DEF-upper_arm.L", "DEF-Chest", new Vector3(0.18f, 0.20f, 0f)),
            ("DEF-forearm.L", "DEF-upper_arm.L", new Vector3(0f, -0.28f, 0f)),
            ("DEF-hand.L", "DEF-forearm.L", new Vector3(0f, -0.26f, 0f)),
            ("DEF-upper_arm.R", "DEF-Chest", new Vector3(-0.18f, 0.20f, 0f)),
            ("DEF-forearm.R", "DEF-upper_arm.R", new Vector3(0f, -0.28f, 0f)),
            ("DEF-hand.R", "DEF-forearm.R", new Vector3(0f, -0.26f, 0f)),
            ("DEF-thigh.L", "DEF-Hips", new Vector3(0.10f, -0.05f, 0f)),
            ("DEF-shin.L", "DEF-thigh.L", new Vector3(0f, -0.44f, 0f)),
            ("DEF-foot.L", "DEF-shin.L", new Vector3(0f, -0.40f, 0f)),
            ("DEF-toe.L", "DEF-foot.L", new Vector3(0f, -0.05f, 0.13f)),
            ("DEF-thigh.R", "DEF-Hips", new Vector3(-0.10f, -0.05f, 0f)),
            ("DEF-shin.R", "DEF-thigh.R", new Vector3(0f, -0.44f, 0f)),
            ("DEF-foot.R", "DEF-shin.R", new Vector3(0f, -0.40f, 0f)),
            ("DEF-toe.R", "DEF-foot.R", new Vector3(0f, -0.05f, 0.13f)),
        };

        /// <summary>A new skeleton with the humanoid bones at rest.</summary>
        public static Skeleton3D Build()
        {
            var s = new Skeleton3D { Name = "Skeleton3D" };
            foreach (var (name, parent, at) in Bones)
            {
                s.AddBone(name);
                int i = s.FindBone(name);
                if (parent != null) s.SetBoneParent(i, s.FindBone(parent));
                s.SetBoneRest(i, new Transform3D(Basis.Identity, at));
            }
            s.ResetBonePoses();
            return s;
        }
    }
}
