using System.Collections; // for Coroutines
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Graphics;
using TMPro;

#if UNITY_EDITOR
using System.IO;
using UnityEditor;
#endif

namespace Peltetix.SRRW.UI {
	/// <summary>
	/// Component the allows LevelTester to choose a level.
	/// </summary>
	public class LevelTesterLevelSelector : AnimatingPanel {
		#region Inspector Variables
		[Header("Level Selector")]
		[SerializeField]
		private List<string> levelIDs = new List<string>();
		// NavigableButton prefab
		[SerializeField] private ObjectPool buttonPool = null;
		// Controller of the buttons
		[SerializeField] private NavigableButtonGroup buttonGroup = null;
		// Used to determine how to load the level
		[SerializeField] private LevelTester.LevelType type = default;

		[Header("Editor Functions")]
		[SerializeField] private string removePathPrefix = null;
		[SerializeField] private string removePathSuffix = null;
		[SerializeField] private List<ScriptableObject> assets = null;
		[SerializeField]
		[InspectorButton("CopyAssetIDs")]
		private bool copyAssetIDs = false;
		#endregion
		
		// The level tester that loads the chosen level
		private LevelTester controller;
		
		#region Properties
		// Controller of the buttons
		public NavigableButtonGroup ButtonGroup {
			get {
				return buttonGroup;
			}
		}
		#endregion
		#region Methods

		/// <summary>
		/// Called when initialized.
		/// </summary>
		protected override void Init() {
			foreach (string id in levelIDs) {
				NavigableButton button = buttonPool.Obtain<NavigableButton>();
				button.gameObject.name = id;
				button.SetText(id);
			}
			
			buttonGroup.RefreshButtonList();
			buttonGroup.OnFirstSelectedButtonChanged += ButtonGroup_OnFirstSelectedButtonChanged;
			
			base.Init();
		}

		/// <summary>
		/// Sets the LevelTester controller.
		/// </summary>
		/// <param name="controller">Controller.</param>
		public void SetController(LevelTester controller) {
			
			if (!isInitialized) {
				Init();
			}
			
			this.controller = controller;
		}
		
		/// <summary>
		/// Sets the input listener.
		/// </summary>
		/// <param name="inputListener">Input listener.</param>
		public void SetInputListener(GameInputListener inputListener) {

			if (!isInitialized) {
				Init();
			}
			
			buttonGroup.SetInputListener(inputListener);
		}
		
		/// <summary>
		/// Called when the first selected button changes in the group.
		/// </summary>
		private void ButtonGroup_OnFirstSelectedButtonChanged(NavigableButtonGroup group,
			NavigableButton oldSelection, NavigableButton currentSelection) {
			if (currentSelection != null && controller != null) {
				controller.ChangeLevel(currentSelection.ButtonText, type);
			}
		}
		
		/// <summary>
		/// Copies all asset paths to clipboard for data entry.
		/// </summary>
		private void CopyAssetIDs() {
#if UNITY_EDITOR
			string ids = "";
			string id;
			string path;
			foreach (var asset in assets) {
				path = AssetDatabase.GetAssetPath(asset);
				id = Tools.RemovePrefixAndSuffix(path, removePathPrefix, removePathSuffix);
				id = Path.ChangeExtension(id, null);
				ids += string.Format("\"{0}\",\n", id);
			}
			TextEditor te = new TextEditor();
			te.text = ids;
			te.SelectAll();
			te.Copy();
#endif
		}
		#endregion
	}
}
