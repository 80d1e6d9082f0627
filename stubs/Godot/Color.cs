// Stand-in for the Godot engine API (no renderer): Color (float RGBA, lerp, blend, 8-bit
// conversion) and the named Colors the code and the game use.
using System;
using System.Globalization;

namespace Godot
{
    public struct Color : IEquatable<Color>
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        /// <summary>The same colour with another alpha.</summary>
        public Color(Color c, float a) { R = c.R; G = c.G; B = c.B; A = a; }

        public int R8 { get => To8(R); set => R = value / 255f; }
        public int G8 { get => To8(G); set => G = value / 255f; }
        public int B8 { get => To8(B); set => B = value / 255f; }
        public int A8 { get => To8(A); set => A = value / 255f; }

        private static int To8(float v) => (int)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);

        public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

        public Color Lerp(Color to, float weight) =>
            new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

        /// <summary>over drawn on top of this colour, by over's alpha.</summary>
        public Color Blend(Color over)
        {
            float sa = 1f - over.A;
            float a = A * sa + over.A;
            if (a == 0f) return new Color(0f, 0f, 0f, 0f);
            return new Color((R * A * sa + over.R * over.A) / a, (G * A * sa + over.G * over.A) / a,
                (B * A * sa + over.B * over.A) / a, a);
        }

        public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);

        public bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", R, G, B, A);
    }

    /// <summary>Named colours.</summary>
    public static class Colors
    {
        /// <summary>
        /// Only three of the many named colours in Godot's Colors class exist in this stub; each
        /// one has Godot's value with alpha 1.
        /// </summary>
        public static Color White => new(1f, 1f, 1f);
        public static Color Red => new(1f, 0f, 0f);
        public static Color Yellow => new(1f, 1f, 0f);
    }
}
