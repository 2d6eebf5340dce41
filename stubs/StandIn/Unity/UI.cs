// Stands in for UnityEngine.EventSystems (pointer events and handlers) and UnityEngine.UI (Graphic, Image,
// RawImage, Selectable, Button, ScrollRect, RectMask2D, ColorBlock, VertexHelper). StandIn.Engine raycasts,
// dispatches the pointer events and rebuilds the meshes.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    // A left-button or wheel pointer event; StandIn.Engine makes them. Canvases here draw over the screen: no camera.
    public class PointerEventData
    {
        internal PointerEventData() { }
        public Vector2 position { get; internal set; }
        public Vector2 scrollDelta { get; internal set; }
        public Camera pressEventCamera => null;
    }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler { void OnScroll(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;
    }

    // Collects a graphic's mesh; read back with currentVertCount and GetUIVertexStream.
    public class VertexHelper
    {
        readonly List<UIVertex> _verts = new List<UIVertex>();
        readonly List<int> _indices = new List<int>();
        public int currentVertCount => _verts.Count;
        public void Clear() { _verts.Clear(); _indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => _verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }
        // The vertices of every triangle in order, three per triangle.
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in _indices) stream.Add(_verts[i]);
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        Color _color = Color.white;
        [NonSerialized] internal bool dirty = true;
        [NonSerialized] internal VertexHelper mesh;
        public Color color { get => _color; set { _color = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// The base graphic has no texture here, unlike Unity, where Graphic.mainTexture gives a
        /// white texture.
        /// </summary>
        public virtual Texture mainTexture => null;
        public virtual void SetVerticesDirty() => dirty = true;
        // A quad over the rect in the graphic's colour.
        protected internal virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform.rect;
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Only Simple and Sliced exist here, and Sliced is drawn as the plain quad of Graphic,
        /// unlike Unity, which slices the sprite's borders and also has Tiled and Filled.
        /// </summary>
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        /// <summary>
        /// An Image with no sprite gives null here, unlike Unity, which falls back to the
        /// material's texture or a white texture.
        /// </summary>
        public override Texture mainTexture => sprite != null ? sprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
    }

    public class RectMask2D : MonoBehaviour { }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        /// <summary>
        /// A new Selectable starts with an all-zero ColorBlock here, unlike Unity, which starts
        /// from ColorBlock.defaultColorBlock.
        /// </summary>
        public ColorBlock colors { get; set; }
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>
        /// Every click invokes onClick here, unlike Unity, which ignores clicks that are not
        /// left-button and clicks on a button that is inactive or not interactable.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) => onClick.Invoke();
    }

    public class ScrollRect : MonoBehaviour, IScrollHandler
    {
        public enum MovementType { Clamped }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        RectTransform View => viewport != null ? viewport : (RectTransform)transform;
        // The content's rect in the view's local space.
        Rect ContentInView()
        {
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Matrix4x4 m = View.worldToLocalMatrix;
            Vector3 lo = m.MultiplyPoint3x4(corners[0]), hi = m.MultiplyPoint3x4(corners[2]);
            return Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
        }
        // 0 at the bottom, 1 at the top; clamped to that range.
        public float verticalNormalizedPosition
        {
            get
            {
                Rect c = ContentInView(), v = View.rect;
                if (c.height <= v.height) return v.yMin > c.yMin ? 1f : 0f;
                return (v.yMin - c.yMin) / (c.height - v.height);
            }
            set
            {
                value = Mathf.Clamp01(value);
                Rect c = ContentInView(), v = View.rect;
                float before = verticalNormalizedPosition;
                float target = v.yMin - value * (c.height - v.height);
                // The move is made in the content's parent space, measured here in the view's.
                float scale = (content.parent != null ? content.parent.lossyScale.y : 1f) / View.lossyScale.y;
                content.anchoredPosition += new Vector2(0f, (target - c.yMin) / scale);
                if (!Mathf.Approximately(before, verticalNormalizedPosition)) onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
            }
        }

        // The wheel moves the content scrollSensitivity units a step (up the wheel towards the top),
        // within its ends.
        public void OnScroll(PointerEventData eventData)
        {
            Rect c = ContentInView(), v = View.rect;
            if (vertical && c.height > v.height) verticalNormalizedPosition += eventData.scrollDelta.y * scrollSensitivity / (c.height - v.height);
        }
    }
}
