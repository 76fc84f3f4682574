/*
 * Copies the pixels of a RenderTexture into a new Texture2D of the same size, choosing a texture
 * format that matches the render texture's format.
 */
using UnityEngine;

namespace Utility
{
    public static class RenderTextureToTexture2D
    {
        public static Texture2D ConvertRenderTextureToTexture2D(RenderTexture renderTexture)
        {
            TextureFormat finalFormat;

            // Float and half targets keep their precision, the integer format maps to RGBA32, and
            // any other format falls back to ARGB32 with a warning instead of failing.
            switch (renderTexture.format)
            {
                case RenderTextureFormat.ARGBFloat:
                    finalFormat = TextureFormat.RGBAFloat;
                    break;
                case RenderTextureFormat.ARGBHalf:
                    finalFormat = TextureFormat.RGBAHalf;
                    break;
                case RenderTextureFormat.ARGBInt:
                    finalFormat = TextureFormat.RGBA32;
                    break;
                case RenderTextureFormat.ARGB32:
                    finalFormat = TextureFormat.ARGB32;
                    break;
                default:
                    finalFormat = TextureFormat.ARGB32;
                    Debug.LogWarning("Unsupported RenderTextureFormat.");
                    break;
            }

            return ConvertRenderTextureToTexture2D(renderTexture, finalFormat);
        }

        static Texture2D ConvertRenderTextureToTexture2D(RenderTexture rt, TextureFormat format)
        {
            Texture2D texture = new Texture2D(rt.width, rt.height, format, false);
            Rect rect = Rect.MinMaxRect(0, 0, texture.width, texture.height);
            // ReadPixels copies from the active render target, so rt is made active first; it is
            // cleared again once the whole rect has been read into the texture at (0, 0).
            RenderTexture.active = rt;

            texture.ReadPixels(rect, 0, 0);
            RenderTexture.active = null;
            return texture;
        }
    }
}
