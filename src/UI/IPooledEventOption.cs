/*
 * Pooled view refreshed from either an EventOption or an EventStage, and shown or hidden through
 * SetVisible.
 */
namespace Peltetix.SRRW.UI
{
  public interface IPooledEventOption
  {
    void UpdateView(Peltetix.SRRW.Engine.EventOption eventOption);
    void UpdateView(Peltetix.SRRW.Engine.EventStage eventStage);
    void SetVisible(bool doShow);
  }
}
