namespace Peltetix.SRRW.Engine.Adversary
{
    public interface IAdversary
    {
    }
}
