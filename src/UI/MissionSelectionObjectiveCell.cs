/*
 * Shows one mission objective: its name plus an icon for a single reward. The reward is picked by
 * priority: the first reward unit's portrait, else the first equipment sprite, else the first
 * resource type, in GetAllResourceTypes order, with a positive amount, shown together with that
 * amount. With no reward, every reward visual is hidden, and null data shows a placeholder
 * message. SetVisible toggles the cell's whole GameObject.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Peltetix.SRRW.UI
{
	public class MissionSelectionObjectiveCell : GameMonoBehaviour, IPooledObject
	{
		[SerializeField]
		private TextMeshProUGUI descriptionText = null;
		[SerializeField]
		private UnityEngine.UI.Image rewardImage = null;
		[SerializeField]
		private UnitPortrait unitPortrait = null;
		[SerializeField]
		private TextMeshProUGUI rewardAmountText = null;
		[SerializeField]
		private Color resourceRewardColour;

		public void Configure(MissionObjectiveData objectiveData)
		{
			if (objectiveData != null)
			{
				descriptionText.text = objectiveData.name;

				ResourceCollection rewardResources;
				List<UnitData> rewardUnits;
				List<EquipmentData> rewardEquipment;
				Dictionary<SRRWGame.UnlockType, List<string>> rewardUnlocks;
				Game.GetRewards(objectiveData.rewards, out rewardResources, out rewardUnits, out rewardEquipment, out rewardUnlocks, false);

				if (rewardUnits.Count > 0)
				{
					unitPortrait.SetPortrait(rewardUnits[0].id, null);
					unitPortrait.gameObject.SetActive(true);
					rewardImage.gameObject.SetActive(false);
					rewardAmountText.gameObject.SetActive(false);
				}
				else
				{
					if (rewardEquipment.Count > 0)
					{
						rewardImage.sprite = GameController.UIAtlasController.GetEquipmentSprite(rewardEquipment[0].sprite);
						rewardImage.color = Color.white;
						rewardImage.gameObject.SetActive(true);
						rewardAmountText.gameObject.SetActive(false);
						unitPortrait.gameObject.SetActive(false);
					}
					else
					{
						if (!rewardResources.IsZero)
						{
							foreach (ResourceType resourceType in Game.GetAllResourceTypes())
							{
								// Only the first positive resource is shown: a reward of 25 of one
								// type and 10 of a later type displays just 25 with the first
								// type's icon.
								if (rewardResources[resourceType] > 0)
								{
									rewardImage.sprite = GameController.UIAtlasController.GetResourceSprite(resourceType.Icon);
									rewardImage.color = resourceType.Colour;
									rewardImage.color = resourceRewardColour;
									rewardImage.gameObject.SetActive(true);
									rewardAmountText.gameObject.SetActive(true);
									rewardAmountText.text = rewardResources[resourceType].ToString();
									unitPortrait.gameObject.SetActive(false);
									break;
								}
							}
						}
						else
						{
							rewardImage.gameObject.SetActive(false);
							rewardAmountText.gameObject.SetActive(false);
							unitPortrait.gameObject.SetActive(false);
						}
					}
				}
			}
			else
			{
				// The image stays active with no sprite, so the cell still has a reward slot next
				// to the placeholder text.
				descriptionText.text = "MISSING OBJECTIVE DATA!";
				rewardImage.sprite = null;
				rewardImage.gameObject.SetActive(true);
				unitPortrait.gameObject.SetActive(false);
			}
		}

		public void SetVisible(bool visible)
		{
			gameObject.SetActive(visible);
		}
	}
}
