/*
 * Switches the combo power screen effects on at once and off gracefully: turning off fades out the
 * post process weight and stops the particle emitters. The object is deactivated only after the
 * fade has stopped and every particle has died.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Peltetix.SRRW.Engine;
using DG.Tweening;
using TMPro;

namespace Peltetix.SRRW.UI
{
	public class CombatComboPowerScreenEffects : GameMonoBehaviour {
		[Header("Combo Power Screen Effects")]
		[SerializeField] private PostProcessWeightAnimator ppWeightAnimator = null;
		[SerializeField] private List<ParticleSystem> particleSystems = null;

		public void Toggle(bool doEnable)
		{
			// Cancels a pending deactivation so a quick re-enable is not undone.
			StopAllCoroutines();

			if (doEnable == true)
			{
				this.gameObject.SetActive(true);
			}
			else
			{
				if (this.isActiveAndEnabled == false)
					return;

				ppWeightAnimator.FadeOutAndStop();
				foreach (ParticleSystem ps in particleSystems)
				{
					ps.Stop();
				}

				StartCoroutine(DoDeactivate());
			}
		}
		private IEnumerator DoDeactivate()
		{
			while (ppWeightAnimator.IsStopped == false)
				yield return null;
			
			foreach (ParticleSystem ps in particleSystems)
			{
				while (ps.IsAlive(true))
					yield return null;
			}

			this.gameObject.SetActive(false);
		}
	}
}
