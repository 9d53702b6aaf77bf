/*
 * STAND-IN for the game's entities: anything spawned on a map, agents and colonists with their
 * needs, packs and path finding, items, weapons, beds and plants.
 */
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Maps;
using Godot;

namespace Ascent.Entities
{
    public class Entity
    {
        protected readonly List<object> Components = new();

        public Entity(global::Dec.Dec dec, string label)
        {
            Dec = dec;
            Label = label;
        }

        public global::Dec.Dec Dec { get; }
        public string Label { get; }
        public string ShortNameOrLabel => Label ?? Dec?.DecName;
        public Map Map { get; private set; }
        public Vector3 PositionWorld { get; private set; }
        public Vector3 Rotation { get; private set; }
        public bool IsSpawned => Map != null;
        public bool IsDestroyed { get; set; }
        public Health Health { get; } = new();
        public Stats Stats { get; } = new();

        public bool HasComponent<T>() => Components.OfType<T>().Any();
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public void Spawn(Map map, Vector3 position, Vector3 rotation, bool respawningAfterLoad)
        {
            Map = map;
            PositionWorld = position;
            Rotation = rotation;
            map.Add(this);
        }

        public void Despawn()
        {
            Map?.Remove(this);
            Map = null;
        }
    }

    public class Health
    {
        public bool IsDowned { get; set; }
        public bool IsDead { get; set; }
    }

    public class Stats : Dictionary<StatDec, float>
    {
        public float GetValue(StatDec stat) => TryGetValue(stat, out float value) ? value : 0f;
    }

    public class Agent : Entity
    {
        public Agent(AgentDec dec, FactionDec faction, string label) : base(dec, label)
        {
            AgentDec = dec;
            Faction = faction;
            Needs = new Needs(this);
            Inventory = new Inventory(this);
            PathFinder = new PathFinder(this);
        }

        public AgentDec AgentDec { get; }
        public FactionDec Faction { get; }
        public AgentGroup Group { get; set; }
        public bool IsDrafted { get; set; }
        public AgentCombat Combat { get; } = new();
        public AgentAttack Attack { get; } = new();
        public AgentHaul Haul { get; set; } = new();
        public Task ActiveTask { get; set; }
        public Needs Needs { get; }
        public PathFinder PathFinder { get; }
        public Inventory Inventory { get; }
        public bool IsDeadOrDowned => Health.IsDowned || Health.IsDead;

        /// <summary>The game's decision pass: the behaviour tree's pick becomes the active task.</summary>
        public Task Think() => ActiveTask = AgentDec.BehaviorTree.TryGetTaskFor(this, out Task task) ? task : null;
    }

    public class Human : Agent
    {
        public Human(AgentDec dec, FactionDec faction, string label) : base(dec, faction, label) { }

        public Traits Traits { get; } = new();
    }

    public class Traits : List<Trait>
    {
        public IEnumerable<Trait> GetAllTraits() => this;
    }

    public class Trait
    {
        /// <summary>Factors on need decay rates; null when the trait changes none.</summary>
        public Dictionary<NeedDec, float> NeedMods { get; set; }
    }

    /// <summary>Need values in the need's own units, 0 to its Max.</summary>
    public class Needs : Dictionary<NeedDec, float>
    {
        private readonly Agent _agent;

        public Needs(Agent agent)
        {
            _agent = agent;
            foreach (AgentNeed need in agent.AgentDec.Needs.Values)
                this[need.Dec] = need.Max;
        }

        public float GetNormalizedValue(NeedDec need) => this[need] / _agent.AgentDec.Needs[need].Max;
    }

    public class AgentCombat
    {
        public Entity AttackTarget { get; set; }
        public bool HasOverwatchTarget { get; set; }
    }

    public class AgentAttack
    {
        public bool IsAttacking { get; set; }
    }

    public class AgentHaul
    {
        public Item HauledItem { get; set; }
    }

    /// <summary>Walks the map's tiles, four ways, around whatever obstructs them.</summary>
    public class PathFinder
    {
        private readonly Agent _agent;

        public PathFinder(Agent agent) => _agent = agent;

        public bool IsPathReachable(Vector3 target)
        {
            Map map = _agent.Map;
            Vector3I goal = target.ToMapSpace(), start = _agent.PositionWorld.ToMapSpace();
            var seen = new HashSet<Vector3I> { start };
            var open = new Queue<Vector3I>(seen);
            while (map != null && open.Count > 0)
            {
                Vector3I at = open.Dequeue();
                if (at == goal) return true;
                foreach (Vector3I step in new[] { Vector3I.Left, Vector3I.Right, Vector3I.Forward, Vector3I.Back })
                    if (map.GetTileAt(at + step) is Tile { IsNavigationObstructed: false } && seen.Add(at + step))
                        open.Enqueue(at + step);
            }
            return false;
        }
    }

    public class Item : Entity
    {
        public Item(ItemDec dec, int count) : base(dec, null)
        {
            ItemDec = dec;
            StackCount = count;
            if (dec.Edible != null) Components.Add(new EdibleComponent(dec.Edible));
        }

        public ItemDec ItemDec { get; }
        public int StackCount { get; set; }
    }

    public class EdibleComponent
    {
        public EdibleComponent(EdibleProps props) => EdibleProps = props;

        public EdibleProps EdibleProps { get; }
    }

    public class EdibleProps
    {
        public float Preferability { get; set; }
        /// <summary>Normalized food one of it gives.</summary>
        public float Nutrition { get; set; }
    }

    public enum WeaponSlot { Primary, Secondary }

    public class Weapon : Item
    {
        public Weapon(WeaponDec dec) : base(dec, 1) { }

        public WeaponDec WeaponDec => (WeaponDec)ItemDec;
        /// <summary>The inventory that holds it, if any.</summary>
        public Inventory Inventory { get; set; }
        public bool HasAmmoAvailable { get; set; }
    }

    public class Bed : Entity
    {
        public Bed(BedDec dec) : base(dec, null) => Stats[StatDecOf.RestQuality] = dec.RestQuality;
    }

    public class Plant : Entity
    {
        public Plant() : base(null, "plant") { }
    }

    /// <summary>An agent's pack (in stack units, up to Capacity) and weapon slots.</summary>
    public class Inventory
    {
        public Inventory(Agent owner) => Owner = owner;

        public Agent Owner { get; }
        public Weapon PrimaryWeapon { get; private set; }
        public Weapon SecondaryWeapon { get; private set; }
        public List<Item> StoredItems { get; } = new();
        public int Capacity { get; set; } = 20;

        public bool IsStored(Item item) => StoredItems.Contains(item);

        public bool TryEquipWeapon(Weapon weapon, WeaponSlot slot, bool dropCurrent)
        {
            if (slot == WeaponSlot.Primary) PrimaryWeapon = weapon;
            else SecondaryWeapon = weapon;
            weapon.Inventory = this;
            return true;
        }

        /// <summary>Puts <paramref name="count"/> of a stored stack down as a pile at the owner's feet.</summary>
        public bool TryDropItem(Item item, int count, out Item dropped, bool nearOwner, bool forbid)
        {
            dropped = null;
            if (!IsStored(item) || count < 1 || count > item.StackCount || Owner.Map == null) return false;
            if (count == item.StackCount) { StoredItems.Remove(item); dropped = item; }
            else { item.StackCount -= count; dropped = new Item(item.ItemDec, count); }
            dropped.Spawn(Owner.Map, Owner.PositionWorld, Vector3.Zero, false);
            return true;
        }

        public int GetStorableQuantity(ItemDec dec) => Capacity - StoredItems.Sum(i => i.StackCount);

        /// <summary>Takes <paramref name="count"/> of a pile into the pack, onto a stack of the same kind.</summary>
        public bool TryAddToInventory(Item item, int count, bool silent)
        {
            if (count < 1 || count > item.StackCount || GetStorableQuantity(item.ItemDec) < count) return false;
            bool whole = count == item.StackCount;
            if (whole && item.IsSpawned) item.Despawn();
            if (!whole) item.StackCount -= count;
            Item stack = StoredItems.FirstOrDefault(i => i.ItemDec == item.ItemDec);
            if (stack != null) stack.StackCount += count;
            else StoredItems.Add(whole ? item : new Item(item.ItemDec, count));
            return true;
        }
    }
}
