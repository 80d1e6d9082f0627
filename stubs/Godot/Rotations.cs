// Stand-in for the Godot engine API (no renderer): rotations and frames with real math:
// Quaternion (shortest arc, axis-angle, Hamilton product, slerp), Basis (3x3 matrix by columns,
// rotation from axis/quaternion/Euler YXZ, inverse, orthonormalize, quaternion out), Transform3D
// (basis + origin, compose, affine inverse), and the box Aabb.
using System;

namespace Godot
{
    /// <summary>
    /// Godot's enum also has Zyx = 5. Here that value can only be passed by cast, and FromEuler's
    /// fallback branch builds that order for it.
    /// </summary>
    public enum EulerOrder { Xyz = 0, Xzy = 1, Yxz = 2, Yzx = 3, Zxy = 4 }

    public struct Quaternion : IEquatable<Quaternion>
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        /// <summary>Rotation about a normalized axis by an angle in radians.</summary>
        public Quaternion(Vector3 axis, float angle)
        {
            // The axis is normalized here, so any nonzero length works. Godot's C# constructor
            // instead throws in debug builds when the axis is not normalized.
            var a = axis.Normalized();
            float s = MathF.Sin(angle * 0.5f);
            X = a.X * s; Y = a.Y * s; Z = a.Z * s; W = MathF.Cos(angle * 0.5f);
        }

        /// <summary>The shortest-arc rotation that turns arcFrom onto arcTo.</summary>
        public Quaternion(Vector3 arcFrom, Vector3 arcTo)
        {
            var f = arcFrom.Normalized();
            var t = arcTo.Normalized();
            float d = f.Dot(t);
            if (d < -1f + 1e-6f)
            {
                // Opposite directions: half a turn about any axis perpendicular to arcFrom.
                var axis = Vector3.Right.Cross(f);
                if (axis.LengthSquared() < 1e-6f) axis = Vector3.Up.Cross(f);
                axis = axis.Normalized();
                X = axis.X; Y = axis.Y; Z = axis.Z; W = 0f;
                return;
            }
            var c = f.Cross(t);
            float s = MathF.Sqrt((1f + d) * 2f);
            X = c.X / s; Y = c.Y / s; Z = c.Z / s; W = s * 0.5f;
        }

        public static Quaternion Identity => new(0f, 0f, 0f, 1f);

        public float Length() => MathF.Sqrt(LengthSquared());
        public float LengthSquared() => X * X + Y * Y + Z * Z + W * W;
        public float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;
        public Quaternion Normalized() { var l = Length(); return l == 0f ? this : new Quaternion(X / l, Y / l, Z / l, W / l); }
        /// <summary>The conjugate, which undoes a normalized rotation.</summary>
        public Quaternion Inverse() => new(-X, -Y, -Z, W);

        /// <summary>
        /// Neither quaternion is checked here, while Godot's C# Slerp throws in debug builds when
        /// either one is not normalized.
        /// </summary>
        public Quaternion Slerp(Quaternion to, float weight)
        {
            float cos = Dot(to);
            var end = to;
            if (cos < 0f) { cos = -cos; end = new Quaternion(-to.X, -to.Y, -to.Z, -to.W); }
            float s0, s1;
            if (1f - cos > 1e-6f)
            {
                float omega = MathF.Acos(cos), sin = MathF.Sin(omega);
                s0 = MathF.Sin((1f - weight) * omega) / sin;
                s1 = MathF.Sin(weight * omega) / sin;
            }
            else { s0 = 1f - weight; s1 = weight; }
            return new Quaternion(s0 * X + s1 * end.X, s0 * Y + s1 * end.Y, s0 * Z + s1 * end.Z, s0 * W + s1 * end.W);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z,
            a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X,
            a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

        public bool Equals(Quaternion o) => X == o.X && Y == o.Y && Z == o.Z && W == o.W;
        public override bool Equals(object obj) => obj is Quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", X, Y, Z, W);
    }

    /// <summary>A 3x3 matrix kept as rows; X, Y and Z are its columns (the frame's axes).</summary>
    public struct Basis : IEquatable<Basis>
    {
        public Vector3 Row0;
        public Vector3 Row1;
        public Vector3 Row2;

        public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
        {
            Row0 = new Vector3(column0.X, column1.X, column2.X);
            Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
            Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
        }

        /// <summary>Rotation about a normalized axis by an angle in radians (right-handed).</summary>
        public Basis(Vector3 axis, float angle)
        {
            var a = axis.Normalized();
            float c = MathF.Cos(angle), s = MathF.Sin(angle), t = 1f - c;
            Row0 = new Vector3(t * a.X * a.X + c, t * a.X * a.Y - s * a.Z, t * a.X * a.Z + s * a.Y);
            Row1 = new Vector3(t * a.X * a.Y + s * a.Z, t * a.Y * a.Y + c, t * a.Y * a.Z - s * a.X);
            Row2 = new Vector3(t * a.X * a.Z - s * a.Y, t * a.Y * a.Z + s * a.X, t * a.Z * a.Z + c);
        }

        public Basis(Quaternion q)
        {
            float d = q.LengthSquared();
            float s = d == 0f ? 0f : 2f / d;
            float xs = q.X * s, ys = q.Y * s, zs = q.Z * s;
            float wx = q.W * xs, wy = q.W * ys, wz = q.W * zs;
            float xx = q.X * xs, xy = q.X * ys, xz = q.X * zs;
            float yy = q.Y * ys, yz = q.Y * zs, zz = q.Z * zs;
            Row0 = new Vector3(1f - (yy + zz), xy - wz, xz + wy);
            Row1 = new Vector3(xy + wz, 1f - (xx + zz), yz - wx);
            Row2 = new Vector3(xz - wy, yz + wx, 1f - (xx + yy));
        }

        public static Basis Identity => new(Vector3.Right, Vector3.Up, Vector3.Back);

        public Vector3 X { get => Column0; set => Column0 = value; }
        public Vector3 Y { get => Column1; set => Column1 = value; }
        public Vector3 Z { get => Column2; set => Column2 = value; }
        public Vector3 Column0 { get => new(Row0.X, Row1.X, Row2.X); set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; } }
        public Vector3 Column1 { get => new(Row0.Y, Row1.Y, Row2.Y); set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; } }
        public Vector3 Column2 { get => new(Row0.Z, Row1.Z, Row2.Z); set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; } }

        /// <summary>The length of each axis, negative overall when the basis mirrors.</summary>
        public Vector3 Scale
        {
            get
            {
                float sign = Determinant() < 0f ? -1f : 1f;
                return new Vector3(Column0.Length(), Column1.Length(), Column2.Length()) * sign;
            }
        }

        public float Determinant() =>
            Row0.X * (Row1.Y * Row2.Z - Row1.Z * Row2.Y)
            - Row0.Y * (Row1.X * Row2.Z - Row1.Z * Row2.X)
            + Row0.Z * (Row1.X * Row2.Y - Row1.Y * Row2.X);

        public Basis Inverse()
        {
            float det = Determinant();
            if (det == 0f) throw new InvalidOperationException("Basis is singular: it has no inverse.");
            float i = 1f / det;
            var r = new Basis();
            r.Row0 = new Vector3((Row1.Y * Row2.Z - Row1.Z * Row2.Y) * i, (Row0.Z * Row2.Y - Row0.Y * Row2.Z) * i, (Row0.Y * Row1.Z - Row0.Z * Row1.Y) * i);
            r.Row1 = new Vector3((Row1.Z * Row2.X - Row1.X * Row2.Z) * i, (Row0.X * Row2.Z - Row0.Z * Row2.X) * i, (Row0.Z * Row1.X - Row0.X * Row1.Z) * i);
            r.Row2 = new Vector3((Row1.X * Row2.Y - Row1.Y * Row2.X) * i, (Row0.Y * Row2.X - Row0.X * Row2.Y) * i, (Row0.X * Row1.Y - Row0.Y * Row1.X) * i);
            return r;
        }

        /// <summary>Gram-Schmidt on the columns, X first.</summary>
        public Basis Orthonormalized()
        {
            var x = Column0.Normalized();
            var y = (Column1 - x * x.Dot(Column1)).Normalized();
            var z = (Column2 - x * x.Dot(Column2) - y * y.Dot(Column2)).Normalized();
            return new Basis(x, y, z);
        }

        public Basis Scaled(Vector3 scale)
        {
            var r = this;
            r.Row0 *= scale.X; r.Row1 *= scale.Y; r.Row2 *= scale.Z;
            return r;
        }

        public Basis ScaledLocal(Vector3 scale) => this * FromScale(scale);

        public static Basis FromScale(Vector3 scale) =>
            new(new Vector3(scale.X, 0f, 0f), new Vector3(0f, scale.Y, 0f), new Vector3(0f, 0f, scale.Z));

        /// <summary>
        /// The rotation from Euler angles in radians. The order names the matrix product, so YXZ
        /// (Godot's default) is Ry·Rx·Rz: a vector turns about Z first, then X, then Y.
        /// </summary>
        public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
        {
            var rx = new Basis(Vector3.Right, euler.X);
            var ry = new Basis(Vector3.Up, euler.Y);
            var rz = new Basis(Vector3.Back, euler.Z);
            return order switch
            {
                EulerOrder.Xyz => rx * ry * rz,
                EulerOrder.Xzy => rx * rz * ry,
                EulerOrder.Yxz => ry * rx * rz,
                EulerOrder.Yzx => ry * rz * rx,
                EulerOrder.Zxy => rz * rx * ry,
                _ => rz * ry * rx,
            };
        }

        /// <summary>Euler angles of the rotation part; YXZ order (the one nodes use).</summary>
        public Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
        {
            if (order != EulerOrder.Yxz)
                throw new NotSupportedException("This stand-in decomposes Euler angles in YXZ order only.");
            var m = Orthonormalized();
            if (m.Determinant() < 0f) m = m.Scaled(-Vector3.One);
            float m12 = m.Row1.Z;
            if (m12 < 0.9999999f && m12 > -0.9999999f)
                return new Vector3(MathF.Asin(-m12), MathF.Atan2(m.Row0.Z, m.Row2.Z), MathF.Atan2(m.Row1.X, m.Row1.Y));
            float x = m12 <= -0.9999999f ? MathF.PI * 0.5f : -MathF.PI * 0.5f;
            return new Vector3(x, MathF.Atan2(-m.Row2.X, m.Row0.X), 0f);
        }

        /// <summary>The rotation of a basis that holds no scale.</summary>
        public Quaternion GetQuaternion()
        {
            float trace = Row0.X + Row1.Y + Row2.Z;
            float x, y, z, w;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                w = 0.25f * s; x = (Row2.Y - Row1.Z) / s; y = (Row0.Z - Row2.X) / s; z = (Row1.X - Row0.Y) / s;
            }
            else if (Row0.X > Row1.Y && Row0.X > Row2.Z)
            {
                float s = MathF.Sqrt(1f + Row0.X - Row1.Y - Row2.Z) * 2f;
                w = (Row2.Y - Row1.Z) / s; x = 0.25f * s; y = (Row0.Y + Row1.X) / s; z = (Row0.Z + Row2.X) / s;
            }
            else if (Row1.Y > Row2.Z)
            {
                float s = MathF.Sqrt(1f + Row1.Y - Row0.X - Row2.Z) * 2f;
                w = (Row0.Z - Row2.X) / s; x = (Row0.Y + Row1.X) / s; y = 0.25f * s; z = (Row1.Z + Row2.Y) / s;
            }
            else
            {
                float s = MathF.Sqrt(1f + Row2.Z - Row0.X - Row1.Y) * 2f;
                w = (Row1.X - Row0.Y) / s; x = (Row0.Z + Row2.X) / s; y = (Row1.Z + Row2.Y) / s; z = 0.25f * s;
            }
            return new Quaternion(x, y, z, w).Normalized();
        }

        /// <summary>The rotation with scale removed (and a mirror flipped out).</summary>
        public Quaternion GetRotationQuaternion()
        {
            var m = Orthonormalized();
            if (m.Determinant() < 0f) m = m.Scaled(-Vector3.One);
            return m.GetQuaternion();
        }

        public static Basis operator *(Basis a, Basis b)
        {
            var bt0 = b.Column0; var bt1 = b.Column1; var bt2 = b.Column2;
            var r = new Basis();
            r.Row0 = new Vector3(a.Row0.Dot(bt0), a.Row0.Dot(bt1), a.Row0.Dot(bt2));
            r.Row1 = new Vector3(a.Row1.Dot(bt0), a.Row1.Dot(bt1), a.Row1.Dot(bt2));
            r.Row2 = new Vector3(a.Row2.Dot(bt0), a.Row2.Dot(bt1), a.Row2.Dot(bt2));
            return r;
        }

        public static Vector3 operator *(Basis b, Vector3 v) => new(b.Row0.Dot(v), b.Row1.Dot(v), b.Row2.Dot(v));
        public static bool operator ==(Basis a, Basis b) => a.Equals(b);
        public static bool operator !=(Basis a, Basis b) => !a.Equals(b);

        public bool Equals(Basis o) => Row0 == o.Row0 && Row1 == o.Row1 && Row2 == o.Row2;
        public override bool Equals(object obj) => obj is Basis b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);
        public override string ToString() => $"[X: {X}, Y: {Y}, Z: {Z}]";
    }

    public struct Transform3D : IEquatable<Transform3D>
    {
        public Basis Basis;
        public Vector3 Origin;

        public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }

        public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

        /// <summary>The inverse of any invertible transform (scale and shear included).</summary>
        public Transform3D AffineInverse()
        {
            var inv = Basis.Inverse();
            return new Transform3D(inv, inv * -Origin);
        }

        public Transform3D InterpolateWith(Transform3D to, float weight)
        {
            var s = Basis.Scale.Lerp(to.Basis.Scale, weight);
            var q = Basis.GetRotationQuaternion().Slerp(to.Basis.GetRotationQuaternion(), weight);
            return new Transform3D(new Basis(q).ScaledLocal(s), Origin.Lerp(to.Origin, weight));
        }

        public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a.Basis * b.Origin + a.Origin);
        public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;

        public bool Equals(Transform3D o) => Basis == o.Basis && Origin == o.Origin;
        public override bool Equals(object obj) => obj is Transform3D t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(Basis, Origin);
        public override string ToString() => $"[X: {Basis.X}, Y: {Basis.Y}, Z: {Basis.Z}, O: {Origin}]";
    }

    /// <summary>An axis-aligned box: a corner and a size.</summary>
    public struct Aabb : IEquatable<Aabb>
    {
        /// <summary>
        /// Only the two fields and equality exist here; Godot's Aabb also offers members such as
        /// End, GetCenter, Intersects and Merge.
        /// </summary>
        public Vector3 Position;
        public Vector3 Size;

        public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }

        public bool Equals(Aabb o) => Position == o.Position && Size == o.Size;
        public override bool Equals(object obj) => obj is Aabb a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(Position, Size);
        public override string ToString() => $"[P: {Position}, S: {Size}]";
    }
}
