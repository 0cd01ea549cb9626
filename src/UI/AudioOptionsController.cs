/*
 * Exposes the audio options panel's serialized widgets (a restore-defaults button, master, music
 * and effects slider bars, and a button group) as read-only properties for other code to wire up
 * and read. Showing and hiding the panel comes from AnimatingPanel.
 */
using UnityEngine;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
    public class AudioOptionsController : AnimatingPanel
    {
        [Header("Audio Options")]
        [SerializeField]
        private NavigableButton restoreDefaultsButton;
        [SerializeField]
        private NavigableSliderBar masterAudioSliderBar;
        [SerializeField]
        private NavigableSliderBar musicAudioSliderBar;
        [SerializeField]
        private NavigableSliderBar sfxAudioSliderBar;
        [SerializeField]
        private NavigableButtonGroup buttonGroup;

        public NavigableButton RestoreDefaultsButton => restoreDefaultsButton;
        public NavigableSliderBar MasterAudioSliderBar => masterAudioSliderBar;
        public NavigableSliderBar MusicAudioSliderBar => musicAudioSliderBar;
        public NavigableSliderBar SfxAudioSliderBar => sfxAudioSliderBar;
        public NavigableButtonGroup ButtonGroup => buttonGroup;
    }
}
