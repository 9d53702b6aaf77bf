/*
 * The test run's game session: the stand-in game boots once, the RenriMex loader starts, and the
 * mod is loaded through its Dec declaration, as the game does. Each test then builds a fresh world
 * (a home map and an expedition camp) with colonists on it, and reads what the mod logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ascent;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Vector3 = Godot.Vector3;
using Vector3I = Godot.Vector3I;
using RenriMex.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AITweaks.Tests
{
    internal static class Session
    {
        internal static readonly string LogFile = Path.Combine(Path.GetTempPath(), "ashaitweaks.log");
        internal static readonly long LogAtStart = Mark();
        internal static readonly ModLoader Loader = new("renrimex.aitweaks");
        internal static readonly List<Dec.Dec> ModDecs = Start();

        internal static readonly ItemDec Bars = new() { DecName = "trail bar", Edible = new EdibleProps { Preferability = 1f, Nutrition = 0.2f } };
        internal static readonly ItemDec Stew = new() { DecName = "canned stew", Edible = new EdibleProps { Preferability = 2f, Nutrition = 0.4f } };
        internal static readonly FactionDec Raiders = new() { DecName = "Raiders" };

        private static List<Dec.Dec> Start()
        {
            Game.Boot();
            Loader.Start();
            return Game.LoadMod(Path.Combine(AppContext.BaseDirectory, "RenriMex.AITweaks.dll"));
        }

        internal static long Mark() => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

        /// <summary>What the mod logged since <paramref name="mark"/>.</summary>
        internal static string LogSince(long mark)
        {
            using var file = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            file.Seek(mark, SeekOrigin.Begin);
            return new StreamReader(file).ReadToEnd();
        }

        /// <summary>A new active world; returns its expedition camp, which is the active map unless told otherwise.</summary>
        internal static Map NewWorld(bool campActive = true)
        {
            var camp = new Map(new Vector3I(20, 1, 20));
            var home = new Map(new Vector3I(20, 1, 20));
            World.Active = new World { HomeMap = home, ActiveMap = campActive ? camp : home };
            World.Active.ExpeditionManager.Current = new Expedition(camp);
            World.Active.FactionManager.DeclareHostile(FactionDecOf.Player, Raiders);
            return camp;
        }

        internal static Human Colonist(Map map, bool drafted = true, int x = 10, int z = 10, FactionDec faction = null)
        {
            var colonist = new Human(AgentDecOf.Colonist, faction ?? FactionDecOf.Player, "Ash") { IsDrafted = drafted };
            colonist.Spawn(map, new Vector3(x, 0, z), Vector3.Zero, false);
            colonist.ActiveTask = drafted ? new Ascent.AI.TaskCombatIdle(colonist) : null;
            return colonist;
        }

        internal static T Place<T>(T entity, Map map, int x, int z) where T : Entity
        {
            entity.Spawn(map, new Vector3(x, 0, z), Vector3.Zero, false);
            return entity;
        }
    }
}
