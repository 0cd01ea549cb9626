using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Moves each visible character by three animation curves, each character sampled later than
    /// the one before, so the motion travels across the text.
    /// </summary>
    public class TextMeshAnimator : MonoBehaviour
    {
        // Fields - Serialized
        #region Fields - Serialized
        [SerializeField] private TMPro.TextMeshProUGUI text;
        [SerializeField] private float characterSpacing = 0.1f;
        [SerializeField] private AnimationCurve xAxisAnimationCurve;
        [SerializeField] private AnimationCurve yAxisAnimationCurve;
        [SerializeField] private AnimationCurve zAxisAnimationCurve;
        #endregion

        // Fields
        #region Fields
        private TMPro.TMP_TextInfo textInfo;
        private float currentTime;
        private Vector3[] vertices;
        private bool isPaused;
        #endregion

        // MonoBehaviour
        #region MonoBehaviour
        private void OnEnable()
        {
            this.RestartAnimation();
        }
        private void Update()
        {
            // do not animate if we are missing information
            if (this.text == null || this.isPaused) { return; }
            // get that text info
            if (this.textInfo == null)
            {
                this.textInfo = this.text.textInfo;
                this.text.havePropertiesChanged = true; // force bit recalculations of bits and pieces
            }
            // force a mesh update
            this.text.ForceMeshUpdate();
            // get the character counters etc
            int characterCount = this.textInfo.characterCount;
            if (characterCount == 0) { return; }
            // iterate through the characters
            int visibleCharacterCounter = 0;
            for(int i = 0; i < characterCount; i++)
            {
                // only iterate and apply to those that are visible
                if (this.textInfo.characterInfo[i].isVisible)
                {
                    // set counter
                    visibleCharacterCounter += 1;
                    // get vertex index, material index, then vertices
                    int vertexIndex = this.textInfo.characterInfo[i].vertexIndex;
                    int materialIndex = this.textInfo.characterInfo[i].materialReferenceIndex;
                    // Each material has its own mesh, so the vertex array is looked up per
                    // character.
                    this.vertices = this.textInfo.meshInfo[materialIndex].vertices;
                    // calculate how to change text mesh properties per character index
                    float x = this.xAxisAnimationCurve.Evaluate(this.currentTime - ((this.characterSpacing * (visibleCharacterCounter- 1))));
                    float y = this.yAxisAnimationCurve.Evaluate(this.currentTime - ((this.characterSpacing * (visibleCharacterCounter - 1))));
                    float z = this.zAxisAnimationCurve.Evaluate(this.currentTime - ((this.characterSpacing * (visibleCharacterCounter - 1))));
                    Vector3 amount = new Vector3(x, y, z);
                    // All four corners of the character's quad move by the same amount, so the
                    // glyph shifts without stretching.
                    this.vertices[vertexIndex + 0] += amount;
                    this.vertices[vertexIndex + 1] += amount;
                    this.vertices[vertexIndex + 2] += amount;
                    this.vertices[vertexIndex + 3] += amount;                    
                }
            }
            // update the vertex data and increment timer value
            this.text.UpdateVertexData();
            // Time keeps growing until RestartAnimation sets it back to zero. Past the last key,
            // each curve's wrap mode decides the value.
            this.currentTime += Time.deltaTime;
        }
        #endregion

        // RestartAnimation
        #region RestartAnimation
        public void RestartAnimation() 
        {
            this.currentTime = 0.0f;
        }
        #endregion

        // PauseAnimation
        #region PauseAnimation
        public void PauseAnimation()
        {
            this.isPaused = true;
        }
        #endregion

        // ResumeAnimation
        #region ResumeAnimation
        public void ResumeAnimation()
        {
            this.isPaused = false;
        }
        #endregion
    }
}
