// Stand-in for Unity's Transform, RectTransform, Canvas and Screen: a hierarchy with world
// positions, and UI rects laid out from centred anchors on a screen-sized root canvas.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 position;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform != null)
                    parentTransform.children.Remove(this);
                parentTransform = value;
                if (value != null)
                    value.children.Add(this);
            }
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform item = this; item != null; item = item.parent)
                if (item == ancestor)
                    return true;
            return false;
        }

        /// <summary>
        /// Finds a descendant by a path of child names such as "a/b".
        /// </summary>
        public Transform Find(string path)
        {
            Transform item = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in item.children)
                    if (child.name == part)
                        next = child;
                if (next == null)
                    return null;
                item = next;
            }
            return item;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;

        /// <summary>
        /// Corners in screen pixels, y up: bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect area = ScreenArea();
            fourCornersArray[0] = new Vector3(area.x, area.y, 0f);
            fourCornersArray[1] = new Vector3(area.x, area.yMax, 0f);
            fourCornersArray[2] = new Vector3(area.xMax, area.yMax, 0f);
            fourCornersArray[3] = new Vector3(area.xMax, area.y, 0f);
        }

        /// <summary>
        /// A root covers the screen; a child sits at its parent's centre plus anchoredPosition.
        /// </summary>
        private Rect ScreenArea()
        {
            RectTransform container = parent as RectTransform;
            if (container == null)
                return new Rect(0f, 0f, Screen.width, Screen.height);
            Vector2 centre = container.ScreenArea().center;
            return new Rect(centre.x + anchoredPosition.x - sizeDelta.x * pivot.x,
                centre.y + anchoredPosition.y - sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
    }

    public sealed class CanvasGroup : Behaviour
    {
    }

    public sealed class Camera : Behaviour
    {
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }
}
