// Doctors treat by themselves (issue 5): auto-tend, emergencies, tend speed and quality, alerts,
// under fire and the dev commands, driven through the stand-in game's console and loop.
using System;
using System.Linq;
using System.Reflection;
using Ascent;
using Ascent.AI;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using RenriMex.Combat;
using Xunit;

public class DoctorTests
{
    private static void Start() { Colony.Fresh(); Selection.Clear(); }

    private static ComplexHealthTracker Body(string name) => (ComplexHealthTracker)Colony.Named(name).Health;

    /// <summary>Runs a dev command on a selected colonist (or with nothing selected) and returns its log.</summary>
    private static string Dev(string label, string select = null)
    {
        if (select != null) Colony.Run("select " + select);
        var log = Colony.Run("dev " + label);
        Selection.Clear();
        return log;
    }

    private static string TickUntil(Func<bool> done, int max)
    {
        var log = "";
        for (int i = 0; i < max && !done(); i++) log += Colony.Run("tick 1");
        return log;
    }

    private static Human Spawn(string faction, string name, int x, int z)
    {
        Colony.Run($"spawn {faction} {name} {x},{z}");
        return Colony.Named(name);
    }

    private static MethodInfo AddOn(string type, string method)
        => Game.ModAssemblies.Select(a => a.GetType(type)).First(t => t != null)
            .GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

    private static bool Marked(Task t) => (bool)AddOn("AshMedical.BleedFirst", "IsMarked").Invoke(null, new object[] { t });

    /// <summary>Gives a colonist a long wait, so only the combat core or a nudge makes him decide again.</summary>
    private static void Busy(Human h)
    {
        h.Tasks.Clear();
        h.Tasks.Enqueue(new TaskIdle(h, h.PositionWorld.ToMapSpace(), 0) { WaitTime = new FloatRange(200f, 200f) });
    }

    private static float[] Qualities(string name) => Body(name).AllInjuries.Select(i => MathF.Round(i.TreatmentQuality, 3)).OrderBy(q => q).ToArray();

    private static int ShelfMedicine() => World.Active.HomeMap.GetSpawnedEntities<StorageContainer>().Sum(s => s.GetContents().Sum(i => i.StackCount));

    // ── 1. auto-tend ──

    [Fact]
    public void AutoTend_IdleDoctorsTreatTheMostUrgentPatients_EachHisOwn()
    {
        Start();
        Dev("Wound SELECTED colonist (bleeding leg)", "Bram");
        Dev("Bruise nearest colonist (no bleed)", "Cleo");
        var log = Colony.Run("tick 1");
        Assert.Contains("[autotend] Ada → treating Bram", log);  // the bleeder before the bruise
        Assert.Contains("[autotend] Cleo → treating Cleo", log); // Bram is Ada's already
        TickUntil(() => Body("Bram").AllInjuries.All(i => i.IsTreated) && Body("Cleo").AllInjuries.All(i => i.IsTreated), 60);
        // In the field, 0.75 of the game's quality: medicine 0.8 + 0.03 per Medical level, at most 1.
        Assert.Equal(0.75f, Body("Bram").AllInjuries.Single().TreatmentQuality, 3);
        Assert.Equal(0.69f, Body("Cleo").AllInjuries.Single().TreatmentQuality, 3);
        Assert.Equal(0f, Body("Bram").BleedRate);
    }

    [Fact]
    public void AutoTend_ADraftedDoctorTakesNoWorkUntilReleased()
    {
        Start();
        Colony.Run("draft Ada");
        Colony.Run("priority Cleo Doctor 0");
        Colony.Run("wound Bram LeftLeg 8");
        Assert.DoesNotContain("[autotend]", Colony.Run("tick 30"));
        Colony.Run("draft Ada");
        Assert.Contains("[autotend] Ada → treating Bram", Colony.Run("tick 30"));
    }

    [Fact]
    public void AutoTend_SkipsUnwelcomeClaimedAndBedBoundPatients()
    {
        Start();
        var ada = Colony.Named("Ada");
        var worker = new TaskWorker_TendInjuries();
        // The add-on's postfix, as the game runs it when its own worker found nobody.
        Agent Pick()
        {
            object[] args = { worker, ada, null, false };
            AddOn("AshMedical.AutoTend", "Postfix").Invoke(null, args);
            return (args[2] as TaskTendInjuries)?.Patient;
        }
        foreach (var tile in new[] { "4,12", "7,12" }) Dev("Mark SELECTED bed medical (toggle)", tile);
        var vex = Spawn("Raiders", "Vex", 4, 13); // hostile, on a medical bed
        var tam = Spawn("Traders", "Tam", 14, 14); // friendly, off any bed
        Colony.Run("wound Vex LeftLeg 8");
        Colony.Run("wound Tam LeftLeg 8");
        Assert.Null(Pick());
        tam.MoveTo(new Vector3I(7, 0, 13).ToWorldSpace()); // now on a medical bed
        Assert.Same(tam, Pick());
        var cleo = Colony.Named("Cleo");
        cleo.Tasks.Enqueue(new TaskTendInjuries(cleo, tam));
        Assert.Null(Pick()); // claimed by Cleo
        // A bleeding colonist is tended where he stands while every medical bed is taken...
        Colony.Run("wound Bram LeftLeg 8");
        Assert.Same(Colony.Named("Bram"), Pick());
        // ...and left to walk to one once a medical bed is free.
        Dev("Mark SELECTED bed medical (toggle)", "10,12");
        Assert.Null(Pick());
    }

    // ── 2. emergency ──

    [Fact]
    public void Emergency_ADoctorDropsHisCarryForTheBleeder_AndTendsOnlyTheBleedingWithCarriedMedicine()
    {
        Start();
        Colony.Run("priority Cleo Doctor 0");
        Dev("Knock out nearest colonist (carry test)", "Bram");
        Dev("Bruise nearest colonist (no bleed)", "Cleo");
        Assert.Contains("emergency=True", Dev("Cause BLEEDOUT emergency on nearest", "Cleo"));
        Colony.Run("give Ada Medicine 1");
        var log = Colony.Run("tick 1");
        Assert.Contains("[carry] Ada → carrying Bram", log); // the work the search gave her
        Assert.Contains("[emergency] Ada DROPS work → bleedout Cleo", log);
        var ada = Colony.Named("Ada");
        var tend = Assert.IsType<TaskTendInjuries>(ada.ActiveTask);
        Assert.Same(Colony.Named("Cleo"), tend.Patient);
        Assert.True(Marked(tend));
        var cleo = Body("Cleo");
        TickUntil(() => cleo.BleedRate == 0f, 40);
        Assert.Equal(0f, cleo.BleedRate);
        Assert.False(cleo.AllInjuries.Single(i => i.Type.DecName == "Blunt").IsTreated); // the bruise waits
        Assert.Empty(ada.Inventory.StoredItems); // the carried medicine was used...
        Assert.Equal(10, ShelfMedicine());       // ...and nobody went to the shelf
        // The first bleeding wound with medicine (1) under triage (0.6), the next without it (0.54 × 0.6),
        // the last once Cleo is up again in the field (0.54 × 0.75).
        Assert.Equal(new[] { 0.324f, 0.405f, 0.6f }, cleo.AllInjuries.Where(i => i.IsTreated).Select(i => MathF.Round(i.TreatmentQuality, 3)).OrderBy(q => q));
    }

    [Fact]
    public void EmergencyLine_MovesWithTheBleedRateAndBleedoutWindowSettings()
    {
        Start();
        bool Emergency(string who) => (bool)AddOn("AshMedical.EmergencyTend", "IsEmergency").Invoke(null, new object[] { Body(who) });
        try
        {
            Colony.Run("wound Bram LeftLeg 12"); // 0.072/h: 50000 s to bleed out
            foreach (var w in new[] { "LeftLeg 35", "RightLeg 35", "LeftArm 30" }) Colony.Run("wound Cleo " + w); // 0.6/h: 6000 s
            Assert.False(Emergency("Bram"));
            Assert.True(Emergency("Cleo"));
            Colony.Run("set emergency_bleed_rate 0.05");
            Assert.True(Emergency("Bram"));
            Colony.Run("set emergency_bleed_rate 1");
            Assert.False(Emergency("Cleo")); // too slow now, and 6000 s is beyond the 3600 s window
            Colony.Run("set emergency_bleedout_secs 7200");
            Assert.True(Emergency("Cleo"));
        }
        finally
        {
            Colony.Run("set emergency_bleed_rate 0.2");
            Colony.Run("set emergency_bleedout_secs 3600");
        }
    }

    [Fact]
    public void SlowBleeders_TheHeaviestDrawsTheDoctor_ButNotWhileAnUnclaimedEmergencyWaits()
    {
        void Colony3()
        {
            Start();
            Colony.Run("priority Cleo Doctor 0");
            Dev("Knock out nearest colonist (carry test)", "Bram"); // Ada's work: carrying him
            Colony.Run("wound Cleo LeftLeg 8"); // 0.048/h
        }
        Colony3();
        var dan = Spawn("Player", "Dan", 14, 5);
        Colony.Run("priority Dan Doctor 0");
        Colony.Run("wound Dan LeftLeg 12"); // 0.072/h
        Assert.Contains("[bleeding] Ada leaves work → Dan is bleeding", Colony.Run("tick 1"));
        var tend = Assert.IsType<TaskTendInjuries>(Colony.Named("Ada").ActiveTask);
        Assert.Same(dan, tend.Patient);
        Assert.False(Marked(tend)); // only an emergency tend goes bleeding-first

        // Eve bleeds out behind walls: nobody can reach her, and the slow bleeders still wait.
        Colony3();
        Spawn("Player", "Eve", 20, 20);
        Colony.Run("priority Eve Doctor 0");
        for (int x = 19; x <= 21; x++)
            for (int z = 19; z <= 21; z++)
                if (x != 20 || z != 20) Colony.Run($"spawn Wall {x},{z}");
        Colony.Run("wound Eve LeftLeg 35");
        Colony.Run("wound Eve RightLeg 35");
        Assert.Contains("[carry] Ada → carrying Bram", Colony.Run("tick 1"));
        Assert.IsNotType<TaskTendInjuries>(Colony.Named("Ada").ActiveTask); // still carrying
    }

    // ── 3. tend speed and quality, at the bedside and on the floor ──

    [Fact]
    public void TendSpeedAndQuality_FollowSkillTriageAndBedTier_BesideTheBedAndKneelingOnTheFloor()
    {
        Start();
        try
        {
            Colony.Run("set carry_downed off");
            Colony.Run("priority Cleo Doctor 0");
            var bed = (Bed)Dec.Database<BedDec>.Get("FacMedBedCurved").MakeEntity(); // a tier 2 medical bed
            bed.Spawn(World.Active.HomeMap, new Vector3I(16, 0, 12).ToWorldSpace(), Vector3.Zero, true);
            var cleo = Colony.Named("Cleo");
            foreach (var w in new[] { "LeftLeg 17", "RightLeg 17", "LeftArm 12" }) Colony.Run($"wound Cleo {w} Blunt"); // down
            cleo.MoveTo(bed.SleepPosition);
            Assert.Contains("Cleo: fresh wounds on the leg, arm and head", Colony.Run("dev Treat: wound the patient in bed (leg, arm, head, untreated)"));
            var bram = Colony.Named("Bram");
            Colony.Run("wound Bram LeftArm 14 Blunt");
            Colony.Run("wound Bram RightArm 14 Blunt");
            Colony.Run("wound Bram LeftLeg 16"); // down and bleeding on the floor
            var ada = Colony.Named("Ada");
            float bedPace = 0f, floorPace = 0f;
            var log = TickUntil(() =>
            {
                if (ada.ActiveTask is TaskTendInjuries t && t.CurrentToil is ToilTend tend && tend.Progress > 0f)
                {
                    if (t.Patient == cleo && bedPace == 0f) bedPace = tend.Progress;
                    if (t.Patient == bram && floorPace == 0f) floorPace = tend.Progress;
                }
                return Body("Cleo").AllInjuries.Concat(Body("Bram").AllInjuries).All(i => i.IsTreated);
            }, 150);
            // One game second of Ada's work: 1 + 0.15 × Medical 8; a triaged wound needs a quarter of it.
            Assert.Equal(2.2f, bedPace, 3);
            Assert.Equal(8.8f, floorPace, 3);
            Assert.Matches(@"\[treat\] Ada tends the \w+ of Cleo, [\d.]+ m from the bed's middle", log);
            Assert.Contains("[treat] Ada kneels by Bram on the ground", log);
            // Each tend fetched one medicine (quality 1) for its first wound, the others go without (0.54):
            // all of Cleo's by tier 2 (× 1.1); Bram's bleeder by triage (× 0.6), his bruises in the field (× 0.75).
            Assert.Equal(new[] { 0.594f, 0.594f, 0.594f, 0.594f, 0.594f, 1.1f }, Qualities("Cleo"));
            Assert.Equal(new[] { 0.405f, 0.405f, 0.6f }, Qualities("Bram"));
            Assert.Equal(0.6f, Body("Bram").Injuries["LeftLeg"].Single().TreatmentQuality, 3);
        }
        finally { Colony.Run("set carry_downed on"); }
    }

    // ── 4. alerts ──

    [Fact]
    public void Alerts_ShowEachTierAndTheMissingMedic_AndAClickCyclesSelectionAndCamera()
    {
        Start();
        Colony.Run("priority Ada Doctor 0");
        Colony.Run("priority Cleo Doctor 0");
        Colony.Run("wound Bram LeftLeg 8");
        Colony.Run("wound Cleo LeftLeg 8");
        Colony.Run("wound Ada Torso 6 Blunt");
        Colony.Run("tick 15"); // the 15-tick job makes the alerts
        var shown = Colony.Run("alerts");
        Assert.Contains("Colonist dying (AshFatalWoundAlert)", shown);
        Assert.Contains("Colonist wounded (AshMinorWoundAlert)", shown);
        Assert.Contains("No medic assigned (AshNoMedicAlert)", shown);
        Assert.DoesNotContain("AshMajorWoundAlert", shown);
        Assert.False(Body("Bram").AllInjuries.Single().IsTreated); // nobody does Doctor work
        Assert.Contains("selected Bram; camera at (8, 0, 5)", Colony.Run("alert Colonist dying"));
        Assert.Contains("selected Cleo; camera at (11, 0, 5)", Colony.Run("alert Colonist dying"));
        Assert.Contains("selected Bram;", Colony.Run("alert Colonist dying"));
        // Ada, below half health without bleeding, is badly wounded and no longer merely wounded.
        foreach (var w in new[] { "LeftLeg 35", "RightLeg 35", "LeftArm 30", "RightArm 30", "LeftFoot 15", "RightFoot 15" })
            Colony.Run($"wound Ada {w} Blunt");
        shown = Colony.Run("alerts");
        Assert.Contains("Colonist badly wounded (AshMajorWoundAlert)", shown);
        Assert.DoesNotContain("AshMinorWoundAlert", shown);
        Assert.Contains("selected Ada; camera at (5, 0, 5)", Colony.Run("alert Colonist badly wounded"));
        Colony.Run("priority Cleo Doctor 1");
        Colony.Run("tick 1");
        Assert.DoesNotContain("AshNoMedicAlert", Colony.Run("alerts"));
    }

    // ── 5. under fire ──

    [Fact]
    public void UnderFire_WithTheCombatCore_AShelteringMedicAnswersTheBleederNoEnemySees()
    {
        Start();
        try
        {
            Colony.Run("combat on");
            Spawn("Raiders", "Vex", 2, 16); // sees Ada at (5,5), not Bram (8,5) or Cleo (11,5)
            TickUntil(() => (bool)Colony.Static("AshMedical.UnderFire", "_registered"), 60);
            Assert.Contains("medical.bleedout_from_shelter", CombatCore.Behaviours);
            Colony.Run("priority Ada Doctor 0");
            Assert.Contains("emergency=True", Dev("Cause BLEEDOUT emergency on nearest", "Bram"));
            Colony.Run("wound Ada LeftLeg 35");
            Colony.Run("wound Ada RightLeg 35"); // Ada bleeds out sooner, in the raider's sight
            var cleo = Colony.Named("Cleo");
            Busy(cleo);
            Assert.Contains("[underfire] Cleo leaves cover → bleed-out Bram (no known enemy sees them)", Colony.Run("tick 1"));
            var tend = Assert.IsType<TaskTendInjuries>(cleo.ActiveTask);
            Assert.Same(Colony.Named("Bram"), tend.Patient);
            Assert.True(Marked(tend));
            // Bleeding first, and with nothing carried no walk to the shelf: 0.3 + 4 × 0.03 without medicine.
            TickUntil(() => Body("Bram").BleedRate == 0f, 60);
            Assert.Equal(10, ShelfMedicine());
            // The first while Bram is down (triage), the others once he is up (field 0.75).
            Assert.Equal(new[] { 0.252f, 0.315f, 0.315f }, Body("Bram").AllInjuries.Select(i => MathF.Round(i.TreatmentQuality, 3)).OrderBy(q => q));
        }
        finally { Colony.Run("combat off"); }
    }

    [Fact]
    public void UnderFire_NudgesTheNearestFreeMedic_OnlyForABleederNoEnemySees()
    {
        Start();
        Dev("Cause BLEEDOUT emergency on nearest", "Bram");
        Colony.Named("Bram").MoveTo(new Vector3I(10, 0, 5).ToWorldSpace()); // nearer Cleo than Ada
        Busy(Colony.Named("Ada"));
        Busy(Colony.Named("Cleo"));
        var log = TickUntil(() => Colony.Named("Cleo").ActiveTask is TaskTendInjuries, 60);
        Assert.Contains("[underfire] nudge: Cleo (TaskIdle) re-decides now for bleed-out Bram", log);
        Assert.IsType<TaskIdle>(Colony.Named("Ada").ActiveTask);

        Start();
        try
        {
            Colony.Run("combat on");
            Spawn("Raiders", "Vex", 8, 14); // sees Bram
            Dev("Cause BLEEDOUT emergency on nearest", "Bram");
            Busy(Colony.Named("Ada"));
            Busy(Colony.Named("Cleo"));
            Colony.Run("tick 60"); // one nudge sweep, and the core asking every tick
            Assert.IsType<TaskIdle>(Colony.Named("Ada").ActiveTask);
            Assert.IsType<TaskIdle>(Colony.Named("Cleo").ActiveTask);
        }
        finally { Colony.Run("combat off"); }
    }

    [Fact]
    public void UnderFire_AMedicWaitsToCarryWhileAnEnemySeesTheBody_AndWithoutTheCoreCarries()
    {
        foreach (var core in new[] { "on", "off" })
        {
            Start();
            try
            {
                Colony.Run("combat " + core);
                Spawn("Raiders", "Vex", 8, 14); // sees Bram at (8,5)
                Colony.Run("priority Cleo Doctor 0");
                Dev("Knock out nearest colonist (carry test)", "Bram");
                var log = Colony.Run("tick 1");
                if (core == "on") Assert.Contains("[carry] Bram not carried: an enemy can see them: the medic waits", log);
                else Assert.Contains("[carry] Ada → carrying Bram", log);
                // Without the carry, the triage tends him where he lies.
                Assert.Equal(core == "on", Colony.Named("Ada").ActiveTask is TaskTendInjuries);
            }
            finally { Colony.Run("combat off"); }
        }
    }

    // ── 6. dev commands ──

    [Fact]
    public void DevCommands_WoundBruiseBleedReportTreatInBedAndHeal()
    {
        Start();
        Assert.Contains("[dev] no colonist to wound (select one, or spawn a colony)", Dev("Wound SELECTED colonist (bleeding leg)"));
        Assert.Contains("[dev] wounded Ada (Slashing → LeftLeg): bleed=4.8 %", Dev("Wound nearest colonist (bleeding leg)"));
        Assert.Contains("[dev] wounded Bram (Slashing → LeftLeg)", Dev("Wound SELECTED colonist (bleeding leg)", "Bram"));
        Assert.Contains("[dev] wounded Cleo (Blunt → Torso): bleed=0.0 %", Dev("Bruise nearest colonist (no bleed)", "Cleo"));
        Assert.Contains("[dev] Bram: bleed=26 %, 13636s to bleedout, emergency=True", Dev("Cause BLEEDOUT emergency on nearest", "Bram"));
        var report = Dev("Report auto-tend (triage + why/why-not)");
        Assert.Contains("medic Ada: Doctor priority=1, idle=True", report);
        Assert.Contains("medic Cleo: Doctor priority=2", report);
        int bram = report.IndexOf("patient Bram:"), ada = report.IndexOf("patient Ada:"), cleo = report.IndexOf("patient Cleo:");
        Assert.True(bram >= 0 && bram < ada && ada < cleo, report); // by urgency
        Assert.Contains("★EMERGENCY", report.Substring(bram, ada - bram));
        Assert.Contains("-- can a medic take the worst-off (Bram)? --", report);
        Assert.Contains("[dev] Cleo: ratio=0.978 pain=0.150 injuries=1 fragments=0 untreated=1", Dev("Report every colonist's health bar values"));
        Assert.Contains("[dev] nobody downed in a bed", Dev("Treat: wound the patient in bed (leg, arm, head, untreated)"));
        Colony.Named("Bram").MoveTo(World.Active.HomeMap.GetSpawnedEntities<Bed>().First().SleepPosition);
        Assert.Contains("[dev] Bram: fresh wounds on the leg, arm and head", Dev("Treat: wound the patient in bed (leg, arm, head, untreated)"));
        Assert.Equal(7, Body("Bram").AllInjuries.Count(i => !i.IsTreated));
        Assert.Contains("[dev] healed 3 colonists", Dev("Heal all colonists (reset test)"));
        Assert.All(new[] { "Ada", "Bram", "Cleo" }, n => Assert.Empty(Body(n).AllInjuries));
    }
}
