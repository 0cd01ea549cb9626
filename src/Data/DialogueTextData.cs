/*
 * Serializable dialogue line record: text, left and right portrait settings, which side speaks and
 * the next dialogue.
 */
using System;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class DialogueTextData : GameElementData
	{
		public string text;
		public string leftPortraitUnitID;
		public string leftEmotion;
		public string preferredOverrideLeftUnitClass;
		public string rightPortraitUnitID;
		public string rightEmotion;
		public string preferredOverrideRightUnitClass;
		public bool isRightUnitSpeaking;
		public string nextDialogue;
	}
}
