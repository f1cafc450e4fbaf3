using Reptile;

namespace Plugin
{
    /// <summary>
    /// Game state shared by the plugin, read from the game's own singletons.
    /// </summary>
    public static class Gscope
    {
        /// <summary>
        /// The local player. This is null when there is no world handler.
        /// </summary>
        public static Player Player => WorldHandler.instance != null ? WorldHandler.instance.GetCurrentPlayer() : null;
    }
}
