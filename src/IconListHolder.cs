/*
 * Singleton that exposes a list of icon sprites assigned in the inspector.
 */
using System.Collections.Generic;
using UnityEngine;

public class IconListHolder : Singleton<IconListHolder> {
    public List<Sprite> IconList;
}
