/*
 * Empty type that game states such as IAwaitingActionState extend.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface ICamaraderieGameState
  {
  }
}
