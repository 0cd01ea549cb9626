/*
 * Serializable energy type record whose uiType string is converted to the UIType enum after Unity
 * deserializes it.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
	[Serializable]
	public class EnergyTypeData : GameElementData, ISerializationCallbackReceiver
	{
		public string name;
		public string description;
		public string icon;
		public string colour;
		public string uiType;
		public string[] energyEffects;
		public bool roundUp;
		public bool softCapMin;
		public bool softCapMax;

		/// <summary>
		/// Marked NonSerialized so it is never stored; it holds the ToEnum result of uiType with
		/// Bar as the default.
		/// </summary>
		[NonSerialized]
		public UIType uiTypeValue;

		#region Enumerations

		public enum UIType
		{
			Bar,
			Blips
		}

		#endregion

		#region Interface methods

		void ISerializationCallbackReceiver.OnAfterDeserialize()
		{
			uiTypeValue = uiType.ToEnum(UIType.Bar);
		}

		void ISerializationCallbackReceiver.OnBeforeSerialize()
		{
		}

		#endregion
	}
}
