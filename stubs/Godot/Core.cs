// Stand-in for the Godot engine API (no renderer): the object core. GodotObject (instance ids,
// free, signals raised by name, properties set/read by name, metadata), StringName, NodePath,
// Variant (a plain boxed value), the Error enum, Engine and Time (frame counters and clocks that
// SceneTree.Step advances), GD printing and randomness, and Godot.Collections.Array<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Godot
{
    public enum Error
    {
        Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5,
        OutOfMemory = 6, FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10,
        FileAlreadyInUse = 11, FileCantOpen = 12, FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15,
        FileCorrupt = 16, FileMissingDependencies = 17, FileEof = 18, CantOpen = 19, CantCreate = 20,
        QueryFailed = 21, AlreadyInUse = 22, Locked = 23, Timeout = 24, CantConnect = 25, CantResolve = 26,
        ConnectionError = 27, CantAcquireResource = 28, CantFork = 29, InvalidData = 30, InvalidParameter = 31,
        AlreadyExists = 32, DoesNotExist = 33,
    }

    /// <summary>An interned name. Converts to and from string, and compares with either.</summary>
    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _value;
        public StringName() { _value = ""; }
        public StringName(string name) { _value = name ?? ""; }
        public bool IsEmpty => _value.Length == 0;
        public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
        public static implicit operator string(StringName from) => from?._value;
        public static bool operator ==(StringName a, StringName b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(StringName a, StringName b) => !(a == b);
        public static bool operator ==(StringName a, string b) => a is null ? b is null : a._value == b;
        public static bool operator !=(StringName a, string b) => !(a == b);
        public static bool operator ==(string a, StringName b) => b == a;
        public static bool operator !=(string a, StringName b) => !(b == a);
        public bool Equals(StringName other) => other is not null && other._value == _value;
        public override bool Equals(object obj) => obj is StringName s ? Equals(s) : obj is string str && str == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value;
    }

    /// <summary>A path to a node: names joined by '/', ".." for the parent.</summary>
    public sealed class NodePath : IEquatable<NodePath>
    {
        private readonly string _path;
        public NodePath() { _path = ""; }
        public NodePath(string path) { _path = path ?? ""; }
        public bool IsAbsolute() => _path.StartsWith("/", StringComparison.Ordinal);
        public bool IsEmpty => _path.Length == 0;
        public int GetNameCount() => _path.Split('/', StringSplitOptions.RemoveEmptyEntries).Length;
        public StringName GetName(int idx) => _path.Split('/', StringSplitOptions.RemoveEmptyEntries)[idx];
        public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
        public static implicit operator string(NodePath from) => from?._path;
        public bool Equals(NodePath other) => other is not null && other._path == _path;
        public override bool Equals(object obj) => obj is NodePath p && Equals(p);
        public override int GetHashCode() => _path.GetHashCode();
        public override string ToString() => _path;
    }

    /// <summary>A value of any engine type, kept as the boxed .NET value.</summary>
    public readonly struct Variant
    {
        public object Obj { get; }
        private Variant(object o) { Obj = o; }
        public static Variant From<T>(T value) => new(value);
        public static Variant CreateFrom(object value) => new(value);
        public T As<T>() => Obj is T t ? t : Obj == null ? default : (T)Convert.ChangeType(Obj, typeof(T));
        public bool AsBool() => As<bool>();
        public int AsInt32() => As<int>();
        public float AsSingle() => As<float>();
        public double AsDouble() => As<double>();
        public string AsString() => Obj?.ToString() ?? "";
        public GodotObject AsGodotObject() => Obj as GodotObject;
        public override string ToString() => Obj?.ToString() ?? "<null>";
        public static implicit operator Variant(bool v) => new(v);
        public static implicit operator Variant(int v) => new(v);
        public static implicit operator Variant(long v) => new(v);
        public static implicit operator Variant(ulong v) => new(v);
        public static implicit operator Variant(float v) => new(v);
        public static implicit operator Variant(double v) => new(v);
        public static implicit operator Variant(string v) => new(v);
        public static implicit operator Variant(StringName v) => new(v);
        public static implicit operator Variant(NodePath v) => new(v);
        public static implicit operator Variant(Vector2 v) => new(v);
        public static implicit operator Variant(Vector2I v) => new(v);
        public static implicit operator Variant(Vector3 v) => new(v);
        public static implicit operator Variant(Vector3I v) => new(v);
        public static implicit operator Variant(Quaternion v) => new(v);
        public static implicit operator Variant(Basis v) => new(v);
        public static implicit operator Variant(Transform3D v) => new(v);
        public static implicit operator Variant(Color v) => new(v);
        public static implicit operator Variant(GodotObject v) => new(v);
        public static explicit operator bool(Variant v) => v.AsBool();
        public static explicit operator int(Variant v) => v.AsInt32();
        public static explicit operator float(Variant v) => v.AsSingle();
        public static explicit operator double(Variant v) => v.AsDouble();
        public static explicit operator string(Variant v) => v.AsString();
    }

    /// <summary>The base of every engine object.</summary>
    public class GodotObject : IDisposable
    {
        private static long _nextId = 1000;
        private readonly ulong _id = (ulong)Interlocked.Increment(ref _nextId);
        private Dictionary<string, Variant> _bag;
        private Dictionary<string, Variant> _meta;
        internal bool _freed;

        public class SignalName { }

        public ulong GetInstanceId() => _id;

        /// <summary>False for null and for an object that was freed.</summary>
        public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;

        /// <summary>Frees the object now. Nodes leave their parent and free their children too.</summary>
        public virtual void Free() { _freed = true; }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }

        public virtual bool IsQueuedForDeletion() => false;

        /// <summary>
        /// Raises a signal by its engine name (for example "pressed") on the C# event that stands
        /// for it. Unavailable when this object has no such signal.
        /// </summary>
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            if (_freed) return Error.Unavailable;
            return RaiseSignal(signal?.ToString() ?? "", args ?? Array.Empty<Variant>()) ? Error.Ok : Error.Unavailable;
        }

        /// <summary>Stand-in hook: each class raises the events of the signals it declares.</summary>
        protected virtual bool RaiseSignal(string signal, Variant[] args) => false;

        public bool HasSignal(StringName signal) => SignalNames().Contains(signal?.ToString());

        /// <summary>Stand-in hook: the engine names of the signals this class can raise.</summary>
        protected virtual HashSet<string> SignalNames() => new();

        /// <summary>
        /// Sets a property by its engine name ("visible" or "Visible"); a name that is no C#
        /// property (like an AnimationTree's "parameters/...") is kept and read back by Get.
        /// </summary>
        public void Set(StringName property, Variant value)
        {
            var p = FindProperty(property);
            if (p != null && p.CanWrite)
            {
                var v = value.Obj;
                if (v != null && !p.PropertyType.IsInstanceOfType(v)) v = Convert.ChangeType(v, p.PropertyType);
                p.SetValue(this, v);
                return;
            }
            (_bag ??= new Dictionary<string, Variant>())[property.ToString()] = value;
        }

        public Variant Get(StringName property)
        {
            var p = FindProperty(property);
            if (p != null && p.CanRead) return Variant.CreateFrom(p.GetValue(this));
            return _bag != null && _bag.TryGetValue(property.ToString(), out var v) ? v : default;
        }

        private PropertyInfo FindProperty(StringName property)
        {
            var name = property?.ToString() ?? "";
            if (name.Contains('/')) return null;
            var sb = new StringBuilder();
            foreach (var part in name.Split('_', StringSplitOptions.RemoveEmptyEntries))
                sb.Append(char.ToUpperInvariant(part[0])).Append(part, 1, part.Length - 1);
            return GetType().GetProperty(sb.ToString(), BindingFlags.Public | BindingFlags.Instance);
        }

        public void SetMeta(StringName name, Variant value) => (_meta ??= new Dictionary<string, Variant>())[name.ToString()] = value;
        public Variant GetMeta(StringName name, Variant @default = default) =>
            _meta != null && _meta.TryGetValue(name.ToString(), out var v) ? v : @default;
        public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name.ToString());
        public void RemoveMeta(StringName name) => _meta?.Remove(name.ToString());

        public string GetClass()
        {
            var t = GetType();
            while (t != null && t.Namespace != "Godot") t = t.BaseType;
            return t == typeof(GodotObject) ? "Object" : t?.Name ?? "Object";
        }

        public bool IsClass(string @class)
        {
            for (var t = GetType(); t != null; t = t.BaseType)
                if (t.Namespace == "Godot" && (t.Name == @class || (t == typeof(GodotObject) && @class == "Object"))) return true;
            return false;
        }

        public override string ToString() => $"<{GetClass()}#{GetInstanceId()}>";
    }

    /// <summary>The loop the engine runs; SceneTree is the one in use.</summary>
    public class MainLoop : GodotObject { }

    /// <summary>Engine-wide state. The frame counters move when SceneTree.Step runs a frame.</summary>
    public static class Engine
    {
        internal static ulong ProcessFrames;
        internal static ulong PhysicsFrames;
        internal static int FramesDrawn;
        internal static MainLoop Loop;
        internal static double LastDelta;

        public static double TimeScale { get; set; } = 1.0;
        public static int PhysicsTicksPerSecond { get; set; } = 60;
        public static int MaxFps { get; set; }

        /// <summary>Frames processed since the engine started.</summary>
        public static ulong GetProcessFrames() => ProcessFrames;
        public static ulong GetPhysicsFrames() => PhysicsFrames;
        /// <summary>Frames drawn since the engine started (each processed frame draws one).</summary>
        public static int GetFramesDrawn() => FramesDrawn;
        /// <summary>From the last frame's delta; 0 before any frame.</summary>
        public static double GetFramesPerSecond() => LastDelta > 0 ? 1.0 / LastDelta : 0.0;
        public static MainLoop GetMainLoop() => Loop;
        public static bool IsEditorHint() => false;
        public static bool IsInPhysicsFrame() => false;
    }

    /// <summary>Clocks.</summary>
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>The engine started with the process, not at the first look at the clock.</summary>
        private static readonly long Since = (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;

        /// <summary>Milliseconds since the engine started (real time).</summary>
        public static ulong GetTicksMsec() => (ulong)(Since + Clock.ElapsedMilliseconds);
        public static ulong GetTicksUsec() => (ulong)(Since * 1000 + Clock.ElapsedTicks * 1_000_000.0 / Stopwatch.Frequency);
        public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false) =>
            (utc ? DateTime.UtcNow : DateTime.Now).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss");
    }

    /// <summary>Printing and randomness.</summary>
    public static class GD
    {
        private static Random _rng = new();

        public static void Print(params object[] what) => Console.Out.WriteLine(string.Concat(what ?? Array.Empty<object>()));
        public static void Print(string what) => Console.Out.WriteLine(what);
        public static void PrintRich(params object[] what) => Print(what);
        public static void PrintS(params object[] what) => Console.Out.WriteLine(string.Join(" ", what ?? Array.Empty<object>()));
        public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what ?? Array.Empty<object>()));
        public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
        public static void PushError(params object[] what) => PushError(string.Concat(what ?? Array.Empty<object>()));
        public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
        public static void PushWarning(params object[] what) => PushWarning(string.Concat(what ?? Array.Empty<object>()));

        public static void Seed(ulong seed) => _rng = new Random(unchecked((int)seed ^ (int)(seed >> 32)));
        public static void Randomize() => _rng = new Random();
        public static float Randf() => (float)_rng.NextDouble();
        public static uint Randi() => (uint)_rng.NextInt64(0, 1L << 32);
        public static double RandRange(double from, double to) => from + _rng.NextDouble() * (to - from);
        public static int RandRange(int from, int to) => _rng.Next(Math.Min(from, to), Math.Max(from, to) + 1);
        public static float Randfn(float mean, float deviation)
        {
            double u1 = 1.0 - _rng.NextDouble(), u2 = _rng.NextDouble();
            return mean + deviation * (float)(Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
        }
    }
}

namespace Godot.Collections
{
    /// <summary>A typed engine array; here a plain list.</summary>
    public sealed class Array<T> : IList<T>, IReadOnlyList<T>
    {
        private readonly List<T> _items;
        public Array() { _items = new List<T>(); }
        public Array(IEnumerable<T> items) { _items = new List<T>(items); }
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public int IndexOf(T item) => _items.IndexOf(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public bool IsEmpty() => _items.Count == 0;
        public override string ToString() => "[" + string.Join(", ", _items) + "]";
    }
}
