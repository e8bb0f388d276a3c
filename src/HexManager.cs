using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zalrinix.Hexagons;

/// <summary>
/// Builds the battle grid: Rows x Columns pointy-top tiles under this object, numbered row by row
/// from the top left (HexList index = Index). Each tile gets its axial coordinate (columns shifted
/// so q is never negative) and its six neighbours in HexTileHandler.NeighboursPositions order.
/// The party starts on the left, enemies on the right. Holds the tiles' colours and sprites.
/// </summary>
public class HexManager : Singleton<HexManager>
{
    const int Rows = 5;
    const int Columns = 9;
    const float HexRadius = 0.6f;

    public static event EventManager.EventHandler HexCreationDone;

    [HideInInspector]
    public List<HexTileHandler> HexList = new List<HexTileHandler>();

    /// <summary>
    /// Start tiles (HexList indexes) of the party, in party order.
    /// </summary>
    public int[] PlayerPositions = { 19, 10, 28, 18, 9, 27, 1, 37 };
    /// <summary>
    /// Start tiles of the enemies, front ranks first.
    /// </summary>
    public int[] EnemyPositions = { 24, 15, 33, 25, 16, 34, 6, 42, 7, 43, 26, 17, 35, 8, 44, 23, 14, 32, 5, 41 };
    /// <summary>
    /// Tiles near the party where the enemies who speak in a dialog stand.
    /// </summary>
    public int[] EnemyTalkingPositions = { 22, 13, 31, 23 };

    public Color ActiveColor = new Color(1, 1, 1, 0.5f);
    public Color DisabledColor = new Color(1, 1, 1, 0.15f);
    public Color InRangeColor = new Color(1, 1, 1, 0.3f);
    public Color MoveColor = new Color(0.3f, 0.8f, 1f);
    public Color StartingTileColor = new Color(1f, 0.85f, 0.3f);
    public Color TargetAllyColor = new Color(0.3f, 1f, 0.4f);
    public Color TargetColor = new Color(1f, 0.25f, 0.2f);
    public Color TargetEmptyColor = new Color(1f, 0.6f, 0.5f);
    public Sprite HexColoredSprite, HexEmptySprite, HexTargetSprite;
    public float HexColorFadeDuration = 0.2f;

    protected override void Awake()
    {
        base.Awake();
        HexTileHandler.HexDictionary = new Dictionary<HexCoord, HexTileHandler>();
        for (int row = 0; row < Rows; row++)
        {
            for (int column = 0; column < Columns; column++)
            {
                var coord = new HexCoord(column - row / 2 + (Rows - 1) / 2, row);
                var hex = new GameObject("Hex " + HexList.Count).AddComponent<HexTileHandler>();
                hex.transform.SetParent(transform, false);
                hex.transform.localPosition = new Vector3(HexRadius * (float)System.Math.Sqrt(3) * (column - (Columns - 1) / 2f + (row % 2) / 2f), HexRadius * 1.5f * ((Rows - 1) / 2f - row));
                hex.ButtonImage = new GameObject("Image").AddComponent<SpriteRenderer>();
                hex.ButtonImage.transform.SetParent(hex.transform, false);
                hex.Index = HexList.Count;
                hex.HexCoordInside = coord;
                HexList.Add(hex);
                HexTileHandler.HexDictionary.Add(coord, hex);
            }
        }
        foreach (var hex in HexList)
        {
            for (int direction = 0; direction < hex.Neighbours.Length; direction++)
            {
                hex.Neighbours[direction] = HexTileHandler.HexDictionary.GetOrDefault(hex.HexCoordInside.Neighbor(direction));
            }
        }
    }

    void Start()
    {
        if (HexCreationDone != null)
        {
            HexCreationDone();
        }
    }

    /// <summary>
    /// The index-th usable start tile of a side, or null when the side has no more.
    /// </summary>
    public HexTileHandler GetHexByStartIndex(int index, bool isPlayerSide)
    {
        var positions = isPlayerSide ? PlayerPositions : EnemyPositions;
        return positions.Select(x => HexList[x]).Where(x => !HexTileHandler.IsNullOrDisabled(x)).ElementAtOrDefault(index);
    }

    public void CleanMovementHex(bool clearColors = false)
    {
        foreach (var hex in HexList)
        {
            hex.CleanMovement(clearColors);
        }
    }

    /// <summary>
    /// Every open tile goes back to its plain look.
    /// </summary>
    public void TurnOffHighlight()
    {
        foreach (var hex in HexList)
        {
            hex.SetHexColorState(HexState.Disabled);
        }
    }

    /// <summary>
    /// Readies the grid for the current map: every tile is emptied and opened, then the map's
    /// closed tiles are taken out.
    /// </summary>
    public void CloseHexesFromBattleMap()
    {
        foreach (var hex in HexList)
        {
            hex.ResetToDisabled();
        }
        var closed = BackgroundManager.CurrentMapHandle.ClosedHexIndexes;
        if (closed != null)
        {
            foreach (var index in closed)
            {
                HexList[index].SetHexColorState(HexState.DisabledFromMap);
            }
        }
    }
}
