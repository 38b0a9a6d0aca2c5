/*
 * Checks what each anomaly does once it is planned. Each test forces a single kind with
 * Session.Only, lands, poses a player with Look, and steps time with Until or Run. Results are
 * read from the scene, from AudioSource.Played, which records where each clip played, and from the
 * voice requests the session's provider collected. The two false-body tests share BodyBefore,
 * which waits for the body to appear in front of player 0 before each test moves that player.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Anomalias.Tests
{
    public class EventTests
    {
        [Fact]
        public void BlackoutPutsNearLightsOutFarthestFirstThenBackOn()
        {
            var s = new Session(Session.Only("apagon"));
            s.Land();
            // Player 0 stands at the origin facing +X, so the click distances below are also
            // distances from the player.
            s.Look(0, Vector3.zero, Vector3.right);
            var lights = s.Level.Rounds.allPoweredLightsAnimators;
            Assert.True(s.Until(() => lights.Any(a => !a.GetBool("on")), 120f));
            Assert.True(s.Until(() => lights.All(a => a.GetBool("on")), 20f));
            var clicks = AudioSource.Played.Where(a => a.clip.name == "AnomaliaClic").Select(a => a.playedAt.magnitude).ToList();
            // Clicks are recorded in the order they played, so a first click farther from the
            // origin than the last means the far lights went out first.
            Assert.True(clicks.Count >= 4 && clicks.First() > clicks.Last());
            Assert.Contains(AudioSource.Played, a => a.clip.name == "AnomaliaClunk");
        }

        [Fact]
        public void ScrapMovesBehindThePlayerOutOfSight()
        {
            var s = new Session(Session.Only("chatarra"));
            s.Land();
            // Player 0 at x = 22 faces +X, so the point 1.7 units toward -X and 0.1 up is behind
            // them; at least two scrap items must end up within 0.8 of that point.
            s.Look(0, new Vector3(22, 0, 0), new Vector3(30, 0, 0));
            Vector3 behind = new Vector3(22 - 1.7f, 0.1f, 0);
            Assert.True(s.Until(() => s.Level.Scrap.Count(g => (g.transform.position - behind).magnitude < 0.8f) >= 2, 60f));
        }

        [Fact]
        public void KnockOnAClosedDoorThenAVoiceRequest()
        {
            var s = new Session(Session.Only("puerta"));
            s.Land();
            // Facing -Z from (10, 0, 0) leaves the door at z = 4.9 behind the player, and the
            // knock must sound at that point to within 0.01.
            s.Look(0, new Vector3(10, 0, 0), new Vector3(10, 0, -5));
            Assert.True(s.Until(() => s.Voices.Count > 0, 60f));
            var door = new Vector3(10, 1.3f, 4.9f);
            Assert.Contains(AudioSource.Played, a => a.clip.name == "AnomaliaToc" && (a.playedAt - door).magnitude < 0.01f);
            Assert.Equal("puerta", s.Voices[0].Tipo);
            Assert.Contains(s.Level.Players[0], s.Voices[0].Cerca);
        }

        [Fact]
        public void EchoRoomIsFarFromTheEntranceAndTheWalkieSpeaksByRadio()
        {
            var s = new Session(Session.Only("eco", "walkie"));
            s.Land();
            Assert.True(VozAnomalias.CentroEco.Value.x > -39 + 14);
            var walkie = Object.FindObjectsOfType<WalkieTalkie>().Single(w => w.NetworkObject.IsSpawned);
            // Player 0 stands 3 units along +X from the spawned walkie, looking toward the origin,
            // and the request must come by radio and be attached to that walkie's network object.
            s.Look(0, walkie.transform.position + new Vector3(3, 0, 0), Vector3.zero);
            Assert.True(s.Until(() => s.Voices.Count > 0, 60f));
            Assert.Equal("walkie", s.Voices[0].Tipo);
            Assert.True(s.Voices[0].Radio);
            Assert.Same(walkie.NetworkObject, s.Voices[0].Pegado);
        }

        private static FakeBody BodyBefore(Session s)
        {
            s.Land();
            s.Look(0, new Vector3(-30, 0, 0), new Vector3(0, 0, 0));
            Assert.True(s.Until(() => Object.FindObjectOfType<FakeBody>() != null, 60f));
            return Object.FindObjectOfType<FakeBody>();
        }

        [Fact]
        public void FalseBodyOfALivingTeammateGoesWhenTheViewerLooksAway()
        {
            var s = new Session(Session.Only("cuerpo"));
            FakeBody body = BodyBefore(s);
            Assert.Equal("AnomaliaCuerpo Beto", body.name);
            Assert.Equal(0f, body.transform.position.y, 3);
            s.Run(1f);
            // The body survives one second while the viewer still faces it, then goes within 0.2 s
            // of turning to face -X. The check uses == so the engine's Object equality decides,
            // which treats a destroyed object as null even though the variable still holds it.
            Assert.True(body != null);
            s.Look(0, new Vector3(-30, 0, 0), new Vector3(-40, 0, 0));
            s.Run(0.2f);
            Assert.True(body == null);
        }

        [Fact]
        public void FalseBodyGoesWhenTheViewerWalksUp()
        {
            var s = new Session(Session.Only("cuerpo"));
            FakeBody body = BodyBefore(s);
            Vector3 at = body.transform.position;
            // The viewer is placed 3 units short of the body and 0.5 to the side, facing it, so
            // the body has to go while it is still in view.
            s.Look(0, at + new Vector3(-3, 0, 0.5f), at);
            s.Run(0.2f);
            Assert.True(body == null);
        }
    }
}
