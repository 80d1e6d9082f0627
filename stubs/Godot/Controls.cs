// Stand-in for the Godot engine API (no renderer): 2D items and GUI controls. CanvasItem
// (visibility, modulate), Control (position, size kept at least the minimum size, size flags,
// mouse filter, hit test, theme overrides kept as data), Label/RichTextLabel (text), buttons
// (BaseButton with Pressed/Toggled events and a Press() helper, Button, CheckBox, CheckButton,
// TextureButton with its click mask), TextureRect, ColorRect, Panel and the containers (box,
// scroll, margin, panel, grid), separators, and the TextServer/alignment enums. There is no
// layout engine: containers keep their children as added, positions and sizes are as set.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Godot
{
    public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Fill = 3 }
    public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

    public partial class TextServer : GodotObject
    {
        public enum AutowrapMode { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
        public enum OverrunBehavior { NoTrimming = 0, TrimChar = 1, TrimWord = 2, TrimEllipsis = 3, TrimWordEllipsis = 4 }
    }

    /// <summary>Anything drawn in 2D.</summary>
    public partial class CanvasItem : Node
    {
        public new class SignalName : Node.SignalName
        {
            public static readonly StringName VisibilityChanged = "visibility_changed";
            public static readonly StringName Draw = "draw";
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
        public int ZIndex { get; set; }
        public bool ShowBehindParent { get; set; }

        public void Show() => Visible = true;
        public void Hide() => Visible = false;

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

        /// <summary>Nothing is drawn here; kept so callers can ask for a redraw.</summary>
        public void QueueRedraw() { }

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
        public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
        public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }
        public enum FocusModeEnum { None = 0, Click = 1, All = 2 }
        public enum LayoutPreset
        {
            TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5,
            CenterRight = 6, CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11,
            BottomWide = 12, VcenterWide = 13, HcenterWide = 14, FullRect = 15,
        }
        public enum GrowDirection { Begin = 0, End = 1, Both = 2 }

        public new class SignalName : CanvasItem.SignalName
        {
            public static readonly StringName MouseEntered = "mouse_entered";
            public static readonly StringName MouseExited = "mouse_exited";
            public static readonly StringName Resized = "resized";
            public static readonly StringName MinimumSizeChanged = "minimum_size_changed";
            public static readonly StringName FocusEntered = "focus_entered";
            public static readonly StringName FocusExited = "focus_exited";
        }

        private Vector2 _size;
        private Vector2 _customMinimumSize;
        private readonly Dictionary<string, Color> _colorOverrides = new();
        private readonly Dictionary<string, int> _constantOverrides = new();
        private readonly Dictionary<string, int> _fontSizeOverrides = new();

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
        public float SizeFlagsStretchRatio { get; set; } = 1f;
        public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
        public FocusModeEnum FocusMode { get; set; }
        public string TooltipText { get; set; } = "";
        public StringName ThemeTypeVariation { get; set; } = new StringName("");
        public bool ClipContents { get; set; }
        public Vector2 Scale { get; set; } = Vector2.One;
        public float Rotation { get; set; }
        public Vector2 PivotOffset { get; set; }
        public LayoutPreset? AnchorsPreset { get; private set; }
        public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
        public GrowDirection GrowVertical { get; set; } = GrowDirection.End;

        /// <summary>The size the control's own content needs; 0 for a plain control.</summary>
        public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
        public Vector2 GetMinimumSize() => _GetMinimumSize();
        public Vector2 GetCombinedMinimumSize()
        {
            var own = _GetMinimumSize();
            return new Vector2(Math.Max(own.X, _customMinimumSize.X), Math.Max(own.Y, _customMinimumSize.Y));
        }
        public void UpdateMinimumSize() => MinimumSizeChanged?.Invoke();
        public void ResetSize() => Size = Vector2.Zero;
        public void SetSize(Vector2 size, bool keepOffsets = false) => Size = size;
        public void SetPosition(Vector2 position, bool keepOffsets = false) => Position = position;
        public void SetGlobalPosition(Vector2 position, bool keepOffsets = false) => GlobalPosition = position;

        public Rect2 GetRect() => new(Position, Size);
        public Rect2 GetGlobalRect() => new(GlobalPosition, Size);

        /// <summary>Whether a point in local coordinates is on this control (its rectangle).</summary>
        public virtual bool _HasPoint(Vector2 point) => point.X >= 0 && point.Y >= 0 && point.X < Size.X && point.Y < Size.Y;

        /// <summary>Anchors are kept for reference only: there is no layout pass.</summary>
        public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) => AnchorsPreset = preset;
        public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, int resizeMode = 0, int margin = 0) => AnchorsPreset = preset;

        public void AddThemeColorOverride(StringName name, Color color) => _colorOverrides[name.ToString()] = color;
        public void AddThemeConstantOverride(StringName name, int constant) => _constantOverrides[name.ToString()] = constant;
        public void AddThemeFontSizeOverride(StringName name, int fontSize) => _fontSizeOverrides[name.ToString()] = fontSize;
        public void RemoveThemeColorOverride(StringName name) => _colorOverrides.Remove(name.ToString());
        public bool HasThemeColorOverride(StringName name) => _colorOverrides.ContainsKey(name.ToString());
        public bool HasThemeConstantOverride(StringName name) => _constantOverrides.ContainsKey(name.ToString());
        public bool HasThemeFontSizeOverride(StringName name) => _fontSizeOverrides.ContainsKey(name.ToString());
        /// <summary>The override if one was added, else the default given by the caller's theme (white, 0, 16).</summary>
        public Color GetThemeColor(StringName name, StringName themeType = null) =>
            _colorOverrides.TryGetValue(name.ToString(), out var c) ? c : Colors.White;
        public int GetThemeConstant(StringName name, StringName themeType = null) =>
            _constantOverrides.TryGetValue(name.ToString(), out var c) ? c : 0;
        public int GetThemeFontSize(StringName name, StringName themeType = null) =>
            _fontSizeOverrides.TryGetValue(name.ToString(), out var c) ? c : 16;

        public void GrabFocus() => FocusEntered?.Invoke();
        public void ReleaseFocus() => FocusExited?.Invoke();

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
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Left;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;
        public bool ClipText { get; set; }
        public bool Uppercase { get; set; }
        public int VisibleCharacters { get; set; } = -1;
        /// <summary>Lines by explicit line breaks (no font here to wrap by width).</summary>
        public int GetLineCount() => string.IsNullOrEmpty(Text) ? 1 : Text.Split('\n').Length;
    }

    public partial class RichTextLabel : Control
    {
        public string Text { get; set; } = "";
        public bool BbcodeEnabled { get; set; }
        public bool FitContent { get; set; }
        public bool ScrollActive { get; set; } = true;
        public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public void Clear() => Text = "";
        public void AppendText(string bbcode) => Text += bbcode;
        public void AddText(string text) => Text += text;
        public void Newline() => Text += "\n";
        /// <summary>The text with BBCode tags taken out (when BBCode is on).</summary>
        public string GetParsedText() => BbcodeEnabled ? Regex.Replace(Text ?? "", @"\[/?[a-zA-Z_]+(=[^\]]*)?( [^\]]*)?\]", "") : Text;
    }

    public partial class BaseButton : Control
    {
        public enum ActionModeEnum { Press = 0, Release = 1 }

        public new class SignalName : Control.SignalName
        {
            public static readonly StringName Pressed = "pressed";
            public static readonly StringName Toggled = "toggled";
            public static readonly StringName ButtonDown = "button_down";
            public static readonly StringName ButtonUp = "button_up";
        }

        public delegate void ToggledEventHandler(bool toggledOn);

        private bool _pressed;
        public event Action Pressed;
        public event ToggledEventHandler Toggled;
        public event Action ButtonDown;
        public event Action ButtonUp;

        public bool Disabled { get; set; }
        public bool ToggleMode { get; set; }
        public ActionModeEnum ActionMode { get; set; } = ActionModeEnum.Release;
        public StringName ShortcutFeedback { get; set; }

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
        public bool IsHovered() => false;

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
        public bool Flat { get; set; }
        public bool ClipText { get; set; }
        public bool ExpandIcon { get; set; }
        public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
        public TextServer.AutowrapMode AutowrapMode { get; set; }
        public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }

        public Button() { }
        /// <summary>The icon's size when it has one (there is no font to measure text by).</summary>
        public override Vector2 _GetMinimumSize() => Icon != null && !ExpandIcon ? Icon.GetSize() : Vector2.Zero;
    }

    /// <summary>A toggle with a box; toggle mode is on by default.</summary>
    public partial class CheckBox : Button
    {
        public CheckBox() { ToggleMode = true; }
    }

    /// <summary>A toggle drawn as a switch; toggle mode is on by default.</summary>
    public partial class CheckButton : Button
    {
        public CheckButton() { ToggleMode = true; }
    }

    public partial class TextureButton : BaseButton
    {
        public enum StretchModeEnum { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }

        public Texture2D TextureNormal { get; set; }
        public Texture2D TexturePressed { get; set; }
        public Texture2D TextureHover { get; set; }
        public Texture2D TextureDisabled { get; set; }
        public Texture2D TextureFocused { get; set; }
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
        public enum ExpandModeEnum { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }
        public enum StretchModeEnum { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }

        public Texture2D Texture { get; set; }
        public ExpandModeEnum ExpandMode { get; set; } = ExpandModeEnum.KeepSize;
        public StretchModeEnum StretchMode { get; set; } = StretchModeEnum.Scale;
        public bool FlipH { get; set; }
        public bool FlipV { get; set; }

        public override Vector2 _GetMinimumSize() =>
            ExpandMode == ExpandModeEnum.KeepSize && Texture != null ? Texture.GetSize() : Vector2.Zero;
    }

    public partial class ColorRect : Control
    {
        public Color Color { get; set; } = Colors.White;
    }

    public partial class Panel : Control { }

    /// <summary>A control that holds others. No layout pass runs here.</summary>
    public partial class Container : Control
    {
        public new class SignalName : Control.SignalName
        {
            public static readonly StringName SortChildren = "sort_children";
            public static readonly StringName PreSortChildren = "pre_sort_children";
        }

        public event Action SortChildren;
        public void QueueSort() => SortChildren?.Invoke();
        public void FitChildInRect(Control child, Rect2 rect) { child.Position = rect.Position; child.Size = rect.Size; }

        protected override bool RaiseSignal(string signal, Variant[] args)
        {
            if (signal == "sort_children") { SortChildren?.Invoke(); return true; }
            return base.RaiseSignal(signal, args);
        }
    }

    public partial class BoxContainer : Container
    {
        public enum AlignmentMode { Begin = 0, Center = 1, End = 2 }
        public bool Vertical { get; set; }
        public AlignmentMode Alignment { get; set; } = AlignmentMode.Begin;
        /// <summary>Adds a spacer control (expanding along the box) and returns it.</summary>
        public Control AddSpacer(bool begin)
        {
            var c = new Control();
            if (Vertical) c.SizeFlagsVertical = SizeFlags.ExpandFill; else c.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            AddChild(c);
            if (begin) MoveChild(c, 0);
            return c;
        }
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
        public enum ScrollMode { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }
        public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
        public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
        public int ScrollHorizontal { get; set; }
        public int ScrollVertical { get; set; }
        public bool FollowFocus { get; set; }
    }

    public partial class MarginContainer : Container { }
    public partial class PanelContainer : Container { }
    public partial class CenterContainer : Container
    {
        public bool UseTopLeft { get; set; }
    }

    public partial class GridContainer : Container
    {
        public int Columns { get; set; } = 1;
    }

    public partial class Separator : Control { }
    public partial class HSeparator : Separator { }
    public partial class VSeparator : Separator { }
}
