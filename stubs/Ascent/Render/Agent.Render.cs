// Stand-in for the game's link from an agent to its renderer (Agent.Renderer): each agent gets a
// RigRenderer, made the first time it is asked for and dropped when the agent leaves its map.
namespace Ascent.Entities
{
    public partial class Agent
    {
        private RigRenderer _renderer;

        /// <summary>This agent's renderer (a <see cref="RigRenderer"/> for every agent).</summary>
        public EntityRenderer Renderer => _renderer ??= new RigRenderer(this);

        /// <summary>Forgets the renderer once its node is gone, so a new spawn gets a new one.</summary>
        internal void DropRenderer(RigRenderer r) { if (_renderer == r) _renderer = null; }
    }
}
