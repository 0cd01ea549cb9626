/*
 * Shows the fast-forward indicators in combat and keeps the button prompt sprite matched to the
 * current input scheme. Configure links an input listener and an action name, subscribes to scheme
 * changes and draws the prompt at once. The Show methods then toggle the two displays.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class CombatFastForwardPanel : GameMonoBehaviour 
	{
		[SerializeField] private GameObject fastForwardingDisplay = null;
		[SerializeField] private GameObject fastForwardIsPossibleDisplay = null;
		[SerializeField] private Image fastForwardButtonInput = null;
		CombatInputListener inputListener = null;
		string fastForwardAction = null;

		bool isInitialized = false;
		void Init()
		{
			isInitialized = true;
		}

		public void Configure(CombatInputListener inputListener, string fastForwardAction)
		{
			if (!isInitialized) Init();

			// The handler is removed from the old listener first, so reconfiguring never leaves it
			// subscribed on two listeners.
			if (this.inputListener != null) this.inputListener.OnInputSchemeChanged -= OnUpdateInputScheme;

			this.inputListener = inputListener;
			this.fastForwardAction = fastForwardAction;

			this.inputListener.OnInputSchemeChanged += OnUpdateInputScheme;
			OnUpdateInputScheme(this.inputListener.CurrentInputScheme);
		}

		public void SetVisible(bool isVisible)
		{
			gameObject.SetActive(isVisible);
			// Every SetVisible call turns both displays off, so callers have to show them again
			// afterwards.
			fastForwardingDisplay.SetActive(false);
			fastForwardIsPossibleDisplay.SetActive(false);
		}

		public void ShowFastForwardingDisplay(bool doShow)
		{
			if (!isInitialized) Init();
			fastForwardingDisplay.SetActive(doShow);
		}

		public void ShowFastForwardPossibleDisplay(bool doShow)
		{
			if (!isInitialized) Init();
			fastForwardIsPossibleDisplay.SetActive(doShow);

			if (doShow && inputListener != null) OnUpdateInputScheme(inputListener.CurrentInputScheme);
		}

		void OnUpdateInputScheme(ControllerSupport.GameInputScheme scheme)
		{
			// The scheme argument is unused. The sprite is looked up again from the listener for
			// the stored action.
			if (inputListener != null && !string.IsNullOrEmpty(fastForwardAction))
			{
				fastForwardButtonInput.sprite = inputListener.GetPlatformSpriteForInputAction(fastForwardAction, false);
			}
		}
	}
}
