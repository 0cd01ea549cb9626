/*
 * Serializable reaction record whose source and target type strings are converted to ReactionType
 * on each call, uncached, with ReactionType.Any passed to ToEnum as the default in both.
 */
using System;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class CamaraderieCardReactionData : GameElementData
	{
		public string blurb;
		public string[] reactsToCardTags;
		public string[] reactsToCardIDs;
		public string[] reactsToCardTypes;
		public string sourceType;
		public string targetType;
		public int requiredAffection;
		public bool reactsOnSource;
		public bool reactsOnTarget;
		public string reactionCard;
		public int modAffection;

		#region Methods

		public ReactionType GetSourceType()
		{
			return sourceType.ToEnum(ReactionType.Any);
		}

		public ReactionType GetTargetType()
		{
			return targetType.ToEnum(ReactionType.Any);
		}

		#endregion
	}
}
