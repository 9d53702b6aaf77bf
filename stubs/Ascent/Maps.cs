/*
 * STAND-IN for the game's maps: a box of tiles, the entities spawned on it (kept per tile as
 * well), and its zones.
 */
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Godot;

namespace Ascent.Maps
{
    public class Map
    {
        private readonly Tile[,,] _tiles;
        private readonly List<Entity> _entities = new();

        public Map(Vector3I size)
        {
            Size = size;
            _tiles = new Tile[size.X, size.Y, size.Z];
            for (int x = 0; x < size.X; x++)
                for (int y = 0; y < size.Y; y++)
                    for (int z = 0; z < size.Z; z++)
                        _tiles[x, y, z] = new Tile(new Vector3I(x, y, z));
        }

        public Vector3I Size { get; }
        public ZoneManager ZoneManager { get; } = new();

        public IEnumerable<T> GetSpawnedEntities<T>() => _entities.OfType<T>().ToList();

        public bool PositionInBounds(Vector3I p) =>
            p.X >= 0 && p.Y >= 0 && p.Z >= 0 && p.X < Size.X && p.Y < Size.Y && p.Z < Size.Z;

        public Tile GetTileAt(Vector3I p) => PositionInBounds(p) ? _tiles[p.X, p.Y, p.Z] : null;

        /// <summary>The tiles of the map within <paramref name="extent"/> of <paramref name="center"/> on each axis.</summary>
        public IEnumerable<Tile> GetTilesAround(Vector3I center, Vector3I extent)
        {
            for (int x = -extent.X; x <= extent.X; x++)
                for (int y = -extent.Y; y <= extent.Y; y++)
                    for (int z = -extent.Z; z <= extent.Z; z++)
                        if (GetTileAt(center + new Vector3I(x, y, z)) is Tile tile)
                            yield return tile;
        }

        internal void Add(Entity e)
        {
            _entities.Add(e);
            GetTileAt(e.PositionWorld.ToMapSpace())?.EntitiesOnTile.Add(e);
        }

        internal void Remove(Entity e)
        {
            _entities.Remove(e);
            GetTileAt(e.PositionWorld.ToMapSpace())?.EntitiesOnTile.Remove(e);
        }
    }

    public class Tile
    {
        public Tile(Vector3I coordinates) => Coordinates = coordinates;

        public Vector3I Coordinates { get; }
        public bool IsNavigationObstructed { get; set; }
        public List<Entity> EntitiesOnTile { get; } = new();
    }

    public class ZoneManager
    {
        public List<Zone> Zones { get; } = new();
    }

    public class Zone
    {
        public HashSet<Vector3I> Positions { get; } = new();
    }

    public class GrowZone : Zone { }
}
