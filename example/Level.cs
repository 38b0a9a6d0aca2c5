// Plays the host game's part for the example: a small level built from the stand-in's types. A
// hall 80 m long inside the building with AI nodes, ceiling lights, a breaker, closed doors, loose
// scrap and the main entrance; a walkie in the item list; players with a camera each.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace Example
{
    public sealed class Level
    {
        /// <summary>
        /// Every wall box goes on layer 8, and the constructor sets the round's
        /// collidersAndRoomMask to 1 &lt;&lt; 8 = 256, so that mask covers exactly these boxes.
        /// </summary>
        public const int WallLayer = 8;
        public readonly NetworkManager Net;
        public readonly StartOfRound Round;
        public readonly RoundManager Rounds;
        /// <summary>
        /// Index i holds the player whose playerClientId is i, in the order the usernames were
        /// given.
        /// </summary>
        public readonly PlayerControllerB[] Players;
        /// <summary>
        /// Holds the four loose scrap objects in the order they are created; Program prints their
        /// positions at the end.
        /// </summary>
        public readonly List<GrabbableObject> Scrap = new List<GrabbableObject>();
        /// <summary>
        /// This point lies outside the hall, whose inner end faces are at x = ±40. Players start
        /// and wait here, with isInsideFactory false.
        /// </summary>
        public static readonly Vector3 Ship = new Vector3(-70, 0, 0);

        /// <summary>The players get the given usernames; the one at index local is this machine's.</summary>
        public Level(int local, params string[] usernames)
        {
            Net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            Round.collidersAndRoomMask = 1 << WallLayer;
            Rounds = new GameObject("RoundManager").AddComponent<RoundManager>();
            Rounds.spawnedScrapContainer = new GameObject("Chatarra").transform;
            Rounds.dungeonFinishedGeneratingForAllPlayers = true;

            // suelo, techo, paredes largas y fondos
            Box(new Vector3(0, -0.5f, 0), new Vector3(84, 1, 14));
            // The floor's top is at y 0 and the ceiling's underside at y 4, giving 4 m of height.
            // The long walls' inner faces at z ±5 make the hall 10 m wide, and the end walls'
            // faces at x ±40 make it 80 m long.
            Box(new Vector3(0, 4.5f, 0), new Vector3(84, 1, 14));
            Box(new Vector3(0, 2, 5.5f), new Vector3(84, 5, 1));
            Box(new Vector3(0, 2, -5.5f), new Vector3(84, 5, 1));
            Box(new Vector3(40.5f, 2, 0), new Vector3(1, 5, 12));
            Box(new Vector3(-40.5f, 2, 0), new Vector3(1, 5, 12));

            var nodes = new List<GameObject>();
            // One column every 5 m from -35 to 35 gives 15 columns. With two rows at z ±2.5, that
            // makes 30 floor-level nodes.
            for (int x = -35; x <= 35; x += 5)
                foreach (float z in new[] { -2.5f, 2.5f })
                    nodes.Add(new GameObject("AINode") { transform = { position = new Vector3(x, 0, z) } });
            Rounds.insideAINodes = nodes.ToArray();
            // One light every 4 m from -38 to 38 gives 20 lights at y 3.9, just under the ceiling.
            // Each starts with "on" true, so Program's count of lights that are off starts at
            // zero.
            for (int x = -38; x <= 38; x += 4)
            {
                var light = new GameObject("Plafon") { transform = { position = new Vector3(x, 3.9f, 0) } }.AddComponent<Animator>();
                light.SetBool("on", true);
                Rounds.allPoweredLightsAnimators.Add(light);
            }
            new GameObject("Breaker") { transform = { position = new Vector3(-39, 1, 4) } }.AddComponent<BreakerBox>();
            new GameObject("EntradaPrincipal") { transform = { position = new Vector3(-39, 0, 0) } }.AddComponent<EntranceTeleport>();
            // The doors stand at z ±4.9, against the inner faces of the long walls.
            foreach (var p in new[] { new Vector3(10, 0, 4.9f), new Vector3(-20, 0, -4.9f) })
                new GameObject("Puerta") { transform = { position = p } }.AddComponent<DoorLock>();

            // One Item is shared by all four scrap objects.
            var junk = new Item { itemName = "Chatarra", isScrap = true, verticalOffset = 0.1f };
            for (int i = 0; i < 4; i++)
            {
                var g = new GameObject("Chatarra" + i);
                // The object is parented first and its world position is set afterwards, so the
                // position below holds as given.
                g.transform.SetParent(Rounds.spawnedScrapContainer, false);
                // For i = 0..3 this gives x = 16, 17.5, 19, 20.5, with z alternating 1.5 (even i)
                // and -1.5 (odd i). The height of 0.1 matches verticalOffset.
                g.transform.position = new Vector3(16 + i * 1.5f, 0.1f, i % 2 == 0 ? 1.5f : -1.5f);
                g.AddComponent<NetworkObject>().Spawn();
                var s = g.AddComponent<GrabbableObject>();
                s.itemProperties = junk;
                s.isInFactory = true;
                Scrap.Add(s);
            }
            // The walkie sits at y -50, below the floor. It gets a NetworkObject but, unlike the
            // scrap, no Spawn call; it serves only as the item's spawnPrefab.
            var walkie = new GameObject("WalkieTalkie") { transform = { position = new Vector3(0, -50, 0) } };
            walkie.AddComponent<NetworkObject>();
            var item = new Item { itemName = "Walkie-talkie", spawnPrefab = walkie };
            walkie.AddComponent<WalkieTalkie>().itemProperties = item;
            Round.allItemsList.itemsList.Add(item);

            // The local index must fall inside usernames, or Players[local] on the last line
            // throws.
            Players = new PlayerControllerB[usernames.Length];
            for (int i = 0; i < usernames.Length; i++)
            {
                var p = new GameObject("Player" + i).AddComponent<PlayerControllerB>();
                p.playerClientId = (ulong)i;
                p.playerUsername = usernames[i];
                p.isPlayerControlled = true;
                var cam = new GameObject("Camara");
                cam.transform.SetParent(p.transform, false);
                // The camera sits 1.6 m above the player's origin, so the view is taken at that
                // height over the feet.
                cam.transform.localPosition = new Vector3(0, 1.6f, 0);
                p.gameplayCamera = cam.AddComponent<Camera>();
                Place(p, Ship, 0, false);
                Players[i] = p;
            }
            // The round keeps this same array, so later moves made through Place show to anything
            // that reads allPlayerScripts.
            Round.allPlayerScripts = Players;
            new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = Players[local];
        }

        private static void Box(Vector3 center, Vector3 size)
        {
            // A BoxCollider's default size is one unit, so scaling the object by size makes the
            // collider match the box. Each box gets its own new material.
            var g = new GameObject("Muro") { layer = WallLayer, transform = { position = center, localScale = size } };
            g.AddComponent<BoxCollider>();
            g.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Hormigon" };
        }

        /// <summary>
        /// Program calls this after starting the session as host or client.
        /// </summary>
        public void Land()
        {
            Round.inShipPhase = Round.shipIsLeaving = false;
            Round.shipHasLanded = true;
        }

        /// <summary>
        /// Only shipIsLeaving changes; shipHasLanded stays true.
        /// </summary>
        public void Leave() => Round.shipIsLeaving = true;

        /// <summary>Puts a player at pos, turned yaw degrees from +Z, inside the building or not.</summary>
        public static void Place(PlayerControllerB p, Vector3 pos, float yaw, bool inside)
        {
            p.transform.position = pos;
            // Yaw turns about the Y axis, so 0 faces +Z and 90 faces +X.
            p.transform.rotation = Quaternion.Euler(0, yaw, 0);
            p.isInsideFactory = inside;
        }

        /// <summary>A painted face, as the paintings plug-in would hold: hair, skin, eyes and mouth.</summary>
        public static Texture2D Face(int seed, int w = 256, int h = 320)
        {
            // The same seed always gives the same face. Only the two colours come from rnd, using
            // five draws; the shapes do not vary.
            var rnd = new System.Random(seed);
            var skin = new Color(0.6f + 0.3f * (float)rnd.NextDouble(), 0.45f + 0.2f * (float)rnd.NextDouble(), 0.35f + 0.2f * (float)rnd.NextDouble());
            var hair = new Color(0.3f * (float)rnd.NextDouble(), 0.2f * (float)rnd.NextDouble(), 0.1f);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // u runs from -0.5 to 0.5 across the width, and v from 0 to 1 up the rows. The
                    // head is an ellipse centred at v 0.55 with radii 0.3 in u and 0.32 in v. For
                    // example, the pixel at x 128, y 176 of a 256x320 face gives u 0, v 0.55 and
                    // head 0, so it is painted skin.
                    float u = (x - w / 2f) / w, v = (float)y / h;
                    float head = new Vector2(u / 0.3f, (v - 0.55f) / 0.32f).sqrMagnitude;
                    bool eye = new Vector2((Mathf.Abs(u) - 0.1f) / 0.04f, (v - 0.6f) / 0.025f).sqrMagnitude < 1f;
                    bool mouth = new Vector2(u / 0.1f, (v - 0.4f) / 0.02f).sqrMagnitude < 1f;
                    Color c = new Color(0.25f, 0.3f, 0.4f);
                    // Hair fills the larger ellipse above v 0.6, then the next line repaints the
                    // head interior, leaving hair only as a rim round the top.
                    if (head < 1.25f && v > 0.6f) c = hair;
                    if (head < 1f) c = eye ? new Color(0.1f, 0.1f, 0.15f) : mouth ? new Color(0.5f, 0.15f, 0.15f) : skin;
                    px[y * w + x] = c;
                }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "Cara" + seed };
            t.SetPixels32(px);
            return t;
        }
    }
}

namespace SharedPaintings
{
    /// <summary>Plays the optional paintings plug-in: it only holds the loaded face textures.</summary>
    public class Manager : MonoBehaviour
    {
        /// <summary>
        /// Program fills this list with Face(1), Face(2) and Face(3).
        /// </summary>
        public List<Texture2D> canvases = new List<Texture2D>();
    }
}
