// Stand-in for the game's UI: the selection (Selection) and the entity window of the selection
// panel (SelectionInfo). Selecting opens nothing by itself; clearing the selection closes the window.
using System.Collections.Generic;
using System.Linq;
using Ascent.Entities;
using Godot;

namespace Ascent.UI
{
    public static class Selection
    {
        private static readonly List<Entity> _entities = new();

        public static IEnumerable<Entity> Entities => _entities.ToArray();
        public static bool IsSelected(Entity entity) => entity != null && _entities.Contains(entity);

        public static void Select(Entity entity)
        {
            if (entity != null && !entity.IsDestroyed && !_entities.Contains(entity)) _entities.Add(entity);
        }

        public static void Clear()
        {
            _entities.Clear();
            SelectionInfo.Close();
        }
    }

    public static class SelectionInfo
    {
        /// <summary>The open tab, or null.</summary>
        public static EntityInfo Current { get; private set; }
        /// <summary>The open window's node under GameUI, or null.</summary>
        public static PanelContainer Window { get; private set; }

        /// <summary>The tab buttons the panel shows for an entity.</summary>
        public static List<ButtonData> GetTabs(Entity entity) => EntityInfo.GetButtons(entity).ToList();

        /// <summary>Replaces the open window with one for this tab and entity, and fills it.</summary>
        public static void OpenEntityInfo(EntityInfo info, Entity entity)
        {
            Close();
            info.Entity = entity;
            var size = info.GetWindowSize();
            Window = new PanelContainer { Name = "Entity Window", CustomMinimumSize = new Vector2(size.X, size.Y) };
            info.Content = new VBoxContainer { Name = "Content" };
            Window.AddChild(info.Content);
            GameUI.Instance.AddChild(Window);
            Current = info;
            info.Generate();
        }

        public static void Close()
        {
            if (Window != null)
            {
                Window.GetParent()?.RemoveChild(Window);
                Window.QueueFree();
            }
            if (Current != null) Current.Content = null;
            Window = null;
            Current = null;
        }
    }
}
