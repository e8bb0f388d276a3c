/*
 * In the 04Game scene, activates this object only when some battle character has RaceToGlow,
 * rechecking on each enemy spawn and once shortly after start.
 */
using UnityEngine;
using System.Linq;

public class GlowOnEnemies : MonoBehaviour {

    public Race RaceToGlow;

    // Use this for initialization
    void Start() {
        BattleSetter.EnemiesSpawned += CheckGlow;
        Invoke("CheckGlow", .1f);
    }

    void OnDestroy() {
        BattleSetter.EnemiesSpawned -= CheckGlow;
    }

    private void CheckGlow() {
        if (Application.loadedLevelName == "04Game")
            gameObject.SetActive(Singleton<TurnManager>.Instance.AllCharacters.Any(x => x.Stats.race == RaceToGlow));
    }
}
