/*
 * Holds one stage of an event as Unity-serialized data: the title, text, audio, background and
 * portraits shown, map-travel flags, healing and energy changes, left and right cutscene settings,
 * chatter, a follow-up event and UI tags. After deserialization it parses its three context
 * strings into enums and copies uiTags into a HashSet for lookups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using static Peltetix.SRRW.Engine.EventStage;

namespace Peltetix.SRRW.Data
{
  [Serializable]
  public class EventStageData : GameElementData, ISerializationCallbackReceiver
  {
    public string eventTitle;
    public string eventText;
    public string eventAudio;
    public string eventGroup;
    public string eventBackground;

    public string eventType;

    public bool treatAsChatterEventType;

    public string unitPortraitLeft;
    public string unitPortraitRight;
    public string unitSpriteLeft;
    public string unitEmotionLeft;
    public string unitSpriteRight;
    public string unitEmotionRight;

    public bool blockMapTravel;
    public bool resumeMapTravel;

    public string healingContext;
    public Engine.EventStage.HealingContext HealingContext { get; private set; }
    public int healUnitAmount;
    public int healGroupAmount;

    public string unitEnergyType;
    public float unitEnergyChangePercent;
    public float unitEnergyChangeAbsolute;
    public string groupEnergyType;
    public float groupEnergyChangePercent;
    public float groupEnergyChangeAbsolute;

    public string leftCutsceneContext;
    public string[] leftCutsceneContextIDs;
    public Engine.EventStage.CutsceneContext LeftCutsceneContext { get; private set; }
    public string leftCutsceneTimeline;

    public string rightCutsceneContext;
    public string[] rightCutsceneContextIDs;
    public Engine.EventStage.CutsceneContext RightCutsceneContext { get; private set; }
    public string rightCutsceneTimeline;

    public string leftAdversaryChatter;
    public string rightAdversaryChatter;
    public string heroChatter;

    public string followupEvent;
    
    public float autoDismissTime;

    public string[] requiresRecentBadges;

    public string[] uiTags;
    /// <summary>
    /// Rebuilt from uiTags on every deserialization. Unity's serializer skips a HashSet, so edits
    /// to it are not saved.
    /// </summary>
    public HashSet<string> uiTagsHash;

    /// <summary>
    /// Implemented explicitly, so it can be reached only through the ISerializationCallbackReceiver
    /// interface, which is how Unity calls it.
    /// </summary>
    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
      HealingContext = healingContext.ToEnum(Engine.EventStage.HealingContext.None);
      LeftCutsceneContext = leftCutsceneContext.ToEnum(CutsceneContext.Empty);
      RightCutsceneContext = rightCutsceneContext.ToEnum(CutsceneContext.Empty);

      // A null uiTags gives an empty set rather than a null one, and duplicate tags collapse into
      // a single entry.
      uiTagsHash = new HashSet<string>(uiTags ?? new string[0]);
    }

    void ISerializationCallbackReceiver.OnBeforeSerialize() { }
  }
}
