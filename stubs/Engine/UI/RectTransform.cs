// Stand-in for Unity's RectTransform, Canvas and CanvasRenderer: a RectTransform stores anchors, pivot, size and
// position, and computes its rect from its parent's rect (a root object with a Canvas spans the screen).
namespace UnityEngine
{
    public partial class Canvas : Behaviour { }
    public partial class CanvasRenderer : Component { }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        // Lower-left and upper-right corners relative to the anchors.
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 o = offsetMin; float dx = value.x - o.x, dy = value.y - o.y;
                sizeDelta = new Vector2(sizeDelta.x - dx, sizeDelta.y - dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * (1f - pivot.x), anchoredPosition.y + dy * (1f - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 o = offsetMax; float dx = value.x - o.x, dy = value.y - o.y;
                sizeDelta = new Vector2(sizeDelta.x + dx, sizeDelta.y + dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * pivot.x, anchoredPosition.y + dy * pivot.y);
            }
        }

        RectTransform ParentRect => parent as RectTransform;
        bool IsRootCanvas => ParentRect == null && GetComponent<Canvas>() != null;

        // The parent's rect; the screen for a root canvas; nothing for any other root.
        Rect Container()
        {
            if (ParentRect != null) return ParentRect.rect;
            return IsRootCanvas ? new Rect(0f, 0f, Screen.width, Screen.height) : new Rect(0f, 0f, 0f, 0f);
        }

        public Rect rect
        {
            get
            {
                Rect c = IsRootCanvas ? new Rect(0f, 0f, 0f, 0f) : Container();
                Vector2 size = IsRootCanvas ? new Vector2(Screen.width, Screen.height)
                    : new Vector2(c.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, c.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Position of the pivot in the parent's space, from the anchors (a root canvas sits at the screen centre).
        Vector3 PivotInParent()
        {
            if (IsRootCanvas) return new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            if (ParentRect == null) return localPosition;
            Rect c = Container();
            float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x, ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
            return new Vector3(c.x + c.width * ax + anchoredPosition.x, c.y + c.height * ay + anchoredPosition.y, localPosition.z);
        }

        // Corners (bottom-left, top-left, top-right, bottom-right) in world space; for a screen-space canvas, screen pixels.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = ToWorld(new Vector3(r.x, r.y, 0f));
            fourCornersArray[1] = ToWorld(new Vector3(r.x, r.y + r.height, 0f));
            fourCornersArray[2] = ToWorld(new Vector3(r.x + r.width, r.y + r.height, 0f));
            fourCornersArray[3] = ToWorld(new Vector3(r.x + r.width, r.y, 0f));
        }

        Vector3 ToWorld(Vector3 p)
        {
            for (RectTransform t = this; ;)
            {
                Vector3 s = t.localScale, o = t.PivotInParent();
                p = t.localRotation * new Vector3(p.x * s.x, p.y * s.y, p.z * s.z);
                p = new Vector3(p.x + o.x, p.y + o.y, p.z + o.z);
                if (t.ParentRect != null) { t = t.ParentRect; continue; }
                return t.IsRootCanvas || t.parent == null ? p : t.parent.TransformPoint(p);
            }
        }
    }
}
