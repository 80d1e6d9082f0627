// Stand-in for the game's UI: the entity info tabs (EntityInfo) and the tab buttons the
// selection panel shows for an entity (ButtonData). No renderer: controls only keep their state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Ascent.Entities;
using Godot;

namespace Ascent.UI
{
    /// <summary>One tab button of the selection panel.</summary>
    public class ButtonData
    {
        public string Label;
        public Texture2D Icon;
        public Action OnClick;
    }

    /// <summary>A tab of the entity window. SelectionInfo.OpenEntityInfo sets Entity and Content.</summary>
    public abstract class EntityInfo
    {
        /// <summary>The game's own tabs; each click opens a fresh instance of the tab's type.</summary>
        private static readonly EntityInfo[] Stock = { new EntityInfo_Overview() };

        public Entity Entity { get; internal set; }
        /// <summary>The column the tab fills; null until the window is opened.</summary>
        public VBoxContainer Content { get; internal set; }

        protected virtual string ButtonIconPath => null;
        protected virtual string ButtonLabelText => GetType().Name;
        protected virtual bool IsCompatible(Entity entity) => entity != null;
        protected virtual void GenerateContent() { }
        public virtual Vector2I GetWindowSize() => new Vector2I(400, 500);

        internal string Title => ButtonLabelText + (Entity != null ? " — " + Entity.ShortNameOrLabel : "");
        internal void Generate() => GenerateContent();

        /// <summary>The tabs for an entity: every stock tab that is compatible with it. The selection
        /// panel builds its tab row from this (SelectionInfo.GetTabs).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<ButtonData> GetButtons(Entity entity)
        {
            var list = new List<ButtonData>();
            if (entity == null) return list;
            foreach (var proto in Stock.Where(p => p.IsCompatible(entity)))
            {
                var type = proto.GetType();
                list.Add(new ButtonData
                {
                    Label = proto.ButtonLabelText,
                    Icon = proto.ButtonIconPath == null ? null : ResourceLoader.Load<Texture2D>(proto.ButtonIconPath),
                    OnClick = () => SelectionInfo.OpenEntityInfo((EntityInfo)Activator.CreateInstance(type), entity),
                });
            }
            return list;
        }
    }

    /// <summary>The stock "Info" tab: the entity's name and kind.</summary>
    public class EntityInfo_Overview : EntityInfo
    {
        protected override string ButtonLabelText => "Info";
        protected override void GenerateContent()
        {
            WidgetMaker.MakeText("Name", () => Entity.ShortNameOrLabel, Content);
            WidgetMaker.MakeText("Kind", () => Entity.Dec?.DecName ?? Entity.GetType().Name, Content);
            WidgetMaker.MakeText("State", () => Entity.IsDestroyed ? "Destroyed" : "", Content);
        }
    }
}
