/*
 * STAND-IN for the game's AI: tasks and the sleep toil, the behaviour tree's decision nodes, the
 * task workers that find food and beds, agent groups and item reservations. Each node does the
 * game's plain part; the mod's patches change what they give.
 */
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Dec;

namespace Ascent.AI
{
    public abstract class Task
    {
        public Agent Agent;

        protected Task(Agent agent) => Agent = agent;

        public bool IsInterruptible { get; private set; }

        /// <summary>Writes or reads the task with a save; the stand-in keeps no fields of its own.</summary>
        public virtual void Record(Recorder recorder) { }
    }

    public class TaskEat : Task
    {
        public TaskEat(Agent agent, Item item) : base(agent) => Item = item;

        public Item Item { get; }
    }

    public class TaskSleep : Task
    {
        private readonly Bed bed;

        public TaskSleep(Agent agent, Bed bed) : base(agent) => this.bed = bed;

        public Bed Bed => bed;
    }

    /// <summary>Drafted, standing ready for orders.</summary>
    public class TaskCombatIdle : Task
    {
        public TaskCombatIdle(Agent agent) : base(agent) { }
    }

    public class TaskFight : Task
    {
        public TaskFight(Agent agent, Agent target) : base(agent) => Target = target;

        public Agent Target { get; }
    }

    public abstract class Toil
    {
        public Agent Agent;
    }

    public class ToilSleepOnBed : Toil
    {
        /// <summary>Sleep gained a second on a bed of rest quality 1.</summary>
        public const float GainPerSecond = 0.004f;

        private readonly Bed bed;

        public ToilSleepOnBed(Agent agent, Bed bed)
        {
            Agent = agent;
            this.bed = bed;
        }

        /// <summary>Sleep rises with the time and the bed's rest quality; true once rested.</summary>
        public bool DoWork(double deltaTime)
        {
            float max = Agent.AgentDec.Needs[NeedDecOf.Sleep].Max;
            float gain = (float)(GainPerSecond * bed.Stats.GetValue(StatDecOf.RestQuality) * deltaTime);
            Agent.Needs[NeedDecOf.Sleep] = System.Math.Min(max, Agent.Needs[NeedDecOf.Sleep] + gain);
            return Agent.Needs[NeedDecOf.Sleep] >= max;
        }
    }

    public abstract class DecisionNode
    {
        public abstract bool TryGetTaskFor(Agent agent, out Task task);
    }

    /// <summary>The first child node that gives a task.</summary>
    public class DecisionNode_SubTree : DecisionNode
    {
        private readonly DecisionNode[] _children;

        public DecisionNode_SubTree(params DecisionNode[] children) => _children = children;

        protected virtual bool Applies(Agent agent) => true;

        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (!Applies(agent)) return false;
            foreach (DecisionNode child in _children)
                if (child.TryGetTaskFor(agent, out task)) return true;
            return false;
        }
    }

    /// <summary>What a drafted agent does.</summary>
    public class DecisionNode_Drafted : DecisionNode_SubTree
    {
        public DecisionNode_Drafted(params DecisionNode[] children) : base(children) { }

        protected override bool Applies(Agent agent) => agent.IsDrafted;
    }

    /// <summary>Nothing else to do: stand ready.</summary>
    public class DecisionNode_StandReady : DecisionNode
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = new TaskCombatIdle(agent);
            return true;
        }
    }

    /// <summary>The hunger line: food at or below it, the agent looks for something to eat.</summary>
    public class DecisionNode_Eat : DecisionNode
    {
        private readonly TaskWorker_Eat _worker = new();

        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            return agent.Needs.GetNormalizedValue(NeedDecOf.Food) <= 0.3f && _worker.TryGetTaskFor(agent, out task);
        }
    }

    /// <summary>Sleep at or below the tired line: the agent looks for a bed.</summary>
    public class DecisionNode_Sleep : DecisionNode
    {
        private readonly TaskWorker_Sleep _worker = new();

        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            return agent.Needs.GetNormalizedValue(NeedDecOf.Sleep) <= 0.3f && _worker.TryGetTaskFor(agent, out task);
        }
    }

    /// <summary>Guards fight the nearest known enemy within the objective grown by maxRange.</summary>
    public class DecisionNode_FightNearbyEnemies : DecisionNode
    {
        private int maxRange;

        public DecisionNode_FightNearbyEnemies(int maxRange) => this.maxRange = maxRange;

        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent.Group == null) return false;
            AabbI reach = agent.Group.Objective.Bounds.Grow(maxRange);
            Agent enemy = Nearby.Nearest(agent, agent.Group.KnownEnemies.Where(e => e != null && reach.HasPoint(e.PositionWorld.ToMapSpace())));
            if (enemy != null) task = new TaskFight(agent, enemy);
            return task != null;
        }
    }

    internal static class Nearby
    {
        internal static T Nearest<T>(Agent agent, IEnumerable<T> of) where T : Entity =>
            of.OrderBy(e => e.PositionWorld.DistanceSquaredTo(agent.PositionWorld)).FirstOrDefault();
    }

    /// <summary>Finds the nearest edible item the agent can walk to and nobody else is eating.</summary>
    public class TaskWorker_Eat
    {
        public bool TryGetTaskFor(Agent agent, out Task task)
        {
            Item food = Nearby.Nearest(agent, agent.Map?.GetSpawnedEntities<Item>()
                .Where(i => !i.IsDestroyed && i.HasComponent<EdibleComponent>() && !ReservationManager.IsReservedBySomeoneElse(i, agent)
                            && agent.PathFinder.IsPathReachable(i.PositionWorld)) ?? Enumerable.Empty<Item>());
            task = food == null ? null : new TaskEat(agent, food);
            return task != null;
        }
    }

    /// <summary>Finds the nearest spawned bed on the agent's map that nobody else sleeps in.</summary>
    public class TaskWorker_Sleep
    {
        public bool TryGetTaskFor(Agent agent, out Task task)
        {
            Bed bed = Nearby.Nearest(agent, agent.Map?.GetSpawnedEntities<Bed>()
                .Where(b => !b.IsDestroyed && !agent.Map.GetSpawnedEntities<Agent>().Any(o => o != agent && o.ActiveTask is TaskSleep s && s.Bed == b))
                ?? Enumerable.Empty<Bed>());
            task = bed == null ? null : new TaskSleep(agent, bed);
            return task != null;
        }
    }

    public class AgentGroup
    {
        public List<Agent> KnownEnemies { get; } = new();
        public GroupObjective Objective { get; } = new();
    }

    public class GroupObjective
    {
        public AabbI Bounds { get; set; }
    }

    public static class ReservationManager
    {
        /// <summary>True while another agent's active task eats that item.</summary>
        public static bool IsReservedBySomeoneElse(Item item, Agent agent) =>
            item.Map != null && item.Map.GetSpawnedEntities<Agent>().Any(o => o != agent && o.ActiveTask is TaskEat e && e.Item == item);
    }
}
