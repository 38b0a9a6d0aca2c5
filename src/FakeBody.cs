/*
 * False body component: Create lays the body of a living teammate face down on the floor under
 * the given point, turned by yaw, built from plain parts (suit, head, limbs and a pool of blood)
 * and named with the teammate's nickname. Manager calls Tick every frame; the body destroys
 * itself when the local player comes within 3.5 m, or once the local player has seen it and then
 * looks away. OnDestroy frees the materials it made.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Anomalias
{
    // El cadáver de alguien que sigue vivo. Solo lo ve uno, y no dura.
    internal class FakeBody : MonoBehaviour
    {
        private Material suit, skin, blood;
        private bool seen, gone;

        /// <summary>
        /// Returns null, after destroying the new object, when no lit material can be made.
        /// </summary>
        internal static FakeBody Create(Vector3 pos, float yaw, PlayerControllerB victim, string nick)
        {
            GameObject go = new GameObject("AnomaliaCuerpo " + nick);
            // al suelo: el punto llega 0.4 m por encima del nodo
            go.transform.position = Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 3f, Manager.Mask, QueryTriggerInteraction.Ignore)
                ? hit.point : pos - Vector3.up * 0.4f;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            FakeBody b = go.AddComponent<FakeBody>();
            b.suit = Mats.Lit(new Color(0.5f, 0.28f, 0.1f), null);
            if (b.suit == null) { Object.Destroy(go); return null; }
            b.skin = Mats.Lit(new Color(0.55f, 0.45f, 0.4f), null);
            b.blood = Mats.Lit(new Color(0.18f, 0.01f, 0.01f), null);
            Transform t = go.transform;
            // tumbado boca abajo a lo largo de +Z, la cabeza delante
            Mats.Part("Charco", t, new Vector3(0.1f, 0.005f, 0.2f), new Vector3(1.3f, 0.005f, 1.1f), b.blood, PrimitiveType.Cylinder);
            Mats.Part("Torso", t, new Vector3(0, 0.13f, 0.1f), new Vector3(0.45f, 0.22f, 0.7f), b.suit, PrimitiveType.Cube);
            Mats.Part("Cabeza", t, new Vector3(0, 0.14f, 0.62f), new Vector3(0.26f, 0.26f, 0.28f), b.skin, PrimitiveType.Sphere);
            Mats.Part("BrazoI", t, new Vector3(-0.36f, 0.08f, 0.2f), new Vector3(0.13f, 0.13f, 0.65f), b.suit, PrimitiveType.Cube);
            Mats.Part("BrazoD", t, new Vector3(0.38f, 0.08f, 0.05f), new Vector3(0.13f, 0.13f, 0.62f), b.suit, PrimitiveType.Cube);
            Mats.Part("PiernaI", t, new Vector3(-0.12f, 0.09f, -0.62f), new Vector3(0.17f, 0.17f, 0.82f), b.suit, PrimitiveType.Cube);
            Mats.Part("PiernaD", t, new Vector3(0.14f, 0.09f, -0.6f), new Vector3(0.17f, 0.17f, 0.8f), b.suit, PrimitiveType.Cube);
            Plugin.V("Cadáver falso de " + nick + " (" + (victim != null ? victim.playerUsername : "?") + ") en " + Manager.F(go.transform.position));
            return b;
        }

        /// <summary>
        /// Called by Manager every frame; does nothing once the body is going.
        /// </summary>
        internal void Tick()
        {
            PlayerControllerB local = Manager.Local;
            if (gone || local == null) return;
            bool near = (local.transform.position - transform.position).sqrMagnitude < 3.5f * 3.5f;
            bool visible = Manager.VisibleToLocal(transform.position + Vector3.up * 0.2f, 60f, 40f, transform);
            if (visible) seen = true;
            // al acercarte, o al apartar la vista después de haberlo visto
            if (!near && (!seen || visible)) return;
            gone = true;
            Plugin.V("El cadáver falso desaparece (" + (near ? "cerca" : "deja de verse") + ")");
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            foreach (Material m in new[] { suit, skin, blood })
                if (m != null) Destroy(m);
        }
    }
}
