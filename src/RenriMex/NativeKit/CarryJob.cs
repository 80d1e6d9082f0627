/*
 * One carry run by CarryCore: who carries whom, where to, which stage it is in, the timed lift's
 * progress, and the hooks a caller sets before the first move is issued.
 */
using System;
using System.Collections.Generic;
using Ascent.AI;
using Ascent.Entities;
using Godot;

namespace RenriMex.NativeKit;

public sealed class CarryJob
{
    public Agent Carrier, Body;
    /// <summary>Where the carrier stands at the end, and the tile the body is laid on.</summary>
    public Vector3I Dest, PlaceTile;
    /// <summary>0 walking to the body, 1 carrying.</summary>
    public int Phase;
    public bool Hold;
    public HashSet<Vector3I> Cell;
    public double StartSeconds;
    public bool WasDrafted, ForeignOrder;
    /// <summary>The carrier's current move, compared with its active task.</summary>
    public Task Move;
    public int Reissues;
    public string Word = "walk to body";
    public Vector3I LastCarrierTile;
    public Bed ClaimedBed;
    /// <summary>A point the carrier walks to instead of a tile beside the body.</summary>
    public Vector3? Approach;
    // The timed lift.
    public double LiftSeconds, LiftBegan;
    public bool Lifting, HasGround;
    public float LiftT, Rise, RiseFrom, RiseTo = 1f;
    public Vector3? LiftAt, LiftFace;
    // The visuals.
    public Node3D CarrierRoot;
    public Skeleton3D Skeleton;
    // Hooks.
    public Func<CarryJob, bool> StillValid;
    public Func<CarryJob, string> OnReach;
    public Action<CarryJob> OnPlaced;
    public Action<CarryJob, string> OnAborted;
}
