/*
 * Panel listing the on or off state of five post-processing effects, reading the flags of the
 * controller registered through SetController and writing the on or off text and colour to each
 * label.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


namespace Peltetix.SRRW.UI
{
	public class LevelTesterPostProcessView : AnimatingPanel
	{
	    #region Fields
	    
	    // REFERENCES
	    
	    LevelTesterPostProcessController controller;
	    
	    
	    // LINKED COMPONENTS
	    
	    [SerializeField] TextMeshProUGUI aoText;
	    [SerializeField] TextMeshProUGUI dofText;
	    [SerializeField] TextMeshProUGUI cgText;
	    [SerializeField] TextMeshProUGUI vgText;
	    [SerializeField] TextMeshProUGUI bloomText;
	    
	    
	    // VALUES
	    
	    [SerializeField] string onText = "On";
	    [SerializeField] string offText = "Off";
		
		[SerializeField] Color onColour;
		[SerializeField] Color offColour;
	    
	    #endregion
	    
	    #region Public
	    
	    public void SetController(LevelTesterPostProcessController controller)
	    {
			if(isInitialized == false) Init();

		    this.controller = controller;
	    }
	    
	    public void UpdateView()
	    {
		    if(isInitialized == false) Init();

		    // Until SetController has run there is nothing to read, so the labels keep their
		    // previous text.
		    if(controller == null) return;

		    FormatText(aoText, controller.IsAmbientOcclusionEnabled);
		    FormatText(dofText, controller.IsDepthOfFieldEnabled);
		    FormatText(cgText, controller.IsColourGradingEnabled);
		    FormatText(vgText, controller.IsVignetteEnabled);
		    FormatText(bloomText, controller.IsBloomEnabled);
	    }
	    
	    #endregion
	    
	    #region Private
	    
	    private void FormatText(TextMeshProUGUI text, bool isOn)
	    {
		    // An unassigned label is skipped, so an effect can be left off the panel.
		    if(text != null)
		    {
			    text.text = isOn ? onText : offText;
			    text.color = isOn ? onColour : offColour;
		    }
	    }
	    
	    #endregion

	}
}
