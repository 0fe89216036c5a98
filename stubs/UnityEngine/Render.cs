// Stand-in for the Unity engine (UnityEngine.dll): textures with a plain pixel buffer, and the smallest software
// drawing (GL.Clear, GL.LoadPixelMatrix, Graphics.DrawTexture, Texture2D.ReadPixels) that reads back like a GPU would.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        Color32[] pixels;
        public int width { get; internal set; }
        public int height { get; internal set; }
        // Rows from the bottom, like Unity's pixel order.
        internal Color32[] Pixels { get { return pixels ?? (pixels = new Color32[width * height]); } }
    }

    public partial class Texture2D : Texture
    {
        static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture
        {
            get
            {
                if ((object)white != null) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < 16; i++) white.Pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }
        public Color32[] GetPixels32() { return (Color32[])Pixels.Clone(); }

        // Copies from RenderTexture.active; source.y counts from the bottom.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            // With no active render texture this stub copies nothing, whereas Unity reads from the
            // screen instead.
            if ((object)rt == null) return;
            int sx0 = (int)source.x, sy0 = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = sx0 + i, sy = sy0 + j, dx = destX + i, dy = destY + j;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    Pixels[dy * width + dx] = rt.Pixels[sy * rt.width + sx];
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        /// <summary>
        /// depth is ignored, as the stub keeps only colour pixels; Unity creates a depth buffer of
        /// that many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Release does nothing here and the pixels stay, whereas Unity frees the texture's GPU
        /// memory.
        /// </summary>
        public void Release() { }
    }

    public static partial class Graphics
    {
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }

        // Draws the texture's sourceRect (normalised, from the bottom) into screenRect (pixel-matrix space, rect top at
        // yMin as in Unity's GUI convention) on the active render texture; colour modulates with neutral 0.5, alpha blends over.
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color, Material mat)
        {
            // The border arguments and the material are ignored, so there is no nine-slice or
            // custom-shader drawing as in Unity.
            var rt = RenderTexture.active;
            if ((object)rt == null || (object)texture == null || screenRect.width == 0 || screenRect.height == 0) return;
            float l, r, b, t;
            GL.Matrix(rt, out l, out r, out b, out t);
            int y0, y1, x0, x1;
            Span(screenRect.y, screenRect.height, b, t, rt.height, out y0, out y1);
            Span(screenRect.x, screenRect.width, l, r, rt.width, out x0, out x1);
            for (int py = y0; py < y1; py++)
            {
                float fy = (b + (py + 0.5f) / rt.height * (t - b) - screenRect.y) / screenRect.height;
                if (fy < 0 || fy >= 1) continue;
                for (int px = x0; px < x1; px++)
                {
                    float fx = (l + (px + 0.5f) / rt.width * (r - l) - screenRect.x) / screenRect.width;
                    if (fx < 0 || fx >= 1) continue;
                    float u = sourceRect.x + fx * sourceRect.width, v = sourceRect.y + (1 - fy) * sourceRect.height;
                    int tx = Mathf.Clamp((int)Math.Floor(u * texture.width), 0, texture.width - 1);
                    int ty = Mathf.Clamp((int)Math.Floor(v * texture.height), 0, texture.height - 1);
                    Color s = texture.Pixels[ty * texture.width + tx];
                    s = new Color(Mathf.Clamp01(s.r * color.r * 2), Mathf.Clamp01(s.g * color.g * 2), Mathf.Clamp01(s.b * color.b * 2), Mathf.Clamp01(s.a * color.a * 2));
                    Color d = rt.Pixels[py * rt.width + px];
                    float a = s.a + d.a * (1 - s.a);
                    rt.Pixels[py * rt.width + px] = a <= 0 ? new Color(0, 0, 0, 0) : new Color(
                        (s.r * s.a + d.r * d.a * (1 - s.a)) / a, (s.g * s.a + d.g * d.a * (1 - s.a)) / a, (s.b * s.a + d.b * d.a * (1 - s.a)) / a, a);
                }
            }
        }

        // The pixel rows (or columns) that the rectangle can touch, clamped to the texture.
        static void Span(float start, float size, float lo, float hi, int pixels, out int from, out int to)
        {
            float a = (start - lo) / (hi - lo) * pixels, c = (start + size - lo) / (hi - lo) * pixels;
            from = Math.Max(0, (int)Math.Floor(Math.Min(a, c)) - 1);
            to = Math.Min(pixels, (int)Math.Ceiling(Math.Max(a, c)) + 1);
        }
    }

    public static partial class GL
    {
        static float[] matrix;   // left, right, bottom, top; null = the render texture's own pixels, y up
        static readonly Stack<float[]> saved = new Stack<float[]>();

        internal static void Matrix(RenderTexture rt, out float l, out float r, out float b, out float t)
        {
            if (matrix == null) { l = 0; r = rt.width; b = 0; t = rt.height; return; }
            l = matrix[0]; r = matrix[1]; b = matrix[2]; t = matrix[3];
        }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            var rt = RenderTexture.active;
            // clearDepth is ignored because there is no depth buffer; Unity clears depth when it
            // is true.
            if (!clearColor || (object)rt == null) return;
            Color32 c = backgroundColor;
            for (int i = 0; i < rt.Pixels.Length; i++) rt.Pixels[i] = c;
        }
        public static void PushMatrix() { saved.Push(matrix); }
        public static void PopMatrix() { matrix = saved.Count > 0 ? saved.Pop() : null; }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { matrix = new[] { left, right, bottom, top }; }
    }
}
