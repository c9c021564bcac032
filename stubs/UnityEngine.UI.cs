// Stand-in for Unity's UI types (Canvas, RectTransform, UI.Image, EventSystems.EventSystem,
// CanvasGroup): only the members the plug-in calls. Screen-space overlay canvases map world
// corners straight to screen pixels.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class RectTransform : Component
    {
        // The rectangle in world units, y running up.
        public Rect worldRect;

        public void GetWorldCorners(Vector3[] corners)
        {
            corners[0] = new Vector3(worldRect.x, worldRect.y, 0f);
            corners[1] = new Vector3(worldRect.x, worldRect.yMax, 0f);
            corners[2] = new Vector3(worldRect.xMax, worldRect.yMax, 0f);
            corners[3] = new Vector3(worldRect.xMax, worldRect.y, 0f);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
        public Canvas canvas;
        public RectTransform rectTransform;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour { }
}
