/*
 * The portrait's image work, kept free of engine objects so it can run on a thread-pool worker.
 * Img holds RGB floats row by row from the bottom row up, as textures keep them. FromRGBA fits a
 * face into the canvas size, Apply returns the face made wrong for a stage (the same result for
 * the same seed and stage, and each stage further gone than the one before), and ToRGBA turns an
 * image back into the raw RGBA bytes that Texture2D.SetPixelData takes.
 */
using System;

namespace Anomalias
{
    internal sealed class Img
    {
        internal readonly int W, H;
        /// <summary>
        /// Three floats (0..1) per pixel, rows from the bottom up.
        /// </summary>
        internal readonly float[] P;

        internal Img(int w, int h) { W = w; H = h; P = new float[w * h * 3]; }

        /// <summary>
        /// Bilinear sample at pixel coordinates, clamped at the edges, into rgb.
        /// </summary>
        internal void Sample(float x, float y, float[] rgb)
        {
            x = Math.Max(0f, Math.Min(W - 1f, x));
            y = Math.Max(0f, Math.Min(H - 1f, y));
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, W - 1), y1 = Math.Min(y0 + 1, H - 1);
            float fx = x - x0, fy = y - y0;
            for (int c = 0; c < 3; c++)
            {
                float a = P[(y0 * W + x0) * 3 + c] * (1 - fx) + P[(y0 * W + x1) * 3 + c] * fx;
                float b = P[(y1 * W + x0) * 3 + c] * (1 - fx) + P[(y1 * W + x1) * 3 + c] * fx;
                rgb[c] = a * (1 - fy) + b * fy;
            }
        }
    }

    // La cara se va estropeando por etapas: pierde el color, se le hunden los ojos, se derrite
    // hacia abajo y al final se rompe en franjas.
    internal static class PortraitFx
    {
        /// <summary>
        /// Fits sw x sh RGBA bytes into w x h by covering: the face is scaled until it fills the
        /// canvas, and what sticks out at the sides or the top and bottom is cut off equally.
        /// </summary>
        internal static Img FromRGBA(byte[] px, int sw, int sh, int w, int h)
        {
            var src = new Img(sw, sh);
            for (int i = 0; i < sw * sh; i++)
                for (int c = 0; c < 3; c++) src.P[i * 3 + c] = px[i * 4 + c] / 255f;
            float scale = Math.Max((float)w / sw, (float)h / sh);
            float ox = (sw - w / scale) / 2f, oy = (sh - h / scale) / 2f;
            var dst = new Img(w, h);
            var rgb = new float[3];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    src.Sample(ox + (x + 0.5f) / scale - 0.5f, oy + (y + 0.5f) / scale - 0.5f, rgb);
                    Array.Copy(rgb, 0, dst.P, (y * w + x) * 3, 3);
                }
            return dst;
        }

        /// <summary>
        /// A new image, src worsened for stage 1, 2, 3... The strength t = 1 - 1/(1 + 0.35*stage)
        /// rises with every stage and never reaches 1, so a later stage is always worse. Stage 2
        /// adds the hollow eyes, 3 the melting, 4 the broken bands. Touches no engine object.
        /// </summary>
        internal static Img Apply(Img src, int stage, int seed)
        {
            var rnd = new Random(seed);
            int w = src.W, h = src.H;
            float t = 1f - 1f / (1f + 0.35f * stage);
            // derretido: cada columna cae un poco distinto, más cuanto más abajo de los ojos
            float[] drop = WallPainter.Noise(w, 1, Math.Max(4, w / 12), rnd);
            // franjas rotas: filas desplazadas a un lado
            var shift = new float[h];
            if (stage >= 4)
                for (int b = 0; b < stage * 2; b++)
                {
                    int y0 = rnd.Next(h), len = 2 + rnd.Next(12);
                    float dx = (rnd.Next(2) == 0 ? -1 : 1) * (5 + rnd.Next(36)) * t;
                    for (int y = y0; y < Math.Min(h, y0 + len); y++) shift[y] += dx;
                }
            var o = new Img(w, h);
            var rgb = new float[3];
            for (int y = 0; y < h; y++)
            {
                float v = (float)y / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (float)x / w - 0.5f;
                    float sy = y;
                    if (stage >= 3 && v < 0.55f) sy += h * 0.1f * t * (0.55f - v) / 0.55f * (0.4f + drop[x]);
                    src.Sample(x - shift[y], sy, rgb);
                    // sin color: hacia un gris verdoso
                    float grey = rgb[0] * 0.3f + rgb[1] * 0.59f + rgb[2] * 0.11f;
                    float r = Lerp(rgb[0], grey * 0.9f, 0.9f * t), g = Lerp(rgb[1], grey, 0.9f * t), bl = Lerp(rgb[2], grey * 0.85f, 0.9f * t);
                    // oscurece hacia los bordes
                    float dark = 1f - 0.6f * t * Math.Min(1f, (u * u + (v - 0.55f) * (v - 0.55f)) * 4f);
                    if (stage >= 2)
                    {
                        // ojos hundidos: dos huecos negros que crecen con la etapa
                        foreach (float ex in new[] { -0.1f, 0.1f })
                        {
                            float du = (u - ex) / (0.05f + 0.05f * t), dv = (v - 0.6f) / (0.03f + 0.03f * t);
                            float d = (float)Math.Sqrt(du * du + dv * dv);
                            if (d < 1f) dark *= 1f - (0.5f + 0.5f * t) * Math.Min(1f, (1f - d) / 0.7f);
                        }
                    }
                    float grain = ((float)rnd.NextDouble() - 0.5f) * 0.1f * t;
                    int i = (y * w + x) * 3;
                    o.P[i] = r * dark + grain;
                    o.P[i + 1] = g * dark + grain;
                    o.P[i + 2] = bl * dark + grain;
                }
            }
            return o;
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// Exactly W*H*4 bytes in the image's row order, alpha 255.
        /// </summary>
        internal static byte[] ToRGBA(Img img)
        {
            var o = new byte[img.W * img.H * 4];
            for (int i = 0; i < img.W * img.H; i++)
            {
                for (int c = 0; c < 3; c++) o[i * 4 + c] = (byte)Math.Round(Math.Max(0f, Math.Min(1f, img.P[i * 3 + c])) * 255f);
                o[i * 4 + 3] = 255;
            }
            return o;
        }
    }
}
