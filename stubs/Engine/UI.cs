// Stand-in for the engine's UI: the canvas renderer and Image as plain data (no drawing).
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }
        public Sprite sprite;
        public Color color = Color.white;
        public Type type;
        public FillMethod fillMethod = FillMethod.Radial360;
        public int fillOrigin;
        public float fillAmount = 1f;
        public bool fillClockwise = true, raycastTarget = true;
    }
}
