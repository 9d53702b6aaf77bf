/*
 * STAND-IN for the game's engine helpers: integer boxes in map space and the conversion between
 * world positions and map tiles (one tile a metre).
 */
using Godot;

namespace Ascent.Engine
{
    /// <summary>An axis-aligned box of map tiles, from Position over Size.</summary>
    public readonly struct AabbI
    {
        public AabbI(Vector3I position, Vector3I size)
        {
            Position = position;
            Size = size;
        }

        public Vector3I Position { get; }
        public Vector3I Size { get; }

        /// <summary>The box grown by <paramref name="by"/> tiles on every side.</summary>
        public AabbI Grow(int by) => new(Position - Vector3I.One * by, Size + Vector3I.One * (2 * by));

        public bool HasPoint(Vector3I p) =>
            p.X >= Position.X && p.Y >= Position.Y && p.Z >= Position.Z
            && p.X < Position.X + Size.X && p.Y < Position.Y + Size.Y && p.Z < Position.Z + Size.Z;
    }

    public static class VectorExtensions
    {
        public static Vector3I ToMapSpace(this Vector3 world) =>
            new(Mathf.RoundToInt(world.X), Mathf.RoundToInt(world.Y), Mathf.RoundToInt(world.Z));

        public static Vector3 ToWorldSpace(Vector3I tile) => new(tile.X, tile.Y, tile.Z);
    }
}
