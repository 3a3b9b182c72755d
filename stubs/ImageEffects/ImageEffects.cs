// Stand-in for Unity Standard Assets image effects (UnityStandardAssets.ImageEffects), Colorful (Levels) and SSAO Pro: camera effects that keep their settings; nothing is drawn.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class Bloom : MonoBehaviour
    {
        public float bloomIntensity = 0.5f;
    }
    public class Antialiasing : MonoBehaviour { }
    public class ColorCorrectionCurves : MonoBehaviour { }
    public class GlobalFog : MonoBehaviour { }
}

namespace Colorful
{
    public class Levels : MonoBehaviour { }
}

public class SSAOPro : MonoBehaviour { }
