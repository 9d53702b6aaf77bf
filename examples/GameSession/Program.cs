/*
 * The start: the game's part of one short session, with the mod loaded the way the game loads it.
 * The game boots, the RenriMex loader starts, and the mod's Dec declaration is read (PostLoad
 * starts it). On an expedition camp away from home a drafted colonist, hungry and tired, stands
 * ready with two kinds of rations in the pack and is asked for a decision a few times. Then the
 * game saves, and loads again: it restores the laid sleeping spot and reads the stand-ready task
 * back, and the loader hands the mod its saved data. The mod's log lines print as they come.
 */
using System;
using System.IO;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Dec;
using Godot;
using RenriMex.Loader;

Game.Boot();
var loader = new ModLoader("renrimex.aitweaks");
loader.Start();
Game.LoadMod(Path.Combine(AppContext.BaseDirectory, "RenriMex.AITweaks.dll"));

var bars = new ItemDec { DecName = "trail bar", Edible = new EdibleProps { Preferability = 1f, Nutrition = 0.2f } };
var stew = new ItemDec { DecName = "canned stew", Edible = new EdibleProps { Preferability = 2f, Nutrition = 0.4f } };
var camp = NewWorld();
var ash = Colonist("Ash", camp);
ash.Inventory.StoredItems.Add(new Item(bars, 6));
ash.Inventory.StoredItems.Add(new Item(stew, 4));
ash.Needs[NeedDecOf.Food] = 0.1f;
ash.Needs[NeedDecOf.Sleep] = 0.2f;
ash.ActiveTask = new TaskCombatIdle(ash);

Decide("hungry and tired");
var meal = (TaskEat)ash.ActiveTask;
meal.Item.StackCount -= 2;                       // the game's eating: two of the pile, fed, and done
ash.Needs[NeedDecOf.Food] = 0.9f;
ash.ActiveTask = null;
Decide("fed, still tired");
var night = (TaskSleep)ash.ActiveTask;
Sleep(60);
Decide("asleep");

var save = loader.Save();
Console.WriteLine("Saved: " + string.Join(", ", save.Select(s => $"{s.Key} = \"{s.Value.Data}\" (v{s.Value.Version})")));

// The game loads that save: a new world, the spot's bed restored, and the tasks read back.
camp = NewWorld();
ash = Colonist("Ash", camp);
var wren = Colonist("Wren", camp, 5);
var bed = (Bed)Database<BedDec>.Get("SleepingSpot").MakeEntity();
bed.Spawn(camp, night.Bed.PositionWorld, night.Bed.Rotation, true);
ash.ActiveTask = new TaskSleep(ash, bed);
wren.ActiveTask = new TaskCombatIdle(wren);
wren.ActiveTask.Record(new Recorder(Recorder.Direction.Read));
loader.Load(save);
Console.WriteLine($"Loaded: Wren's stand-ready task interruptible: {wren.ActiveTask.IsInterruptible}; spot spawned: {bed.IsSpawned}");
Sleep(200);
Decide("after the load, rested");
Console.WriteLine($"  the spot is still spawned: {bed.IsSpawned}");

Map NewWorld()
{
    var map = new Map(new Vector3I(20, 1, 20));
    World.Active = new World { HomeMap = new Map(new Vector3I(20, 1, 20)), ActiveMap = map };
    World.Active.ExpeditionManager.Current = new Expedition(map);
    return map;
}

Human Colonist(string name, Map map, int at = 10)
{
    var colonist = new Human(AgentDecOf.Colonist, FactionDecOf.Player, name) { IsDrafted = true };
    colonist.Spawn(map, new Vector3(at, 0, at), Vector3.Zero, false);
    return colonist;
}

void Sleep(double seconds)                       // the game's sleep toil; once rested, the task is done
{
    bool rested = new ToilSleepOnBed(ash, ((TaskSleep)ash.ActiveTask).Bed).DoWork(seconds);
    if (rested) ash.ActiveTask = null;
    Console.WriteLine($"  slept {seconds} s: sleep {ash.Needs[NeedDecOf.Sleep]:0.00}, rested: {rested}");
}

void Decide(string when)
{
    Task task = ash.Think();
    string what = task switch
    {
        TaskEat eat => $"eats {eat.Item.StackCount} {eat.Item.ShortNameOrLabel} put down from the pack",
        TaskSleep sleep => $"sleeps on a {sleep.Bed.ShortNameOrLabel} at {sleep.Bed.PositionWorld}",
        _ => "stands ready (" + task?.GetType().Name + ")",
    };
    Console.WriteLine($"{when}: Ash {what}; pack: " +
        string.Join(", ", ash.Inventory.StoredItems.Select(i => $"{i.StackCount} {i.ShortNameOrLabel}")));
}
