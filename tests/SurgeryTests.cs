// Surgery (issue 7): the Surgery tab and its Operations panel, fragments, the surgical kit, the
// operation itself, the queue across save and load, and the surgery dev commands; then the rules
// they rest on. Ada (Medicine 8, Doctor 1) is the surgeon, Bram (Doctor off) the patient.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using Xunit;

public class SurgeryTests
{
    /// <summary>
    /// The dec name of the kit, used both to count kits and to add the smithing bench bill.
    /// </summary>
    const string Kit = "AshMed_SurgicalKit";

    static World Start()
    {
        var w = Colony.Fresh();
        // Clears any selection left from an earlier test, so the select, tab and press commands
        // below start from none.
        Selection.Clear();
        return w;
    }

    /// <summary>The first bed, at (4, 12), marked medical through its own dev command.</summary>
    static Bed Ward()
    {
        // Selecting the tile is what the dev command acts on. Each test calls Ward once per fresh
        // world, and the selection is cleared straight after.
        Colony.Run("select 4,12");
        Colony.Run("dev Mark SELECTED bed medical (toggle)");
        Selection.Clear();
        // Finds the marked bed again by comparing map-space positions with (4, 0, 12).
        return World.Active.HomeMap.GetSpawnedEntities<Bed>().First(b => b.PositionWorld.ToMapSpace() == new Vector3I(4, 0, 12));
    }

    /// <summary>A severe cut on the left arm, bandaged at the poor quality a bandage is held at.</summary>
    static Injury SevereArm(Human h, string part = "LeftArm")
    {
        Colony.Run($"wound {h.Name.First} {part} 17 Slashing");
        var inj = Health(h).Injuries[part].Last();
        // Quality 0.25 is the poor bandage the outcome checks later compare against, for example
        // on a failure.
        inj.Treat(0.25f);
        return inj;
    }

    static ComplexHealthTracker Health(Human h) => (ComplexHealthTracker)h.Health;
    /// <summary>
    /// Reads the add-on's static Queue through reflection and counts its entries as a plain
    /// IEnumerable, without knowing the order type.
    /// </summary>
    static int Queued() => ((IEnumerable)Colony.Static("AshMedical.Surgery", "Queue")).Cast<object>().Count();
    /// <summary>
    /// Sums stack counts, so one stack of two kits counts as 2, whether it is spawned or stored.
    /// </summary>
    static int Count(string dec) => EntitySelector.GetSpawnedOrStoredItems(i => i.Dec.DecName == dec).Sum(i => i.StackCount);

    /// <summary>Ticks one at a time until the add-on logs text (at most max ticks); the log read.</summary>
    static string TickUntil(string text, int max)
    {
        var log = "";
        // Runs single ticks and appends each tick's log, stopping at the first tick that contains
        // the text or after max ticks. The whole accumulated log is returned, so callers can also
        // search lines logged before the match.
        for (int i = 0; i < max && !log.Contains(text); i++) log += Colony.Run("tick 1");
        // Fails with the gathered log when the text never appeared within max ticks.
        Assert.Contains(text, log);
        return log;
    }

    [Fact]
    public void TheSurgeryTabShowsTheChartAndItsOperateButtonQueuesAndCancels()
    {
        Start();
        var bram = Colony.Named("Bram");
        SevereArm(bram);
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        Colony.Run("select Bram");
        Assert.Contains("Surgery", UiConsole.Tabs(bram));
        Assert.NotNull(SelectionInfo.GetTabs(bram).Single(t => t.Label == "Surgery").Icon);

        var tab = Colony.Run("tab Surgery");
        Assert.Contains("== Surgery — Bram ==", tab);
        Assert.Contains("[button] Part LeftLeg", tab);
        // The 17-point cut leaves 30 - 17 = 13 of the left arm's 30.
        Assert.Contains("Left arm: 13 of 30", tab);
        Assert.Contains("Severe cut: -17, bandaged, 25 %", tab);
        Assert.Contains("Best surgeon: Ada, Medicine 8", tab);
        Assert.Contains("Severe wound, left arm", tab);

        // The chart switches to the uninjured left leg, yet the Operate press below still queues
        // the left arm order.
        Assert.Matches(@"Left leg: 35 of 35\s+No wounds\.", Colony.Run("press Part LeftLeg"));
        var queued = Colony.Run("press Operate");
        Assert.Contains("[button] Cancel", queued);
        Assert.Contains("queued: repair the left arm of Bram", queued);
        Assert.Equal(1, Queued());
        // No medical bed anywhere: the reopened panel says what the order waits for.
        Assert.Contains("No medical bed yet", Colony.Run("tab Surgery"));
        // Cancelling removes the one order, so the queue is empty again before the bed part of the
        // test.
        Colony.Run("press Cancel");
        Assert.Equal(0, Queued());

        // The same panel sits in the Treatment tab of the medical bed he lies on.
        var bed = Ward();
        // Moving Bram to the bed's sleep position makes him the occupant that the bed's Treatment
        // tab reports.
        bram.MoveTo(bed.SleepPosition);
        Colony.Run("select 4,12");
        var treatment = Colony.Run("tab Treatment");
        Assert.Contains("Occupied by Bram", treatment);
        Assert.Contains("Severe wound, left arm", treatment);
        Assert.Contains("[button] Operate", treatment);
    }

    [Fact]
    public void TheSurgeonOperatesOnTheBeddedPatientAndTheRolledOutcomeIsApplied()
    {
        Start();
        var bram = Colony.Named("Bram");
        // Bram lies on a medical bed before he is wounded, so the queued order can be taken up at
        // once.
        bram.MoveTo(Ward().SleepPosition);
        var wound = SevereArm(bram);
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        Colony.Run("select Bram");
        Colony.Run("tab Surgery");
        Colony.Run("press Operate");

        TickUntil("Ada (Medicine 8) → operating to repair the left arm of Bram", 10);
        // The surgeon's active task is the tend task, and it names Bram as the patient.
        Assert.Equal(bram, (Colony.Named("Ada").ActiveTask as TaskTendInjuries)?.Patient);
        // Under way the wound is open again, yet it does not bleed while it heals.
        Colony.Run("tick 3");
        // A small healing step checks that the reopened wound neither counts as treated nor bleeds
        // during the operation.
        bram.Health.Restore(0.001f);
        Assert.False(wound.IsTreated);
        Assert.Equal(0f, wound.BleedRate);

        // The tend's work is stretched from the wound's amount to the severe operation's length.
        var begins = TickUntil("Ada begins:", 60);
        Assert.Contains("Ada begins: 30.3 work", begins);
        var toil = Colony.Named("Ada").ActiveTask.CurrentToil;
        Assert.IsType<ToilTend>(toil);
        // The toil's progress is below zero at the point where the stretched work begins.
        Assert.True(toil.Progress < 0f);

        float before = wound.Amount;
        var log = TickUntil("Ada operates to repair the left arm of Bram", 40);
        // The lazy match takes the first outcome word after the arrow that follows "odds". An
        // empty group falls through to the default case.
        var outcome = Regex.Match(log, @"Ada operates to repair the left arm of Bram: odds .*?→ (\w+)").Groups[1].Value;
        // The order leaves the queue once the operation is rolled, whatever the outcome.
        Assert.Equal(0, Queued());
        switch (outcome)
        {
            case "Success":
                Assert.Contains("the wound is repaired", log);
                Assert.True(wound.IsTreated);
                Assert.Equal(1.5f, wound.TreatmentQuality);
                // On success the wound keeps two thirds of its amount, compared to one decimal.
                // For example, 17 becomes about 11.3.
                Assert.Equal(before * 2f / 3f, wound.Amount, 1);
                break;
            case "Failure":
            case "BadFailure":
                Assert.True(wound.IsTreated);
                // A failure leaves the 0.25 bandage in place. A plain failure must add a further
                // injury to the left arm, while a bad failure need not but must down him.
                Assert.Equal(0.25f, wound.TreatmentQuality);
                Assert.True(Health(bram).Injuries["LeftArm"].Count > 1 || outcome == "BadFailure");
                if (outcome == "BadFailure") Assert.True(bram.Health.IsDowned);
                break;
            case "Death":
                Assert.True(bram.Health.IsDead);
                break;
            default:
                Assert.Fail("no outcome in the log: " + log);
                break;
        }
    }

    [Fact]
    public void ABulletHitMayLeaveAFragmentThatDoesNotHealAndHalvesItsPartsHealing()
    {
        Start();
        var bram = Colony.Named("Bram");
        var ht = Health(bram);
        var log = "";
        // One qualifying hit in three leaves a fragment.
        for (int i = 0; i < 40 && !ht.AllInjuries.Any(w => w.ReportLabel == "Fragment"); i++)
            log += Colony.Run("wound Bram LeftLeg 3 Bullet");
        Assert.Contains("[fragment] Bram: a fragment is left in the left leg", log);
        var fragment = ht.Injuries["LeftLeg"].Single(w => w.ReportLabel == "Fragment");
        // The first left-leg injury is a bullet wound that shares the part with the fragment.
        var beside = ht.Injuries["LeftLeg"].First();
        // A wound on another part serves as the baseline healing rate.
        Colony.Run("wound Bram RightLeg 3 Slashing");
        var elsewhere = ht.Injuries["RightLeg"].First();
        float fragmentWas = fragment.Amount, besideWas = beside.Amount, elsewhereWas = elsewhere.Amount;

        bram.Health.Restore(0.01f);
        Assert.Equal(fragmentWas, fragment.Amount);
        // The wound beside the fragment heals half as much as the one elsewhere over the same
        // step, compared to four decimals.
        Assert.Equal((elsewhereWas - elsewhere.Amount) / 2f, besideWas - beside.Amount, 4);
        Assert.True(besideWas > beside.Amount);
    }

    [Fact]
    public void TheKitIsCraftedAtTheSmithingBenchAndAnOperationSpendsOneWithAMedicine()
    {
        Start();
        // Ada is the only medic: nobody else looks for work in the tick her kit is used up.
        Colony.Named("Cleo").Priorities.SetPriority(Dec.Database<WorkCategoryDec>.Get("Doctor"), 0);
        // The bench is only made, not spawned. AddBill returning non-null shows the kit is among
        // its recipes.
        var bench = (CraftingStation)Dec.Database<CraftingStationDec>.Get("SmithingBench").MakeEntity();
        Assert.NotNull(bench.AddBill(Dec.Database<ItemDec>.Get(Kit)));

        var bram = Colony.Named("Bram");
        bram.MoveTo(Ward().SleepPosition);
        SevereArm(bram);
        SevereArm(bram, "RightArm");
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        // Single also checks that the spawn made exactly one stack. Cutting it to 1 means only one
        // of the two orders can get a kit.
        EntitySelector.GetSpawnedOrStoredItems(i => i.Dec.DecName == Kit).Single().StackCount = 1;
        Colony.Run("dev Surgery: queue every operable wound");
        // Two severe wounds give two orders.
        Assert.Equal(2, Queued());
        int medicine = Count("Medicine");

        TickUntil("Ada operates to", 80);
        Assert.Equal(0, Count(Kit));
        Assert.Equal(medicine - 1, Count("Medicine"));
        // After the operation Ada carries nothing, so the kit is spent rather than left in her
        // hands.
        Assert.Null(Colony.Named("Ada").Haul.HauledItem);
        // The other order waits for want of a kit.
        Assert.DoesNotContain("operates to", Colony.Run("tick 20"));
        Assert.Equal(1, Queued());
        Colony.Run("select Bram");
        // The reopened panel gives the missing kit as the reason the remaining order waits.
        Assert.Contains("No surgical kit: an operation cannot start without one.", Colony.Run("tab Surgery"));
    }

    [Fact]
    public void TheQueueSurvivesSaveAndLoadByFullNameAndClosingTheWorldClearsIt()
    {
        Start();
        var bram = Colony.Named("Bram");
        bram.MoveTo(Ward().SleepPosition);
        SevereArm(bram);
        Colony.Run("dev Surgery: queue every operable wound");
        // A fixed temp file name, written over on each run.
        var file = Path.Combine(Path.GetTempPath(), "ashmedical-surgery-test.json");
        Colony.Run("save " + file);

        Assert.Contains("[surgery] staged 1 queued operation(s)", Colony.Run("load " + file));
        // Loading only stages the order. The queue is refilled once the world ticks, here within
        // 120 ticks.
        Assert.Equal(0, Queued());
        Colony.Run("tick 120");
        Assert.Equal(1, Queued());
        Colony.Run("select Bram");
        // The Cancel button shows the restored order is matched to Bram again.
        Assert.Contains("[button] Cancel", Colony.Run("tab Surgery"));

        Game.CloseWorld();
        // Closing the world empties the static queue, so no order outlives its world.
        Assert.Equal(0, Queued());
    }

    [Fact]
    public void TheSurgeryDevCommandsRun()
    {
        Start();
        // With nothing selected, the nearest colonist is Ada.
        Assert.Contains("[dev] Ada: severe untreated wound on the LeftArm", Colony.Run("dev Surgery: severe UNtreated wound on nearest"));
        Colony.Run("select Bram");
        // With Bram selected, the shooting command acts on him. The pattern accepts any
        // single-digit fragment count.
        Assert.Matches(@"\[dev\] shot Bram 6 times \(\w+\): \d fragment", Colony.Run("dev Surgery: shoot nearest colonist (fragments)"));
        var knocked = Colony.Run("dev Surgery: give nearest colonist a severe wound, then knock them out");
        Assert.Contains("[dev] Bram: severe wound on the LeftLeg", knocked);
        Assert.Contains("knocked out Bram", knocked);
        Assert.True(Colony.Named("Bram").Health.IsDowned);
        // Deselecting keeps the following panel commands from being tied to Bram.
        Colony.Run("deselect");

        Assert.Contains("2 surgical kits at", Colony.Run("dev Surgery: spawn 2 surgical kits"));
        Assert.Contains("kits in the colony: 2, on the smithing bench: True", Colony.Run("dev Surgery: report the kits"));
        Assert.Contains("[dev] opened the Surgery tab of Ada", Colony.Run("dev Surgery: open an operable patient's Surgery tab"));
        // Takes the clicked part's name. The window then lists that part's capitalised label
        // followed by a colon.
        var part = Regex.Match(Colony.Run("dev Surgery: click the next body part on the chart"), @"\[dev\] clicking Part (\w+) of 11").Groups[1].Value;
        Assert.Contains(Health(Colony.Named("Ada")).Props.Body.AllParts[part].Label.CapitalizeFirst() + ": ", Colony.Run("window"));
        Assert.Contains("queued: repair the left arm of Ada", Colony.Run("dev Surgery: press the first Operate button"));
        var queued = Colony.Run("dev Surgery: queue every operable wound");
        // The reply's queue size must match the queue read through reflection.
        Assert.Contains($"queue now {Queued()}", queued);
        Assert.True(Queued() >= 2);
        Assert.Contains($"===== surgery: {Queued()} queued =====", Colony.Run("dev Surgery: report the queue and the odds"));
        Colony.Run("dev Surgery: clear the selection (closes the panel)");
        // Clearing the selection also closes the Surgery panel.
        Assert.Equal("(no window open)", UiConsole.Describe());
    }

    [Fact]
    public void OnlyAnUndraftedMedicOfMedicineThreeGetsTheOperationAndOnlyOnAMedicalBed()
    {
        Start();
        var bram = Colony.Named("Bram");
        var bed = Ward();
        bram.MoveTo(bed.SleepPosition);
        var wound = SevereArm(bram);
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        Colony.Run("dev Surgery: queue every operable wound");
        var cleo = Colony.Named("Cleo");
        // The work giver is asked directly, without ticking, so each rule can be checked alone.
        var tend = new TaskWorker_TendInjuries();

        cleo.Skills.SetLevel(SkillDecOf.Medical, 2);
        // Medicine 2 is refused. Next, Medicine 3 is refused while drafted, then again once
        // undrafted with the patient off the bed.
        Assert.False(tend.TryGetTaskFor(cleo, out _));
        cleo.Skills.SetLevel(SkillDecOf.Medical, 3);
        cleo.Combat.IsDrafted = true;
        Assert.False(tend.TryGetTaskFor(cleo, out _));
        cleo.Combat.IsDrafted = false;
        bram.MoveTo(new Vector3I(8, 0, 5).ToWorldSpace());
        Assert.False(tend.TryGetTaskFor(cleo, out _));
        // A refused request leaves the bandage on. The wound is reopened only when a task is
        // handed out, as the checks after the bed move show.
        Assert.True(wound.IsTreated);

        bram.MoveTo(bed.SleepPosition);
        Assert.True(tend.TryGetTaskFor(cleo, out var task));
        Assert.Equal(bram, ((TaskTendInjuries)task).Patient);
        Assert.False(wound.IsTreated);
        // The order stays queued while the operation is under way.
        Assert.Equal(1, Queued());
    }

    [Fact]
    public void AnOrderCancelledOnTheWayIsBandagedInsteadAndSpendsNoKit()
    {
        Start();
        var bram = Colony.Named("Bram");
        bram.MoveTo(Ward().SleepPosition);
        var wound = SevereArm(bram);
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        Colony.Run("dev Surgery: queue every operable wound");
        // Waits until the surgeon is picked, then cancels before any operating.
        TickUntil("→ operating to repair the left arm of Bram", 10);
        Colony.Run("select Bram");
        Colony.Run("tab Surgery");
        Colony.Run("press Cancel");
        Assert.Equal(0, Queued());

        var log = TickUntil("did not go ahead", 60);
        Assert.Contains("the order was cancelled", log);
        Assert.Contains("Bram: the left arm wound is too severe for a bandage", log);
        Assert.DoesNotContain("operates to", log);
        // Both spawned kits remain, and the wound ends up bandaged at the poor 0.25 quality
        // instead.
        Assert.Equal(2, Count(Kit));
        Assert.True(wound.IsTreated);
        Assert.Equal(0.25f, wound.TreatmentQuality);
    }

    [Fact]
    public void ABandageHoldsASevereWoundAtPoorQualityAndAPatientWhoseMedicIsAwayWaits()
    {
        Start();
        var ada = Colony.Named("Ada");
        var bram = Colony.Named("Bram");
        Colony.Run("wound Bram LeftArm 17");
        Colony.Run("wound Bram RightArm 5");
        var severe = Health(bram).Injuries["LeftArm"].Single();
        var light = Health(bram).Injuries["RightArm"].Single();

        // Each tend toil is built and completed directly, with no surgeon task around it.
        new ToilTend(ada, bram, severe, null).CompleteWork();
        new ToilTend(ada, bram, light, null).CompleteWork();
        Assert.Equal(0.25f, severe.TreatmentQuality);
        // The 5-point wound gets an ordinary bandage above 0.25, while the 17-point wound is held
        // at 0.25.
        Assert.True(light.TreatmentQuality > 0.25f);
        Assert.Contains("Bram: the left arm wound is too severe for a bandage — it needs an operation", GameConsole.NewLogLines());

        // His medic is not tending him: a short wait, never a task without toils.
        Assert.IsType<ToilWait>(Assert.Single(new TaskPatient(bram, ada).GetToils()));
    }

    [Fact]
    public void OnlyBulletPiercingOrBlastHitsOfThreeOrMoreLeaveFragmentsAtMostOnePerPart()
    {
        Start();
        var ht = Health(Colony.Named("Bram"));
        // In each round the 3-point blast hit qualifies, the 2.9 bullet hit falls below 3, and
        // slashing is the wrong kind.
        for (int i = 0; i < 20; i++)
        {
            Colony.Run("wound Bram LeftLeg 3 Explosive");
            Colony.Run("wound Bram RightLeg 2.9 Bullet");
            Colony.Run("wound Bram LeftArm 5 Slashing");
        }
        int Fragments(string part) => ht.Injuries[part].Count(w => w.ReportLabel == "Fragment");
        // Twenty qualifying blast hits still leave at most one fragment in the left leg.
        Assert.True(Fragments("LeftLeg") <= 1);
        Assert.Equal(0, Fragments("RightLeg"));
        Assert.Equal(0, Fragments("LeftArm"));
    }

    [Fact]
    public void ALoadDropsOrdersWhoseWoundHealedKeepsUnfoundPatientsStagedAndIgnoresOtherVersions()
    {
        Start();
        var bram = Colony.Named("Bram");
        bram.MoveTo(Ward().SleepPosition);
        SevereArm(bram);
        Colony.Run("dev Surgery: queue every operable wound");
        var file = Path.Combine(Path.GetTempPath(), "ashmedical-surgery-edges.json");
        Colony.Run("save " + file);
        var saved = JsonNode.Parse(File.ReadAllText(file));
        // Reads the add-on's current save data through the loader, which shows the orders it still
        // holds or has staged.
        string Surgery() => RenriMex.Loader.NativeLoader.SaveAll()["renrimex.medical.surgery"].Data;

        // Another version of the queue is not read.
        var other = saved.DeepClone();
        // Marks the add-on's saved data as version 2, which the load refuses, so nothing about
        // Bram is staged.
        other["ModVersions"]["renrimex.medical.surgery"] = 2;
        File.WriteAllText(file, other.ToJsonString());
        Assert.Contains("[surgery] sidecar v2 != v1: ignoring the queued operations", Colony.Run("load " + file));
        Assert.DoesNotContain("Bram", Surgery());

        // Bram's wound has healed in the save, and a second order names nobody on the map.
        var edited = saved.DeepClone();
        // Lowers Bram's saved left arm wound to 5, far below the 17 that made it severe.
        edited["Maps"][0]["Entities"].AsArray().Single(e => (string)e["First"] == "Bram")["Wounds"]
            .AsArray().Single(w => (string)w["Part"] == "LeftArm")["Amount"] = 5f;
        var blob = JsonNode.Parse((string)edited["ModData"]["renrimex.medical.surgery"]);
        // Adds an order whose patient name matches no one on the map.
        blob["orders"].AsArray().Add(new JsonObject { ["patient"] = "Nobody Here", ["part"] = "Torso", ["kind"] = "Fragment" });
        edited["ModData"]["renrimex.medical.surgery"] = blob.ToJsonString();
        File.WriteAllText(file, edited.ToJsonString());
        Assert.Contains("[surgery] staged 2 queued operation(s)", Colony.Run("load " + file));
        // After ticking, Bram's order is dropped because its wound is gone, so the queue stays
        // empty.
        Assert.Contains("a saved order to repair the left arm of Bram is dropped: the wound has gone", Colony.Run("tick 120"));
        Assert.Equal(0, Queued());
        // The unmatched order stays staged and is still written out, while Bram's is not.
        Assert.Contains("Nobody Here", Surgery());
        Assert.DoesNotContain("Bram", Surgery());
    }

    [Fact]
    public void TheOddsRiseWithTheTableAndItsGearAndTheLampCountsOnlyWhilePowered()
    {
        var w = Start();
        var ward = Ward();
        // Makes an entity from its dec and spawns it on the home map at the given map coordinate.
        Entity Put(string dec, int x, int z)
        {
            var e = Dec.Database<EntityDec>.Get(dec).MakeEntity();
            e.Spawn(w.HomeMap, new Vector3I(x, 0, z).ToWorldSpace(), Vector3.Zero, true);
            return e;
        }
        var table = (Bed)Put("AshMed_OperatingTable", 14, 14);
        Put("AshMed_InstrumentTray", 15, 14);
        var lamp = (StaticEntity)Put("AshMed_SurgicalLamp", 13, 14);
        Put("AshMed_SterileScreen", 15, 16);
        Put("AshMed_DripStand", 13, 15);
        // The nearest colonist is Ada, so she is the patient and Cleo becomes the best surgeon.
        Colony.Run("dev Surgery: severe UNtreated wound on nearest");
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        string Odds(Bed bed)
        {
            // Moving Ada onto the bed and reselecting her reopens the tab with odds for that bed.
            Colony.Named("Ada").MoveTo(bed.SleepPosition);
            Colony.Run("select Ada");
            return Colony.Run("tab Surgery");
        }

        var onWard = Odds(ward);
        Assert.Contains("Best surgeon: Cleo, Medicine 4, medical bed, with medicine", onWard);
        // 43 % × 0.85 for the ward bed gives about 36.6 %, shown as 37 %.
        Assert.Contains("37 % success, 47 % failure, 11 % bad failure, 5.7 % death", onWard);
        var atTable = Odds(table);
        Assert.Contains("operating table with tray and lamp, screened, on a drip", atTable);
        // Medicine 4 succeeds 43 % of the time, here × 1.05 (tray) × 1.05 (lamp) × 1.04 (screen)
        // rather than × 0.85 (ward bed); the drip keeps two thirds of the death chance.
        Assert.Contains("49 % success, 39 % failure, 8 % bad failure, 3.0 % death", atTable);
        // Ada goes back to the ward first, so the next reading moves her onto the table again with
        // the lamp off.
        Odds(ward);
        lamp.Power.HasPower = false;
        var dark = Odds(table);
        Assert.Contains("operating table with tray, screened, on a drip", dark);
        // Without the lamp, 43 % × 1.05 × 1.04 gives about 47 %.
        Assert.Contains("47 % success, 41 % failure, 9 % bad failure, 3.2 % death", dark);
    }
}
