// Medical beds and bed rest (issue 4), driven through the console, the game's own methods the
// add-on patches, and the maker's loader (settings, save data).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.Loader;
using Xunit;

/// <summary>
/// Each test starts from Colony.Fresh and drives the medical-bed add-on through console lines,
/// direct calls on game objects and the NativeLoader lists; colonists Ada, Bram and Cleo and the
/// beds at tiles (4,12), (7,12) and (10,12) all come from that fresh colony.
/// </summary>
public class BedTests
{
    /// <summary>
    /// Every caller ignores the returned world and reads World.Active through the helpers instead.
    /// </summary>
    private static World Start() => Colony.Fresh();

    /// <summary>Console commands, one a line: their output and the add-on's new log lines.</summary>
    private static string Run(string lines) => string.Join("\n", lines.Split('\n').Select(Colony.Run));

    /// <summary>
    /// Matches the map-space tile with Y fixed at 0. First throws InvalidOperationException when no
    /// spawned bed on the home map sits there, so a wrong tile fails loudly instead of giving null.
    /// </summary>
    private static Bed BedAt(int x, int z) => World.Active.HomeMap.GetSpawnedEntities<Bed>().First(b => b.PositionWorld.ToMapSpace() == new Vector3I(x, 0, z));

    /// <summary>
    /// Builds the entity from the named BedDec and spawns it at the tile's world position, on the
    /// home map unless another map is passed, as the outpost test does.
    /// </summary>
    private static Bed Spawn(string dec, int x, int z, Map map = null)
    {
        var bed = (Bed)Dec.Database<BedDec>.Get(dec).MakeEntity();
        bed.Spawn(map ?? World.Active.HomeMap, new Vector3I(x, 0, z).ToWorldSpace(), Vector3.Zero, true);
        return bed;
    }

    /// <summary>
    /// Penetration is fixed at 100 and the type defaults to Slashing. Callers size the amount
    /// against the thresholds they test; for example, 33 Blunt to the torso is asserted to down a
    /// colonist.
    /// </summary>
    private static void Hurt(Human h, string part, float amount, string type = "Slashing")
        => h.Health.Damage(new DamageData { HitPart = part, Amount = amount, Penetration = 100f, Type = Dec.Database<DamageTypeDec>.Get(type), ReportLabel = "wound" });

    /// <summary>
    /// Sums the remaining amount of every injury on one part. The cast fails for a colonist whose
    /// Health is not a ComplexHealthTracker.
    /// </summary>
    private static float Wound(Human h, string part) => ((ComplexHealthTracker)h.Health).Injuries[part].Sum(i => i.Amount);

    /// <summary>
    /// The static member is found by type and member name through Colony.Static and must be a
    /// collection, since the result is cast to ICollection.
    /// </summary>
    private static int Count(string type, string member) => ((ICollection)Colony.Static(type, member)).Count;

    /// <summary>
    /// Selects the bed's tile and opens its Treatment tab, so calling it replaces whatever was
    /// selected before.
    /// </summary>
    private static bool Medical(Bed b) => Run($"select {b.PositionWorld.ToMapSpace().X},{b.PositionWorld.ToMapSpace().Z}\ntab Treatment").Contains("This bed: MEDICAL");

    [Fact]
    public void ABedIsMarkedMedicalAndBackFromItsTreatmentTabAndTheDevCommands()
    {
        Start();
        Assert.Contains("selected Bed @ (4, 0, 12)", Run("select 4,12"));
        Assert.Contains("Treatment", Run("tabs"));
        var tab = Run("tab Treatment");
        Assert.Contains("This bed: ordinary", tab);
        Assert.Contains("[ ] Medical bed", tab);
        // Pressing the checkbox flips the designation and logs the change; the second press below
        // flips it back to ordinary.
        var on = Run("press Medical");
        Assert.Contains("This bed: MEDICAL", on);
        Assert.Contains("Wounds mend 2× faster in this bed.", on);
        Assert.Contains("[bed] Bed @ (4, 0, 12) → MEDICAL", on);
        Assert.Contains("[bed] Bed @ (4, 0, 12) → ordinary", Run("press Medical"));

        Run("select 10,12");
        // Here the whole dev label is given, while later tests pass only the prefix "Mark
        // SELECTED".
        Assert.Contains("[dev] Bed @ (10, 0, 12) → MEDICAL", Run("dev Mark SELECTED bed medical (toggle)"));
        // Ada (5,5) is the first colonist: the bed nearest her is the one at (4,12).
        Assert.Contains("[dev] Bed @ (4, 0, 12) → MEDICAL", Run("dev Mark the bed nearest the colonists medical"));
        // The two designations are (10,12), marked through the selection, and (4,12), marked as
        // the bed nearest Ada. (10,12) is reported empty because nobody lies in it.
        var report = Run("dev Report MEDICAL BEDS (designations + who's in them)");
        Assert.Contains("designated: 2", report);
        Assert.Contains("bed @ (10, 0, 12)  empty", report);

        // A purpose-built tier is medical without the toggle, with its tier's numbers.
        Spawn("FacMedBedMonitor", 16, 12);
        Run("select 16,12");
        var built = Run("tab Treatment");
        Assert.Contains("This bed: MEDICAL", built);
        Assert.Contains("A tier 3 medical bed", built);
        Assert.Contains("20% better", built);
        Assert.Contains("3× faster", built);
        // The search text is the checkbox line without its box, so a checkbox in either state
        // would match.
        Assert.DoesNotContain("] Medical bed", built); // no toggle

        // With nothing selected, the Surgery command still opens the tab of the bed at (4,12), and
        // window prints that tab's heading.
        Run("deselect");
        Assert.Contains("[dev] opened the Treatment tab of Bed @ (4, 0, 12)", Run("dev Surgery: open the ward bed's Treatment tab"));
        Assert.Contains("== Treatment — Bed ==", Run("window"));
    }

    [Fact]
    public void DesignationsSurviveASaveAndLoadAndReattachOnTheFifteenTickJob()
    {
        Start();
        Run("select 4,12\ndev Mark SELECTED");
        Run("select 10,12\ndev Mark SELECTED");
        // A fresh GUID in the name keeps repeated or concurrent runs off each other's file, and
        // the finally block deletes the file even when an assertion fails.
        var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "beds-" + System.Guid.NewGuid().ToString("N") + ".sav");
        try
        {
            Run("save " + file);
            // Loading only stages the two designations. The live set (_medical) stays empty until
            // the 15-tick job reconciles them against the spawned beds.
            Assert.Contains("[bed] staged 2 medical bed(s)", Run("load " + file));
            Assert.Equal(0, Count("AshMedical.MedicalBeds", "_medical"));
            Assert.Contains("[bed] reconciled — 2 kept, 0 dropped", Run("tick 15"));
            Assert.True(Medical(BedAt(4, 12)));
            Assert.True(Medical(BedAt(10, 12)));
            // The bed at (7,12) was never marked, so it must stay ordinary after the reconcile.
            Assert.False(Medical(BedAt(7, 12)));
        }
        finally { System.IO.File.Delete(file); }
    }

    [Fact]
    public void RestoreIsScaledByTheTierOfTheMedicalBedUnderTheColonist()
    {
        Start();
        Human ada = Colony.Named("Ada"), bram = Colony.Named("Bram"), cleo = Colony.Named("Cleo");
        Run("select 4,12\ndev Mark SELECTED");
        var curved = Spawn("FacMedBedCurved", 16, 12);
        // Bram lies on the marked ordinary bed and Cleo on the purpose-built curved one, while Ada
        // stays off every bed as the baseline.
        bram.MoveTo(BedAt(4, 12).SleepPosition);
        cleo.MoveTo(curved.SleepPosition);
        foreach (var h in new[] { ada, bram, cleo }) Hurt(h, "LeftArm", 10f, "Blunt");

        // Untreated wounds heal by a quarter of the value times the part's health (30).
        float Healed(Human h) { float before = Wound(h, "LeftArm"); h.Health.Restore(0.01f); return before - Wound(h, "LeftArm"); }
        // Ada heals 0.01 × 30 × 0.25 = 0.075. Bram heals 2 × 0.075 = 0.15, the 2× of a marked bed.
        // Cleo heals 2.5 × 0.075 = 0.1875. The tolerance is four decimal places.
        Assert.Equal(0.075f, Healed(ada), 4);
        Assert.Equal(0.15f, Healed(bram), 4);
        Assert.Equal(0.1875f, Healed(cleo), 4);
        // Setting tier2_heal_mult to 4 gives Cleo 4 × 0.075 = 0.3, so the curved bed's factor
        // follows that setting. Setting bed_heal_mult to 3 gives Bram 3 × 0.075 = 0.225. The gain
        // stays tied to the part's health, not to the shrinking wound.
        Run("set tier2_heal_mult 4");
        Run("set bed_heal_mult 3");
        Assert.Equal(0.3f, Healed(cleo), 4);
        Assert.Equal(0.225f, Healed(bram), 4);
    }

    [Fact]
    public void AWoundedColonistRestsInAFreeMedicalBedUntilTreatedLyingInTheSleepPose()
    {
        Start();
        Run("select 4,12\ndev Mark SELECTED");
        Run("select 10,12\ndev Mark SELECTED");
        Human ada = Colony.Named("Ada"), bram = Colony.Named("Bram");
        Hurt(bram, "LeftLeg", 20f);
        // The 20-point leg wound is enough to send Bram to a free marked bed within 12 ticks.
        Assert.Contains("[bedrest] Bram is badly hurt → heading to a medical bed @ (10, 0, 12)", Run("tick 12"));
        var bed = BedAt(10, 12);
        // held counts the ticks Bram spends in TaskSleep on the bed's sleep spot; posed records
        // that the patient wait toil was seen at least once.
        int held = 0;
        bool posed = false;
        // The loop runs for at most 80 ticks and ends early once every injury is treated.
        for (int i = 0; i < 80 && ((ComplexHealthTracker)bram.Health).AllInjuries.Any(w => !w.IsTreated); i++)
        {
            Game.Tick();
            // Rested already, he would be up at once but for the hold.
            if (bram.ActiveTask is TaskSleep && bram.PositionWorld == bed.SleepPosition) held++;
            // While Bram waits as a patient, the wait must use the sleep animation, the bed must
            // stay reserved against Ada, and he must stay on the sleep spot.
            if (bram.ActiveTask is TaskPatient p && p.CurrentToil is ToilWait wait)
            {
                posed = true;
                Assert.Same(ActionAnimTypeOf.Sleep, wait.AnimType);
                Assert.True(ReservationManager.IsReservedBySomeoneElse(bed, ada));
                Assert.Equal(bed.SleepPosition, bram.PositionWorld);
            }
        }
        Assert.True(held >= 3, "held " + held);
        Assert.True(posed);
        Assert.All(((ComplexHealthTracker)bram.Health).AllInjuries, w => Assert.True(w.IsTreated));
    }

    [Fact]
    public void TheDownedOnABedAreLaidInItAndTheTablesRegistryClearsWithTheWorld()
    {
        Start();
        Human bram = Colony.Named("Bram"), cleo = Colony.Named("Cleo");
        var bed = BedAt(7, 12);
        bram.MoveTo(new Vector3I(7, 0, 12).ToWorldSpace()); // on the bed, off its sleep spot
        Hurt(bram, "Torso", 33f, "Blunt");
        // 33 Blunt to the torso downs him; Cleo gets the same blow on the table below.
        Assert.True(bram.Health.IsDowned);
        Run("dev Surgery: place an operating table");
        // Single also proves that the Surgery command placed exactly one table.
        var table = World.Active.HomeMap.GetSpawnedEntities<Bed>().Single(b => b.Dec.DecName == "AshMed_OperatingTable");
        cleo.MoveTo(table.SleepPosition);
        Hurt(cleo, "Torso", 33f, "Blunt");

        // Within 10 ticks the downed Bram is moved onto the sleep spot and the bed is reserved for
        // him.
        var log = Run("tick 10");
        Assert.Contains("[bed] Bram laid in the bed @ (7, 0, 12)", log);
        Assert.Equal(bed.SleepPosition, bram.PositionWorld);
        Assert.True(ReservationManager.IsReservedBySomeoneElse(bed, cleo));
        // Both downed colonists are in _laid, but LyingFlat's _on holds only one entry.
        Assert.Equal(2, Count("AshMedical.MedicalBedSleep", "_laid"));
        Assert.Equal(1, Count("AshMedical.LyingFlat", "_on"));

        // Closing the world empties both static registries, so neither one carries entries into
        // the next world.
        Game.CloseWorld();
        Assert.Equal(0, Count("AshMedical.MedicalBedSleep", "_laid"));
        Assert.Equal(0, Count("AshMedical.LyingFlat", "_on"));
    }

    [Fact]
    public void TheAutoTreatAndGoToBedSettingsChangeTheRulesAtOnce()
    {
        Start();
        Run("select 4,12\ndev Mark SELECTED");
        Human bram = Colony.Named("Bram"), cleo = Colony.Named("Cleo");
        Hurt(bram, "Torso", 30f, "Blunt"); // 89% health, no bleed: above the 0.5 threshold
        Run("tick 8");
        Assert.IsNotType<TaskSleep>(bram.ActiveTask);
        // Raising rest_ratio to 0.9 puts Bram's 89% under the threshold, and the console echoes
        // the setting back.
        Assert.Contains("set rest_ratio 0.9", Run("set rest_ratio 0.9"));
        Assert.Equal(0.9f, (float)Colony.Static("AshMedical.MedicalTunables", "RestHealthRatio"), 4);
        // The new ratio applies at once: within 6 more ticks Bram heads for the marked bed.
        Assert.Contains("[bedrest] Bram is badly hurt → heading to a medical bed @ (4, 0, 12)", Run("tick 6"));

        // With auto_treat off, Cleo's 20-point leg wound no longer sends her to bed, although the
        // same wound sends Bram to bed in an earlier test.
        Run("set auto_treat off");
        Assert.False((bool)Colony.Static("AshMedical.MedicalTunables", "AutoTreatEnabled"));
        Hurt(cleo, "LeftLeg", 20f);
        Run("tick 8");
        Assert.IsNotType<TaskSleep>(cleo.ActiveTask);
    }

    // ---- the rules these jobs rest on --------------------------------------------------------

    [Fact]
    public void OnlyTheDesignatedBedOfTheSavedVersionIsRestoredAndAGoneBedIsPruned()
    {
        Start();
        Run("select 4,12\ndev Mark SELECTED");
        // The add-on's save data sits under the key renrimex.medical at version 1.
        var saved = NativeLoader.SaveAll();
        Assert.Equal(1, saved["renrimex.medical"].Version);

        // Another bed at the designated tile does not inherit it.
        BedAt(4, 12).Destroy();
        // A straw bed respawned on the same tile is a different entity, so the reconcile counts
        // the stored designation as dropped rather than kept.
        var straw = Spawn("AshFarm_StrawBed", 4, 12);
        NativeLoader.LoadAll(saved);
        Assert.Contains("[bed] reconciled — 0 kept, 1 dropped", Run("tick 15"));
        Assert.False(Medical(straw));

        // A blob of another version is ignored.
        Run("select 7,12\ndev Mark SELECTED");
        var newer = NativeLoader.SaveAll();
        // The same data is relabelled as version 2. The loader still hands it over, and the add-on
        // logs that it ignores it.
        newer["renrimex.medical"] = (2, newer["renrimex.medical"].Data);
        Assert.Contains("[load] sidecar v2 != v1 — ignoring", LoadAll(newer));
        Run("tick 15");
        // After the ignored load and a reconcile, the bed at (7,12), marked just before, is
        // asserted not to be medical.
        Assert.False(Medical(BedAt(7, 12)));

        // A designation whose bed is gone is dropped by the 120-tick job.
        Run("select 10,12\ndev Mark SELECTED");
        // The destroyed bed's designation stays in _medical, as the count of 1 shows, until the
        // 120-tick job prunes it.
        BedAt(10, 12).Destroy();
        Assert.Equal(1, Count("AshMedical.MedicalBeds", "_medical"));
        Run("tick 120");
        Assert.Equal(0, Count("AshMedical.MedicalBeds", "_medical"));
    }

    /// <summary>
    /// Runs one load and hands back GameConsole.NewLogLines, so the caller can check what the load
    /// logged.
    /// </summary>
    private static string LoadAll(Dictionary<string, (int, string)> data) { NativeLoader.LoadAll(data); return GameConsole.NewLogLines(); }

    [Fact]
    public void SleepersAreKeptOffTheTableAndTheHealthyOutOfMedicalBeds()
    {
        Start();
        Human ada = Colony.Named("Ada"), bram = Colony.Named("Bram"), cleo = Colony.Named("Cleo");
        Run("select 10,12\ndev Mark SELECTED");
        Spawn("AshMed_OperatingTable", 2, 6);
        // The sleep worker is queried directly rather than through ticks, so each answer reflects
        // a single request.
        var worker = new TaskWorker_Sleep();
        // Makes the colonist sleepy through the dev command, then returns the bed of the sleep
        // task offered. It returns null when no task comes back or the task is of another kind.
        Bed Asks(Human h)
        {
            Assert.Contains("(sleepy)", Run($"select {h.Name.First}\ndev Make SELECTED colonist sleepy (seek bed)"));
            return worker.TryGetTaskFor(h, out var t) && t is TaskSleep s ? SleepBed(s) : null;
        }

        // Ada's nearest bed is the table: she gets the nearest ordinary bed instead.
        Assert.Same(BedAt(4, 12), Asks(ada));
        Assert.Contains("[bed] Ada kept off the operating table → bed @ (4, 0, 12)", GameConsole.NewLogLines());
        // Cleo's nearest is the medical bed: healthy, she gets an ordinary one.
        Assert.Same(BedAt(7, 12), Asks(cleo));
        Assert.Contains("[bed] Cleo kept out of a medical bed → ordinary bed @ (7, 0, 12)", GameConsole.NewLogLines());
        // Wounded by the table, Bram gets the ward bed, not the table nor an ordinary bed.
        Hurt(bram, "LeftLeg", 20f);
        bram.MoveTo(new Vector3I(3, 0, 6).ToWorldSpace());
        Assert.Same(BedAt(10, 12), Asks(bram));
        // With every other bed taken, the table gives no sleep task at all.
        foreach (var b in new[] { BedAt(4, 12), BedAt(7, 12), BedAt(10, 12) }) ReservationManager.ReserveFor(b, cleo);
        Assert.Null(Asks(ada));
        // Rested, nobody asks for a bed.
        Assert.Contains("(rested)", Run("select Bram\ndev Make SELECTED colonist rested (reset)"));
        Assert.False(worker.TryGetTaskFor(bram, out _));
    }

    /// <summary>
    /// Reads TaskSleep's private field named bed by reflection. If that field is renamed, GetField
    /// returns null and this line throws NullReferenceException.
    /// </summary>
    private static Bed SleepBed(TaskSleep s) => (Bed)typeof(TaskSleep).GetField("bed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(s);

    [Fact]
    public void AnUntreatedPatientIsHeldInAMedicalBedUnlessStarvingOrNoMedicIsLeft()
    {
        Start();
        Run("select 4,12\ndev Mark SELECTED");
        Human bram = Colony.Named("Bram");
        var medical = BedAt(4, 12);
        Hurt(bram, "LeftLeg", 20f);
        // Puts Bram on the bed's sleep spot and runs one DoWork step of a fresh toil; true means
        // the toil lets him go.
        bool Done(Bed b) { bram.MoveTo(b.SleepPosition); return new ToilSleepOnBed(bram, b).DoWork(1.0); }

        Assert.False(Done(medical));
        Assert.True(Done(BedAt(7, 12)));   // an ordinary bed does not hold him

        // Dropping food by 0.9 releases him from the hold, and adding 1 back restores the hold.
        bram.Needs.AddValue(NeedDecOf.Food, -0.9f);
        Assert.True(Done(medical));
        Assert.Contains("[bedrest] Bram released from a medical bed to eat", GameConsole.NewLogLines());
        bram.Needs.AddValue(NeedDecOf.Food, 1f);
        Assert.False(Done(medical));

        var doctor = Dec.Database<WorkCategoryDec>.Get("Doctor");
        // Ada and Cleo get Doctor priority 0, and the log then reports no Doctor colonist, so
        // priority 0 counts as unassigned.
        foreach (var h in new[] { Colony.Named("Ada"), Colony.Named("Cleo") }) h.Priorities.SetPriority(doctor, 0);
        Run("tick 1"); // the medic count is taken once per game second
        Assert.True(Done(medical));
        Assert.Contains("[bedrest] Bram released from a medical bed — no colonist is assigned to Doctor work", GameConsole.NewLogLines());
    }

    [Fact]
    public void MarkingNeedsABedSelectedOnTheHomeMap()
    {
        Start();
        Assert.Contains("[dev] select a bed first", Run("dev Mark SELECTED bed medical (toggle)"));
        Run("select Ada");
        // A selected colonist is refused just like an empty selection.
        Assert.Contains("[dev] select a bed first", Run("dev Mark SELECTED bed medical (toggle)"));
        Assert.Contains("[dev] no colonist to make sleepy (select one)", Run("deselect\ndev Make SELECTED colonist sleepy"));

        // A second 8×8 map is made active. A bed spawned there can be selected, but its toggle is
        // refused, its tab still reads ordinary and nothing reaches _medical.
        var outpost = new Map("Outpost", 8, 8);
        World.Active.Maps.Add(outpost);
        World.Active.ActiveMap = outpost;
        Spawn("Bed", 3, 3, outpost);
        Run("select 3,3");
        Assert.Contains("[bed] not stored — bed is not on the home map", Run("tab Treatment\npress Medical"));
        Assert.Contains("This bed: ordinary", Run("window"));
        Assert.Equal(0, Count("AshMedical.MedicalBeds", "_medical"));
    }
}
