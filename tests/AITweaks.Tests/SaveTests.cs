/*
 * Jobs 9 and 10 through the RenriMex loader stand-in: stand-ready tasks read back from a save, and
 * laid sleeping spots kept with the save and reclaimed on load; with malformed data and with no
 * loader.
 */
using System.Collections.Generic;
using AshAITweaks;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Xunit;
using Vector3 = Godot.Vector3;
using Vector3I = Godot.Vector3I;

namespace AITweaks.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// The loader names saved data "mod id/key": here the mod is renrimex.aitweaks and the key
        /// is renrimex.aitweaks.spots.
        /// </summary>
        private const string Slot = "renrimex.aitweaks/renrimex.aitweaks.spots";

        private static Dictionary<string, (string, int)> Saved(string spots) => new() { [Slot] = (spots, 1) };

        /// <summary>The game restoring a saved sleeping spot's bed.</summary>
        private static Bed Restore(Map map, Vector3I at)
        {
            // SleepingSpot must already be registered in the dec database; otherwise Get gives
            // null and the MakeEntity call throws.
            var bed = (Bed)Database<BedDec>.Get("SleepingSpot").MakeEntity();
            bed.Spawn(map, VectorExtensions.ToWorldSpace(at), Vector3.Zero, true);
            return bed;
        }

        [Fact]
        public void StandReadyTasksReadFromASaveStayInterruptibleAwayAndAreSettledBackAtHome()
        {
            // away is drafted on the camp, which is the active map, and home is drafted on the
            // home map. Tasks read back from a save are expected to be interruptible; the one only
            // written is not.
            Human away = Session.Colonist(Session.NewWorld()), home = Session.Colonist(World.Active.HomeMap);
            var written = new TaskCombatIdle(away);
            written.Record(new Recorder(Recorder.Direction.Write));
            away.ActiveTask.Record(new Recorder(Recorder.Direction.Read));
            home.ActiveTask.Record(new Recorder(Recorder.Direction.Read));
            Assert.True(away.ActiveTask.IsInterruptible && home.ActiveTask.IsInterruptible);
            Assert.False(written.IsInterruptible);

            // An empty save still calls each registered load callback, with a SaveLoad that marks
            // the data as not existing. That pass is expected to settle the home task and leave
            // the away one as it was read.
            Session.Loader.Load(new Dictionary<string, (string, int)>());
            Assert.True(away.ActiveTask.IsInterruptible);
            Assert.False(home.ActiveTask.IsInterruptible);
        }

        [Fact]
        public void LaidSpotsAreSavedAndOnLoadTakenUpWhenNobodySleepsOnThemElseWhenTheSleeperRises()
        {
            Human ash = Session.Colonist(Session.NewWorld());
            ash.Needs[NeedDecOf.Sleep] = 0.2f;
            Vector3I at = ((TaskSleep)ash.Think()).Bed.PositionWorld.ToMapSpace();
            var save = Session.Loader.Save();
            // A spot is saved as its map coordinates joined by commas; spots are separated by
            // semicolons, as in the malformed case below.
            Assert.Equal($"{at.X},{at.Y},{at.Z}", save[Slot].Item1);

            // The restored bed sits on a fresh camp at the same coordinates, and with no one
            // sleeping on it, Load takes it up.
            Bed empty = Restore(Session.NewWorld(), at);
            Session.Loader.Load(save);
            Assert.False(empty.IsSpawned);

            Map camp = Session.NewWorld();
            Bed slept = Restore(camp, at);
            Human sleeper = Session.Colonist(camp);
            sleeper.ActiveTask = new TaskSleep(sleeper, slept);
            Session.Loader.Load(save);
            // A sleeper holding the bed through TaskSleep keeps it past Load; the bed goes at the
            // sleeper's next Think once the night is over.
            Assert.True(slept.IsSpawned);
            sleeper.ActiveTask = null;                                       // rested: the night is over
            Assert.IsType<TaskCombatIdle>(sleeper.Think());
            Assert.False(slept.IsSpawned);
        }

        [Fact]
        public void SpotsLoadedWhileTheCampIsNotTheActiveMapWaitForSomeoneStandingThere()
        {
            Map camp = Session.NewWorld(campActive: false);
            Bed spot = Restore(camp, new Vector3I(5, 0, 5));
            // The camp is not the active map, so neither Load nor a home colonist's Think takes
            // the spot up; only a colonist thinking on the camp does.
            Session.Loader.Load(Saved("5,0,5"));
            Session.Colonist(World.Active.HomeMap).Think();
            Assert.True(spot.IsSpawned);
            Session.Colonist(camp).Think();
            Assert.False(spot.IsSpawned);
        }

        [Fact]
        public void MalformedSavedSpotsAreSkipped()
        {
            Map camp = Session.NewWorld();
            Bed kept = Restore(camp, new Vector3I(3, 0, -7)), pair = Restore(camp, new Vector3I(1, 2, 0)), letter = Restore(camp, Vector3I.Zero);
            // Only "3,0,-7" has three numbers, so the beds at (1, 2, 0) and (0, 0, 0) stay. (3, 0,
            // -7) lies outside the 20×1×20 map, yet its bed is still taken up.
            Session.Loader.Load(Saved("3,0,-7;1,2;a,0,0"));
            Assert.False(kept.IsSpawned);
            Assert.True(pair.IsSpawned && letter.IsSpawned);
        }

        [Fact]
        public void WithoutTheLoaderTheModSaysTheSpotsWillNotBeKept()
        {
            // The mark limits the check to lines logged from here on. Stop clears the loader's
            // AppDomain data, and the finally starts the loader again for later tests.
            long mark = Session.Mark();
            Session.Loader.Stop();
            try { FieldRationsSave.Register(); }
            finally { Session.Loader.Start(); }
            Assert.Contains("sleeping spots will not be kept with the save: no RenriMex loader is running", Session.LogSince(mark));
        }
    }
}
