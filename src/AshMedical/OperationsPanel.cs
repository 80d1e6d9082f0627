/*
 * Builds the Operations list for a patient: a hidden box holding an odds line and a scrolling
 * column of rows, all driven by the Odds label's text callback. Each time that callback is
 * evaluated, it rereads the operable wounds and builds a signature from the patient's identity
 * plus the ordered part:kind pairs. It rebuilds the rows and resizes the scroll area only when
 * that signature changes. The odds text is cached and refreshed at most every OddsEveryFrames
 * frames. Each row's button rereads the surgery queue for its label and disabled state, so queue
 * changes made anywhere show up at once.
 */
namespace AshMedical;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Ascent.Worlds;
using Godot;
using Ascent.UI;

/// <summary>
/// The Operations list: every wound worth opening, each with an Operate button,
/// and above it the odds and what is waiting on. Read to the surgeon the game
/// would choose, which is the one the operation would actually use.
/// </summary>
internal static class OperationsPanel
{
    /// <summary>
    /// Sizes the scroll area. The 180 cap equals five rows (5 × 36); past that the list scrolls.
    /// </summary>
    private const float RowHeight = 36f;
    private const float MaxRowsHeight = 180f;
    // Odds need a long read over a shared pawn, so they are computed on a
    // schedule rather than every frame.
    private const ulong OddsEveryFrames = 30UL;

    /// <summary>
    /// Whether the window offers surgery at all for this pawn, open or not: a
    /// player patient, or any patient lying on a medical bed, so one can be
    /// operated while its owner decides. The Operations panel opens only
    /// when something needs doing.
    /// </summary>
    internal static bool CanOrderFor(Agent? a) =>
        a is Human && !a.IsDestroyed && a.Health is ComplexHealthTracker &&
        (a.Faction == FactionDecOf.Player || MedicalBeds.IsOnMedicalBed(a));

    /// <summary>
    /// Adds the Operations panel to the column, named so the Medical tab can find
    /// it and put the button at the top above it.
    /// </summary>
    internal static void Build(Node parent, Func<Agent?> patient)
    {
        // Starts hidden. Only the Odds callback below sets Visible, from whether any order exists.
        var root = WidgetMaker.MakeBoxContainer("Operations", parent, WidgetMaker.Orientation.Vertical);
        root.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        root.Visible = false; // shown once there is something to operate on

        WidgetMaker.MakeSubHeader("Operations Header", "Operations", root);

        // These locals are captured by the Odds closure and outlive each call: the last built
        // signature, the cached odds text and the frame it was computed on.
        string? signature = null;
        string odds = "";
        ulong oddsAt = 0;
        Agent? shown = null; // whose rows are being shown; null before any is built

        // Scrolls on its own, so a long list of rows does not overrun the panel.
        var scroll = WidgetMaker.MakeScrollContainer("Rows Scroll", root,
                WidgetMaker.ScrollType.AutohideHorizontal);
        // With no expand flag, the CustomMinimumSize the callback sets alone decides the height.
        scroll.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
        var rows = WidgetMaker.MakeBoxContainer("Rows", scroll,
                WidgetMaker.Orientation.Vertical);
        rows.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        var oddsLabel = WidgetMaker.MakeText("Odds", () =>
        {
            try
            {
                var p = patient();
                var ops = CanOrderFor(p)
                    ? Surgery.Operable(p!).ToList()
                    : new List<Surgery.Order>();
                // RuntimeHelpers.GetHashCode identifies the patient object itself, ignoring any
                // overridden hash. For example, "48213|Torso:Fragment,LeftArm:Fragment" changes if
                // the patient, the set of wounds or their order changes.
                var sig = (p == null ? "" : RuntimeHelpers.GetHashCode(p).ToString())
                    + "|" + string.Join(",", ops.Select(o => o.Part + ":" + o.Kind));
                if (sig != signature)
                {
                    shown = p;
                    // Zero means "never computed", so the check below refreshes the odds at once
                    // for the new list.
                    oddsAt = 0; // recompute on this patient's first tick
                    Rebuild(rows, ops);
                    scroll.CustomMinimumSize =
                        new Vector2(0f, Math.Min(ops.Count * RowHeight, MaxRowsHeight));
                    root.Visible = ops.Count > 0;
                    signature = sig;
                }
                if (ops.Count == 0)
                {
                    // An empty list hides the panel, so the odds line is left blank instead of
                    // being computed.
                    return "";
                }
                var now = Engine.GetProcessFrames();
                // For example, odds computed at frame 100 are reused until frame 130.
                if (oddsAt == 0 || now - oddsAt >= OddsEveryFrames)
                {
                    // shown is non-null here: ops is non-empty only when CanOrderFor accepted p,
                    // and the rebuild branch set shown to p.
                    odds = OddsLine(shown);
                    oddsAt = now;
                }
                return odds;
            }
            catch (Exception e)
            {
                // Returns a blank line instead of throwing, so one failing read cannot break the
                // window that evaluates the label.
                MedicalMod.LogOnce("surgery-panel", "[surgery] operations panel failed: " + e);
                return "";
            }
        }, root);
        oddsLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;

        // Odds above the rows.
        root.MoveChild(oddsLabel, scroll.GetIndex());
    }

    /// <summary>One row per order: the wound, and the button that queues it.</summary>
    private static void Rebuild(BoxContainer rows, List<Surgery.Order> ops)
    {
        foreach (Node child in rows.GetChildren())
        {
            // QueueFree would leave the old rows beside the new ones until the end of the frame.
            child.Free(); // immediately: the rows are re-read this frame
        }
        foreach (var o in ops)
        {
            // Captured by the label, press and disabled callbacks below, which run long after this
            // loop.
            var f = o;
            var row = WidgetMaker.MakeBoxContainer(f.Part + " " + f.Kind, rows,
                WidgetMaker.Orientation.Horizontal);
            row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

            var button = WidgetMaker.MakeButton("Operate", () =>
                    Surgery.Queued(f.Patient, f.Part, f.Kind) ? "Cancel" : "Operate",
                row,
                () =>
                {
                    // One button toggles: a queued order is cancelled, an unqueued one is queued.
                    if (Surgery.Queued(f.Patient, f.Part, f.Kind))
                    {
                        Surgery.Dequeue(f.Patient, f.Part, f.Kind);
                    }
                    else
                    {
                        Surgery.Enqueue(f);
                    }
                },
                () => !Surgery.Queued(f.Patient, f.Part, f.Kind) && !Surgery.CanGoAhead(f.Patient),
                WidgetMaker.ButtonSize.Small);
            // Zero flags keep the button at its own width, so the text beside it takes the rest of
            // the row.
            button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin; // keep its own width

            var what = WidgetMaker.MakeText("What", () => RowText(f), row,
                TextServer.OverrunBehavior.TrimEllipsis);
            what.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            what.VerticalAlignment = VerticalAlignment.Center;
        }
    }

    /// <summary>One line saying what the button starts, in the words the panel uses.</summary>
    private static string RowText(Surgery.Order o) =>
        (o.Kind == Surgery.Kind.Fragment ? "Fragment, " : "Severe wound, ")
        + Surgery.PartName(o.Part);

    /// <summary>
    /// One honest line: whether anyone here can do this at all, and if so who
    /// would, with what. Read at the panel's own pace by the caller.
    /// </summary>
    private static string OddsLine(Agent patient)
    {
        // Checks run from the most blocking: no surgeon, then no kit. Numbers are shown only when
        // both exist.
        var surgeon = Surgery.BestSurgeon(patient);
        if (surgeon == null)
        {
            return $"Nobody here can operate: a surgeon needs Medicine {Surgery.MinSkill} or higher "
                + "and Doctor work enabled.";
        }
        if (!Surgery.KitAvailable())
        {
            return "No surgical kit: an operation cannot start without one. "
                + "Craft one at a smithing bench.";
        }
        var med = Surgery.MedicineAvailable(surgeon);
        // A patient not on a bed has a null BedFactor and is scored at 0.85, so odds still show
        // before the patient reaches one.
        var (success, failure, badFailure, death) = Surgery.Odds(
            Surgery.SkillOf(surgeon), Surgery.BedFactor(patient) ?? Surgery.MedicalBedFactor,
            med, Surgery.DeathKept(patient));
        var line = $"Best surgeon: {surgeon.ShortNameOrLabel}, "
            + $"Medicine {Surgery.SkillOf(surgeon)}, {Surgery.PlaceName(patient)}, "
            + (med ? "with medicine" : "NO MEDICINE")
            + $"\n{success:P0} success, {failure:P0} failure, {badFailure:P0} bad failure, {death:P1} death";
        var waiting = WaitingFor(patient);
        // A third line is added only when something is queued and still blocked.
        return waiting == null ? line : line + "\n" + waiting;
    }

    /// <summary>
    /// What is needed before the work can start, when it cannot start now:
    /// carried to the table, an unreserved table, or a marked one at all.
    /// </summary>
    private static string? WaitingFor(Agent patient)
    {
        // With nothing queued there is nothing to wait for, so OddsLine prints just the odds.
        if (!Surgery.HasQueued(patient))
        {
            return null;
        }
        // Carrying is checked first, then the bed. A free surgeon is the remaining case once both
        // are settled.
        if (patient is Human h && Surgery.WantsTable(h))
        {
            return "Waiting to be carried to the operating table.";
        }
        if (Surgery.BedFactor(patient) == null)
        {
            return MedicalBeds.AnyDesignated
                ? "Waiting for the patient to reach a medical bed."
                : "No medical bed yet: select a bed and mark it in its Treatment tab.";
        }
        return "Waiting for a free surgeon.";
    }
}
