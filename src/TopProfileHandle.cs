/*
 * Drives the top-of-screen profile panel for one character. SetUpForCharacter fills in the name,
 * health and portrait art, picks enemy or companion frames, and subscribes to the character's
 * health changes, turn movement starts and the sheet's hover events. The frame slides open while
 * the sheet is hovered or while it is that character's turn, and closes otherwise. OnDestroy
 * removes the health and movement handlers.
 */
using UnityEngine;

public class TopProfileHandle : FullInspector.BaseBehavior {

    /// <summary>
    /// Local y targets for the frame's slide in its closed and open states.
    /// </summary>
    private const float ClosedFrameY = -2;
    private const float OpenFrameY = -60.0f;

    private Vector3 ShakeRotation = new Vector3(0, 0, 10);
    public UILabel NameLabel;
    public UILabel HealthLabel;

    public UI2DSprite ProfileFrame;
    public UI2DSprite ProfileImage;

    public UnityEngine.Sprite OpponentFrame;
    public UnityEngine.Sprite CompanionFrame;

    public SheetController SheetControl;

    public UISlider HealthSlider;

    public UI2DSprite PortraitBackGround;

    public UITexture PortraitTexture;
    public UI2DSprite WingL, WingR;
    public UnityEngine.Sprite WingSilverSprite;

    public CharMainHandle charInside;

    bool ishovering;
    /// <summary>
    /// A null character leaves the panel untouched and subscribes nothing.
    /// </summary>
    public void SetUpForCharacter(CharMainHandle chr)
    {
        if (chr == null)
        {
            return;
        }
        charInside = chr;
        // The camel-case name is split and uppercased; a culture-aware ToUpper can produce dotless
        // or dotted capital I, which are turned into plain I.
        NameLabel.text = charInside.name.SplitCamelCase().ToUpper().Replace('ı','I').Replace('İ','I');
        HealthLabel.text = chr.CurrentHealth.ToString();
        charInside.HealthChanged += UpdateHealth;
        // Enemies get the opponent frame and a mirrored portrait; non-hero allies get the
        // companion frame and silver wings; heroes keep the defaults.
        if (charInside.SaveData.CharSide == CharacterSide.Enemy)
        {

            ProfileFrame.sprite2D = OpponentFrame;
            ProfileImage.flip = UIBasicSprite.Flip.Horizontally;
        }
        else if (!PartyManager.IsItHero(chr)) {

            ProfileFrame.sprite2D = CompanionFrame;
            WingL.sprite2D = WingSilverSprite;
            WingR.sprite2D = WingSilverSprite;
        }

        if (chr.Stats.TopGUIPortrait != null)
        {

            PortraitBackGround.sprite2D = chr.Stats.TopGUIPortrait;
        }
        if (chr.SaveData.CharSide == CharacterSide.Enemy)
        {
            PortraitBackGround.flip = UIBasicSprite.Flip.Horizontally;
        }
        // The wings are set to full white only when the character has an entry in HasProtection.
        if (PartyManager.Instance.HasProtection.ContainsKey(chr))
        {

            WingL.color = Color.white;
            WingR.color = Color.white;
        }
        chr.ProfileHandle = this;
        TurnManager.MovementStart += HandleMovementStart;
        GetAPicture();
        // Health is applied once here, so the slider and tint are correct before any change event
        // arrives.
        UpdateHealth(charInside.CurrentHealth);


        SheetControl.SetCharacter(chr);
        SheetControl.HoverStart += handleHoverStart;
        SheetControl.HoverEnd += handleHoverEnd;

    }

    void GetAPicture() {

        PortraitTexture.mainTexture = charInside.GetFacebookPicture();

    }

    void HandleMovementStart()
    {
       
        // Opens the frame only for the character whose turn is moving; the others close unless
        // hovered.
        OpenFull(TurnManager.CurrentPlayer == charInside);
    }

    void OnDestroy()
    {
        if (charInside!=null){
            charInside.HealthChanged -= UpdateHealth;
            
            TurnManager.MovementStart -= HandleMovementStart;
        }

    }

    /// <summary>
    /// The slider shows health over max health, so 15 of 60 gives 0.25. Exactly 0 tints the
    /// portrait dark grey, and any other value restores white. Each call also shakes the frame.
    /// </summary>
    void UpdateHealth(float health)
    {
        HealthLabel.text = health.ToString();
        iTween.ShakeRotation(ProfileFrame.gameObject, ShakeRotation, .5f);
        HealthSlider.value = health/charInside.MaxHealth;

        if (health == 0) {

            PortraitTexture.color=new Color(.12109375f, .12109375f, .12109375f);
        }
        else
        {

            PortraitTexture.color = Color.white;
        }
    }
    public void ShowWings(bool show) {
        if (show)
        {
            WingL.ToColor(Color.white, 1, 0);
            WingR.ToColor(Color.white, 1, 0);
        }
        else
        {
            WingL.ToColor(new Color(1, 1, 1, 0), 1, 0);
            WingR.ToColor(new Color(1, 1, 1, 0), 1, 0);
        }
    
    }

    void handleHoverStart()
    {
        ishovering = true;
        
        OpenFull(true);
    }
    void handleHoverEnd()
    {
        ishovering = false;
        OpenFull(false);
    }

    /// <summary>
    /// Opening always slides the frame to OpenFrameY. Closing is ignored while hovered or while
    /// this character is TurnManager.CurrentPlayer, so ending a hover during its own turn leaves
    /// the frame open.
    /// </summary>
    public void OpenFull(bool open)
    {

        if (open)
        {
            iTween.MoveTo(ProfileFrame.gameObject, iTween.Hash("y", OpenFrameY, "islocal", true, "time", 0.7f));
        }
        else if (!ishovering && TurnManager.CurrentPlayer != charInside)
        {
            iTween.MoveTo(ProfileFrame.gameObject, iTween.Hash("y", ClosedFrameY, "islocal", true, "time", 0.7f));
        }
    }

    
}
