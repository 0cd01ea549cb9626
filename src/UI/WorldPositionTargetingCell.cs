/*
 * Marks one world position with up to seven reticle child objects, each shown or hidden through
 * its own property. Init caches the transform and hides every reticle on first use.
 * ClearAllReticles, SetVisible and SetWorldPosition run Init, but the reticle properties do not.
 * So a reticle shown before any of those calls is hidden again by the first one.
 */
using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class WorldPositionTargetingCell : GameMonoBehaviour, IPooledObject
	{
		[SerializeField] 
		private GameObject activeReticle;
		
		[SerializeField] 
		private GameObject highlightedReticle;
		
		[SerializeField] 
		private GameObject targetedByEnemyReticle;
		
		[SerializeField] 
		private GameObject targetedByAllyReticle;
		
		[SerializeField] 
		private GameObject potentialTargetReticle;
		
		[SerializeField] 
		private GameObject allyTargetConfirmedReticle;
		
		[SerializeField] 
		private GameObject enemyTargetConfirmedReticle;
		
		private bool isInitialized;
		private Transform cachedTransform;

		
		private void Init()
		{
			if (isInitialized)
			{
				return;
			}
			
			cachedTransform = GetComponent<Transform>();
			
			ActiveReticleVisible = false;
			HighlightedReticleVisible = false;
			TargetedByEnemyReticleVisible = false;
			TargetedByAllyReticleVisible = false;
			PotentialTargetReticleVisible = false;
			AllyTargetConfirmedReticleVisible = false;
			EnemyTargetConfirmedReticleVisible = false;
			
			isInitialized = true;
		}


		
		/// <summary>
		/// Each property reads activeSelf, so it reports the reticle's own flag even while the
		/// whole cell is inactive.
		/// </summary>
		public bool ActiveReticleVisible
		{ 
			get { return activeReticle.activeSelf; }
			set { activeReticle.SetActive(value); }
		}
		
		public bool HighlightedReticleVisible
		{
			get { return highlightedReticle.activeSelf; }
			set { highlightedReticle.SetActive(value); }
		}

		public bool TargetedByEnemyReticleVisible
		{
			get { return targetedByEnemyReticle.gameObject.activeSelf; }
			set { targetedByEnemyReticle.gameObject.SetActive(value); }
		}
		
		public bool TargetedByAllyReticleVisible
		{
			get { return targetedByAllyReticle.gameObject.activeSelf; }
			set { targetedByAllyReticle.gameObject.SetActive(value); }
		}

		public bool PotentialTargetReticleVisible
		{
			get { return potentialTargetReticle.gameObject.activeSelf; }
			set { potentialTargetReticle.gameObject.SetActive(value); }
		}

		public bool AllyTargetConfirmedReticleVisible
		{
			get { return allyTargetConfirmedReticle.gameObject.activeSelf; }
			set { allyTargetConfirmedReticle.gameObject.SetActive(value); }
		}

		public bool EnemyTargetConfirmedReticleVisible
		{
			get { return enemyTargetConfirmedReticle.gameObject.activeSelf; }
			set { enemyTargetConfirmedReticle.gameObject.SetActive(value); }
		}

		public void ClearAllReticles()
		{
			Init();
			
			ActiveReticleVisible = false;
			HighlightedReticleVisible = false;
			TargetedByEnemyReticleVisible = false;
			TargetedByAllyReticleVisible = false;
			PotentialTargetReticleVisible = false;
			AllyTargetConfirmedReticleVisible = false;
			EnemyTargetConfirmedReticleVisible = false;
		}
		
		/// <summary>
		/// Hiding also clears every reticle, so the next time the cell is shown, for example when
		/// it is reused from a pool, it starts with none lit.
		/// </summary>
		public void SetVisible(bool doShow)
		{
			Init();
			
			// Deactivating the cell first is fine, because its children can still be toggled while
			// their parent is inactive.
			gameObject.SetActive(doShow);

			if (!doShow)
			{
				ClearAllReticles();
			}
		}
		
		public void SetWorldPosition(Vector3 position)
		{
			Init();
			
			// Sets the world-space position, not the local one, so the parent's transform does not
			// shift it.
			cachedTransform.position = position;
		}
	}
}
