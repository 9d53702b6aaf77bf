/*
 * Hooks the drafted branch of the decision tree so that a drafted colonist standing ready away
 * from home may eat or sleep instead. The postfix acts only when DecisionNode_Drafted succeeded
 * with TaskCombatIdle. It may then replace that task with one from Decide, takes up the laid spot
 * unless the new task sleeps on it, and stows leftovers unless the new task is a meal of ours. An
 * exception counts in Faults and is logged only the first time.
 */
using System;
using System.Reflection;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;

namespace AshAITweaks;

internal static class FieldRationsPatch
{
    private static bool _reported;

    internal static MethodBase Target() => typeof(DecisionNode_SubTree)
        .GetMethod("TryGetTaskFor", new[] { typeof(Agent), typeof(Task).MakeByRefType() });

    public static void Postfix(DecisionNode_SubTree __instance, Agent agent, ref Task task, ref bool __result)
    {
        try
        {
            if (!(__instance is DecisionNode_Drafted) || !__result || !(task is TaskCombatIdle)) return;
            if (FieldRations.Off || !FieldRations.Away(agent)) return;
            FieldRations.Interruptible(task);                                // they may stand up for the call
            FieldRationsSave.Drain(agent);
            // A null decision leaves the game's combat-idle task in place.
            task = Decide(agent) ?? task;
            FieldRations.PickUpFloor(agent, task);                           // no spot of theirs once they are up again
            if (task is not TaskEat || !FieldRations.IsOurs(task)) FieldRations.StowLeftover(agent);   // not eating one of ours: put back what they did not eat
        }
        catch (Exception ex)
        {
            FieldRations.Faults++;
            if (!_reported) { _reported = true; AITweaksMod.Log("[fieldrations] ⛔ the drafted decision threw (vanilla kept): " + ex); }
        }
    }

    private static Task Decide(Agent agent)
    {
        // A player order, or a living hostile within 40 m, leaves the game's task untouched.
        if (FieldRations.PlayerHolds(agent) || FieldRations.EnemyNear(agent)) return null;

        // A meal of ours under way goes on whatever the food level and counts as not fresh; if no
        // ration is left, sleep is tried next.
        bool eating = FieldRations.IsOurs(agent.ActiveTask) && agent.ActiveTask is TaskEat;
        if (eating || agent.Needs.GetNormalizedValue(NeedDecOf.Food) <= FieldRations.EatAtOrBelow)
            if (FieldRations.Ration(agent) is { } ration) return FieldRations.Meal(agent, ration, !eating);

        // Asleep on our own spot: the rest of the way through it is the same night, not a new one.
        bool sleeping = FieldRations.SleepingOnOurs(agent);
        // Sleep is considered only when no meal task was made, and a continuing night is not
        // counted again.
        if (sleeping || agent.Needs.GetNormalizedValue(NeedDecOf.Sleep) <= FieldRations.SleepAtOrBelow)
            if (FieldRations.LayFloor(agent) is { } spot) return FieldRations.Night(agent, spot, !sleeping);

        return null;
    }
}
