namespace Peltetix.SRRW.Engine.Adversary
{
    public interface IAdversaryChatter
    {
    }
}
