/*
 * Floating health bar and condition-icon grid that follows one character on screen.
 * SetForCharacter subscribes to the character's health, condition, hidden and duration events;
 * DestoyMe unsubscribes the same handlers and destroys the object. UpdateHealth calls DestoyMe
 * when health reaches zero, unless PartyManager lists the character in HasProtection. Icons are
 * tracked in two dictionaries kept in step, and adding or removing an icon sets ReorderRows so the
 * next Update lays the grid out again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HealthBarHandle : MonoBehaviour {

	/// <summary>
	/// World-space height added above the character before projecting to the UI.
	/// </summary>
	private const float FlyingDamageYFix = 1.6f;

	public UISlider Slider;
	public Transform Grid;
	CharMainHandle CharInside;

	public UI2DSprite ConditionPref;

	/// <summary>
	/// Maps each condition to its icon; the reverse map below lets a hovered icon find its
	/// condition.
	/// </summary>
	Dictionary<Condition, UI2DSprite> CreatedConditions  = new Dictionary<Condition, UI2DSprite>(10);
	Dictionary<Transform, Condition> CreatedConditionsReverse  = new Dictionary<Transform, Condition>(10);

	TweenAlpha tweener;

	/// <summary>
	/// ShowBar records the requested state here even while hidden, so HandleGoneHidden can restore
	/// the right visibility when the character reappears.
	/// </summary>
	bool CurrentlyShowing = true;

	//if true , then not show anything
	bool hidden;

	Vector3 LastLocalPos;
	bool ReorderRows = false;

	private const float animationTime = .7f;
	private const int CellWidth = 24;
	private const int CellHeight = 26;
	private const int ColumnLimit = 4;

	void Start()
	{
		tweener = GetComponent<TweenAlpha>();
	}

	public void SetForCharacter(CharMainHandle chr)
	{
		CharInside = chr;

		chr.HealthChanged += UpdateHealth;
		chr.ConditionAdded += HandleConditionAdded;
		chr.ConditionRemoved += HandleConditionRemoved;
		chr.GoneHidden += HandleGoneHidden;
		chr.ConditionTimesChanged += Chr_ConditionTimesChanged;

		Slider.value = 1;
		UpdateHealth(CharInside.CurrentHealth);
	}

	public void DestoyMe()
	{
		CharInside.HealthChanged -= UpdateHealth;
		CharInside.ConditionAdded -= HandleConditionAdded;
		CharInside.ConditionRemoved -= HandleConditionRemoved;
		CharInside.GoneHidden -= HandleGoneHidden;
		CharInside.ConditionTimesChanged -= Chr_ConditionTimesChanged;

		Destroy(gameObject);
	}

	public void ShowBar(bool show)
	{
		// Returns early when the requested state already matches, so tweens are not replayed.
		if(this == null || gameObject == null || show == CurrentlyShowing)
			return;

		CurrentlyShowing = show;


		// While hidden, only the request is stored; nothing is shown.
		if(hidden)
			return;

		if(tweener != null)
		{
			if(show)
				tweener.PlayForward();
			else
				tweener.PlayReverse();
		}

		// Passing true also reaches inactive children, so their colliders match the bar's
		// visibility.
		foreach(var x in GetComponentsInChildren<BoxCollider2D>(true))
		{
			x.enabled = show;
		}
	}

	void HandleGoneHidden(bool isHidden)
	{
		try
		{
			hidden = isHidden;

			if(!isHidden && CurrentlyShowing)
				tweener.PlayForward();
			else
				GetComponent<TweenAlpha>().PlayReverse();
			
			foreach(var x in GetComponentsInChildren<BoxCollider2D>())
			{
				x.enabled = !isHidden && CurrentlyShowing;
			}
		}
		catch(Exception e)
		{
			Debug.LogError("HandleGoneHidden has error: " + e);
		}
	}

	void Update()
	{
		if(ReorderRows)
			UpdatePos();

		if(CharInside!=null && CameraHandles.UICamera != null)
		{
			// Skips the projection when the character has not moved and the camera is still.
			if(CharInside.transform.localPosition == LastLocalPos && !CameraMoverInBattle.CameraMoving)
				return;
			LastLocalPos = CharInside.transform.localPosition;
			// Raises the character's position by 1.6 units, converts it to screen space with the
			// character camera, then back to world space with the UI camera.
			Vector3 shift = CameraHandles.UICamera.ScreenToWorldPoint(CameraHandles.CharacterCamera.WorldToScreenPoint(CharInside.transform.position + (Vector3.up*FlyingDamageYFix)));
			shift.z = 0;
			transform.position = shift;
		}
	}

	void HandleConditionAdded (ConditionCoolDownPair cond)
	{
		// A repeated condition bumps the stack label (child 0) instead of adding an icon. An empty
		// label counts as 1, so the first repeat shows "2"; a non-numeric label parses as 0 and
		// shows "1".
		if(CreatedConditions.ContainsKey(cond.ConditionApplied))
		{
			var temp = CreatedConditions[cond.ConditionApplied];
			var condNumberLabel = temp.transform.GetChild(0).GetComponent<UILabel>();
			int oldStackCount = 1;
			if(condNumberLabel.text != string.Empty)
				int.TryParse(condNumberLabel.text, out oldStackCount);
			condNumberLabel.text = (oldStackCount+1).ToString();
			UpdateDuration(cond);
		}
		else
		{
			// A new icon is placed at the grid origin, and ReorderRows moves it into place on the
			// next Update.
			var newcond = ConditionPref.Spawn();
			newcond.sprite2D = cond.ConditionApplied.Icon ?? Singleton<ConditionManager>.Instance.ConditionDefaultIcon;

			CreatedConditions.Add(cond.ConditionApplied, newcond);
			CreatedConditionsReverse.Add(newcond.transform, cond.ConditionApplied);

			newcond.transform.SetParent(Grid,false);
			newcond.transform.position = Grid.position;
			UpdateDuration(cond);
			ReorderRows = true;

			UIEventListener.Get(newcond.gameObject).onHover += HandleOnHover;

			// Animates the icon from twice its size down to normal over animationTime.
			iTween.ScaleFrom(newcond.gameObject,iTween.Hash("scale",new Vector3(2,2),"time",animationTime,"easetype",iTween.EaseType.easeInCubic));
		}
	}

	void UpdateDuration(ConditionCoolDownPair cond)
	{
		if(!CreatedConditions.ContainsKey(cond.ConditionApplied))
			return;

		var conditionToUpdate = CreatedConditions[cond.ConditionApplied];
		// Child 1 is the duration label; it stays blank for one round or fewer.
		var durationLabel = conditionToUpdate.transform.GetChild(1).GetComponent<UILabel>();

		if(cond.RoundsRemaining <= 1)
			durationLabel.text = string.Empty;
		else
			durationLabel.text = cond.RoundsRemaining.ToString();
	}

	void HandleConditionRemoved (ConditionCoolDownPair  cond)
	{
		if(!CreatedConditions.ContainsKey(cond.ConditionApplied))
			return;

		// The icon fades and grows first; the dictionaries are cleared only after the animation
		// ends.
		StartCoroutine(HandleConditionRemovedHelper(cond));
	}

	IEnumerator HandleConditionRemovedHelper (ConditionCoolDownPair cond)
	{
		UI2DSprite toRemove = CreatedConditions[cond.ConditionApplied];

		iTween.ScaleTo(toRemove.gameObject,iTween.Hash("scale",new Vector3(2,2),"time",animationTime,"easetype",iTween.EaseType.easeInCubic));

		toRemove.ToColor(new Color(1,1,1,0),animationTime);

		yield return new WaitForSeconds(animationTime);

		// Unity's null check catches an icon destroyed during the wait.
		if(toRemove == null)
			yield break;

		CreatedConditionsReverse.Remove(toRemove.transform);
		CreatedConditions.Remove(cond.ConditionApplied);
		UIEventListener.Get(toRemove.gameObject).onHover -= HandleOnHover;
		toRemove.Recycle();
		ReorderRows = true;
	}

	void HandleOnHover (GameObject go, bool state)
	{
		if(state)
		{
			Condition cond = null;
			cond = CreatedConditionsReverse[go.transform];

			if(cond != null)
			{
				// On difficulty 0, a player-side regeneration shows a fixed text instead of the
				// condition's own tooltip.
				if(SaveGameManager.GetDifficulty()==0 && cond.Type == ConditionType.Regeneration && CharInside.SaveData.CharSide == CharacterSide.Player)
				{
					MyToolTip.Show("回复\n\n每回合治疗 3 点HP，持续2回合。回合叠加。");
				}
				else
				{
					MyToolTip.Show(cond.Type.ToString().SplitCamelCase() + "\n\n" + cond.ToolTip);
				}
			}
		}
	}

	void UpdatePos ()
	{
		ReorderRows = false;
	
		var allConditions = CreatedConditions.ToList();
		//order the debufs
		var all = allConditions.Where(x=> !x.Key.IsBuff).Union(allConditions).Select(x=>x.Value).ToArray();

		for(int i=0;i<all.Length;i++)
		{
			// With six icons, row 0 holds 4 and row 1 holds 2. For i=4: column 0, coloumns 2, x =
			// 0 + 1*24/2 = 12; i=5 gives -12. Each row is therefore centred, filling leftward and
			// stacking upward.
			int row = i/ColumnLimit;
			int column = i%ColumnLimit;
			int coloumns = Mathf.Min(ColumnLimit,all.Length-row*ColumnLimit);
			Vector3 newPos = new Vector3(column*-CellWidth,row*CellHeight);
			newPos.x += (coloumns-1)*CellWidth/2;

			iTween.MoveTo(all[i].gameObject,iTween.Hash("islocal",true,"position",newPos,"time",.3f,"easetype",iTween.EaseType.easeInOutCirc));
		}
	}

	void Chr_ConditionTimesChanged ()
	{
		// For each condition type, shows the longest remaining duration among the active
		// conditions of that type.
		var groups = CharInside.ActiveConditons.GroupBy(x=>x.ConditionApplied.Type);

		foreach(var group in groups)
		{
			//find out which condition has the most duration from this group of same types
			var maxConditionCount= group.MaxElement(x=>x.RoundsRemaining);
			UpdateDuration(maxConditionCount);
		}
	}

	void UpdateHealth(float Health)
	{
		// The slider shows health as a fraction of MaxHealth.
		Slider.value = Health/CharInside.MaxHealth;
		if(Health <= 0 &&!SingletonWithFullInspector<PartyManager>.Instance.HasProtection.ContainsKey(CharInside))
		{
			DestoyMe();
		}
	}
}
