/*
 * Adds a "Treatment" tab to every bed. A postfix on the entity button list appends a button that
 * opens a MedicalBedInfo panel for that bed and then asks the panel to fill itself. The panel
 * shows whether the bed is medical and who is lying in it, offers a toggle that sets the medical
 * flag, and explains the effect, including the healing multiplier. Its text lines are given as
 * delegates that read MedicalBeds, BedRest and HealRate, not as fixed strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.UI;
using RenriMex.NativeKit;
using Godot;
using HarmonyLib;

namespace AshMedical;

/// <summary>
/// Bed tab for marking a bed as medical and showing who lies in it, built with the game's own
/// WidgetMaker.
/// </summary>
public partial class MedicalBedInfo : EntityInfo
{
    protected override string ButtonIconPath => "res://UI/Health/HealthIcon.png";
    protected override string ButtonLabelText => "Treatment";

    public override Vector2I GetWindowSize() => new (360, 380);

    protected override bool IsCompatible(Entity entity) => entity is Bed;

    /// <summary>Called by <see cref="MedicalBedTabPatch"/> — see that type.</summary>
    public void EnsureContent()
    {
        // Building only into an empty Content stops a second call from adding a duplicate set of
        // widgets. A null Content means nothing is built.
        if (Content != null && Content.GetChildCount() == 0)
            GenerateContent();
    }

    protected override void GenerateContent()
    {
        // Any entity that is not a bed gets an empty panel.
        if (Entity is not Bed bed) return;

        WidgetMaker.MakeText("Header", "Treatment", Content, TextServer.OverrunBehavior.NoTrimming)
                   .ThemeTypeVariation = "LabelLarge";
        WidgetMaker.MakeSeparator("Header Separator", Content, WidgetMaker.Orientation.Horizontal);

        Wrap(WidgetMaker.MakeText("State", () => "This bed: " +
            (MedicalBeds.IsMedical(bed) ? "MEDICAL" : "ordinary"), Content, TextServer.OverrunBehavior.NoTrimming));
        Wrap(WidgetMaker.MakeText("Occupant", () => OccupantLine(bed), Content, TextServer.OverrunBehavior.NoTrimming));

        WidgetMaker.MakeSpacer("Spacer", Content, new Vector2(0, 8));
        WidgetMaker.MakeSubHeader("Assign Header", "Use for treatment", Content);

        // The toggle writes through SetMedical, and its pressed state is bound to IsMedical.
        WidgetMaker.AddToggleSynchControl(
            WidgetMaker.MakeToggleLabelButton("Medical", "Medical bed", Content,
                pressed => MedicalBeds.SetMedical(bed, pressed),
                buttonSize: WidgetMaker.ButtonSize.Small),
            () => MedicalBeds.IsMedical(bed));

        WidgetMaker.MakeSpacer("Spacer2", Content, new Vector2(0, 8));
        Wrap(WidgetMaker.MakeText("Explain", () => Explain(bed), Content, TextServer.OverrunBehavior.NoTrimming));
    }

    /// <summary>Turns on word wrapping so long lines do not clip.</summary>
    private static Label Wrap(Label l)
    {
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart; return l;
    }

    private static string Explain(Bed bed)
    {
        if (!MedicalBeds.IsMedical(bed))
            return "Mark this bed to have the badly wounded rest here until a doctor has treated them, " +
                   "and to mend faster while they do.";
        // The multiplier shows at most one decimal: 1.5 prints as 1.5× and 2 as 2×.
        return $"The badly wounded will come here to be treated, and stay until a doctor has seen them. " +
               $"Wounds mend {HealRate.MedicalBedMultiplier:0.#}× faster in this bed.";
    }

    private static string OccupantLine(Bed bed)
    {
        // Any exception while finding or describing the occupant gives an empty line, so nothing
        // escapes the label's text callback.
        try
        {
            var h = OccupantOf(bed);
            if (h == null) return "Empty";
            var state = BedRest.ShouldRest(h) ? "waiting for a doctor" : "resting";
            return $"Occupied by {h.ShortNameOrLabel} — {state}";
        }
        catch { return ""; }
    }

    /// <remarks>
    /// The occupant is the first spawned human standing on one of the bed's occupied tiles.
    /// </remarks>
    private static Human OccupantOf(Bed bed)
    {
        var map = bed?.Map;
        if (map == null) return null;

        // The occupied tiles go into a set so each human's map-space position is a quick lookup.
        // Null or no tiles means no occupant.
        var tiles = new HashSet<Vector3I>();
        var occupied = bed.GetOccupiedTiles();
        if (occupied != null) foreach (var t in occupied) tiles.Add(t);
        if (tiles.Count == 0) return null;

        // If several humans stand on the bed, the first one found wins. Any spawned human counts,
        // whatever their faction.
        return map.GetSpawnedEntities<Human>()
                  .FirstOrDefault(h => tiles.Contains(h.PositionWorld.ToMapSpace()));
    }
}

/// <summary>Adds the Treatment tab to every <see cref="Bed"/>'s buttons.</summary>
[GamePatch(typeof(EntityInfo), nameof(EntityInfo.GetButtons), typeof(Entity))]
internal static class MedicalBedTabPatch
{
    private static void Postfix(Entity entity, ref IEnumerable<ButtonData> __result)
    {
        if (entity is not Bed) return;

        var tab = new ButtonData
        {
            Label = "Treatment",
            OnClick = () =>
            {
                // Each click makes a new panel. EnsureContent runs after OpenEntityInfo and builds
                // only if that panel's Content is still empty.
                var info = new MedicalBedInfo();
                SelectionInfo.OpenEntityInfo(info, entity);
                info.EnsureContent();
            }
        };
        // Concat appends the tab after the buttons that are already there.
        __result = __result.Concat(new[] { tab });
    }
}
