// Stand-in for the Godot engine API (no renderer, no sound card): audio streams and players.
// AudioStreamOggVorbis reads a real Ogg Vorbis file through NVorbis (length, channels, rate);
// AudioStreamPlayer3D keeps its settings and a playback position that
// SceneTree.Step moves on by the frame's delta, stopping (and raising Finished) at the end of a
// stream that does not loop.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot
{
    public partial class AudioStream : Resource
    {
        /// <summary>Length in seconds; 0 when unknown.</summary>
        public virtual double GetLength() => 0.0;
    }

    public partial class AudioStreamOggVorbis : AudioStream
    {
        private double _length;
        public bool Loop { get; set; }
        public double LoopOffset { get; set; }
        /// <summary>Stand-in: channels and sample rate as read from the file.</summary>
        public int Channels { get; private set; }
        public int MixRate { get; private set; }

        public override double GetLength() => _length;

        /// <summary>Reads an Ogg Vorbis file; null (with an error printed) when it can't be read.</summary>
        public static AudioStreamOggVorbis LoadFromFile(string path)
        {
            if (!ProjectSettings.TryReadAllBytes(path, out var bytes))
            {
                GD.PushError($"Cannot open file '{path}'.");
                return null;
            }
            var s = LoadFromBuffer(bytes);
            if (s != null) s.ResourcePath = path;
            return s;
        }

        public static AudioStreamOggVorbis LoadFromBuffer(byte[] buffer)
        {
            try
            {
                using var reader = new NVorbis.VorbisReader(new MemoryStream(buffer), true);
                return new AudioStreamOggVorbis
                {
                    _length = reader.TotalTime.TotalSeconds,
                    Channels = reader.Channels,
                    MixRate = reader.SampleRate,
                };
            }
            catch (Exception e)
            {
                GD.PushError("Not a readable Ogg Vorbis stream: " + e.Message);
                return null;
            }
        }
    }

    /// <summary>The playback state both players share.</summary>
    internal sealed class PlaybackStandIn
    {
        public bool Playing;
        public bool Paused;
        public double Position;

        /// <summary>Moves on by delta; true when a non-looping stream just reached its end.</summary>
        public bool Advance(AudioStream stream, double delta, float pitch)
        {
            if (!Playing || Paused || stream == null) return false;
            Position += delta * Math.Max(0f, pitch);
            double len = stream.GetLength();
            if (Position < len) return false;
            if (stream is AudioStreamOggVorbis { Loop: true } ogg && len > 0)
            {
                double span = Math.Max(1e-6, len - ogg.LoopOffset);
                Position = ogg.LoopOffset + (Position - len) % span;
                return false;
            }
            Playing = false;
            Position = 0;
            return true;
        }
    }

    public partial class AudioStreamPlayer3D : Node3D
    {
        private readonly PlaybackStandIn _pb = new();
        public event Action Finished;

        public AudioStream Stream { get; set; }
        public float VolumeDb { get; set; }
        public float UnitSize { get; set; } = 10f;
        /// <summary>0 means no limit.</summary>
        public float MaxDistance { get; set; }
        public float PitchScale { get; set; } = 1f;
        public bool Autoplay { get; set; }
        public StringName Bus { get; set; } = "Master";

        public void Play(float fromPosition = 0f)
        {
            if (Stream == null) return;
            _pb.Playing = true; _pb.Paused = false; _pb.Position = fromPosition;
        }

        internal override void OnEnterTreeStandIn() { if (Autoplay && !_pb.Playing) Play(); }
        internal override void AdvanceStandIn(double delta) { if (_pb.Advance(Stream, delta, PitchScale)) Finished?.Invoke(); }

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            if (signal == "finished") { Finished?.Invoke(); return true; }
            return base.RaiseSignal(signal, args);
        }
    }
}
