/*
 * Sets Target to a random non-null sprite from SpriteList, then removes this component. With
 * KeepSameItem, the chosen index is kept in the save data's MatchList under a per-object key, so
 * the same object shows the same sprite again.
 */
using UnityEngine;
using System.Linq;

public class RandomImageChange : MonoBehaviour {

    public SpriteRenderer Target;
    public Sprite[] SpriteList;
    public bool KeepSameItem = true;

    void Start()
    {
        SpriteList = SpriteList.Where(x => x != null).ToArray();

        if (SpriteList.Length == 0)
        {
            Destroy(this);
            return;
        }

        if (!KeepSameItem)
        {
            Target.sprite = SpriteList[Random.Range(0, SpriteList.Length)];
            return;
        }
        else
        {
            string s = GetObjectPathID(transform);

            var map = SaveGameManager.Data.MatchList;

            if (map.ContainsKey(s))
            {
                // A stored index beyond the filtered list leaves the sprite unchanged.
                if (map[s] >= SpriteList.Length)
                    return;

                Target.sprite = SpriteList[map[s]];
            }
            else
            {
                var i = Random.Range(0, SpriteList.Length);
                map.Add(s, i);
                Target.sprite = SpriteList[i];
            }
        }

        Destroy(this);
    }

    /// <summary>
    /// Builds the key by prepending each ancestor's name, with no separators: island I1 and object
    /// Rock under Props under Root give RootPropsI1Rock. With neither a ship nor an island, the
    /// object's own name is left out.
    /// </summary>
    static string GetObjectPathID(Transform transform)
    {
        string s = string.Empty;

        if (PlayerShipHandle.CurrentEncounteredShip != null)
            s = PlayerShipHandle.CurrentEncounteredShip.name + transform.name;
        else if (MapGenerator.CurrentPlayerIsland != null)
            s = MapGenerator.CurrentPlayerIsland.name + transform.name;


        while (transform.parent != null)
        {
            transform = transform.parent;
            s = transform.name + s;
        }

        return s;
    }
}
