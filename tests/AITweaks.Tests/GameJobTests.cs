/*
 * Jobs 2 to 8 and 12, through the stand-in game's own (patched) calls: the equip guard, guards
 * and downed enemies, eat before bed, wake to eat, field rations, sleeping spots, the bed pick
 * away from home, and the off switches.
 */
using System;
using System.Linq;
using AshAITweaks;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Xunit;
using Vector3 = Godot.Vector3;
using Vector3I = Godot.Vector3I;

namespace AITweaks.Tests
{
    /// <summary>
    /// Each test starts from Session.NewWorld, which replaces World.Active, so tests share only the
    /// once-loaded mod and the running loader.
    /// </summary>
    public class GameJobTests
    {
        /// <summary>
        /// The pack holds two rations of different preferability: 6 trail bars (preferability 1,
        /// nutrition 0.2) and 4 canned stew (preferability 2, nutrition 0.4). The colonist has
        /// Session.Colonist's defaults: drafted, at (10, 10), with TaskCombatIdle.
        /// </summary>
        private static Human Packed(Map camp, float food, float sleep)
        {
            Human ash = Session.Colonist(camp);
            ash.Inventory.StoredItems.Add(new Item(Session.Bars, 6));
            ash.Inventory.StoredItems.Add(new Item(Session.Stew, 4));
            ash.Needs[NeedDecOf.Food] = food;
            ash.Needs[NeedDecOf.Sleep] = sleep;
            return ash;
        }

        private static int InPack(Agent a, ItemDec dec) => a.Inventory.StoredItems.Where(i => i.ItemDec == dec).Sum(i => i.StackCount);

        /// <summary>A colonist at home, not drafted, with a bed; food on the floor when asked.</summary>
        private static (Human, Bed) AtHome(float food, float sleep, bool withFood = true)
        {
            // The camp stays the active map, but the colonist, the stew and the bed all go on the
            // home map: the stew 3 tiles west at (7, 10) and the bed 3 tiles east at (13, 10).
            Session.NewWorld();
            Map home = World.Active.HomeMap;
            Human c = Session.Colonist(home, drafted: false);
            c.Needs[NeedDecOf.Food] = food;
            c.Needs[NeedDecOf.Sleep] = sleep;
            if (withFood) Session.Place(new Item(Session.Stew, 2), home, 7, 10);
            return (c, Session.Place((Bed)new BedDec { DecName = "bed" }.MakeEntity(), home, 13, 10));
        }

        /// <summary>
        /// Obstructs every tile from 3 to 17 on x and z except the centre, where the colonists
        /// stand. Of y -1 to 1 only y 0 exists on this map, which is one tile high, and
        /// GetTilesAround skips tiles outside the map.
        /// </summary>
        private static void NoFreeGround(Map camp)
        {
            foreach (Tile t in camp.GetTilesAround(new Vector3I(10, 0, 10), new Vector3I(7, 1, 7)))
                t.IsNavigationObstructed = t.Coordinates != new Vector3I(10, 0, 10);
        }

        [Fact]
        public void TheEquipGuardRefusesAWeaponAnotherInventoryHoldsOrADestroyedOne()
        {
            Map camp = Session.NewWorld();
            Human a = Session.Colonist(camp), b = Session.Colonist(camp, x: 12);
            var rifle = new WeaponDec { DecName = "rifle" };
            Weapon held = new(rifle), stored = new(rifle), broken = new(rifle) { IsDestroyed = true }, free = new(rifle);
            a.Inventory.TryEquipWeapon(held, WeaponSlot.Primary, false);
            a.Inventory.StoredItems.Add(stored);
            stored.Inventory = a.Inventory;

            // Three are refused: a weapon that a has equipped, one in a's stored items linked to
            // a's inventory, and a destroyed one. After them b stays unarmed and the held weapon
            // stays with a.
            Assert.False(b.Inventory.TryEquipWeapon(held, WeaponSlot.Primary, false));
            Assert.False(b.Inventory.TryEquipWeapon(stored, WeaponSlot.Primary, false));
            Assert.False(b.Inventory.TryEquipWeapon(broken, WeaponSlot.Primary, false));
            Assert.Null(b.Inventory.PrimaryWeapon);
            Assert.Same(a.Inventory, held.Inventory);
            // An intact weapon that no one owns still goes in, so the refusals above come from
            // these checks and not from b being unable to equip.
            Assert.True(b.Inventory.TryEquipWeapon(free, WeaponSlot.Primary, false));
        }

        [Fact]
        public void GuardsFightTheNearestEnemyStillStandingOrNoneWhenItIsOutOfReach()
        {
            Map camp = Session.NewWorld();
            Human guard = Session.Colonist(camp, drafted: false, x: 5, z: 5);
            guard.Group = new AgentGroup();
            guard.Group.Objective.Bounds = new AabbI(new Vector3I(3, 0, 3), new Vector3I(5, 1, 5));
            // The guard is at (5, 5), the downed raider 1 tile east and the standing one 4 tiles
            // east, so the nearest enemy is the one that must be passed over.
            Human downed = Session.Colonist(camp, false, 6, 5, Session.Raiders), standing = Session.Colonist(camp, false, 9, 5, Session.Raiders);
            downed.Health.IsDowned = true;
            guard.Group.KnownEnemies.AddRange(new[] { downed, standing });
            var node = new DecisionNode_FightNearbyEnemies(2);

            Assert.True(node.TryGetTaskFor(guard, out Task task));
            Assert.Same(standing, Assert.IsType<TaskFight>(task).Target);

            // Respawned at (14, 0, 5), 9 tiles away, the raider is out of the unarmed guard's
            // reach: the call returns false and the task is null too.
            standing.Despawn();
            standing.Spawn(camp, new Vector3(14, 0, 5), Vector3.Zero, false);
            Assert.False(node.TryGetTaskFor(guard, out task));
            Assert.Null(task);

            // A ranged weapon with ammunition reaches that far.
            guard.Inventory.TryEquipWeapon(new Weapon(new WeaponDec { DecName = "rifle", IsRanged = true, Range = 6f }) { HasAmmoAvailable = true },
                WeaponSlot.Primary, false);
            // Range 6, ranged and ammunition are all set together, so this shows that the rifle
            // reaches 9 tiles, but not which setting the reach rests on.
            Assert.True(node.TryGetTaskFor(guard, out task));
            Assert.Same(standing, Assert.IsType<TaskFight>(task).Target);
        }

        [Fact]
        public void TheyEatBeforeBedWhenTheyWouldWakeHungry()
        {
            // By the next test's rates on a plain bed (sleep 0.003/s, food 0.002/s), filling sleep
            // from 0.2 takes about 267 s and costs about 0.53 food. At food 0.5 the colonist would
            // wake near -0.03, so the stew comes first; at 0.95 it would wake near 0.42, so it
            // goes to bed.
            var (hungry, _) = AtHome(food: 0.5f, sleep: 0.2f);
            Assert.Equal(Session.Stew, Assert.IsType<TaskEat>(hungry.Think()).Item.ItemDec);

            var (fed, bed) = AtHome(food: 0.95f, sleep: 0.2f);
            Assert.Same(bed, Assert.IsType<TaskSleep>(fed.Think()).Bed);
        }

        [Fact]
        public void FoodAtWakeCountsTheBedsRestQualityAndTheTraitsOnFood()
        {
            var (c, bed) = AtHome(food: 0.8f, sleep: 0.4f);
            Assert.Equal(0.4f, SleepHunger.FoodAtWake(c, bed), 4);          // 0.6 of sleep at 0.003/s: 200 s at 0.002/s of food
            // Rest quality 2 is expected to fill sleep at 0.007/s, so 0.6 takes about 85.7 s and
            // food falls about 0.171, to 0.629. The trait then halves the food rate to 0.001/s,
            // with the bed still at quality 2, leaving about 0.714.
            bed.Stats[StatDecOf.RestQuality] = 2f;
            Assert.Equal(0.8f - 0.002f * 0.6f / 0.007f, SleepHunger.FoodAtWake(c, bed), 4);
            c.Traits.Add(new Trait { NeedMods = new() { [NeedDecOf.Food] = 0.5f } });
            Assert.Equal(0.8f - 0.001f * 0.6f / 0.007f, SleepHunger.FoodAtWake(c, bed), 4);
        }

        [Fact]
        public void TheyWakeToEatOnlyWhenVeryHungryAndTheGameWouldHaveThemEat()
        {
            var (c, bed) = AtHome(food: 0.5f, sleep: 0.2f, withFood: false);
            var toil = new ToilSleepOnBed(c, bed);
            // At food 0.5 the sleeper is not hungry enough to wake, and at 0.1 there is still
            // nothing to eat. DoWork returns true only once stew lies on the same home map.
            Assert.False(toil.DoWork(1));
            c.Needs[NeedDecOf.Food] = 0.1f;
            Assert.False(toil.DoWork(1));                                    // nothing to eat: sleeps on
            Session.Place(new Item(Session.Stew, 1), c.Map, 7, 10);
            Assert.True(toil.DoWork(5));
        }

        [Fact]
        public void DraftedAwayFromHomeTheyEatFromThePackThePreferredRationFirstAndStowTheLeftover()
        {
            Human ash = Packed(Session.NewWorld(), food: 0.1f, sleep: 1f);
            TaskEat meal = Assert.IsType<TaskEat>(ash.Think());
            Assert.Equal(Session.Stew, meal.Item.ItemDec);
            // Food is 0.9 short of full and each stew gives 0.4: 0.9 / 0.4 = 2.25, rounded up to 3
            // of the 4 packed. Stew wins on preferability, though the 6 bars could cover the need
            // too.
            Assert.Equal(3, meal.Item.StackCount);                           // ceil(0.9 / 0.4)
            Assert.True(meal.Item.IsSpawned && meal.IsInterruptible);
            Assert.Same(meal.Item, Assert.IsType<TaskEat>(ash.Think()).Item); // the meal goes on with the same pile
            Assert.Equal(1, InPack(ash, Session.Stew));

            meal.Item.StackCount = 1;                                        // the game's eating: two eaten, fed, done
            ash.Needs[NeedDecOf.Food] = 0.9f;
            // With the task cleared, Think chooses afresh. Now fed, the colonist is back on
            // TaskCombatIdle, and the leftover stew leaves the map and rejoins the pack: 1 + 1 =
            // 2.
            ash.ActiveTask = null;
            Assert.IsType<TaskCombatIdle>(ash.Think());
            Assert.False(meal.Item.IsSpawned);
            Assert.Equal(2, InPack(ash, Session.Stew));
        }

        [Fact]
        public void NoMealWhileThePlayerHoldsThemOrAnEnemyIsNear()
        {
            // Three holds, each in a fresh world: any attack target, an overwatch target, or a
            // raider 4 tiles east who is hostile through the relation NewWorld declares.
            foreach (Action<Human> hold in new Action<Human>[]
                     {
                         a => a.Combat.AttackTarget = a,
                         a => a.Combat.HasOverwatchTarget = true,
                         a => Session.Colonist(a.Map, false, 14, 10, Session.Raiders),
                     })
            {
                Human ash = Packed(Session.NewWorld(), food: 0.1f, sleep: 1f);
                hold(ash);
                Assert.IsType<TaskCombatIdle>(ash.Think());
                Assert.Equal(4, InPack(ash, Session.Stew));
            }
        }

        [Fact]
        public void TiredTheyLayASleepingSpotNearbyAndTakeItUpWhenTheyRise()
        {
            // Fed but tired, the drafted colonist on the camp is expected to lay a SleepingSpot
            // bed within 7 tiles of where it stands.
            Human ash = Packed(Session.NewWorld(), food: 1f, sleep: 0.2f);
            Bed spot = Assert.IsType<TaskSleep>(ash.Think()).Bed;
            Assert.Equal("SleepingSpot", spot.Dec.DecName);
            Assert.True(spot.IsSpawned && spot.PositionWorld.DistanceTo(ash.PositionWorld) <= 7f);
            Assert.Same(spot, Assert.IsType<TaskSleep>(ash.Think()).Bed);    // the same night goes on

            ash.Needs[NeedDecOf.Sleep] = 1f;
            ash.ActiveTask = null;
            Assert.IsType<TaskCombatIdle>(ash.Think());
            Assert.False(spot.IsSpawned);
        }

        [Fact]
        public void AwayFromHomeTheGamesBedPickBecomesALaidSpot()
        {
            Map camp = Session.NewWorld();
            Session.Place((Bed)new BedDec { DecName = "camp bed" }.MakeEntity(), camp, 14, 14);
            Human ash = Session.Colonist(camp, drafted: false);
            ash.Needs[NeedDecOf.Sleep] = 0.2f;
            Bed spot = Assert.IsType<TaskSleep>(ash.Think()).Bed;
            Assert.Equal("SleepingSpot", spot.Dec.DecName);
            Assert.Same(spot, Assert.IsType<TaskSleep>(ash.Think()).Bed);    // one of ours: the game's pick is kept
        }

        [Fact]
        public void WithNoFreeGroundOrNotTiredEnoughForTheHourTheyDoNotLieDown()
        {
            Map camp = Session.NewWorld();
            Session.Place((Bed)new BedDec { DecName = "camp bed" }.MakeEntity(), camp, 14, 14);
            // With no free tile, no spot can be laid: the drafted colonist stays idle, the
            // undrafted one gets no task, and the camp bed stays the only bed.
            NoFreeGround(camp);
            Human drafted = Packed(camp, food: 1f, sleep: 0.2f), free = Session.Colonist(camp, drafted: false);
            free.Needs[NeedDecOf.Sleep] = 0.2f;
            Assert.IsType<TaskCombatIdle>(drafted.Think());
            Assert.Null(free.Think());                                       // the game's pick is dropped
            Assert.Single(camp.GetSpawnedEntities<Bed>());

            // A new world's clock reads hour 12. Sleep 0.28 lies between the day and night lines
            // noted below, so the hour alone decides.
            Human tired = Session.Colonist(Session.NewWorld(), drafted: false);
            tired.Needs[NeedDecOf.Sleep] = 0.28f;
            Assert.Null(tired.Think());                                      // by day, not below 0.25
            World.Active.Time.CurrentHour = 23;
            Assert.IsType<TaskSleep>(tired.Think());                         // at night, below 0.5
        }

        [Fact]
        public void TheOffSwitchesLeaveTheGamesTaskAsItWas()
        {
            // The switches are AppDomain data, shared by the whole process. The finally sets them
            // back to null, so no later test sees them on; tests run one at a time under Session's
            // assembly attribute.
            AppDomain.CurrentDomain.SetData(FieldRations.OffKey, true);
            AppDomain.CurrentDomain.SetData(SleepHunger.OffKey, true);
            try
            {
                Human ash = Packed(Session.NewWorld(), food: 0.1f, sleep: 0.2f);
                Assert.IsType<TaskCombatIdle>(ash.Think());
                Assert.Equal(4, InPack(ash, Session.Stew));
                Assert.Empty(ash.Map.GetSpawnedEntities<Bed>());

                // At home with eat-before-bed off, the colonist at food 0.5, who would wake
                // hungry, still goes to bed. At food 0.1, with stew on the floor, the bed toil
                // keeps it sleeping.
                var (c, bed) = AtHome(food: 0.5f, sleep: 0.2f);
                Assert.Same(bed, Assert.IsType<TaskSleep>(c.Think()).Bed);
                c.Needs[NeedDecOf.Food] = 0.1f;
                Assert.False(new ToilSleepOnBed(c, bed).DoWork(1));
            }
            finally
            {
                AppDomain.CurrentDomain.SetData(FieldRations.OffKey, null);
                AppDomain.CurrentDomain.SetData(SleepHunger.OffKey, null);
            }
        }
    }
}
