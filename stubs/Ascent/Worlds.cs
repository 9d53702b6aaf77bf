/*
 * STAND-IN for the game's world: the active world with its home and active maps, faction
 * relations, the current expedition and the clock.
 */
using System.Collections.Generic;
using Ascent.Entities;
using Ascent.Maps;

namespace Ascent.Worlds
{
    public class World
    {
        public static World Active { get; set; }

        public Map HomeMap { get; set; }
        public Map ActiveMap { get; set; }
        public FactionManager FactionManager { get; } = new();
        public ExpeditionManager ExpeditionManager { get; } = new();
        public WorldClock Time { get; } = new();
    }

    public class FactionManager
    {
        private readonly HashSet<(FactionDec, FactionDec)> _hostile = new();

        public void DeclareHostile(FactionDec a, FactionDec b)
        {
            _hostile.Add((a, b));
            _hostile.Add((b, a));
        }

        public bool IsRelationshipHostile(FactionDec a, FactionDec b) => _hostile.Contains((a, b));
    }

    public class ExpeditionManager
    {
        public Expedition Current { get; set; }
    }

    public class Expedition
    {
        public Expedition(Map expeditionMap) => Destination = new ExpeditionDestination { ExpeditionMap = expeditionMap };

        public ExpeditionDestination Destination { get; }
    }

    public class ExpeditionDestination
    {
        public Map ExpeditionMap { get; set; }
    }

    public class WorldClock
    {
        public int CurrentHour { get; set; } = 12;
    }
}
