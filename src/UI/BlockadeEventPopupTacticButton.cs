/*
 * Displays one blockade tactic as a resource icon with a number. Configure takes the first
 * resource type, in Game.GetAllResourceTypes order, whose cost is above zero, and shows that
 * type's sprite and colour. The number is the player's current stock of that resource, not the
 * cost. A null option or a zero cost hides the icon and text and marks the button empty.
 * SetEnabled later replaces the resource colour with white or grey.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
	public class BlockadeEventPopupTacticButton : NavigableButton
	{
		[Header("Tactic Button")]
		[SerializeField] private Image icon = default;
		[SerializeField] private TextMeshProUGUI amountText = default;

		public EventOption EventOption { get; private set; }
		public ResourceType ResourceType { get; private set; }
		public bool IsEmpty { get; private set; }

        public void Configure(EventOption eventOption)
        {
            if (!isInitialized)
            {
                Init();
            }

            EventOption = eventOption;

            if (eventOption != null)
            {
                ResourceCollection.ReadOnlyCollection resourceCost = eventOption.ResourceCost;
                if (resourceCost.IsZero)
                {
                    ShowAsEmpty();
                    return;
                }

                // Only the first positive type is shown. For example, a cost of 0 of the first
                // type and 3 of the second shows the second type. If no type is above zero,
                // nothing shown or stored changes.
                foreach (ResourceType resourceType in Game.GetAllResourceTypes())
                {
                    if (resourceCost[resourceType] > 0)
                    {
                        ResourceType = resourceType;

                        icon.sprite = GameController.UIAtlasController.GetResourceSprite(resourceType.Icon);
                        icon.color = resourceType.Colour;
                        amountText.text = Tools.GetPooledStringFromInt(Game.PlayerResources[resourceType]);
                        icon.enabled = true;
                        amountText.enabled = true;
                        IsEmpty = false;
                        return;
                    }
                }
            }
            else
            {
                ShowAsEmpty();
            }
        }

        public override void SetEnabled(bool doEnable)
        {
            base.SetEnabled(doEnable);

            icon.color = (IsEnabled ? Color.white : Color.grey);
        }

        private void ShowAsEmpty()
        {
            icon.enabled = false;
            amountText.enabled = false;
            ResourceType = default(ResourceType);
            IsEmpty = true;
        }
    }
}
