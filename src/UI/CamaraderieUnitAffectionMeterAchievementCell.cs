/*
 * A marker on the affection bar that stores the affection threshold it stands for and shows either
 * a locked or an unlocked indicator. The meter sets both the threshold and the state, deciding
 * achievement by comparing affection against Thresshold.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class CamaraderieUnitAffectionMeterAchievementCell : AnimatingPanel
	{
		[Header("Achievement Cell")]
		[SerializeField]
		private GameObject lockedIndicator;
		[SerializeField]
		private GameObject unlockedIndicator;

		public float Thresshold { get; private set; }

		public void SetIsAchieved(bool isAchieved)
		{
			if ( !isInitialized )
			{
				Init();
			}

			lockedIndicator.SetActive(!isAchieved);
			unlockedIndicator.SetActive(isAchieved);
		}

		public void SetThresshold(float thresshold)
		{
			if ( !isInitialized )
			{
				Init();
			}

			Thresshold = thresshold;
		}
	}
}
