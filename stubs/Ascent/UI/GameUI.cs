// Stand-in for the game's UI: the in-game UI root (GameUI), the main menu, dialogs, and the save
// menu that starts saving and loading a slot (through the game core's SaveGame).
using System;
using System.Collections.Generic;
using System.IO;
using Godot;

namespace Ascent.UI
{
    /// <summary>The root control of the in-game UI, inside the scene tree's root window.</summary>
    public partial class GameUI : Control
    {
        private static GameUI _instance;

        public static GameUI Instance
        {
            get
            {
                if (_instance == null || !IsInstanceValid(_instance))
                {
                    _instance = new GameUI { Name = "GameUI" };
                    var tree = Godot.Engine.GetMainLoop() as SceneTree ?? new SceneTree();
                    tree.Root.AddChild(_instance);
                }
                return _instance;
            }
        }

        public static bool IsOpen => _instance != null && _instance.Visible;

        /// <summary>Shows the in-game UI.</summary>
        public static void Open() => Instance.Visible = true;

        /// <summary>Runs every text, state and colour callback of the UI (the game does it each frame).</summary>
        public static void Refresh() => WidgetMaker.Refresh(Instance);

        public override void _Process(double delta)
        {
            if (Visible) WidgetMaker.Refresh(this);
        }
    }

    public static class MainMenu
    {
        public static bool IsOpen { get; private set; }
        public static void Close() => IsOpen = false;
    }

    /// <summary>Message dialogs over the game UI.</summary>
    public static class DialogMaker
    {
        private static readonly List<Control> _open = new();

        public static IReadOnlyList<Control> Open => _open;

        public static Control ShowMessage(string title, string text)
        {
            var box = new PanelContainer { Name = "Dialog " + title };
            var column = WidgetMaker.MakeBoxContainer("Column", box, WidgetMaker.Orientation.Vertical);
            WidgetMaker.MakeText("Title", title, column);
            WidgetMaker.MakeText("Text", text, column);
            WidgetMaker.MakeButton("Close", () => "Close", column, () => Close(box));
            GameUI.Instance.AddChild(box);
            _open.Add(box);
            return box;
        }

        public static void Close(Control dialog)
        {
            if (!_open.Remove(dialog)) return;
            dialog.GetParent()?.RemoveChild(dialog);
            dialog.QueueFree();
        }

        public static void CloseAll()
        {
            foreach (var d in _open.ToArray()) Close(d);
        }
    }

    /// <summary>The save/load menu. A slot name maps to a file in SaveFolder.</summary>
    public static class SaveMenu
    {
        public static string SaveFolder = Path.Combine(Path.GetTempPath(), "AscentSaves");

        public static string PathFor(string fileName) => Path.Combine(SaveFolder, fileName + ".sav");

        /// <summary>Saves the running game to the slot; with notify, says so in a dialog.</summary>
        private static void StartSaveToFile(string fileName, bool notify)
        {
            Directory.CreateDirectory(SaveFolder);
            Ascent.Worlds.SaveGame.Save(PathFor(fileName));
            if (notify) DialogMaker.ShowMessage("Saved", fileName);
        }

        /// <summary>Closes the entity window, loads the slot behind a "Loading" dialog, then runs
        /// onLoaded (which is where the caller closes menus and dialogs).</summary>
        private static void StartLoadFromFile(string fileName, Action onLoaded)
        {
            Selection.Clear();
            DialogMaker.ShowMessage("Loading", fileName);
            Ascent.Worlds.SaveGame.Load(PathFor(fileName));
            onLoaded?.Invoke();
        }
    }
}
