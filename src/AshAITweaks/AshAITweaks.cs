/*
 * Applies Harmony patches to game inventory and AI methods, and makes sure only one copy in the
 * process does so. ApplyAll checks and sets a shared mark in AppDomain data under a lock, stands
 * down if an older assembly is loaded, then hands each patch to Install. Install uses the loader's
 * patcher when one exists and the local Harmony instance otherwise. Every step fails soft: a
 * missing target or a thrown exception is logged and the game's own method keeps running.
 */
using System;
using System.Reflection;
using System.Linq;
using NativeKit = RenriMex.NativeKit;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Godot;
using HarmonyLib;

namespace AshAITweaks
{
    /// <summary>Entry point of the mod.</summary>
    public static class AITweaksMod
    {
        /// <summary>
        /// Serialises the check-and-set on the AppDomain key so two routes calling at once cannot
        /// both get past it.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Kept in AppDomain data rather than a static field, so every loaded copy of this assembly
        /// sees the same mark; its value is the winning route or "older copy".
        /// </summary>
        private const string AppliedKey = "renrimex.aitweaks.applied";
        /// <summary>
        /// Simple assembly names that count as an older copy, matched exactly.
        /// </summary>
        private static readonly string[] OlderAssemblies = { "AshAITweaks" };

        /// <summary>Apply the patches through the named route, once per process.
        /// A second route that finds the work done stands down and says so.</summary>
        public static void ApplyAll(string route)
        {
            lock (Gate)
            {
                // Any earlier mark ends the call without patching: a repeat of the same route
                // returns silently, and a different route logs before returning.
                if (AppDomain.CurrentDomain.GetData(AppliedKey) is string first)
                {
                    if (first != route)
                        Log($"already applied through the {first}; the copy loaded through " +
                            $"the {route} stands down.");
                    return;
                }
                // an older copy may still be running: never stack a second,
                // out-of-date copy on top of it.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Assemblies whose simple name is not in the list are skipped.
                    if (Array.IndexOf(OlderAssemblies, asm.GetName().Name) < 0) continue;
                    Log($"an older copy of AI Tweaks ({asm.GetName().Name}, {asm.GetName().Version}) is " +
                        $"already running, most likely installed through the RenriMex Hub; this copy " +
                        $"stands down. Update AI Tweaks in the Hub, or remove one copy.");
                    // Marking the key means later routes in this process also stand down without
                    // scanning the assemblies again.
                    AppDomain.CurrentDomain.SetData(AppliedKey, "older copy");
                    return;
                }
                // Set inside the lock, before any patching, so a concurrent caller is turned away
                // even though installation runs after the lock is released.
                AppDomain.CurrentDomain.SetData(AppliedKey, route);
            }
            Harmony harmony = new("renrimex.aitweaks");
            // The loader may be null; then patches go through the local Harmony instance, and the
            // final log line reports which path was used.
            NativeKit.LoaderCopy loader = NativeKit.LoaderCopy.TryCreate(harmony.Id);
            // engine-side equip guard: one weapon can no longer end up held by
            // two inventories at once. Runs ahead of the AI/field-rations patches.
            try { NoDoublePickupPatch.Install(harmony, loader); }
            catch (Exception e) { Log("[dupguard] install threw (vanilla retained): " + e.Message); }
            // Each Install is wrapped on its own, so one missing or failing target leaves the
            // remaining patches in place.
            Install(harmony, loader, "sleephunger", "eat before bed", EatBeforeBedPatch.Target(), typeof(EatBeforeBedPatch));
            Install(harmony, loader, "sleephunger", "wake to eat", WakeToEatPatch.Target(), typeof(WakeToEatPatch));
            Install(harmony, loader, "fieldrations", "a starving party eats from its packs away from home",
                FieldRationsPatch.Target(), typeof(FieldRationsPatch));
            Install(harmony, loader, "fieldrations", "away from home, never a bed that is already there",
                FloorNotTheirBedsPatch.Target(), typeof(FloorNotTheirBedsPatch));
            Install(harmony, loader, "fieldrations", "standing ready stays re-asked after a load",
                FieldRationsResumePatch.Target(), typeof(FieldRationsResumePatch));
            Install(harmony, loader, "downed", "guards fight the enemy still standing", DownedTargetPatch.Target(), typeof(DownedTargetPatch));
            // Reached only by the route that won the key, once all patches have been tried.
            FieldRationsSave.Register();
            Log("AI Tweaks initialised through the " + route + (loader != null
                ? " (patches through the loader's Harmony copy)." : "."));
        }

        /// <summary>
        /// Looks up static methods named exactly Prefix and Postfix on the patch class; either may
        /// be absent and is then passed as null.
        /// </summary>
        internal static void Install(Harmony harmony, NativeKit.LoaderCopy loader, string tag, string what,
            MethodBase target, Type patch)
        {
            try
            {
                if (target == null) { Log($"[{tag}] ⛔ {what}: game method not found — INACTIVE (vanilla retained)."); return; }
                MethodInfo post = patch.GetMethod("Postfix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo pre = patch.GetMethod("Prefix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                // The loader gets a four-slot array in fixed order: prefix, postfix, then two
                // empty slots.
                if (loader != null)
                    loader.Patch(target, new[] { pre, post, null, null });
                else
                    harmony.Patch(target,
                        pre == null ? null : new HarmonyMethod(pre),
                        post == null ? null : new HarmonyMethod(post));
                // Logged only after Patch returned without throwing.
                Log($"[{tag}] {what}: installed on {target.DeclaringType?.Name}.{target.Name}.");
            }
            catch (Exception e) { Log($"[{tag}] {what}: install threw (vanilla retained): {e.Message}"); }
        }

        internal static void Log(string m)
        {
            // Each sink sits in its own try, so a failure to write the temp-folder file does not
            // stop the Godot print, and Log itself never throws.
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ashaitweaks.log"), DateTime.Now.ToString("HH:mm:ss") + "  " + m + System.Environment.NewLine); } catch { }
            try { GD.Print("[AI Tweaks] " + m); } catch { }
        }
    }

    /// <summary>Refuses to equip a weapon that another inventory still holds.</summary>
    internal static class NoDoublePickupPatch
    {
        /// <summary>
        /// Limits logging to the first refusal in the process.
        /// </summary>
        private static bool _announced;

        internal static void Install(Harmony harmony, NativeKit.LoaderCopy loader)
        {
            // Found by exact parameter list; if no such overload exists, target is null and the
            // guard is reported inactive.
            var target = AccessTools.Method(typeof(Inventory), "TryEquipWeapon",
                new[] { typeof(Weapon), typeof(WeaponSlot), typeof(bool) });
            if (target == null)
            {
                AITweaksMod.Log("[dupguard] ⛔ Inventory.TryEquipWeapon(Weapon, WeaponSlot, bool) not found — guard INACTIVE.");
                return;
            }
            var pre = AccessTools.Method(typeof(NoDoublePickupPatch), "Prefix");
            if (loader != null)
                loader.Patch(target, new[] { pre, null, null, null });
            else
                harmony.Patch(target, new HarmonyMethod(pre), null);
            AITweaksMod.Log("[dupguard] installed on Inventory.TryEquipWeapon.");
        }

        /// <summary>Refuse an equip that would leave the weapon in two
        /// inventories at once: a destroyed weapon is refused, and a weapon
        /// that another inventory holds in a hand slot or stores is left
        /// where it is.</summary>
        private static bool Prefix(Inventory __instance, Weapon weapon, ref bool __result)
        {
            try
            {
                // A null weapon goes straight to the game's method.
                if (weapon == null) return true;
                // Returning false skips the game's method, and false in __result reports the equip
                // as failed.
                if (weapon.IsDestroyed) { __result = false; return false; }
                Inventory from = weapon.Inventory;
                // Refused only when another inventory still holds the weapon. Example: A holds a
                // sword as primary and B tries to equip it, so from is A, which is not B, and
                // A.PrimaryWeapon matches, so B is refused.
                if (from != null && from != __instance
                    && (from.PrimaryWeapon == weapon || from.SecondaryWeapon == weapon || from.IsStored(weapon)))
                {
                    if (!_announced)
                    {
                        _announced = true;
                        AITweaksMod.Log($"[dupguard] ✔ refused a second equip of " +
                            $"{weapon.ShortNameOrLabel} (already held by " +
                            $"{from.Owner?.ShortNameOrLabel}) — first use; not logged again.");
                    }
                    __result = false;
                    return false;
                }
            }
            catch { /* never break an equip */ }
            // Also reached after an exception, so any failure falls back to the game's own equip.
            return true;
        }
    }

    /// <summary>Guards stop swinging at a downed enemy: they fight the nearest
    /// one that is still up.</summary>
    internal static class DownedTargetPatch
    {
        private static bool _announced;
        /// <summary>
        /// Reads the private maxRange field of the node instance; the accessor is built once.
        /// </summary>
        private static readonly AccessTools.FieldRef<DecisionNode_FightNearbyEnemies, int> MaxRange =
            AccessTools.FieldRefAccess<DecisionNode_FightNearbyEnemies, int>("maxRange");

        internal static MethodBase Target()
            => AccessTools.Method(typeof(DecisionNode_FightNearbyEnemies), nameof(DecisionNode_FightNearbyEnemies.TryGetTaskFor));

        /// <summary>
        /// Returning true lets the game's TryGetTaskFor decide; returning false replaces its answer
        /// with the task and __result set here.
        /// </summary>
        private static bool Prefix(DecisionNode_FightNearbyEnemies __instance, Agent agent, ref Task task, ref bool __result)
        {
            try
            {
                AgentGroup group = agent?.Group;
                // No group, no known enemies, or zero-size objective bounds: the game decides.
                if (group == null || group.KnownEnemies.Count == 0) return true;
                if (group.Objective.Bounds.Size == Vector3I.Zero) return true;
                Vector3 agentPos = agent.PositionWorld;
                Agent nearestEnemy = null, nearestUp = null;
                // Squared distances keep the same ordering as real ones without a square root.
                float dn = float.MaxValue, du = float.MaxValue;
                // One pass tracks two minima. Example: X downed at distance 2 (squared 4) and Y
                // standing at 5 (squared 25) give nearestEnemy X and nearestUp Y.
                foreach (Agent enemy in group.KnownEnemies)
                {
                    if (enemy == null) continue;
                    float d = enemy.PositionWorld.DistanceSquaredTo(agentPos);
                    if (d < dn) { dn = d; nearestEnemy = enemy; }
                    if (d < du && !enemy.IsDeadOrDowned) { du = d; nearestUp = enemy; }
                }
                if (nearestEnemy == null || !nearestEnemy.IsDeadOrDowned) return true; // the nearest foe is up: game behaviour
                // the nearest foe is down: fight the nearest one still up, if within reach
                AabbI bounds = group.Objective.Bounds.Grow(MaxRange(__instance));
                Weapon weapon = agent.Inventory.PrimaryWeapon;
                if (weapon != null && weapon.WeaponDec.IsRanged && weapon.HasAmmoAvailable)
                    bounds = bounds.Grow(Mathf.FloorToInt(weapon.WeaponDec.Range));
                // It is the standing enemy's position, converted to map space, that must lie
                // inside the grown bounds.
                if (nearestUp == null || !bounds.HasPoint(nearestUp.PositionWorld.ToMapSpace()))
                {
                    // everyone is down or whoever is up is out of reach: no fight task
                    task = null;
                    // This node then yields no task at all, rather than whatever the game's method
                    // would have chosen.
                    __result = false;
                    return false;
                }
                task = new TaskFight(agent, nearestUp);
                __result = true;
                // Only the first redirect in the process is logged.
                if (!_announced)
                {
                    _announced = true;
                    AITweaksMod.Log($"[downed] {agent.ShortNameOrLabel} fights {nearestUp.ShortNameOrLabel}, not {nearestEnemy.ShortNameOrLabel} (down) — first of this session.");
                }
                return false;
            }
            catch { return true; }
        }
    }
}
