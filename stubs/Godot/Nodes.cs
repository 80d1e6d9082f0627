// Stand-in for the Godot engine API (no renderer): the scene tree. Node (name, parent and
// children, enter/ready/exit calls, free and queue-free), SceneTree (a root
// Window; Step(delta) runs one frame: _Process on every node, audio playback, queued frees,
// frame counters), Viewport/Window/CanvasLayer, and Node3D (position, Euler YXZ
// rotation, scale; global transform chained through Node3D parents), MeshInstance3D.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class Node : GodotObject
    {
        /// <summary>
        /// Only Disabled is defined here, while Godot's enum also has Front and Back, so no child
        /// can be made internal and the includeInternal arguments below change nothing.
        /// </summary>
        public enum InternalMode { Disabled = 0 }
        public enum ProcessModeEnum { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }

        public new class SignalName : GodotObject.SignalName
        {
        }

        private StringName _name = new StringName("");
        private Node _parent;
        private readonly List<Node> _children = new();
        internal SceneTree _treeOfRoot; // set only on a tree's root
        private SceneTree _tree;        // the tree this node is inside, or null
        private bool _readyDone;
        private bool _queued;
        private bool _processing = true;

        public event Action Ready;
        public event Action Renamed;
        public event Action TreeEntered;
        public event Action TreeExiting;
        public event Action TreeExited;
        public event Action<Node> ChildEnteredTree;
        public event Action<Node> ChildExitingTree;

        public StringName Name
        {
            get => _name;
            // Any text is stored as given; Godot strips characters that are not allowed in node
            // names.
            set
            {
                var v = value?.ToString() ?? "";
                if (_name == v) return;
                _name = UniqueAmongSiblings(v, true);
                Renamed?.Invoke();
            }
        }

        public ProcessModeEnum ProcessMode { get; set; }

        // ---- lifecycle (overridable, as in the engine) ----
        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }
        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }

        public bool IsProcessing() => _processing;

        // ---- tree ----
        public Node GetParent() => _parent;
        public SceneTree GetTree() => _tree;
        public bool IsInsideTree() => _tree != null;

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null) throw new ArgumentNullException(nameof(node));
            if (node._freed) throw new ObjectDisposedException(node.GetType().Name, "Cannot add a freed node.");
            // These checks throw here; Godot's AddChild prints an error and returns without adding
            // the node.
            if (node._parent != null) throw new InvalidOperationException($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            if (node == this || node.IsAncestorOf(this)) throw new InvalidOperationException("Can't add a node as a child of itself or of its own descendant.");
            var wanted = node._name.IsEmpty ? "@" + node.GetClass() + "@" + node.GetInstanceId() : node._name.ToString();
            node._parent = this;
            node._name = node.UniqueAmongSiblings(wanted, forceReadableName);
            _children.Add(node);
            if (_tree != null)
            {
                node.PropagateEnter(_tree);
                // Only the added node's parent hears ChildEnteredTree, after the whole subtree has
                // entered. In Godot, each entering node raises child_entered_tree on its own
                // parent before its children enter.
                ChildEnteredTree?.Invoke(node);
                node.PropagateReady();
            }
        }

        public void RemoveChild(Node node)
        {
            if (node == null || node._parent != this) throw new InvalidOperationException("Cannot remove a node that is not a child of this one.");
            if (_tree != null)
            {
                // Here this fires before the child's exit calls and only for the direct child. In
                // Godot it follows the child's own tree_exiting and also fires on each
                // descendant's parent.
                ChildExitingTree?.Invoke(node);
                node.PropagateExit();
            }
            _children.Remove(node);
            node._parent = null;
        }

        public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
        public int GetChildCount(bool includeInternal = false) => _children.Count;
        public int GetIndex(bool includeInternal = false) => _parent == null ? -1 : _parent._children.IndexOf(this);

        /// <summary>Moves a child to another place among its siblings; a negative index counts from the end.</summary>
        public void MoveChild(Node childNode, int toIndex)
        {
            if (childNode == null || childNode._parent != this) throw new InvalidOperationException("Not a child of this node.");
            if (toIndex < 0) toIndex += _children.Count;
            if (toIndex < 0 || toIndex >= _children.Count) throw new ArgumentOutOfRangeException(nameof(toIndex));
            _children.Remove(childNode);
            _children.Insert(toIndex, childNode);
        }

        public bool IsAncestorOf(Node node)
        {
            for (var n = node?._parent; n != null; n = n._parent) if (n == this) return true;
            return false;
        }

        // ---- freeing ----
        /// <summary>Frees the node at the end of the current frame (when SceneTree.Step finishes).</summary>
        public void QueueFree()
        {
            if (_freed || _queued) return;
            _queued = true;
            SceneTree.Queue(this);
        }

        public override bool IsQueuedForDeletion() => _queued;

        /// <summary>Frees now: leaves the parent, then frees every child.</summary>
        public override void Free()
        {
            if (_freed) return;
            _parent?.RemoveChild(this);
            foreach (var c in _children.ToList())
            {
                c._parent = null;
                c.FreeDetached();
            }
            _children.Clear();
            base.Free();
        }

        private void FreeDetached()
        {
            foreach (var c in _children.ToList()) { c._parent = null; c.FreeDetached(); }
            _children.Clear();
            base.Free();
        }

        // ---- internals ----
        private StringName UniqueAmongSiblings(string wanted, bool readable)
        {
            if (_parent == null || !_parent._children.Any(c => c != this && c._name == wanted)) return wanted;
            if (!readable) return "@" + wanted + "@" + GetInstanceId();
            var stem = wanted.TrimEnd("0123456789".ToCharArray());
            for (int i = 2; ; i++)
                if (!_parent._children.Any(c => c != this && c._name == stem + i)) return stem + i;
        }

        internal void PropagateEnter(SceneTree tree)
        {
            _tree = tree;
            // TreeEntered fires before _EnterTree here, while in Godot the tree_entered signal
            // follows the node's _enter_tree.
            TreeEntered?.Invoke();
            _EnterTree();
            OnEnterTreeStandIn();
            foreach (var c in _children.ToList()) if (c._parent == this) c.PropagateEnter(tree);
        }

        internal void PropagateReady()
        {
            foreach (var c in _children.ToList()) if (c._parent == this && c._tree != null) c.PropagateReady();
            if (_readyDone || _tree == null) return;
            _readyDone = true;
            _Ready();
            Ready?.Invoke();
        }

        internal void PropagateExit()
        {
            // TreeExiting fires before the children leave, and the children leave first to last.
            // In Godot, children leave last to first, and a node's tree_exiting follows its own
            // _exit_tree.
            TreeExiting?.Invoke();
            foreach (var c in _children.ToList()) c.PropagateExit();
            _ExitTree();
            _tree = null;
            TreeExited?.Invoke();
        }

        /// <summary>Stand-in hook for engine classes that start something on entering the tree.</summary>
        internal virtual void OnEnterTreeStandIn() { }
        /// <summary>Stand-in hook for engine classes that advance with time (audio playback).</summary>
        internal virtual void AdvanceStandIn(double delta) { }

        internal IEnumerable<Node> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in _children.ToList())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            switch (signal)
            {
                case "ready": Ready?.Invoke(); return true;
                case "renamed": Renamed?.Invoke(); return true;
                case "tree_entered": TreeEntered?.Invoke(); return true;
                case "tree_exiting": TreeExiting?.Invoke(); return true;
                case "tree_exited": TreeExited?.Invoke(); return true;
                case "child_entered_tree": ChildEnteredTree?.Invoke(args.Length > 0 ? args[0].Obj as Node : null); return true;
                case "child_exiting_tree": ChildExitingTree?.Invoke(args.Length > 0 ? args[0].Obj as Node : null); return true;
            }
            return base.RaiseSignal(signal, args);
        }

        protected override HashSet<string> SignalNames()
        {
            var s = base.SignalNames();
            s.UnionWith(new[] { "ready", "renamed", "tree_entered", "tree_exiting", "tree_exited", "child_entered_tree", "child_exiting_tree" });
            return s;
        }

        public override string ToString() => $"{Name}:{base.ToString()}";
    }

    /// <summary>
    /// The scene tree under a root Window. There is no engine loop here: the host calls Step(delta)
    /// once per frame.
    /// </summary>
    public partial class SceneTree : MainLoop
    {
        private static readonly List<Node> FreeQueue = new();
        private ulong _frame;

        public event Action ProcessFrame;

        public Window Root { get; }
        public bool Paused { get; set; }

        public SceneTree()
        {
            Root = new Window { Name = "root" };
            Root._treeOfRoot = this;
            Engine.Loop = this; // the newest tree is the one running
            Root.PropagateEnter(this);
            Root.PropagateReady();
        }

        internal static void Queue(Node n) { lock (FreeQueue) FreeQueue.Add(n); }

        /// <summary>
        /// Stand-in for one engine frame: the process_frame signal, _Process(delta) on every node in
        /// tree order (skipping those freed or disabled on the way, and pausable ones while paused),
        /// audio playback moving on by delta, then the queued frees, then the frame counters.
        /// </summary>
        public void Step(double delta)
        {
            Engine.LastDelta = delta;
            ProcessFrame?.Invoke();
            foreach (var n in Root.SelfAndDescendants().ToList())
            {
                if (!GodotObject.IsInstanceValid(n) || !n.IsInsideTree() || !n.IsProcessing()) continue;
                // Process modes count only while paused. Unpaused, Disabled and WhenPaused nodes
                // still process here, whereas in Godot a Disabled node never processes and a
                // WhenPaused node runs only while paused.
                if (Paused && !RunsWhilePaused(n)) continue;
                n._Process(delta);
                n.AdvanceStandIn(delta);
            }
            FlushQueuedFrees();
            _frame++;
            Engine.ProcessFrames++;
            // The physics and drawn counters advance once per Step, though no physics callback or
            // drawing runs.
            Engine.PhysicsFrames++;
            Engine.FramesDrawn++;
        }

        /// <summary>Frees every node queued with QueueFree so far.</summary>
        public static void FlushQueuedFrees()
        {
            List<Node> now;
            lock (FreeQueue) { now = FreeQueue.ToList(); FreeQueue.Clear(); }
            foreach (var n in now) if (GodotObject.IsInstanceValid(n)) n.Free();
        }

        private static bool RunsWhilePaused(Node n)
        {
            for (var p = n; p != null; p = p.GetParent())
                switch (p.ProcessMode)
                {
                    case Node.ProcessModeEnum.Always: case Node.ProcessModeEnum.WhenPaused: return true;
                    case Node.ProcessModeEnum.Pausable: case Node.ProcessModeEnum.Disabled: return false;
                }
            return false;
        }

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            if (signal == "process_frame") { ProcessFrame?.Invoke(); return true; }
            return base.RaiseSignal(signal, args);
        }
    }

    /// <summary>A drawing surface. GetTexture().GetImage() composes its 2D controls (see ViewportTexture).</summary>
    public partial class Viewport : Node
    {
        private ViewportTexture _texture;
        public bool TransparentBg { get; set; }

        /// <summary>Stand-in: the size in pixels (Window.Size).</summary>
        internal virtual Vector2I PixelSize => new(512, 512);

        public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);
    }

    public partial class Window : Viewport
    {
        private bool _visible = true;
        public event Action CloseRequested;
        public event Action VisibilityChanged;

        public Vector2I Size { get; set; } = new(1152, 648);
        public bool Visible
        {
            get => _visible;
            set { if (_visible == value) return; _visible = value; VisibilityChanged?.Invoke(); }
        }
        internal override Vector2I PixelSize => Size;

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            if (signal == "close_requested") { CloseRequested?.Invoke(); return true; }
            if (signal == "visibility_changed") { VisibilityChanged?.Invoke(); return true; }
            return base.RaiseSignal(signal, args);
        }
    }

    /// <summary>A 2D layer; hiding it hides the controls under it.</summary>
    public partial class CanvasLayer : Node
    {
        public bool Visible { get; set; } = true;
    }

    /// <summary>A node in 3D space: local position, Euler rotation (YXZ), scale.</summary>
    public partial class Node3D : Node
    {
        private Vector3 _position;
        private Vector3 _rotation;
        private Vector3 _scale = Vector3.One;
        private bool _visible = true;

        public event Action VisibilityChanged;

        public bool TopLevel { get; set; }

        public Basis Basis
        {
            get => Basis.FromEuler(_rotation).ScaledLocal(_scale);
            set { _scale = value.Scale; _rotation = value.GetEuler(); }
        }

        public Transform3D Transform
        {
            get => new(Basis, _position);
            set { Basis = value.Basis; _position = value.Origin; }
        }

        public Transform3D GlobalTransform
        {
            get => !TopLevel && GetParent() is Node3D p ? p.GlobalTransform * Transform : Transform;
            set => Transform = !TopLevel && GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
        }

        public Vector3 GlobalPosition
        {
            get => GlobalTransform.Origin;
            set { var g = GlobalTransform; g.Origin = value; GlobalTransform = g; }
        }

        public bool Visible
        {
            get => _visible;
            set { if (_visible == value) return; _visible = value; VisibilityChanged?.Invoke(); }
        }

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            if (signal == "visibility_changed") { VisibilityChanged?.Invoke(); return true; }
            return base.RaiseSignal(signal, args);
        }
    }

    public partial class VisualInstance3D : Node3D
    {
        public virtual Aabb GetAabb() => default;
    }

    public partial class GeometryInstance3D : VisualInstance3D
    {
        public Material MaterialOverride { get; set; }
    }

    public partial class MeshInstance3D : GeometryInstance3D
    {
        public Mesh Mesh { get; set; }
        public override Aabb GetAabb() => Mesh?.GetAabb() ?? default;
    }
}
