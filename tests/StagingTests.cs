// Issue 8: the operation's staging at the table (stand, facing, clips, tools, sounds), the patient
// lying flat on the table, the gear around it, and the surgery dev commands, run through the
// add-on as the game loads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ascent;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Maps;
using Ascent.UI;
using Ascent.Worlds;
using Godot;
using Xunit;

/// <summary>
/// Each test starts with Colony.Fresh, because the world, the main node, the camera and the console
/// log are shared statics that would otherwise carry one test's beds, walls and log lines into the
/// next. The scene is then built through dev console commands, and the checks read log text, rig
/// state, bone positions and camera values.
/// </summary>
public class StagingTests
{
    /// <summary>
    /// The seven instruments, in the order the operation is expected to hand them to the surgeon.
    /// The tests turn them into held-tool names by prefixing "AshMed_Tool" and into clip names by
    /// prefixing "AshMed_Surgeon_", so the sequence assertions depend on this order.
    /// </summary>
    private static readonly string[] Tools = { "Scalpel", "Retractor", "Clamp", "BoneSaw", "Scissors", "NeedleHolder", "SutureNeedle" };

    /// <summary>
    /// This is read from World.Active on every use, so after the test game is reloaded it points at
    /// the new world's map rather than the old one.
    /// </summary>
    private static Map Home => World.Active.HomeMap;
    /// <summary>
    /// First throws when no bed with that dec is spawned, so a test fails right away if a place
    /// command did not build it.
    /// </summary>
    private static Bed BedOf(string dec) => Home.GetSpawnedEntities<Bed>().First(b => b.Dec.DecName == dec);
    private static T Piece<T>(string dec) where T : Entity => Home.GetSpawnedEntities<T>().First(e => e.Dec.DecName == dec);
    /// <summary>
    /// This looks among the main node's direct children for the rig node whose TrackedAgent is this
    /// agent, and throws if the agent has no rig.
    /// </summary>
    private static RigNode Rig(Agent a) => GameRoot.MainNode.GetChildren().OfType<RigNode>().First(r => r.TrackedAgent == a);

    /// <summary>A bone of the agent's posed skeleton, in world terms.</summary>
    private static Vector3 Bone(Agent a, string bone)
    {
        var s = Rig(a).GetChildren().OfType<Skeleton3D>().First();
        // GetBoneGlobalPose is relative to the skeleton, so it is multiplied by the skeleton's
        // global transform to give a world position that can be compared with bed and agent
        // positions.
        return s.GlobalTransform * s.GetBoneGlobalPose(s.FindBone(bone)).Origin;
    }

    /// <summary>
    /// Downed by a treated burn, with a severe left-leg wound a bandage held poorly (an operable
    /// wound and nothing else to tend), laid on the bed and left there until the beat has laid her.
    /// </summary>
    private static Human DownedOn(string name, Bed bed)
    {
        var h = Colony.Named(name);
        // This left-leg wound is the one the surgery is meant to repair.
        Colony.Run($"wound {name} LeftLeg 20");
        // The burn on the torso is what leaves her downed.
        Colony.Run($"wound {name} Torso 32 Burn");
        // Every injury is marked treated so that nothing is left to tend. The burn is treated
        // fully, at quality 1, while the other wounds get 0.25, which leaves the leg poorly held
        // and so operable.
        foreach (var i in ((ComplexHealthTracker)h.Health).AllInjuries) i.Treat(i.Type.DecName == "Burn" ? 1f : 0.25f);
        h.MoveTo(bed.SleepPosition);
        // Eleven ticks give the bed's beat time to lay her before the caller checks her pose or
        // queues surgery.
        Game.Tick(11);
        // This drains the log lines written so far, so that later reads only see what comes after
        // the setup.
        GameConsole.NewLogLines();
        return h;
    }

    /// <summary>
    /// Holds what one operation produced. Tools, Clips and Bench keep only changes, through Add,
    /// while Sounds keeps every sound heard, repeats included.
    /// </summary>
    private sealed class Watch
    {
        public readonly List<string> Tools = new(), Clips = new(), Bench = new(), Sounds = new();
        public string Log = "";
    }

    /// <summary>
    /// An entry is added only when it is not null and differs from the last one. For example,
    /// Scalpel, Scalpel, null, Scalpel gives just [Scalpel]: the repeat is skipped, the null is
    /// ignored, and the last Scalpel matches the end of the list. Going back to a tool after a gap
    /// is therefore not recorded.
    /// </summary>
    private static void Add(List<string> list, string s) { if (s != null && (list.Count == 0 || list[^1] != s)) list.Add(s); }

    /// <summary>
    /// Queues every operable wound, then ticks until Cleo has operated, noting each change of the
    /// instrument in her hand, of her tend's clip and of the clip her rig plays, and every sound.
    /// </summary>
    private static Watch Operate(Action<Human> eachTend = null)
    {
        var cleo = Colony.Named("Cleo");
        var w = new Watch();
        // Godot raises ChildEnteredTree only for direct children, so only 3D audio players added
        // straight under the main node are heard. Each one is recorded by its stream's file name
        // without the extension.
        void Heard(Node n) { if (n is AudioStreamPlayer3D p) w.Sounds.Add(Path.GetFileNameWithoutExtension(p.Stream.ResourcePath)); }
        // The handler is attached before the queue command runs, so sounds from the first tick are
        // caught. The finally block detaches it so handlers do not pile up on the shared main
        // node.
        GameRoot.MainNode.ChildEnteredTree += Heard;
        try
        {
            // The queue command's own output starts the log, and the "will stand at" line that
            // some tests check later comes from here.
            w.Log = Colony.Run("dev Surgery: queue every operable wound");
            // The loop is capped at 150 ticks and stops at the first log text containing "
            // operates to ", which is the line that finishes the operation.
            for (int t = 0; t < 150 && !w.Log.Contains(" operates to "); t++)
            {
                Game.Tick(1);
                w.Log += GameConsole.NewLogLines() + "\n";
                // Ticks on which Cleo is not in a tend toil, such as walking or fetching, are
                // skipped, so the lists only show what happens during the tend.
                if (cleo.ActiveTask?.CurrentToil is not Ascent.AI.ToilTend tend) continue;
                Add(w.Tools, Rig(cleo).Shown.DisplayTool?.DecName);
                Add(w.Clips, tend.AnimType?.DecName);
                // This is the clip her rig's animation tree is actually playing, as opposed to the
                // tend's own clip recorded just above.
                Add(w.Bench, Rig(cleo).AnimTree.PlayingClip);
                // The callback runs after recording on every tend tick, so a test can sample
                // positions during a chosen tool.
                eachTend?.Invoke(cleo);
            }
        }
        finally { GameRoot.MainNode.ChildEnteredTree -= Heard; }
        // If 150 ticks pass without the closing line, the test fails here rather than on the
        // emptier lists further down.
        Assert.Contains(" operates to repair the left leg of Ada", w.Log);
        return w;
    }

    [Fact]
    public void TheSurgeonStandsByTheWoundFacesItAndWorksThroughEachToolWithItsClipAndSounds()
    {
        Colony.Fresh();
        Colony.Run("dev Surgery: place an operating table");
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        var table = BedOf("AshMed_OperatingTable");
        var ada = DownedOn("Ada", table);
        // Because this cut is untreated, the tend bandages it first. That is why Tools starts with
        // the bandage and Clips with the medic's wrap.
        Colony.Run("wound Ada LeftArm 3"); // a fresh cut: bandaged first, in the same task
        Vector3 at = default, wound = default, body = default;
        float turned = 0f;
        var w = Operate(cleo =>
        {
            // Positions are sampled only while the clamp is in her hand. The last clamp tick
            // overwrites the earlier ones.
            if (Rig(cleo).Shown.DisplayTool?.DecName != "AshMed_ToolClamp") return;
            // The left shin bone stands for where the leg wound is, and her Y rotation is her
            // facing.
            at = cleo.PositionWorld; turned = cleo.Rotation.Y; wound = Bone(ada, "DEF-shin.L"); body = ada.PositionWorld;
        });

        Assert.Matches(@"\[surgery\] Cleo will stand at \(\d+, 0, \d+\) for the LeftLeg \(the wound's side\)", w.Log);
        // Y is zeroed so that the tile she stands on is compared with the table's footprint on the
        // floor plane.
        Assert.DoesNotContain(new Vector3I(at.ToMapSpace().X, 0, at.ToMapSpace().Z), table.GetOccupiedTiles());
        // Matching signs of the X offsets from the table show that she stands on the same side of
        // the table as the wound.
        Assert.Equal(Math.Sign(wound.X - table.PositionWorld.X), Math.Sign(at.X - table.PositionWorld.X));
        Assert.InRange(Math.Abs(turned - MathUtility.CalculateFacingTo(at, wound)), 0f, 0.05f);
        // Facing the wound and facing the body's root must differ by more than 0.3; otherwise the
        // previous check could not tell the two apart.
        Assert.True(Math.Abs(turned - MathUtility.CalculateFacingTo(at, body)) > 0.3f, "faces the wound, not the body's root");

        Assert.Equal(Tools.Select(t => "AshMed_Tool" + t).Prepend("AshMed_ToolBandage"), w.Tools);
        // Prepend puts its item in front, so the second call goes first. The order is the wrap,
        // then the surgeon's work clip, then one clip per tool.
        Assert.Equal(Tools.Select(t => "AshMed_Surgeon_" + t).Prepend("AshMed_Surgeon_Work").Prepend("AshMed_Medic_Wrap"), w.Clips); // the bedside wrap, then the operation
        // While the tend's clip changes with each tool, the rig keeps playing one clip for the
        // whole tend.
        Assert.Equal(new[] { "Work" }, w.Bench); // the bench clip at a table's height
        Assert.StartsWith("bandage_wrap_", w.Sounds[0]);
        // The number of clink sounds must equal the number of instruments in Tools.
        Assert.Equal(7, w.Sounds.Count(s => Regex.IsMatch(s, "^tool_clink_[123]$")));
        Assert.Contains("bonesaw", w.Sounds);
    }

    [Fact]
    public void AtALowBedSheKneelsAndTheToolsKeepTheKneel()
    {
        Colony.Fresh();
        Colony.Run("dev Surgery: place a straw bed as the ward");
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        DownedOn("Ada", BedOf("AshFarm_StrawBed"));
        var w = Operate();
        // Since Add drops repeats, a single entry shows that every tool tick used the same
        // kneeling clip.
        Assert.Equal(new[] { "AshMed_Surgeon_Kneel" }, w.Clips);
        Assert.Equal(new[] { "Kneel" }, w.Bench);
        Assert.Equal(7, w.Tools.Count);
    }

    [Fact]
    public void AtAMiddleHeightBedSheLeansAndEachToolPlaysItsLeaningClip()
    {
        Colony.Fresh();
        // The dec database outlives Colony.Fresh, so the cot is reused when an earlier run already
        // created it.
        var dec = Dec.Database<BedDec>.Get("StagingTest_Cot") ?? Dec.Database.Create<BedDec>("StagingTest_Cot");
        // The cot has a one-by-two footprint and a sleep spot at height 0.6, below the operating
        // table's 0.9, which places it in the middle height band.
        dec.Label = "Cot"; dec.Size = new Vector3I(1, 1, 2); dec.SleepSpot = new Vector3(0.5f, 0.6f, 1f);
        dec.MakeEntity().Spawn(Home, new Vector3I(6, 0, 9).ToWorldSpace(), Vector3.Zero, true);
        Colony.Run("select 6,9");
        // Marking is a toggle, and the arrow text confirms that this call turned the cot medical
        // rather than off.
        Assert.Contains("→ MEDICAL", Colony.Run("dev Mark SELECTED bed medical"));
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        DownedOn("Ada", BedOf("StagingTest_Cot"));
        var w = Operate();
        Assert.Equal(Tools.Select(t => $"AshMed_Surgeon_{t}_Lean").Prepend("AshMed_Surgeon_Lean"), w.Clips);
        Assert.Equal(new[] { "Lean" }, w.Bench);
    }

    [Fact]
    public void WithTheWoundsSideWalledOffSheStandsOnTheFarSide()
    {
        Colony.Fresh();
        Colony.Run("dev Surgery: place an operating table");
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        var table = BedOf("AshMed_OperatingTable");
        var ada = DownedOn("Ada", table);
        // This is +1 or -1, depending on which side of the table's X position the left shin lies.
        int side = Math.Sign(Bone(ada, "DEF-shin.L").X - table.PositionWorld.X);
        var t = table.PositionWorld.ToMapSpace();
        // Walls fill a column of four tiles, from one before the table's tile to two past it along
        // Z, on the wound's side.
        for (int z = t.Z - 1; z <= t.Z + 2; z++)
            Dec.Database<StaticEntityDec>.Get("Wall").MakeEntity().Spawn(Home, new Vector3I(t.X + side, 0, z).ToWorldSpace(), Vector3.Zero, true);
        float standsAt = 0f;
        // Her X position is recorded on every tend tick, and the last value is the one checked.
        var w = Operate(cleo => standsAt = cleo.PositionWorld.X);
        Assert.Contains("for the LeftLeg (the far side: no room on the wound's)", w.Log);
        Assert.Equal(-side, Math.Sign(standsAt - table.PositionWorld.X));
    }

    [Fact]
    public void OnTheTableThePatientLiesFaceUpAndGetsDownOnceUp()
    {
        Colony.Fresh();
        Colony.Run("dev Surgery: place an operating table");
        var table = BedOf("AshMed_OperatingTable");
        var ada = DownedOn("Ada", table);
        // Bram lies on an ordinary bed, for contrast with the table pose.
        var bram = DownedOn("Bram", BedOf("Bed"));
        Vector3 hips = Bone(ada, "DEF-Hips"), head = Bone(ada, "DEF-Head");
        // Her hips must lie between 0.95 and 1.1, just above the table's 0.9 sleep spot.
        Assert.InRange(hips.Y, 0.95f, 1.1f); // on the table top (sleep spot 0.9)
        Assert.True(head.Z - hips.Z > 0.3f, "head toward the table's head");
        // Toes higher than the foot means the feet point up.
        Assert.True(Bone(ada, "DEF-toe.L").Y - Bone(ada, "DEF-foot.L").Y > 0.08f, "face up");
        // Her head must be within 0.05 of the table's centre line on X.
        Assert.InRange(Math.Abs(head.X - table.PositionWorld.X), 0f, 0.05f);
        Assert.False(Bone(bram, "DEF-Head").Z - Bone(bram, "DEF-Hips").Z > 0.3f, "an ordinary bed keeps the game's pose");

        ((ComplexHealthTracker)ada.Health).Injuries["Torso"].Clear(); // the burn is gone: she is up
        Assert.False(ada.Health.IsDowned);
        string log = "";
        // The loop watches for up to 12 ticks for the line saying she gets down.
        for (int i = 0; i < 12 && !log.Contains("gets down"); i++) { Game.Tick(1); log += GameConsole.NewLogLines(); }
        // One more frame passes before her position and bones are read.
        Game.Tick(1);
        Assert.Contains("[bed] Ada gets down from the operating table", log);
        Assert.Equal(0f, ada.PositionWorld.Y);
        Assert.True(Home.IsWalkable(ada.PositionWorld.ToMapSpace()));
        Assert.True(Bone(ada, "DEF-Head").Y > Bone(ada, "DEF-Hips").Y + 0.3f, "no longer posed flat");
    }

    [Fact]
    public void TheGearAroundTheTableRaisesTheOddsAndNamesThePlace()
    {
        Colony.Fresh();
        Colony.Run("dev Surgery: place an operating table");
        DownedOn("Ada", BedOf("AshMed_OperatingTable"));
        // With no kit on the map the order waits, so the odds can be reported as many times as
        // needed.
        Colony.Run("dev Surgery: queue every operable wound"); // no kit: the order waits
        (string place, double success) Odds()
        {
            Game.Tick(60); // a bed's gear reading is kept for 60 frames
            // The regex captures the place description and Cleo's success percentage.
            var m = Regex.Match(Colony.Run("dev Surgery: report the queue and the odds"), @"place: (.*?); Cleo ([\d.]+) %");
            Assert.True(m.Success);
            // The invariant culture keeps the decimal point parsing the same in any locale.
            return (m.Groups[1].Value, double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
        }
        var bare = Odds();
        Assert.Equal("operating table, factor 1, death kept 1", bare.place);

        Colony.Run("dev Surgery: place the rest of the gear by the table");
        var geared = Odds();
        Assert.Equal("operating table with tray and lamp, screened, on a drip, factor 1.147, death kept 0.67", geared.place);
        Assert.True(geared.success > bare.success);

        Piece<StaticEntity>("AshMed_SurgicalLamp").Power.HasPower = false;
        Piece<StaticEntity>("AshMed_DripStand").MoveTo(new Vector3I(20, 0, 20).ToWorldSpace());
        // With the lamp unpowered and the drip stand moved far away, both drop out of the place.
        // The factor falls to 1.092, and "death kept" goes back to 1.
        Assert.Equal("operating table with tray, screened, factor 1.092, death kept 1", Odds().place);
    }

    [Fact]
    public void PlacingCommandsSetUpTheTableWardBedsAndGearAndTheCamerasFindThem()
    {
        Colony.Fresh();
        var camera = CameraManager.Position;
        Assert.Contains("[dev] place a table first", Colony.Run("dev Surgery: place the rest of the gear by the table"));
        Assert.Contains("[dev] no operating table on the map", Colony.Run("dev Surgery: camera on the operating table"));
        Assert.Contains("[dev] no medicine cabinet on the map", Colony.Run("dev Surgery: camera on the medicine cabinet"));
        // The failed camera commands must leave the camera where it was.
        Assert.Equal(camera, CameraManager.Position);

        var log = string.Concat(new[] { "an operating table", "a straw bed", "a monitor bed", "a curved bed" }
            .Select(b => Colony.Run($"dev Surgery: place {b}")));
        foreach (var dec in new[] { "AshFarm_StrawBed", "AshMedBedTest_Monitor", "AshMedBedTest_Curved" })
            Assert.Matches(dec + @" at \(\d+, 0, \d+\), medical=True", log);
        var tiles = Home.GetSpawnedEntities<Bed>().SelectMany(b => b.GetOccupiedTiles()).ToList();
        // Comparing the count of all occupied tiles with the count of distinct ones catches any
        // overlap.
        Assert.Equal(tiles.Count, tiles.Distinct().Count()); // no two beds share a tile
        Assert.All(tiles, t => Assert.True(Home.InBounds(t.X, t.Z), $"{t} is off the map"));

        Colony.Run("dev Surgery: place the rest of the gear by the table");
        var table = BedOf("AshMed_OperatingTable");
        foreach (var dec in new[] { "AshMed_InstrumentTray", "AshMed_SurgicalLamp", "AshMed_DripStand", "AshMed_SterileScreen" })
            Assert.InRange(Piece<StaticEntity>(dec).PositionWorld.DistanceTo(table.PositionWorld), 1f, 3.5f);
        Colony.Run("dev Surgery: camera on the operating table");
        // The expected camera sits half a unit above the table, turned -135 on Y, at zoom 0.12.
        Assert.Equal((table.PositionWorld + new Vector3(0f, 0.5f, 0f), new Vector3(0f, -135f, 0f), 0.12f),
            (CameraManager.Position, CameraManager.Rotation, CameraManager.Zoom));
        Colony.Run("dev Surgery: camera on the medicine cabinet");
        Assert.Equal(Piece<StorageContainer>("AshMed_MedicineCabinet").PositionWorld + new Vector3(0f, 1f, 0f), CameraManager.Position);
    }

    [Fact]
    public void ProofCommandsPlanTheGearBillTheKitsAndStockTheCabinet()
    {
        Colony.Fresh();
        Assert.Contains("[proof] no cabinet", Colony.Run("dev Surgery: proof: stock the cabinet"));
        Assert.Contains("[proof] 6 of 6 plans, a bill for 2 kits", Colony.Run("dev Surgery: proof: plans for all the gear and a kit bill"));
        var sites = Home.GetSpawnedEntities<BuildSite>().ToList();
        Assert.Equal(6, sites.Count(s => s.Dec.DecName.StartsWith("BuildSite_AshMed_")));
        var bill = Piece<CraftingStation>("SmithingBench").Bills.Single();
        Assert.Equal(("AshMed_SurgicalKit", BillTargetMode.SetAmount, 2), (bill.OutputItem.DecName, bill.TargetMode, bill.TargetQuantity));
        var steel = Dec.Database<ItemDec>.Get("Steel");
        // The steel needed is the sum over the sites' build costs plus two kits' worth of the
        // recipe's steel. GetValueOrDefault counts 0 for a site that needs none.
        int need = sites.Sum(s => s.GetBuildCosts().GetValueOrDefault(steel)) + 2 * bill.OutputItem.Recipe.Ingredients[steel];
        Assert.True(need > 0);
        // The spawned steel is the need times 1.25, rounded up. For example, a need of 40 gives
        // 50, and a need of 41 gives 51.25, which rounds up to 52.
        Assert.Equal((int)Math.Ceiling(need * 1.25), Home.GetSpawnedEntities<Item>().Where(i => i.ItemDec == steel).Sum(i => i.StackCount));
        Assert.Contains("[proof] sites left 6;", Colony.Run("dev Surgery: proof: report"));

        Colony.Run("dev Surgery: place an operating table");
        Colony.Run("dev Surgery: place the rest of the gear by the table");
        Assert.Contains("6 medicine and 2 kits on the floor beside it", Colony.Run("dev Surgery: proof: stock the cabinet"));
        var cabinet = Piece<StorageContainer>("AshMed_MedicineCabinet");
        Assert.Equal(StoragePriority.Critical, cabinet.CurrentPriority);
        Assert.Contains("kits 2;", Colony.Run("dev Surgery: proof: report"));
    }

    [Fact]
    public void TheViewportIsSavedAsPngAndJpegFramesAndTheTestGameSavesAndReloads()
    {
        Colony.Fresh();
        var shot = Path.Combine(Path.GetTempPath(), "ashmedical_shot.png");
        // The old shot is deleted so that the signature check below reads this run's file.
        File.Delete(shot);
        Assert.Contains($"[dev] screenshot {shot}: Ok", Colony.Run("dev Surgery: screenshot the game viewport"));
        // These are the first four bytes of the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));

        var dir = Path.Combine(Path.GetTempPath(), "ashmedical_frames");
        // Files already in the folder are listed first, so that only frames from this recording
        // are counted.
        var before = Directory.Exists(dir) ? Directory.GetFiles(dir) : Array.Empty<string>();
        Assert.Contains("[dev] recording on", Colony.Run("dev Surgery: record viewport frames"));
        System.Threading.Thread.Sleep(70); // a frame at most every 66 ms
        Game.Tick(1);
        Assert.Contains("[dev] recording off", Colony.Run("dev Surgery: record viewport frames"));
        var frames = Directory.GetFiles(dir).Except(before).ToList();
        Assert.NotEmpty(frames);
        // Every new frame must begin with the JPEG start-of-image marker.
        Assert.All(frames, f => Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(f).Take(2)));
        System.Threading.Thread.Sleep(70);
        Game.Tick(1);
        // A further sleep and tick after recording stopped must add no frames.
        Assert.Equal(frames.Count, Directory.GetFiles(dir).Except(before).Count());

        var slot = SaveMenu.PathFor("utk-surgery-test");
        // Removing an old save means the existence check below proves that this command wrote the
        // file.
        if (File.Exists(slot)) File.Delete(slot);
        Colony.Run("dev Surgery: save the test game");
        Assert.True(File.Exists(slot));
        // This table exists only after the save, so it must be gone once the save is reloaded.
        Colony.Run("dev Surgery: place an operating table"); // after the save
        var was = World.Active;
        Assert.Contains("[dev] loading utk-surgery-test", Colony.Run("dev Surgery: reload the test game"));
        Assert.NotSame(was, World.Active);
        Assert.DoesNotContain(Home.GetSpawnedEntities<Bed>(), b => b.Dec.DecName == "AshMed_OperatingTable");
        // Only the three colonists come back, and the load leaves no dialog open and the game UI
        // showing.
        Assert.Equal(3, Home.GetSpawnedEntities<Human>().Count());
        Assert.Empty(DialogMaker.Open);
        Assert.True(GameUI.IsOpen);
    }

    [Fact]
    public void SurgeonCommandsPreviewTheToolsAndFollowTheSurgeonAtWork()
    {
        Colony.Fresh();
        Assert.Contains("[dev] no surgeon at work", Colony.Run("dev Surgery: camera on the surgeon at work, as close as it goes"));
        Assert.Contains("[dev] no surgeon at a bed", Colony.Run("dev Surgery: report the surgeon's clearance from the bed"));

        var log = Colony.Run("dev Surgery: preview the tools in a colonist's hand (toggle)");
        Assert.Equal(7, Regex.Matches(log, @"AshMed_Tool\w+: mesh \[P:").Count);
        // The colonist holding the tools is taken from the log line that names him.
        var holder = Colony.Named(Regex.Match(log, @"\[dev\] (\w+) holds the tools").Groups[1].Value);
        // A tick lets the rig pick up the tool before it is read.
        Game.Tick(1);
        Assert.Contains(Rig(holder).Shown.DisplayTool.DecName, Tools.Select(t => "AshMed_Tool" + t));
        Colony.Run("dev Surgery: camera on the tool preview");
        Assert.Equal(holder.PositionWorld + new Vector3(0f, 1f, 0f), CameraManager.Position);
        Assert.Contains("[dev] tool preview off", Colony.Run("dev Surgery: preview the tools in a colonist's hand (toggle)"));
        Game.Tick(1);
        Assert.Null(Rig(holder).Shown.DisplayTool);

        Colony.Run("dev Surgery: place an operating table");
        Colony.Run("dev Surgery: spawn 2 surgical kits");
        var ada = DownedOn("Ada", BedOf("AshMed_OperatingTable"));
        var cleo = Colony.Named("Cleo");
        Colony.Run("dev Surgery: queue every operable wound");
        log = "";
        // The loop ticks for up to 100 ticks until the log says Cleo begins.
        for (int i = 0; i < 100 && !log.Contains("Cleo begins"); i++) { Game.Tick(1); log += GameConsole.NewLogLines(); }
        Assert.Contains("Cleo begins", log);
        Assert.Contains("[dev] camera on Cleo's hands", Colony.Run("dev Surgery: camera on the surgeon at work, as close as it goes"));
        var toward = (ada.PositionWorld - cleo.PositionWorld).Normalized();
        // The camera should sit 1.1 units from Cleo toward Ada and one unit up. IsEqualApprox
        // allows for float rounding in the normalized direction.
        Assert.True(CameraManager.Position.IsEqualApprox(cleo.PositionWorld + toward * 1.1f + new Vector3(0f, 1f, 0f)));
        Assert.Equal(0.065f, CameraManager.Zoom);
        log = Colony.Run("dev Surgery: report the surgeon's clearance from the bed");
        // The clearance report is checked only for its form: the bone name, a distance from the
        // bed's centre line, the bed's spot height, and the patient's head offset and height.
        Assert.Matches(@"\[dev\] clearance DEF-foot\.L: \d+\.\d\d m from the bed's centre line", log);
        Assert.Contains("[dev] bed AshMed_OperatingTable: spot height 0.90", log);
        Assert.Matches(@"\[dev\] patient DEF-Head: across [+-]\d+\.\d\d, height 1\.\d\d", log);
    }
}
