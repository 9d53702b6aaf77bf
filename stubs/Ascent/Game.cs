/*
 * STAND-IN for the game's host side (the real game runs on the Godot engine and is not rebuilt
 * here). Boot does what the engine would: it routes GD.Print to standard output, since GodotSharp's
 * own GD.Print calls into an engine that is not there, and registers the game data the mod looks
 * up. LoadMod loads a mod the way the game does: its assembly, then its Decs XML, whose decs are
 * registered and given PostLoad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Ascent.Entities;
using Dec;
using Godot;
using HarmonyLib;

namespace Ascent
{
    /// <summary>The game's start-up and mod loading.</summary>
    public static class Game
    {
        private static bool _booted;

        /// <summary>Routes GD.Print to the console and registers the game's data; once per process.</summary>
        public static void Boot()
        {
            if (_booted) return;
            _booted = true;
            new Harmony("ascent.console").Patch(AccessTools.Method(typeof(GD), nameof(GD.Print), new[] { typeof(string) }),
                new HarmonyMethod(typeof(Game), nameof(PrintToConsole)));
            Database<BedDec>.Register(new BedDec { DecName = "SleepingSpot", RestQuality = 0.8f });
        }

        private static bool PrintToConsole(string what)
        {
            Console.WriteLine(what);
            return false;
        }

        /// <summary>Loads the mod assembly at <paramref name="assemblyPath"/> and its Decs folder beside it.</summary>
        public static List<Dec.Dec> LoadMod(string assemblyPath)
        {
            Assembly.LoadFrom(assemblyPath);
            string decs = Path.Combine(Path.GetDirectoryName(assemblyPath) ?? "", "Decs");
            return Parser.LoadFiles(Directory.GetFiles(decs, "*.xml"), m => Console.WriteLine("[Ascent] " + m));
        }
    }
}
