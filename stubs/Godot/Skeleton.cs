// Stand-in for the Godot engine API (no renderer): Skeleton3D (bones with names, parents, rest
// transforms and poses kept as position/rotation/scale; global poses and rests computed by
// chaining through the parents; a global pose set is turned back into the bone's local pose),
// and the 3D resources nodes refer to: Mesh (BoxMesh with its real
// bounds) and Material/StandardMaterial3D.
using System;
using System.Collections.Generic;

namespace Godot
{
    public partial class Skeleton3D : Node3D
    {
        private sealed class Bone
        {
            public string Name;
            public int Parent = -1;
            public Transform3D Rest = Transform3D.Identity;
            public Vector3 Position;
            public Quaternion Rotation = Quaternion.Identity;
            public Vector3 Scale = Vector3.One;
        }

        private readonly List<Bone> _bones = new();
        public event Action PoseUpdated;
        public bool ShowRestOnly { get; set; }

        /// <summary>Adds a bone with an identity rest and pose; returns its index.</summary>
        public int AddBone(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Contains(':') || name.Contains('/'))
                throw new ArgumentException("Bone name must be non-empty and contain no ':' or '/'.", nameof(name));
            _bones.Add(new Bone { Name = name });
            return _bones.Count - 1;
        }

        public int GetBoneCount() => _bones.Count;
        public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);
        public string GetBoneName(int boneIdx) => B(boneIdx).Name;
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
        public void SetBonePosePosition(int boneIdx, Vector3 position) { B(boneIdx).Position = position; PoseUpdated?.Invoke(); }
        public void SetBonePoseRotation(int boneIdx, Quaternion rotation) { B(boneIdx).Rotation = rotation; PoseUpdated?.Invoke(); }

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
    }

    public partial class BaseMaterial3D : Material
    {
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
}
