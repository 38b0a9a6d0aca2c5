/*
 * Wall writing component: Create paints "NO TE FÍES DE <apodo>" with the nickname of a living
 * teammate and lays it on the wall at the given point, facing out along the normal, as a
 * colour-only decal (unmirrored) or, when no decal can be made, on a plain quad. Update changes
 * the name to another teammate's only after the local player has seen the writing and then left
 * it unseen for two seconds, so the change itself is never seen. OnDestroy frees the texture and
 * the material it made.
 */
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Anomalias
{
    // Pintada en una pared. Cuando vuelves a pasar, el nombre ya es otro.
    internal class Pintada : MonoBehaviour
    {
        /// <summary>
        /// Size of the writing on the wall, in metres; the texture is 512x256, so it keeps 2:1.
        /// </summary>
        private const float Width = 1.6f, Height = 0.8f;
        private static readonly Color Paint = new Color(0.42f, 0.03f, 0.02f);

        private Material mat;
        private Texture2D tex;
        private Vector3 normal;
        /// <summary>
        /// The teammate whose nickname is written now.
        /// </summary>
        private PlayerControllerB target;
        private bool seenSinceChange;
        private float lastSeen;

        /// <summary>
        /// Returns null, after destroying the new object, when there is nobody to name or no
        /// material can be made.
        /// </summary>
        internal static Pintada Create(Vector3 point, Vector3 normal)
        {
            PlayerControllerB first = Teammate(null);
            if (first == null) return null;
            GameObject go = new GameObject("AnomaliaPintada");
            go.transform.position = point;
            // Forward points into the wall, as the portrait's, and the decal projects along it.
            go.transform.rotation = Quaternion.LookRotation(-normal, Vector3.up);
            Pintada p = go.AddComponent<Pintada>();
            p.normal = normal;
            p.target = first;
            p.tex = WallPainter.Writing(Text(first), Paint, Random.Range(0, int.MaxValue));
            p.mat = Mats.Decal(p.tex, out _);
            if (p.mat != null)
            {
                // proyectada hacia la pared, sin espejo
                Mats.Flip(p.mat, true);
                DecalProjector d = go.AddComponent<DecalProjector>();
                d.material = p.mat;
                d.size = new Vector3(Width, Height, 0.3f);
                d.pivot = Vector3.zero;
            }
            else
            {
                p.mat = Mats.Lit(Color.white, p.tex);
                if (p.mat == null) { Object.Destroy(go); return null; }
                Mats.Part("Pintura", go.transform, new Vector3(0, 0, -0.005f), new Vector3(Width, Height, 1f), p.mat, PrimitiveType.Quad);
            }
            Plugin.V("Pintada en " + Manager.F(point) + ": " + Text(first).Replace('\n', ' '));
            return p;
        }

        private static string Text(PlayerControllerB p) => "NO TE FÍES DE\n" + Manager.Instance.NickOf(p);

        /// <summary>
        /// A random living player other than except and the local player; with nobody else left,
        /// the local player when except is null (the writing must name someone), otherwise null.
        /// </summary>
        private static PlayerControllerB Teammate(PlayerControllerB except)
        {
            var alive = StartOfRound.Instance.allPlayerScripts.Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead).ToList();
            var others = alive.Where(p => p != except && p != Manager.Local).ToList();
            if (others.Count > 0) return others[Random.Range(0, others.Count)];
            return except == null ? alive.FirstOrDefault() : null;
        }

        private void Update()
        {
            if (Manager.Local == null || mat == null) return;
            if (Manager.VisibleToLocal(transform.position + normal * 0.15f, 55f, 30f, null)) { seenSinceChange = true; lastSeen = Time.time; return; }
            // solo cambia si ya se ha visto y hace dos segundos que no se ve
            if (!seenSinceChange || Time.time - lastSeen < 2f) return;
            seenSinceChange = false;
            PlayerControllerB next = Teammate(target);
            if (next == null) return;
            target = next;
            Texture2D old = tex;
            tex = WallPainter.Writing(Text(next), Paint, Random.Range(0, int.MaxValue));
            Mats.SetTex(mat, tex);
            Object.Destroy(old);
            Plugin.V("La pintada ahora dice: " + Text(next).Replace('\n', ' '));
        }

        private void OnDestroy()
        {
            if (tex != null) Object.Destroy(tex);
            if (mat != null) Object.Destroy(mat);
        }
    }
}
