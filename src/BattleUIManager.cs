/*
 * Runs the battle HUD: slides the top bar and power bar in and out, keeps one pooled health bar
 * per character, and raises or lowers the move, misc and attack button groups for the current
 * phase. Clicks and hotkeys are routed by sender into AttackButton, which checks ButtonsActive,
 * the phase and cooldowns before asking the current character to use a power. ShowActionButtons
 * enables and lays out the buttons at each phase start; RemoveAttackButtons and ShowPhasePassed
 * disable them. Invoke timers matched to the iTween durations clear ButtonsMoving and deactivate
 * the object after CloseUI. It also spawns floating damage, heal and miss text.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using ZKWCryptoPlayerPrefs;

using AlmeZo.Plugins;

public class BattleUIManager : Singleton<BattleUIManager>
{
	/// <summary>
	/// World units added to a hit position's height before it is projected to the screen, so the
	/// text starts above the given point.
	/// </summary>
	private const float FlyingDamageYFix = 1.2f;

	/// <summary>
	/// Holds one health bar per character. The key check in CreateCharacterHealthBars stops
	/// duplicates, and CloseUI destroys every bar and empties the map; the capacity of 10 only
	/// presizes it.
	/// </summary>
	private Dictionary<CharMainHandle, HealthBarHandle> HealthBarDictionary =
		new Dictionary<CharMainHandle, HealthBarHandle>( 10 );

	/// <summary>
	/// Local y targets for the top bar tween: it rests at 0 when open and slides up to 100 when
	/// closed.
	/// </summary>
	private const float TopBarClose = 100f;
	private const float TopBarOpen = 0f;

	/// <summary>
	/// Local y targets for the power bar: 0 when open, and it slides down to -26 when closed.
	/// </summary>
	private const float PowersBarClose = -26f;
	private const float PowersBarOpen = 0f;

	/// <summary>
	/// A group row sits at local y 0 while its phase is active and drops to -29 otherwise.
	/// </summary>
	private const float GroupOpenY = 0, GroupCloseY = -29f;
	/// <summary>
	/// Per-button local y: 43 when raised (usable or hovered), 0 when lowered, and -13 when
	/// RemoveAttackButtons hides every group.
	/// </summary>
	private const float ButtonOpenY = 43, ButtonCloseY = 0, ButtonFullCLoseY = -13f;

	/// <summary>
	/// UI Root for the flying damage effect
	/// </summary>
	public Transform FlyingTextRoot;

	/// <summary>
	/// The prefab for the flying damage FX
	/// </summary>
	public Animator FlyingTextPref;

	/// <summary>
	/// GUI references
	/// </summary>
	public TopBarGUIHandle TopBar;

	/// <summary>
	/// Transform reference to the power buttons in the bottom of the screen
	/// </summary>
	public GameObject PowersBar;

	/// <summary>
	/// Bottom buttons groups movement positions
	/// </summary>
	public GameObject MoveGroup, MiscGroup, AttackGroup;

	/// <summary>
	/// Actual power buttons
	/// </summary>
	public UIButton[] MoveButtons, MiscButtons, AttackButtons;

	/// <summary>
	/// Options button
	/// </summary>
	public UIButton OptionsButton;

	/// <summary>
	/// Toggle to switch the HUD on and off
	/// </summary>
	public UIButton UIHideButton;

	/// <summary>
	/// Sprites for the different states.
	/// </summary>
	public Sprite UIHideOpenSprite, UIHideCloseSprite;

	/// <summary>
	/// Buttons to skip the remaining turn
	/// </summary>
	public UIButton[] SkipTurnButtons;

	/// <summary>
	/// References to the splashes
	/// </summary>
	public GameObject[] CritSplashSprites;

	/// <summary>
	/// All the poosible sprites for damage.
	/// </summary>
	public Sprite[] DamageFlySprites;

	/// <summary>
	/// Flipped by SwitchHUD, which shows or hides all health bars and swaps the hide button sprites
	/// to match.
	/// </summary>
	private bool HudOn = true;

	public HealthBarHandle HealthBarPref;
	public Transform HealthBarRoot;

	public Animator LockFX;
	/// <summary>
	/// Local y of the lock effect inside the group being locked.
	/// </summary>
	public float LockYPos = 2f;

	/// <summary>
	/// Time.time of the last accepted skip hotkey press, used for the 0.5 s debounce in Update.
	/// </summary>
	private float LastClickTime = 0f;

	/// <summary>
	/// Is the button group in the bottom active to press. 
	/// (So the player can't press the buttons before it shows the turn is yours)
	/// </summary>
	private bool ButtonsActive = false;

	/// <summary>
	/// Is the bottom button group moving around at the moment?
	/// </summary>
	private bool ButtonsMoving = false;

	#region Unity functions

	/// <summary>
	/// The pool must exist before ShowCustomText calls Spawn. Every listed button sends clicks to
	/// the same handler, and most send hovers to a second shared handler. These handlers find the
	/// sender by comparing GameObjects, so a button's position in its array decides which power it
	/// fires.
	/// </summary>
	private void Start( )
	{
		FlyingTextPref.CreatePool( );

		foreach ( var button in SkipTurnButtons )
		{
			UIEventListener.Get( button.gameObject ).onClick += ButtonClicked;
			UIEventListener.Get( button.gameObject ).onHover += HandleOnHover;
		}

		foreach ( var button in MoveButtons )
		{
			UIEventListener.Get( button.gameObject ).onClick += ButtonClicked;
			UIEventListener.Get( button.gameObject ).onHover += HandleOnHover;
		}

		foreach ( var button in MiscButtons )
		{
			UIEventListener.Get( button.gameObject ).onClick += ButtonClicked;
			UIEventListener.Get( button.gameObject ).onHover += HandleOnHover;
		}

		foreach ( var button in AttackButtons )
		{
			UIEventListener.Get( button.gameObject ).onClick += ButtonClicked;
			UIEventListener.Get( button.gameObject ).onHover += HandleOnHover;
		}

		UIEventListener.Get( OptionsButton.gameObject ).onClick += ButtonClicked;
		UIEventListener.Get( UIHideButton.gameObject ).onClick += ButtonClicked;
	}

	private void Update( )
	{
		// Hotkeys work only while the current character is not AI-controlled.
		if ( TurnManager.CurrentPlayer != null && !TurnManager.CurrentPlayer.hasAI )
		{
			//press power buttons
			if ( InputControl.GetButtonDown( Controls.buttons.Power1, false ) )
			{
				// Power keys pass the same index whatever the phase; AttackButton reads the phase
				// to decide which power list the index refers to.
				AttackButton( 0 );
			}
			else if ( InputControl.GetButtonDown( Controls.buttons.Power2, false ) )
			{
				AttackButton( 1 );
			}
			else if ( InputControl.GetButtonDown( Controls.buttons.Power3, false ) )
			{
				AttackButton( 2 );
			}
			else if ( InputControl.GetButtonDown( Controls.buttons.SkipPhase, false ) )
			{
				// Debounce example: after a press accepted at Time.time 10.0, further skip presses
				// do nothing until after 10.5.
				if ( Time.time > LastClickTime + 0.5f )
				{
					LastClickTime = Time.time;
					// Takes the same path as a click on the first skip button.
					ButtonClicked( SkipTurnButtons[0].gameObject );
				}
			}
		}
	}

	#endregion

	#region UI open close related functions

	public void OpenUI( )
	{
		// A close still sliding out must not hide the opened HUD.
		CancelInvoke( "EndClose" );
		gameObject.SetActive( true );
		iTween.MoveTo( TopBar.gameObject, iTween.Hash( "islocal", true, "y", TopBarOpen, "time", 1.5f ));
		iTween.MoveTo( PowersBar, iTween.Hash( "islocal", true, "y", PowersBarOpen, "time", 1.0f ));
		// Bars are added only for characters without one, so reopening does not duplicate them.
		CreateCharacterHealthBars( );
	}

	public void CreateCharacterHealthBars( )
	{
		for ( int i = 0; i < Singleton<TurnManager>.Instance.AllCharacters.Count; i++ )
		{
			if ( !HealthBarDictionary.ContainsKey( Singleton<TurnManager>.Instance.AllCharacters[i] ) )
			{
				// Spawned from a pool; parenting with worldPositionStays false keeps the prefab's
				// local layout under the root.
				HealthBarHandle hBar = HealthBarPref.Spawn( );
				hBar.transform.SetParent( HealthBarRoot, false );
				hBar.SetForCharacter( Singleton<TurnManager>.Instance.AllCharacters[i] );
				HealthBarDictionary.Add( Singleton<TurnManager>.Instance.AllCharacters[i], hBar );
			}
		}
	}

	public void CloseUI( )
	{
		// When the HUD is already closed, this return keeps EndClose from being rescheduled and
		// the close tweens from running again.
		if ( !gameObject.activeSelf ) return;

		TopBar.CloseAll( );

		// Runs before the slide-out so ButtonsActive and the button groups are reset while the
		// bars move. It needs a current player, because RemoveAttackButtons reads that player's
		// side.
		RemoveAttackButtons( );

		float time = 0.8f;

		iTween.MoveTo( TopBar.gameObject,
					   iTween.Hash( "islocal", true, "y", TopBarClose, "time", time ));
		iTween.MoveTo( PowersBar, iTween.Hash( "islocal", true, "y", PowersBarClose, "time", time ));

		// The delay matches the tween time, so the object is only deactivated after the bars
		// finish sliding.
		Invoke( "EndClose", time );

		foreach ( var healthBar in HealthBarDictionary )
		{
			// Unity's null check also catches bars that were already destroyed elsewhere.
			if ( healthBar.Value != null )
			{
				healthBar.Value.DestoyMe( );
			}
		}

		// Cleared so that the next OpenUI spawns fresh bars for the current roster.
		HealthBarDictionary.Clear( );
	}

	private void EndClose( )
	{
		gameObject.SetActive( false );
	}

	#endregion

	void OnDestroy( )
	{
		// Buttons may already be destroyed during teardown, so null entries are skipped before
		// unsubscribing.
		foreach ( UIButton button in SkipTurnButtons )
		{
			if ( button == null ) continue;
			UIEventListener.Get( button.gameObject ).onClick -= ButtonClicked;
			UIEventListener.Get( button.gameObject ).onHover -= HandleOnHover;
		}

		foreach ( UIButton button in MoveButtons )
		{
			if ( button == null ) continue;
			UIEventListener.Get( button.gameObject ).onClick -= ButtonClicked;
			UIEventListener.Get( button.gameObject ).onHover -= HandleOnHover;
		}

		foreach ( UIButton button in MiscButtons )
		{
			if ( button == null ) continue;
			UIEventListener.Get( button.gameObject ).onClick -= ButtonClicked;
			UIEventListener.Get( button.gameObject ).onHover -= HandleOnHover;
		}

		foreach ( UIButton button in AttackButtons )
		{
			if ( button == null ) continue;
			UIEventListener.Get( button.gameObject ).onClick -= ButtonClicked;
			UIEventListener.Get( button.gameObject ).onHover -= HandleOnHover;
		}
	}


	/// <summary>
	/// Each branch returns once it finds a match, so the first array holding the sender decides the
	/// action.
	/// </summary>
	private void ButtonClicked( GameObject go )
	{
		//skip phase buttons
		foreach ( var button in SkipTurnButtons )
		{
			if ( go == button.gameObject )
			{
				// Closing the buttons first sets ButtonsActive false, so later clicks and hotkeys
				// do nothing until the next ShowActionButtons.
				RemoveAttackButtons( );
				Singleton<TurnManager>.Instance.EndPhase( TurnManager.CurrentPlayer );
				// Drops any auto-skip that ShowPhasePassed queued, so one pass does not end two
				// phases.
				CancelInvoke( "SkipPassedPhase" );
				return;
			}
		}

		//move buttons
		for ( int i = 0; i < MoveButtons.Length; i++ )
		{
			if ( go == MoveButtons[i].gameObject )
			{
				if ( TurnManager.CurrentPhase == TurnManager.TurnPhases.Movement )
				{
					// Clicks on a group whose phase is not current are ignored, and the index
					// within the group is passed on unchanged.
					AttackButton( i );
				}
				return;
			}
		}

		for ( int i = 0; i < MiscButtons.Length; i++ )
		{
			if ( go == MiscButtons[i].gameObject )
			{
				if ( TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility )
				{
					AttackButton( i );
				}
				return;
			}
		}

		for ( int i = 0; i < AttackButtons.Length; i++ )
		{
			if ( go == AttackButtons[i].gameObject )
			{
				if ( TurnManager.CurrentPhase == TurnManager.TurnPhases.Attack )
				{
					AttackButton( i );
				}
				return;
			}
		}

		if ( go == OptionsButton.gameObject )
		{
			UIManager.Instance.Pause.SwitchPause( );
		}
		else if ( go == UIHideButton.gameObject )
		{
			HelpScreenHandle.Instance.ToogleHelp( );
		}

		return;
	}

	/// <summary>
	/// Switches the HUD graphics on and off.
	/// </summary>
	private void SwitchHUD( )
	{
		HudOn = !HudOn;

		foreach ( var healthBar in HealthBarDictionary )
		{
			healthBar.Value.ShowBar( HudOn );
		}

		UIHideButton.normalSprite2D = HudOn ? UIHideOpenSprite : UIHideCloseSprite;
		UIHideButton.hoverSprite2D = !HudOn ? UIHideOpenSprite : UIHideCloseSprite;
		UIHideButton.pressedSprite2D = !HudOn ? UIHideOpenSprite : UIHideCloseSprite;
	}

	private void HandleOnHover( GameObject go, bool state )
	{
		// Hovers do nothing on enemy turns, while buttons are sliding, or before the buttons are
		// activated, so hover tweens never compete with a group slide.
		if ( TurnManager.CurrentPlayer == null || TurnManager.CurrentPlayer.SaveData.CharSide == CharacterSide.Enemy ||
			ButtonsMoving || !ButtonsActive ) return;

		ParticleSystem PSystem = go.GetComponentInChildren<ParticleSystem>( );
		if ( PSystem != null )
		{
			// Emission follows the hover state: it is on while the pointer is over the button and
			// off when it leaves.
			PSystem.enableEmission = state;
		}

		foreach ( var button in SkipTurnButtons )
		{
			if ( go == button.gameObject )
			{
				if ( state )
				{
					// The current phase's enum name is formatted into the skip tooltip.
					MyToolTip.Show(
						Localization.Format( "Skip {0} Phase",
											 TurnManager.CurrentPhase.ToString( ) ),
								   false );
				}
				return;
			}
		}

		for ( int i = 0; i < MoveButtons.Length; i++ )
		{
			if ( go == MoveButtons[i].gameObject )
			{
				if ( state )
				{
					// Button 0 is the basic move, and button i > 0 shows MovePowers[i - 1]: button
					// 2 reads MovePowers[1], and buttons past the end of the list show no tooltip.
					if ( i == 0 )
					{
						MyToolTip.Show( "Moves the character", true );
					}
					else if ( TurnManager.CurrentPlayer.Stats.MovePowers.Length > i - 1 )
					{
						MyToolTip.Show( TurnManager.CurrentPlayer.Stats.MovePowers[i - 1].GetToolTip( ),
										true );
					}
				}
				// Outside its own phase a button rests lowered, so hovering raises it as a preview
				// and leaving lowers it again. In its own phase it stays where ShowActionButtons
				// put it.
				if ( TurnManager.CurrentPhase != TurnManager.TurnPhases.Movement )
				{
					OpenButton( MoveButtons[i], state );
				}
				return;
			}
		}

		for ( int i = 0; i < MiscButtons.Length; i++ )
		{
			if ( go == MiscButtons[i].gameObject )
			{
				if ( state )
				{
					// Misc and attack buttons map index i straight to power i, with no offset.
					MyToolTip.Show( TurnManager.CurrentPlayer.Stats.MiscPowers[i].GetToolTip( ),
									true );
				}
				if ( TurnManager.CurrentPhase != TurnManager.TurnPhases.Utility )
				{
					OpenButton( MiscButtons[i], state );
				}
				return;
			}
		}

		for ( int i = 0; i < AttackButtons.Length; i++ )
		{
			if ( go == AttackButtons[i].gameObject )
			{
				if ( state )
				{
					MyToolTip.Show( TurnManager.CurrentPlayer.Stats.AttackPowers[i].GetToolTip( ),
									true );
				}
				if ( TurnManager.CurrentPhase != TurnManager.TurnPhases.Attack )
				{
					OpenButton( AttackButtons[i], state );
				}
				return;
			}
		}
	}

	/// <summary>
	/// One of the attack buttons are pressed
	/// </summary>
	/// <param name="index"></param>
	public void AttackButton( int index )
	{
		// Nothing happens before ShowActionButtons enables the buttons, or after
		// RemoveAttackButtons or ShowPhasePassed disables them.
		if ( ButtonsActive )
		{

			if ( TurnManager.CurrentPhase == TurnManager.TurnPhases.Movement )
			{
				// Index 0 is the plain move and is never checked for cooldown.
				if ( index == 0 )
				{
					TurnManager.CurrentPlayer.DoPower( 0 );
				}
				else
				{
					//Make sure the power is ready to cast, if it has a ccoldown
					if ( TurnManager.CurrentPlayer.RemainingCoolDownOfPower(
						TurnManager.CurrentPhase, index - 1 ) == 0 )
					{
						// The cooldown is looked up at index - 1, but DoPower gets the raw index:
						// button 2 checks the cooldown of MovePowers[1] and then calls DoPower(2).
						TurnManager.CurrentPlayer.DoPower( index );
					}
				}
			}
			else
			{
				//Make sure the power is ready to cast, if it has a ccoldown
				if ( TurnManager.CurrentPlayer.RemainingCoolDownOfPower( TurnManager.CurrentPhase,
																		  index )
					 == 0 )
				{
					// In every phase other than Movement, the index maps straight to both the
					// power and its cooldown slot.
					TurnManager.CurrentPlayer.DoPower( index );
				}
			}
		}
	}

	#region flying damage functions

	private IEnumerator ShowCustomText( string Text, Vector3 Pos, Sprite sprite, float delay )
	{
		// Waits for the requested delay before spawning, so callers can stagger the text.
		yield return new WaitForSeconds( delay );

		// Projects the raised world point to the screen through the character camera, then back
		// into UI camera world space.
		Vector3 modifiedPos =
			CameraHandles.UICamera.ScreenToWorldPoint(
				CameraHandles.CharacterCamera.WorldToScreenPoint( Pos + Vector3.up * FlyingDamageYFix ));
		// Zeroing z keeps the text on the UI plane.
		modifiedPos.z = 0;
		Animator fly = FlyingTextPref.Spawn( );
		fly.transform.position = modifiedPos;
		UILabel flyLabel = fly.GetComponentInChildren<UILabel>( );
		flyLabel.text = Text;

		UI2DSprite flySprite = fly.GetComponentInChildren<UI2DSprite>( );
		flySprite.sprite2D = sprite;
		// Sized to the sprite's own rect. A null sprite, as with miss or custom text, leaves the
		// widget at its current size.
		if ( sprite != null )
		{
			flySprite.width = ( int )sprite.rect.width;
			flySprite.height = ( int )sprite.rect.height;
		}
		// worldPositionStays true keeps the projected position. Scale is reset afterwards because
		// reparenting can change it.
		fly.transform.SetParent( FlyingTextRoot, true );
		fly.transform.localScale = Vector3.one;
	}

	public void ShowDamage( Vector3 Pos, int damage, int CritState = 1, float delay = 0 )
	{
		// CritState picks DamageFlySprites[CritState - 1]: the default of 1 uses sprite 0, and 2
		// uses sprite 1.
		StartCoroutine( ShowCustomText( damage.ToString( ), Pos,
										 DamageFlySprites[CritState - 1], delay ));
	}

	public void ShowHeal( Vector3 Pos, int damage, float delay = 0 )
	{
		// Heals always use sprite 5.
		StartCoroutine( ShowCustomText( damage.ToString( ), Pos, DamageFlySprites[5], delay ));
	}

	public void ShowMiss( Vector3 Pos, float delay = 0 )
	{
		StartCoroutine( ShowCustomText( "Miss", Pos, null, delay ));
	}

	public void ShowCustomDamageText( Vector3 Pos, string text, float delay = 0 )
	{
		StartCoroutine( ShowCustomText( text, Pos, null, delay ));
	}

	public void ShowConditionDamage( Vector3 Pos, int damage, ConditionType ConditionToShow,
									  float delay = 0 )
	{
		// Conditions not listed keep sprite 0, the same one a default damage hit uses.
		int SptiteToUse = 0;
		//set the correct sprite
		switch ( ConditionToShow )
		{
			case ConditionType.Agony:
				SptiteToUse = 6;
				break;
			case ConditionType.Bleeding:
				SptiteToUse = 7;
				break;
			case ConditionType.BonePore:
				SptiteToUse = 8;
				break;
			case ConditionType.Burning:
				SptiteToUse = 9;
				break;
			case ConditionType.Poison:
				SptiteToUse = 10;
				break;
			case ConditionType.Tormented:
				SptiteToUse = 11;
				break;
			case ConditionType.Trauma:
				SptiteToUse = 12;
				break;
			case ConditionType.Retaliation:
				SptiteToUse = 13;
				break;
		}

		StartCoroutine( ShowCustomText( damage.ToString( ), Pos,
										 DamageFlySprites[SptiteToUse], delay ));
	}
	#endregion

	#region animated splash effects on the whole screen
	public void DoCritticalSplash( )
	{
		foreach ( GameObject obj in CritSplashSprites )
		{
			// This only activates the splash objects; nothing in this method turns them off again.
			obj.SetActive( true );
		}
	}

	#endregion

	#region end of battle handler functions
	public void ShowBattleEndGUI( bool win )
	{
		if ( win )
		{
			// A win hands control to EncounterManager.FinishBattle; a loss opens the game-end
			// screen with false.
			Singleton<EncounterManager>.Instance.FinishBattle( );
		}
		else
		{
			UIManager.Instance.ShowGameEnd( false );
		}
	}
	#endregion

	#region cat or mouse speciffic functions
	/// <summary>
	/// Skips to the next phase, as the player clicked a button.
	/// </summary>
	public void ShowPhasePassed( CharMainHandle chr )
	{
		ShowActionButtons( chr, false );
		// Must come after ShowActionButtons, which sets ButtonsActive true. With OpenButtons
		// false, the groups are laid out but no button is raised, and clicks stay blocked.
		ButtonsActive = false;
		// After 1 s the phase ends through the same path as a skip click, unless a manual skip
		// cancels it first.
		Invoke( "SkipPassedPhase", 1f );

		//Find which button set to deactivate
		Transform ButtonsToLook;
		// The lock effect goes on the group of the phase being passed; any phase other than
		// Movement or Utility uses the attack group.
		if ( TurnManager.CurrentPhase == TurnManager.TurnPhases.Movement )
		{
			ButtonsToLook = MoveGroup.transform;
		}
		else if ( TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility )
		{
			ButtonsToLook = MiscGroup.transform;
		}
		else
		{
			ButtonsToLook = AttackGroup.transform;
		}

		// A pooled effect, placed LockYPos above the group's origin in local space.
		Animator fx = LockFX.Spawn( );
		fx.transform.SetParent( ButtonsToLook, false );
		fx.transform.localPosition = new Vector3( 0, LockYPos, 0 );
	}

	private void SkipPassedPhase( )
	{
		ButtonClicked( SkipTurnButtons[0].gameObject );
	}

	/// <summary>
	/// Show the buttons linked to the character,
	/// Called on phase switch from the turn manager
	/// </summary>
	/// <param name="chr"></param>
	public void ShowActionButtons( CharMainHandle chr, bool OpenButtons = true )
	{
		SoundManager.PlayPhaseChangeFX( );

		// Enables clicks and hotkeys for this character's powers.
		ButtonsActive = true;

		//movement buttons
		OpenGroup( MoveGroup, TurnManager.CurrentPhase == TurnManager.TurnPhases.Movement );

		//miscButtons
		OpenGroup( MiscGroup, TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility );

		//attackbuttons
		OpenGroup( AttackGroup, TurnManager.CurrentPhase == TurnManager.TurnPhases.Attack );

		//hide all buttons
		OpenButtonGroup( MoveButtons, false );
		OpenButtonGroup( MiscButtons, false );
		OpenButtonGroup( AttackButtons, false );

		// Every button was just lowered. Only the move button and the buttons backed by a power
		// are raised again, and only for the current phase.
		if ( TurnManager.CurrentPhase == TurnManager.TurnPhases.Movement && OpenButtons )
		{
			OpenButton( MoveButtons[0], true );
		}

		//get the powers set on the character
		for ( int i = 0; i < chr.Stats.MovePowers.Length; i++ )
		{
			//make sure the buttons are visible
			if ( TurnManager.CurrentPhase == TurnManager.TurnPhases.Movement && OpenButtons )
			{
				// MovePowers[i] sits on MoveButtons[i + 1] because slot 0 is the basic move, so
				// MoveButtons needs one more entry than MovePowers.
				OpenButton( MoveButtons[i+1], true );
			}

			//hide the cooldown graphic if the attack has ready
			if ( chr.RemainingCoolDownOfPower( TurnManager.TurnPhases.Movement, i ) == 0 )
			{
				// Each button needs a child named CoolDown with a UILabel. It is hidden when the
				// power is ready; otherwise it shows the remaining cooldown number.
				MoveButtons[i+1].transform.FindChild( "CoolDown" ).gameObject.SetActive( false );
			}
			else
			{
				Transform cooldown = MoveButtons[i+1].transform.FindChild( "CoolDown" );
				cooldown.gameObject.SetActive( true );
				cooldown.GetComponentInChildren<UILabel>( ).text =
					chr.RemainingCoolDownOfPower( TurnManager.TurnPhases.Movement, i ).ToString( );
			}

			//Set the icon of the ability
			Sprite PwSprite = chr.Stats.MovePowers[i].PowerIcon;
			// Powers without their own icon fall back to the shared default icon.
			if ( PwSprite == null ) PwSprite = CharacterManager.Instance.DefaultPowerIcon;
			// The icon is expected on the button's second child.
			MoveButtons[i+1].transform.GetChild( 1 ).GetComponent<UI2DSprite>( ).sprite2D = PwSprite;
		}

		// index 3 is a permanent misc button
		for ( int i = 0; i < chr.Stats.MiscPowers.Length && i < 3; i++ )
		{
			if ( TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility && OpenButtons )
			{
				OpenButton( MiscButtons[i], true );
			}

			//hide the cooldown graphic if the attack has ready
			if ( chr.RemainingCoolDownOfPower( TurnManager.TurnPhases.Utility, i ) == 0 )
			{
				MiscButtons[i].transform.FindChild( "CoolDown" ).gameObject.SetActive( false );
			}
			else
			{
				Transform cooldown = MiscButtons[i].transform.FindChild( "CoolDown" );
				cooldown.gameObject.SetActive( true );
				cooldown.GetComponentInChildren<UILabel>( ).text =
					chr.RemainingCoolDownOfPower( TurnManager.TurnPhases.Utility, i ).ToString( );
			}

			//Set the icon of the ability
			Sprite PwSprite = chr.Stats.MiscPowers[i].PowerIcon;
			if ( PwSprite == null ) PwSprite = CharacterManager.Instance.DefaultPowerIcon;
			MiscButtons[i].transform.GetChild( 1 ).GetComponent<UI2DSprite>( ).sprite2D = PwSprite;
		}

		// Attack powers map one-to-one onto AttackButtons, with no offset.
		for ( int i = 0; i < chr.Stats.AttackPowers.Length; i++ )
		{
			//make sure the buttons are visible
			if ( TurnManager.CurrentPhase == TurnManager.TurnPhases.Attack && OpenButtons )
			{
				OpenButton( AttackButtons[i], true );
			}

			//hide the cooldown graphic if the attack has ready
			if ( chr.RemainingCoolDownOfPower( TurnManager.TurnPhases.Attack, i ) == 0 )
			{
				AttackButtons[i].transform.FindChild( "CoolDown" ).gameObject.SetActive( false );
			}
			else
			{
				Transform cooldown = AttackButtons[i].transform.FindChild( "CoolDown" );
				cooldown.gameObject.SetActive( true );
				cooldown.GetComponentInChildren<UILabel>( ).text =
					chr.RemainingCoolDownOfPower( TurnManager.TurnPhases.Attack, i ).ToString( );
			}

			//Set the icon of the ability
			Sprite PwSprite = chr.Stats.AttackPowers[i].PowerIcon;
			if ( PwSprite == null ) PwSprite = CharacterManager.Instance.DefaultPowerIcon;
			AttackButtons[i].transform.GetChild( 1 ).GetComponent<UI2DSprite>( ).sprite2D = PwSprite;
		}
	}

	/// <summary>
	/// Removes the attack buttons and resets the attack button cooldown graphics.
	/// </summary>
	public void RemoveAttackButtons( )
	{
		// Only player-side turns play the sound. This line also needs a current player to exist.
		if ( TurnManager.CurrentPlayer.SaveData.CharSide == CharacterSide.Player )
		{
			SoundManager.PlayPhaseChangeFX( );
		}

		ButtonsActive = false;

		//We should have close buttons, and the attack choosing done
		OpenGroup( MoveGroup, false );
		OpenGroup( MiscGroup, false );
		OpenGroup( AttackGroup, false );

		//close buttons for not active turns
		CloseButtonGroupForOtherTurn( MoveButtons );
		// Since all three groups close here, the buttons drop to the fully hidden -13 rather than
		// the resting height of 0.
		CloseButtonGroupForOtherTurn( MiscButtons );
		CloseButtonGroupForOtherTurn( AttackButtons );
	}

	private void CloseButtonGroupForOtherTurn( UIButton[] list )
	{
		// ButtonsMoving blocks hovers until the 0.5 s slide ends. Each call queues its own
		// MovementDone, and the first one to fire clears the flag.
		ButtonsMoving = true;
		Invoke( "MovementDone", 0.5f );
		foreach ( UIButton button in list )
		{
			iTween.MoveTo( button.gameObject,
						   iTween.Hash( "islocal", true, "y", ButtonFullCLoseY, "time", 0.5f ));
		}
	}

	#region open close functions
	private void OpenButtonGroup( UIButton[] list, bool open )
	{
		ButtonsMoving = true;
		Invoke( "MovementDone", 0.5f );
		foreach ( UIButton button in list )
		{
			OpenButton( button, open );
		}
	}

	/// <summary>
	/// Does not set ButtonsMoving, so raises triggered by hovering do not block further hovers.
	/// </summary>
	private void OpenButton( UIButton go, bool open )
	{
		iTween.MoveTo( go.gameObject,
					   iTween.Hash( "islocal", true, "y", open ? ButtonOpenY : ButtonCloseY,
					   "time", 0.5f ));
	}

	private void OpenGroup( GameObject go, bool open )
	{
		ButtonsMoving = true;
		Invoke( "MovementDone", 0.5f );
		iTween.MoveTo( go,
					   iTween.Hash( "islocal", true, "y", open ? GroupOpenY : GroupCloseY,
					   "time", 0.5f ));
	}

	private void MovementDone( )
	{
		ButtonsMoving = false;
	}

	#endregion
	#endregion

}
