using System;
using UnityEngine;

/// <summary>
/// One battle map: the prefab Maps/Name, the island setting and flora it is chosen for, and what
/// the battle on it needs (walk sound, hex look, fixed start positions, closed hexes, objects).
/// </summary>
[Serializable]
public class BackgroundHandle
{
    public string Name;
    public IslandSettings IslandSetting;
    public FloraTypes Flora;
    public SoundManager.WalkSoundType SoundType;
    public bool UICandlesOn;
    public bool UseOpaqueHex;
    public Vector3[] ForcePlayerPositions;
    public Vector3[] ForceEnemyPositions;
    public int[] ClosedHexIndexes;
    public InMapObject[] InMapObjects;

    /// <summary>
    /// An object placed on the map on hex HexNo.
    /// </summary>
    [Serializable]
    public class InMapObject
    {
        public Transform ObjectToPlace;
        public int HexNo;
    }
}
