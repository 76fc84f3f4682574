/*
 * Draws line graphs over a grid into a new Texture2D. GetGraphsTexture binds a temporary
 * RenderTexture and sets an internal colored shader pass. RenderGraph then issues immediate-mode
 * GL lines or quads in pixel space. Finally the pixels are copied into the texture and the render
 * target is released. Grid values map to pixels through GraphGrid.GetGridScaleFactor.
 */
using System.Linq;
using UnityEngine;

namespace UI.Utility
{
    public static class GraphsUtility
    {
        private static Material _material;

        public static Texture2D GetGraphsTexture(int width, int height, Graph[] graphs, GraphGrid grid, int gridLineThickness = 1, int lineThickness = 1)
        {
            _material = new Material(Shader.Find("Hidden/Internal-Colored"));
            _material.hideFlags = HideFlags.HideAndDontSave;
            _material.shader.hideFlags = HideFlags.HideAndDontSave;
            Texture2D texture2D = new Texture2D(width, height);
            RenderTexture rt = RenderTexture.GetTemporary(width, height);
            // ReadPixels copies from RenderTexture.active, so the target stays active through the
            // drawing and the copy and is unbound only afterwards.
            RenderTexture.active = rt;
            _material.SetPass(0);
            RenderGraph(width, height, graphs, grid, lineThickness, gridLineThickness);
            texture2D.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            // Apply uploads the copied pixels to the GPU, and false skips mipmap recalculation.
            texture2D.Apply(false);
            RenderTexture.active = null;
            RenderTexture.ReleaseTemporary(rt);
            return texture2D;
        }

        private static void RenderGraph(int width,int height, Graph[] graphs, GraphGrid grid, int graphLineThickness, int gridLineThickness)
        {
            GL.Clear(true, true, Color.clear);
            GL.PushMatrix();
            // Sets up pixel coordinates with 0 at the top and height at the bottom of the target.
            GL.LoadPixelMatrix(0, width, height, 0);
            Vector2 scale = grid.GetGridScaleFactor(width, height);
            //Draw Grid
            GL.Begin((gridLineThickness > 1) ? GL.QUADS : GL.LINES);
            GL.Color(grid.color);
            // Steps are truncated to int and must be at least 1, or the loop never advances; lines
            // run from min up to, but not including, max. A thickness above 1 draws each line as a
            // quad from x - thickness/2 to x + thickness % 2, with the corners listed in order
            // around it.
            for (int xValue = (int)grid.min.x; xValue < grid.max.x; xValue+=(int)grid.step.x)
            {
                int x = (int)((xValue - grid.min.x) * scale.x);
                ClampedVertex(x - gridLineThickness/2, 0, width, height);
                ClampedVertex(x - gridLineThickness/2, height, width, height);
                if (gridLineThickness > 1)
                {
                    ClampedVertex(x + gridLineThickness % 2, height, width, height);
                    ClampedVertex(x + gridLineThickness % 2, 0, width, height);
                }
            }
            for (int yValue = (int)grid.min.y; yValue < grid.max.y; yValue += (int)grid.step.y)
            {
                int y = (int) ((yValue - grid.min.y) * scale.y);
                ClampedVertex(0, y - gridLineThickness/2, width, height);
                ClampedVertex(width, y - gridLineThickness/2, width, height);
                if (gridLineThickness > 1)
                {
                    ClampedVertex(width, y + gridLineThickness % 2, width, height);
                    ClampedVertex(0, y + gridLineThickness % 2, width, height);
                }
            }
            GL.End();
            
            foreach (Graph graph in graphs)
            {
                GL.Begin((graphLineThickness > 1) ? GL.QUADS : GL.LINES);
                GL.Color(graph.color);
                Vector2Int? prevPoint=null;
                // Points outside the grid bounds are skipped, with the bounds themselves counted
                // as inside, so a segment joins the nearest kept neighbours.
                foreach (Vector2Int point in graph.points.Where(p => grid.max.x >= p.x && grid.max.y >= p.y && grid.min.x <= p.x && grid.min.y <= p.y))
                {
                    // Flips y so larger values draw higher; both axes are offset by grid.min, like
                    // the grid lines.
                    var newPoint = new Vector2Int((int)((point.x - grid.min.x) * scale.x),(int)(height- (point.y - grid.min.y) * scale.y));
                    if (prevPoint != null)
                    {
                        // Each side is offset by half the thickness along the segment's normal.
                        // For example, (0,0) to (10,0) with thickness 4 gives dir (0,2) and quad
                        // corners (0,2), (10,2), (10,-2) and (0,-2). With thickness 1, both line
                        // vertices shift by half a pixel.
                        var dir = Vector2
                            .Perpendicular((Vector2) (newPoint - prevPoint.Value)).normalized * graphLineThickness/2f;
                        VertexByVector(prevPoint.Value+dir);
                        VertexByVector(newPoint+dir);
                        if (graphLineThickness > 1)
                        {
                            VertexByVector(newPoint-dir);
                            VertexByVector(prevPoint.Value-dir);
                        }
                    }

                    prevPoint = newPoint;
                }
                GL.End();
            }
            GL.PopMatrix();
        }

        private static void ClampedVertex(int x, int y, int width, int height)
        {
            GL.Vertex(new Vector3(x, y));
        }
        private static void VertexByVector(Vector2 vector)
        {
            GL.Vertex(vector);
        }

        public struct GraphGrid
        {
            public Vector2 min;
            public Vector2 step;
            public Vector2 max;
            public Color color;
            public GraphGrid(int xMin, int yMin, int xMax, int yMax, int xStep, int yStep)
            {
                min = new Vector2(xMin, yMin);
                max = new Vector2(xMax, yMax);
                step = new Vector2(xStep, yStep);
                color = Color.gray;
            }

            public Vector2 GetGridScaleFactor(float rectWidth, float rectHeight)
            {
                // Gives pixels per grid unit; for example, min (0,0) and max (100,50) in a 200 by
                // 100 target give (2, 2). max must differ from min on both axes.
                var range = max - min;
                range = new Vector2(range.x, range.y);
                return new Vector2(rectWidth/range.x, rectHeight/range.y);
            }

            public float[] GetXAxisArray()
            {
                var resultList = new System.Collections.Generic.List<float>();
                // Includes max when the steps land on it, so 0 to 10 by 5 gives 0, 5 and 10; step
                // must be positive.
                for (var value = min.x; value <= max.x; value += step.x)
                {
                    resultList.Add(value);
                }

                return resultList.ToArray();
            }
            
            public float[] GetYAxisArray()
            {
                var resultList = new System.Collections.Generic.List<float>();
                for (var value = min.y; value <= max.y; value += step.y)
                {
                    resultList.Add(value);
                }

                return resultList.ToArray();
            }
        }

        public struct Graph
        {
            public Color color;
            public Vector2Int[] points;
        }
    }
}
