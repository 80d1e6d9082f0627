/*
 * Adds a Surgery tab to the entity window for any pawn OperationsPanel accepts: a body figure on
 * the left, with vitals, the part readout and the Operations list on the right. The figure stacks
 * three layers: one TextureButton per body part with a click mask built from its own alpha, then
 * an outline, then wound markers. Colours come from DetermineColor callbacks that reread the
 * health tracker. The selected and hovered parts live in two locals of GenerateContent. The
 * figure's closures write them, and the part readout reads them, preferring hover. Click masks are
 * cached by part name across every window.
 */
namespace AshMedical;

using System;
using System.Collections.Generic;
using System.Linq;
using Ascent.Engine;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;
using Ascent.UI;

/// <summary>
/// The Surgery tab in the entity window. It names what is there: the figure with
/// a wound where it hurts, beside the patient's vitals and the selected part.
/// </summary>
public class PatientChartInfo : EntityInfo
{
    /// <summary>
    /// Art appends the name and .png to this folder. For example, "Head" loads BodyPath +
    /// "Head.png".
    /// </summary>
    private const string BodyPath = "res://renrimex.medical/Body/";
    internal const string TabLabel = "Surgery";

    /// <summary>
    /// Where each part's marks sit, in figure pixels. The marks are small on
    /// purpose: a filled dot the size of a part would hide the part itself.
    /// </summary>
    private static readonly Dictionary<string, Vector2> Anchors = new()
    {
        ["Head"] = new(150f, 48f), ["Neck"] = new(150f, 88f), ["Torso"] = new(150f, 180f),
        ["LeftArm"] = new(218f, 190f), ["LeftHand"] = new(240f, 318f), ["LeftLeg"] = new(180f, 380f),
        ["LeftFoot"] = new(192f, 512f), ["RightArm"] = new(82f, 190f), ["RightHand"] = new(60f, 318f),
        ["RightLeg"] = new(120f, 380f), ["RightFoot"] = new(108f, 512f),
    };

    /// <summary>
    /// Half of this is subtracted from the anchor to centre a mark. For example, 22 puts the
    /// top-left corner 11 px up and 11 px left.
    /// </summary>
    private const float MarkerSize = 22f;

    /// <summary>
    /// Half the distance between the two marks, left and right of the part's
    /// anchor.
    /// </summary>
    private const float MarkerSpread = 11f;

    /// <summary>
    /// Click masks keyed by part name, shared by every window and built on first use.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> Masks = new();

    protected override string ButtonIconPath => "res://UI/Health/HealthIcon.png";

    protected override string ButtonLabelText => TabLabel;

    public override Vector2I GetWindowSize() => new(760, 640);

    /// <summary>
    /// Uses the same test as the Operations panel, so the tab exists exactly when surgery can be
    /// ordered.
    /// </summary>
    protected override bool IsCompatible(Entity entity) =>
        OperationsPanel.CanOrderFor(entity as Agent);

    /// <summary>Fills the tab if it is still empty; safe to call from anywhere.</summary>
    public void EnsureContent()
    {
        // A non-empty Content means the tab is already built, so repeat calls add nothing.
        if (Content != null && Content.GetChildCount() == 0)
        {
            GenerateContent();
        }
    }

    protected override void GenerateContent()
    {
        // Only a Human with a ComplexHealthTracker has the per-part data the chart reads. Anything
        // else leaves the tab empty.
        if (Entity is not Human patient || patient.Health is not ComplexHealthTracker ht)
        {
            return;
        }

        // Header.
        WidgetMaker.MakeText("Header", TabLabel, Content).ThemeTypeVariation = "LabelLarge";
        WidgetMaker.MakeSeparator("Header Separator", Content,
            WidgetMaker.Orientation.Horizontal);

        var cols = WidgetMaker.MakeBoxContainer("Columns", Content, WidgetMaker.Orientation.Horizontal);
        cols.SizeFlagsVertical = Control.SizeFlags.ExpandFill;

        // Opens on the most damaged part.
        var selected = ht.Props.Body.AllParts.Keys
            .OrderByDescending(p => Damage(ht, p)).FirstOrDefault();
        // Hover takes precedence over the selection in the readout, so pointing at a part previews
        // it without changing what was clicked.
        string? hovered = null;
        BuildFigure(cols, patient, ht, () => selected, p => selected = p,
            () => hovered, p => hovered = p);

        WidgetMaker.MakeSeparator("Column Separator", cols, WidgetMaker.Orientation.Vertical);

        var right = WidgetMaker.MakeBoxContainer("Right Column", cols, WidgetMaker.Orientation.Vertical);
        right.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        WidgetMaker.MakeSubHeader("Patient Header", patient.ShortNameOrLabel, right);
        Wrap(WidgetMaker.MakeText("Vitals", () => Vitals(ht), right));

        WidgetMaker.MakeSpacer("Spacer", right, new Vector2(0f, 8f));

        WidgetMaker.MakeSubHeader("Part Header", "Selected part", right);
        Wrap(WidgetMaker.MakeText("Part", () => PartLines(ht, hovered ?? selected), right));

        // The Operations panel, shown only when there is something to operate on.
        WidgetMaker.MakeSpacer("Spacer2", right, new Vector2(0f, 8f));
        // The closure always returns the patient this tab was built for.
        OperationsPanel.Build(right, () => patient);

        // Pushes the legend to the foot of the column.
        var fill = WidgetMaker.MakeSpacer("Fill", right, new Vector2(0f, 0f));
        // Fill|Expand takes all leftover height, which is what pushes the legend down.
        fill.SizeFlagsVertical = Control.SizeFlags.ExpandFill;

        var legend = Wrap(WidgetMaker.MakeText("Legend",
            "Diamond: a fragment left in the wound. " + "Ring: a severe wound. Red parts are close to fatal.",
            right));
        legend.ThemeTypeVariation = "LabelSmall";
    }

    /// <summary>Wraps the label instead of widening the window.</summary>
    private static Label Wrap(Label l)
    {
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return l;
    }

    /// <summary>
    /// One button per art image. The images overlap, and a button over a transparent
    /// pixel does not respond, so each one's clickable area is its own silhouette: a
    /// clean image would hand every click to whichever button was built first.
    /// </summary>
    private void BuildFigure(Node parent, Agent patient, ComplexHealthTracker ht,
        Func<string?> selected, Action<string?> select, Func<string?> hovered, Action<string?> hover)
    {
        var figure = new Control
        {
            Name = "Figure",
            CustomMinimumSize = new Vector2(300f, 540f),
        };
        // Zero flags keep the figure at its minimum height, so the column does not stretch it.
        figure.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin; // keep its own height
        parent.AddChild(figure);

        // Every button is added at the figure's origin, and the buttons overlap. Later parts draw
        // on top, and the click masks decide which one takes a click.
        foreach (var part in ht.Props.Body.AllParts.Keys)
        {
            var tex = Art(part);
            if (tex == null)
            {
                // A part the body knows but the mod has no image for: skip it, but say so once.
                MedicalMod.LogOnce("chart-" + part,
                    "[surgery] the body chart has no art for the part " + part);
                continue;
            }
            // Captured by the event handlers and the tint callback below.
            var name = part;

            var button = new TextureButton
            {
                Name = "Part " + name,
                TextureNormal = tex,
                TextureClickMask = ClickMask(name, tex),
            };
            figure.AddChild(button);
            button.Pressed += () => select(name);
            button.MouseEntered += () => hover(name);
            button.MouseExited += () =>
            {
                // Moving from one part onto another may raise the new part's MouseEntered first.
                // The check keeps this exit from clearing that new hover.
                if (hovered() == name)
                {
                    hover(null);
                }
            };
            // The colour is recomputed through DetermineColor, so damage, bleeding and highlight
            // changes show without rebuilding the figure.
            button.AddChild(new DynamicModulateColor
            {
                Name = "Color Control",
                DetermineColor = () =>
                    Tint(ht, name, name == selected() || name == hovered()),
            });
        }

        // The outline goes on top of the parts, and ignores the mouse: its pale lines
        // would otherwise mark every part at once as the pointer crossed one.
        var outline = new TextureRect
        {
            Name = "Outline",
            Texture = Art("Outline"),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // Added after the parts, so it is drawn above them.
        figure.AddChild(outline);

        // The wounds go on top of everything and ignore the mouse, so they never
        // steal a click, and the outline cannot paint over a mark that is there.
        foreach (var (part, at) in Anchors)
        {
            var p = part;
            // Fragment marks sit left of the anchor and severe marks right. For example, Head at
            // (150, 48) puts them at (139, 48) and (161, 48).
            AddMarker(figure, "MarkFragment", at + new Vector2(-MarkerSpread, 0f),
                new Color(0.55f, 0.9f, 1f), () => Surgery.HasFragment(ht, p));
            AddMarker(figure, "MarkSevere", at + new Vector2(MarkerSpread, 0f),
                Colors.White, () => Surgery.HasSevere(ht, p));
        }
    }

    /// <summary>
    /// One wound marker drawn at a part's anchor. Hidden markers keep their RGB and
    /// drop only the alpha, so the switch on does not flash white first.
    /// </summary>
    private static void AddMarker(Control figure, string art, Vector2 centre, Color color,
        Func<bool> shown)
    {
        var mark = new TextureRect
        {
            Name = art,
            Texture = Art(art),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Position = centre - new Vector2(MarkerSize, MarkerSize) * 0.5f,
        };
        figure.AddChild(mark);
        // Same RGB as the shown colour, with alpha 0.
        var hidden = new Color(color, 0f);
        mark.AddChild(new DynamicModulateColor
        {
            Name = "Color Control",
            DetermineColor = () =>
            {
                // A check that throws hides the mark instead of breaking the draw.
                try { return shown() ? color : hidden; }
                catch { return hidden; }
            },
        });
    }

    private static float Damage(ComplexHealthTracker ht, string part)
    {
        // Damage as a fraction of scaled max health. For example, 12 damage on a 30 max gives 0.4.
        // Any failure counts as undamaged.
        try { return ht.GetTotalDamageFor(part) / ht.GetScaledMaxHealthFor(part); }
        catch { return 0f; }
    }

    /// <summary>
    /// Yellow to red by how broken the part is, faint until it takes a wound.
    /// A part that is bleeding pulses; the one under the cursor brightens.
    /// </summary>
    private static Color Tint(ComplexHealthTracker ht, string part, bool highlighted)
    {
        try
        {
            // Clamped, so a part damaged past its max is drawn as fully broken.
            var d = Mathf.Clamp(Damage(ht, part), 0f, 1f);
            if (d <= 0.001f)
            {
                // Undamaged parts are almost invisible (alpha 0.05). A highlight raises them to
                // 0.22 so the pointer still shows where it is.
                return new Color(1f, 1f, 1f, highlighted ? 0.22f : 0.05f);
            }
            // Reaches full red at 62.5% damage (1 / 1.6). For example, d = 0.4 gives 0.64 of the
            // way from yellow to red.
            var c = Colors.Yellow.Lerp(Colors.Red, Mathf.Clamp(d * 1.6f, 0f, 1f));
            // Alpha runs from 0.45 to 0.85. For example, d = 0.4 gives 0.61.
            var a = 0.45f + 0.4f * d;
            if (Bleeding(ht, part))
            {
                // The factor swings between 0.5 and 1.0 over about 1.57 s (2π × 250 ms). For
                // example, 0.61 pulses between about 0.31 and 0.61.
                a *= 0.75f + 0.25f * Mathf.Sin(Time.GetTicksMsec() / 250f);
            }
            if (highlighted)
            {
                c = c.Lerp(Colors.White, 0.2f);
                // Capped at 1, since a badly damaged part is already at 0.85.
                a = Mathf.Min(1f, a + 0.12f);
            }
            return new Color(c, a);
        }
        catch
        {
            // Falls back to the undamaged look, so a read failure shows a faint part rather than a
            // wrong colour.
            return new Color(1f, 1f, 1f, 0.05f);
        }
    }

    /// <summary>
    /// A part bleeds while any untreated wound in it has a positive bleed rate.
    /// </summary>
    private static bool Bleeding(ComplexHealthTracker ht, string part) =>
        ht.Injuries.TryGetValue(part, out var wounds) && wounds != null && wounds.Any(i =>
            !i.IsTreated && i.BleedRate > 0f);

    /// <summary>One line of numbers: how bad it hurts and how fast it is bleeding.</summary>
    private static string Vitals(ComplexHealthTracker ht)
    {
        try
        {
            // The three values are formatted as whole percents.
            return $"Pain {ht.Pain:P0}, blood loss {ht.BloodLoss:P0}, bleeding {ht.BleedRate:P0}";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>The selected part's health, then one line per wound in it.</summary>
    private static string PartLines(ComplexHealthTracker ht, string? part)
    {
        try
        {
            if (part == null)
            {
                return "";
            }
            // Shows health left out of max. For example, a max of 30 with 12.5 damage reads "18.5
            // of 30".
            var max = ht.GetScaledMaxHealthFor(part);
            var head = $"{ht.Props.Body.AllParts[part].Label.CapitalizeFirst()}: "
                + $"{max - ht.GetTotalDamageFor(part):0.#} of {max}";

            // A part missing from Injuries, or with a null or empty list, counts as unwounded.
            if (!ht.Injuries.TryGetValue(part, out var wounds) || wounds == null || wounds.Count == 0)
            {
                return head + "\nNo wounds.";
            }

            // The biggest wounds are listed first.
            var lines = wounds.OrderByDescending(i => i.Amount).Select(i => WoundLine(ht, part, i));
            return head + "\n" + string.Join("\n", lines);
        }
        catch (Exception e)
        {
            MedicalMod.LogOnce("chart-part", "[surgery] part readout failed: " + e.Message);
            return "";
        }
    }

    private static string WoundLine(ComplexHealthTracker ht, string part, Injury i)
    {
        // Fragments are checked first, so a fragment is never labelled severe.
        var kind = Fragments.IsFragment(i)
            ? "Fragment"
            : Surgery.IsSevere(ht, part, i) ? "Severe " + i.Type.InjuryLabel : i.Type.InjuryLabel.CapitalizeFirst();
        // A bandaged wound shows its treatment quality even if it still has a bleed rate.
        var state = i.IsTreated
            ? $"bandaged, {i.TreatmentQuality:P0}"
            : i.BleedRate > 0f ? $"bleeding {i.BleedRate:P0}" : "untreated";
        return $"{kind}: -{i.Amount:0.#}, {state}";
    }

    /// <summary>An image the mod bundles, bypassing the game's preload-only lookup.</summary>
    internal static Texture2D? Art(string name) =>
        ResourceLoader.Load<Texture2D>(BodyPath + name + ".png",
            cacheMode: ResourceLoader.CacheMode.Reuse);

    /// <summary>
    /// The clickable area of a part: the pixels the player sees. Built once per part,
    /// from the image itself, so no hand-drawn region has to match the art.
    /// </summary>
    private static Bitmap ClickMask(string part, Texture2D tex)
    {
        // Keyed by part name, which matches because Art loads one image per name.
        if (Masks.TryGetValue(part, out var cached))
        {
            return cached;
        }
        var bitmap = new Bitmap();
        // Each bit is set where the image's alpha passes Godot's threshold, so only the visible
        // pixels of the part take clicks.
        bitmap.CreateFromImageAlpha(tex.GetImage());
        Masks[part] = bitmap;
        return bitmap;
    }
}
