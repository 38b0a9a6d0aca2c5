/*
 * Portrait component: Create hangs a frame and canvas on a wall and picks a first image, then
 * PrepareNext readies the next image at once. The next image is either a fixed texture (mask,
 * silhouette or empty canvas) or raw pixels built by PortraitFx on a thread-pool worker from a
 * downscaled copy of a face. Update swaps only after the portrait has been seen and then left
 * unseen for a second, and only once the next image is ready. It then tilts the frame, plays a
 * synthesized creak and calls PrepareNext again. The worker and Update share nextPixels and
 * preparing, and OnDestroy frees the textures and materials this instance created.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Anomalias
{
    // Cuadro colgado en un pasillo. Cada vez que se deja de mirar cambia a un estado peor: la
    // imagen siguiente se calcula en un hilo (PortraitFx) y se aplica en el hilo principal
    // cuando el jugador ya no lo ve.
    internal class Retrato : MonoBehaviour
    {
        /// <summary>
        /// Size of generated images. A valid worker result is exactly IW*IH*4 = 360*480*4 = 691200
        /// bytes.
        /// </summary>
        private const int IW = 360, IH = 480;

        private List<Texture2D> faces = new List<Texture2D>();
        /// <summary>
        /// Downscaled sources by face index, so each face texture is read back only once.
        /// </summary>
        private readonly Dictionary<int, Img> small = new Dictionary<int, Img>();
        /// <summary>
        /// -1 means no face has been shown yet, and the start image is the silhouette.
        /// </summary>
        private int faceIdx = -1;
        private Material mat, frameMat;
        private Transform frameRoot;
        private Vector3 normal;
        private Texture2D mask, silhouette, empty;
        /// <summary>
        /// Only the latest generated texture is kept; the previous one is destroyed when it is
        /// replaced.
        /// </summary>
        private Texture2D shownGenerated;
        /// <summary>
        /// stage rises only when a generated face is applied. swaps counts every change, and its
        /// parity sets the tilt direction.
        /// </summary>
        private int stage = 0, swaps = 0;
        private bool seenSinceSwap = false;
        private float lastSeen;
        private float tilt = 0f;
        /// <summary>
        /// Written by the worker. Null means not ready, and an empty array means the worker failed.
        /// </summary>
        private volatile byte[] nextPixels;
        private bool preparing = false;
        /// <summary>
        /// When set, this fixed texture is shown next and no worker result is needed.
        /// </summary>
        private Texture nextFixed;
        private static AudioClip creak;

        /// <summary>
        /// Returns null, after destroying the new object, when no lit material can be made.
        /// </summary>
        internal static Retrato Create(Vector3 wallPoint, Vector3 normal)
        {
            GameObject go = new GameObject("AnomaliaRetrato");
            // cuadro: un poco separado de la pared y algo más alto que el punto de impacto
            go.transform.position = wallPoint + normal * 0.046f + Vector3.up * 0.05f;
            // Forward points into the wall, so local -Z faces the room. That is the side from
            // which Unity's built-in quad is seen.
            go.transform.rotation = Quaternion.LookRotation(-normal, Vector3.up);
            Retrato r = go.AddComponent<Retrato>();
            r.normal = normal;
            r.faces = SharedFaces();
            r.empty = Procedural(0);
            r.silhouette = Procedural(1);
            r.mask = Procedural(2);
            Texture2D start = r.silhouette;
            if (r.faces.Count > 0) { r.faceIdx = UnityEngine.Random.Range(0, r.faces.Count); start = r.faces[r.faceIdx]; }
            r.mat = Mats.Lit(Color.white, start);
            if (r.mat == null) { Object.Destroy(go); return null; }
            r.frameMat = Mats.Lit(new Color(0.2f, 0.12f, 0.06f), null);

            GameObject cuadro = new GameObject("Cuadro");
            cuadro.transform.SetParent(go.transform, false);
            r.frameRoot = cuadro.transform;
            // The 0.045-deep frame centred at z 0.022 spans -0.0005 to 0.0445, so its back sits
            // 0.0015 short of the wall point. The canvas at -0.002 sits 0.0015 in front of the
            // frame's face.
            Mats.Part("Marco", cuadro.transform, new Vector3(0, 0, 0.022f), new Vector3(0.96f, 1.24f, 0.045f), r.frameMat, PrimitiveType.Cube);
            Mats.Part("Lienzo", cuadro.transform, new Vector3(0, 0, -0.002f), new Vector3(0.8f, 1.07f, 1f), r.mat, PrimitiveType.Quad);
            Plugin.V("Retrato en " + Manager.F(wallPoint) + " con " + r.faces.Count + " cuadros");
            r.PrepareNext();
            return r;
        }

        // Los cuadros que tenga cargados el Manager de SharedPaintings, leídos por reflexión
        // porque el otro mod puede no estar instalado.
        private static List<Texture2D> SharedFaces()
        {
            var faces = new List<Texture2D>();
            try
            {
                System.Type managerType = AccessTools.TypeByName("SharedPaintings.Manager");
                FieldInfo canvases = managerType != null ? AccessTools.Field(managerType, "canvases") : null;
                if (canvases == null) return faces;
                foreach (UnityEngine.Object obj in Resources.FindObjectsOfTypeAll(managerType))
                {
                    var textures = canvases.GetValue(obj) as IEnumerable<Texture2D>;
                    if (textures != null) faces.AddRange(textures.Where(x => x != null));
                }
            }
            catch (System.Exception e) { Plugin.V("No se pudieron leer los cuadros: " + e.Message); }
            return faces.Distinct().ToList();
        }

        // Lectura sin fallar: una textura no legible se baja a RGBA8 por blit.
        private static byte[] ReadRGBA(Texture2D t, out int w, out int h)
        {
            // Returns w*h*4 bytes in RGBA order. Unreadable textures, or a failed GetPixels32, go
            // through a blit to a temporary ARGB32 render target, which must be the active one
            // while ReadPixels runs. The previous active target is restored afterwards.
            w = t.width; h = t.height;
            Color32[] src = null;
            if (t.isReadable) { try { src = t.GetPixels32(); } catch { src = null; } }
            if (src == null)
            {
                RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(t, rt);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D tmp = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tmp.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tmp.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                src = tmp.GetPixels32();
                Object.Destroy(tmp);
            }
            byte[] o = new byte[src.Length * 4];
            // Alpha is forced to 255, so the canvas stays opaque.
            for (int i = 0; i < src.Length; i++) { o[i * 4] = src[i].r; o[i * 4 + 1] = src[i].g; o[i * 4 + 2] = src[i].b; o[i * 4 + 3] = 255; }
            return o;
        }

        // El cálculo pesado corre en un hilo, que solo escribe en memoria nueva; la textura se
        // crea en el hilo principal al aplicar.
        private int pendingFace;

        /// <summary>
        /// s is the stage the next image would reach. With no faces, the images cycle by swaps % 3:
        /// the call from Create (swaps 0) readies the mask, and after the first swap the
        /// silhouette.
        /// </summary>
        private void PrepareNext()
        {
            nextFixed = null;
            nextPixels = null;
            int s = stage + 1;
            if (faces.Count == 0) { Texture2D[] alt = { mask, silhouette, empty }; nextFixed = alt[swaps % 3]; return; }
            // From stage 4 on, a 12% chance gives a fixed texture instead: 50% mask, 25%
            // silhouette and 25% empty. The stage does not advance in that case.
            if (s >= 4 && UnityEngine.Random.value < 0.12f) { nextFixed = UnityEngine.Random.value < 0.5f ? mask : (UnityEngine.Random.value < 0.5f ? silhouette : empty); return; }
            int target = faceIdx;
            // From stage 3, with two or more faces, a 35% chance picks a different face. The loop
            // always ends, because another index exists.
            if (s >= 3 && faces.Count > 1 && UnityEngine.Random.value < 0.35f) { do { target = UnityEngine.Random.Range(0, faces.Count); } while (target == faceIdx); }
            if (!small.TryGetValue(target, out Img src))
            {
                try
                {
                    byte[] px = ReadRGBA(faces[target], out int sw, out int sh);
                    src = PortraitFx.FromRGBA(px, sw, sh, IW, IH);
                    small[target] = src;
                }
                catch (System.Exception e) { Plugin.V("No se pudo leer el cuadro: " + e.Message); nextFixed = mask; return; }
            }
            // Random values are drawn here, on the main thread; the worker receives only the
            // captured source, stage and seed.
            int seed = UnityEngine.Random.Range(0, int.MaxValue);
            pendingFace = target;
            preparing = true;
            // el rasterizado también en hilo
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                byte[] flat;
                try { flat = PortraitFx.ToRGBA(PortraitFx.Apply(src, s, seed)); } catch { flat = null; }
                // A failure is recorded as an empty array, which Update turns into the mask.
                nextPixels = flat ?? new byte[0];
                preparing = false;
            });
        }

        private static Texture2D Procedural(int kind)
        {
            int w = 240, h = 320;
            // The fixed seed 11+kind makes each procedural texture the same every time. Kind 0 is
            // the noisy background alone, kind 1 the silhouette and kind 2 the mask.
            System.Random rnd = new System.Random(11 + kind);
            float[] coarse = WallPainter.Noise(w, h, 24, rnd), fine = WallPainter.Noise(w, h, 5, rnd);
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    float n = coarse[i] * 0.7f + fine[i] * 0.3f;
                    // The vignette darkens towards the edges. At the centre vig = 1; at a corner
                    // (-120/144, -160/192) has a squared length of about 1.39, which is clamped to
                    // 1, so vig = 0.45.
                    float vig = 1f - 0.55f * Mathf.Clamp01(new Vector2((x - w / 2f) / (w * 0.6f), (y - h / 2f) / (h * 0.6f)).sqrMagnitude);
                    Color c = new Color(0.16f + 0.1f * n, 0.17f + 0.09f * n, 0.11f + 0.05f * n) * vig;
                    // u runs from -0.5 to 0.5 across the image, and v runs from 0 at the bottom
                    // row upward, so the head at v 0.6 sits above the torso.
                    float u = (x - w / 2f) / w, v = (float)y / h;
                    if (kind == 1) // silueta: cabeza, cuello y torso truncados en el borde
                    {
                        float head = new Vector2(u / 0.17f, (v - 0.6f) / 0.16f).sqrMagnitude;
                        // The torso widens downward: its half-width is 0.18 at v 0.42 and 0.642 at
                        // v 0, past the 0.5 edge, so it is cut off at the sides.
                        float torso = v < 0.42f ? Mathf.Abs(u) / (0.18f + (0.42f - v) * 1.1f) : 9f;
                        float neck = v < 0.5f && v >= 0.38f && Mathf.Abs(u) < 0.07f ? 0f : 9f;
                        if (head < 1f || torso < 1f || neck < 1f) c = new Color(0.02f, 0.02f, 0.02f) * (0.8f + 0.4f * fine[i]);
                    }
                    else if (kind == 2) // máscara: cara pálida con ojos y boca huecos
                    {
                        float head = new Vector2(u / 0.27f, (v - 0.55f) / 0.3f).sqrMagnitude;
                        bool lEye = new Vector2((u + 0.10f) / 0.055f, (v - 0.60f) / 0.035f).sqrMagnitude < 1f;
                        bool rEye = new Vector2((u - 0.10f) / 0.055f, (v - 0.60f) / 0.035f).sqrMagnitude < 1f;
                        bool mouth = new Vector2(u / 0.13f, (v - 0.40f) / 0.030f).sqrMagnitude < 1f;
                        if (head < 1f && !lEye && !rEye && !mouth) c = new Color(0.86f, 0.84f, 0.78f) * (0.85f + 0.15f * fine[i]) * (1f - 0.35f * head);
                        else if (head < 1f) c = new Color(0.01f, 0.01f, 0.01f); // huecos de ojos y boca: oscuro sólido, no el fondo
                    }
                    c.a = 1f;
                    px[i] = c;
                }
            }
            // Mipmaps are generated by Apply(true).
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.SetPixels32(px);
            tex.Apply(true);
            return tex;
        }

        private void Update()
        {
            GameNetcodeStuff.PlayerControllerB local = Manager.Local;
            if (local == null || mat == null) return;
            // mientras el jugador lo ve no cambia
            if (Manager.VisibleToLocal(transform.position + normal * 0.15f, 55f, 30f, null)) { seenSinceSwap = true; lastSeen = Time.time; return; }
            // solo cambia si se ha visto desde el último cambio y hace al menos un segundo que no se ve
            if (!seenSinceSwap || Time.time - lastSeen < 1f) return;
            // Unless a fixed texture is waiting, nothing swaps until the worker has finished.
            if (nextFixed == null && (preparing || nextPixels == null)) return;
            seenSinceSwap = false;
            swaps++;
            Texture shown;
            if (nextFixed != null) shown = nextFixed;
            else if (nextPixels.Length == IW * IH * 4)
            {
                Texture2D tex = new Texture2D(IW, IH, TextureFormat.RGBA32, true);
                tex.SetPixelData(nextPixels, 0);
                tex.Apply(true);
                if (shownGenerated != null) Object.Destroy(shownGenerated);
                shownGenerated = tex;
                shown = tex;
                faceIdx = pendingFace;
                stage++;
            }
            else shown = mask;
            Mats.SetTex(mat, shown);
            // The push of 1.5–4 degrees alternates sign with swaps, plus 0.8 in the direction the
            // frame already leans (zero counts as left). For example, from 0 with swaps 1 and a
            // push of 2 the tilt becomes 1.2; with swaps 2 and a push of 3 it becomes -1.0.
            tilt += (swaps % 2 == 0 ? -1f : 1f) * UnityEngine.Random.Range(1.5f, 4f) + (tilt > 0 ? 0.8f : -0.8f);
            tilt = Mathf.Clamp(tilt, -14f, 14f);
            frameRoot.localRotation = Quaternion.Euler(0, 0, tilt);
            // The creak is played only when the player is within 18 units, compared as squared
            // distances.
            if ((local.transform.position - transform.position).sqrMagnitude < 18f * 18f)
                Manager.PlayAtPublic(transform.position, CreakClip(), 0.45f, 16f);
            Plugin.V("El retrato ha cambiado (nivel " + stage + ")");
            PrepareNext();
        }

        // Crujido de madera: golpes cortos de dos tonos a ritmo irregular, con envolvente suave
        private static AudioClip CreakClip()
        {
            // Built once and shared by all portraits. It is 0.9 s at 44100 Hz (39690 samples), and
            // the fixed seed 9 makes every build identical.
            if (creak != null) return creak;
            int rate = 44100;
            float[] d = new float[(int)(rate * 0.9f)];
            System.Random rnd = new System.Random(9);
            int pos = 0;
            while (pos < d.Length)
            {
                float t0 = pos / (float)d.Length;
                // The gap between knocks is 44100 / (10 to 155) samples, from about 285 to 4410.
                // Knocks closer than 500 samples overlap and are summed.
                float gap = rate / (70f + 60f * Mathf.Sin(t0 * 5.3f) + (float)rnd.NextDouble() * 25f);
                for (int j = 0; j < 500 && pos + j < d.Length; j++)
                {
                    float t = j / (float)rate;
                    // Each knock is 500 samples of 820 Hz and 340 Hz tones that die out as
                    // exp(-180t).
                    d[pos + j] += (Mathf.Sin(2f * Mathf.PI * 820 * t) * 0.6f + Mathf.Sin(2f * Mathf.PI * 340 * t)) * Mathf.Exp(-t * 180) * 0.35f;
                }
                pos += (int)gap;
            }
            // A half-sine envelope fades the clip in and out to zero at both ends.
            for (int i = 0; i < d.Length; i++) { float t = i / (float)d.Length; d[i] *= Mathf.Sin(Mathf.PI * t); }
            creak = AudioClip.Create("AnomaliaCruje", d.Length, 1, rate, false);
            creak.SetData(d, 0);
            return creak;
        }

        /// <summary>
        /// Face textures and the shared creak clip are left alone. Only the textures and materials
        /// this instance made are destroyed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Texture2D t in new[] { mask, silhouette, empty, shownGenerated })
                if (t != null) Object.Destroy(t);
            if (mat != null) Object.Destroy(mat);
            if (frameMat != null) Object.Destroy(frameMat);
        }
    }
}
