/*
 * Serializable adversary trait record that copies its four string arrays into hash sets after
 * Unity deserializes it, so membership tests on tags and trait lists need no array scans.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class AdversaryTraitData : GameElementData, ISerializationCallbackReceiver
	{
		public string unitTraitID;
		public string squadTraitID;
		public string[] tags;
		public int requiredTier;
		public string[] requiredTraits;
		public string[] removeTraits;
		public string[] blockTraitsByTag;

		public HashSet<string> Tags { get; private set; }
		public HashSet<string> RequiredTraits { get; private set; }
		public HashSet<string> RemoveTraits { get; private set; }
		public HashSet<string> BlockTraitsByTag { get; private set; }

		#region ISerializationCallbackReceiver

		/// <summary>
		/// Each set is built fresh from its array, so duplicate entries collapse, e.g. tags
		/// ["a","b","a"] gives a two-entry set; the arrays stay as loaded.
		/// </summary>
		void ISerializationCallbackReceiver.OnAfterDeserialize()
		{
			Tags = new HashSet<string>(tags);
			RequiredTraits = new HashSet<string>(requiredTraits);
			RemoveTraits = new HashSet<string>(removeTraits);
			BlockTraitsByTag = new HashSet<string>(blockTraitsByTag);
		}

		/// <summary>
		/// Nothing to write back, as the sets only mirror the arrays and the arrays alone carry the
		/// data.
		/// </summary>
		void ISerializationCallbackReceiver.OnBeforeSerialize()
		{
		}

		#endregion
	}
}
