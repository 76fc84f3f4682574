// Stand-in for uGUI's Graphic, MaskableGraphic and VertexHelper (UnityEngine.UI): colour, material and mesh data held; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material _defaultMaterial;

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;

        public virtual Color color
        {
            get => m_Color;
            // Setting the colour only stores it; Unity's Graphic also marks the vertices dirty
            // when the colour changes.
            set => m_Color = value;
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        private static Material defaultMaterial => _defaultMaterial ??= new Material(Shader.Find("UI/Default"));

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            // Unity's setter also marks the material dirty when it changes; this one only stores
            // it.
            set => m_Material = value;
        }

        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas => GetComponentInParent<Canvas>();

        /// <summary>Nothing is drawn in the stand-in, so marking the graphic for a redraw has no effect.</summary>
        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
        }

        public virtual void SetVerticesDirty()
        {
        }

        /// <summary>
        /// This only clears the helper; Unity's Graphic fills it with a quad covering the rect in
        /// the graphic's colour.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>Collects the vertices and triangles a graphic builds for its mesh.</summary>
    public class VertexHelper
    {
        private readonly List<UIVertex> _vertices = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();

        public void Clear()
        {
            _vertices.Clear();
            _indices.Clear();
        }

        public void AddVert(UIVertex v)
        {
            _vertices.Add(v);
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            var vertex = UIVertex.simpleVert;
            vertex.position = position;
            vertex.color = color;
            vertex.uv0 = uv0;
            _vertices.Add(vertex);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }
    }
}

namespace UnityEngine
{
    /// <summary>Stand-in for Unity's UIVertex: one vertex of a UI mesh.</summary>
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector2 uv0;

        public static UIVertex simpleVert = new UIVertex
        {
            position = Vector3.zero,
            color = new Color32(255, 255, 255, 255),
            uv0 = Vector2.zero
        };
    }
}
