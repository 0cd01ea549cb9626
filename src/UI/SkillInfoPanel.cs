/*
 * Fills a simple panel with a skill's name and description. UpdateView hides the panel for a null
 * skill and otherwise shows and fills it. UpdatePosition moves the root rect onto a target
 * transform.
 */
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class SkillInfoPanel : MonoBehaviour
    {
        [SerializeField] private RectTransform root;
        [SerializeField] private TextMeshProUGUI skillName;
        [SerializeField] private TextMeshProUGUI skillDescription;

        private Skill skill;

        /// <summary>
        /// The skill is stored before the null check, so a later refresh sees the cleared value.
        /// </summary>
        public void UpdateView(Skill skill)
        {
            this.skill = skill;

            if (skill == null)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);

            UpdateName();
            UpdateDescription();
        }

        public void UpdatePosition(RectTransform target)
        {
            root.MatchPosition(target);
        }
        
        /// <summary>
        /// Does nothing if the label is not assigned, leaving the panel usable without it.
        /// </summary>
        private void UpdateName()
        {
            if (skill == null || skillName == null)
                return;

            skillName.text = skill.Name;
        }

        private void UpdateDescription()
        {
            if (skill == null || skillDescription == null)
                return;

            skillDescription.text = skill.Description;
        }
    }
}
