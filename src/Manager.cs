/*
 * Runs the mod's eerie events as one MonoBehaviour that, while a network session is listening,
 * registers three named messages and follows the ship landing and leaving. On each landing the
 * host waits a configured time, picks the day's kinds, finds wall spots, an echo room and a walkie
 * spot, and packs all of it into one pipe-separated "v1" string. It sends that string to every
 * client and applies it itself, and a client that lacks it asks the host again every 20 s. Once
 * planned, the host rolls each active kind once per second and turns each hit into a short event
 * string that is sent to the clients and also handled locally. Leaving the moon or the session
 * clears the day, its visuals and its coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Anomalias
{
    // Cada mundo elige al azar que anomalias pasan en ese dia. Lo decide el host y a todos les
    // llega igual. Si el host no tiene el mod, nada pasa.
    internal class Manager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; other code reaches the running manager through it.
        /// </summary>
        internal static Manager Instance;

        /// <summary>
        /// Channel names: the day string from the host, a client's request for it, and one event
        /// string. Every peer must register the same names.
        /// </summary>
        private const string MsgDay = "Anomalias_Dia1";
        private const string MsgReq = "Anomalias_Pide1";
        private const string MsgEvt = "Anomalias_Evento1";

        /// <summary>
        /// Kinds of the current day, filled only by ApplyDay and emptied by ClearDay; HostTick
        /// gates each event on it.
        /// </summary>
        private readonly HashSet<string> active = new HashSet<string>();
        // usuario -> nick
        private readonly Dictionary<string, string> nickByUser = new Dictionary<string, string>();

        /// <summary>
        /// The NetworkManager that currently holds this manager's handlers; when Update finds a
        /// different one it registers again, and null means no session.
        /// </summary>
        private NetworkManager registeredOn;
        /// <summary>
        /// Landing edge detector: false while in orbit, set on the first frame on the moon.
        /// </summary>
        private bool wasLanded;
        /// <summary>
        /// True once a well-formed day string has been applied; while false, a client keeps asking
        /// the host for it.
        /// </summary>
        private bool haveDay;
        /// <summary>
        /// Real time of the client's next request for the day.
        /// </summary>
        private float nextRequest;

        // HOST
        private bool planned;
        /// <summary>
        /// The host keeps the packed day so that a client that joins or asks late gets the same
        /// string.
        /// </summary>
        private string dayMessage;
        /// <summary>
        /// Real time of landing; the planning wait is counted from here.
        /// </summary>
        private float landedAt;
        /// <summary>
        /// Limits HostTick to one run per second.
        /// </summary>
        private float nextHostTick;
        /// <summary>
        /// Per-day counters checked against caps in HostTick: 2 blackouts, 3 knocks, 6 walkie
        /// messages.
        /// </summary>
        private int apagones, puertas, walkieMsgs;
        /// <summary>
        /// Real-time instants before which a blackout, a knock or the next scrap check may not
        /// happen.
        /// </summary>
        private float apagonCd, puertaCd, chatarraNextCheck;
        /// <summary>
        /// One-shot flags: the fake body and the scrap move happen at most once a day.
        /// </summary>
        private bool cuerpoHecho, chatarraHecha;
        /// <summary>
        /// Walkie spawned by the host for this day, or null when there is none.
        /// </summary>
        private GrabbableObject walkie;
        /// <summary>
        /// Real time after which the walkie may speak again.
        /// </summary>
        private float walkieNext;
        /// <summary>
        /// Running MoveScrap coroutine; while it is set, no second one starts.
        /// </summary>
        private Coroutine chatarraCo;
        /// <summary>
        /// Found in PlanDay on the host and in ChainBlackout on clients; PowerOn reads it.
        /// </summary>
        private BreakerBox breaker;

        // VISUALES
        private readonly List<GameObject> spawned = new List<GameObject>();
        /// <summary>
        /// The local fake body, if this machine was chosen to see one; Update calls its Tick every
        /// frame.
        /// </summary>
        private FakeBody body;

        // sonidos (comunes)
        private static AudioClip knockClip, clickClip, clunkClip;

        /// <summary>
        /// Invariant culture, so coordinates written as "1.5" by one machine parse the same on
        /// every other.
        /// </summary>
        private static readonly System.Globalization.CultureInfo CI = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Reflection handle to the door's private open flag; if it is null, ClosedDoorsNear treats
        /// every door as closed.
        /// </summary>
        private static readonly FieldInfo fDoorOpened = AccessTools.Field(typeof(DoorLock), "isDoorOpened");

        private void Awake()
        {
            Instance = this;
        }

        // ===================================================================
        // red

        private void Register(NetworkManager nm)
        {
            // Stored first, so Update does not register again on this manager.
            registeredOn = nm;

            var msg = nm.CustomMessagingManager;
            // Clears any earlier handler under these names before registering; failures are
            // ignored.
            foreach (var m in new[] { MsgDay, MsgReq, MsgEvt }) try { msg.UnregisterNamedMessageHandler(m); } catch { }

            // Only clients act on day and event messages; the host applies its own day in PlanDay
            // and its own events in Broadcast.
            msg.RegisterNamedMessageHandler(MsgDay, (s, r) => { if (!nm.IsServer) ApplyDay(ReadStr(r)); });
            msg.RegisterNamedMessageHandler(MsgEvt, (s, r) => { if (!nm.IsServer) HandleEvent(ReadStr(r)); });
            // The host answers a request only after it has planned, and sends the stored day
            // string back to the asking client alone.
            msg.RegisterNamedMessageHandler(MsgReq, (s, r) =>
            {
                if (nm.IsServer && planned && dayMessage != null) SendTo(s, MsgDay, dayMessage);
            });
        }

        /// <summary>
        /// Reads one string written with WriteValueSafe; a null string becomes empty so callers can
        /// split it.
        /// </summary>
        private static string ReadStr(FastBufferReader r)
        {
            r.ReadValueSafe(out string s);
            return s ?? "";
        }

        /// <summary>
        /// Writes one string into a temporary buffer and sends it to a single client. Capacity
        /// allows two bytes per character plus 64 spare bytes, and the reliable fragmented
        /// sequenced channel lets a long day string span packets while keeping order.
        /// </summary>
        private static void SendTo(ulong id, string msg, string text)
        {
            var nm = NetworkManager.Singleton;
            using (var w = new FastBufferWriter(text.Length * 2 + 64, Unity.Collections.Allocator.Temp))
            {
                w.WriteValueSafe(text);
                nm.CustomMessagingManager.SendNamedMessage(msg, id, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        /// <summary>
        /// Id 0 is the server's own client id, so the host is skipped; every caller applies the
        /// same data locally itself.
        /// </summary>
        private static void SendAllClients(string msg, string text)
        {
            foreach (var id in NetworkManager.Singleton.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) SendTo(id, msg, text);
        }

        /// <summary>
        /// Host-side path for every event: log it, send it to each client, then run the same
        /// handler here so the host sees the same effect.
        /// </summary>
        private void Broadcast(string evt)
        {
            Plugin.V("Evento: " + evt);
            SendAllClients(MsgEvt, evt);
            HandleEvent(evt);
        }

        // ===================================================================
        // ciclo: todos

        private void Update()
        {
            var nm = NetworkManager.Singleton;
            // IsListening is true on host and clients alike once the session is running.
            bool inSession = nm != null && nm.IsListening;

            if (!inSession)
            {
                // Guarded by registeredOn, so the teardown runs once when the session ends and not
                // on every frame after that.
                if (registeredOn != null)
                {
                    registeredOn = null;
                    ClearDay();
                    planned = false;
                    wasLanded = false;
                }
                return;
            }
            // Registers on the first frame of a session, and again if the NetworkManager has
            // changed.
            if (registeredOn != nm) Register(nm);

            var sor = StartOfRound.Instance;
            if (sor == null) return;

            // Counts as on the moon only when landed, out of the ship phase and not yet taking
            // off.
            bool onMoon = sor.shipHasLanded && !sor.inShipPhase && !sor.shipIsLeaving;
            // Real time, unaffected by time scale, is used for all timers here.
            float now = Time.realtimeSinceStartup;

            if (!onMoon)
            {
                // In orbit or while leaving: clears only if something is left over, and resets
                // planned so the next landing is planned again.
                if (wasLanded || haveDay || spawned.Count > 0) ClearDay();
                wasLanded = false;
                planned = false;
                return;
            }

            if (!wasLanded)
            {
                // First frame after landing: the planning wait starts now, and a client's first
                // request waits 4 s.
                wasLanded = true;
                landedAt = now;
                nextRequest = now + 4f;
            }

            // los clients que no tienen el día se lo piden al host
            if (!nm.IsServer && !haveDay && now >= nextRequest && nm.IsConnectedClient)
            {
                // Empty request; the host replies with MsgDay, and it is repeated every 20 s until
                // haveDay is set.
                nextRequest = now + 20f;
                using (var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
                    nm.CustomMessagingManager.SendNamedMessage(MsgReq, NetworkManager.ServerClientId, w);
            }

            // Only the host plans days and rolls events.
            if (nm.IsServer) HostUpdate(sor, now);

            // Runs on every peer but does work only on the one machine that built a body.
            if (body != null) body.Tick();
        }

        private void HostUpdate(StartOfRound sor, float now)
        {
            var rm = RoundManager.Instance;
            // Nothing is planned until the dungeon exists for all players and has inside AI nodes,
            // since every spot is taken from those nodes.
            if (rm == null || !rm.dungeonFinishedGeneratingForAllPlayers || rm.insideAINodes == null ||
                rm.insideAINodes.Length == 0)
                return;

            if (!planned)
            {
                // Planning waits WaitMinutes after landing, for example 2 minutes gives 120 s.
                if (now - landedAt < Plugin.WaitMinutes.Value * 60f) return;
                // planned stays true after a failure, so planning is not retried on every frame of
                // this landing.
                try { PlanDay(rm); }
                catch (Exception e) { planned = true; Plugin.Log.LogWarning("Anomalías: no se pudo preparar el día: " + e); }
                return;
            }

            // Events are rolled once per second and only when the day has kinds.
            if (now < nextHostTick || active.Count == 0) return;
            nextHostTick = now + 1f;
            // A failing tick is logged, and the next tick runs again.
            try { HostTick(sor, rm, now); }
            catch (Exception e) { Plugin.Log.LogWarning("Anomalías (host): " + e.Message); }
        }

        // ===================================================================
        // el host elige el día

        private void PlanDay(RoundManager rm)
        {
            // Resets all per-day state before anything is chosen.
            planned = true;
            apagones = puertas = walkieMsgs = 0;
            apagonCd = puertaCd = 0;
            cuerpoHecho = chatarraHecha = false;
            walkie = null;
            breaker = Object.FindObjectOfType<BreakerBox>();
            // Drops the cached doors so the doors of the new level are looked up again.
            doorCache = null;
            VozAnomalias.CentroEco = null;

            // The echo and the walkie need a voice provider; without one those two kinds are left
            // out of the pool.
            bool voice = VozAnomalias.Proveedor != null;
            var list = new List<string>();
            // ForceAll takes every enabled kind; otherwise the day has anomalies with probability
            // DayChance.
            if (Plugin.ForceAll.Value || Random.value < Plugin.DayChance.Value)
            {
                var pool = Plugin.Kinds.Where(k => Plugin.Enabled[k].Value && (voice || (k != "eco" && k != "walkie"))).ToList();
                if (Plugin.ForceAll.Value) list = pool;
                else
                {
                    // Int Range excludes the upper bound, hence the +1. For example Min 1 and Max
                    // 3 give 1 to 3, clamped to the pool, so a pool of 2 yields at most 2.
                    int n = Mathf.Clamp(Random.Range(Plugin.MinPerDay.Value, Plugin.MaxPerDay.Value + 1), 0, pool.Count);
                    // Shuffles by a random key, then takes the first n.
                    list = pool.OrderBy(_ => Random.value).Take(n).ToList();
                }
            }

            var good = GoodNodes(rm);
            var chosen = new List<string>();
            // An empty place means no portrait or writing for the day.
            string picPlace = "", writPlace = "";
            // First wall spot found, so the second one keeps its distance from it.
            Vector3? used = null;
            foreach (var k in list)
            {
                if (k == "retrato" || k == "mensaje")
                {
                    Vector3 p, n;
                    // With NearEntrance, nodes near the main entrance are used and the test flag
                    // drops the player check and shrinks the separation to 4 m. A kind with no
                    // wall spot is dropped.
                    if (!FindWallSpot(Plugin.NearEntrance.Value ? NodesNearMainEntrance(rm) : good, used, out p, out n, Plugin.NearEntrance.Value)) continue;
                    used = p;
                    // Six numbers, "px,py,pz,nx,ny,nz", split again on ',' by ApplyDay.
                    string code = F(p) + "," + F(n);
                    if (k == "retrato") picPlace = code; else writPlace = code;
                }
                else if (k == "eco")
                {
                    // The echo needs a room away from the entrances; it is dropped when there is
                    // none.
                    if (good.Count == 0) continue; // hace falta una sala lejos de la entrada
                    VozAnomalias.CentroEco = good[Random.Range(0, good.Count)].transform.position;
                }
                else if (k == "walkie" && !SpawnWalkie(good)) continue;
                // Only kinds that got what they need reach the day string.
                chosen.Add(k);
            }

            var sb = new System.Text.StringBuilder();
            // Layout "v1|number|kinds|nick pairs|portrait|writing", six pipe fields, which
            // ApplyDay checks; for example "v1|812|retrato,puerta||1.2,0,3.4,1,0,0|".
            sb.Append("v1|").Append(Random.Range(1, int.MaxValue).ToString(CI)).Append('|');
            sb.Append(string.Join(",", chosen)).Append('|');
            sb.Append(string.Join(";", NickPairs())).Append('|');
            sb.Append(picPlace).Append('|').Append(writPlace);
            dayMessage = sb.ToString();

            Plugin.Log.LogInfo(chosen.Count > 0 ? "Anomalías de hoy: " + string.Join(", ", chosen) : "Hoy no hay anomalías.");
            if (VozAnomalias.CentroEco.HasValue) Plugin.V("Sala del eco en " + VozAnomalias.CentroEco.Value);

            // Clients get the same string the host then applies to itself.
            SendAllClients(MsgDay, dayMessage);
            ApplyDay(dayMessage);
        }

        /// <summary>
        /// Reads the nickname setting as ';'-separated "left=right" pairs. A pair is kept only with
        /// exactly one '=' and both sides non-empty, so "a=b=c" and "=b" are skipped.
        /// </summary>
        private static IEnumerable<string> NickPairs()
        {
            var raw = Plugin.Nicknames.Value ?? "";
            foreach (var pair in raw.Split(';'))
            {
                var kv = pair.Split('=');
                if (kv.Length == 2 && kv[0].Trim().Length > 0 && kv[1].Trim().Length > 0)
                    yield return Safe(kv[0].Trim()) + "=" + Safe(kv[1].Trim());
            }
        }

        /// <summary>
        /// Removes the separators of the day string, so a nickname cannot add fields or pairs.
        /// </summary>
        private static string Safe(string s) => s.Replace("|", "").Replace(";", "").Replace("=", "");

        // ===================================================================
        // ayudas

        internal static string F(Vector3 v) =>
            v.x.ToString("0.###", CI) + "," + v.y.ToString("0.###", CI) + "," + v.z.ToString("0.###", CI);

        /// <summary>
        /// Builds a vector from three consecutive parts starting at index i; the numbers come from
        /// F, written with at most three decimals, for example 1.23456 becomes "1.235".
        /// </summary>
        private static Vector3 V3(string[] p, int i) =>
            new Vector3(float.Parse(p[i], CI), float.Parse(p[i + 1], CI), float.Parse(p[i + 2], CI));

        /// <summary>
        /// Per-tick probability; under ForceAll it is four times higher and capped at 1, so 0.2
        /// becomes 0.8 and 0.3 becomes 1.
        /// </summary>
        private static float Chance(float perSecond) => Plugin.ForceAll.Value ? Mathf.Min(1f, perSecond * 4f) : perSecond;

        // nodos lejos (más de 14 m) de las entradas del interior
        private static List<GameObject> GoodNodes(RoundManager rm)
        {
            // Only the teleports on the inside side of the building.
            var entrances = Object.FindObjectsOfType<EntranceTeleport>()
                .Where(e => e != null && !e.isEntranceToBuilding).Select(e => e.transform.position).ToList();
            // A node is kept only if it is farther than 14 m from all of them; with no inside
            // teleports every node is kept.
            return rm.insideAINodes.Where(n => n != null && entrances.All(e => (e - n.transform.position).sqrMagnitude > 14f * 14f)).ToList();
        }

        /// <summary>
        /// Layer mask used by every ray and line test in this class.
        /// </summary>
        internal static int Mask => StartOfRound.Instance.collidersAndRoomMask;

        // nodos cerca de la puerta principal; si no se encuentra, los nodos buenos
        private static List<GameObject> NodesNearMainEntrance(RoundManager rm)
        {
            // entranceId 0 = entrada principal
            var main = Object.FindObjectsOfType<EntranceTeleport>().FirstOrDefault(e => e != null && !e.isEntranceToBuilding && e.entranceId == 0);
            // Without a main entrance inside, the nodes far from the entrances are used instead.
            if (main == null) return GoodNodes(rm);
            var p0 = main.transform.position;
            // ni pegado a la puerta ni demasiado lejos: entre 6 y 30 m
            var near = rm.insideAINodes.Where(n => n != null)
                .OrderBy(n => (n.transform.position - p0).sqrMagnitude)
                .Where(n => { float d = (n.transform.position - p0).magnitude; return d > 6f && d < 30f; })
                .ToList();
            // Falls back to the far nodes when no node lies between 6 and 30 m.
            return near.Count > 0 ? near : GoodNodes(rm);
        }

        // pared libre cerca de un nodo (ni suelo ni techo, ni puertas ni objetos de red);
        // avoid: lejos de ahí, para que no se peguen unos a otros
        private static bool FindWallSpot(List<GameObject> nodes, Vector3? avoid, out Vector3 pos, out Vector3 normal,
            bool test = false)
        {
            // Outputs are zero whenever the method returns false.
            pos = normal = Vector3.zero;
            var players = StartOfRound.Instance.allPlayerScripts
                .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead).ToList();
            // Up to 150 random attempts; an empty node list fails at once.
            for (int attempt = 0; attempt < 150 && nodes.Count > 0; attempt++)
            {
                Vector3 node = nodes[Random.Range(0, nodes.Count)].transform.position;
                // que nadie esté cerca para verlo aparecer (salvo en modo prueba)
                if (!test && players.Any(p => (p.transform.position - node).sqrMagnitude < 20f * 20f)) continue;
                // Keeps the spot 15 m, or 4 m in test mode, from the previous one.
                if (avoid.HasValue && (avoid.Value - node).sqrMagnitude < (test ? 4f * 4f : 15f * 15f)) continue;
                // Casts from eye height in a random horizontal direction for a wall within 6 m.
                Vector3 eye = node + Vector3.up * 1.65f;
                Vector3 dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                if (!Physics.Raycast(eye, dir, out RaycastHit hit, 6f, Mask, QueryTriggerInteraction.Ignore)) continue;
                // A normal with a vertical part above 0.15 is floor, ceiling or slope, not wall.
                if (Mathf.Abs(hit.normal.y) > 0.15f) continue; // suelo o techo
                if (hit.distance < 1f) continue;
                // Moving bodies, networked objects and doors are skipped, so the picture is not
                // placed on something that moves.
                if (hit.rigidbody != null) continue;
                if (hit.collider.GetComponentInParent<NetworkObject>() != null) continue; // una puerta, un armario
                if (hit.collider.GetComponentInParent<DoorLock>() != null) continue;
                // un retrato sin marco no se puede colgar en un marco de puerta ni al borde de un hueco
                Vector3 right = Vector3.Cross(Vector3.up, hit.normal);
                Vector3 along = right.normalized;
                bool flat = true;
                // Six parallel probes, 0.6 and 1.2 m to each side and 0.55 m up and down, must hit
                // within 6 cm of the wall plane with a normal under 8 degrees off, so a flat patch
                // about 2.4 m wide is needed.
                foreach (var o in new[] { along * 1.2f, -along * 1.2f, along * 0.6f, -along * 0.6f, Vector3.up * 0.55f, Vector3.down * 0.55f })
                {
                    RaycastHit h2;
                    if (!Physics.Raycast(eye + o, dir, out h2, 7f, Mask, QueryTriggerInteraction.Ignore) ||
                        Mathf.Abs(Vector3.Dot(h2.point - hit.point, hit.normal)) > 0.06f ||
                        Vector3.Angle(h2.normal, hit.normal) > 8f)
                    {
                        flat = false;
                        break;
                    }
                }
                if (!flat) continue;
                pos = hit.point;
                normal = hit.normal;
                return true;
            }
            return false;
        }

        private bool SpawnWalkie(List<GameObject> nodes)
        {
            try
            {
                // Uses the first item in the list whose prefab has a WalkieTalkie component.
                var prefab = StartOfRound.Instance.allItemsList.itemsList.FirstOrDefault(i => i != null && i.spawnPrefab != null && i.spawnPrefab.GetComponent<WalkieTalkie>() != null);
                if (prefab == null || nodes.Count == 0) return false;
                Vector3 where = nodes[Random.Range(0, nodes.Count)].transform.position;
                // Placed half a metre above a random far node, under the round's scrap container.
                var go = Object.Instantiate(prefab.spawnPrefab, where + Vector3.up * 0.5f, Quaternion.identity, RoundManager.Instance.spawnedScrapContainer);
                var g = go.GetComponent<GrabbableObject>();
                // Fall time reset, so the item falls from there to the floor.
                g.fallTime = 0f; // que caiga en silencio
                // Spawned for all clients; false means it is not destroyed with the scene.
                go.GetComponent<NetworkObject>().Spawn(false);
                walkie = g;
                // First message no sooner than 20 to 40 s later.
                walkieNext = Time.realtimeSinceStartup + Random.Range(20f, 40f);
                Plugin.V("Walkie en " + where);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("No se pudo poner el walkie: " + e.Message); return false; }
        }

        // ===================================================================
        // el host decide qué pasa y cuándo

        private static List<PlayerControllerB> AliveInside() =>
            StartOfRound.Instance.allPlayerScripts
                .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory).ToList();

        // el jugador ve el punto: dentro del ángulo y sin nada en medio
        private static bool SeenBy(PlayerControllerB p, Vector3 point, float maxAngle, Transform ignore = null)
        {
            // Without a gameplay camera the player's own transform stands in for it.
            Transform cam = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            // maxAngle is measured from the view centre, so 70 covers a cone 140 degrees wide.
            if (Vector3.Angle(cam.forward, point - cam.position) > maxAngle) return false;
            return ClearLine(cam.position, point, ignore);
        }

        // Linecast acortado, para no chocar con la superficie del propio punto
        internal static bool ClearLine(Vector3 a, Vector3 b, Transform ignore)
        {
            // Points closer than 0.35 m count as visible.
            Vector3 dir = b - a;
            float d = dir.magnitude;
            if (d < 0.35f) return true;
            // Stops 0.25 m short, so the surface under the point does not count as a blocker; at
            // 10 m the line ends at 9.75 m.
            Vector3 to = a + dir * ((d - 0.25f) / d);
            RaycastHit hit;
            if (!Physics.Linecast(a, to, out hit, Mask, QueryTriggerInteraction.Ignore)) return true;
            // si lo que corta es el propio objeto ("ignore"), se mira si hay algo más en medio
            if (ignore != null && hit.collider != null && hit.collider.transform.IsChildOf(ignore))
            {
                foreach (var h in Physics.RaycastAll(a, dir / d, d - 0.25f, Mask, QueryTriggerInteraction.Ignore))
                    if (h.collider != null && !h.collider.transform.IsChildOf(ignore)) return false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A missing breaker counts as power on; permanent power loss counts as off.
        /// </summary>
        private bool PowerOn(RoundManager rm) => !rm.powerOffPermanently && (breaker == null || breaker.isPowerOn);

        private void HostTick(StartOfRound sor, RoundManager rm, float now)
        {
            var inside = AliveInside();
            // Nothing happens while no living player is inside.
            if (inside.Count == 0) return;

            // apagón en cadena alrededor de un jugador, si tiene luces suficientes cerca
            if (active.Contains("apagon") && apagones < 2 && now >= apagonCd && Random.value < Chance(0.022222223f) && PowerOn(rm))
            {
                var watched = inside[Random.Range(0, inside.Count)].transform.position;
                // Needs at least four lights within 22 m of the player, or nothing happens this
                // tick.
                if (LightsNear(rm, watched).Count >= 4)
                {
                    apagones++;
                    apagonCd = now + 90f;
                    // Event "apagon|x|y|z": commas become pipes so each coordinate is its own
                    // field.
                    Broadcast("apagon|" + F(watched).Replace(',', '|'));
                }
            }

            // un cadáver falso delante de un jugador que está solo (nadie a menos de 15 m)
            if (active.Contains("cuerpo") && !cuerpoHecho && Random.value < Chance(0.04f))
            {
                // Random order, first player with no other inside player within 15 m; a player
                // alone inside always qualifies.
                var viewer = inside.OrderBy(_ => Random.value).FirstOrDefault(p => inside.All(o =>
                    o == p || (o.transform.position - p.transform.position).sqrMagnitude > 15f * 15f));
                if (viewer != null && FindBodySpot(rm, viewer, out Vector3 spot))
                {
                    // The victim is the living player farthest from the viewer, inside or not, or
                    // the viewer themself when there is none.
                    var victim = sor.allPlayerScripts.Where(o => o != null && o != viewer && o.isPlayerControlled && !o.isPlayerDead)
                        .OrderByDescending(o => (o.transform.position - viewer.transform.position).sqrMagnitude).FirstOrDefault() ?? viewer;
                    cuerpoHecho = true;
                    // Event "cuerpo|viewer|victim|x|y|z|yaw", yaw in whole degrees.
                    Broadcast("cuerpo|" + viewer.playerClientId + "|" + victim.playerClientId + "|" + F(spot).Replace(',', '|') +
                              "|" + Random.Range(0f, 360f).ToString("0", CI));
                }
            }

            // chatarra que se mueve a espaldas de un jugador
            if (active.Contains("chatarra") && !chatarraHecha && chatarraCo == null && now >= chatarraNextCheck && Random.value < Chance(0.2f))
            {
                var p = inside[Random.Range(0, inside.Count)];
                var items = LooseScrapNear(p.transform.position, 10f);
                // A scrap check happens at most every 5 s, whatever its result.
                chatarraNextCheck = now + 5f;
                if (items.Count >= 2)
                {
                    // Marked done once it starts, so it runs once a day even if it ends early.
                    chatarraHecha = true;
                    chatarraCo = StartCoroutine(MoveScrap(p, items));
                }
            }

            // golpes detrás de una puerta cerrada cerca de alguien que no la está mirando
            if (active.Contains("puerta") && puertas < 3 && now >= puertaCd && Random.value < Chance(0.1f))
            {
                // Tries players in random order and knocks at most one door per tick.
                foreach (var p in inside.OrderBy(_ => Random.value))
                {
                    // A closed door 2.5 to 8 m away whose point 1 m up the player is not facing
                    // within 70 degrees or cannot see.
                    var d = ClosedDoorsNear(p.transform.position, 2.5f, 8f).FirstOrDefault(dl =>
                        !SeenBy(p, dl.transform.position + Vector3.up, 70f));
                    if (d == null) continue;
                    puertas++;
                    // Up to three knocks a day, at least 100 s apart.
                    puertaCd = now + 100f;
                    Vector3 pos = d.transform.position + Vector3.up * 1.3f;
                    Broadcast("toc|" + F(pos).Replace(',', '|'));
                    // Players within 25 m are the ones the voice request lists.
                    var near = sor.allPlayerScripts.Where(o => o != null && o.isPlayerControlled &&
                        (o.transform.position - pos).sqrMagnitude < 25f * 25f).ToList();
                    // The voice comes 2.3 s after the knocks.
                    StartCoroutine(VoiceLater(2.3f, new VozAnomalias.Peticion { Tipo = "puerta", Posicion = pos, Cerca = near }));
                    break;
                }
            }

            // el walkie cobra vida cuando alguien pasa cerca
            if (active.Contains("walkie") && walkie != null && walkieMsgs < 6 && now >= walkieNext)
            {
                Vector3 wpos = walkie.transform.position;
                // Wakes when any living player is within 16 m.
                if (sor.allPlayerScripts.Any(o => o != null && o.isPlayerControlled && !o.isPlayerDead && (o.transform.position - wpos).sqrMagnitude < 16f * 16f))
                {
                    // The next try is 40 to 80 s away even if the voice fails; only a voice that
                    // plays counts toward the cap of 6.
                    walkieNext = now + Random.Range(40f, 80f);
                    var near = sor.allPlayerScripts.Where(o => o != null && o.isPlayerControlled && (o.transform.position - wpos).sqrMagnitude < 25f * 25f).ToList();
                    if (TryVoice(new VozAnomalias.Peticion { Tipo = "walkie", Posicion = wpos, Pegado = walkie.NetworkObject, Cerca = near, Radio = true }))
                        walkieMsgs++;
                }
            }
        }

        // la voz llega un poco después de los golpes
        private IEnumerator VoiceLater(float secs, VozAnomalias.Peticion p)
        {
            // Waits in scaled game time, unlike the real-time timers above.
            yield return new WaitForSeconds(secs);
            TryVoice(p);
        }

        private static bool TryVoice(VozAnomalias.Peticion p)
        {
            // False when there is no provider or it throws.
            try { return VozAnomalias.Proveedor != null && VozAnomalias.Proveedor(p); }
            catch (Exception e) { Plugin.Log.LogWarning("Voz de anomalía: " + e.Message); return false; }
        }

        private static List<Animator> LightsNear(RoundManager rm, Vector3 pos)
        {
            if (rm.allPoweredLightsAnimators == null) return new List<Animator>();
            // Active light animators within 22 m of the point.
            return rm.allPoweredLightsAnimators.Where(a => a != null && a.isActiveAndEnabled && (a.transform.position - pos).sqrMagnitude < 22f * 22f).ToList();
        }

        // un nodo delante del jugador, a 11-26 m, a su altura y a la vista
        private static bool FindBodySpot(RoundManager rm, PlayerControllerB viewer, out Vector3 spot)
        {
            spot = Vector3.zero;
            // Camera forward flattened to the ground, so looking up or down does not change the
            // direction.
            Transform cam = viewer.gameplayCamera != null ? viewer.gameplayCamera.transform : viewer.transform;
            Vector3 flatFwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
            var spots = rm.insideAINodes.Where(n => n != null).Select(n => n.transform.position)
                .Where(p =>
                {
                    float d = (p - viewer.transform.position).magnitude;
                    // Nodes 11 to 26 m away and within 4 m of the player's height.
                    return d > 11f && d < 26f && Mathf.Abs(p.y - viewer.transform.position.y) < 4f;
                })
                .Where(p => Vector3.Dot(flatFwd, (p - viewer.transform.position).normalized) > 0.4f)
                .Where(p => !Physics.Linecast(cam.position, p + Vector3.up * 0.4f, Mask, QueryTriggerInteraction.Ignore))
                .ToList();
            if (spots.Count == 0) return false;
            spot = spots[Random.Range(0, spots.Count)] + Vector3.up * 0.4f;
            return true;
        }

        private static List<GrabbableObject> LooseScrapNear(Vector3 pos, float r)
        {
            // Scrap lying on the factory floor, held by no one, not in ship or elevator, spawned
            // on the network; the nearest six within r.
            return Object.FindObjectsOfType<GrabbableObject>()
                .Where(g => g != null && g.itemProperties != null && g.itemProperties.isScrap && !g.isHeld && !g.isPocketed && !g.heldByPlayerOnServer && !g.isHeldByEnemy &&
                    g.isInFactory && !g.isInShipRoom && !g.isInElevator && g.hasHitGround && g.parentObject == null &&
                    g.NetworkObject != null && g.NetworkObject.IsSpawned &&
                    (g.transform.position - pos).sqrMagnitude < r * r)
                .OrderBy(g => (g.transform.position - pos).sqrMagnitude).Take(6).ToList();
        }

        private IEnumerator MoveScrap(PlayerControllerB p, List<GrabbableObject> items)
        {
            Plugin.V("Chatarra moviéndose alrededor de " + p.playerUsername);
            var behind = new HashSet<GrabbableObject>();
            float end = Time.realtimeSinceStartup + 30f;
            // Runs for up to 30 s and stops early if the player dies or leaves the building.
            while (Time.realtimeSinceStartup < end && p != null && !p.isPlayerDead && p.isInsideFactory)
            {
                // One pass every 1.3 s, moving at most one item per pass.
                yield return new WaitForSeconds(1.3f);
                foreach (var it in items)
                {
                    if (it == null || it.isHeld || it.isPocketed || behind.Contains(it)) continue;
                    // An item the player can see within 62 degrees stays put.
                    if (SeenBy(p, it.transform.position + Vector3.up * 0.2f, 62f, it.transform)) continue; // a la vista no se mueve
                    // justo detrás de la espalda, a lo sumo un poco al costado, nunca delante
                    Vector3 back = -Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
                    Vector3 eye = p.transform.position + Vector3.up * 0.6f;
                    // Target 1.5 to 1.9 m behind the player.
                    float dist = 1.7f + Random.Range(-0.2f, 0.2f);
                    // A wall behind pulls the target 0.4 m in front of it, but never closer than
                    // 0.7 m.
                    if (Physics.Raycast(eye, back, out RaycastHit wh, dist + 0.4f, Mask, QueryTriggerInteraction.Ignore))
                        dist = Mathf.Max(0.7f, wh.distance - 0.4f);
                    Vector3 right = Vector3.Cross(Vector3.up, back);
                    // Drops a ray from half a metre up, down to 4 m, to find the floor; without
                    // floor the item is skipped.
                    if (!Physics.Raycast(eye + back * dist + right * Random.Range(-0.35f, 0.35f) + Vector3.up * 0.5f,
                        Vector3.down, out RaycastHit gh, 4f, Mask, QueryTriggerInteraction.Ignore)) continue;
                    // Each item moved earlier raises the next by 4 cm, so the third sits 0.08 m
                    // higher and they do not overlap.
                    Vector3 target = gh.point + Vector3.up * (it.itemProperties.verticalOffset + 0.04f * behind.Count);
                    if (SeenBy(p, target, 62f)) continue; // el destino también tiene que quedar fuera de la vista
                    behind.Add(it);
                    // Event "mover|id|x|y|z".
                    Broadcast("mover|" + it.NetworkObjectId.ToString(CI) + "|" + F(target).Replace(',', '|'));
                    break; // uno cada vez, no se amontonan todos a la vez en el mismo lado
                }
                // Ends once every item has been moved.
                if (behind.Count >= items.Count) break;
            }
            // Cleared so HostTick sees no running move; chatarraHecha still blocks a new one.
            chatarraCo = null;
        }

        /// <summary>
        /// Doors of the level, found on first use and dropped by PlanDay.
        /// </summary>
        private static DoorLock[] doorCache;

        private static IEnumerable<DoorLock> ClosedDoorsNear(Vector3 pos, float minD, float maxD)
        {
            if (doorCache == null) doorCache = Object.FindObjectsOfType<DoorLock>();
            foreach (var d in doorCache)
            {
                if (d == null) continue;
                float dist = (d.transform.position - pos).magnitude;
                if (dist < minD || dist > maxD) continue;
                // Lazy: yields doors 2.5 to 8 m away that are not open.
                if (fDoorOpened == null || !(bool)fDoorOpened.GetValue(d)) yield return d;
            }
        }

        // ===================================================================
        // llega el día (también al host)

        private void ApplyDay(string msg)
        {
            try
            {
                // Earlier visuals, kinds and nicknames are wiped first, so a repeated day replaces
                // the old one.
                ClearVisuals();
                active.Clear();
                nickByUser.Clear();
                var f = msg.Split('|');
                // A short or unknown string returns here before haveDay is set.
                if (f.Length < 6 || f[0] != "v1") return;
                haveDay = true;
                foreach (var k in f[2].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) active.Add(k);
                foreach (var pair in f[3].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=');
                    // The right side is the key: "Fox=alice" shows a player with username alice as
                    // Fox.
                    if (kv.Length == 2) nickByUser[kv[1].Trim()] = kv[0].Trim();
                }
                if (active.Contains("retrato") && f[4].Length > 0)
                {
                    var p = f[4].Split(',');
                    // Parts 0 to 2 are the wall point and 3 to 5 its normal.
                    var portrait = Retrato.Create(V3(p, 0), V3(p, 3));
                    // Kept in spawned so ClearVisuals destroys it later.
                    if (portrait != null) spawned.Add(portrait.gameObject);
                }
                if (active.Contains("mensaje") && f[5].Length > 0)
                {
                    var p = f[5].Split(',');
                    var writing = Pintada.Create(V3(p, 0), V3(p, 3));
                    if (writing != null) spawned.Add(writing.gameObject);
                }
                Plugin.V("Día recibido: " + (f[2].Length > 0 ? f[2] : "(nada)"));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Día de anomalías mal recibido: " + e); }
        }

        private void ClearVisuals()
        {
            // Destroys every spawned object, the body among them, so the body reference is cleared
            // too.
            foreach (var o in spawned) if (o != null) Destroy(o);
            spawned.Clear();
            body = null;
        }

        private void ClearDay()
        {
            ClearVisuals();
            // Also stops running blackouts, scrap moves and delayed voices; planned is reset by
            // the callers in Update.
            StopAllCoroutines();
            chatarraCo = null;
            active.Clear();
            haveDay = false;
            VozAnomalias.CentroEco = null;
            walkie = null;
        }

        // ===================================================================
        // nicks mezclados

        internal string NickOf(PlayerControllerB p)
        {
            if (p == null) return "?";
            // Falls back to the real username when no nickname maps to it.
            return nickByUser.TryGetValue(p.playerUsername ?? "", out var n) ? n : p.playerUsername;
        }

        internal static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Same as SeenBy for the local player, plus a distance limit; false when dead or without a
        /// camera.
        /// </summary>
        internal static bool VisibleToLocal(Vector3 point, float maxAngle, float maxDist = 60f, Transform ignore = null)
        {
            var p = Local;
            if (p == null || p.isPlayerDead || p.gameplayCamera == null) return false;
            Transform cam = p.gameplayCamera.transform;
            Vector3 to = point - cam.position;
            if (to.sqrMagnitude > maxDist * maxDist || Vector3.Angle(cam.forward, to) > maxAngle) return false;
            return ClearLine(cam.position, point, ignore);
        }

        // ===================================================================
        // en la cabeza de cada uno

        private void HandleEvent(string evt)
        {
            try
            {
                var f = evt.Split('|');
                switch (f[0])
                {
                    // Each peer runs its own blackout around the given point.
                    case "apagon":
                        StartCoroutine(ChainBlackout(V3(f, 1)));
                        break;
                    case "toc":
                        // Knock heard up to 28 m away.
                        PlayAt(V3(f, 1), KnockClip(), 1.0f, 28f);
                        break;
                    case "mover":
                        // The item's network id is f[1], and the target point starts at f[2].
                        MoveItem(ulong.Parse(f[1], CI), V3(f, 2));
                        break;
                    case "cuerpo":
                    {
                        var local = Local;
                        // The body is built only on the viewer's own machine; other peers do
                        // nothing.
                        if (local == null || local.playerClientId != ulong.Parse(f[1], CI)) break; // solo lo ve el elegido
                        ulong victimId = ulong.Parse(f[2], CI);
                        var victim = StartOfRound.Instance.allPlayerScripts.FirstOrDefault(p => p != null && p.playerClientId == victimId);
                        // A new body replaces any earlier one.
                        if (body != null) Destroy(body.gameObject);
                        // Point from fields 3 to 5, yaw from field 6, and the victim's nickname if
                        // one is mapped.
                        body = FakeBody.Create(V3(f, 3), float.Parse(f[6], CI), victim, NickOf(victim));
                        if (body != null) spawned.Add(body.gameObject);
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Evento de anomalía mal recibido (" + evt + "): " + e.Message); }
        }

        // los plafones se apagan de uno en uno, de más lejos primero, y luego vuelven
        private IEnumerator ChainBlackout(Vector3 center)
        {
            var rm = RoundManager.Instance;
            if (rm == null) yield break;
            // Clients never run PlanDay, so they find the breaker here.
            if (breaker == null) breaker = Object.FindObjectOfType<BreakerBox>();
            // Farthest lights go out first, 0.32 s apart, so the dark closes in on the point.
            var anims = LightsNear(rm, center).OrderByDescending(a => (a.transform.position - center).sqrMagnitude).ToList();
            foreach (var a in anims)
            {
                if (a == null) continue;
                a.SetBool("on", false);
                PlayAt(a.transform.position, ClickClip(), 0.55f, 20f);
                yield return new WaitForSeconds(0.32f);
            }
            // Stays dark 1.6 s before the lights come back.
            yield return new WaitForSeconds(1.6f);
            if (rm == null) yield break;

            // si mientras tanto se ha ido la luz de verdad, no se enciende nada
            if (!PowerOn(rm)) yield break;
            foreach (var a in anims) if (a != null) a.SetBool("on", true);
            PlayAt(center + Vector3.up * 2f, ClunkClip(), 0.8f, 30f);
        }

        private static void MoveItem(ulong netId, Vector3 world)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null) return;
            // An id with no spawned object is ignored.
            if (!nm.SpawnManager.SpawnedObjects.TryGetValue(netId, out var no) || no == null) return;
            var g = no.GetComponent<GrabbableObject>();
            // Items picked up or parented since the event are left alone.
            if (g == null || g.isHeld || g.isPocketed || g.parentObject != null) return;
            var parent = g.transform.parent;
            // The code sets localPosition from these values, so both are expressed in the parent's
            // space.
            Vector3 local = parent != null ? parent.InverseTransformPoint(world) : world;
            Vector3 fall = parent != null ? parent.InverseTransformVector(Vector3.up * 0.3f) : Vector3.up * 0.3f;
            g.targetFloorPosition = local;
            g.startFallingPosition = local + fall;
            // Starts 0.3 m above the target, with its resting tilt and a random yaw.
            g.transform.localPosition = g.startFallingPosition;
            g.transform.rotation = Quaternion.Euler(g.itemProperties.restingRotation.x, Random.Range(0f, 360f), g.itemProperties.restingRotation.z);
            // Fall state reset, so the item is treated as not yet landed.
            g.fallTime = 0f;
            g.hasHitGround = false;
            g.reachedFloorTarget = false;
        }

        /// <summary>
        /// Lets other classes play a one-shot sound through PlayAt.
        /// </summary>
        internal static void PlayAtPublic(Vector3 pos, AudioClip clip, float volume, float maxDist) => PlayAt(pos, clip, volume, maxDist);

        private static void PlayAt(Vector3 pos, AudioClip clip, float volume, float maxDist)
        {
            var go = new GameObject("AnomaliaSonido") { transform = { position = pos } };
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            // Fully 3D with linear fall-off, silent at maxDist, no Doppler shift.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.volume = volume;
            src.Play();
            // The temporary object is destroyed 0.3 s after the clip ends.
            Destroy(go, clip.length + 0.3f);
        }

        // golpes en una puerta, sintetizados; con la misma semilla, siempre el mismo sonido
        internal static float[] KnockSamples(int rate, int seed)
        {
            // tres golpes, pausa y dos más; el cuarto más fuerte
            var hits = new[] { 0f, 0.24f, 0.47f, 1.32f, 1.55f };
            // Buffer of 1.9 s, so 83790 samples at 44100 Hz.
            var data = new float[(int)(rate * 1.9f)];
            // Seeded generator, so a seed always gives the same knock.
            var rng = new System.Random(seed);
            // Five partials; the higher ones are weaker and fade faster.
            var tones = new[] { 112f, 188f, 305f, 515f, 860f };
            var tonal = new[] { 1f, 0.75f, 0.5f, 0.28f, 0.14f };
            var decay = new[] { 26f, 34f, 46f, 62f, 90f };
            for (int h = 0; h < hits.Length; h++)
            {
                // Start sample of each hit; the fourth, at 1.32 s, starts at sample 58212 at 44100
                // Hz.
                int s0 = (int)(hits[h] * rate);
                // The fourth hit has a fixed gain of 1.1; the others vary from 0.8 to 1.05.
                float gain = h == 3 ? 1.1f : 0.8f + (float)rng.NextDouble() * 0.25f;
                // Pitch varies by up to 4 percent per hit.
                float pitch = 0.96f + (float)rng.NextDouble() * 0.08f;
                float lp = 0f;
                // Each hit lasts 0.22 s and is cut at the buffer end.
                for (int i = 0; i < rate * 0.22f && s0 + i < data.Length; i++)
                {
                    float t = (float)i / rate;
                    float sample = 0;
                    for (int k = 0; k < tones.Length; k++)
                        sample += tonal[k] * Mathf.Exp(-t * decay[k]) * Mathf.Sin(2f * Mathf.PI * tones[k] * pitch * t);
                    float noise = (float)(rng.NextDouble() * 2 - 1);
                    // One-pole low-pass on white noise for a soft thud.
                    lp += (noise - lp) * 0.25f;
                    sample += lp * Mathf.Exp(-t * 260f) * 1.6f; // ataque de la mano
                    // Added rather than assigned, so overlapping hits sum.
                    data[s0 + i] += sample * gain * 0.42f;
                }
            }
            return data;
        }

        private static AudioClip KnockClip()
        {
            // Built once and cached for all later knocks, with seed 7, mono at 44100 Hz.
            if (knockClip != null) return knockClip;
            float[] data = KnockSamples(44100, 7);
            knockClip = AudioClip.Create("AnomaliaToc", data.Length, 1, 44100, false);
            knockClip.SetData(data, 0);
            return knockClip;
        }

        private static AudioClip ClickClip()
        {
            if (clickClip != null) return clickClip;
            int rate = 44100;
            // A twelfth of a second: 3675 samples.
            var data = new float[rate / 12];
            var rng = new System.Random(3);
            for (int i = 0; i < data.Length; i++)
            {
                float t = (float)i / rate;
                float click = (float)(rng.NextDouble() * 2 - 1) * Mathf.Exp(-t * 140f) * 0.55f;
                float tone = Mathf.Sin(2f * Mathf.PI * 2100f * t) * Mathf.Exp(-t * 220f) * 0.25f;
                float body = Mathf.Sin(2f * Mathf.PI * 95f * t) * Mathf.Exp(-t * 40f) * 0.35f;
                // Noise burst, a fast 2100 Hz tick and a 95 Hz thump, each with its own decay.
                data[i] = click + tone + body;
            }
            clickClip = AudioClip.Create("AnomaliaClic", data.Length, 1, rate, false);
            clickClip.SetData(data, 0);
            return clickClip;
        }

        private static AudioClip ClunkClip()
        {
            if (clunkClip != null) return clunkClip;
            int rate = 44100;
            // 0.9 s: 39690 samples.
            var data = new float[(int)(rate * 0.9f)];
            var rng = new System.Random(5);
            float lp = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = (float)i / rate;
                float noise = (float)(rng.NextDouble() * 2 - 1);
                lp += (noise - lp) * 0.2f;
                // Filtered noise plus 60 and 120 Hz hums that fade more slowly.
                data[i] = lp * Mathf.Exp(-t * 35f) * 0.9f
                        + Mathf.Sin(2f * Mathf.PI * 60f * t) * Mathf.Exp(-t * 6f) * 0.25f
                        + Mathf.Sin(2f * Mathf.PI * 120f * t) * Mathf.Exp(-t * 7f) * 0.15f;
            }
            clunkClip = AudioClip.Create("AnomaliaClunk", data.Length, 1, rate, false);
            clunkClip.SetData(data, 0);
            return clunkClip;
        }
    }
}
