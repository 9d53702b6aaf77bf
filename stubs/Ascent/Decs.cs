/*
 * STAND-IN for the game's decs: needs, stats, factions, items, weapons, agents and beds, and the
 * fixed ones the game refers to by name (the colonist's needs and behaviour tree among them).
 */
using System.Collections.Generic;
using Ascent.AI;

namespace Ascent.Entities
{
    public class NeedDec : global::Dec.Dec { }

    public class StatDec : global::Dec.Dec { }

    public class FactionDec : global::Dec.Dec { }

    public class ItemDec : global::Dec.Dec
    {
        /// <summary>What one of it gives when eaten; null for what is not food.</summary>
        public EdibleProps Edible { get; set; }
    }

    public class WeaponDec : ItemDec
    {
        public bool IsRanged { get; set; }
        public float Range { get; set; }
    }

    public class BedDec : global::Dec.Dec
    {
        public float RestQuality { get; set; } = 1f;

        public Entity MakeEntity() => new Bed(this);
    }

    public class AgentDec : global::Dec.Dec
    {
        public Dictionary<NeedDec, AgentNeed> Needs { get; } = new();
        public DecisionNode BehaviorTree { get; set; }
    }

    /// <summary>One need of an agent kind: its top value and how fast it falls.</summary>
    public class AgentNeed
    {
        public AgentNeed(NeedDec dec, float max, float decayRatePerHour)
        {
            Dec = dec;
            Max = max;
            DecayRatePerHour = decayRatePerHour;
        }

        public NeedDec Dec { get; }
        public float Max { get; }
        public float DecayRatePerHour { get; }
    }

    public static class NeedDecOf
    {
        public static readonly NeedDec Food = new() { DecName = "Food" };
        public static readonly NeedDec Sleep = new() { DecName = "Sleep" };
    }

    public static class StatDecOf
    {
        public static readonly StatDec RestQuality = new() { DecName = "RestQuality" };
    }

    public static class FactionDecOf
    {
        public static readonly FactionDec Player = new() { DecName = "Player" };
    }

    public static class AgentDecOf
    {
        /// <summary>A colonist: drafted, they stand ready; else they eat when hungry and sleep when tired.</summary>
        public static readonly AgentDec Colonist = new()
        {
            DecName = "Colonist",
            BehaviorTree = new DecisionNode_SubTree(new DecisionNode_Drafted(new DecisionNode_StandReady()),
                new DecisionNode_Eat(), new DecisionNode_Sleep()),
            Needs =
            {
                [NeedDecOf.Food] = new AgentNeed(NeedDecOf.Food, 1f, 0.072f),
                [NeedDecOf.Sleep] = new AgentNeed(NeedDecOf.Sleep, 1f, 0.036f),
            },
        };
    }
}
