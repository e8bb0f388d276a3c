// Stand-in for Unity's Standard Assets image effects: the vignette the blind effect drives. Nothing
// is drawn; the values are kept.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class VignetteAndChromaticAberration : MonoBehaviour
    {
        public float intensity;
        public float chromaticAberration;
        public float blur;
    }
}
