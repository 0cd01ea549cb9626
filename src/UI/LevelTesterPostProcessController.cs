/*
 * Testing tool that gathers the post-process profiles of every PostProcessVolume and
 * CinemachinePostProcessing in the active scene, inactive objects included, and lets keys 1 to 5
 * toggle ambient occlusion, depth of field, colour grading, vignette and bloom across all of them.
 * ConfigureForCurrentLevel resets, collects the profiles, records which effects are present and
 * on, and shows the view. Cleanup clears the lists and flags and hides the view, and also runs on
 * destroy. Each toggle writes the enabled parameter of every collected instance, then asks the
 * view to redraw from the flags.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

using Cinemachine.PostFX;


namespace Peltetix.SRRW.UI
{
	public class LevelTesterPostProcessController : GameMonoBehaviour
	{
		#region Fields

		// PRIVATE
		
		[SerializeField] private LevelTesterPostProcessView view;
		
		
		// PROPERTIES

		public	bool IsEmpty					{ get;  private set; }
		/// <summary>
		/// True while at least one collected instance is on; false when none were collected.
		/// </summary>
		public	bool IsAmbientOcclusionEnabled	{ get;  private set; }
		public	bool IsDepthOfFieldEnabled		{ get;  private set; }
		public	bool IsColourGradingEnabled		{ get;  private set; }
		public	bool IsVignetteEnabled			{ get;  private set; }
		public	bool IsBloomEnabled				{ get;  private set; }
		
		
		// COLLECTIONS
		
		private List<PostProcessProfile> ppProfiles;
		/// <summary>
		/// Only settings that were active and enabled at configure time are stored, so an effect
		/// that was off when the level loaded cannot be toggled on here.
		/// </summary>
		private List<AmbientOcclusion> ppAO;
		private List<DepthOfField> ppDOF;
		private List<ColorGrading> ppCG;
		private List<Vignette> ppVg;
		private List<Bloom> ppBloom;

		private bool isInitialized;

		#endregion

		private void Init()
		{
			// Called from every public entry point; the guard makes the lists and the view link
			// get created just once.
			if(isInitialized) return;

			ppProfiles 	= new List<PostProcessProfile>();
			ppAO 			= new List<AmbientOcclusion>();
			ppDOF			= new List<DepthOfField>();
			ppCG			= new List<ColorGrading>();
			ppVg			= new List<Vignette>();
			ppBloom		= new List<Bloom>(); 

			view.SetController(this);
			view.SetVisible(false);

			isInitialized = true;
		}

		private void Update()
		{
		    // GetKeyDown fires once per press, and each key flips the current flag.
		    if(Input.GetKeyDown(KeyCode.Alpha1)) EnableAmbientOcclusion(!IsAmbientOcclusionEnabled);
		    if(Input.GetKeyDown(KeyCode.Alpha2)) EnableDepthOfField(!IsDepthOfFieldEnabled);
		    if(Input.GetKeyDown(KeyCode.Alpha3)) EnableColourGrading(!IsColourGradingEnabled);
		    if(Input.GetKeyDown(KeyCode.Alpha4)) EnableVignette(!IsVignetteEnabled);
		    if(Input.GetKeyDown(KeyCode.Alpha5)) EnableBloom(!IsBloomEnabled);
		}

		private void OnDestroy()
		{
			Cleanup();
		}

		
		
		// PUBLIC
		
		public void ConfigureForCurrentLevel()
		{
			Init();
			// Clearing first stops profiles from a previous level from lingering; it also hides
			// the view, which is shown again once collection is done.
			Cleanup();

			GetAllScenePostProcessVolumes();

			foreach(PostProcessProfile ppp in ppProfiles)
			{
				if(ppp.TryGetSettings<AmbientOcclusion>(out AmbientOcclusion ao) && ao.active && ao.enabled)
				{
					ppAO.Add(ao);
					IsAmbientOcclusionEnabled = true;
				}

				if(ppp.TryGetSettings<DepthOfField>(out DepthOfField dof) && dof.active && dof.enabled)
				{
					ppDOF.Add(dof);
					IsDepthOfFieldEnabled = true;
				}

				if(ppp.TryGetSettings<ColorGrading>(out ColorGrading cg) && cg.active && cg.enabled)
				{
					ppCG.Add(cg);
					IsColourGradingEnabled = true;
				}

				if(ppp.TryGetSettings<Vignette>(out Vignette vg) && vg.active && vg.enabled)
				{
					ppVg.Add(vg);
					IsVignetteEnabled = true;
				}

				if(ppp.TryGetSettings<Bloom>(out Bloom bloom) && bloom.active && bloom.enabled)
				{
					ppBloom.Add(bloom);
					IsBloomEnabled = true;
				}
			}

			view.SetVisible(true);
			view.UpdateView();
			
			IsEmpty = false;
		}

		public void Cleanup()
		{
			Init();

			ppAO.Clear();
			ppDOF.Clear();
			ppCG.Clear();
			ppVg.Clear();
			ppBloom.Clear();
			ppProfiles.Clear();

			IsAmbientOcclusionEnabled = false;
			IsDepthOfFieldEnabled = false;
			IsColourGradingEnabled = false;
			IsVignetteEnabled = false;
			IsBloomEnabled = false;

			view.SetVisible(false);

			IsEmpty = true;
		}

		public void EnableAmbientOcclusion(bool doEnable)
		{
			Init();

			foreach(AmbientOcclusion ao in ppAO) ao.enabled.value = doEnable;
			// The non-short-circuit & means the flag is true only when there is an instance and
			// enabling was asked for, so enabling with an empty list still shows Off.
			IsAmbientOcclusionEnabled = ppAO.Count > 0 & doEnable;
			
			view.UpdateView();
		}

		public void EnableDepthOfField(bool doEnable)
		{
			Init();

			foreach(DepthOfField dof in ppDOF) dof.enabled.value = doEnable;
			IsDepthOfFieldEnabled = ppDOF.Count > 0 & doEnable;
			
			view.UpdateView();
		}

		public void EnableColourGrading(bool doEnable)
		{
			Init();

			foreach(ColorGrading cg in ppCG) cg.enabled.value = doEnable;
			IsColourGradingEnabled = ppCG.Count > 0 & doEnable;

			view.UpdateView();
		}

		public void EnableVignette(bool doEnable)
		{
			Init();

			foreach(Vignette vg in ppVg) vg.enabled.value = doEnable;
			IsVignetteEnabled = ppVg.Count > 0 & doEnable;

			view.UpdateView();
		}

		public void EnableBloom(bool doEnable)
		{
			Init();

			foreach(Bloom bloom in ppBloom) bloom.enabled.value = doEnable;
			IsBloomEnabled = ppBloom.Count > 0 & doEnable;

			view.UpdateView();
		}

		
		
		// PRIVATE
		
		private void GetAllScenePostProcessVolumes()
		{
			List<GameObject> rootObjects = new List<GameObject>();
			UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects(rootObjects);
			
			for(int i = 0; i < rootObjects.Count; i++)
			{
				// Passing true includes components on inactive objects.
				PostProcessVolume[] ppvs = rootObjects[i].GetComponentsInChildren<PostProcessVolume>(true);
				// A profile shared by several volumes is added once per volume, so its settings
				// can be listed twice; writing the same value twice changes nothing further.
				foreach(PostProcessVolume ppv in ppvs) ppProfiles.Add(ppv.profile);
				
				CinemachinePostProcessing[] cpps = rootObjects[i].GetComponentsInChildren<CinemachinePostProcessing>(true);
				foreach(CinemachinePostProcessing cpp in cpps) ppProfiles.Add(cpp.Profile);
			}
		}
	}
}
