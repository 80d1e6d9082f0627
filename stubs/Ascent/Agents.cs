/*
 * Stand-in for the game's agents (namespace Ascent.Entities): humans with health, needs, skills,
 * work priorities, a task queue, mental and combat state, a haul slot and an inventory. The
 * game loop calls Tick on every spawned agent: needs fall, health bleeds and heals, and the
 * active task runs (a new one is asked of the behaviour tree when the queue is empty).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Maps;
using Ascent.Maps.Pathfinder;
using Godot;

namespace Ascent.Entities
{
    public class SkillDec : Dec.Dec { }
    public static class SkillDecOf
    {
        public static SkillDec Medical => Dec.Database<SkillDec>.Get("Medical");
    }

    public class HumanName
    {
        public string First, Last;
        public string FullName => First + " " + Last;
        public override string ToString() => FullName;
    }

    public class MentalTracker { public bool InMentalState { get; set; } }
    public class CombatTracker { public bool IsDrafted { get; set; } }
    public class HaulTracker
    {
        public Item HauledItem { get; set; }
        /// <summary>Takes one of the stack into the hands, from wherever it lies.</summary>
        internal void TakeOne(Item item)
        {
            var one = item.TakeQuantity(1);
            if (one == item) item.Detach();
            one.Holder = this;
            HauledItem = one;
        }
    }
    public class InventoryTracker
    {
        public readonly List<Item> StoredItems = new List<Item>();
        public void Add(Item item) { item.Map?.Remove(item); item.Holder = this; StoredItems.Add(item); }
    }

    public class SkillTracker
    {
        private readonly Dictionary<SkillDec, int> _levels = new Dictionary<SkillDec, int>();
        public int GetLevel(SkillDec skill) => skill != null && _levels.TryGetValue(skill, out var l) ? l : 0;
        public void SetLevel(SkillDec skill, int level) => _levels[skill] = level;
    }

    public class WorkPriorityTracker
    {
        private readonly Dictionary<WorkCategoryDec, int> _priorities = new Dictionary<WorkCategoryDec, int>();
        /// <summary>0 = never does this work; 1 is the most urgent.</summary>
        public int GetPriorityFor(WorkCategoryDec category)
        {
            if (category == null) throw new ArgumentNullException(nameof(category));
            return _priorities.TryGetValue(category, out var p) ? p : 3;
        }
        public void SetPriority(WorkCategoryDec category, int priority) => _priorities[category] = priority;
    }

    public class NeedsTracker
    {
        private readonly Dictionary<NeedDec, float> _values = new Dictionary<NeedDec, float>();
        public float GetNormalizedValue(NeedDec need)
        {
            if (need == null) throw new ArgumentNullException(nameof(need));
            return _values.TryGetValue(need, out var v) ? v : 1f;
        }
        public void AddValue(NeedDec need, float delta) => _values[need] = Math.Clamp(GetNormalizedValue(need) + delta, 0f, 1f);
        /// <summary>Every need falls by its own rate per game second.</summary>
        internal void Tick(double dt)
        {
            foreach (var need in Dec.Database<NeedDec>.List) AddValue(need, -(float)(need.FallPerHour * dt / 3600.0));
        }
    }

    public partial class Agent : Entity
    {
        public HealthTracker Health { get; protected set; }
        public NeedsTracker Needs { get; } = new NeedsTracker();
        public MentalTracker Mental { get; } = new MentalTracker();
        public CombatTracker Combat { get; } = new CombatTracker();
        public HaulTracker Haul { get; } = new HaulTracker();
        public InventoryTracker Inventory { get; } = new InventoryTracker();
        public object Group { get; set; }
        public TaskQueue Tasks { get; }
        public PathFinder PathFinder { get; }
        public Task ActiveTask => Tasks.Current;

        public Agent()
        {
            Tasks = new TaskQueue(this);
            PathFinder = new PathFinder(this);
            Health = new ComplexHealthTracker(this);
        }

        /// <summary>Drops an interruptible task so the agent decides again now.</summary>
        public void RefreshActiveTask()
        {
            var t = ActiveTask;
            if (t != null && !t.IsInterruptible) return;
            Tasks.Clear();
            Think();
        }

        /// <summary>One game tick of this agent: body, needs, then the active task.</summary>
        public virtual void Tick(double dt)
        {
            if (IsDestroyed) return;
            (Health as ComplexHealthTracker)?.Tick(dt);
            if (Health.IsDead) { Tasks.Clear(); return; }
            Needs.Tick(dt);
            if (Health.IsDowned) { if (!(ActiveTask is TaskPatient)) Tasks.Clear(); }
            // A colonist in a mental state drops his work and takes none.
            if (Mental.InMentalState) { Tasks.Clear(); return; }
            if (ActiveTask == null && !Health.IsDowned) Think();
            Tasks.Run(dt);
        }

        /// <summary>Asks the behaviour tree for a task when there is none.</summary>
        internal void Think()
        {
            var tree = global::Dec.Database<BehaviorTreeDec>.Get("HumanBehavior");
            if (tree?.Nodes == null) return;
            foreach (var node in tree.Nodes)
                if (node.TryGetTaskFor(this, out var task) && task != null) { Tasks.Enqueue(task, false); return; }
        }
    }

    public class Human : Agent
    {
        public HumanName Name { get; set; } = new HumanName { First = "Nameless", Last = "" };
        public SkillTracker Skills { get; } = new SkillTracker();
        public WorkPriorityTracker Priorities { get; } = new WorkPriorityTracker();
        public bool IsDeadOrDowned => Health.IsDead || Health.IsDowned;
        public override string ShortNameOrLabel => Name?.First ?? base.ShortNameOrLabel;
    }
}
