// Issue 6: a medic carries the downed to a bed (MedicalCarry through the doctors' work search,
// CarryCore with its orders, watch, lift clip and visuals), driven through the stand-in game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.Worlds;
using Godot;
using Xunit;

/// <summary>
/// Each fact starts from Colony.Fresh, drives the game through console commands and single ticks,
/// and checks the carry through the returned log text and through the add-on's statics, which are
/// read by reflection by their type and member names.
/// </summary>
public class CarryTests
{
    /// <summary>
    /// The CarryCore static "Jobs" is read as a plain IList, so the tests depend only on its Count
    /// and its indexer. The tests treat each entry as one running carry.
    /// </summary>
    private static IList Jobs => (IList)Colony.Static("RenriMex.NativeKit.CarryCore", "Jobs");
    /// <summary>
    /// Only the first entry is inspected, and it is null when the list is empty. It is dynamic, so
    /// Phase, Lifting, Move, PlaceTile, LiftAt, Approach and LiftFace are resolved at run time, and
    /// a misspelt member only fails when the test runs.
    /// </summary>
    private static dynamic Job => Jobs.Count > 0 ? Jobs[0] : null;

    /// <summary>
    /// The first mod assembly that defines the type is used, and First throws if none does.
    /// GetMethod looks the method up by name alone, public or not, so an overloaded name would
    /// throw an AmbiguousMatchException instead of picking an overload.
    /// </summary>
    private static object Call(string type, string method, params object[] args)
        => Game.ModAssemblies.Select(a => a.GetType(type)).First(t => t != null)
            .GetMethod(method, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
            .Invoke(null, args);

    /// <summary>Ticks one at a time until done holds (or max ticks); returns the console output and log lines seen.</summary>
    private static string TickUntil(Func<bool> done, int max)
    {
        var seen = new StringBuilder();
        // done is checked before every tick. If it already holds, no tick runs and the result is
        // empty. Otherwise at most max ticks run, and each tick's console output and new log lines
        // are appended.
        for (int i = 0; i < max && !done(); i++) seen.AppendLine(Colony.Run("tick 1"));
        return seen.ToString();
    }

    /// <summary>
    /// Phase 1 is the leg with the body on the carrier's shoulder. The mental-state case below
    /// shows that Phase 0 is the walk to the body.
    /// </summary>
    private static bool Carrying => Job is { } j && j.Phase == 1;
    /// <summary>
    /// This matches the bed whose world position falls on the tile (x, 0, z). First throws if no
    /// spawned bed stands there.
    /// </summary>
    private static Bed BedAt(int x, int z) => World.Active.HomeMap.GetSpawnedEntities<Bed>().First(b => b.PositionWorld.ToMapSpace() == new Vector3I(x, 0, z));
    /// <summary>
    /// This is the same process-wide dictionary the add-on fills with body claims, fetched from the
    /// AppDomain slot by SharedClaims.
    /// </summary>
    private static Dictionary<object, string> SharedBodies => SharedClaims("renrimex.native.carry.bodies");

    [Fact]
    public void AMedicWalksToTheDownedLiftsAndCarriesThemTileByTileToABedThatIsThenReserved()
    {
        Colony.Fresh();
        Colony.Run("dev Knock out nearest colonist (carry test)");
        Human ada = Colony.Named("Ada"), cleo = Colony.Named("Cleo");
        // The doctors' work search gets at most three ticks to start a carry.
        var log = TickUntil(() => Job != null, 3);
        Assert.Contains("[carry] Cleo → carrying Ada to a bed at (4, 0, 12)", log);
        // The carry's walk is the very task object running on the carrier, not a copy of it.
        Assert.Same(Job.Move, cleo.ActiveTask);

        // This stops as soon as the lift starts, or when the job is gone, so a carry that fails
        // early does not use up all 30 ticks.
        log += TickUntil(() => Job == null || Job.Lifting, 30);
        Assert.Contains("Cleo reached Ada", log);
        // The lift clip plays on the carrier's own animation tree while the body rises (a frame drawn between ticks).
        RigRenderer.UpdateAll(World.Active.HomeMap, 0.0);
        // The private RenderNode field of the carrier's renderer is read by reflection and cast to
        // RigNode to reach its animation tree.
        var tree = ((RigNode)((Node)cleo.Renderer.GetType().GetField("RenderNode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(cleo.Renderer))).AnimTree;
        Assert.Equal("Lift", tree.PlayingClip);
        // During the lift the body is still on the tile where it was knocked out.
        Assert.Equal(new Vector3I(5, 0, 5), ada.PositionWorld.ToMapSpace());

        log += TickUntil(() => Carrying, 30);
        // The list starts with the body's tile. Below, a tile is only appended when it differs
        // from the last entry, so ticks spent standing still add nothing.
        var steps = new List<Vector3I> { ada.PositionWorld.ToMapSpace() };
        for (int i = 0; i < 30 && Job != null; i++)
        {
            log += Colony.Run("tick 1");
            var at = ada.PositionWorld.ToMapSpace();
            if (at != steps[^1]) steps.Add(at);
        }
        Assert.Contains("Cleo picked up Ada", log);
        Assert.Contains("[carry] Cleo laid Ada in bed at (4, 0, 12)", log);
        // Tile by tile behind the carrier, then laid on the bed from beside it.
        for (int i = 1; i < steps.Count - 1; i++) Assert.True(steps[i].IsNextTo(steps[i - 1]), string.Join(" ", steps));
        Assert.Same(BedAt(4, 12), Call("AshMedical.MedicalBedSleep", "BedUnder", ada));
        Assert.True(ada.Health.IsDowned);
        // Taken together with the next assertion: the bed is reserved by someone other than Cleo,
        // and by nobody other than Ada, so Ada herself holds the reservation.
        Assert.True(ReservationManager.IsReservedBySomeoneElse(BedAt(4, 12), cleo));
        Assert.False(ReservationManager.IsReservedBySomeoneElse(BedAt(4, 12), ada));
    }

    [Fact]
    public void TheMedicalBedOfAPatientWhoIsUpAndAwayIsFreeForTheNextDowned()
    {
        Colony.Fresh();
        Colony.Run("dev Mark the bed nearest the colonists medical");
        Colony.Run("dev Knock out nearest colonist (carry test)");
        // The 60 ticks cover the whole carry, from pickup to bed, in one run.
        Assert.Contains("[carry] Cleo laid Ada in bed at (4, 0, 12)", Colony.Run("tick 60"));
        Colony.Run("dev Heal all colonists (reset test)");
        Colony.Run("tick 20");
        // Ada is healed, gets up and walks off to (9, 8). The second carry to the same bed shows
        // that her reservation on it ended when she left.
        Colony.Run("order Ada 9,8");
        Colony.Run("tick 30");
        // The wound to Cleo leads to the second carry, this time with Ada as the carrier.
        Colony.Run("wound Cleo LeftLeg 40 Blunt");
        Assert.Contains("[carry] Ada laid Cleo in bed at (4, 0, 12)", Colony.Run("tick 60"));
    }

    [Fact]
    public void APlayerOrderToTheCarrierAbortsTheCarryAndTheBodyStaysWhereItIsWithTheClaimsReleased()
    {
        Colony.Fresh();
        Colony.Run("dev Knock out nearest colonist (carry test)");
        Human ada = Colony.Named("Ada"), cleo = Colony.Named("Cleo");
        TickUntil(() => Carrying, 40);
        Assert.True(Carrying);
        // While the carry runs, its claims are in the shared dictionaries other add-ons read.
        Assert.Contains(ada, SharedBodies.Keys);
        // Two more ticks run into the carry before the player's order.
        Colony.Run("tick 2");

        // The order's output and the next tick's log are joined, so the abort lines from either
        // one are found.
        var log = Colony.Run("order Cleo 15,5") + Colony.Run("tick 1");
        Assert.Contains("foreignOrder=True", log);
        Assert.Contains("aborted (carrier reassigned by player)", log);
        Assert.Contains("[carry] Ada not carried for now: carrier reassigned by player", log);
        Assert.Equal(0, Jobs.Count);
        // The abort also takes the body's claim out of the shared dictionary.
        Assert.DoesNotContain(ada, SharedBodies.Keys);
        // The carrier keeps the player's order.
        Assert.True(cleo.ActiveTask.IsEquivalent(new TaskMove(cleo, new Vector3I(15, 0, 5).ToWorldSpace(), false, false)));
        var left = ada.PositionWorld;
        Colony.Run("tick 20");
        // Twenty ticks later the body has not moved, so no carry picked it up again.
        Assert.Equal(left, ada.PositionWorld);
        Assert.True(ada.Health.IsDowned);
    }

    [Fact]
    public void TheCarriedBodyIsDrapedOnTheCarriersShoulderFollowedByTheCameraAndPutBackOnTheGround()
    {
        Colony.Fresh();
        Colony.Run("dev Knock out nearest colonist (carry test)");
        Human ada = Colony.Named("Ada"), cleo = Colony.Named("Cleo");
        // The same console command toggles the camera follow. The finally block only toggles it
        // back while CamFollowZoom is above zero, so the setting does not carry over into later
        // tests in this shared process.
        var log = Colony.Run("dev Camera follows carries (toggle, for recording)");
        try
        {
            Assert.Contains("[dev] carry camera follow 0.5", log);
            TickUntil(() => Carrying, 40);
            Colony.Run("tick 2");
            // The carrier-root node and the skeleton both come from the add-on's own static
            // helpers, looked up by the body.
            var root = (Node3D)Call("RenriMex.NativeKit.CarryVisualPatch", "GetCarrierRoot", ada);
            var skel = (Skeleton3D)Call("RenriMex.NativeKit.DrapePosePatch", "GetSkeleton", ada);
            // Hips on the shoulder: above the carrier's head height, within reach of the carrier.
            var at = root.GlobalTransform * skel.GetBoneGlobalPose(skel.FindBone("DEF-Hips")).Origin;
            // The hips must sit between 1.4 and 1.8 units high and within 0.5 units of the
            // carrier, measured flat in X and Z.
            Assert.InRange(at.Y, 1.4f, 1.8f);
            Assert.InRange(new Vector2(at.X - cleo.PositionWorld.X, at.Z - cleo.PositionWorld.Z).Length(), 0f, 0.5f);
            // The hips take the drape's turn (135° about X over the rest) instead of the game's downed pose.
            var drape = new Quaternion(Vector3.Right, Mathf.DegToRad(135f));
            // The absolute value of the dot product is taken because q and -q describe the same
            // rotation. A value near 1 means the hips match the 135° drape either way.
            Assert.InRange(Math.Abs(skel.GetBonePoseRotation(skel.FindBone("DEF-Hips")).Dot(drape)), 0.999f, 1.001f);
            // The drape weight is 1 while the body is carried and, as checked below, 0 once it is
            // laid down.
            Assert.Equal(1f, (float)Call("RenriMex.NativeKit.CarryCore", "DrapeWeight", skel));
            // There is exactly one wobble state while one body is carried. After the carry ends,
            // one more tick empties the set.
            Assert.Equal(1, ((ICollection)Colony.Static("RenriMex.NativeKit.CarryWobble", "_states")).Count);
            // The camera follows the carrier.
            Assert.Equal(cleo.PositionWorld + Vector3.Up, CameraManager.Position);
            Assert.Equal(0.5f, CameraManager.Zoom);

            TickUntil(() => Job == null, 30);
            // Laid on the bed's tile, the body's root with it.
            Assert.Equal(new Vector3I(4, 0, 12).ToWorldSpace(), root.GlobalTransform.Origin);
            Assert.Equal(0f, (float)Call("RenriMex.NativeKit.CarryCore", "DrapeWeight", skel));
            Colony.Run("tick 1");
            Assert.Equal(0, ((ICollection)Colony.Static("RenriMex.NativeKit.CarryWobble", "_states")).Count);
        }
        finally { if ((float)Colony.Static("RenriMex.NativeKit.CarryVisualPatch", "CamFollowZoom") > 0) Colony.Run("dev Camera follows carries (toggle, for recording)"); }
    }

    [Fact]
    public void ClosingTheWorldClearsEveryCarry()
    {
        Colony.Fresh();
        Colony.Run("dev Knock out nearest colonist (carry test)");
        var ada = Colony.Named("Ada");
        TickUntil(() => Carrying, 40);
        Assert.True(Carrying);
        // A new colony is opened in the middle of a carry. Every piece of carry state below has to
        // be empty afterwards.
        Colony.Fresh();
        Assert.Equal(0, Jobs.Count);
        Assert.False((bool)Colony.Static("RenriMex.NativeKit.CarryCore", "AnyCarrying"));
        Assert.DoesNotContain(ada, SharedBodies.Keys);
        // The retry table of MedicalCarry is cleared as well, not just the running jobs.
        Assert.Empty((IDictionary)Colony.Static("AshMedical.MedicalCarry", "_retryAt"));
    }

    [Fact]
    public void TheDevCommandsKnockOutAStandingColonistAndPutTheCameraOnTheLift()
    {
        Colony.Fresh();
        // With no carry running, the camera command only reports this and does nothing else.
        Assert.Contains("[dev] nobody is carrying", Colony.Run("dev Carry: camera on the lift, from the side"));
        // The second knock-out takes Bram, the next standing colonist, because Ada is already
        // down.
        var log = Colony.Run("dev Knock out nearest colonist (carry test)") + Colony.Run("dev Knock out nearest colonist (carry test)");
        Assert.Contains("[dev] knocked out Ada at (5, 0, 5): downed=True", log);
        Assert.Contains("[dev] knocked out Bram at (8, 0, 5): downed=True", log);
        Assert.True(Colony.Named("Bram").Health.IsDowned);

        // The lift shown here is Cleo lifting Bram, as the next log line confirms.
        TickUntil(() => Job is { } j && j.Lifting, 40);
        dynamic job = Job;
        log = Colony.Run("dev Carry: camera on the lift, from the side");
        Assert.Contains("[dev] camera on Cleo lifting Bram", log);
        // The spot is LiftAt, or Approach when LiftAt is null.
        Vector3 spot = job.LiftAt ?? job.Approach, face = job.LiftFace;
        var d = face - spot; d.Y = 0;
        // The camera goes halfway from the spot toward the facing point in X and Z, lifted 0.8.
        // For example, spot (5, 0, 5) and face (6, 1, 5) give d = (1, 0, 0) and a camera at (5.5,
        // 0.8, 5).
        Assert.Equal(spot + d * 0.5f + new Vector3(0f, 0.8f, 0f), CameraManager.Position);
        Assert.Equal(0.22f, CameraManager.Zoom);
        // The camera move is flagged as instant.
        Assert.True(CameraManager.LastInstant);
    }

    /// <summary>
    /// Each call opens a fresh colony, runs the set-up, and gives the search three ticks. It
    /// returns the first job's PlaceTile, and the test fails if no carry began.
    /// </summary>
    private static Vector3I FirstDestination(Action setUp)
    {
        Colony.Fresh();
        setUp();
        TickUntil(() => Job != null, 3);
        Assert.NotNull(Job);
        return (Vector3I)Job.PlaceTile;
    }

    /// <summary>
    /// The entity is built from the named dec and spawned at the world position of tile (x, 0, z)
    /// with zero rotation.
    /// </summary>
    private static void Spawn(string dec, int x, int z)
        => Dec.Database<EntityDec>.Get(dec).MakeEntity().Spawn(World.Active.HomeMap, new Vector3I(x, 0, z).ToWorldSpace(), Vector3.Zero, true);

    [Fact]
    public void TheBedIsAMedicalOneThatSuitsThePatientFirstThenAnyMedicalBedThenTheNearestPlainBed()
    {
        // No medical bed: the plain bed nearest the patient.
        Assert.Equal(new Vector3I(4, 0, 12), FirstDestination(() => Colony.Run("dev Knock out nearest colonist (carry test)")));
        // An operating table is medical: it beats nearer plain beds for an ordinary patient.
        Assert.Equal(new Vector3I(20, 0, 20), FirstDestination(() =>
        {
            Spawn("AshMed_OperatingTable", 20, 20);
            Colony.Run("dev Knock out nearest colonist (carry test)");
        }));
        // A marked medical bed suits him better than the table.
        Assert.Equal(new Vector3I(10, 0, 12), FirstDestination(() =>
        {
            Spawn("AshMed_OperatingTable", 20, 20);
            // The mark command acts on the current selection, so the bed at (10, 12) is selected
            // first and deselected afterwards.
            Colony.Run("select 10,12"); Colony.Run("dev Mark SELECTED bed medical (toggle)"); Colony.Run("deselect");
            Colony.Run("dev Knock out nearest colonist (carry test)");
        }));
        // One waiting on an operation goes to the table, past the medical bed.
        Assert.Equal(new Vector3I(20, 0, 20), FirstDestination(() =>
        {
            Spawn("AshMed_OperatingTable", 20, 20);
            Colony.Run("select 10,12"); Colony.Run("dev Mark SELECTED bed medical (toggle)"); Colony.Run("deselect");
            Colony.Run("dev Surgery: give nearest colonist a severe wound, then knock them out");
            // Queuing the operation makes the wounded colonist a patient waiting on the table,
            // which outranks the marked bed.
            Assert.Contains("[surgery] queued", Colony.Run("dev Surgery: queue every operable wound"));
        }));
    }

    [Fact]
    public void NobodyIsCarriedWhileTheSettingIsOffAndABadlyBleedingPatientIsBandagedWhereTheyLie()
    {
        Colony.Fresh();
        try
        {
            // With carry_downed at 0 no carry starts at all. The finally block sets it back to 1
            // even if an assertion fails.
            Colony.Run("set carry_downed 0");
            Colony.Run("dev Knock out nearest colonist (carry test)");
            Colony.Run("tick 3");
            Assert.Equal(0, Jobs.Count);
            // Instead of a carry, Cleo tends Ada where she lies.
            Assert.True(Colony.Named("Cleo").ActiveTask is TaskTendInjuries t && t.Patient == Colony.Named("Ada"));
        }
        finally { Colony.Run("set carry_downed 1"); }

        Colony.Fresh();
        Colony.Run("dev Knock out nearest colonist (carry test)");
        Colony.Run("dev Cause BLEEDOUT emergency on nearest");
        var log = Colony.Run("tick 3");
        // A bleed-out emergency refuses the carry even though carrying is on.
        Assert.Contains("[carry] Ada not carried: bleeding badly: bandaged where they lie first", log);
        Assert.Equal(0, Jobs.Count);
        Assert.True(Colony.Named("Cleo").ActiveTask is TaskTendInjuries t2 && t2.Patient == Colony.Named("Ada"));
    }

    [Fact]
    public void APatientRefusedForWantOfABedIsLeftFor900GameSeconds()
    {
        Colony.Fresh();
        try
        {
            Colony.Run("set auto_treat 0");
            // Bram holds every bed for the task he is on (a walk).
            Colony.Run("order Bram 9,8");
            // Every bed is reserved for Bram, so the search finds no free bed for Ada.
            foreach (var bed in World.Active.HomeMap.GetSpawnedEntities<Bed>()) ReservationManager.ReserveFor(bed, Colony.Named("Bram"));
            Colony.Run("dev Knock out nearest colonist (carry test)");
            var log = Colony.Run("tick 1");
            Assert.Contains("[carry] Ada not carried for now: no free bed to carry them to", log);
            double refused = World.Active.Time.CurrentTime.TotalSeconds;
            // The retry time is the refusal time plus 900 game seconds. For example, a refusal at
            // 3600 stores 4500 under Ada in the Agent-keyed table.
            Assert.Equal(refused + 900, ((Dictionary<Agent, double>)Colony.Static("AshMedical.MedicalCarry", "_retryAt"))[Colony.Named("Ada")]);
            // A bed comes free: he is still left alone while the wait runs.
            ReservationManager.Clear();
            Colony.Run("tick 60");
            Assert.Equal(0, Jobs.Count);
            Assert.Equal(new Vector3I(5, 0, 5), Colony.Named("Ada").PositionWorld.ToMapSpace());
        }
        finally { Colony.Run("set auto_treat 1"); }
    }

    [Fact]
    public void ACarrierWhoCannotReachTheBedGivesUpAfterThirtyReissuesAndPutsTheBodyDown()
    {
        Colony.Fresh();
        Colony.Run("dev Knock out nearest colonist (carry test)");
        Human ada = Colony.Named("Ada"), cleo = Colony.Named("Cleo");
        TickUntil(() => Carrying, 40);
        // Walls all round the bed's tile.
        for (int x = 3; x <= 5; x++)
            for (int z = 11; z <= 13; z++)
                if (x != 4 || z != 12) Spawn("Wall", x, z);
        var log = TickUntil(() => Job == null, 40);
        // The reissue count reaches 30 and never 31, then the carry gives up.
        Assert.Contains("reissues=30 -> re-issue", log);
        Assert.Contains("[carry] aborted (cannot reach)", log);
        Assert.Contains("[carry] Ada not carried for now: cannot reach", log);
        Assert.DoesNotContain("reissues=31", log);
        // The body is put down on the carrier's own tile.
        Assert.Equal(cleo.PositionWorld.ToMapSpace(), ada.PositionWorld.ToMapSpace());
        Assert.True(ada.Health.IsDowned);
    }

    [Fact]
    public void ADraftAMentalStateOrAnInsertedOrderAbortsTheCarryEvenDuringTheTimedLift()
    {
        // Drafted while lifting: the lift aborts and the body stays on the floor.
        Colony.Fresh();
        Colony.Run("dev Knock out nearest colonist (carry test)");
        TickUntil(() => Job is { } j && j.Lifting, 40);
        Assert.True(Job.Lifting);
        // The draft and the next tick are logged together. The abort names the tile the body was
        // left on.
        var log = Colony.Run("draft Cleo") + Colony.Run("tick 1");
        Assert.Contains("[carry] aborted (carrier reassigned by player) — Ada left at (5, 0, 5)", log);
        Assert.Equal(0, Jobs.Count);

        // A mental state while walking to the body.
        Colony.Fresh();
        Colony.Run("dev Knock out nearest colonist (carry test)");
        Colony.Run("tick 2");
        // After two ticks the carrier is still walking to the body.
        Assert.Equal(0, (int)Job.Phase);
        // The mental state is set directly on the carrier rather than through any game event.
        Colony.Named("Cleo").Mental.InMentalState = true;
        log = Colony.Run("tick 1");
        // The log line lists what the check saw: no foreign order, no draft, and zero reissues.
        // The mental state alone causes the abort.
        Assert.Contains("foreignOrder=False drafted=False reissues=0 -> ABORT (real override)", log);
        Assert.Contains("[carry] aborted (carrier reassigned by player)", log);

        // An order put at the head of the carrier's queue while carrying.
        Colony.Fresh();
        Colony.Run("dev Knock out nearest colonist (carry test)");
        TickUntil(() => Carrying, 40);
        var cleo = Colony.Named("Cleo");
        // Insert puts the idle task ahead of the carry's task, so the next tick sees it as a
        // foreign order.
        cleo.Tasks.Insert(new TaskIdle(cleo, cleo.PositionWorld.ToMapSpace(), 0));
        log = Colony.Run("tick 1");
        Assert.Contains("active=TaskIdle foreignOrder=True", log);
        Assert.Contains("[carry] aborted (carrier reassigned by player)", log);
        Assert.True(Colony.Named("Ada").Health.IsDowned);
    }

    [Fact]
    public void ACarryCancelledOrReplacedDuringTheTimedLiftLetsTheParkedCarrierGoAndPutsTheBodyDown()
    {
        // The lift runs on a clock the test holds, half way up.
        Colony.Fresh();
        // OwnClock is a static Func<double> that the lift reads its time from. It is swapped for a
        // closure over now, and the original is restored in the finally block.
        var clock = Game.ModAssemblies.Select(a => a.GetType("RenriMex.NativeKit.CarryCore")).First(t => t != null).GetField("OwnClock");
        var own = clock.GetValue(null);
        double now = 0;
        clock.SetValue(null, (Func<double>)(() => now));
        try
        {
            // The same run is done twice: once cancelling the carry through CancelFor, once
            // replacing it with a new Start that has Bram as the carrier.
            foreach (bool cancel in new[] { true, false })
            {
                Colony.Fresh();
                Colony.Run("dev Knock out nearest colonist (carry test)");
                Human ada = Colony.Named("Ada"), bram = Colony.Named("Bram"), cleo = Colony.Named("Cleo");
                now = 0;
                TickUntil(() => Job is { } j && j.Lifting, 40);
                // The clock is moved forward while the lift is running.
                now = 2.5;
                Colony.Run("tick 1");
                var parked = cleo.ActiveTask;
                Assert.Same(Job.Move, parked);
                var root = (Node3D)Call("RenriMex.NativeKit.CarryVisualPatch", "GetCarrierRoot", ada);
                RigRenderer.UpdateAll(World.Active.HomeMap, 0.0);
                // Mid-lift, the drawn root is away from the body's own position.
                Assert.NotEqual(ada.PositionWorld, root.GlobalTransform.Origin);
                if (cancel) Call("RenriMex.NativeKit.CarryCore", "CancelFor", ada);
                else Call("RenriMex.NativeKit.CarryCore", "Start", bram, ada, new Vector3I(7, 0, 12), false, null, null, true);
                // Both paths release the carry's parked move from Cleo and put the root back at
                // the body's position.
                Assert.NotSame(parked, cleo.ActiveTask);
                Assert.Equal(ada.PositionWorld, root.GlobalTransform.Origin);
            }
        }
        finally { clock.SetValue(null, own); }
    }

    [Fact]
    public void APatientInABedWaitingOnATableAnotherCarryHoldsIsNotCarriedIntoABedAgain()
    {
        Colony.Fresh();
        Colony.Run("dev Surgery: place an operating table");
        // Single throws unless there is exactly one operating table.
        var table = World.Active.HomeMap.GetSpawnedEntities<Bed>().Single(b => b.Dec.DecName == "AshMed_OperatingTable");
        // Bram downed on the floor and Dan in a plain bed, their wounds bandaged.
        Colony.Run("spawn Player Dan 9,9");
        foreach (var name in new[] { "Dan", "Bram" })
        {
            Colony.Run($"wound {name} LeftLeg 20"); Colony.Run($"wound {name} Torso 32 Burn");
            // Every injury is treated, so both patients have their wounds bandaged.
            foreach (var i in ((ComplexHealthTracker)Colony.Named(name).Health).AllInjuries) i.Treat(0.25f);
        }
        // Dan is moved onto the plain bed's sleep position.
        Colony.Named("Dan").MoveTo(BedAt(4, 12).SleepPosition);
        // Bram is carried to the table, the only medical bed.
        TickUntil(() => Job != null, 3);
        Assert.Equal(table.PositionWorld.ToMapSpace(), (Vector3I)Job.PlaceTile);
        // An operation for Dan: the table is taken, so he is not carried into a bed again.
        Assert.Contains("repair the left leg of Dan", Colony.Run("dev Surgery: queue every operable wound"));
        var log = Colony.Run("tick 20");
        Assert.DoesNotContain("carrying Dan", log);
        // Dan's operation needs the table, and Bram's carry holds it, so Dan is refused for want
        // of a free bed.
        Assert.Contains("[carry] Dan not carried for now: no free bed to carry them to", log);
    }

    private static Dictionary<object, string> SharedClaims(string key)
    {
        // The dictionary lives in an AppDomain data slot under the given key and is created empty
        // only when absent. Later calls return the same object, which is how the tests and the
        // add-on see the same claims.
        if (AppDomain.CurrentDomain.GetData(key) == null) AppDomain.CurrentDomain.SetData(key, new Dictionary<object, string>());
        return (Dictionary<object, string>)AppDomain.CurrentDomain.GetData(key);
    }

    [Fact]
    public void AMedicOrABodyAnotherAddOnHoldsIsLeftAlone()
    {
        Colony.Fresh();
        var bodies = SharedClaims("renrimex.native.carry.bodies");
        var carriers = SharedClaims("renrimex.native.carry.carriers");
        Human ada = Colony.Named("Ada"), cleo = Colony.Named("Cleo");
        try
        {
            Colony.Run("set auto_treat 0");
            // Claims are changed under a lock on the dictionary itself. Cleo is marked as held by
            // another owner, so no carry starts in ten ticks.
            lock (carriers) carriers[cleo] = "renrimex.other";
            Colony.Run("dev Knock out nearest colonist (carry test)");
            Colony.Run("tick 10");
            Assert.Equal(0, Jobs.Count);

            lock (carriers) carriers.Remove(cleo);
            // With Cleo freed but Ada claimed elsewhere, the search refuses Ada as already being
            // carried.
            lock (bodies) bodies[ada] = "renrimex.other";
            var log = TickUntil(() => Job != null, 10);
            Assert.Contains("[carry] Ada not carried: already being carried", log);
            Assert.Equal(0, Jobs.Count);

            lock (bodies) bodies.Remove(ada);
            TickUntil(() => Job != null, 10);
            Assert.NotNull(Job);
            // Once Ada's claim is gone, the carry starts and writes its own owner string for both
            // the body and the carrier.
            lock (bodies) Assert.Equal("renrimex.medical", bodies[ada]);
            lock (carriers) Assert.Equal("renrimex.medical", carriers[cleo]);
        }
        finally
        {
            // The setting and both claims are undone here, because the dictionaries outlive the
            // colony.
            Colony.Run("set auto_treat 1");
            lock (bodies) bodies.Remove(ada);
            lock (carriers) carriers.Remove(cleo);
        }
    }
}
