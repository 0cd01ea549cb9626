/*
 * Shows a tutorial as a set of pages. Configure loads a TutorialTakeoverAsset by address, and when
 * the load succeeds OnAssetLoaded creates every page prefab, hidden, under the page container and
 * then shows the current page. The next and previous buttons move CurrentPageIndex through
 * GoToNextPage and GoToPreviousPage. UpdateViewForCurrentPage clamps that index, shows only that
 * page, writes the counter text and sets which buttons are visible. Every public entry point calls
 * Init first when the panel is not initialized, so the button handlers are subscribed before use,
 * and the load handle is kept so that ClearAllPages and OnDestroy can release it.
 */
using Peltetix.SRRW.Data;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Peltetix.SRRW.UI
{
	public class TutorialTakeoverPanel : AnimatingPanel
	{
		/// <summary>
		/// Raised when the close button is selected; the empty default handler lets it be invoked
		/// with no subscribers.
		/// </summary>
		public event Action OnCloseButtonSelected = () => { };

		[Header("Tutorial Takeover Panel")]
		[SerializeField] private Transform pageContainer = null;
		[SerializeField] private TextMeshProUGUI pageCounterText = null;
		[SerializeField] private NavigableButton nextButton = null;
		[SerializeField] private NavigableButton previousButton = null;
		[Space(8f)]
		[SerializeField] private bool showCloseButtonOnLastPage = false;
		[SerializeField] private NavigableButton closeButton = null;

		/// <summary>
		/// Stays a default, invalid handle until Configure starts a load, and is released through
		/// TutorialTakeoverAsset.Unload.
		/// </summary>
		private AsyncOperationHandle<TutorialTakeoverAsset> assetHandle;
		private List<TutorialTakeoverPage> instantiatedPages = new List<TutorialTakeoverPage>();


		public string TutorialAddress { get; private set; }
		public TutorialTakeoverAsset Asset
		{
			// Null before any load, while a load is in progress, and after a load fails.
			get { return assetHandle.IsValid() && assetHandle.Status == AsyncOperationStatus.Succeeded ? assetHandle.Result : null; }
		}

		public int CurrentPageIndex { get; private set; }
		public bool IsLastPage
		{
			// With no pages this compares the clamped index 0 against -1, so it is false when the
			// panel is empty.
			get { return CurrentPageIndex == instantiatedPages.Count - 1; }
		}


		protected override void Init()
		{
			nextButton.OnSelected += NextButton_OnSelected;
			previousButton.OnSelected += PreviousButton_OnSelected;
			closeButton.OnSelected += CloseButton_OnSelected;

			UpdateViewForCurrentPage();

			base.Init();
		}

		private void OnDestroy()
		{
			if (assetHandle.IsValid())
			{
				// Detaching first keeps a pending load from calling OnAssetLoaded on the destroyed
				// panel.
				assetHandle.Completed -= OnAssetLoaded;
				TutorialTakeoverAsset.Unload(assetHandle);
			}
		}

		public void Configure(string tutorialAddress)
		{
			if (!isInitialized) { Init(); }

			// A null or empty address leaves the current pages and address as they are.
			if (string.IsNullOrEmpty(tutorialAddress)) { return; }

			//Back up until this tutorial takeover is configured with a separate controller instance for more complicated tutorial cases.
			if (!string.IsNullOrEmpty(TutorialAddress) && TutorialAddress.Equals(tutorialAddress))
			{
				// The same address as the one already loaded only rewinds to the first page and
				// does not reload.
				CurrentPageIndex = 0;
				UpdateViewForCurrentPage();
				return;
			}

			// A new address discards the old pages and releases the old handle before the new load
			// starts, and the close button stays hidden until the loaded pages are shown.
			ClearAllPages();
			closeButton.SetVisible(false);
			TutorialAddress = tutorialAddress;
			// The panel has no pages until OnAssetLoaded runs when the load completes.
			assetHandle = TutorialTakeoverAsset.Load(TutorialAddress, OnAssetLoaded);
		}

		public void GoToNextPage()
		{
			if (!isInitialized) { Init(); }

			// The index may pass the last page here, and UpdateViewForCurrentPage clamps it back.
			CurrentPageIndex++;
			UpdateViewForCurrentPage();
		}

		public void GoToPreviousPage()
		{
			if (!isInitialized) { Init(); }

			CurrentPageIndex--;
			UpdateViewForCurrentPage();
		}

		public void SetInputIcons(GameInputListener inputListener, string previousPageAction, string nextPageAction, string closeAction)
		{
			if (!isInitialized) { Init(); }

			nextButton.ConfigureInputIcon(inputListener, nextPageAction);
			previousButton.ConfigureInputIcon(inputListener, previousPageAction);
			closeButton.ConfigureInputIcon(inputListener, closeAction);
		}

		public void ClearAllPages()
		{
			// Entries may already be destroyed Unity objects, which compare equal to null, so they
			// are skipped.
			for (int index = instantiatedPages.Count - 1; index >= 0; index--)
			{
				if (instantiatedPages[index] != null)
				{
					Destroy(instantiatedPages[index].gameObject);
				}
			}

			instantiatedPages.Clear();

			if (assetHandle.IsValid()) { TutorialTakeoverAsset.Unload(assetHandle); }

			// Clearing the address means the next Configure call always reloads and never rewinds.
			TutorialAddress = string.Empty;
			CurrentPageIndex = 0;
		}

		private void InstantiateAllPages()
		{
			if (Asset == null) { return; }
			
			foreach (TutorialTakeoverPage page in Asset.pages)
			{
				TutorialTakeoverPage instantiatedPage = Instantiate(page, pageContainer);
				// A duration of 0 hides each new page at once, before the current page is chosen.
				instantiatedPage.SetVisible(false, 0f);
				instantiatedPages.Add(instantiatedPage);
			}
		}

		private void UpdateViewForCurrentPage()
		{
			// The index becomes 0 when there are no pages or when it is below zero, and the last
			// index when it is past the end; for example, index 3 with 3 pages gives 2.
			if (CurrentPageIndex < 0 || instantiatedPages.Count == 0)
			{
				CurrentPageIndex = 0;
			}
			else if (CurrentPageIndex >= instantiatedPages.Count)
			{
				CurrentPageIndex = instantiatedPages.Count - 1;
			}

			foreach (TutorialTakeoverPage page in instantiatedPages) { page.SetVisible(false); }

			if (instantiatedPages.Count > 0) { instantiatedPages[CurrentPageIndex].SetVisible(true); }

			// The counter is 1-based: index 0 of 3 pages fills the localized format with 1 and 3,
			// and with no pages it shows 1 and 0.
			pageCounterText.text = string.Format(Game.GetUIString("tutorialTakeoverPageCounter"), CurrentPageIndex + 1, instantiatedPages.Count);
			// Next shows only when there is more than one page and this is not the last page;
			// previous shows only when there is more than one page and this is not the first page.
			nextButton.SetVisible(instantiatedPages.Count > 1 && CurrentPageIndex < instantiatedPages.Count - 1);
			previousButton.SetVisible(instantiatedPages.Count > 1 && CurrentPageIndex > 0);

			closeButton.SetVisible(showCloseButtonOnLastPage && IsLastPage);
		}


		private void OnAssetLoaded(AsyncOperationHandle<TutorialTakeoverAsset> assetHandle)
		{
			// A failed load leaves the panel empty and shows nothing.
			if (assetHandle.Status == AsyncOperationStatus.Succeeded)
			{
				InstantiateAllPages();
				UpdateViewForCurrentPage();
			}
		}

		private void NextButton_OnSelected(NavigableButton button, bool isSelected)
		{
			if (isSelected)
			{
				GoToNextPage();
				button.Select(false);
			}
		}

		private void PreviousButton_OnSelected(NavigableButton button, bool isSelected)
		{
			if (isSelected)
			{
				GoToPreviousPage();
				button.Select(false);
			}
		}

		private void CloseButton_OnSelected(NavigableButton button, bool isSelected)
		{
			if (isSelected)
			{
				OnCloseButtonSelected();
				button.Select(false);
			}
		}
	}
}
