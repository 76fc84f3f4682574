/*
 * Builds clamped Texture2D objects without mipmaps, using point or bilinear filtering, from colour
 * arrays, and turns a 2D height array into a greyscale texture by lerping from black to white.
 */
using UnityEngine;

namespace Utility {
    public static class TextureGenerator {

        public static Texture2D TextureFromColorMap(Color[] colorMap, int width, int height, bool filter = false) {
            return CreateTexture(width, height, TextureFormat.RGB24, colorMap, filter);
        }

        public static Texture2D CreateTexture(int width, int height, TextureFormat format, Color[] colorMap = null, bool filter = false) {
            Texture2D texture = new Texture2D(width, height, format, false) {
                filterMode = filter ? FilterMode.Bilinear : FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            if (colorMap != null) texture.SetPixels(colorMap);
            texture.Apply();

            return texture;
        }
        public static Texture2D TextureFromHeightMap(float[,] heightMap) {
            int height = heightMap.GetLength(0);
            int width = heightMap.GetLength(1);

            Color[] colorMap = new Color[width * height];
            for (int y = 0; y < width; y++) {
                for (int x = 0; x < height; x++) {
                    // Texture width is GetLength(0), so heightMap[x, y] lands in row y, column x.
                    // For example, a 4 by 2 array gives a 4-wide, 2-high texture, and heightMap[3,
                    // 1] goes to index 1*4+3 = 7. Color.Lerp clamps, so values outside 0..1 become
                    // black or white.
                    colorMap[y * height + x] = Color.Lerp(Color.black, Color.white, heightMap[x, y]);
                }
            }

            return TextureFromColorMap(colorMap, height, width);
        }
    }
}
