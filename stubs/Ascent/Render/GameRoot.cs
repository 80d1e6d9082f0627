// Stand-in for the game's main scene node (Ascent.Engine.GameRoot.MainNode): a Node3D under the
// scene tree's root that world-space nodes (agent rigs, one-shot audio players) are added to.
using Godot;

namespace Ascent.Engine
{
    public static class GameRoot
    {
        private static Node3D _main;

        /// <summary>The main scene node, made and put under the tree's root on first use.</summary>
        public static Node MainNode
        {
            get
            {
                if (_main == null || !GodotObject.IsInstanceValid(_main))
                {
                    _main = new Node3D { Name = "Main" };
                    (Godot.Engine.GetMainLoop() as SceneTree ?? new SceneTree()).Root.AddChild(_main);
                }
                return _main;
            }
        }
    }
}
