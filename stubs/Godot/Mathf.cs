// Stand-in for the Godot engine API (no renderer): Mathf, the engine's float math helpers
// (clamp, trig, degree/radian and linear-to-decibel conversions).
using System;

namespace Godot
{
    public static class Mathf
    {
        public const float Pi = MathF.PI;
        public const float Tau = MathF.PI * 2f;
        public const float Epsilon = 1e-06f;

        public static float Abs(float s) => Math.Abs(s);
        public static int Sign(float s) => Math.Sign(s);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Sin(float s) => MathF.Sin(s);
        public static float Cos(float s) => MathF.Cos(s);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float DegToRad(float deg) => deg * (MathF.PI / 180f);
        public static float RadToDeg(float rad) => rad * (180f / MathF.PI);
        /// <summary>Linear amplitude to decibels: 20·log10(linear). 1 gives 0 dB, 0.5 about -6 dB.</summary>
        public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
        public static bool IsEqualApprox(float a, float b)
        {
            if (a == b) return true;
            float tolerance = Epsilon * Math.Abs(a);
            if (tolerance < Epsilon) tolerance = Epsilon;
            return Math.Abs(a - b) < tolerance;
        }
    }
}
