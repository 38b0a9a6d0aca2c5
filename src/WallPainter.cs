/*
 * Paints on walls: smooth value noise for the portrait's backgrounds, and the texture of the wall
 * writing. Writing lays each line of text, centred, in a small block font of 5x7 cells, with a
 * rough brush dab for every filled cell, accents over their letters and paint that runs down
 * from some cells. The texture is transparent where there is no paint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Anomalias
{
    internal static class WallPainter
    {
        /// <summary>
        /// w*h values of about 0..1: random values on a grid every scale pixels, blended smoothly in
        /// between. Draws (w/scale+2)*(h/scale+2) numbers from rnd.
        /// </summary>
        internal static float[] Noise(int w, int h, int scale, System.Random rnd)
        {
            int gw = w / scale + 2, gh = h / scale + 2;
            var grid = new float[gw * gh];
            for (int i = 0; i < grid.Length; i++) grid[i] = (float)rnd.NextDouble();
            var o = new float[w * h];
            for (int y = 0; y < h; y++)
            {
                int gy = y / scale;
                float fy = Smooth((y % scale) / (float)scale);
                for (int x = 0; x < w; x++)
                {
                    int gx = x / scale;
                    float fx = Smooth((x % scale) / (float)scale);
                    float a = grid[gy * gw + gx] + (grid[gy * gw + gx + 1] - grid[gy * gw + gx]) * fx;
                    float b = grid[(gy + 1) * gw + gx] + (grid[(gy + 1) * gw + gx + 1] - grid[(gy + 1) * gw + gx]) * fx;
                    o[y * w + x] = a + (b - a) * fy;
                }
            }
            return o;
        }

        private static float Smooth(float t) => t * t * (3f - 2f * t);

        // Letra: siete filas de cinco puntos, cada fila en dos cifras hexadecimales (bit 4 = izquierda).
        private const string Font =
            "A0E11111F111111B1E11111E11111EC0E11101010110ED1E11111111111EE1F10101E10101FF1F10101E101010" +
            "G0E11101711110FH1111111F111111I0E04040404040EJ0702020202120CK11121418141211L1010101010101F" +
            "M111B1515111111N11111915131111O0E11111111110EP1E11111E101010Q0E11111115120DR1E11111E141211" +
            "S0F10100E01011ET1F040404040404U1111111111110EV11111111110A04W1111111515150AX11110A040A1111" +
            "Y11110A04040404Z1F01020408101F00E11131519110E1040C040404040E20E11010204081F31F02040201110E" +
            "402060A121F020251F101E0101110E60608101E11110E71F01020408080880E11110E11110E90E11110F01020C" +
            "?0E110102040004!04040404040004.00000000000C0C-0000001F000000";

        private static readonly Dictionary<char, byte[]> Glyphs = Parse();

        private static Dictionary<char, byte[]> Parse()
        {
            var g = new Dictionary<char, byte[]>();
            for (int i = 0; i + 15 <= Font.Length; i += 15)
                g[Font[i]] = Enumerable.Range(0, 7).Select(r => byte.Parse(Font.Substring(i + 1 + r * 2, 2), NumberStyles.HexNumber)).ToArray();
            return g;
        }

        /// <summary>
        /// A 512x256 texture with the lines of text ('\n' between them) painted in paint, on a
        /// transparent grey. The same text and seed paint the same texture.
        /// </summary>
        internal static Texture2D Writing(string text, Color paint, int seed)
        {
            const int W = 512, H = 256;
            var rnd = new System.Random(seed);
            var alpha = new float[W * H];
            string[] lines = text.Split('\n');
            float lineH = H / (float)lines.Length;
            for (int l = 0; l < lines.Length; l++)
            {
                string s = lines[l].ToUpperInvariant().Normalize(NormalizationForm.FormD);
                int n = s.Count(c => !IsMark(c));
                if (n == 0) continue;
                // dos celdas de margen arriba para las tildes
                float cell = Math.Min(lineH / 10f, W * 0.92f / (n * 6f));
                float x0 = (W - (n * 6 - 1) * cell) / 2f, y0 = l * lineH + (lineH - 9f * cell) / 2f + 2f * cell;
                int k = -1;
                foreach (char ch in s)
                {
                    if (IsMark(ch)) { if (k >= 0) Accent(alpha, ch, x0 + k * 6 * cell, y0, cell, rnd); continue; }
                    k++;
                    if (ch == ' ') continue;
                    byte[] rows = Glyphs.TryGetValue(ch, out var gl) ? gl : Glyphs['?'];
                    // cada letra un poco torcida, como pintada a mano
                    float gx = x0 + k * 6 * cell, gy = y0 + (float)(rnd.NextDouble() - 0.5) * cell * 0.8f;
                    for (int r = 0; r < 7; r++)
                        for (int c = 0; c < 5; c++)
                        {
                            if ((rows[r] & (16 >> c)) == 0) continue;
                            float cx = gx + (c + 0.5f) * cell, cy = gy + (r + 0.5f) * cell;
                            Dab(alpha, W, H, cx, cy, cell * 0.8f, rnd);
                            // chorreones: la pintura cae desde algunas celdas
                            if (rnd.NextDouble() < (r == 6 ? 0.3 : 0.05))
                            {
                                float len = cell * (1f + (float)rnd.NextDouble() * 4f);
                                for (float d = 0; d < len; d += cell * 0.2f) Dab(alpha, W, H, cx, cy + d, cell * 0.22f * (1f - d / len * 0.5f), rnd);
                            }
                        }
                }
            }
            var wall = new Color(0.35f, 0.35f, 0.33f, 0f);
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    // las filas de la textura van de abajo arriba
                    px[(H - 1 - y) * W + x] = Color.Lerp(wall, paint, alpha[y * W + x]);
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, true);
            tex.SetPixels32(px);
            tex.Apply(true);
            return tex;
        }

        private static bool IsMark(char c) => CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark;

        // Tilde aguda, virgulilla o diéresis sobre la letra que empieza en gx.
        private static void Accent(float[] a, char mark, float gx, float gy, float cell, System.Random rnd)
        {
            float[][] pts = mark == '\u0301' ? new[] { new[] { 3f, -2f }, new[] { 2.5f, -1.5f }, new[] { 2f, -1f } }
                : mark == '\u0303' ? new[] { new[] { 0.5f, -1f }, new[] { 1.5f, -2f }, new[] { 2.5f, -1f }, new[] { 3.5f, -2f } }
                : mark == '\u0308' ? new[] { new[] { 1f, -1.5f }, new[] { 3f, -1.5f } }
                : new float[0][];
            foreach (var p in pts) Dab(a, 512, 256, gx + (p[0] + 0.5f) * cell, gy + (p[1] + 0.5f) * cell, cell * 0.5f, rnd);
        }

        // Pincelada redonda de borde irregular; el resultado es el máximo con lo que ya había.
        private static void Dab(float[] a, int w, int h, float cx, float cy, float r, System.Random rnd)
        {
            float edge = r * (0.75f + 0.25f * (float)rnd.NextDouble());
            for (int y = Math.Max(0, (int)(cy - r)); y <= Math.Min(h - 1, (int)(cy + r)); y++)
                for (int x = Math.Max(0, (int)(cx - r)); x <= Math.Min(w - 1, (int)(cx + r)); x++)
                {
                    float d = (float)Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                    float v = Mathf.Clamp01((r - d) / (r - edge + 0.5f)) * (0.85f + 0.15f * (float)rnd.NextDouble());
                    if (v > a[y * w + x]) a[y * w + x] = v;
                }
        }
    }
}
