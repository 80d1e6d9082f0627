/*
 * Builds the Treatment tab for a bed, and patches the selection panel to offer it. The text
 * widgets take lambdas, so state, occupant and explanation are worked out again from the bed when
 * shown. Only an ordinary bed gets a medical toggle. The operations panel gets the current
 * occupant in the same lazy way. The patch adds a Surgery tab for humans that operations can be
 * ordered for, and a Treatment tab for beds. Each click makes a new info panel, opens it and then
 * calls EnsureContent to fill it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RenriMex.NativeKit;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using Godot;

namespace AshMedical
{
    /// <summary>
    /// The "Treatment" tab on a bed's selection panel: mark the bed for the wounded,
    /// see who lies in it, and see — in plain words — what marking it does.
    /// </summary>
    public class MedicalBedInfo : EntityInfo
    {
        protected override string ButtonIconPath => "res://UI/Health/HealthIcon.png";
        protected override string ButtonLabelText => "Treatment";

        public override Vector2I GetWindowSize() => new(420, 600);

        /// <summary>
        /// Only beds get this panel.
        /// </summary>
        protected override bool IsCompatible(Entity entity) => entity is Bed;

        public void EnsureContent()
        {
            // Builds only if the content node exists and is still empty, so a second call adds no
            // duplicate widgets.
            if (Content != null && Content.GetChildCount() == 0) GenerateContent();
        }

        protected override void GenerateContent()
        {
            var bed = Entity as Bed;
            if (bed == null) return;

            WidgetMaker.MakeText("Header", "Treatment", Content).ThemeTypeVariation = "LabelLarge";
            WidgetMaker.MakeSeparator("Header Separator", Content);

            Wrap(WidgetMaker.MakeText("State", () => "This bed: " + (MedicalBeds.IsMedical(bed) ? "MEDICAL" : "ordinary"), Content));
            Wrap(WidgetMaker.MakeText("Occupant", () => OccupantLine(bed), Content));

            WidgetMaker.MakeSpacer("Spacer", Content, new Vector2(0, 8));
            WidgetMaker.MakeSubHeader("Assign Header", "Use for treatment", Content);

            // A purpose-built tier starts medical. Only an ordinary bed is
            // toggled here; a built one stays medical.
            if (BedTiers.BuiltTier(bed) == 0)
            {
                // The toggle writes through SetMedical.
                var toggle = WidgetMaker.MakeToggleLabelButton("Medical", "Medical bed", Content,
                    v => MedicalBeds.SetMedical(bed, v));
                // Shrink it to its content: otherwise the button label expands it
                // across the whole panel and draws a huge empty hit area that sits
                // on top of the text below.
                toggle.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkBegin;
                toggle.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkBegin;
                // Keeps the toggle in step with IsMedical when the flag changes elsewhere.
                WidgetMaker.AddToggleSynchControl(toggle, () => MedicalBeds.IsMedical(bed));
            }

            WidgetMaker.MakeSpacer("Spacer2", Content, new Vector2(0, 8));
            Wrap(WidgetMaker.MakeText("Explain", () => Explain(bed), Content));
            WidgetMaker.MakeSpacer("Spacer3", Content, new Vector2(0, 8));
            // The occupant is passed as a function, so the panel always sees whoever lies there
            // now.
            OperationsPanel.Build(Content, () => OccupantOf(bed));
        }

        // Without autowrap Godot pushes the panel wider instead of breaking the line.
        private static Label Wrap(Label l) { l.AutowrapMode = Godot.TextServer.AutowrapMode.WordSmart; return l; }

        private static string Explain(Bed bed)
        {
            if (!MedicalBeds.IsMedical(bed))
                return "Mark this bed to have the badly wounded rest here until a doctor has treated them, and to mend faster while they do.";
            var tier = Math.Max(1, BedTiers.BuiltTier(bed));   // a medical bed that was not built as a tier counts as tier 1
            // Tier 1 skips the first sentence. For higher tiers, the percentage is the quality
            // factor minus one: a factor of 1.25 would read 25% better.
            return (tier > 1 ? $"A tier {tier} medical bed, built for treatment: it is always used for the wounded, and a doctor's " +
                               $"treatment here is {(BedTiers.QualityFactor(tier) - 1f) * 100f:0}% better. " : "") +
                   "The badly wounded will come here to be treated, and stay until a doctor has seen them. " +
                   $"Wounds mend {BedTiers.HealMultiplier(tier):0.#}× faster in this bed.";
        }

        private static string OccupantLine(Bed bed)
        {
            try
            {
                var who = OccupantOf(bed);
                if (who == null) return "Empty";
                // A patient who should still rest is shown as waiting for a doctor. Otherwise he
                // is resting.
                var what = BedRest.ShouldRest(who) ? "waiting for a doctor" : "resting";
                return $"Occupied by {who.ShortNameOrLabel} — {what}";
            }
            catch { return ""; }
        }

        /// <summary>The pawn whose footprint covers one of this bed's tiles, if any.</summary>
        private static Human OccupantOf(Bed bed)
        {
            var map = bed?.Map;
            if (map == null) return null;
            var tiles = new HashSet<Vector3I>();
            // A bed reporting no tiles has no occupant.
            var own = bed.GetOccupiedTiles();
            if (own != null) foreach (var t in own) tiles.Add(t);
            if (tiles.Count == 0) return null;
            // The first human found standing on any bed tile wins. Faction and destroyed state are
            // not checked.
            return map.GetSpawnedEntities<Human>()
                      .FirstOrDefault(h => tiles.Contains(h.PositionWorld.ToMapSpace()));
        }
    }

    /// <summary>
    /// Put a "Treatment" tab on a bed's selection panel, and a "Surgery" tab on the
    /// panel of a patient that operations can be ordered for.
    /// </summary>
    [GamePatch(typeof(EntityInfo), "GetButtons", new[] { typeof(Entity) })]
    internal static class MedicalBedTabPatch
    {
        /// <summary>
        /// Cached with _iconTried, so the icon file is read at most once per run.
        /// </summary>
        static Texture2D _icon;
        static bool _iconTried;

        static void Postfix(Entity entity, ref IEnumerable<ButtonData> __result)
        {
            // A human that operations can be ordered for gets only the Surgery tab, and the method
            // returns before the bed check.
            if (entity is Human h && OperationsPanel.CanOrderFor(h))
            {
                __result = __result.Concat(new[]
                {
                    new ButtonData
                    {
                        Label   = "Surgery",
                        Icon    = PatientChartInfo.Art("TabIcon"),
                        OnClick = () =>
                        {
                            // A new panel each click, filled right after it opens.
                            var chart = new PatientChartInfo();
                            SelectionInfo.OpenEntityInfo(chart, entity);
                            chart.EnsureContent();
                        },
                    },
                });
                return;
            }

            if (entity is not Bed) return;
            var tab = new ButtonData
            {
                Label = "Treatment",
                Icon = TabIcon(),
                OnClick = () =>
                {
                    var info = new MedicalBedInfo();
                    SelectionInfo.OpenEntityInfo(info, entity);
                    info.EnsureContent();
                },
            };
            // Appended lazily to the stock buttons, which are left as they are.
            __result = __result.Concat(new[] { tab });
        }

        static Texture2D TabIcon()
        {
            if (_iconTried) return _icon;
            // Set before loading, so a failed read is not tried again. Later calls return whatever
            // _icon holds, including the stock icon stored as the fallback.
            _iconTried = true;
            try
            {
                var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Resolved against the folder one level above the assembly, then into its Textures
                // folder.
                var file = Path.GetFullPath(Path.Combine(dir, "..", "Textures", "TAB_Treatment.png"));
                if (File.Exists(file))
                {
                    var img = Godot.Image.LoadFromFile(file);
                    if (img != null) _icon = ImageTexture.CreateFromImage(img);
                }
                else MedicalMod.Log($"Treatment tab icon not found: {file}");
            }
            catch (Exception e) { MedicalMod.Log($"Treatment tab icon failed: {e.Message}"); }
            // A stock medicine icon if ours could not be read.
            return _icon ?? (_icon = ResourceLoader.Load<Texture2D>("res://UI/Items/MedicineIcon.png",
                cacheMode: ResourceLoader.CacheMode.Reuse));
        }
    }
}
