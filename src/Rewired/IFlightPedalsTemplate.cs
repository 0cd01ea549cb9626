/*
 * Rewired controller template for flight pedals, with left pedal, right pedal and slide axes.
 */
namespace Rewired
{
  public interface IFlightPedalsTemplate : IControllerTemplate
  {
    IControllerTemplateAxis leftPedal { get; }
    IControllerTemplateAxis rightPedal { get; }
    IControllerTemplateAxis slide { get; }
  }
}
