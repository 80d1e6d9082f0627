// Stand-in for the game's UI: WidgetMaker builds the Godot controls of the info windows, and
// DynamicModulateColor tints its parent. Texts, labels, disabled states and toggle states given as
// callbacks are evaluated when made and again on every Refresh (the game does it each frame).
using System;
using System.Runtime.CompilerServices;
using Godot;

namespace Ascent.UI
{
    public static class WidgetMaker
    {
        public enum Orientation { Vertical, Horizontal }
        public enum ScrollType { Auto, AutohideHorizontal }
        public enum ButtonSize { Normal, Small }

        /// <summary>What Refresh runs for a control; weak, so freed controls drop out.</summary>
        private static readonly ConditionalWeakTable<Node, Action> Updaters = new();

        private static T Add<T>(T node, string name, Node parent) where T : Node
        {
            node.Name = name;
            parent.AddChild(node);
            return node;
        }

        private static void Bind(Node node, Action update)
        {
            if (Updaters.TryGetValue(node, out var before)) { Updaters.Remove(node); update = before + update; }
            Updaters.Add(node, update);
            update();
        }

        public static Label MakeText(string name, string text, Node parent) =>
            Add(new Label { Text = text }, name, parent);

        public static Label MakeText(string name, Func<string> text, Node parent,
            TextServer.OverrunBehavior overrun = TextServer.OverrunBehavior.NoTrimming)
        {
            var label = Add(new Label { TextOverrunBehavior = overrun }, name, parent);
            Bind(label, () => label.Text = text() ?? "");
            return label;
        }

        public static Label MakeSubHeader(string name, string text, Node parent)
        {
            var label = MakeText(name, text, parent);
            label.ThemeTypeVariation = "LabelSubHeader";
            return label;
        }

        public static Separator MakeSeparator(string name, Node parent, Orientation orientation = Orientation.Horizontal) =>
            Add(orientation == Orientation.Horizontal ? new HSeparator() : (Separator)new VSeparator(), name, parent);

        public static Control MakeSpacer(string name, Node parent, Vector2 size) =>
            Add(new Control { CustomMinimumSize = size, MouseFilter = Control.MouseFilterEnum.Ignore }, name, parent);

        public static BoxContainer MakeBoxContainer(string name, Node parent, Orientation orientation) =>
            Add(orientation == Orientation.Vertical ? new VBoxContainer() : (BoxContainer)new HBoxContainer(), name, parent);

        /// <summary>No renderer: the scroll type (when bars show) is not modelled.</summary>
        public static ScrollContainer MakeScrollContainer(string name, Node parent, ScrollType type) =>
            Add(new ScrollContainer(), name, parent);

        /// <summary>A button whose text and disabled state follow the callbacks.</summary>
        public static Button MakeButton(string name, Func<string> label, Node parent, Action onPressed,
            Func<bool> disabled = null, ButtonSize size = ButtonSize.Normal)
        {
            var button = Add(new Button(), name, parent);
            if (size == ButtonSize.Small) button.ThemeTypeVariation = "ButtonSmall";
            button.Pressed += () => onPressed();
            Bind(button, () =>
            {
                button.Text = label() ?? "";
                button.Disabled = disabled != null && disabled();
            });
            return button;
        }

        /// <summary>A labelled on/off switch; the callback gets the new state when the player flips it.</summary>
        public static CheckButton MakeToggleLabelButton(string name, string label, Node parent, Action<bool> onToggled)
        {
            var toggle = Add(new CheckButton { Text = label, ToggleMode = true }, name, parent);
            toggle.Toggled += v => onToggled(v);
            return toggle;
        }

        /// <summary>Keeps the switch showing the state, without firing its callback.</summary>
        public static void AddToggleSynchControl(BaseButton toggle, Func<bool> state) =>
            Bind(toggle, () => toggle.SetPressedNoSignal(state()));

        /// <summary>Re-evaluates every callback under the node (also hidden ones), depth first. A
        /// callback may rebuild the tree, so each node's children are read after it ran.</summary>
        public static void Refresh(Node node)
        {
            if (node == null || !GodotObject.IsInstanceValid(node)) return;
            if (Updaters.TryGetValue(node, out var update)) update();
            if (node is DynamicModulateColor tint) tint.Apply();
            foreach (var child in node.GetChildren())
                if (GodotObject.IsInstanceValid(child) && child.GetParent() == node) Refresh(child);
        }
    }

    /// <summary>Sets its parent's Modulate from DetermineColor each frame (here: on Refresh).</summary>
    public partial class DynamicModulateColor : Node
    {
        public Func<Color> DetermineColor;

        public void Apply()
        {
            if (DetermineColor != null && GetParent() is CanvasItem item) item.Modulate = DetermineColor();
        }

        public override void _Process(double delta) => Apply();
    }
}
