/*
 * Two Harmony postfixes steer an animal's sleep around its food need. EatBeforeBedPatch runs after
 * the sleep decision. For a moderately fed animal whose food is predicted to fall to the hunger
 * line by the time it is rested, it swaps the chosen sleep task for an eat task. WakeToEatPatch
 * runs after each sleep toil step. Once food is very low, it polls the behaviour tree every few
 * seconds and ends the toil when the tree would choose to eat. SleepHunger holds what both share:
 * thresholds, the wake-time food estimate, reflected private fields and one-time log notices.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Ascent.AI;
using Ascent.Entities;
using Dec;

namespace AshAITweaks
{
    /// <summary>
    /// Lets an animal eat before it goes to sleep when it would otherwise wake hungry, and keeps
    /// a sleeping animal that has become hungry going on to its eat task.
    /// </summary>
    internal static class SleepHunger
    {
        internal const string OffKey = "renrimex.aitweaks.sleephunger.off";

        /// <summary>
        /// All three compare against normalized food from 0 to 1; this one only governs waking a
        /// sleeper, and the next two bound the before-bed window.
        /// </summary>
        internal const float WakeHungerAtOrBelow = 0.15f;
        internal const float HungryBelow = 0.3f;
        internal const float FullEnoughToSleep = 0.9f;

        private const float SleepGainPerSecond = 0.004f;

        /// <summary>
        /// Per-hour decay rates are divided by this to get per-second rates, the unit sleep gain is
        /// given in.
        /// </summary>
        private const double TickSecondsPerHour = 36.0;

        /// <summary>
        /// Static, so each notice is logged once per process, not once per save or per animal.
        /// </summary>
        private static bool _announcedMeal;
        private static bool _announcedWake;

        /// <summary>
        /// Only a stored bool true turns the feature off; no entry, or a value of another type,
        /// leaves it on.
        /// </summary>
        internal static bool Off => AppDomain.CurrentDomain.GetData(OffKey) is bool off && off;

        /// <summary>
        /// Estimated food level at the moment the animal, lying in <paramref name="bed"/>, would
        /// be fully rested: the current food less its decay over the time sleep needs to fill up.
        /// </summary>
        internal static float FoodAtWake(Agent agent, Bed bed)
        {
            // Bed rest quality scales sleep gain; a missing bed, a failed read or a value of zero
            // or less keeps the factor at 1.
            float gain = 1f;
            try
            {
                if (bed != null)
                {
                    float q = bed.Stats.GetValue(StatDecOf.RestQuality);
                    if (q > 0f) gain = q;
                }
            }
            catch { /* no bed, or a Dec without the stat: the plain bed rate */ }

            AgentNeed sleep = agent.AgentDec.Needs[NeedDecOf.Sleep];
            AgentNeed food = agent.AgentDec.Needs[NeedDecOf.Food];

            double gainRate = (SleepGainPerSecond * gain - DecayPerHour(agent, sleep) / TickSecondsPerHour) / sleep.Max;
            double foodRate = DecayPerHour(agent, food) / TickSecondsPerHour / food.Max;

            float foodNow = agent.Needs.GetNormalizedValue(NeedDecOf.Food);
            // When decay matches or outpaces gain the animal never becomes rested, and 0 is
            // returned so callers treat it as waking hungry.
            if (gainRate <= 0d) return 0f;
            // Seconds until sleep is full. Example: gain 1, sleep Max 1 and sleep decay 0.036 per
            // hour give gainRate 0.004 - 0.001 = 0.003 per second. Sleep at 0.4 then needs 0.6 /
            // 0.003 = 200 seconds. Food decay of 0.036 per hour (0.001 per second) takes food from
            // 0.8 to 0.6. The result is not clamped and can go below zero.
            double sleeping = (1d - agent.Needs.GetNormalizedValue(NeedDecOf.Sleep)) / gainRate;
            return (float)(foodNow - foodRate * sleeping);
        }

        private static double DecayPerHour(Agent agent, AgentNeed need)
        {
            // For a Human, each trait with a modifier for this need multiplies the rate, e.g. 1.5
            // and 0.5 together give 0.75 of the base; other agents use the base rate.
            double rate = need.DecayRatePerHour;
            if (agent is Human human)
                foreach (var trait in human.Traits.GetAllTraits())
                    if (trait.NeedMods != null && trait.NeedMods.TryGetValue(need.Dec, out float mod))
                        rate *= mod;
            return rate;
        }

        internal static void AnnounceMeal(Agent a, float atWake)
        {
            if (_announcedMeal) return;
            _announcedMeal = true;
            AITweaksMod.Log($"[sleephunger] ✔ {a.ShortNameOrLabel} eats before bed (would have woken at food {atWake:0.00}) — first use; not logged again.");
        }

        internal static void AnnounceWake(Agent a, float food)
        {
            if (_announcedWake) return;
            _announcedWake = true;
            AITweaksMod.Log($"[sleephunger] ✔ {a.ShortNameOrLabel} woke to eat at food {food:0.00} — first use; not logged again.");
        }

        /// <summary>
        /// Private fields read by reflection; GetField returns null when a field is absent, which
        /// callers check or step over with ?.
        /// </summary>
        internal static readonly FieldInfo TaskBed =
            typeof(TaskSleep).GetField("bed", BindingFlags.NonPublic | BindingFlags.Instance);
        internal static readonly FieldInfo ToilBed =
            typeof(ToilSleepOnBed).GetField("bed", BindingFlags.NonPublic | BindingFlags.Instance);
        internal static readonly FieldInfo ToilAgent =
            typeof(Toil).GetField("Agent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// One shared worker serves every eat-before-bed check.
        /// </summary>
        internal static readonly TaskWorker_Eat EatWorker = new TaskWorker_Eat();
    }

    /// <summary>
    /// When the sleep decision picks a sleep task, the eat task is chosen instead whenever the
    /// animal would otherwise wake hungry.
    /// </summary>
    internal static class EatBeforeBedPatch
    {
        internal static MethodBase Target()
            => typeof(DecisionNode_Sleep).GetMethod("TryGetTaskFor", new Type[] { typeof(Agent), typeof(Task).MakeByRefType() });

        public static void Postfix(Agent agent, ref Task task, ref bool __result)
        {
            try
            {
                // Only a successful decision that produced a sleep task is considered.
                if (!__result || !(task is TaskSleep sleep) || SleepHunger.Off) return;

                float food = agent.Needs.GetNormalizedValue(NeedDecOf.Food);
                if (food <= SleepHunger.HungryBelow)          // already hungry: left to the game
                    return;
                if (food >= SleepHunger.FullEnoughToSleep)    // full enough to sleep
                    return;

                // Example: food 0.5 now and a predicted 0.2 at wake is at or below 0.3, so an eat
                // task replaces sleep; a prediction of 0.35 keeps sleep.
                float wakeAt = SleepHunger.FoodAtWake(agent, SleepHunger.TaskBed?.GetValue(sleep) as Bed);
                if (wakeAt > SleepHunger.HungryBelow) return; // wakes fed anyway

                // When no eat task is found the sleep task stays as chosen.
                if (!SleepHunger.EatWorker.TryGetTaskFor(agent, out Task eat) || eat == null) return;
                task = eat;
                SleepHunger.AnnounceMeal(agent, wakeAt);
            }
            catch { /* never break a decision pass */ }
        }
    }

    /// <summary>
    /// Wakeup-to-eat: once a sleeping animal's food is at or below the wake threshold, the
    /// behaviour tree is asked at intervals for its next task; when that is an eat task the
    /// sleep toil's result is set to true.
    /// </summary>
    internal static class WakeToEatPatch
    {
        private const double CheckEverySeconds = 5.0;

        // One clock per animal, held for exactly as long as the animal.
        private static readonly ConditionalWeakTable<Agent, Clock> Clocks = new ConditionalWeakTable<Agent, Clock>();
        private sealed class Clock { public double Wait; }

        internal static MethodBase Target()
            => typeof(ToilSleepOnBed).GetMethod("DoWork", new Type[] { typeof(double) });

        public static void Postfix(ToilSleepOnBed __instance, double deltaTime, ref bool __result)
        {
            try
            {
                // A true result means the toil has already finished, so only a still-sleeping
                // animal is checked.
                if (__result) return;
                if (!(SleepHunger.ToilAgent?.GetValue(__instance) is Agent a)) return;

                float food = a.Needs.GetNormalizedValue(NeedDecOf.Food);
                if (food > SleepHunger.WakeHungerAtOrBelow) return;
                if (SleepHunger.Off) return;

                // A new clock starts at 0, so the first check runs at once and later ones every 5
                // seconds of summed deltaTime; it only counts down while food is at or below the
                // threshold.
                Clock clk = Clocks.GetValue(a, _ => new Clock());
                clk.Wait -= deltaTime;
                if (clk.Wait > 0d) return;
                clk.Wait = CheckEverySeconds;

                if (!a.AgentDec.BehaviorTree.TryGetTaskFor(a, out Task chosen)) return;
                if (!(chosen is TaskEat)) return;
                // Only the toil's result is changed here; the chosen eat task is not assigned by
                // this call.
                __result = true;
                SleepHunger.AnnounceWake(a, food);
            }
            catch { /* never break a decision pass */ }
        }
    }
}
