/*
 * Runs the field behaviour for drafted colonists away from home: taking a meal out of the pack and
 * stowing the leftover, and laying, reusing and taking up a sleeping spot on the ground. The
 * patches use Away, PlayerHolds and EnemyNear as gates. They then call Ration or LayFloor to find
 * a target, and Meal or Night to build a task recorded in Ours, so a later decision can tell a
 * continuing meal or night from a fresh one. Per-agent state sits in weak tables: Dropped holds
 * the pile taken from the pack until StowLeftover clears it, and Spots holds the laid bed until
 * PickUpFloor despawns it. The counters and one-time log flags are shared statics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Godot;
using HarmonyLib;
using Dec;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshAITweaks;

internal static class FieldRations
{
    /// <summary>
    /// Off is true only when the AppDomain data under this key is a boxed bool true; a missing key
    /// or any other value leaves the feature on.
    /// </summary>
    internal const string OffKey        = "renrimex.aitweaks.fieldrations.off";
    /// <summary>
    /// Thresholds compare against normalized need values as returned by GetNormalizedValue: eating
    /// starts at food 0.15 or less, sleeping at sleep 0.25 or less.
    /// </summary>
    internal const float  EatAtOrBelow  = 0.15f;
    internal const float  EnemyClearMeters = 40f;
    internal const float  SleepAtOrBelow = 0.25f;
    /// <summary>
    /// Dec name looked up in the BedDec database to lay spots, and matched against spawned beds in
    /// Reclaim.
    /// </summary>
    internal const string FloorDec      = "SleepingSpot";
    internal static bool  Off => AppDomain.CurrentDomain.GetData(OffKey) is true;

    /// <summary>
    /// Non-public setter of Task.IsInterruptible found by reflection; when the property or setter
    /// is absent this is null and Interruptible does nothing.
    /// </summary>
    private static readonly MethodInfo SetInterruptible = typeof(Task).GetProperty("IsInterruptible")?.GetSetMethod(true);
    /// <summary>
    /// Tasks built by Meal and Night, or adopted in Reclaim; only the presence of a key matters, so
    /// every entry shares the placeholder Mark, and weak keys let entries go with their tasks.
    /// </summary>
    private static readonly ConditionalWeakTable<Task, object> Ours = new();
    /// <summary>
    /// The pile each agent last took out of the pack; Ration hands it back while it is still
    /// edible, and StowLeftover clears it.
    /// </summary>
    private static readonly ConditionalWeakTable<Agent, Item> Dropped = new();
    private static readonly object Mark = new();
    private static bool _announced;

    /// <summary>
    /// Log counters: Drops counts drop attempts from the pack, Meals counts fresh meals and Stowed
    /// counts successful put-backs.
    /// </summary>
    internal static long Meals, Drops;
    internal static long Stowed;
    internal static bool IsOurs(Task t) => t != null && Ours.TryGetValue(t, out _);
    /// <summary>
    /// Any exception from the reflective call is swallowed, so the task keeps whatever flag it had.
    /// </summary>
    internal static void Interruptible(Task t, bool on = true) { try { SetInterruptible?.Invoke(t, new object[] { on }); } catch { } }

    /// <summary>
    /// Null, destroyed, or lacking an EdibleComponent all count as not edible, and so does any
    /// exception raised while checking.
    /// </summary>
    private static bool Edible(Item i)
    {
        try
        {
            return i != null
                && !i.IsDestroyed
                && i.HasComponent<EdibleComponent>();
        }
        catch { return false; }
    }

    // Only the colony's own, on a map away from home and on their feet.
    internal static bool Away(Agent a) =>
        a is Human && a.Faction == FactionDecOf.Player && a.Group == null && a.Map != null
        && a.Map != World.Active?.HomeMap
        && !a.Health.IsDowned && !a.Health.IsDead;

    // Hands off when the player has given the drafted one work: a shot or a cover order.
    internal static bool PlayerHolds(Agent a) =>
        a.Combat.AttackTarget != null || a.Combat.HasOverwatchTarget || a.Attack.IsAttacking;

    // A fight going on close by: the hunger move waits, the defence stays.
    internal static bool EnemyNear(Agent a)
    {
        var factions = World.Active.FactionManager;
        // Every spawned agent on the map is scanned, and a hostile within range that is neither
        // downed nor dead counts. Squaring the reach (1600) lets it be compared with squared
        // distances, with no square root per agent.
        float reach = EnemyClearMeters * EnemyClearMeters;
        foreach (var e in a.Map.GetSpawnedEntities<Agent>())
            if (!ReferenceEquals(e, a) && !e.Health.IsDowned && !e.Health.IsDead
                && factions.IsRelationshipHostile(e.Faction, a.Faction)
                && e.PositionWorld.DistanceSquaredTo(a.PositionWorld) <= reach)
                return true;
        return false;
    }

    // What they are eating on a kept meal, or pull one out of the pack, the most preferred first.
    internal static Item Ration(Agent a)
    {
        // A meal of ours under way keeps the item already in hand, so each new decision does not
        // drop another ration.
        var carried = a.Haul?.HauledItem;
        if (a.ActiveTask is TaskEat && IsOurs(a.ActiveTask) && Edible(carried)) return carried;

        // The pile they put down from the pack is still their food.
        if (Dropped.TryGetValue(a, out var own) && Edible(own) && own.IsSpawned
            && own.Map == a.Map && !ReservationManager.IsReservedBySomeoneElse(own, a)) return own;

        // Only a Human with an inventory can draw a new ration.
        if (a is not Human h || h.Inventory == null) return null;
        // The highest Preferability wins; on a tie, the earlier item in inventory order wins.
        var ration = h.Inventory.StoredItems.Where(Edible)
            .OrderByDescending(i => i.GetComponent<EdibleComponent>().EdibleProps.Preferability)
            .FirstOrDefault();
        if (ration == null) return null;

        // As many as fill them up, at the ration's own nutrition per one.
        float nutrition = System.Math.Max(0.05f, ration.GetComponent<EdibleComponent>().EdibleProps.Nutrition);
        // Example: food at 0.15 and nutrition 0.3 give ceil(0.85 / 0.3) = 3, clamped to between 1
        // and the stack size. The 0.05 floor on nutrition caps the count at 20 for an empty need.
        int count = System.Math.Clamp(Mathf.CeilToInt((1f - a.Needs.GetNormalizedValue(NeedDecOf.Food)) / nutrition),
                                      1, ration.StackCount);
        Drops++;
        // A failed drop or a null pile returns no ration and leaves Dropped unchanged.
        if (!h.Inventory.TryDropItem(ration, count, out var dropped, true, false) || dropped == null)
        {
            AITweaksMod.Log($"[fieldrations] ⛔ {a.ShortNameOrLabel}: dropping {count} {ration.ShortNameOrLabel} from the pack failed (dropped {dropped?.ShortNameOrLabel ?? "nothing"}, spawned {dropped?.IsSpawned})");
            return null;                 // nothing to eat: they stay as they are
        }
        Dropped.Remove(a);               // ConditionalWeakTable.Add throws on a key already there: drop the old pile first.
        Dropped.Add(a, dropped);
        return dropped;
    }

    // Put back what they did not eat, if they are close to it and nothing is being done with it, and it still fits the pack.
    internal static void StowLeftover(Agent a)
    {
        if (!Dropped.TryGetValue(a, out var it)) return;
        if (!Edible(it) || !it.IsSpawned) { Dropped.Remove(a); return; }       // eaten or gone: nothing to stow.
        // The pile stays tracked when it is on another map or reserved by someone else, so a later
        // call can try again.
        if (a is not Human h || h.Inventory == null || it.Map != a.Map
            || ReservationManager.IsReservedBySomeoneElse(it, a)) return;
        if (a.Haul?.HauledItem == it) return;                                   // they came back to it at once: it is theirs again.
        if (it.PositionWorld.DistanceSquaredTo(a.PositionWorld) > StowReach * StowReach) return;   // too far from it to pick it up.
        int whole = it.StackCount;
        if (h.Inventory.GetStorableQuantity(it.ItemDec) < whole) return;        // no room for all of it: none of it is taken up.
        // Only a successful add clears the tracking; a failed add leaves the pile tracked for the
        // next call.
        if (h.Inventory.TryAddToInventory(it, whole, false)) { Dropped.Remove(a); Stowed++;
            AITweaksMod.Log($"[fieldrations] {a.ShortNameOrLabel} put {whole} {it.ShortNameOrLabel} back in their pack (stowed {Stowed}).");
        }
    }

    /// <summary>
    /// Builds an interruptible TaskEat marked as ours. When fresh is false a meal of ours is
    /// continuing, so only new meals are counted, and only the very first is logged.
    /// </summary>
    internal static Task Meal(Agent a, Item ration, bool fresh)
    {
        var eat = new TaskEat(a, ration);
        Interruptible(eat);
        Ours.Add(eat, Mark);
        if (!fresh) return eat;
        Meals++;
        if (!_announced)
        {
            _announced = true;
            AITweaksMod.Log($"[fieldrations] ✔ {a.ShortNameOrLabel} eats a {ration.ShortNameOrLabel} from their pack away from home " +
                            $"(food {a.Needs.GetNormalizedValue(NeedDecOf.Food):0.00}) — first use; not logged again.");
        }
        return eat;
    }

    // ---- Laying a sleeping spot where they stop ----
    //
    // Only a spot laid on the ground for someone away from home is one we take up again, once they leave it.
    private static readonly ConditionalWeakTable<Agent, Bed> Spots = new();
    /// <summary>
    /// Beds laid here or adopted after a load; IsOurSpot and LaidSpots read it, and entries drop
    /// away with the bed object.
    /// </summary>
    private static readonly ConditionalWeakTable<Bed, object> OurSpots = new();
    internal static long Nights, Laid, TakenUp;
    internal static long Faults;
    private static bool _announcedNight;

    internal static bool IsOurSpot(Bed b) => b != null && OurSpots.TryGetValue(b, out _);

    // How close they must stand to a leftover to put it back in the pack.
    internal const float StowReach = 3f;
    private static bool _noTileSaid;
    // The one we laid for them, if it is still spawned on their map.
    internal static Bed SpotOf(Agent a)
    {
        if (!Spots.TryGetValue(a, out var spot)) return null;
        // A despawned, destroyed or other-map spot reads as none, but its entry in Spots stays
        // until PickUpFloor removes it.
        return spot != null && spot.IsSpawned && !spot.IsDestroyed && spot.Map == a.Map ? spot : null;
    }

    // Still on the ground we laid: an unfinished sleep on one of ours counts as asleep there.
    internal static bool SleepingOnOurs(Agent a) =>
        a.ActiveTask is TaskSleep s && IsOurs(s) && SpotOf(a) is Bed floor && SleepHunger.TaskBed?.GetValue(s) == floor;

    // The ground to lie down on, if there is any: our own spot if it is still there, else a spot we lay on free ground close by, else none.
    internal static Bed LayFloor(Agent a)
    {
        // A spot that is still valid is reused, so an agent is never given a second one while the
        // first stands.
        var held = SpotOf(a);
        if (held != null) return held;
        var floorDec = Database<BedDec>.Get(FloorDec);
        // Without the SleepingSpot dec in the database nothing is laid.
        if (floorDec == null) return null;
        var where = a.PositionWorld.ToMapSpace();
        var map = a.Map;
        // Grow-zone tiles are excluded; a map with no zone manager gives an empty set.
        var fields = new HashSet<Vector3I>(map.ZoneManager?.Zones.OfType<GrowZone>().SelectMany(z => z.Positions) ?? Enumerable.Empty<Vector3I>());
        const float quarterTurn = Mathf.Pi / 2f;
        // Facing snaps to the nearest quarter turn. For example, a Y rotation of 2.0 gives
        // round(2.0 / 1.571) = 1, so yaw 1.571. The bed is spawned with that yaw, and Fits tests
        // the tile it extends into in that direction.
        float yaw = Mathf.Round(a.Rotation.Y / quarterTurn) * quarterTurn;
        // Candidates lie within a (7, 1, 7) extent of the agent's tile and are taken nearest
        // first, so the first fitting, reachable tile is used.
        foreach (var tile in map.GetTilesAround(where, new Vector3I(7, 1, 7)).Where(t => t != null && Fits(map, t.Coordinates, yaw, fields))
                                 .OrderBy(t => t.Coordinates.DistanceSquaredTo(where)))
        {
            var world = VectorExtensions.ToWorldSpace(tile.Coordinates);
            if (!a.PathFinder.IsPathReachable(world)) continue;      // only ground they can walk to
            // If the dec does not make a Bed, the search ends with no spot.
            if (floorDec.MakeEntity() is not Bed bed) return null;
            // A spawn that throws is despawned if it got spawned, then counted in Faults, and the
            // search stops rather than trying further tiles.
            try { bed.Spawn(map, world, new Vector3(0, yaw, 0), false); }
            catch (Exception ex)
            { try { if (bed.IsSpawned) bed.Despawn(); } catch { } Faults++;
              AITweaksMod.Log($"[fieldrations] ⛔ laying a sleeping spot at {tile.Coordinates} threw, taken up again: {ex.Message}"); return null; }
            // Remove comes before Add because Add throws on an existing key; this replaces a stale
            // spot that SpotOf no longer returned.
            Spots.Remove(a); Spots.Add(a, bed);
            OurSpots.Add(bed, Mark);
            Laid++;
            AITweaksMod.Log($"[fieldrations] laid a sleeping spot for {a.ShortNameOrLabel} at {tile.Coordinates} (laid {Laid}, taken up {TakenUp})");
            return bed;
        }
        if (!_noTileSaid) { _noTileSaid = true;
            AITweaksMod.Log($"[fieldrations] no free ground by {a.ShortNameOrLabel} at {where} to lie down on — first time; not logged again."); }
        return null;
    }

    // One tile and the tile it leans over: in bounds with room around, walkable, outside the fields, with nothing but plants on them.
    private static bool Fits(Map map, Vector3I c, float yaw, HashSet<Vector3I> fields)
    {
        // The second tile is one step along +Z rotated by yaw and rounded: yaw 0 gives (0, 0, 1),
        // and a quarter turn gives a step along X.
        var foot = c + new Vector3I(Mathf.RoundToInt(new Vector3(0, 0, 1).Rotated(Vector3.Up, yaw).X), 0,
                                    Mathf.RoundToInt(new Vector3(0, 0, 1).Rotated(Vector3.Up, yaw).Z));
        foreach (var at in new[] { c, foot })
        {
            // Both tiles must have at least two tiles of map on every side in X and Z.
            if (!map.PositionInBounds(at + new Vector3I(2, 0, 2)) || !map.PositionInBounds(at - new Vector3I(2, 0, 2))) return false;
            var tile = map.GetTileAt(at);
            if (tile == null || tile.IsNavigationObstructed || fields.Contains(at)) return false;
            if (!tile.EntitiesOnTile.All(e => e is Plant)) return false;       // only plants may stand under it
        }
        return true;
    }

    // The spots we laid that are still spawned away from home.
    internal static List<Bed> LaidSpots()
    {
        // Walks the live entries of OurSpots and leaves out beds that are despawned, destroyed, or on
        // the home map.
        var home = World.Active?.HomeMap;
        var spots = new List<Bed>();
        foreach (var e in OurSpots)
            if (e.Key != null && e.Key.IsSpawned && !e.Key.IsDestroyed && e.Key.Map != home) spots.Add(e.Key);
        return spots;
    }

    // After a load: a saved spot of ours at that place is taken up, unless someone away from home still sleeps on it.
    internal static void Reclaim(Map map, Vector3I at)
    {
        // Any spawned, undestroyed bed of the SleepingSpot dec standing exactly on that tile
        // matches.
        var lost = map.GetSpawnedEntities<Bed>()
            .FirstOrDefault(b => b != null && !b.IsDestroyed && b.Dec?.DecName == FloorDec
                                 && b.PositionWorld.ToMapSpace() == at);
        if (lost == null) return;
        // The first away agent whose sleep task points at this bed adopts it, and the method
        // returns before anything is despawned.
        foreach (var a in map.GetSpawnedEntities<Agent>())
            if (a.ActiveTask is TaskSleep s && SleepHunger.TaskBed?.GetValue(s) == lost && Away(a))
            {   // asleep on it when their game stopped: it is theirs now, the way a saved bed is theirs when they sleep on it
                Spots.Remove(a);
                Spots.Add(a, lost);
                OurSpots.AddOrUpdate(lost, Mark);
                Ours.AddOrUpdate(s, Mark); Interruptible(s);
                AITweaksMod.Log($"[fieldrations] after the load, {a.ShortNameOrLabel} sleeps on the spot we laid at {at}: it is taken up when they rise.");
                return;
            }
        // With nobody on it the bed is despawned. If that throws, the error is logged and the
        // success log is skipped.
        try { lost.Despawn(); TakenUp++; }
        catch (Exception ex) { AITweaksMod.Log("[fieldrations] ⛔ taking up a saved sleeping spot threw: " + ex.Message); return; }
        AITweaksMod.Log($"[fieldrations] after the load, took up the sleeping spot we laid at {at} (nobody on it).");
    }

    // Unless their next task is sleeping on it, the spot we laid for them is taken up.
    internal static void PickUpFloor(Agent a, Task next)
    {
        if (!Spots.TryGetValue(a, out var spot) || spot == null) return;
        if (next is TaskSleep again && SleepHunger.TaskBed?.GetValue(again) == spot) return;   // that is the same pick, still asleep on it
        // The entry is removed before despawning, so even a despawn that throws leaves the agent
        // with no tracked spot.
        Spots.Remove(a);
        // Only a spot that was still spawned and undestroyed adds to TakenUp.
        try { if (spot.IsSpawned && !spot.IsDestroyed) { spot.Despawn(); TakenUp++; } }
        catch (Exception ex) { AITweaksMod.Log("[fieldrations] ⛔ taking up a sleeping spot threw: " + ex.Message); }
        AITweaksMod.Log($"[fieldrations] took up {a.ShortNameOrLabel}'s sleeping spot (next: {next?.GetType().Name ?? "none"}, still spawned {spot.IsSpawned}; laid {Laid}, taken up {TakenUp})");
    }

    // A sleep on the spot, marked as ours; a fresh one is counted.
    internal static Task Night(Agent a, Bed spot, bool fresh)
    {
        // Works like Meal for sleep: fresh is false while a night of ours continues on the same
        // spot.
        var sleep = new TaskSleep(a, spot);
        Interruptible(sleep);
        Ours.Add(sleep, Mark);
        if (!fresh) return sleep;
        Nights++;
        if (!_announcedNight)
        {
            _announcedNight = true;
            AITweaksMod.Log($"[fieldrations] ✔ {a.ShortNameOrLabel} sleeps on the ground away from home " +
                            $"(sleep {a.Needs.GetNormalizedValue(NeedDecOf.Sleep):0.00}) — first use; not logged again.");
        }
        return sleep;
    }
}
