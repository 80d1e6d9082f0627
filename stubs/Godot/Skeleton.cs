// Stand-in for the Godot engine API (no renderer): Skeleton3D (bones with names, parents, rest
// transforms and poses kept as position/rotation/scale; global poses and rests computed by
// chaining through the parents; a global pose set is turned back into the bone's local pose),
// and the 3D resources nodes refer to: Mesh (BoxMesh, SphereMesh, CylinderMesh with their real
// bounds), Material/StandardMaterial3D, and AnimationMixer/AnimationTree (parameters kept by name).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class Skeleton3D : Node3D
    {
        public new class SignalName : Node3D.SignalName
        {
            public static readonly StringName PoseUpdated = "pose_updated";
            public static readonly StringName BoneEnabledChanged = "bone_enabled_changed";
        }

        private sealed class Bone
        {
            public string Name;
            public int Parent = -1;
            public Transform3D Rest = Transform3D.Identity;
            public Vector3 Position;
            public Quaternion Rotation = Quaternion.Identity;
            public Vector3 Scale = Vector3.One;
            public bool Enabled = true;
        }

        private readonly List<Bone> _bones = new();
        public event Action PoseUpdated;
        public float MotionScale { get; set; } = 1f;
        public bool ShowRestOnly { get; set; }

        /// <summary>Adds a bone with an identity rest and pose; returns its index.</summary>
        public int AddBone(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Contains(':') || name.Contains('/'))
                throw new ArgumentException("Bone name must be non-empty and contain no ':' or '/'.", nameof(name));
            _bones.Add(new Bone { Name = name });
            return _bones.Count - 1;
        }

        public void ClearBones() => _bones.Clear();
        public int GetBoneCount() => _bones.Count;
        public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);
        public string GetBoneName(int boneIdx) => B(boneIdx).Name;
        public void SetBoneName(int boneIdx, string name) => B(boneIdx).Name = name;
        public int GetBoneParent(int boneIdx) => B(boneIdx).Parent;

        /// <summary>-1 makes it a root bone. A parent that would make a loop is refused.</summary>
        public void SetBoneParent(int boneIdx, int parentIdx)
        {
            B(boneIdx);
            if (parentIdx >= 0)
            {
                B(parentIdx);
                for (int p = parentIdx; p >= 0; p = _bones[p].Parent)
                    if (p == boneIdx) throw new ArgumentException("A bone cannot be its own ancestor.", nameof(parentIdx));
            }
            _bones[boneIdx].Parent = parentIdx;
        }

        public int[] GetBoneChildren(int boneIdx) => Enumerable.Range(0, _bones.Count).Where(i => _bones[i].Parent == boneIdx).ToArray();
        public int[] GetParentlessBones() => Enumerable.Range(0, _bones.Count).Where(i => _bones[i].Parent < 0).ToArray();

        public bool IsBoneEnabled(int boneIdx) => B(boneIdx).Enabled;
        public void SetBoneEnabled(int boneIdx, bool enabled = true) => B(boneIdx).Enabled = enabled;

        /// <summary>The rest relative to the parent bone. Setting it leaves the pose alone.</summary>
        public Transform3D GetBoneRest(int boneIdx) => B(boneIdx).Rest;
        public void SetBoneRest(int boneIdx, Transform3D rest) => B(boneIdx).Rest = rest;

        /// <summary>The rest relative to the skeleton, chained through the parents' rests.</summary>
        public Transform3D GetBoneGlobalRest(int boneIdx)
        {
            var b = B(boneIdx);
            return b.Parent < 0 ? b.Rest : GetBoneGlobalRest(b.Parent) * b.Rest;
        }

        public Vector3 GetBonePosePosition(int boneIdx) => B(boneIdx).Position;
        public Quaternion GetBonePoseRotation(int boneIdx) => B(boneIdx).Rotation;
        public Vector3 GetBonePoseScale(int boneIdx) => B(boneIdx).Scale;
        public void SetBonePosePosition(int boneIdx, Vector3 position) { B(boneIdx).Position = position; PoseUpdated?.Invoke(); }
        public void SetBonePoseRotation(int boneIdx, Quaternion rotation) { B(boneIdx).Rotation = rotation; PoseUpdated?.Invoke(); }
        public void SetBonePoseScale(int boneIdx, Vector3 scale) { B(boneIdx).Scale = scale; PoseUpdated?.Invoke(); }

        /// <summary>The pose relative to the parent bone (the rest when ShowRestOnly).</summary>
        public Transform3D GetBonePose(int boneIdx)
        {
            var b = B(boneIdx);
            if (ShowRestOnly) return b.Rest;
            return new Transform3D(new Basis(b.Rotation).ScaledLocal(b.Scale), b.Position);
        }

        /// <summary>Splits the transform into the bone's pose position, rotation and scale.</summary>
        public void SetBonePose(int boneIdx, Transform3D pose)
        {
            var b = B(boneIdx);
            b.Position = pose.Origin;
            b.Scale = pose.Basis.Scale;
            b.Rotation = pose.Basis.GetRotationQuaternion();
            PoseUpdated?.Invoke();
        }

        /// <summary>The pose relative to the skeleton, chained through the parents' poses.</summary>
        public Transform3D GetBoneGlobalPose(int boneIdx)
        {
            var b = B(boneIdx);
            return b.Parent < 0 ? GetBonePose(boneIdx) : GetBoneGlobalPose(b.Parent) * GetBonePose(boneIdx);
        }

        /// <summary>Poses the bone so its global pose (relative to the skeleton) is the one given, under its parent's current pose.</summary>
        public void SetBoneGlobalPose(int boneIdx, Transform3D pose)
        {
            var b = B(boneIdx);
            var local = b.Parent < 0 ? pose : GetBoneGlobalPose(b.Parent).AffineInverse() * pose;
            SetBonePose(boneIdx, local);
        }

        public void ResetBonePose(int boneIdx)
        {
            var b = B(boneIdx);
            b.Position = b.Rest.Origin;
            b.Rotation = b.Rest.Basis.GetRotationQuaternion();
            b.Scale = b.Rest.Basis.Scale;
            PoseUpdated?.Invoke();
        }

        /// <summary>Every bone back to its rest.</summary>
        public void ResetBonePoses()
        {
            for (int i = 0; i < _bones.Count; i++) ResetBonePose(i);
        }

        public void ClearBonesGlobalPoseOverride() { }

        private Bone B(int idx)
        {
            if (idx < 0 || idx >= _bones.Count) throw new ArgumentOutOfRangeException(nameof(idx), $"Bone index {idx} is out of 0..{_bones.Count - 1}.");
            return _bones[idx];
        }

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            if (signal == "pose_updated") { PoseUpdated?.Invoke(); return true; }
            return base.RaiseSignal(signal, args);
        }
    }

    public partial class Material : Resource
    {
        public Material NextPass { get; set; }
        public int RenderPriority { get; set; }
    }

    public partial class BaseMaterial3D : Material
    {
        public enum TransparencyEnum { Disabled = 0, Alpha = 1, AlphaScissor = 2, AlphaHash = 3, AlphaDepthPrePass = 4 }
        public enum ShadingModeEnum { Unshaded = 0, PerPixel = 1, PerVertex = 2 }
        public Color AlbedoColor { get; set; } = Colors.White;
        public Texture2D AlbedoTexture { get; set; }
        public float Metallic { get; set; }
        public float Roughness { get; set; } = 1f;
        public TransparencyEnum Transparency { get; set; }
        public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    }

    public partial class StandardMaterial3D : BaseMaterial3D { }

    /// <summary>A shape to draw. GetAabb gives the shape's real bounds.</summary>
    public partial class Mesh : Resource
    {
        public virtual Aabb GetAabb() => default;
        public virtual int GetSurfaceCount() => 0;
        public virtual Material SurfaceGetMaterial(int surfIdx) => null;
    }

    public partial class PrimitiveMesh : Mesh
    {
        public Material Material { get; set; }
        public override int GetSurfaceCount() => 1;
        public override Material SurfaceGetMaterial(int surfIdx) => surfIdx == 0 ? Material : null;
    }

    /// <summary>A box centred on its origin.</summary>
    public partial class BoxMesh : PrimitiveMesh
    {
        public Vector3 Size { get; set; } = Vector3.One;
        public override Aabb GetAabb() => new(-Size * 0.5f, Size);
    }

    public partial class SphereMesh : PrimitiveMesh
    {
        public float Radius { get; set; } = 0.5f;
        public float Height { get; set; } = 1f;
        public override Aabb GetAabb() => new(new Vector3(-Radius, -Height * 0.5f, -Radius), new Vector3(Radius * 2f, Height, Radius * 2f));
    }

    public partial class CylinderMesh : PrimitiveMesh
    {
        public float TopRadius { get; set; } = 0.5f;
        public float BottomRadius { get; set; } = 0.5f;
        public float Height { get; set; } = 2f;
        public override Aabb GetAabb()
        {
            var r = Math.Max(TopRadius, BottomRadius);
            return new Aabb(new Vector3(-r, -Height * 0.5f, -r), new Vector3(r * 2f, Height, r * 2f));
        }
    }

    /// <summary>Plays animations into nodes. Parameters are kept by name through Set/Get.</summary>
    public partial class AnimationMixer : Node
    {
        public bool Active { get; set; } = true;
        public double SpeedScale { get; set; } = 1.0;
        public NodePath RootNode { get; set; } = "..";
    }

    /// <summary>Blends animations by a tree of nodes; its "parameters/..." are set and read with Set/Get.</summary>
    public partial class AnimationTree : AnimationMixer
    {
        public NodePath AnimPlayer { get; set; } = "";
    }
}
