// Stand-in for the FullInspector plug-in: BaseBehavior. Its inspector state is restored from
// Resources/Data/<Type>.json when a scene or prefab adds it (the engine stand-in does that for every
// component); SaveState writes the state back there, so an edit survives a restart.
using UnityEngine;

namespace FullInspector
{
    public class BaseBehavior : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        public void SaveState()
        {
            SceneData.Save(this);
        }
    }
}
