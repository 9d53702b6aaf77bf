/*
 * Deals with stand-ready (TaskCombatIdle) tasks read back from a save. During reading, the Record
 * postfix makes each one interruptible and keeps a weak reference to it. Settle runs once loading
 * is over: it sets the flag back to false for tasks whose agent is on a map and not Away, and
 * leaves the rest interruptible. A lock guards the shared list between the two.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Dec;
using Ascent.AI;
using Ascent.Entities;

namespace AshAITweaks;

internal static class FieldRationsResumePatch
{
    /// <summary>
    /// Weak references keep noted tasks from being held alive; Settle skips any that have been
    /// collected.
    /// </summary>
    private static readonly List<WeakReference<Task>> Read = new();
    private static readonly AccessTools.FieldRef<Task, Agent> AgentOf = AccessTools.FieldRefAccess<Task, Agent>("Agent");

    internal static MethodBase Target() => typeof(Task).GetMethod("Record", new[] { typeof(Recorder) });

    // A stand-ready task read back from a save is made interruptible and noted, to be settled once the load is done.
    public static void Postfix(Task __instance, Recorder recorder)
    {
        try
        {
            if (!(__instance is TaskCombatIdle) || FieldRations.Off || recorder == null || recorder.Mode != Recorder.Direction.Read) return;
            FieldRations.Interruptible(__instance);
            lock (Read) Read.Add(new WeakReference<Task>(__instance));
        }
        catch { }
    }

    // Once the load is done: the noted tasks of those at home are made uninterruptible again, the ones away from home stay as they are.
    internal static void Settle()
    {
        WeakReference<Task>[] due;
        // A snapshot is taken and the list cleared under the lock, so each task is settled only
        // once and the loop runs outside the lock.
        lock (Read) { due = Read.ToArray(); Read.Clear(); }
        int kept = 0, rest = 0;
        foreach (var r in due)
        {
            try
            {
                if (!r.TryGetTarget(out var t)) continue;
                var a = AgentOf(t);
                // A task whose agent is null or has no map counts under rest and stays
                // interruptible.
                if (a != null && a.Map != null && !FieldRations.Away(a)) { FieldRations.Interruptible(t, false); kept++; } else rest++;
            }
            catch { }
        }
        if (kept + rest > 0)
            AITweaksMod.Log($"[fieldrations] after the load: {rest} stand-ready task(s) away from home re-asked, {kept} at home left as the game made them.");
    }
}
