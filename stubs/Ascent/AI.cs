/*
 * Stand-in for the game's AI (namespace Ascent.AI): a task queue per agent whose active task runs
 * its toils one after another on every game tick; the behaviour tree asks its decision nodes in
 * order; the work node asks each work category's task workers in the agent's priority order.
 * Tending, sleeping, moving, idling and the patient's wait are real tasks; reservations hold
 * entities for one agent. Patched methods are not inlined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Maps.Pathfinder;
using Godot;

namespace Ascent.AI
{
    public class NeedDec : Dec.Dec { public float FallPerHour; }
    public static class NeedDecOf
    {
        public static NeedDec Food => Dec.Database<NeedDec>.Get("Food");
        public static NeedDec Sleep => Dec.Database<NeedDec>.Get("Sleep");
    }

    public class WorkCategoryDec : Dec.Dec
    {
        public string Label;
        public List<TaskWorker> Workers = new List<TaskWorker>();
    }

    public class BehaviorTreeDec : Dec.Dec
    {
        public List<DecisionNode> Nodes = new List<DecisionNode>();
    }

    public abstract class DecisionNode
    {
        public abstract bool TryGetTaskFor(Agent agent, out Task task);
    }

    /// <summary>Work by the agent's priorities: categories at priority 1 first, 0 never.</summary>
    public class DecisionNode_WorkByPriority : DecisionNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent is not Human h || h.Combat.IsDrafted) return false;
            foreach (var cat in Dec.Database<WorkCategoryDec>.List
                         .Select(c => (c, p: h.Priorities.GetPriorityFor(c))).Where(x => x.p > 0).OrderBy(x => x.p).Select(x => x.c))
                foreach (var w in cat.Workers)
                    if (w.TryGetTaskFor(agent, out task) && task != null) return true;
            return false;
        }
    }

    /// <summary>Sleep when tired, whatever the work priorities.</summary>
    public class DecisionNode_Sleep : DecisionNode
    {
        public override bool TryGetTaskFor(Agent agent, out Task task) => new TaskWorker_Sleep().TryGetTaskFor(agent, out task);
    }

    /// <summary>Stand about for a moment.</summary>
    public class DecisionNode_Idle : DecisionNode
    {
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = new TaskIdle(agent, agent.PositionWorld.ToMapSpace(), 0) { WaitTime = new Ascent.Engine.FloatRange(5f, 5f) };
            return true;
        }
    }

    public class TaskWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = MakeTask(agent);
            return task != null;
        }
        protected virtual Task MakeTask(Agent agent) => null;
    }

    /// <summary>The game's own tend work: patients already lying in a bed with an untreated wound.</summary>
    public class TaskWorker_TendInjuries : TaskWorker
    {
        protected override Task MakeTask(Agent agent)
        {
            if (agent.Map == null || agent.Health.IsDowned) return null;
            var claimed = agent.Map.GetSpawnedEntities<Human>().Select(h => (h.ActiveTask as TaskTendInjuries)?.Patient).Where(p => p != null).ToHashSet();
            foreach (var p in agent.Map.GetSpawnedEntities<Human>())
            {
                if (p == agent || claimed.Contains(p) || p.Health is not ComplexHealthTracker c || p.Health.IsDead) continue;
                if (!c.AllInjuries.Any(i => !i.IsTreated)) continue;
                bool inBed = agent.Map.GetSpawnedEntities<Bed>().Any(b => b.GetOccupiedTiles().Contains(p.PositionWorld.ToMapSpace()));
                if (inBed && agent.PathFinder.IsPathReachable(p.PositionWorld, PathEndBehavior.Adjacent)) return new TaskTendInjuries(agent, p);
            }
            return null;
        }
    }

    /// <summary>A tired agent walks to the nearest free bed.</summary>
    public class TaskWorker_Sleep : TaskWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool TryGetTaskFor(Agent agent, out Task task)
        {
            task = null;
            if (agent.Map == null || agent.Needs.GetNormalizedValue(NeedDecOf.Sleep) > 0.3f) return false;
            var bed = agent.Map.GetSpawnedEntities<Bed>()
                .Where(b => !ReservationManager.IsReservedBySomeoneElse(b, agent))
                .Closest(agent.PositionWorld, b => agent.PathFinder.IsPathReachable(b.PositionWorld, PathEndBehavior.Adjacent));
            if (bed == null) return false;
            task = new TaskSleep(agent, bed);
            return true;
        }
    }

    public abstract class Toil
    {
        protected Agent Agent;
        public ActionAnimType AnimType;
        public float Progress;
        protected Toil(Agent agent) { Agent = agent; }
        /// <summary>One tick of work; true once the toil is done.</summary>
        public abstract bool DoWork(double deltaTime);
    }

    public class ToilWait : Toil
    {
        private readonly double seconds;
        private double waited;
        public ToilWait(Agent agent, double seconds) : base(agent) { this.seconds = seconds; }
        public override bool DoWork(double deltaTime) => (waited += deltaTime) >= seconds;
    }

    /// <summary>Walks tile by tile (one tile per game second) along a path to the target.</summary>
    public class ToilMove : Toil
    {
        private readonly Vector3 targetPosition;
        private readonly PathEndBehavior endBehavior;
        private List<Vector3I> path;
        public bool HasPurpose { get; set; }
        public ToilMove(Agent agent, Vector3 targetPosition, PathEndBehavior endBehavior) : base(agent)
        {
            this.targetPosition = targetPosition;
            this.endBehavior = endBehavior;
        }

        public override bool DoWork(double deltaTime)
        {
            path ??= Agent.PathFinder.FindPath(targetPosition, endBehavior);
            if (path == null) return true; // unreachable: give up
            if (path.Count == 0)
            {
                if (endBehavior == PathEndBehavior.Exact) Agent.MoveTo(targetPosition);
                return true;
            }
            var next = path[0];
            path.RemoveAt(0);
            Agent.Rotate(new Vector3(0f, Ascent.Engine.MathUtility.CalculateFacingTo(Agent.PositionWorld, next.ToWorldSpace()), 0f));
            Agent.MoveTo(next.ToWorldSpace());
            return false;
        }
    }

    public class ToilSleepOnBed : Toil
    {
        private readonly Bed bed;
        public ToilSleepOnBed(Agent agent, Bed bed) : base(agent) { this.bed = bed; }

        /// <summary>Rests in the bed; done once rested.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool DoWork(double deltaTime)
        {
            if (bed.IsDestroyed) return true;
            Agent.MoveTo(bed.SleepPosition);
            ReservationManager.ReserveFor(bed, Agent);
            AnimType = ActionAnimTypeOf.Sleep;
            Agent.Needs.AddValue(NeedDecOf.Sleep, (float)(deltaTime / 3600.0 * 8));
            return Agent.Needs.GetNormalizedValue(NeedDecOf.Sleep) >= 1f;
        }
    }

    /// <summary>Tends one wound: work equal to the wound's amount, then the bandage.</summary>
    public class ToilTend : Toil
    {
        private readonly Entity patient;
        private readonly Injury injury;
        private readonly Item medicine;
        private bool completed;

        public ToilTend(Agent agent, Entity patient, Injury injury, Item medicine) : base(agent)
        {
            this.patient = patient;
            this.injury = injury;
            this.medicine = medicine;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool DoWork(double deltaTime)
        {
            if (completed) return true;
            if (patient.IsDestroyed) return true;
            Agent.Rotate(new Vector3(0f, GetFacingAngle(), 0f));
            Progress += (float)deltaTime;
            if (Progress < injury.Amount) return false;
            CompleteWork();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetFacingAngle() => Ascent.Engine.MathUtility.CalculateFacingTo(Agent.PositionWorld, patient.PositionWorld);

        /// <summary>The bandage: quality from the medicine and the medic's skill; the medicine is used up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompleteWork()
        {
            completed = true;
            int skill = (Agent as Human)?.Skills.GetLevel(SkillDecOf.Medical) ?? 0;
            // Medicine already used up by an earlier tend no longer counts.
            var med = medicine != null && !medicine.IsDestroyed ? medicine : null;
            float quality = Math.Clamp((med?.ItemDec?.TreatmentQuality ?? 0.3f) + skill * 0.03f, 0.05f, 1f);
            injury.Treat(quality);
            if (medicine != null && !medicine.IsDestroyed) EntitySpawner.DestroyDeferred(medicine.TakeQuantity(1));
        }
    }

    /// <summary>Takes the nearest stack of medicine into the medic's hands.</summary>
    public class ToilTakeMedicine : Toil
    {
        private readonly Item item;
        public ToilTakeMedicine(Agent agent, Item item) : base(agent) { this.item = item; }
        public override bool DoWork(double deltaTime)
        {
            if (item.IsDestroyed && item.Holder == null) return true;
            Agent.Haul.TakeOne(item);
            return true;
        }
    }

    public abstract class Task
    {
        protected Agent Agent;
        private Toil currentToil;
        private IEnumerator<Toil> toils;
        private bool started;
        public Toil CurrentToil => currentToil;
        public bool IsInterruptible { get; set; } = true;
        public bool IsFinished { get; private set; }
        protected Task(Agent agent) { Agent = agent; }

        public virtual void Initialize() { }
        public abstract IEnumerable<Toil> GetToils();
        public virtual bool IsEquivalent(Task other) => other != null && other.GetType() == GetType();

        /// <summary>One tick: starts the task on its first call, works the current toil, moves on when it is done.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(double deltaTime)
        {
            if (!started)
            {
                started = true;
                Initialize();
                toils = GetToils().GetEnumerator();
                if (!Next()) return;
            }
            if (currentToil == null) { IsFinished = true; return; }
            if (currentToil.DoWork(deltaTime)) Next();
        }

        private bool Next()
        {
            currentToil = toils.MoveNext() ? toils.Current : null;
            if (currentToil == null) IsFinished = true;
            return !IsFinished;
        }
    }

    public class TaskMove : Task
    {
        private readonly Vector3 target;
        public TaskMove(Agent agent, Vector3 target, bool runMode, bool followCommander) : base(agent) { this.target = target; }
        public override IEnumerable<Toil> GetToils() { yield return new ToilMove(Agent, target, PathEndBehavior.Exact); }
        public override bool IsEquivalent(Task other) => other is TaskMove m && m.target.IsEqualApprox(target);
    }

    public class TaskIdle : Task
    {
        private readonly Vector3I tile;
        public Ascent.Engine.FloatRange WaitTime = new Ascent.Engine.FloatRange(5f, 5f);
        public TaskIdle(Agent agent, Vector3I tile, int nudgeDepth) : base(agent) { this.tile = tile; }
        public override IEnumerable<Toil> GetToils() { yield return new ToilWait(Agent, WaitTime.RandomInRange()); }
        public override bool IsEquivalent(Task other) => other is TaskIdle i && i.tile == tile;
    }

    public class TaskSleep : Task
    {
        private readonly Bed bed;
        public TaskSleep(Agent agent, Bed bed) : base(agent) { this.bed = bed; }
        public override IEnumerable<Toil> GetToils()
        {
            ReservationManager.ReserveFor(bed, Agent);
            yield return new ToilMove(Agent, bed.SleepPosition, PathEndBehavior.Exact);
            yield return new ToilSleepOnBed(Agent, bed);
        }
        public override bool IsEquivalent(Task other) => other is TaskSleep s && s.bed == bed;
    }

    /// <summary>The patient's side of a tend: lie still while the medic works.</summary>
    public class TaskPatient : Task
    {
        private readonly Agent medic;
        public TaskPatient(Agent patient, Agent medic) : base(patient) { this.medic = medic; IsInterruptible = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<Toil> GetToils() => Wait();

        private IEnumerable<Toil> Wait()
        {
            while (medic.ActiveTask is TaskTendInjuries t && t.Patient == Agent && !medic.IsDestroyed)
                yield return new ToilWait(Agent, 1.0);
        }
    }

    /// <summary>A medic treats a patient's untreated wounds: fetch medicine, walk over, tend each.</summary>
    public class TaskTendInjuries : Task
    {
        private readonly Agent patient;
        private ComplexHealthTracker patientHealth;
        private IEnumerable<Injury> activeInjuries;
        private Item medicine;
        public Agent Patient => patient;

        public TaskTendInjuries(Agent medic, Agent patient) : base(medic) { this.patient = patient; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize()
        {
            patientHealth = patient.Health as ComplexHealthTracker;
            activeInjuries = patientHealth?.AllInjuries.Where(i => !i.IsTreated).OrderByDescending(i => i.BleedRate).ThenByDescending(i => i.Amount).ToList()
                             ?? new List<Injury>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerable<Toil> GetToils()
        {
            foreach (var t in GatherMedicine(activeInjuries.Count())) yield return t;
            if (patient != Agent)
            {
                yield return new ToilMove(Agent, patient.PositionWorld, PathEndBehavior.Adjacent);
                if (!patient.Health.IsDowned && !(patient.ActiveTask is TaskPatient)) patient.Tasks.Enqueue(new TaskPatient(patient, Agent), true);
            }
            foreach (var inj in activeInjuries.ToList())
            {
                if (inj.IsTreated) continue;
                medicine = Agent.Haul.HauledItem is { IsMedicine: true } m ? m : null;
                yield return new ToilTend(Agent, patient, inj, medicine);
            }
        }

        /// <summary>Walks to the nearest medicine unless some is already in hand or in the inventory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<Toil> GatherMedicine(int medicineRequired)
        {
            if (medicineRequired <= 0 || Agent.Haul.HauledItem is { IsMedicine: true }) yield break;
            if (Agent.Inventory.StoredItems.Any(i => i.IsMedicine && i.StackCount > 0)) { HaulBestInventoryMedicine(medicineRequired); yield break; }
            var med = EntitySelector.GetSpawnedOrStoredItems(i => i.IsMedicine && i.StackCount > 0 && !ReservationManager.IsReservedBySomeoneElse(i, Agent))
                .OrderBy(i => ((i.Holder as Entity) ?? i).PositionWorld.DistanceSquaredTo(Agent.PositionWorld)).FirstOrDefault();
            if (med == null) yield break;
            var at = ((med.Holder as Entity) ?? med).PositionWorld;
            yield return new ToilMove(Agent, at, PathEndBehavior.Adjacent);
            yield return new ToilTakeMedicine(Agent, med);
        }

        /// <summary>Takes the best medicine from the medic's own inventory into the hands.</summary>
        private void HaulBestInventoryMedicine(int count)
        {
            var best = Agent.Inventory.StoredItems.Where(i => i.IsMedicine && i.StackCount > 0).OrderByDescending(i => i.ItemDec.TreatmentQuality).FirstOrDefault();
            if (best != null) Agent.Haul.TakeOne(best);
        }

        public override bool IsEquivalent(Task other) => other is TaskTendInjuries t && t.patient == patient;
    }

    public class TaskQueue
    {
        private readonly Agent owner;
        private readonly List<Task> _tasks = new List<Task>();
        public TaskQueue(Agent owner) { this.owner = owner; }
        public Task Current => _tasks.Count > 0 ? _tasks[0] : null;

        /// <summary>Adds a task at the end, or makes it the only one with clearPrevious.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Enqueue(Task task, bool clearPrevious = false)
        {
            if (clearPrevious)
            {
                if (Current != null && Current.IsEquivalent(task)) { Drop(_tasks.Skip(1).ToList()); return; }
                Clear();
            }
            _tasks.Add(task);
            ReservationManager.ReleaseUntasked(owner);
        }

        /// <summary>Puts a task at the head, before the current one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Insert(Task task) { _tasks.Insert(0, task); ReservationManager.ReleaseUntasked(owner); }

        public void Clear() => Drop(_tasks.ToList());

        /// <summary>Takes tasks off the queue; each one's reservations go with it.</summary>
        private void Drop(List<Task> tasks)
        {
            foreach (var t in tasks) { _tasks.Remove(t); ReservationManager.ReleaseTask(t); }
        }

        internal void Run(double dt)
        {
            var t = Current;
            if (t == null) return;
            t.Update(dt);
            if (t.IsFinished) Drop(new List<Task> { t });
        }
    }

    public static class ReservationManager
    {
        private static readonly Dictionary<Entity, Agent> _by = new Dictionary<Entity, Agent>();
        /// <summary>The task the agent was running when it reserved; it holds the reservation (null: none, held until he is up and takes one).</summary>
        private static readonly Dictionary<Entity, Task> _heldBy = new Dictionary<Entity, Task>();
        public static void ReserveFor(Entity target, Agent agent)
        {
            if (target == null || agent == null) return;
            _by[target] = agent;
            _heldBy[target] = agent.ActiveTask;
        }
        /// <summary>A task that leaves its agent's queue (done, dropped or replaced) gives up what it reserved.</summary>
        internal static void ReleaseTask(Task task)
        {
            if (task != null) Release(kv => kv.Value == task);
        }
        /// <summary>What a body reserved with no task (lying downed) is free once he is up and takes a task.</summary>
        internal static void ReleaseUntasked(Agent agent)
        {
            if (!agent.Health.IsDowned) Release(kv => kv.Value == null && _by.TryGetValue(kv.Key, out var a) && a == agent);
        }
        private static void Release(Func<KeyValuePair<Entity, Task>, bool> held)
        {
            foreach (var k in _heldBy.Where(held).Select(kv => kv.Key).ToList()) { _by.Remove(k); _heldBy.Remove(k); }
        }
        public static bool IsReservedBySomeoneElse(Entity target, Agent agent)
            => target != null && _by.TryGetValue(target, out var a) && a != agent && !a.IsDestroyed && !a.Health.IsDead;
        public static void CleanReservationForAgent(Entity target, Agent agent)
        {
            if (target != null && _by.TryGetValue(target, out var a) && a == agent) _by.Remove(target);
        }
        internal static void CleanAllFor(Entity e)
        {
            _by.Remove(e);
            foreach (var k in _by.Where(kv => kv.Value == e).Select(kv => kv.Key).ToList()) _by.Remove(k);
        }
        public static void Clear() { _by.Clear(); _heldBy.Clear(); }
    }
}
