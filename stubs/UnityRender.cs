// Stand-in for the host engine's textures, materials, shaders, renderers, sound and animators,
// and for its HD render pipeline's decals. Textures keep their pixels and materials their
// properties; nothing is drawn and no sound is heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        internal Color32[] px;
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    /// <summary>Pixels run row by row from the bottom row up, as the engine keeps them.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            px = new Color32[width * height];
        }

        private static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                return white;
            }
        }

        /// <summary>
        /// Always true in this stub; Unity reports false for a texture whose pixel data is not kept
        /// readable on the CPU, and reading its pixels then fails.
        /// </summary>
        public bool isReadable => true;
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, px, px.Length);
        /// <summary>
        /// Does nothing here, because the pixels live only in px; Unity uploads the changed pixels
        /// to the GPU and, with updateMipmaps true, rebuilds the smaller levels.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }

        /// <summary>Only the top level is kept; Apply(true) would make the smaller ones from it.</summary>
        public void SetPixelData(byte[] data, int mipLevel)
        {
            if (data.Length < px.Length * 4) throw new ArgumentException("SetPixelData: not enough data provided");
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    px[(destY + y) * width + destX + x] = rt.px[((int)source.y + y) * rt.width + (int)source.x + x];
        }
    }

    public static class ImageConversion
    {
        /// <summary>An 8-bit RGBA PNG, top row first as the format wants.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var raw = new MemoryStream();
            for (int y = tex.height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < tex.width; x++) { Color32 c = tex.px[y * tex.width + x]; raw.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var head = new MemoryStream();
            foreach (int v in new[] { tex.width, tex.height }) head.Write(BigEndian((uint)v), 0, 4);
            head.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", head.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte[] BigEndian(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            s.Write(BigEndian((uint)data.Length), 0, 4);
            s.Write(body, 0, body.Length);
            s.Write(BigEndian(~crc), 0, 4);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Makes a new texture on every call and ignores depthBuffer and format; Unity may hand
        /// back a pooled texture returned by an earlier ReleaseTemporary, which this stub destroys
        /// instead.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture { width = width, height = height, px = new Color32[width * height] };

        public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, stretched by nearest sampling.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.px[y * dest.width + x] = source.px[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Shader : Object
    {
        internal string[] properties;
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();

        // The pipeline's shaders, with the properties they declare.
        private static readonly Dictionary<string, string> declared = new Dictionary<string, string>
        {
            ["HDRP/Lit"] = "_BaseColor _BaseColorMap _NormalMap _NormalScale _DetailMap _EmissiveColor _EmissiveColorMap _BentNormalMap _HeightMap _MaskMap _Metallic _Smoothness _MetallicRemapMin _MetallicRemapMax _SmoothnessRemapMin _SmoothnessRemapMax _AORemapMin _AORemapMax",
            ["HDRP/Decal"] = "_BaseColor _BaseColorMap _NormalMap _MaskMap _DecalBlend _AffectAlbedo _AffectNormal"
        };

        public static Shader Find(string name)
        {
            if (known.TryGetValue(name, out var s)) return s;
            if (!declared.TryGetValue(name, out var props)) return null;
            return known[name] = new Shader { name = name, properties = props.Split(' ') };
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get; set; } = new string[0];

        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
        }

        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public bool IsKeywordEnabled(string keyword) => shaderKeywords.Contains(keyword);
        public void EnableKeyword(string keyword) { if (!IsKeywordEnabled(keyword)) shaderKeywords = shaderKeywords.Append(keyword).ToArray(); }

        private T Get<T>(string key, T fallback) => values.TryGetValue(key, out var v) ? (T)v : fallback;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>Whether a camera draws it; with no renderer here, a level sets it.</summary>
        public bool isVisible { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour { }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        private float[] data;
        public int samples => data.Length;
        public int frequency { get; private set; }
        public float length => data.Length / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], frequency = frequency };

        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples, Math.Min(d.Length, data.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>Records every source that played, in order, so a listener can be told.</summary>
    public class AudioSource : Behaviour
    {
        public static readonly List<AudioSource> Played = new List<AudioSource>();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Vector3 playedAt { get; private set; }
        public void Play() { playedAt = transform.position; Played.Add(this); }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool b) && b;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Rendering.HighDefinition
{
    /// <summary>Projects its material along its forward axis over a box of the given size.</summary>
    public class DecalProjector : Behaviour
    {
        public Material material { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 pivot { get; set; }
    }

    public static class HDMaterial
    {
        /// <summary>Turns on the keywords that the material's maps call for.</summary>
        public static void ValidateMaterial(Material m)
        {
            foreach (var kv in new[] { ("_NormalMap", "_NORMALMAP"), ("_MaskMap", "_MASKMAP"), ("_DetailMap", "_DETAIL_MAP"), ("_HeightMap", "_HEIGHTMAP") })
                if (m.HasProperty(kv.Item1) && m.GetTexture(kv.Item1) != null) m.EnableKeyword(kv.Item2);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker { }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
