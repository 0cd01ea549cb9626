/*
 * Holds a tutorial message with its priority, a screen position, and a portrait unit and side.
 * Both position strings are turned into enums on request.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
  [Serializable]
  public class TutorialData : GameElementData
  {
    public enum Position
    {
      UpperLeftCorner,
      UpperRightCorner,
      AboveSourceUnit,
      AboveCommandMenu
    }

    public enum PortraitPosition
    {
      Left,
      Right
    }

    public string text;
    public float priority;
    public string position;
    public string portraitUnitID;
    public string portraitPosition;

    /// <summary>
    /// Both getters parse on every call, with UpperLeftCorner and Left as ToEnum's second
    /// arguments.
    /// </summary>
    public Position GetPosition()
    {
      return position.ToEnum(Position.UpperLeftCorner);
    }

    public PortraitPosition GetPortraitPosition()
    {
      return portraitPosition.ToEnum(PortraitPosition.Left);
    }
  }
}
