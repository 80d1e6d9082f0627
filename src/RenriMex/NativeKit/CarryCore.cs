/*
 * Runs every carry as a CarryJob in a static list that OnTick advances each tick. In phase 0 the
 * carrier walks to the body. An optional timed lift then parks the carrier while Rise eases from 0
 * to 1. In phase 1 the body follows the carrier tile by tile until Place sets it down on
 * PlaceTile. Start, Drop and Clear keep the shared body and carrier claim dictionaries in step
 * with the list, and every move goes through CarryOrders.Give, so any other order on a carrier's
 * queue sets ForeignOrder and is treated as an override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.AI;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;

namespace RenriMex.NativeKit;

public static class CarryCore
{
    /// <summary>
    /// Defaults to a no-op, so logging before a logger is assigned does nothing.
    /// </summary>
    public static System.Action<string> Log = _ => { };
    /// <summary>
    /// Owner tag written into the shared claim dictionaries; a claim is "ours" only when its value
    /// equals this string.
    /// </summary>
    public static string ModId = "?";
    /// <summary>
    /// Clock used for timed lifts; while it is null, a reached body is lifted at once even when
    /// LiftSeconds is positive.
    /// </summary>
    public static Func<double> OwnClock;

    /// <summary>
    /// Distance per tick the carrier slides toward LiftAt during a timed lift.
    /// </summary>
    private const float LiftStepPerTick = 0.012f;
    /// <summary>
    /// Key of the shared dictionary mapping each claimed body to the ModId that claimed it.
    /// </summary>
    private const string BodiesKey = "renrimex.native.carry.bodies";
    /// <summary>
    /// Key of the shared dictionary mapping each claimed carrier to its owning ModId.
    /// </summary>
    private const string CarriersKey = "renrimex.native.carry.carriers";

    // The hard wall is a game-time budget, not a wall-clock one.
    private static readonly List<CarryJob> _jobs = new();
    /// <summary>
    /// 3 × 60 × 60 = 10800 game seconds; OnTick aborts any non-hold job older than this.
    /// </summary>
    private const double MaxCarryGameSeconds = 3 * 60.0 * 60.0;
    /// <summary>
    /// Per-job limit on re-issued moves or re-parks; Lift and BeginLift reset the count, so each
    /// stage gets its own 30.
    /// </summary>
    private const int MaxReissues = 30;

    /// <summary>
    /// True while any job is lifting or in phase 1; recomputed at the end of OnTick and in
    /// CancelFor, and cleared by Clear.
    /// </summary>
    public static bool AnyCarrying { get; private set; }

    public static IReadOnlyList<CarryJob> Jobs => _jobs;

    /// <summary>
    /// Returns 0 when there is no active world or time, or when reading it throws, so StartSeconds
    /// can be 0.
    /// </summary>
    public static double NowSeconds()
    {
        try { return World.Active?.Time?.CurrentTime.TotalSeconds ?? 0.0; }
        catch { return 0.0; }
    }

    /// <summary>
    /// Resolved through Shared.Get on every access; the locks below are taken on the instance it
    /// returns.
    /// </summary>
    private static Dictionary<object, string> Bodies
        => Shared.Get<Dictionary<object, string>>(BodiesKey);
    private static Dictionary<object, string> Carriers
        => Shared.Get<Dictionary<object, string>>(CarriersKey);

    /// <summary>
    /// True when the agent is claimed in either role under any ModId, this add-on's included.
    /// </summary>
    public static bool IsHeldByAnyMod(Agent a)
    {
        if (a == null) return false;
        lock (Bodies) if (Bodies.ContainsKey(a)) return true;
        lock (Carriers) return Carriers.ContainsKey(a);
    }

    /// <summary>
    /// Only claims whose owner differs from ModId count, so Start may still replace this add-on's
    /// own jobs for the same agents.
    /// </summary>
    public static bool IsHeldByOtherMod(Agent a)
    {
        if (a == null) return false;
        lock (Bodies) if (Bodies.TryGetValue(a, out var o) && o != ModId) return true;
        lock (Carriers) return Carriers.TryGetValue(a, out var o) && o != ModId;
    }

    /// <summary>
    /// Overwrites existing entries, so the latest claimant's ModId is the one stored.
    /// </summary>
    private static void Mark(CarryJob j)
    {
        lock (Bodies) Bodies[j.Body] = ModId;
        lock (Carriers) Carriers[j.Carrier] = ModId;
    }

    /// <summary>
    /// Removes an entry only while it still carries this ModId, leaving a claim another add-on
    /// wrote since then in place.
    /// </summary>
    private static void Unmark(CarryJob j)
    {
        lock (Bodies)
        {
            if (Bodies.TryGetValue(j.Body, out var o) && o == ModId) Bodies.Remove(j.Body);
        }
        lock (Carriers)
        {
            if (Carriers.TryGetValue(j.Carrier, out var o) && o == ModId) Carriers.Remove(j.Carrier);
        }
    }

    // Removes a job AND releases its claims, and a carrier still parked for its lift.
    private static void Drop(int i)
    {
        // Abort has already released its own; a job dropped by Start or CancelFor mid-lift has not.
        if (_jobs[i].Lifting) ReleaseParked(_jobs[i]);
        // Must run before RemoveAt, because Unmark reads the job through index i.
        Unmark(_jobs[i]);
        _jobs.RemoveAt(i);
    }

    // --- queries ----------------------------------------------------------
    public static bool IsCarrying(Agent body) => _jobs.Any(j => j.Body == body);
    /// <summary>
    /// True in every stage, including the walk to the body before anything is lifted.
    /// </summary>
    public static bool IsCarrier(Agent a) => _jobs.Any(j => j.Carrier == a);

    /// <summary>
    /// Returns the body even during phase 0; Start keeps at most one job per carrier, so the first
    /// match is the only one.
    /// </summary>
    public static Agent CarriedBy(Agent carrier)
        => _jobs.FirstOrDefault(j => j.Carrier == carrier)?.Body;

    /// <summary>
    /// ClaimedBed is never set here; it comes from callers such as the configure hook.
    /// </summary>
    public static bool IsBedClaimed(Bed bed) => bed != null && _jobs.Any(j => j.ClaimedBed == bed);

    /// <summary>
    /// Matches only jobs whose lift has completed; LiftingJobOf covers the timed rise before that.
    /// </summary>
    public static CarryJob LiftedJobOf(Agent body)
    {
        for (int i = 0; i < _jobs.Count; i++)
            if (_jobs[i].Phase == 1 && _jobs[i].Body == body)
                return _jobs[i];
        return null;
    }

    // Whether this skeleton belongs to a body currently being lifted or carried.
    public static bool IsDrapedSkeleton(Godot.Skeleton3D skel) => DrapeWeight(skel) > 0f;

    // How far the drape applies to this skeleton: 1 once carried, the current
    // rise while lifting, 0 otherwise.
    public static float DrapeWeight(Godot.Skeleton3D skel)
    {
        // Skeleton is filled in by BeginLift or Lift, so a job still walking to its body never
        // matches.
        if (skel == null) return 0f;
        for (int i = 0; i < _jobs.Count; i++)
            if (_jobs[i].Skeleton == skel)
                return _jobs[i].Phase == 1 ? 1f : (_jobs[i].Lifting ? _jobs[i].Rise : 0f);
        return 0f;
    }

    public static CarryJob LiftingJobOf(Agent body)
    {
        for (int i = 0; i < _jobs.Count; i++)
            if (_jobs[i].Lifting && _jobs[i].Body == body)
                return _jobs[i];
        return null;
    }

    // Starts a carry from WHEREVER the carrier is standing, to `dest`.
    public static CarryJob Start(Agent carrier, Agent body, Vector3I dest,
                                 bool hold = false, HashSet<Vector3I> cell = null,
                                 System.Action<CarryJob> configure = null,
                                 bool issueNow = true)
    {
        // Null arguments return null without logging.
        if (carrier == null || body == null) return null;
        // Both roles are checked, so a body carrying nothing and a carrier held by another add-on
        // are refused alike.
        if (IsHeldByOtherMod(body) || IsHeldByOtherMod(carrier))
        {
            Log($"[carry] {carrier} / {body} is held by another mod's carry — refusing");
            return null;
        }

        // The carrier walks to a standable tile at the destination, confined to
        // `cell` when one is given.
        var adjust = cell != null ? Reachable(dest, cell) : StandBeside(dest);
        // Reachable falls back to dest itself when no tile within four rings qualifies, so this
        // refuses only when the chosen tile lies outside cell.
        if (cell != null && !cell.Contains(adjust))
        {
            Log($"[carry] cannot reach {dest} from INSIDE its room — refusing (a body is not delivered through a wall)");
            return null;
        }
        // The carrier's goal becomes Dest (adjust), while the body is finally set down on
        // PlaceTile (dest).
        if (adjust != dest)
            Log($"[carry] tile {dest} not standable → carrier approaches {adjust}, body placed on {dest}");

        // A carrier holds ONE body, and a body has ONE carrier.
        for (int i = _jobs.Count - 1; i >= 0; i--)
            if (_jobs[i].Carrier == carrier || _jobs[i].Body == body) { CarryVisualPatch.ResetToGround(_jobs[i].Body); Drop(i); }

        // WasDrafted is a snapshot; any later change in the carrier's draft state counts as an
        // override.
        var job = new CarryJob
        {
            Carrier = carrier, Body = body,
            Dest = adjust, PlaceTile = dest,
            Phase = 0, Hold = hold, Cell = cell,
            StartSeconds = NowSeconds(),
            WasDrafted = carrier.Combat?.IsDrafted ?? false,
        };
        // Configure BEFORE the move is issued.
        configure?.Invoke(job);
        // BodyApproach reads job.Approach, so an approach set by configure takes effect here. With
        // issueNow false, Move is never the active task, so the first OnTick reads a mismatch and
        // re-issues it, using one reissue.
        if (issueNow)
            IssueMove(job, BodyApproach(job));
        else
            job.Move = new TaskMove(carrier, BodyApproach(job), runMode: false, followCommander: false);
        // Earlier jobs for either agent were already dropped and unmarked above, so this claim is
        // not undone by their cleanup.
        _jobs.Add(job);
        Mark(job);
        Log($"[carry] {carrier} ordered to carry {body} to {dest}");
        return job;
    }

    // The point the carrier walks to: the job's own approach if set, otherwise
    // a standable tile beside the body.
    private static Vector3 BodyApproach(CarryJob job)
    {
        // An approach point set by the caller always wins over the computed stand tile.
        if (job.Approach.HasValue) return job.Approach.Value;
        var bodyTile = job.Body.PositionWorld.ToMapSpace();
        var stand = StandBeside(bodyTile);
        // When the body's own tile is walkable, the carrier heads for the body's exact world
        // position rather than the tile's centre.
        return stand == bodyTile ? job.Body.PositionWorld
                                 : stand.ToWorldSpace();
    }

    // A tile the carrier can stand on near `at`: ground under it, no
    // obstruction on it, and in the same room as `at`.
    internal static Vector3I StandBeside(Vector3I at)
    {
        // Without an active map, or when `at` is already walkable, `at` is returned unchanged.
        var map = World.Active?.ActiveMap;
        if (map == null || Walkable(map, at)) return at;
        var room = RoomAt(map, at);
        // A null room accepts any walkable tile; when nothing qualifies, Nearest returns `at`
        // itself, walkable or not.
        return Nearest(map, at, t => Walkable(map, t)
            && (room == null || RoomAt(map, t) == room));
    }

    // True once the carrier stands on the target's stand tile, or next to the
    // target in the same room.
    private static bool Arrived(Vector3I carrierTile, Vector3I targetTile)
    {
        // Also covers standing on the target tile itself, since StandBeside returns a walkable
        // target unchanged.
        if (carrierTile == StandBeside(targetTile)) return true;
        if (!carrierTile.IsNextTo(targetTile)) return false;
        // Adjacent but not identical: only an arrival if it's the SAME room.
        var map = World.Active?.ActiveMap;
        var a = RoomAt(map, carrierTile);
        var b = RoomAt(map, targetTile);
        // An unknown room on either side is treated as the same room.
        return a == null || b == null || a == b;
    }

    /// <summary>
    /// Null when there is no map, no room manager or no room data, and when the lookup throws.
    /// </summary>
    private static Room RoomAt(Map map, Vector3I tile)
    {
        try
        {
            return map?.RoomManager != null
                && map.RoomManager.TryGetRoomData(tile, out var data) ? data?.parentRoom : null;
        }
        catch { return null; }
    }

    // Hands a move to the carrier through the guarded queue path.
    private static void IssueMove(CarryJob job, Vector3 targetWorld)
        => job.Move = CarryOrders.Give(job.Carrier, new TaskMove(job.Carrier, targetWorld,
            runMode: false, followCommander: false));

    // Any order written onto a carrier's queue that is not ours.
    internal static void NoteForeignOrder(Agent agent, Ascent.AI.Task task)
    {
        // The flag stays set until the job is dropped; OnTick and TickLift both read it as a
        // player override.
        if (_jobs.Count == 0 || agent == null) return;
        for (int i = 0; i < _jobs.Count; i++)
            if (_jobs[i].Carrier == agent) _jobs[i].ForeignOrder = true;
    }

    /// <summary>
    /// Any true test means a real override that aborts the job; otherwise OnTick treats a task
    /// mismatch as transient and re-issues the move.
    /// </summary>
    private static bool Overridden(CarryJob job)
    {
        var a = job.Carrier;
        if (job.ForeignOrder) return true;
        if ((a.Combat?.IsDrafted ?? false) != job.WasDrafted) return true;
        if (a.Mental?.InMentalState ?? false) return true;
        return a.ActiveTask is TaskTendInjuries;
    }

    // --- tick -------------------------------------------------------------
    public static void OnTick()
    {
        // CarryWobble is cleared only on the step from carrying to idle, not on every empty tick.
        if (_jobs.Count == 0)
        {
            if (AnyCarrying) CarryWobble.Clear();
            AnyCarrying = false;
            return;
        }

        // Iterates backwards so Drop(i) never shifts a job that is still to be visited.
        for (int i = _jobs.Count - 1; i >= 0; i--)
        {
            var job = _jobs[i];
            if (!Valid(job)) { Abort(job, "carrier/body invalid"); Drop(i); continue; }

            // Hold jobs are exempt from the budget and may last indefinitely.
            if (!job.Hold && NowSeconds() - job.StartSeconds > MaxCarryGameSeconds)
            {
                Abort(job, "timeout (game-time budget exceeded)");
                Drop(i);
                continue;
            }

            var carrierTile = job.Carrier.PositionWorld.ToMapSpace();
            // In phase 0 the target is the body's current tile, so a body that moves is tracked.
            var targetTile = job.Phase == 0 ? job.Body.PositionWorld.ToMapSpace() : job.Dest;

            // A carried body follows its carrier tile by tile.
            if (job.Phase == 1 && carrierTile != job.LastCarrierTile)
            {
                // The body is moved only when the carrier enters a new tile, not on every tick.
                job.Body.MoveTo(job.Carrier.PositionWorld);
                job.LastCarrierTile = carrierTile;
            }

            // A held body stays in the carrier's arms; nothing else to do.
            if (job.Phase == 1 && job.Hold) continue;

            // While lifting, arrival and re-issue logic is skipped; TickLift keeps the carrier
            // parked, and once LiftT reaches 1 the lift completes on the carrier's current tile.
            if (job.Lifting)
            {
                string liftFail = TickLift(job);
                if (liftFail != null) { Abort(job, liftFail); Drop(i); }
                else if (job.LiftT >= 1f) Lift(job, job.Carrier.PositionWorld.ToMapSpace());
                continue;
            }

            // With an approach point, arrival means being within 0.75 horizontally (offsets 0.5
            // and 0.5 give 0.707, so arrived), or having left the move task while adjacent.
            bool arrived = job.Phase == 0 && job.Approach.HasValue
                ? Flat(job.Carrier.PositionWorld, job.Approach.Value) < 0.75f
                  || job.Carrier.ActiveTask != job.Move && Arrived(carrierTile, targetTile)
                : Arrived(carrierTile, targetTile);

            if (arrived)
            {
                // A non-null string from OnReach aborts with that string as the reason; an
                // exception from the hook becomes the reason too.
                if (job.Phase == 0)
                {
                    Log($"[carry] {job.Carrier} reached {job.Body}: standing at {carrierTile}, body at {targetTile}");
                    string fail = null;
                    try { fail = job.OnReach?.Invoke(job); }
                    catch (Exception ex) { fail = "reach hook failed: " + ex.Message; }
                    if (fail != null)
                    {
                        Abort(job, fail); Drop(i);
                    }
                    else if (job.LiftSeconds > 0.0 && OwnClock != null)
                        BeginLift(job);
                    else
                        Lift(job, carrierTile);
                }
                else if (!job.Hold)
                {
                    // Programmatic consumers hook this: the body is in place.
                    if (Place(job))
                    {
                        // OnPlaced runs only when Place succeeded, but the job is dropped either
                        // way.
                        try { job.OnPlaced?.Invoke(job); }
                        catch (Exception ex) { Log($"[carry] place hook failed: {ex.Message}"); }
                    }
                    Drop(i);
                }
            }
            else if (job.Carrier.ActiveTask != job.Move || job.ForeignOrder)
            {
                // Reached when the carrier left its move task or a foreign order was seen; only
                // Overridden decides between abort and re-issue.
                bool real = Overridden(job);
                Log($"[carry] {job.Word} interrupted: active={job.Carrier.ActiveTask?.GetType().Name ?? "null"} "
                  + $"foreignOrder={job.ForeignOrder} "
                  + $"drafted={job.Carrier.Combat?.IsDrafted} reissues={job.Reissues} "
                  + $"-> {(real ? "ABORT (real override)" : "re-issue")}");
                if (real)
                {
                    // Every other real override, whether a foreign order, a draft change or a
                    // mental state, is reported as a player reassignment.
                    string why = job.Carrier.ActiveTask is TaskTendInjuries
                        ? "carrier pulled away to treat a medical emergency"
                        : "carrier reassigned by player";
                    Abort(job, why); Drop(i);
                }
                else if (++job.Reissues > MaxReissues) { Abort(job, "cannot reach"); Drop(i); }
                else IssueMove(job, job.Phase == 0
                                    ? BodyApproach(job)
                                    : job.Dest.ToWorldSpace());
            }
        }

        // Counts only lifting or phase-1 jobs, so carriers still walking to their body leave this
        // false. The sway is cleared on the step from carrying to idle.
        bool wasCarrying = AnyCarrying;
        AnyCarrying = _jobs.Any(j => j.Phase == 1 || j.Lifting);
        if (wasCarrying && !AnyCarrying) CarryWobble.Clear();
    }

    /// <summary>
    /// Horizontal distance only; height differences are ignored.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b)
        => new Vector2(a.X - b.X, a.Z - b.Z).Length();

    // The body is picked up: it now follows the carrier, who heads for the
    // destination unless told to hold.
    private static void Lift(CarryJob job, Vector3I carrierTile)
    {
        // Also reached from a finished timed lift, so Lifting is cleared here.
        job.Lifting = false;
        job.Phase = 1;
        job.Word = "carry";
        job.LastCarrierTile = carrierTile;
        job.CarrierRoot = CarryVisualPatch.GetCarrierRoot(job.Carrier);
        job.Skeleton = DrapePosePatch.GetSkeleton(job.Body);
        job.Body.MoveTo(job.Carrier.PositionWorld);
        // A holding carrier gets no move, and OnTick skips phase-1 hold jobs, so it stays until
        // the job is cancelled or becomes invalid.
        if (!job.Hold)
            IssueMove(job, job.Dest.ToWorldSpace());
        job.Reissues = 0;
        Log($"[carry] {job.Carrier} picked up {job.Body} — {(job.Hold ? "HOLDING" : "moving to dest")} "
          + $"(carrierRoot={job.CarrierRoot != null} skeleton={job.Skeleton != null})");
    }

    /// <summary>
    /// LiftBegan comes from OwnClock, so lift progress follows that clock rather than game time.
    /// </summary>
    private static void BeginLift(CarryJob job)
    {
        job.Lifting = true;
        job.LiftBegan = OwnClock.Invoke();
        job.LiftT = 0f;
        job.Rise = 0f;
        job.HasGround = false;
        job.CarrierRoot = CarryVisualPatch.GetCarrierRoot(job.Carrier);
        job.Skeleton = DrapePosePatch.GetSkeleton(job.Body);
        job.Reissues = 0;
        HoldStill(job);
        Log($"[carry] {job.Carrier} lifts {job.Body} ({job.LiftSeconds:0.0} s)");
    }

    // Parks the carrier on its tile for the duration of the lift.
    private static void HoldStill(CarryJob job)
    {
        // Give may return an equivalent task that is already active; storing it in Move keeps the
        // ActiveTask comparison in TickLift matching.
        var hold = new TaskIdle(job.Carrier, job.Carrier.PositionWorld.ToMapSpace(), nudgeDepth: 0)
        {
            WaitTime = new FloatRange(600f, 600f),   // parked, never completes
        };
        job.Move = CarryOrders.Give(job.Carrier, hold);
    }

    // Advances a timed lift; returns why it must be aborted, or null.
    private static string TickLift(CarryJob job)
    {
        var a = job.Carrier;
        // The same tests as Overridden, combined into one reason; tending injuries is reported
        // separately below.
        if (job.ForeignOrder
            || (a.Combat?.IsDrafted ?? false) != job.WasDrafted
            || (a.Mental?.InMentalState ?? false))
            return "carrier reassigned by player";
        if (a.ActiveTask is TaskTendInjuries)
            return "carrier pulled away to treat a medical emergency";
        // Losing the parked task re-parks the carrier, with each re-park counting toward
        // MaxReissues.
        if (a.ActiveTask != job.Move)
        {
            if (++job.Reissues > MaxReissues) return "the carrier would not stay to lift";
            HoldStill(job);
        }
        // The carrier slides toward LiftAt by at most LiftStepPerTick per tick and stops once
        // within 0.01.
        if (job.LiftAt.HasValue && Flat(a.PositionWorld, job.LiftAt.Value) > 0.01f)
            a.MoveTo(a.PositionWorld.MoveToward(job.LiftAt.Value, LiftStepPerTick));
        if (job.LiftFace.HasValue)
            a.Rotate(new Vector3(0f, MathUtility.CalculateFacingTo(a.PositionWorld, job.LiftFace.Value), 0f));
        // Elapsed time over LiftSeconds, clamped to 0–1: with LiftSeconds 2 and 1 s elapsed, LiftT
        // is 0.5.
        job.LiftT = (float)Math.Min(1.0, Math.Max(0.0, (OwnClock.Invoke() - job.LiftBegan) / job.LiftSeconds));
        // Maps LiftT from RiseFrom–RiseTo onto 0–1 (0.2–0.8 with LiftT 0.5 gives 0.5), with the
        // span kept at least 0.01 to avoid dividing by zero.
        float r = Mathf.Clamp((job.LiftT - job.RiseFrom) / Math.Max(0.01f, job.RiseTo - job.RiseFrom), 0f, 1f);
        // Smoothstep: r 0.5 gives 0.25 × 2 = 0.5, while the ends stay 0 and 1 with zero slope.
        job.Rise = r * r * (3f - 2f * r);
        return null;
    }

    /// <summary>
    /// A carrier without Health counts as downed; only player-faction carriers pass, and a
    /// StillValid hook that throws makes the job invalid.
    /// </summary>
    private static bool Valid(CarryJob job)
    {
        var carrier = job.Carrier;
        var body = job.Body;
        if (carrier == null || body == null) return false;
        if (carrier.Map == null || body.Map == null) return false;
        if (carrier.Health?.IsDowned ?? true) return false;
        if (carrier.Faction != FactionDecOf.Player) return false;
        try { return job.StillValid == null || job.StillValid.Invoke(job); }
        catch { return false; }
    }

    public static bool Walkable(Map map, Vector3I t)
        => map.HasGroundSupportAt(t) && !map.HasNavigationObstructionAt(t);

    public static Vector3I NearestWalkable(Vector3I tile) => Reachable(tile, null);

    /// <summary>
    /// Without an active map the tile is returned unchanged; with a cell, only walkable tiles
    /// inside it qualify.
    /// </summary>
    public static Vector3I Reachable(Vector3I tile, HashSet<Vector3I> cell = null)
    {
        var map = World.Active?.ActiveMap;
        if (map == null) return tile;
        return Nearest(map, tile, t => Walkable(map, t) && (cell == null || cell.Contains(t)));
    }

    // Searches rings of growing radius (up to 4) around `tile`.
    private static Vector3I Nearest(Map map, Vector3I tile, Func<Vector3I, bool> ok)
    {
        // Ring r holds the tiles at Chebyshev distance exactly r, which is 8r tiles, so at most 8
        // + 16 + 24 + 32 = 80 tiles are tested after the centre.
        if (ok(tile)) return tile;
        for (int r = 1; r <= 4; r++)
            for (int dx = -r; dx <= r; dx++)
                for (int dz = -r; dz <= r; dz++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != r) continue;
                    var t = new Vector3I(tile.X + dx, tile.Y, tile.Z + dz);
                    // Each candidate takes the terrain height of its column, so the ring follows
                    // slopes rather than staying at the start's Y.
                    t.Y = map.GetTerrainHeightAtPosition(t.X, t.Z);
                    if (ok(t)) return t;
                }
        return tile;
    }

    /// <summary>
    /// Returns false without moving the body when a room is set and the carrier stands outside it;
    /// the body is only reset to the ground where it is.
    /// </summary>
    private static bool Place(CarryJob job)
    {
        var map = World.Active?.ActiveMap;
        var tile = job.PlaceTile;
        if (job.Cell != null && !job.Cell.Contains(job.Carrier.PositionWorld.ToMapSpace()))
        {
            Log($"[carry] ★ refusing to place {job.Body} — the carrier is OUTSIDE the room. THIS IS A BUG: the approach "
              + "tile should already have been inside it.");
            CarryVisualPatch.ResetToGround(job.Body);
            return false;
        }
        // Without ground under PlaceTile, the body is set down on the carrier's own tile.
        if (map == null || !map.HasGroundSupportAt(tile))
            tile = job.Carrier.PositionWorld.ToMapSpace();
        job.Body.MoveTo(tile.ToWorldSpace());
        CarryVisualPatch.ResetToGround(job.Body);
        Log($"[carry] placed {job.Body} at {tile}");
        return true;
    }

    /// <summary>
    /// Only cleans up and notifies; every caller drops the job afterwards.
    /// </summary>
    private static void Abort(CarryJob job, string why)
    {
        // A parked lift is replaced by a move to the carrier's current spot, but only while the
        // parked task is still active.
        if (job.Lifting)
        {
            job.Lifting = false;
            ReleaseParked(job);
        }
        CarryVisualPatch.ResetToGround(job.Body);
        Log($"[carry] aborted ({why}) — {job.Body} left at {job.Body?.PositionWorld.ToMapSpace()}");
        try { job.OnAborted?.Invoke(job, why); }
        catch {}
    }

    // Releases the carrier from the parked lift.
    private static void ReleaseParked(CarryJob job)
    {
        try
        {
            if (job.Carrier?.ActiveTask == job.Move)
                CarryOrders.Give(job.Carrier, new TaskMove(job.Carrier,
                    job.Carrier.PositionWorld, false, false));
        }
        catch {}
    }

    /// <summary>
    /// Drops jobs without calling Abort, so OnAborted never runs for a cancelled carry.
    /// </summary>
    public static void CancelFor(Agent body)
    {
        if (body == null) return;
        for (int i = _jobs.Count - 1; i >= 0; i--)
        {
            if (_jobs[i].Body != body) continue;
            CarryVisualPatch.ResetToGround(_jobs[i].Body);
            Drop(i);
        }
        AnyCarrying = _jobs.Any(j => j.Phase == 1 || j.Lifting);
    }

    // Forgets every job and puts every body back on the ground.
    public static void Clear()
    {
        // Each job is unmarked before the list is cleared, releasing every claim this add-on
        // holds.
        foreach (var job in _jobs)
        {
            CarryVisualPatch.ResetToGround(job.Body);
            Unmark(job);
        }
        _jobs.Clear();
        AnyCarrying = false;
        CarryWobble.Clear();
    }
}
