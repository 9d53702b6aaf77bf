/*
 * Job 1, the start through the mod's Dec, and job 11, which Harmony the patches go through.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using AshAITweaks;
using AshAITweaks.Native;
using HarmonyLib;
using RenriMex.NativeKit;
using Xunit;

namespace AITweaks.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The AppDomain key of the applied mark, kept and restored around the older-copy test.
        /// </summary>
        private const string AppliedKey = "renrimex.aitweaks.applied";

        [Fact]
        public void LoadingTheModThroughItsDecInstallsEveryPatchOnceAndALaterRouteStandsDown()
        {
            // Session loaded the mod only through its Dec file, so a Bootstrap dec and the install
            // lines logged since the session began show that route ran. Each of the seven patched
            // methods must be named.
            Assert.Contains(Session.ModDecs, d => d is Bootstrap);
            string started = Session.LogSince(Session.LogAtStart);
            foreach (string on in new[] { "Inventory.TryEquipWeapon", "DecisionNode_Sleep.TryGetTaskFor", "ToilSleepOnBed.DoWork",
                         "DecisionNode_SubTree.TryGetTaskFor", "TaskWorker_Sleep.TryGetTaskFor", "Task.Record",
                         "DecisionNode_FightNearbyEnemies.TryGetTaskFor" })
                Assert.Contains("installed on " + on, started);
            Assert.Contains("initialised through the game mod loader (patches through the loader's Harmony copy).", started);

            long mark = Session.Mark();
            AITweaksMod.ApplyAll("test route");
            AITweaksMod.ApplyAll("game mod loader");
            // Two calls give one line: the call naming the other route stands down, and the call
            // naming the route already used logs nothing. Trim drops a trailing carriage return,
            // and the single postfix shows that no method was patched twice.
            string said = Assert.Single(Session.LogSince(mark).Split('\n', StringSplitOptions.RemoveEmptyEntries));
            Assert.EndsWith("already applied through the game mod loader; the copy loaded through the test route stands down.", said.Trim());
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Ascent.AI.DecisionNode_SubTree), "TryGetTaskFor")).Postfixes);
        }

        [Fact]
        public void AnOlderCopyInTheProcessMakesANewStartStandDown()
        {
            object applied = AppDomain.CurrentDomain.GetData(AppliedKey);
            long mark = Session.Mark();
            // A dynamic assembly named AshAITweaks puts a second assembly of the mod's name in the
            // process, and the applied key is cleared for the new start. Built with Run rather
            // than RunAndCollect, the assembly stays loaded for the rest of the process.
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("AshAITweaks"), AssemblyBuilderAccess.Run);
            AppDomain.CurrentDomain.SetData(AppliedKey, null);
            try
            {
                AITweaksMod.ApplyAll("newer copy");
                Assert.Equal("older copy", AppDomain.CurrentDomain.GetData(AppliedKey));
            }
            finally { AppDomain.CurrentDomain.SetData(AppliedKey, applied); }
            Assert.Contains("an older copy of AI Tweaks (AshAITweaks", Session.LogSince(mark));
            Assert.DoesNotContain("initialised", Session.LogSince(mark));
        }

        public static class Sample
        {
            /// <summary>
            /// NoInlining keeps each call a real call, so a Harmony detour takes effect where the
            /// test calls it.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)] public static int One() => 1;
            [MethodImpl(MethodImplOptions.NoInlining)] public static int Two() => 2;
        }

        public static class AddTen
        {
            /// <summary>
            /// A Harmony postfix: __result is the return value, so once patched One gives 11 and
            /// Two gives 12.
            /// </summary>
            public static void Postfix(ref int __result) => __result += 10;
        }

        [Fact]
        public void PatchesGoThroughTheLoadersHarmonyCopyWhileItRunsElseThroughTheLocalOne()
        {
            MethodInfo one = AccessTools.Method(typeof(Sample), nameof(Sample.One)), two = AccessTools.Method(typeof(Sample), nameof(Sample.Two));
            // While the loader runs, LoaderCopy.TryCreate is expected to give a Harmony with the
            // id test.loader to patch through. After Stop clears the loader's Harmony key it gives
            // null, and the local instance is used.
            AITweaksMod.Install(new Harmony("test.local"), LoaderCopy.TryCreate("test.loader"), "test", "with the loader", one, typeof(AddTen));
            Session.Loader.Stop();
            try
            {
                Assert.Null(LoaderCopy.TryCreate("test.loader"));
                AITweaksMod.Install(new Harmony("test.local"), LoaderCopy.TryCreate("test.loader"), "test", "without", two, typeof(AddTen));
            }
            finally { Session.Loader.Start(); }
            // The loader publishes the assembly of the same Harmony type the test uses, so
            // GetPatchInfo sees both owners.
            Assert.Equal(new[] { "test.loader" }, Harmony.GetPatchInfo(one).Owners);
            Assert.Equal(new[] { "test.local" }, Harmony.GetPatchInfo(two).Owners);
            Assert.Equal(11, Sample.One());
            Assert.Equal(12, Sample.Two());
        }
    }
}
