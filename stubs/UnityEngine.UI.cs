// Stand-in for Unity's UI package (UnityEngine.UI), plain: components that hold their settings
// and draw nothing. Graphics need a RectTransform, as in Unity.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        internal override bool NeedsRect => true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic = true;
        internal override bool NeedsRect => true;
    }

    public class CanvasScaler : MonoBehaviour { }

    public class GraphicRaycaster : MonoBehaviour { }
}
