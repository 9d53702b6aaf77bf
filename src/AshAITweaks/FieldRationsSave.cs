/*
 * Persists the laid sleeping spots of the current expedition map through the save-data registry,
 * as a semicolon-separated list of x,y,z map coordinates, and restores them on load. Register
 * hooks Save and Load in. Load parses the string and reclaims the spots at once when the
 * expedition map is the active map. Otherwise it parks them in a queue that holds that map weakly.
 * Drain, called with an animal, empties that queue once an animal stands on the queued map. The
 * queue and its map are shared state guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Godot;
using RenriMex.NativeKit;

namespace AshAITweaks
{
    /// <summary>
    /// Keeps the <b>sleeping spots at the fires</b> with the save game.
    ///
    /// Each spot laid on the current expedition map is written as a map coordinate into the save.
    /// On load the coordinates are reclaimed on the expedition map, either at once when it is the
    /// active map, or later when an animal is standing on it.
    /// </summary>
    internal static class FieldRationsSave
    {
        private const string ModId = "renrimex.aitweaks";
        private const string Key = "renrimex.aitweaks.spots";
        /// <summary>
        /// Passed to the registry with the key; Load receives a version argument but reads every
        /// version the same way.
        /// </summary>
        private const int Version = 1;

        // Spots read from a save whose expedition map was not the active map at that moment. They
        // are reclaimed once an animal is standing on that map.
        private static readonly List<Vector3I> _pending = new List<Vector3I>();
        /// <summary>
        /// Held weakly so a leftover queue does not keep a discarded map alive; Drain throws the
        /// queue away once the map has gone.
        /// </summary>
        private static WeakReference<Map> _pendingMap = new WeakReference<Map>(null);

        internal static void Register()
        {
            try
            {
                // If registration throws, the mod runs on without persistence and only logs the
                // reason.
                SaveData.Register(ModId, Key, Version,
                    Save, Load, AITweaksMod.Log);
            }
            catch (Exception ex)
            {
                AITweaksMod.Log("[fieldrations] ⛔ sleeping spots will not be kept with the save: " + ex.Message);
            }
        }

        // Only the spots on the current expedition map are written; without an expedition map
        // nothing is written.
        private static string Save()
        {
            try
            {
                Map map = ExpeditionMap();
                if (map == null) return "";

                // Each spot on this map becomes one integer tile. For example, spots at tiles
                // (3,0,-7) and (4,0,-7) are written as "3,0,-7;4,0,-7", formatted
                // culture-invariant so the locale cannot change the text.
                var placed = FieldRations.LaidSpots()
                    .Where(b => b.Map == map)
                    .Select(b => b.PositionWorld.ToMapSpace())
                    .ToList();
                if (placed.Count == 0) return "";

                return string.Join(";",
                    placed.Select(t => string.Join(",",
                        t.X.ToString(CultureInfo.InvariantCulture),
                        t.Y.ToString(CultureInfo.InvariantCulture),
                        t.Z.ToString(CultureInfo.InvariantCulture))));
            }
            catch (Exception ex)
            {
                AITweaksMod.Log("[fieldrations] ⛔ listing sleeping spots for the save threw: " + ex.Message);
                // An empty string is also what is written when there is nothing to keep, so a
                // failure loses the spots but not the save.
                return "";
            }
        }

        private static void Load(string data, int version, bool existed)
        {
            // Runs before the spot restore and in its own try, so its failure is logged without
            // stopping the spots from loading.
            try { FieldRationsResumePatch.Settle(); }
            catch (Exception ex) { AITweaksMod.Log("[fieldrations] ⛔ settling stand-ready tasks threw: " + ex.Message); }

            try
            {
                lock (_pending)
                {
                    // The queue is cleared on every load, including one with no data, so spots
                    // from an earlier loaded save can never be reclaimed on a newly loaded map.
                    _pending.Clear();
                    _pendingMap = new WeakReference<Map>(null);
                }
                if (!existed || string.IsNullOrEmpty(data)) return;

                var coords = Parse(data);
                Map map = ExpeditionMap();
                // With no valid coordinates, or no current expedition, there is nowhere to place
                // them and the data is dropped.
                if (coords.Count == 0 || map == null) return;

                // When the expedition map is already the active map the spots are reclaimed now;
                // otherwise they wait for the first animal on it.
                if (map == Ascent.Worlds.World.Active?.ActiveMap)
                {
                    foreach (var tile in coords)
                        FieldRations.Reclaim(map, tile);
                    return;
                }
                lock (_pending)
                {
                    _pending.AddRange(coords);
                    // Replaces any earlier queue, so only the most recently loaded save's spots
                    // wait.
                    _pendingMap = new WeakReference<Map>(map);
                }
                AITweaksMod.Log($"[fieldrations] {coords.Count} sleeping spot(s) from the save wait on the expedition map.");
            }
            catch (Exception ex)
            {
                AITweaksMod.Log("[fieldrations] ⛔ reading sleeping spots back threw: " + ex.Message);
            }
        }

        // Cheap: the common case is an empty queue.
        internal static void Drain(Agent a)
        {
            // Most calls leave here, before taking the lock.
            if (_pending.Count == 0) return;
            Vector3I[] drained;
            lock (_pending)
            {
                // A collected map can never host an animal, so its spots are discarded.
                if (!_pendingMap.TryGetTarget(out Map map) || map == null)
                {
                    _pending.Clear();
                    return;
                }
                // An animal on another map, or on none, leaves the queue untouched for a later
                // call.
                if (a?.Map == null || a.Map != map) return;
                drained = _pending.ToArray();
                _pending.Clear();
                _pendingMap = new WeakReference<Map>(null);
            }
            // Reclaiming runs outside the lock on a copied array, after the queue is already
            // cleared, so each queued tile is reclaimed once per load.
            foreach (var tile in drained)
                FieldRations.Reclaim(a.Map, tile);
        }

        /// <summary>
        /// Any missing link in the chain (no world, no expedition, no destination) yields null.
        /// </summary>
        private static Map ExpeditionMap()
            => Ascent.Worlds.World.Active?.ExpeditionManager?.Current?.Destination?.ExpeditionMap;

        // Malformed entries are dropped rather than failing the load.
        private static List<Vector3I> Parse(string data)
        {
            var coords = new List<Vector3I>();
            foreach (var entry in data.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(',');
                if (parts.Length != 3) continue;
                // Example: "3,0,-7;1,2;a,0,0" yields only (3,0,-7); the two-part entry and the
                // non-numeric one are skipped.
                if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)) continue;
                if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y)) continue;
                if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int z)) continue;
                coords.Add(new Vector3I(x, y, z));
            }
            return coords;
        }
    }
}
