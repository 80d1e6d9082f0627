// Stand-in for the game's UI: helpers the game's console uses to read and drive the UI as text
// (the open entity window, its buttons and the tab buttons of an entity).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ascent.Entities;
using Godot;

namespace Ascent.UI
{
    public static class UiConsole
    {
        /// <summary>The open window's title and the text of every visible control in it, one per
        /// line, indented by depth, after re-evaluating the callbacks.</summary>
        public static string Describe()
        {
            var info = SelectionInfo.Current;
            if (info?.Content == null) return "(no window open)";
            WidgetMaker.Refresh(SelectionInfo.Window);
            var sb = new StringBuilder("== " + info.Title + " ==\n");
            foreach (var child in info.Content.GetChildren()) Write(sb, child, 0);
            return sb.ToString().TrimEnd('\n');
        }

        private static void Write(StringBuilder sb, Node node, int depth)
        {
            if (node is not Control c || !c.Visible) return;
            var line = c switch
            {
                Label l => l.Text,
                Button { ToggleMode: true } t => $"[{(t.ButtonPressed ? "x" : " ")}] {t.Text}",
                Button b => $"[button] {b.Text}" + (b.Disabled ? " (disabled)" : ""),
                BaseButton bb => $"[button] {bb.Name}" + (bb.Disabled ? " (disabled)" : ""),
                _ => null,
            };
            if (!string.IsNullOrEmpty(line))
                foreach (var part in line.Split('\n')) sb.Append(' ', depth * 2).Append(part).Append('\n');
            foreach (var child in node.GetChildren()) Write(sb, child, depth + 1);
        }

        /// <summary>Presses the first visible, enabled button of the game UI whose Name or Text is
        /// `name` (case-insensitive), as a player's click.</summary>
        public static bool Press(string name)
        {
            GameUI.Refresh();
            var button = Find(GameUI.Instance, name);
            if (button == null) return false;
            button.Press(); // a player's click: a toggle flips and fires Toggled, then Pressed fires
            GameUI.Refresh();
            return true;
        }

        private static BaseButton Find(Node node, string name)
        {
            if (node is CanvasItem { Visible: false }) return null;
            if (node is BaseButton b && !b.Disabled &&
                (Same(b.Name.ToString(), name) || (b is Button t && Same(t.Text, name)))) return b;
            foreach (var child in node.GetChildren())
            {
                var found = Find(child, name);
                if (found != null) return found;
            }
            return null;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>The tab labels the selection panel shows for an entity.</summary>
        public static IEnumerable<string> Tabs(Entity e) => SelectionInfo.GetTabs(e).Select(b => b.Label);

        /// <summary>Clicks the entity's tab with this label (case-insensitive).</summary>
        public static bool OpenTab(Entity e, string label)
        {
            var tab = SelectionInfo.GetTabs(e).FirstOrDefault(b => Same(b.Label, label));
            if (tab?.OnClick == null) return false;
            tab.OnClick();
            return true;
        }
    }
}
