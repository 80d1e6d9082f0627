// Stand-in for the Godot engine API (no renderer): the vector structs Vector2, Vector2I,
// Vector3 and Vector3I with real arithmetic (dot, cross, length, rotate about an axis,
// move toward, lerp, distances) and Godot's printed form "(x, y, z)".
using System;
using System.Globalization;

namespace Godot
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;

        public Vector2(float x, float y) { X = x; Y = y; }

        public static Vector2 Zero => new(0f, 0f);

        public float Length() => MathF.Sqrt(X * X + Y * Y);
        public Vector2 Normalized() { var l = Length(); return l == 0f ? this : new Vector2(X / l, Y / l); }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

        public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
    }

    public struct Vector2I : IEquatable<Vector2I>
    {
        public int X;
        public int Y;

        public Vector2I(int x, int y) { X = x; Y = y; }

        public bool Equals(Vector2I other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2I v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => $"({X}, {Y})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static Vector3 Zero => new(0f, 0f, 0f);
        public static Vector3 One => new(1f, 1f, 1f);
        public static Vector3 Up => new(0f, 1f, 0f);
        public static Vector3 Right => new(1f, 0f, 0f);
        /// <summary>Godot's forward is -Z.</summary>
        public static Vector3 Forward => new(0f, 0f, -1f);
        public static Vector3 Back => new(0f, 0f, 1f);

        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public float LengthSquared() => X * X + Y * Y + Z * Z;
        public float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
        public Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
        public float DistanceTo(Vector3 to) => (to - this).Length();
        public float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
        public Vector3 Normalized() { var l = Length(); return l == 0f ? this : new Vector3(X / l, Y / l, Z / l); }
        public Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
        /// <summary>Rotated about a normalized axis by an angle in radians (right-handed).</summary>
        public Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
        public Vector3 MoveToward(Vector3 to, float delta)
        {
            var d = to - this; var l = d.Length();
            return l <= delta || l < Mathf.Epsilon ? to : this + d / l * delta;
        }
        public bool IsEqualApprox(Vector3 other) =>
            Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);

        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }

    public struct Vector3I : IEquatable<Vector3I>
    {
        public int X;
        public int Y;
        public int Z;

        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }

        public static Vector3I operator +(Vector3I a, Vector3I b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static bool operator ==(Vector3I a, Vector3I b) => a.Equals(b);
        public static bool operator !=(Vector3I a, Vector3I b) => !a.Equals(b);

        public bool Equals(Vector3I other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3I v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
