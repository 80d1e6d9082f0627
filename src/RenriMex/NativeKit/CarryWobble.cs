/*
 * The small sway of a carried body while its carrier walks: per carry, how far the carrier has
 * walked drives a step phase, and the sway's strength eases toward the carrier's speed, so it
 * fades in and out as the carrier starts and stops. CarryVisualPatch steps it on the carrier's
 * update and reads it when placing the body; Clear forgets every carry's sway.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace RenriMex.NativeKit;

internal static class CarryWobble
{
    /// <summary>Metres per step, one sway to a side and back per two steps.</summary>
    private const float Stride = 0.7f;
    /// <summary>The carrier speed (m per game second) at which the sway is full.</summary>
    private const float FullAt = 1f;
    /// <summary>How fast the strength eases toward the speed, per game second.</summary>
    private const float Ease = 3f;
    private const float MaxRollDegrees = 4f;
    private const float MaxBob = 0.03f;

    private sealed class State
    {
        public Vector3 Last;
        public bool Seen;
        public float Phase;
        public float Strength;
    }

    private static readonly Dictionary<CarryJob, State> _states = new();

    public static void Clear() => _states.Clear();

    /// <summary>One carrier update: the phase goes on by the distance walked, the strength eases toward the speed.</summary>
    internal static void Step(CarryJob job, Vector3 carrierAt, double delta)
    {
        if (_states.Count > CarryCore.Jobs.Count) Prune();
        if (!_states.TryGetValue(job, out var s)) _states[job] = s = new State();
        if (!s.Seen) { s.Last = carrierAt; s.Seen = true; return; }
        float walked = new Vector2(carrierAt.X - s.Last.X, carrierAt.Z - s.Last.Z).Length();
        s.Last = carrierAt;
        float dt = (float)Math.Max(delta, 1e-3);
        s.Phase = (s.Phase + walked / Stride * Mathf.Pi) % Mathf.Tau;
        float want = Mathf.Clamp(walked / dt / FullAt, 0f, 1f);
        s.Strength += (want - s.Strength) * Mathf.Clamp(dt * Ease, 0f, 1f);
    }

    /// <summary>This frame's roll (radians, about the carrier's forward axis) and drop of the body; zero for a carry not walked yet.</summary>
    internal static (float Roll, float Bob) Sway(CarryJob job)
    {
        if (!_states.TryGetValue(job, out var s)) return (0f, 0f);
        float sin = Mathf.Sin(s.Phase);
        return (Mathf.DegToRad(MaxRollDegrees) * sin * s.Strength, -MaxBob * Mathf.Abs(sin) * s.Strength);
    }

    /// <summary>Drops the sway of carries that are over.</summary>
    private static void Prune()
    {
        var over = new List<CarryJob>();
        foreach (var job in _states.Keys)
        {
            bool live = false;
            for (int i = 0; i < CarryCore.Jobs.Count && !live; i++) live = CarryCore.Jobs[i] == job;
            if (!live) over.Add(job);
        }
        foreach (var job in over) _states.Remove(job);
    }
}
