// Stand-in for the Godot engine API (no renderer): helpers a host uses in place of a screen,
// mouse and engine loop; they are not engine API. GodotStandIn lists a control tree's texts,
// describes a tree, finds nodes, clicks at a point (the top-most control there that takes the
// mouse, click masks honoured), presses a button by name, and saves a viewport's image. See also
// SceneTree.Step(delta) (one frame) and BaseButton.Press() (one click).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Godot
{
    public static class GodotStandIn
    {
        /// <summary>Every node under root (root first, depth-first, in child order) of type T.</summary>
        public static IEnumerable<T> FindAll<T>(Node root, bool visibleOnly = true) where T : Node
        {
            if (root == null) yield break;
            var stack = new Stack<Node>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                if (visibleOnly && !Shown(n)) continue;
                if (n is T t) yield return t;
                var kids = n.GetChildren();
                for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]);
            }
        }

        /// <summary>The text a control shows, or null: labels, rich text, buttons and text on TextureButtons' names.</summary>
        public static string TextOf(Node n) => n switch
        {
            Label l => l.Text,
            RichTextLabel r => r.GetParsedText(),
            Button b => b.Text,
            _ => null,
        };

        /// <summary>The non-empty texts under root in tree order (visible ones only by default).</summary>
        public static List<string> Texts(Node root, bool visibleOnly = true) =>
            FindAll<Node>(root, visibleOnly).Select(TextOf).Where(t => !string.IsNullOrEmpty(t)).ToList();

        /// <summary>
        /// One line per node, indented by depth: name, engine class, text in quotes, and the state
        /// that matters (hidden, disabled, pressed, texture size).
        /// </summary>
        public static string Describe(Node root, bool visibleOnly = true)
        {
            var sb = new StringBuilder();
            void Walk(Node n, int depth)
            {
                if (visibleOnly && !Shown(n)) return;
                sb.Append(' ', depth * 2).Append(n.Name).Append(" (").Append(n.GetClass()).Append(')');
                var text = TextOf(n);
                if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
                if (n is CanvasItem ci && !ci.Visible) sb.Append(" [hidden]");
                if (n is BaseButton bb)
                {
                    if (bb.Disabled) sb.Append(" [disabled]");
                    if (bb.ToggleMode) sb.Append(bb.ButtonPressed ? " [on]" : " [off]");
                }
                if (n is TextureButton tb && tb.TextureNormal != null) sb.Append(" [texture ").Append(tb.TextureNormal.GetSize()).Append(']');
                if (n is TextureRect tr && tr.Texture != null) sb.Append(" [texture ").Append(tr.Texture.GetSize()).Append(']');
                sb.Append('\n');
                foreach (var c in n.GetChildren()) Walk(c, depth + 1);
            }
            Walk(root, 0);
            return sb.ToString();
        }

        /// <summary>The first visible button under root whose node name or text is name.</summary>
        public static BaseButton FindButton(Node root, string name) =>
            FindAll<BaseButton>(root).FirstOrDefault(b => b.Name == name || (b is Button bt && bt.Text == name));

        /// <summary>Presses the first visible button named (or labelled) name; false if none or disabled.</summary>
        public static bool PressButton(Node root, string name) => FindButton(root, name)?.Press() ?? false;

        /// <summary>
        /// A click at a global point: the top-most visible control under root (drawn last) whose
        /// rectangle holds the point and that does not ignore the mouse takes it; a TextureButton
        /// takes it only on its click mask. A button there is pressed. Returns the control that
        /// took the click, or null.
        /// </summary>
        public static Control ClickAt(Node root, Vector2 globalPoint)
        {
            var hit = FindAll<Control>(root)
                .Where(c => c.MouseFilter != Control.MouseFilterEnum.Ignore && c._HasPoint(globalPoint - c.GlobalPosition))
                .LastOrDefault();
            if (hit is BaseButton b) b.Press();
            return hit;
        }

        /// <summary>Writes what the viewport shows as a PNG (see ViewportTexture for what is drawn).</summary>
        public static Error SaveViewportPng(Viewport viewport, string path) =>
            viewport?.GetTexture().GetImage()?.SavePng(path) ?? Error.Unavailable;

        private static bool Shown(Node n) => n is not CanvasItem ci || ci.Visible;
    }
}
