/*
 * Builds the materials and parts used for the portrait. Lit clones a scene material that uses
 * HDRP/Lit, is opaque and has few maps, keeps only its albedo, and falls back to a fresh HDRP/Lit
 * material when none is found. Decal searches the loaded DecalProjectors once, caches one
 * projector and its material, and builds a colour-only decal from them. SetTex and Flip write the
 * texture and its scale/offset under both the HDRP and the built-in property names. Part creates a
 * primitive with no collider and no shadows under a given parent.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace Anomalias
{
    // Materiales copiados de objetos del juego: se copia la plantilla (material + keywords y
    // pases válidos), se cambia solo la albedo y se renderiza. Las calcomanías parten de los
    // proyectores que ya trae el juego.
    internal static class Mats
    {
        /// <summary>
        /// Cached on the first call. A null litTemplate makes the next Lit call scan the scene
        /// again, while the decal search is guarded by searchedDecal and runs only once.
        /// </summary>
        private static Material litTemplate, decalTemplate;
        private static DecalProjector projectorTemplate;
        private static bool searchedDecal;

        /// <summary>
        /// HDMaterial.ValidateMaterial sets the keywords and passes to match the material's
        /// properties. Any exception is discarded, so the caller keeps the material as it is.
        /// </summary>
        private static void Validate(Material m)
        {
            try { HDMaterial.ValidateMaterial(m); } catch { }
        }

        // Keywords que descartan un material como plantilla.
        private static readonly string[] BadKeywords = {
            "_ALPHATEST_ON", "_SURFACE_TYPE_TRANSPARENT", "_MAPPING_PLANAR", "_MAPPING_TRIPLANAR",
            "_PIXEL_DISPLACEMENT", "_VERTEX_DISPLACEMENT", "_DOUBLESIDED_ON",
            "_MATERIAL_FEATURE_TRANSMISSION", "_MATERIAL_FEATURE_SUBSURFACE_SCATTERING", "_LAYEREDLIT"
        };
        /// <summary>
        /// Each of these that is enabled adds 2 to a candidate's score in FindLitTemplate.
        /// </summary>
        private static readonly string[] ExtraKeywords = {
            "_NORMALMAP", "_MASKMAP", "_DETAIL_MAP", "_EMISSIVE_COLOR_MAP",
            "_HEIGHTMAP", "_BENTNORMALMAP", "_NORMALMAP_TANGENT_SPACE"
        };

        // Se elige el material HDRP/Lit opaco con menos mapas extra; a igualdad, uno visible.
        private static Material FindLitTemplate()
        {
            Material best = null;
            int bestScore = int.MaxValue;
            foreach (MeshRenderer r in Object.FindObjectsOfType<MeshRenderer>())
            {
                if (r == null || !r.enabled) continue;
                Material m = r.sharedMaterial;
                if (m == null || m.shader == null || m.shader.name != "HDRP/Lit") continue;
                // Queues above 2450 (Unity's alpha-test queue) mean a transparent or late-drawn
                // material, so it is skipped.
                if (m.renderQueue > 2450) continue;
                if (BadKeywords.Any(m.IsKeywordEnabled)) continue;
                // An unseen renderer adds only 1 point, so visibility decides only between equal
                // map counts. For example, a hidden renderer with normal and mask maps scores
                // 2*2+1 = 5, and a visible one with no maps scores 0.
                int score = ExtraKeywords.Count(m.IsKeywordEnabled) * 2 + (!r.isVisible ? 1 : 0);
                // The strict comparison keeps the first of several equal candidates. A score of 0
                // cannot be beaten, so the scan stops there.
                if (score < bestScore) { best = m; bestScore = score; if (score == 0) break; }
            }
            if (best != null) Plugin.V("Material base: " + best.name + " (" + string.Join(" ", best.shaderKeywords) + ")");
            return best;
        }

        internal static Material Lit(Color color, Texture tex)
        {
            Material m;
            if (litTemplate == null) litTemplate = FindLitTemplate();
            if (litTemplate != null)
            {
                // The copy keeps the template's keywords and passes, which are already valid, so
                // it is not validated again.
                m = new Material(litTemplate);
                // solo el color: normales, detalle, altura, máscara y emisivos fuera
                foreach (string prop in new[] { "_NormalMap", "_DetailMap", "_EmissiveColorMap",
                    "_BentNormalMap", "_HeightMap", "_MaskMap" }) if (m.HasProperty(prop)) m.SetTexture(prop, null);
                // Remapping to 0..0 removes metalness, 0.15..0.25 keeps a narrow, dull smoothness,
                // and 1..1 removes occlusion, whatever the cleared mask map held.
                if (m.HasProperty("_MetallicRemapMin")) { m.SetFloat("_MetallicRemapMin", 0f); m.SetFloat("_MetallicRemapMax", 0f); }
                if (m.HasProperty("_SmoothnessRemapMin")) { m.SetFloat("_SmoothnessRemapMin", 0.15f); m.SetFloat("_SmoothnessRemapMax", 0.25f); }
                if (m.HasProperty("_AORemapMin")) { m.SetFloat("_AORemapMin", 1f); m.SetFloat("_AORemapMax", 1f); }
                if (m.HasProperty("_NormalScale")) m.SetFloat("_NormalScale", 0f);
            }
            else
            {
                Shader sh = Shader.Find("HDRP/Lit");
                if (sh == null) return null;
                m = new Material(sh);
                Validate(m);
            }
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.2f);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            // m.color writes the built-in "_Color" property, for shaders that have no _BaseColor.
            m.color = color;
            // With no texture, white makes the albedo the plain colour, as with the frame.
            SetTex(m, tex != null ? tex : Texture2D.whiteTexture);
            // Clears any tiling or offset copied from the template.
            Flip(m, false);
            return m;
        }

        internal static void SetTex(Material m, Texture tex)
        {
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
            m.mainTexture = tex; // por si no es HDRP
        }

        // HDRP no usa la escala/offset del material principal, hay que ponerla en el mapa de color
        internal static void Flip(Material m, bool flip)
        {
            // A scale of -1 with an offset of 1 mirrors U as u' = 1 - u. For example, u = 0.25
            // samples 0.75.
            Vector2 s = new Vector2(flip ? -1f : 1f, 1f), o = new Vector2(flip ? 1f : 0f, 0f);
            foreach (string prop in new[] { "_BaseColorMap", "_MainTex" })
                if (m.HasProperty(prop)) { m.SetTextureScale(prop, s); m.SetTextureOffset(prop, o); }
        }

        /// <summary>
        /// Returns null when no material with _BaseColorMap can be made. template receives the
        /// cached projector, or null if none was found.
        /// </summary>
        internal static Material Decal(Texture tex, out DecalProjector template)
        {
            if (!searchedDecal)
            {
                searchedDecal = true;
                var all = Resources.FindObjectsOfTypeAll<DecalProjector>()
                    .Where(d => d != null && d.material != null && d.material.shader != null && d.material.HasProperty("_BaseColorMap")).ToList();
                // A material whose name contains "blood", in any case, is preferred; otherwise the
                // first match is used.
                projectorTemplate = all.FirstOrDefault(d => d.material.name.IndexOf("blood", System.StringComparison.OrdinalIgnoreCase) >= 0) ?? all.FirstOrDefault();
                decalTemplate = projectorTemplate != null ? projectorTemplate.material : null;
                Plugin.V("Plantilla de calcomanía: " + (decalTemplate != null ? decalTemplate.name + " / " + decalTemplate.shader.name : "ninguna"));
            }
            template = projectorTemplate;
            Material m = null;
            Shader std = Shader.Find("HDRP/Decal");
            // Order of choice: the template if it already uses HDRP/Decal, then a new HDRP/Decal
            // material, then the template with whatever shader it has.
            if (decalTemplate != null && decalTemplate.shader == std) m = new Material(decalTemplate);
            else if (std != null) m = new Material(std);
            else if (decalTemplate != null) m = new Material(decalTemplate);
            if (m == null || !m.HasProperty("_BaseColorMap")) return null;
            // solo el color: nada de normales ni máscara, que con la escala al revés darían un relieve falso
            foreach (string prop in new[] { "_NormalMap", "_MaskMap" }) if (m.HasProperty(prop)) m.SetTexture(prop, null);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            // Full blend opacity, albedo written and normals not written, so only the colour of
            // the texture reaches the surface.
            if (m.HasProperty("_DecalBlend")) m.SetFloat("_DecalBlend", 1f);
            if (m.HasProperty("_AffectAlbedo")) m.SetFloat("_AffectAlbedo", 1f);
            if (m.HasProperty("_AffectNormal")) m.SetFloat("_AffectNormal", 0f);
            SetTex(m, tex);
            if (m.HasProperty("_BaseColorMap"))
            {
                // Resets the tiling copied from the template, so the decal starts unmirrored.
                m.SetTextureScale("_BaseColorMap", Vector2.one);
                m.SetTextureOffset("_BaseColorMap", Vector2.zero);
            }
            // Validated last, after the properties that decide the keywords have been set.
            Validate(m);
            return m;
        }

        internal static GameObject Part(string name, Transform parent, Vector3 localPos, Vector3 scale, Material mat, PrimitiveType type)
        {
            // Object.Destroy removes the collider at the end of the frame, so the part never
            // blocks or takes hits. SetParent with false makes localPos and scale relative to the
            // parent.
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            Collider c = go.GetComponent<Collider>();
            if (c != null) Object.Destroy(c);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            Renderer r = go.GetComponent<Renderer>();
            if (mat != null) r.sharedMaterial = mat;
            // The part gets its material only when one is given; otherwise it keeps the
            // primitive's default.
            r.shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }
    }
}
