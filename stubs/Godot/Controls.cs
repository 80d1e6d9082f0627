// Stand-in for the Godot engine API (no renderer): 2D items and GUI controls. CanvasItem
// (visibility, modulate), Control (position, size kept at least the minimum size, size flags,
// mouse filter, hit test), Label (text), buttons
// (BaseButton with Pressed/Toggled events and a Press() helper, Button, CheckButton,
// TextureButton with its click mask), TextureRect, ColorRect and the containers (box,
// scroll, panel), separators, and the TextServer/alignment enums. There is no
// layout engine: containers keep their children as added, positions and sizes are as set.
using System;

namespace Godot
{
    public enum VerticalAlignment { Top = 0, Center = 1 }

    public partial class TextServer : GodotObject
    {
        public enum AutowrapMode { Off = 0, WordSmart = 3 }
        public enum OverrunBehavior { NoTrimming = 0, TrimEllipsis = 3 }
    }

    /// <summary>Anything drawn in 2D.</summary>
    public partial class CanvasItem : Node
    {
        public new class SignalName : Node.SignalName
        {
        }

        private bool _visible = true;
        public event Action VisibilityChanged;
        public event Action Draw;

        public bool Visible
        {
            get => _visible;
            set { if (_visible == value) return; _visible = value; VisibilityChanged?.Invoke(); }
        }
        /// <summary>Tints this item and its children.</summary>
        public Color Modulate { get; set; } = Colors.White;
        /// <summary>Tints this item only.</summary>
        public Color SelfModulate { get; set; } = Colors.White;

        /// <summary>
        /// Visible, inside the tree, and every CanvasItem above it visible up to the first
        /// non-CanvasItem (a hidden CanvasLayer or Window there hides it too).
        /// </summary>
        public bool IsVisibleInTree()
        {
            if (!IsInsideTree()) return false;
            Node n = this;
            for (; n is CanvasItem ci; n = n.GetParent()) if (!ci.Visible) return false;
            if (n is CanvasLayer layer && !layer.Visible) return false;
            if (n is Window w && !w.Visible) return false;
            return true;
        }

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            if (signal == "visibility_changed") { VisibilityChanged?.Invoke(); return true; }
            if (signal == "draw") { Draw?.Invoke(); return true; }
            return base.RaiseSignal(signal, args);
        }
    }

    public partial class Control : CanvasItem
    {
        [Flags]
        public enum SizeFlags { ShrinkBegin = 0, Fill = 1, ExpandFill = 3 }
        public enum MouseFilterEnum { Stop = 0, Ignore = 2 }

        public new class SignalName : CanvasItem.SignalName
        {
        }

        private Vector2 _size;
        private Vector2 _customMinimumSize;

        public event Action MouseEntered;
        public event Action MouseExited;
        public event Action Resized;
        public event Action MinimumSizeChanged;
        public event Action FocusEntered;
        public event Action FocusExited;

        public Vector2 Position { get; set; }

        /// <summary>As set, but never below the combined minimum size.</summary>
        public Vector2 Size
        {
            get
            {
                var min = GetCombinedMinimumSize();
                return new Vector2(Math.Max(_size.X, min.X), Math.Max(_size.Y, min.Y));
            }
            set { if (_size == value) return; _size = value; Resized?.Invoke(); }
        }

        public Vector2 CustomMinimumSize
        {
            get => _customMinimumSize;
            set { if (_customMinimumSize == value) return; _customMinimumSize = value; MinimumSizeChanged?.Invoke(); }
        }

        /// <summary>The sum of the positions of this control and the controls above it.</summary>
        public Vector2 GlobalPosition
        {
            get => GetParent() is Control p ? p.GlobalPosition + Position : Position;
            set => Position = GetParent() is Control p ? value - p.GlobalPosition : value;
        }

        public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
        public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
        public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
        public StringName ThemeTypeVariation { get; set; } = new StringName("");

        /// <summary>The size the control's own content needs; 0 for a plain control.</summary>
        public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
        public Vector2 GetCombinedMinimumSize()
        {
            var own = _GetMinimumSize();
            return new Vector2(Math.Max(own.X, _customMinimumSize.X), Math.Max(own.Y, _customMinimumSize.Y));
        }

        /// <summary>Whether a point in local coordinates is on this control (its rectangle).</summary>
        public virtual bool _HasPoint(Vector2 point) => point.X >= 0 && point.Y >= 0 && point.X < Size.X && point.Y < Size.Y;

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            switch (signal)
            {
                case "mouse_entered": MouseEntered?.Invoke(); return true;
                case "mouse_exited": MouseExited?.Invoke(); return true;
                case "resized": Resized?.Invoke(); return true;
                case "minimum_size_changed": MinimumSizeChanged?.Invoke(); return true;
                case "focus_entered": FocusEntered?.Invoke(); return true;
                case "focus_exited": FocusExited?.Invoke(); return true;
            }
            return base.RaiseSignal(signal, args);
        }
    }

    public partial class Label : Control
    {
        public string Text { get; set; } = "";
        public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.Off;
        public TextServer.OverrunBehavior TextOverrunBehavior { get; set; } = TextServer.OverrunBehavior.NoTrimming;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
    }

    public partial class BaseButton : Control
    {
        public new class SignalName : Control.SignalName
        {
            public static readonly StringName Pressed = "pressed";
        }

        public delegate void ToggledEventHandler(bool toggledOn);

        private bool _pressed;
        public event Action Pressed;
        public event ToggledEventHandler Toggled;
        public event Action ButtonDown;
        public event Action ButtonUp;

        public bool Disabled { get; set; }
        public bool ToggleMode { get; set; }

        /// <summary>The toggle state; setting it to a new value in toggle mode raises Toggled.</summary>
        public bool ButtonPressed
        {
            get => _pressed;
            set
            {
                if (_pressed == value) return;
                _pressed = value;
                if (ToggleMode) Toggled?.Invoke(value);
            }
        }

        public void SetPressedNoSignal(bool pressed) => _pressed = pressed;

        /// <summary>
        /// Stand-in helper: a player's click. Does nothing on a disabled button (returns false);
        /// otherwise flips the toggle state in toggle mode (raising Toggled), then raises Pressed.
        /// </summary>
        public bool Press()
        {
            if (Disabled) return false;
            ButtonDown?.Invoke();
            if (ToggleMode) ButtonPressed = !ButtonPressed;
            ButtonUp?.Invoke();
            Pressed?.Invoke();
            return true;
        }

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            switch (signal)
            {
                case "pressed": Pressed?.Invoke(); return true;
                case "toggled": Toggled?.Invoke(args.Length > 0 && args[0].AsBool()); return true;
                case "button_down": ButtonDown?.Invoke(); return true;
                case "button_up": ButtonUp?.Invoke(); return true;
            }
            return base.RaiseSignal(signal, args);
        }
    }

    public partial class Button : BaseButton
    {
        public string Text { get; set; } = "";
        public Texture2D Icon { get; set; }
        public bool ExpandIcon { get; set; }

        public Button() { }
        /// <summary>The icon's size when it has one (there is no font to measure text by).</summary>
        public override Vector2 _GetMinimumSize() => Icon != null && !ExpandIcon ? Icon.GetSize() : Vector2.Zero;
    }

    /// <summary>A toggle drawn as a switch; toggle mode is on by default.</summary>
    public partial class CheckButton : Button
    {
        public CheckButton() { ToggleMode = true; }
    }

    public partial class TextureButton : BaseButton
    {
        public enum StretchModeEnum { Keep = 2, KeepCentered = 3 }

        public Texture2D TextureNormal { get; set; }
        public Texture2D TexturePressed { get; set; }
        public Texture2D TextureHover { get; set; }
        public Texture2D TextureDisabled { get; set; }
        /// <summary>Where the button takes clicks: only on set bits, when a mask is given.</summary>
        public Bitmap TextureClickMask { get; set; }
        public bool IgnoreTextureSize { get; set; }
        public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Keep;
        public bool FlipH { get; set; }
        public bool FlipV { get; set; }

        public override Vector2 _GetMinimumSize()
        {
            if (IgnoreTextureSize) return Vector2.Zero;
            var t = TextureNormal ?? TexturePressed ?? TextureHover ?? TextureDisabled;
            return t?.GetSize() ?? Vector2.Zero;
        }

        /// <summary>The texture shown now: disabled, pressed or normal.</summary>
        public Texture2D ShownTexture() =>
            Disabled && TextureDisabled != null ? TextureDisabled
            : ButtonPressed && TexturePressed != null ? TexturePressed
            : TextureNormal;

        /// <summary>With a click mask, a point counts only where its bit is set (mask scaled to the size).</summary>
        public override bool _HasPoint(Vector2 point)
        {
            if (!base._HasPoint(point)) return false;
            var mask = TextureClickMask;
            if (mask == null) return true;
            var ms = mask.GetSize();
            if (ms.X == 0 || ms.Y == 0) return false;
            var size = Size;
            int x = (int)(point.X * ms.X / Math.Max(1f, size.X)), y = (int)(point.Y * ms.Y / Math.Max(1f, size.Y));
            if (StretchMode == StretchModeEnum.Keep || StretchMode == StretchModeEnum.KeepCentered) { x = (int)point.X; y = (int)point.Y; }
            if (FlipH) x = ms.X - 1 - x;
            if (FlipV) y = ms.Y - 1 - y;
            return x >= 0 && y >= 0 && x < ms.X && y < ms.Y && mask.GetBit(x, y);
        }
    }

    public partial class TextureRect : Control
    {
        public enum ExpandModeEnum { KeepSize = 0 }

        public Texture2D Texture { get; set; }
        public ExpandModeEnum ExpandMode { get; set; } = ExpandModeEnum.KeepSize;

        public override Vector2 _GetMinimumSize() =>
            ExpandMode == ExpandModeEnum.KeepSize && Texture != null ? Texture.GetSize() : Vector2.Zero;
    }

    public partial class ColorRect : Control
    {
        public Color Color { get; set; } = Colors.White;
    }

    /// <summary>A control that holds others. No layout pass runs here.</summary>
    public partial class Container : Control
    {
        public event Action SortChildren;

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            if (signal == "sort_children") { SortChildren?.Invoke(); return true; }
            return base.RaiseSignal(signal, args);
        }
    }

    public partial class BoxContainer : Container
    {
        public bool Vertical { get; set; }
    }

    public partial class VBoxContainer : BoxContainer
    {
        public VBoxContainer() { Vertical = true; }
    }

    public partial class HBoxContainer : BoxContainer
    {
        public HBoxContainer() { Vertical = false; }
    }

    public partial class ScrollContainer : Container
    {
    }

    public partial class PanelContainer : Container { }

    public partial class Separator : Control { }
    public partial class HSeparator : Separator { }
    public partial class VSeparator : Separator { }
}
