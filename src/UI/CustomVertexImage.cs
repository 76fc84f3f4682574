/*
 * Draws the image as an arbitrary quad: four caller-supplied corners replace the rect geometry,
 * each with a fixed UV corner and the image color.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class CustomVertexImage : Image
    {
        private Vector2 _vertex0;
        private Vector2 _vertex1;
        private Vector2 _vertex2;
        private Vector2 _vertex3;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Color32 opacity = color;
            
            vh.Clear();
            
            vh.AddVert(_vertex0, opacity, new Vector2(0, 0));
            vh.AddVert(_vertex1, opacity, new Vector2(0, 1));
            vh.AddVert(_vertex2, opacity, new Vector2(1, 1));
            vh.AddVert(_vertex3, opacity, new Vector2(1, 0));
            
            // Triangles 0-1-2 and 2-3-0 split the quad along the v0–v2 diagonal, so corners should
            // be given in order around the quad.
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// Only stores the corners and asks for no rebuild itself; they take effect the next time
        /// the mesh is populated.
        /// </summary>
        public void SetVertexes(Vector2 v0, Vector2 v1, Vector2 v2, Vector2 v3)
        {
            _vertex0 = v0;
            _vertex1 = v1;
            _vertex2 = v2;
            _vertex3 = v3;
        }
    }
}
