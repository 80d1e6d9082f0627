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
        public static Vector2 One => new(1f, 1f);
        public static Vector2 Up => new(0f, -1f);
        public static Vector2 Down => new(0f, 1f);
        public static Vector2 Left => new(-1f, 0f);
        public static Vector2 Right => new(1f, 0f);

        public float Length() => MathF.Sqrt(X * X + Y * Y);
        public float LengthSquared() => X * X + Y * Y;
        public float Dot(Vector2 with) => X * with.X + Y * with.Y;
        public float Cross(Vector2 with) => X * with.Y - Y * with.X;
        public float Angle() => MathF.Atan2(Y, X);
        public float DistanceTo(Vector2 to) => (to - this).Length();
        public float DistanceSquaredTo(Vector2 to) => (to - this).LengthSquared();
        public Vector2 Normalized() { var l = Length(); return l == 0f ? this : new Vector2(X / l, Y / l); }
        public Vector2 Abs() => new(Math.Abs(X), Math.Abs(Y));
        public Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
        public Vector2 Round() => new(MathF.Round(X), MathF.Round(Y));
        public Vector2 Lerp(Vector2 to, float weight) => this + (to - this) * weight;
        public Vector2 Rotated(float angle)
        {
            float s = MathF.Sin(angle), c = MathF.Cos(angle);
            return new Vector2(X * c - Y * s, X * s + Y * c);
        }
        public Vector2 MoveToward(Vector2 to, float delta)
        {
            var d = to - this; var l = d.Length();
            return l <= delta || l < Mathf.Epsilon ? to : this + d / l * delta;
        }
        public bool IsEqualApprox(Vector2 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
        public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
        public static Vector2 operator *(float s, Vector2 v) => new(v.X * s, v.Y * s);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
        public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
        public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
        public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);

        public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
        public string ToString(string format) => "(" + X.ToString(format, CultureInfo.InvariantCulture) + ", " + Y.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector2I : IEquatable<Vector2I>
    {
        public int X;
        public int Y;

        public Vector2I(int x, int y) { X = x; Y = y; }

        public static Vector2I Zero => new(0, 0);
        public static Vector2I One => new(1, 1);

        public float Length() => MathF.Sqrt(X * X + Y * Y);
        public int LengthSquared() => X * X + Y * Y;
        public Vector2I Abs() => new(Math.Abs(X), Math.Abs(Y));

        public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2I operator -(Vector2I v) => new(-v.X, -v.Y);
        public static Vector2I operator *(Vector2I v, int s) => new(v.X * s, v.Y * s);
        public static Vector2I operator /(Vector2I v, int s) => new(v.X / s, v.Y / s);
        public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
        public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
        public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);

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
        public static Vector3 Down => new(0f, -1f, 0f);
        public static Vector3 Right => new(1f, 0f, 0f);
        public static Vector3 Left => new(-1f, 0f, 0f);
        /// <summary>Godot's forward is -Z.</summary>
        public static Vector3 Forward => new(0f, 0f, -1f);
        public static Vector3 Back => new(0f, 0f, 1f);
        public static Vector3 ModelFront => new(0f, 0f, 1f);

        public float this[int index]
        {
            get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set { switch (index) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public float LengthSquared() => X * X + Y * Y + Z * Z;
        public float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
        public Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
        public float DistanceTo(Vector3 to) => (to - this).Length();
        public float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();
        public Vector3 DirectionTo(Vector3 to) => (to - this).Normalized();
        public Vector3 Normalized() { var l = Length(); return l == 0f ? this : new Vector3(X / l, Y / l, Z / l); }
        public bool IsNormalized() => Math.Abs(LengthSquared() - 1f) < Mathf.Epsilon;
        public Vector3 Abs() => new(Math.Abs(X), Math.Abs(Y), Math.Abs(Z));
        public Vector3 Floor() => new(MathF.Floor(X), MathF.Floor(Y), MathF.Floor(Z));
        public Vector3 Ceil() => new(MathF.Ceiling(X), MathF.Ceiling(Y), MathF.Ceiling(Z));
        public Vector3 Round() => new(MathF.Round(X), MathF.Round(Y), MathF.Round(Z));
        public Vector3 Sign() => new(Math.Sign(X), Math.Sign(Y), Math.Sign(Z));
        public Vector3 Lerp(Vector3 to, float weight) => this + (to - this) * weight;
        public Vector3 LimitLength(float length = 1f) { var l = Length(); return l > 0f && l > length ? this / l * length : this; }
        /// <summary>Rotated about a normalized axis by an angle in radians (right-handed).</summary>
        public Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;
        public Vector3 MoveToward(Vector3 to, float delta)
        {
            var d = to - this; var l = d.Length();
            return l <= delta || l < Mathf.Epsilon ? to : this + d / l * delta;
        }
        public float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));
        public float SignedAngleTo(Vector3 to, Vector3 axis)
        {
            var c = Cross(to);
            float a = MathF.Atan2(c.Length(), Dot(to));
            return c.Dot(axis) < 0f ? -a : a;
        }
        public Vector3 Slide(Vector3 n) => this - n * Dot(n);
        public Vector3 Project(Vector3 onNormal) => onNormal * (Dot(onNormal) / onNormal.LengthSquared());
        public bool IsEqualApprox(Vector3 other) =>
            Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z);
        public bool IsZeroApprox() => Mathf.IsZeroApprox(X) && Mathf.IsZeroApprox(Y) && Mathf.IsZeroApprox(Z);
        public bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3 operator *(float s, Vector3 v) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);
        public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public static implicit operator Vector3(Vector3I v) => new(v.X, v.Y, v.Z);

        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
        public string ToString(string format) =>
            "(" + X.ToString(format, CultureInfo.InvariantCulture) + ", " + Y.ToString(format, CultureInfo.InvariantCulture)
            + ", " + Z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public struct Vector3I : IEquatable<Vector3I>
    {
        public int X;
        public int Y;
        public int Z;

        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }

        public static Vector3I Zero => new(0, 0, 0);
        public static Vector3I One => new(1, 1, 1);
        public static Vector3I Up => new(0, 1, 0);
        public static Vector3I Down => new(0, -1, 0);
        public static Vector3I Right => new(1, 0, 0);
        public static Vector3I Left => new(-1, 0, 0);
        public static Vector3I Forward => new(0, 0, -1);
        public static Vector3I Back => new(0, 0, 1);

        public int this[int index]
        {
            get => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };
            set { switch (index) { case 0: X = value; break; case 1: Y = value; break; case 2: Z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
        public int LengthSquared() => X * X + Y * Y + Z * Z;
        public Vector3I Abs() => new(Math.Abs(X), Math.Abs(Y), Math.Abs(Z));
        public float DistanceTo(Vector3I to) => (to - this).Length();
        public int DistanceSquaredTo(Vector3I to) => (to - this).LengthSquared();

        public static Vector3I operator +(Vector3I a, Vector3I b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3I operator -(Vector3I a, Vector3I b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3I operator -(Vector3I v) => new(-v.X, -v.Y, -v.Z);
        public static Vector3I operator *(Vector3I v, int s) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3I operator *(int s, Vector3I v) => new(v.X * s, v.Y * s, v.Z * s);
        public static Vector3I operator /(Vector3I v, int s) => new(v.X / s, v.Y / s, v.Z / s);
        public static bool operator ==(Vector3I a, Vector3I b) => a.Equals(b);
        public static bool operator !=(Vector3I a, Vector3I b) => !a.Equals(b);
        /// <summary>Truncates each component toward zero, as Godot does.</summary>
        public static explicit operator Vector3I(Vector3 v) => new((int)v.X, (int)v.Y, (int)v.Z);

        public bool Equals(Vector3I other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vector3I v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
