/*
 * Shows one resource gained mid-battle: its icon, the current amount and a "[+delta]" label.
 * Configure stores the amounts, and PlayAnimation later plays a short sequence: fade out the
 * delta, enlarge the number, switch it to the sum, hold, and shrink it back. OnDisable stops that
 * sequence and restores the faded alpha and the font size, so a cell switched off partway through
 * starts from its configured look the next time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using static Peltetix.SRRW.UI.ControllerSupport;
using Rewired;
using DG.Tweening;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
  public class CombatMidBattleRewardCell : AnimatingPanel
  {
    [Header("Mid Battle Reward Cell")]
    [SerializeField] private Image resourceImage = null;
    [SerializeField] private TextMeshProUGUI currentValue = null;
    [SerializeField] private TextMeshProUGUI deltaValue = null;

    private int currentAmount = 0;
    private int deltaAmount = 0;
    /// <summary>
    /// Captured in Init and restored in OnDisable, because the animation changes the size by +5 and
    /// then -5 and can be cut off between the two steps.
    /// </summary>
    private float startingFontSize = 0f;

    protected override void Init()
    {
      startingFontSize = currentValue.fontSize;

      base.Init();
    }

    private void OnDisable()
    {
      StopAllCoroutines();

      // Undoes the fade and the enlargement that an interrupted animation may leave behind.
      deltaValue.alpha = 1f;
      currentValue.fontSize = startingFontSize;
    }

    public void Configure(ResourceType resource, int currentAmount, int deltaAmount)
    {
      if (!isInitialized)
      {
        Init();
      }

      this.currentAmount = currentAmount;
      this.deltaAmount = deltaAmount;

      resourceImage.sprite = GameController.UIAtlasController.GetResourceSprite(resource.Icon);
      resourceImage.color = resource.Colour;
      currentValue.text = Tools.GetPooledStringFromInt(currentAmount);
      // The delta is shown with brackets and a plus sign, so 15 becomes "[+15]".
      deltaValue.text = string.Format("[+{0}]", deltaAmount);
    }

    public void PlayAnimation()
    {
      if (!isInitialized)
      {
        Init();
      }

      // StartCoroutine needs an active object. On an inactive cell nothing plays and the text
      // keeps the old amount.
      if (gameObject.activeInHierarchy)
      {
        StartCoroutine(DoPlayAnimation());
      }
    }

    private IEnumerator DoPlayAnimation()
    {
      deltaValue.DOFade(0f, 0.2f);
      // Example: a 30pt number grows to 35pt over 0.2 s. Then 100 + 15 is shown as 115, held for
      // 0.5 s, and shrunk by 5 back to 30pt. Both size changes are relative to the size at that
      // moment.
      yield return currentValue.DOFontSize(currentValue.fontSize + 5f, 0.2f).WaitForCompletion();
      currentValue.text = Tools.GetPooledStringFromInt(currentAmount + deltaAmount);
      yield return Tools.GetPooledWaitForSeconds(0.5f);
      yield return currentValue.DOFontSize(currentValue.fontSize - 5f, 0.2f).WaitForCompletion();
    }
  }
}
