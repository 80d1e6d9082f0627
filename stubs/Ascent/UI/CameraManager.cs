// Stand-in for the game's camera control (Ascent.Maps.CameraManager). No renderer: it keeps the
// camera's position, rotation (degrees) and zoom, and an override moves it there at once.
using Godot;

namespace Ascent.Maps
{
    public static class CameraManager
    {
        public static Vector3 Position { get; private set; }
        public static Vector3 Rotation { get; private set; }
        public static float Zoom { get; private set; } = 1f;
        /// <summary>Whether the last override asked for a cut rather than a glide (both land at once here).</summary>
        public static bool LastInstant { get; private set; }

        /// <summary>Moves the camera; a null part keeps its current value.</summary>
        public static void OverridePositionAndRotation(Vector3? position, Vector3? rotation, float? zoom, bool instant = false)
        {
            if (position.HasValue) Position = position.Value;
            if (rotation.HasValue) Rotation = rotation.Value;
            if (zoom.HasValue) Zoom = zoom.Value;
            LastInstant = instant;
        }
    }
}
