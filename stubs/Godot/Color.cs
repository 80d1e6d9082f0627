// Stand-in for the Godot engine API (no renderer): Color (float RGBA, lerp, blend, 8-bit
// conversion, HTML hex) and the named Colors the code and the game use.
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
        /// <summary>From an HTML hex code: "#rgb", "#rgba", "#rrggbb" or "#rrggbbaa".</summary>
        public Color(string code) { this = FromHtml(code); }

        public int R8 { get => To8(R); set => R = value / 255f; }
        public int G8 { get => To8(G); set => G = value / 255f; }
        public int B8 { get => To8(B); set => B = value / 255f; }
        public int A8 { get => To8(A); set => A = value / 255f; }
        /// <summary>Perceived brightness (Rec. 709 weights).</summary>
        public float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

        private static int To8(float v) => (int)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);

        public static Color Color8(byte r8, byte g8, byte b8, byte a8 = 255) => new(r8 / 255f, g8 / 255f, b8 / 255f, a8 / 255f);

        public static Color FromHtml(string rgba)
        {
            var s = (rgba ?? "").TrimStart('#');
            if (s.Length == 3 || s.Length == 4)
            {
                var e = "";
                foreach (var ch in s) e += new string(ch, 2);
                s = e;
            }
            if (s.Length != 6 && s.Length != 8) throw new ArgumentException("Invalid HTML color code: " + rgba, nameof(rgba));
            byte P(int i) => byte.Parse(s.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color8(P(0), P(2), P(4), s.Length == 8 ? P(6) : (byte)255);
        }

        public string ToHtml(bool includeAlpha = true) =>
            $"{R8:x2}{G8:x2}{B8:x2}" + (includeAlpha ? $"{A8:x2}" : "");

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

        public Color Inverted() => new(1f - R, 1f - G, 1f - B, A);
        public Color Lightened(float amount) => new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);
        public Color Darkened(float amount) => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);
        public bool IsEqualApprox(Color c) =>
            Mathf.IsEqualApprox(R, c.R) && Mathf.IsEqualApprox(G, c.G) && Mathf.IsEqualApprox(B, c.B) && Mathf.IsEqualApprox(A, c.A);

        public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
        public static Color operator *(Color c, float s) => new(c.R * s, c.G * s, c.B * s, c.A * s);
        public static Color operator +(Color a, Color b) => new(a.R + b.R, a.G + b.G, a.B + b.B, a.A + b.A);
        public static Color operator -(Color a, Color b) => new(a.R - b.R, a.G - b.G, a.B - b.B, a.A - b.A);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);

        public bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", R, G, B, A);
    }

    /// <summary>Named colours.</summary>
    public static class Colors
    {
        public static Color Transparent => new(1f, 1f, 1f, 0f);
        public static Color Black => new(0f, 0f, 0f);
        public static Color White => new(1f, 1f, 1f);
        public static Color Red => new(1f, 0f, 0f);
        public static Color Green => new(0f, 1f, 0f);
        public static Color Blue => new(0f, 0f, 1f);
        public static Color Yellow => new(1f, 1f, 0f);
        public static Color Cyan => new(0f, 1f, 1f);
        public static Color Magenta => new(1f, 0f, 1f);
        public static Color Orange => Color8(255, 165, 0);
        public static Color Gray => Color8(190, 190, 190);
        public static Color DarkGray => Color8(169, 169, 169);
        public static Color DimGray => Color8(105, 105, 105);
        public static Color LightGray => Color8(211, 211, 211);
        public static Color DarkRed => Color8(139, 0, 0);
        public static Color Crimson => Color8(220, 20, 60);
        public static Color Gold => Color8(255, 215, 0);
        public static Color LimeGreen => Color8(50, 205, 50);
        public static Color SkyBlue => Color8(135, 206, 235);

        private static Color Color8(byte r, byte g, byte b) => Color.Color8(r, g, b);
    }
}
