// Stand-in for the Godot engine API (no renderer): the object core. GodotObject (instance ids,
// free, signals raised by name), StringName,
// Variant (a plain boxed value), the Error enum, Engine and Time (frame counters and clocks that
// SceneTree.Step advances), GD error printing, and Godot.Collections.Array<T>.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Godot
{
    public enum Error
    {
        Ok = 0, Unavailable = 2,
        FileNotFound = 7, FileBadPath = 9, FileNoPermission = 10,
        FileCantWrite = 13,
        FileCorrupt = 16,
        InvalidParameter = 31,
    }

    /// <summary>An interned name. Converts to and from string, and compares with either.</summary>
    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _value;
        public StringName() { _value = ""; }
        public StringName(string name) { _value = name ?? ""; }
        public bool IsEmpty => _value.Length == 0;
        public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
        public static bool operator ==(StringName a, StringName b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(StringName a, StringName b) => !(a == b);
        public static bool operator ==(StringName a, string b) => a is null ? b is null : a._value == b;
        public static bool operator !=(StringName a, string b) => !(a == b);
        public bool Equals(StringName other) => other is not null && other._value == _value;
        public override bool Equals(object obj) => obj is StringName s ? Equals(s) : obj is string str && str == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value;
    }

    /// <summary>A value of any engine type, kept as the boxed .NET value.</summary>
    public readonly struct Variant
    {
        public object Obj { get; }
        public T As<T>() => Obj is T t ? t : Obj == null ? default : (T)Convert.ChangeType(Obj, typeof(T));
        public bool AsBool() => As<bool>();
        public override string ToString() => Obj?.ToString() ?? "<null>";
    }

    /// <summary>The base of every engine object.</summary>
    public class GodotObject : IDisposable
    {
        private static long _nextId = 1000;
        private readonly ulong _id = (ulong)Interlocked.Increment(ref _nextId);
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

        /// <summary>Stand-in hook: the engine names of the signals this class can raise.</summary>
        protected virtual HashSet<string> SignalNames() => new();

        public string GetClass()
        {
            var t = GetType();
            while (t != null && t.Namespace != "Godot") t = t.BaseType;
            return t == typeof(GodotObject) ? "Object" : t?.Name ?? "Object";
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

        /// <summary>Frames processed since the engine started.</summary>
        public static ulong GetProcessFrames() => ProcessFrames;
        /// <summary>Frames drawn since the engine started (each processed frame draws one).</summary>
        public static int GetFramesDrawn() => FramesDrawn;
        public static MainLoop GetMainLoop() => Loop;
    }

    /// <summary>Clocks.</summary>
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>The engine started with the process, not at the first look at the clock.</summary>
        private static readonly long Since = (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;

        /// <summary>Milliseconds since the engine started (real time).</summary>
        public static ulong GetTicksMsec() => (ulong)(Since + Clock.ElapsedMilliseconds);
    }

    /// <summary>Printing and randomness.</summary>
    public static class GD
    {
        public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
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
        public override string ToString() => "[" + string.Join(", ", _items) + "]";
    }
}
