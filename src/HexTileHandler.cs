/*
 * Drives one tile of a hex battle board. It paints the tile's sprite and tint from its HexState,
 * answers pointer enter, exit and click, and supplies the tile sets that movement and powers use.
 * Tiles reach each other through the static HexDictionary, keyed by coordinate, and through six
 * neighbour references. SetHexColorState is the single path for state changes and records the
 * previous state. When a power is being aimed, OnMouseEnter paints an area computed by
 * GetPowerRadiousHexes, and OnMouseExit restores those tiles to their recorded states. The static
 * MouseEnterForced and LastRangeSearch are shared by every tile.
 */
using System;
using System.Collections.Generic;
using Zalrinix.Hexagons;
using UnityEngine;
using System.Linq;

public class HexTileHandler : MonoBehaviour
{

    #region references +- functions

    /// <summary>
    /// Direction arithmetic below works modulo this count, so the opposite of direction i is (i +
    /// 3) % 6.
    /// </summary>
    private const int NumberOfHexNeighbours = 6;

    public int Index;

    /// <summary>
    /// Shared by all tiles. Path and spread results are indexed into it directly, so every
    /// coordinate HexKit returns for the board must be a key here.
    /// </summary>
    public static Dictionary<HexCoord, HexTileHandler> HexDictionary;

    /// <summary>
    /// Key of this tile in HexDictionary. Its q parity also shifts depth in SetDepth.
    /// </summary>
    public HexCoord HexCoordInside;
    /// <summary>
    /// adjecent hexes.
    /// L Left, R Right
    /// O Over, B Bottom
    /// U Up, D Down
    /// </summary>
    public HexTileHandler[] Neighbours = new HexTileHandler[NumberOfHexNeighbours];
    
    /// <summary>
    /// Renderer whose sprite and tint show the state. DisabledFromMap turns it off.
    /// </summary>
    public SpriteRenderer ButtonImage;
    /// <summary>
    /// Occupant of the tile, or null when empty. Movement search treats any non-null occupant as
    /// blocking.
    /// </summary>
    public CharMainHandle charInside;

    /// <summary>
    /// Only SetHexColorState and ResetToDisabled change this.
    /// </summary>
    public HexState CurrentHexState = HexState.StartingTile;
    /// <summary>
    /// State held before the latest SetHexColorState change. OnMouseExit restores highlighted tiles
    /// to it.
    /// </summary>
    HexState LastHexState;

    /// <summary>
    /// Values 0 to 5 match the Neighbours indices, so adding 3 pairs each direction with its
    /// opposite: RU with LD, R with L, RD with LU.
    /// </summary>
    public enum NeighboursPositions
    {
        RU,
        R,
        RD,
        LD,
        L,
        LU,

    }


    #endregion

    /// <summary>
    /// Tile highlighted through ForceMouseEnterEffect rather than by the pointer. Entering or
    /// leaving another tile runs its exit and clears it, and CleanMovement clears it too.
    /// </summary>
    private static HexTileHandler MouseEnterForced;

    /// <summary>
    /// Invoked on every click before the scene and pause checks, so it also fires in the Story
    /// Builder scene and while paused.
    /// </summary>
    public static EventManager.EventHandlerWithHex HexClicked = null;

    /// <summary>
    /// Deferred sequence of tiles painted by the latest highlight, concatenated across repeated
    /// enters. Because it is a query, its filters are evaluated again when OnMouseExit walks it.
    /// </summary>
    IEnumerable<HexTileHandler> lastModifiedHexes;

    /// <summary>
    /// True between a real pointer enter and exit. Drives the paused exit retry and the delayed
    /// re-enter after a state change.
    /// </summary>
    bool mouseInside;


    //resets all the hexes to their first image and state. also resets some hexes to their states
    public void ResetToDisabled()
    {
        // Writing the field directly skips the guard in SetHexColorState, so even a
        // DisabledFromMap tile, or one already Disabled, is repainted. This is the only way
        // out of DisabledFromMap.
        CurrentHexState = HexState.StartingTile;
        //char state
        charInside = null;
        // CurrentHexState was just set to StartingTile, so the guard passes and LastHexState
        // becomes StartingTile.
        SetHexColorState(HexState.Disabled);
    }


    /// <summary>
    /// Casts the enum to its index. The slot can be null at the board edge.
    /// </summary>
    public HexTileHandler GetNeighbour(NeighboursPositions Pos)
    {
        return Neighbours[(int)Pos];
    }


    /// <summary>
    /// Unity calls this when the button is released over the same collider it was pressed on.
    /// </summary>
    public void OnMouseUpAsButton()
    {
        if (HexClicked!=null)
        {
            HexClicked(this);
        }

        if (Application.loadedLevelName == "Story Builder")
        {
            return;
        }
        if (PauseMenu.IsPaused)
            return;
        // A power is finished on any tile state other than these four.
        if (CurrentHexState != HexState.Disabled && CurrentHexState != HexState.DisabledFromMap && CurrentHexState != HexState.StartingTile && CurrentHexState != HexState.InRangeEmpty)
            TurnManager.CurrentPlayer.FinishPower(this);
    }

    /// <summary>
    /// Only one forced highlight exists at a time, because the previous one is exited first.
    /// mouseInside is left false, so the delayed re-enter in SetHexColorState never targets this
    /// highlight.
    /// </summary>
    public void ForceMouseEnterEffect()
    {
        //contains non letting nullreference to call null

        if (MouseEnterForced != null)
            MouseEnterForced.OnMouseExit();
        
        MouseEnterForced = this;
        HighlightEnteredHex();
    }

    /// <summary>
    /// mouse enter lights up,
    /// if player does movement:  lights up the char name for better control,
    /// if player does abilities: lights up the the power and the targae hex
    /// NEVER call on a same hex more than once and exit it no more than 1 consecutive time!
    /// </summary>
    public void OnMouseEnter()
    {
        // The editor scene only previews the tile with the move look and never changes its state.
        if (Application.loadedLevelName == "Story Builder")
        {
            if (CurrentHexState != HexState.DisabledFromMap)
            {
                ButtonImage.sprite = HexManager.Instance.HexTargetSprite;
                ChangeToColor(HexManager.Instance.MoveColor, false);
            }
            return;
              
        }


        if (PauseMenu.IsPaused)
            return;


        // A real pointer entry cancels a forced highlight held by another tile by running that
        // tile's exit logic.
        if (MouseEnterForced != null && MouseEnterForced != this)
        {
            MouseEnterForced.OnMouseExit();
            MouseEnterForced = null;
        }
        mouseInside = true;
        HighlightEnteredHex();
    }

    /// <summary>
    /// Sets the cursor from the occupant first, so Disabled, DisabledFromMap and InRangeEmpty tiles
    /// still get the cursor and profile. After that, Movable tiles get the move colour, and only
    /// Targatable tiles go on to paint a power area.
    /// </summary>
    private void HighlightEnteredHex()
    {
        if (charInside != null && !charInside.isInvisible && charInside.ProfileHandle != null)
        {
            charInside.ProfileHandle.OpenFull(true);
            UIManager.Instance.SetMouseType(
                charInside.SaveData.CharSide == CharacterSide.Player ? MouseType.Ally : MouseType.Enemy);
        }
        else
        {
            UIManager.Instance.SetMouseType(MouseType.Normal);
        }

        if (CurrentHexState == HexState.Disabled || CurrentHexState == HexState.DisabledFromMap || CurrentHexState == HexState.InRangeEmpty) //{ } allowed states
            return;
        
        ButtonImage.sprite = HexManager.Instance.HexTargetSprite;

        if (CurrentHexState == HexState.Movable)
        {
            ChangeToColor(HexManager.Instance.MoveColor, false);
            return;
        }

        if (CurrentHexState != HexState.Targatable)
            return;


        // A chain picks random hops, so its preview is limited to the hovered tile.
        var radious = CharMainHandle.CurrentActivePower.Radious;
        if (radious == EffectRadious.ChainEffect)
            radious = EffectRadious.TargetOnly;

        // A Both effect sets both flags and ends the scan. Otherwise the flags accumulate: [Enemy,
        // Ally] sets both, while [Enemy] leaves AllyEffect false.
        bool EnemyEffect = false, AllyEffect = false;
        var e = CharMainHandle.CurrentActivePower.Effects.AsEnumerable().GetEnumerator();
        while (e.MoveNext())
        {
            if (e.Current.Allience == PowerAllience.Both)
            {
                EnemyEffect = true;
                AllyEffect = true;
                break;
            }

            if (e.Current.Allience == PowerAllience.Enemy)
                EnemyEffect = true;
            else if (e.Current.Allience == PowerAllience.Ally)
                AllyEffect = true;
        }


        // The area is centred on this tile, and the caster's hex sets its direction.
        var result = GetPowerRadiousHexes(radious, TurnManager.CurrentPlayer.CurrentHex);
        // The two filters use the fixed Enemy and Player sides. A power with neither flag set is
        // left with empty tiles only.
        if (AllyEffect == false)
        {
            result = result.Where(x => x.charInside == null || x.charInside.SaveData.CharSide == CharacterSide.Enemy);
        }
        if (EnemyEffect == false)
        {
            result = result.Where(x => x.charInside == null || x.charInside.SaveData.CharSide == CharacterSide.Player);
        }


        if (lastModifiedHexes == null)
            lastModifiedHexes = result;
        else
            lastModifiedHexes = lastModifiedHexes.Concat(result);

        // An invisible occupant is shown like an empty tile.
        foreach (var r in result)
        {

            if (r.charInside != null && !r.charInside.isInvisible)
                r.SetHexColorState(HexState.Targeted);
            else
                r.SetHexColorState(HexState.TargetedArea);
                
        }
    }

    /// <summary>
    /// removes all the claimed color for hexes and removes this char from traveled hexes too.
    /// </summary>
    public void OnMouseExit()
    {
        // Undoes the editor preview set in OnMouseEnter.
        if (Application.loadedLevelName == "Story Builder")
        {
            if (CurrentHexState != HexState.DisabledFromMap)
            {
                ChangeToColor(HexManager.Instance.ActiveColor, false);
                ButtonImage.sprite = HexManager.Instance.HexEmptySprite;
            }
            return;
        }

        // While paused, exit is retried every 0.01 s for as long as the pointer counts as inside,
        // so the highlight is undone once play resumes.
        if (PauseMenu.IsPaused)
        {
            if (mouseInside)
                Invoke("OnMouseExit", 0.01f);
            return;
        }


        if (MouseEnterForced != null && MouseEnterForced != this)
        {
            MouseEnterForced.OnMouseExit();
            MouseEnterForced = null;
        }

        mouseInside = false;


        //char state
        if (charInside != null && charInside.ProfileHandle != null)
            charInside.ProfileHandle.OpenFull(false);


        
        // OnMouseEnter never repaints these two states, so there is nothing to restore.
        if (CurrentHexState == HexState.Disabled || CurrentHexState == HexState.InRangeEmpty) 
            return;

        ButtonImage.sprite = HexManager.Instance.HexColoredSprite;

        // Each painted tile returns to the state it held before being painted. The hovered tile is
        // one of them whenever the area includes it, as TargetOnly does.
        if (lastModifiedHexes != null)
        {
            foreach (var h in lastModifiedHexes)
            {
                h.SetHexColorState(h.LastHexState);
            }
            lastModifiedHexes = null;
        }
        else
        {
            // Without an area, only this tile's tint is restored with a fade, matching what
            // SetHexColorState gives that state.
            if (CurrentHexState == HexState.StartingTile)
                ChangeToColor(HexManager.Instance.StartingTileColor);

            else if(BackgroundManager.CurrentMapHandle.UseOpaqueHex)
                ChangeToColor(Color.white);
            else
                ChangeToColor(HexManager.Instance.ActiveColor);
        }
    }

    /// <summary>
    /// Passes the tint to the ColorTo extension with duration 0 when withFade is false, otherwise
    /// with the manager's fade duration. The delay is 0 in both cases.
    /// </summary>
    private void ChangeToColor(Color to, bool withFade = true)
    {
        if (!withFade)
            ButtonImage.gameObject.ColorTo(to, 0, 0);
        else
            ButtonImage.gameObject.ColorTo(to, HexManager.Instance.HexColorFadeDuration, 0);


    }






    #region helpers



    /// <summary>
    /// Converts Hex coordinate to camera coordinate system
    /// </summary>
    public Vector3 GetPosInCharWorld()
    {
        // Projects the tile from the hex camera to the screen, then back into the fore camera's
        // world, then sets depth.
        return SetDepth(CameraHandles.ForeCamera.ScreenToWorldPoint(CameraHandles.HexCamera.WorldToScreenPoint(transform.position)));
    }

    /// <summary>
    /// returns the hexes in their camera char position
    /// </summary>
    public IEnumerable<Vector3> PathToGivenHex(HexTileHandler target)
    {
        // Deferred, so each tile is converted only when the sequence is enumerated.
        return PathToGivenHexInHexes(target).Select(x => x.GetPosInCharWorld());
    }

    /// <summary>
    /// returns array of hexes from position of this to position of target
    /// </summary>
    public IEnumerable<HexTileHandler> PathToGivenHexInHexes(HexTileHandler target)
    {
        HexPathNode[] PathArray=null;

        // The check treats off-board, DisabledFromMap and occupied tiles as blocked.
        HexKit.Path(out PathArray, HexCoordInside, target.HexCoordInside, HexSearchBlockedCheck);


        // No path yields an empty array, never null.
        if (PathArray == null || PathArray.Length == 0)
            return new HexTileHandler[0];


        // Deferred lookup of each path node's location.
        return PathArray.Select(x => HexDictionary[x.Location]);
    }

    /// <summary>
    /// Depth follows height: y = 1.5 gives z = 3, and an odd q column adds 0.3, giving 3.3. In C#,
    /// a negative odd q gives a remainder of -1, so that column gets no offset.
    /// </summary>
    private Vector3 SetDepth(Vector3 target)
    {
        target.z = target.y*2f;
        if (HexCoordInside.q%2 == 1)
            target.z += 0.3f;

        return target;
    }


    #endregion


    /// <summary>
    /// init the hex values for character use. this must always be called before using the hexes.
    /// </summary>
    public void CleanMovement(bool ClearColors)
    {
        lastModifiedHexes = null;
        MouseEnterForced = null;
        if (ClearColors)
            SetHexColorState(HexState.Disabled);  
    }


    /// <summary>
    /// Changes the state of the current hex AND also the color and sprite and it saves the previous state.
    /// does nothing if the current color is same as wanted color.
    /// </summary>
    public void SetHexColorState(HexState state)
    {
        // A DisabledFromMap tile ignores every request. Only ResetToDisabled, which writes the
        // field directly, leaves that state.
        if (CurrentHexState == state || CurrentHexState == HexState.DisabledFromMap)
            return;

        switch (state)
        {
            case HexState.Disabled:
                ButtonImage.enabled = true;
                ButtonImage.sprite = HexManager.Instance.HexEmptySprite;

                // On maps using opaque hexes, the neutral states use a white tint instead of their
                // own colour. The same rule appears in Movable and Targatable.
                if (BackgroundManager.CurrentMapHandle.UseOpaqueHex)
                    ChangeToColor(Color.white);
                else
                    ChangeToColor(HexManager.Instance.DisabledColor);

                break;

            case HexState.Movable:
                ButtonImage.sprite = HexManager.Instance.HexColoredSprite;

                if (BackgroundManager.CurrentMapHandle.UseOpaqueHex)
                    ChangeToColor(Color.white);
                else    
                    ChangeToColor(HexManager.Instance.ActiveColor);

                break;

            case HexState.Targatable:
                ButtonImage.sprite = HexManager.Instance.HexColoredSprite;

                if (BackgroundManager.CurrentMapHandle.UseOpaqueHex)
                    ChangeToColor(Color.white);
                else
                    ChangeToColor(HexManager.Instance.ActiveColor);

                break;

            case HexState.StartingTile:
                ButtonImage.sprite = HexManager.Instance.HexColoredSprite;
                ChangeToColor(HexManager.Instance.StartingTileColor);
                break;

            case HexState.Targeted:

                ButtonImage.sprite = HexManager.Instance.HexColoredSprite;
                // A tile holding a character on the current player's side gets the ally tint.
                // Targeting tints apply without fade, so the preview follows the pointer at once.
                if (charInside != null  && charInside.SaveData.CharSide == TurnManager.CurrentPlayer.SaveData.CharSide)
                    ChangeToColor(HexManager.Instance.TargetAllyColor, false);
                else
                    ChangeToColor(HexManager.Instance.TargetColor, false);
                break;

            case HexState.TargetedArea:
                // Only the tint changes here, and the sprite is left as it was.
                ChangeToColor(HexManager.Instance.TargetEmptyColor, false);
                break;

            case HexState.DisabledFromMap:
                // Only the renderer is hidden. The guard above then locks the tile.
                ButtonImage.enabled = false;

                break;

            case HexState.InRangeEmpty:
                ButtonImage.enabled = true;
                ButtonImage.sprite = HexManager.Instance.HexEmptySprite;
                ChangeToColor(HexManager.Instance.InRangeColor);
                break;
        }

        // Recorded after painting so that OnMouseExit can return to this previous state.
        LastHexState = CurrentHexState;
        CurrentHexState = state;


        // If the pointer rests here and the new state is one that highlights, enter is rerun after
        // 0.05 s so the highlight matches the new state.
        if (mouseInside && MouseEnterForced == null && !(CurrentHexState == HexState.Disabled || CurrentHexState == HexState.DisabledFromMap || CurrentHexState == HexState.InRangeEmpty))
        {
            Invoke("ReClickMouse", 0.05f);
        }
    }

    /// <summary>
    /// Runs by name through Invoke. mouseInside is checked again because the pointer may have left
    /// during the delay.
    /// </summary>
    private void ReClickMouse()
    {
        if (mouseInside)
            OnMouseEnter();
    }

    public void SetAsStartingTile()
    {
        SetHexColorState(HexState.StartingTile);
    }


    /// <summary>
    /// Returns the tiles a power covers when aimed at this tile from CasterHex. Each shape is
    /// picked by the value of Type.
    /// </summary>
    public IEnumerable<HexTileHandler> GetPowerRadiousHexes(EffectRadious Type, HexTileHandler CasterHex)
    {
        if (Type == EffectRadious.TargetOnly)
            return new[] {this};
        
        // With the caster at Neighbours[4], the opposite index is 1, so the side tiles are at
        // indices 3 and 5. A caster that is not adjacent gives -1, which yields indices 1 and 3.
        if (Type == EffectRadious.InFrontOf)
        {
            var returningList = new List<HexTileHandler>(3);

            returningList.Add(this);
            var OppositeAdjTile = GetOppositeAdjecentTileIndex(CasterHex);

            var adjTile = Neighbours[(OppositeAdjTile + 2) % NumberOfHexNeighbours];
            if (!IsNullOrDisabled(adjTile)) returningList.Add(adjTile);

            adjTile = Neighbours[(OppositeAdjTile - 2 + NumberOfHexNeighbours) % NumberOfHexNeighbours];
            if (!IsNullOrDisabled(adjTile)) returningList.Add(adjTile);


            return returningList;
        }

        // Walks up to three steps away from the caster, adding each tile and its two side
        // neighbours. If the next step is blocked before the third tile, the tiles at direction +
        // 1 and direction + 5 are added and the walk stops.
        if (Type == EffectRadious.WaveInFrontOf)
        {
            var returningList = new List<HexTileHandler>(9);
            var Current = this;
            var direction = GetOppositeAdjecentTileIndex(CasterHex);
            // -1 means the caster is not adjacent. The error is logged and an empty list is
            // returned.
            if (direction == -1)
            {
                Debug.LogError($"-1 Direction was called from hex search caseter : {CasterHex.Index} target : {Index} ");
                return returningList;
            }

            for (int i = 0; i < 3; i++)
            {
                returningList.Add(Current);


                var nextTarget = Current.Neighbours[(direction + 2) % NumberOfHexNeighbours];
                if (!IsNullOrDisabled(nextTarget)) returningList.Add(nextTarget);

                nextTarget = Current.Neighbours[(direction - 2 + NumberOfHexNeighbours) % NumberOfHexNeighbours];
                if (!IsNullOrDisabled(nextTarget)) returningList.Add(nextTarget);


                if (!IsNullOrDisabled(Current.Neighbours[direction]))
                {
                    Current = Current.Neighbours[direction];
                    continue;
                }
                else
                {
                    if (i < 2)
                    {

                        var additionalToAdd = Current.Neighbours[(direction + 1) % NumberOfHexNeighbours];
                        if (!IsNullOrDisabled(additionalToAdd)) returningList.Add(additionalToAdd);

                        additionalToAdd = Current.Neighbours[(direction + 5) % NumberOfHexNeighbours];
                        if (!IsNullOrDisabled(additionalToAdd)) returningList.Add(additionalToAdd);
                    }
                    break;
                }

            }

            return returningList;
        }

        // A straight line of up to five tiles starting at this tile and pointing away from the
        // caster.
        if (Type == EffectRadious.PierceUp)
        {
            var direction = GetOppositeAdjecentTileIndex(CasterHex);
            return GetPieceUpList(direction, 5);
        }

        // Every character's current hex, whatever its side.
        if (Type == EffectRadious.InBattleGround)
            return Singleton<TurnManager>.Instance.AllCharacters.Select(x => x.CurrentHex);

        if (Type == EffectRadious.ChainEffect)
            return GetChainEffectList(5);
        
        // This tile, plus the first occupied tile within three steps in each of the six
        // directions.
        if (Type == EffectRadious.Flower3)
        {
            List<HexTileHandler> hexes = new List<HexTileHandler>(6);
            hexes.Add(this);

            for (int i = 0; i < NumberOfHexNeighbours; i++)
            {
                    var flowerHex = GetFirstForFlower(this, i, 3);

                    if (!IsNullOrDisabled(flowerHex))
                        hexes.Add(flowerHex);
            }
            return hexes;
        }


        // The numeric value of Type serves as the range of the search.
        return (from x in CalculateHex(HexSearchType.All, (int) Type) where !IsNullOrDisabled(x) select x).ToList();
        
    }

    /// <summary>
    /// Plain Disabled tiles count as usable. Only missing tiles and DisabledFromMap tiles are
    /// excluded.
    /// </summary>
    public static bool IsNullOrDisabled(HexTileHandler hex)
    {
        if (hex == null)
            return true;

        if (hex.CurrentHexState == HexState.DisabledFromMap)
            return true;

        return false;
    }

    /// <summary>
    /// With range 3, at most the first three tiles in that direction are checked. Returns the first
    /// occupied one, or null if the line is blocked first or nothing is found.
    /// </summary>
    HexTileHandler GetFirstForFlower(HexTileHandler start, int direction, int range)
    {
        var simulated = start.Neighbours[direction];     
        for (int i = 0; i < range; i++)
        {
            if (IsNullOrDisabled(simulated))
                break;

            if (simulated.charInside != null)
                return simulated;

            simulated = simulated.Neighbours[direction];
        }

        return null;
    }

    /// <summary>
    /// Includes this tile first and stops at a missing or DisabledFromMap tile. Occupants do not
    /// stop it.
    /// </summary>
    public List<HexTileHandler> GetPieceUpList(int Direction, int amonth)
    {
        var returningList = new List<HexTileHandler>(amonth);


        var Current = this;
        for (int i = 0; i < amonth; i++)
        {
            if (IsNullOrDisabled(Current))
                break;

            returningList.Add(Current);
            Current = Current.Neighbours[Direction];
        }

        return returningList;
    }





    /// <summary>
    /// chain effect
    /// </summary>
    /// <param name="hopAmonth"></param>
    /// <returns></returns>
    IEnumerable<HexTileHandler> GetChainEffectList(int hopAmonth)
    {
        // The power's target decides which occupants may be hopped to. Any other target allows all
        // occupants.
        var SearchType = HexSearchType.OccupiedAll;
        if (CharMainHandle.CurrentActivePower.Target == PowerTarget.TargetAlly)
            SearchType = HexSearchType.OccupiedAlly;
        else if (CharMainHandle.CurrentActivePower.Target == PowerTarget.TargetEnemy)
            SearchType = HexSearchType.OccupiedEnemy;


        var returningList = new List<HexTileHandler>(hopAmonth);
        returningList.Add(this);

        __ChainEffectHelper(returningList, this, SearchType, hopAmonth);


        return returningList;
    }

    /// <summary>
    /// Adds the first shuffled occupied neighbour not yet listed, then recurses from it and returns
    /// without backtracking. The result is one random path: with hopAmonth 5 it holds this tile
    /// plus up to four hops, ending early at a dead end. Each call also overwrites LastRangeSearch.
    /// </summary>
    private void __ChainEffectHelper(List<HexTileHandler> list, HexTileHandler currentHex, HexSearchType searchType, int hopAmonth)
    {
        var hexes = currentHex.CalculateHex(searchType, 1).ToList();
        hexes.Shuffle();
        foreach (var hex in hexes)
        {
            if (!list.Contains(hex))
            {
                list.Add(hex);
                if (list.Count == hopAmonth)
                    return;

                __ChainEffectHelper(list, hex, searchType, hopAmonth);
                return;
            }
        }
    }


    /// <summary>
    /// Returns the index opposite the side where Target sits, so a target at index 4 gives 1.
    /// Returns -1 when Target is not a neighbour.
    /// </summary>
    int GetOppositeAdjecentTileIndex(HexTileHandler Target)
    {
        for (int i = 0; i < NumberOfHexNeighbours; i++)
        {
            if (Neighbours[i] == Target)
                return (i + 3) % NumberOfHexNeighbours;

        }
        return -1;
    }

    /// <summary>
    /// Measures the angle from straight up to the vector from Source to this tile: up to 70° gives
    /// 0, up to 100° gives 1, and above that gives 2. When this tile lies left of Source the result
    /// is mirrored as 5 - d, so 120° on the left gives 3.
    /// </summary>
    public int GetRemoteDirection(HexTileHandler Source)
    {
        int direction = 0;

        var angle = Vector2.Angle(Vector2.up, transform.position - Source.transform.position);
        if (angle > 100)
            direction = 2;
        else if (angle > 70)
            direction = 1;

        if (transform.position.x < Source.transform.position.x)
            direction = 5 - direction;

        return direction;

    }


    /// <summary>
    /// calculates and gives hexes in given type and range
    /// </summary>
    /// <param name="type">basically you define where you want it to be, open to every hex, something is on it, dedicated to char or empty </param>
    /// <param name="speed">range. hex will calculate 1 hop for each value so NEVER CALL 3 - 4 OR ABOVE!!!</param>
    /// <returns></returns>
    public IEnumerable<HexTileHandler> CalculateHex(HexSearchType type, int speed)
    {
        // Drops missing and DisabledFromMap tiles lazily, at enumeration time.
        var result = CalculateHexHelper(type, speed);
        return result.Where(x => !IsNullOrDisabled(x));
    }

    IEnumerable<HexTileHandler> CalculateHexHelper(HexSearchType type, int speed)
    {
        if (type == HexSearchType.Movement)
        {
            // Movement reach comes from a blocked-aware spread, not from plain distance.
            LastRangeSearch = GetMovementHexes(speed).ToArray();
            return LastRangeSearch;
        }
        
        if(type == HexSearchType.FlowerAlly || type == HexSearchType.FlowerEnemy || type == HexSearchType.FlowerAll)
        {
            // All three flower variants walk the full flower, then keep only occupied tiles,
            // judged against the current player's side.
            LastRangeSearch = GetFlower(HexSearchType.FlowerAll, speed).ToArray();
            switch (type)
            {
                case HexSearchType.FlowerAlly:
                    return LastRangeSearch.Where(x => x.charInside != null && x.charInside.SaveData.CharSide == TurnManager.CurrentPlayer.SaveData.CharSide);
                case HexSearchType.FlowerEnemy:
                    return LastRangeSearch.Where(x => x.charInside != null && x.charInside.SaveData.CharSide != TurnManager.CurrentPlayer.SaveData.CharSide);
                default:
                    return LastRangeSearch.Where(x => x.charInside != null);
            }
        }


        // Coordinates within range that are not on the board are dropped.
        var hexUiList = from x in HexKit.WithinRange(
                                                      HexCoordInside, speed, false) 
                        where HexDictionary.ContainsKey(x)
                        select HexDictionary[x];

     


        if (type == HexSearchType.OccupiedEnemy || type == HexSearchType.OccupiedAll || type == HexSearchType.OccupiedAlly)
        {
            // Occupied searches also exclude the tiles that ConditionManager reports as not
            // targetable.
            hexUiList = hexUiList.Except(ConditionManager.GetNonTargatableHex());
        }

        // Stores the candidates before the type filter. The returned query is deferred and
        // re-reads HexDictionary and occupants when enumerated.
        LastRangeSearch = hexUiList.ToArray();

        switch (type)
        {
            case HexSearchType.All:
                return hexUiList;
            case HexSearchType.Empty:
                return hexUiList.Where(x => x.charInside == null);
            case HexSearchType.OccupiedAll:
                return hexUiList.Where(x => x.charInside != null);
            case HexSearchType.OccupiedAlly:
                return hexUiList.Where(x => x.charInside != null && x.charInside.SaveData.CharSide ==  TurnManager.CurrentPlayer.SaveData.CharSide);
            case HexSearchType.OccupiedEnemy:
                return hexUiList.Where(x => x.charInside != null && x.charInside.SaveData.CharSide != TurnManager.CurrentPlayer.SaveData.CharSide);
            default:
                return hexUiList;
        }
    }

    /// <summary>
    /// In each direction, yields up to speed tiles. A walk stops after yielding the first occupied
    /// tile, or at a missing or DisabledFromMap tile.
    /// </summary>
    IEnumerable<HexTileHandler> GetFlower(HexSearchType type, int speed)
    {
        for (int direction = 0; direction < NumberOfHexNeighbours; direction++)
        {
            var current = Neighbours[direction];
            for (int i = 0; i < speed; i++)
            {
                if (IsNullOrDisabled(current))
                    break;

                yield return current;

                if (current.charInside == null)
                    current = current.Neighbours[direction];
                else
                    break;
            }
        }        
    }


    /// <summary>
    /// Pairs a tile with the movement points still left at it.
    /// </summary>
    struct HexQueueHolder
    {
        public HexTileHandler hex;
        public int speedLeft;
        public HexQueueHolder(HexTileHandler target, int speed)
        {
            hex = target;
            speedLeft = speed;

        }
    }

    public IEnumerable<HexTileHandler> GetMovementHexes(int speed)
    {
        return GetMovementInHexPathNode(speed).Select(x => HexDictionary[x.Location]);
    }

    public IEnumerable<HexPathNode> GetMovementInHexPathNode(int speed)
    {
        // Spreads from this coordinate, with HexSearchBlockedCheck deciding which coordinates are
        // impassable.
        return HexKit.Spread(HexCoordInside, speed, HexSearchBlockedCheck);
    }

    /// <summary>
    /// A coordinate is blocked when it is off the board, DisabledFromMap, or occupied.
    /// </summary>
    private bool HexSearchBlockedCheck(HexCoord obj)
    {
        if (HexDictionary.ContainsKey(obj))
        {
            return (HexDictionary[obj].CurrentHexState == HexState.DisabledFromMap) || HexDictionary[obj].charInside != null;
        }

        return true; //block it
    }


    /// <summary>
    /// Shared by all tiles. Every CalculateHexHelper call overwrites it, including calls made
    /// inside chain hops.
    /// </summary>
    public static HexTileHandler[] LastRangeSearch = null;

}
