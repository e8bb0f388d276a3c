/*
 * Fills in one reward tile of a dialog: a tooltip, a background chosen by reward type, a logo
 * sprite and a small count box. The RewardHolder overload unpacks a stored reward description into
 * the full setter, so rewards can be collected first and displayed later.
 */
using UnityEngine;

public class DialogRewardBox : MonoBehaviour
{
    public UI2DSprite Background;
    public UI2DSprite Logo;
	
	public GameObject LittleBox;
    public UI2DSprite Smile;
	public UILabel Text;
    public Sprite SmileUp;
    public Sprite SmileDown;
	
	public Sprite BackPositive;
	public Sprite BackNegative;
    public Sprite BackUnlock;
    public Sprite BackQuest;

    public void SetItUp(RewardHolder holder)
    {
        SetItUp(holder.Type, holder.Tooltip, holder.Icon, holder.count);
    }

	public void SetItUp(DialogRewardType type, string tooltip, Sprite LogoTexture = null, int RewardCount = 0)
    {
        // Requires a ShowTooltip component on the same GameObject.
        GetComponent<ShowTooltip>().Tooltip = tooltip;
        
        switch (type)
        {
            case DialogRewardType.Positive:
                Background.sprite2D = BackPositive;
                break;
            case DialogRewardType.Negative:
                Background.sprite2D = BackNegative;
                break;
            case DialogRewardType.Unlock:
                Background.sprite2D = BackUnlock;
                break;
            case DialogRewardType.Quest:
                Background.sprite2D = BackQuest;
                break;
            // A value outside the four named types leaves the previous background sprite in place.
            default:
                break;
        }

        Logo.sprite2D = LogoTexture;
		// A count of zero hides the small box, leaving only background and logo.
		if (RewardCount == 0)
		{
			LittleBox.SetActive(false);
		}else
		{
			LittleBox.SetActive(true);
			if (RewardCount > 0)
	    	{
	            Text.enabled = true;
	            Smile.enabled = false;
	            Text.text = RewardCount.ToString();

	        }
	        else if (RewardCount < 0)
	        {
	            Text.enabled = false;
	            Smile.enabled = true;
	            
				// Negative counts show a smile instead of a number: -1 picks SmileUp, and -2 or
				// lower picks SmileDown.
				Smile.sprite2D = (RewardCount == -1) ? SmileUp : SmileDown;
	                
	        }
		}
    }

    /// <summary>
    /// Plain data for one reward; MyPriority and SFXType are stored here but are not read by
    /// SetItUp.
    /// </summary>
    public class RewardHolder
    {
        public string Tooltip;
        public Sprite Icon;
        public int count;
        public DialogRewardType Type;
        public int MyPriority;
        public string SFXType;

        public RewardHolder(DialogRewardType type, string tooltip, Sprite LogoTexture = null, int RewardCount = 0, int Priority = 0, string SoundType = null)
        {
            this.Tooltip = tooltip;
            this.Icon = LogoTexture;
            this.Type = type;
            this.count = RewardCount;
            this.MyPriority = Priority;
            this.SFXType = SoundType;
        }
    }

    public enum DialogRewardType
    {
        Positive,
        Negative,
        Unlock,
        Quest
    }
}
