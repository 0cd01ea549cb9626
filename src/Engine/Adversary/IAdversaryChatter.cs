namespace Peltetix.SRRW.Engine.Adversary
{
    /// <summary>
    /// A line an adversary says about a change in the hierarchy.
    /// </summary>
    public interface IAdversaryChatter
    {
        IAdversary Adversary { get; }
        /// <summary>
        /// Phrase is the line itself, and Adversary is the one who says it.
        /// </summary>
        string Phrase { get; }
    }
}
