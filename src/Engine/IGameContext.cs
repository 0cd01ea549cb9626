namespace Peltetix.SRRW.Engine
{
    // Anything that can reach the running game: the game itself and every GameElement.
    public interface IGameContext
    {
        /// <summary>
        /// The running game this element belongs to; shared services are reached through it.
        /// </summary>
        SRRWGame Game { get; }
    }
}
