/*
 * Reports a count of current combat text and lets an instance be released.
 */
namespace Peltetix.SRRW.UI
{
  public interface ICombatTextController
  {
    int CurrentTextCount { get; }

    void ReleaseTextInstance();
  }
}
