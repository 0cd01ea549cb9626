/*
 * Read-only record of a source unit, target unit and integer amount.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public interface IAffectionChange
  {
    Unit Source { get; }
    Unit Target { get; }
    int Amount { get; }
  }
}
