// Stand-in for the Godot engine API (no renderer): Mathf, the engine's float math helpers
// (clamp, trig, degree/radian and linear/decibel conversions, lerp, move toward).
using System;

namespace Godot
{
    public static class Mathf
    {
        public const float Pi = MathF.PI;
        public const float Tau = MathF.PI * 2f;
        public const float Epsilon = 1e-06f;
        public const float Inf = float.PositiveInfinity;
        public const float NaN = float.NaN;

        public static float Abs(float s) => Math.Abs(s);
        public static double Abs(double s) => Math.Abs(s);
        public static int Abs(int s) => Math.Abs(s);
        public static int Sign(float s) => Math.Sign(s);
        public static int Sign(double s) => Math.Sign(s);
        public static int Sign(int s) => Math.Sign(s);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static double Min(double a, double b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static double Max(double a, double b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Sin(float s) => MathF.Sin(s);
        public static double Sin(double s) => Math.Sin(s);
        public static float Cos(float s) => MathF.Cos(s);
        public static double Cos(double s) => Math.Cos(s);
        public static float Tan(float s) => MathF.Tan(s);
        public static float Asin(float s) => MathF.Asin(s);
        public static float Acos(float s) => MathF.Acos(s);
        public static float Atan(float s) => MathF.Atan(s);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static double Atan2(double y, double x) => Math.Atan2(y, x);
        public static float Sqrt(float s) => MathF.Sqrt(s);
        public static double Sqrt(double s) => Math.Sqrt(s);
        public static float Pow(float x, float y) => MathF.Pow(x, y);
        public static float Exp(float s) => MathF.Exp(s);
        public static float Log(float s) => MathF.Log(s);
        public static float Floor(float s) => MathF.Floor(s);
        public static float Ceil(float s) => MathF.Ceiling(s);
        public static float Round(float s) => MathF.Round(s);
        public static int FloorToInt(float s) => (int)MathF.Floor(s);
        public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
        public static int RoundToInt(float s) => (int)MathF.Round(s);
        public static float PosMod(float a, float b) { var c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static int PosMod(int a, int b) { var c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static float DegToRad(float deg) => deg * (MathF.PI / 180f);
        public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
        public static float RadToDeg(float rad) => rad * (180f / MathF.PI);
        public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);
        /// <summary>Linear amplitude to decibels: 20·log10(linear). 1 gives 0 dB, 0.5 about -6 dB.</summary>
        public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
        public static float DbToLinear(float db) => MathF.Exp(db * 0.11512925464970228420089957273422f);
        public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
        public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;
        public static float InverseLerp(float from, float to, float weight) => (weight - from) / (to - from);
        public static float LerpAngle(float from, float to, float weight)
        {
            float diff = (to - from) % Tau;
            float dist = (2f * diff) % Tau - diff;
            return from + dist * weight;
        }
        public static float MoveToward(float from, float to, float delta) =>
            Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;
        public static float Wrap(float value, float min, float max)
        {
            float range = max - min;
            return range == 0f ? min : min + PosMod(value - min, range);
        }
        public static bool IsEqualApprox(float a, float b)
        {
            if (a == b) return true;
            float tolerance = Epsilon * Math.Abs(a);
            if (tolerance < Epsilon) tolerance = Epsilon;
            return Math.Abs(a - b) < tolerance;
        }
        public static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;
        public static bool IsNaN(float s) => float.IsNaN(s);
        public static bool IsInf(float s) => float.IsInfinity(s);
        public static bool IsFinite(float s) => float.IsFinite(s);
        public static float Snapped(float s, float step) => step != 0f ? MathF.Floor(s / step + 0.5f) * step : s;
        public static float SmoothStep(float from, float to, float s)
        {
            if (IsEqualApprox(from, to)) return from;
            float x = Clamp((s - from) / (to - from), 0f, 1f);
            return x * x * (3f - 2f * x);
        }
    }
}
