/*
 * Postfix on the sleep worker's task choice, for colonists who are Away from home. If the game
 * picked one of the laid spots, that pick is kept; any other bed it picked is replaced by a spot
 * from LayFloor. When the game found nothing, a spot is laid only once they are tired enough. If
 * no ground is found, the result becomes false and no sleep task is given.
 */
using System;
using System.Reflection;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Worlds;

namespace AshAITweaks;

internal static class FloorNotTheirBedsPatch
{
    private static bool _said;

    internal static MethodBase Target() =>
        typeof(TaskWorker_Sleep).GetMethod("TryGetTaskFor", new[] { typeof(Agent), typeof(Task).MakeByRefType() });

    // Away from home, a bed the game picked gives way to ground they lay, unless it is one of ours;
    // when the game found nothing, they lie down where they stop once they are tired enough.
    public static void Postfix(Agent agent, ref Task task, ref bool __result)
    {
        try
        {
            if (FieldRations.Off || !FieldRations.Away(agent)) return;
            if (__result && task is TaskSleep sleep && SleepHunger.TaskBed?.GetValue(sleep) is Bed found && FieldRations.IsOurSpot(found))
                return;                                                      // their own, on the ground where it was laid
            if (!__result)
            {
                // Hours 22 through 6 raise the threshold to 0.5: at hour 23 a sleep need of 0.4
                // lies down, while at hour 14 it must be 0.25 or less.
                int hour = World.Active.Time.CurrentHour;
                float at = hour <= 6 || hour >= 22 ? 0.5f : FieldRations.SleepAtOrBelow;
                if (agent.Needs.GetNormalizedValue(NeedDecOf.Sleep) > at) return;   // not tired yet: do not settle anywhere
            }
            // Each replacement is built as a fresh night, so it adds to Nights.
            task = FieldRations.LayFloor(agent) is { } floor ? FieldRations.Night(agent, floor, true) : null;
            __result = task != null;
            if (!_said) { _said = true;
                AITweaksMod.Log("[fieldrations] ✔ the game's bed pick for " + agent.ShortNameOrLabel + " away from home became the ground — first use; not logged again."); }
        }
        catch (Exception ex)
        {
            FieldRations.Faults++;
            AITweaksMod.Log("[fieldrations] ⛔ bed guard threw (game's pick kept): " + ex.Message);
        }
    }
}
