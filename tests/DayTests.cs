/*
 * Exercises how the plug-in plans each day's anomalies. Each test builds a fresh Session from a
 * settings text, lands the example level, and then reads the console log or the scene. The
 * settings decide the daily chance, the count, and which kinds are on, and eco and walkie are
 * planned only when Session installs a voice provider. The client test starts a separate host
 * before the level and answers the client's day requests over named messages, checking that a
 * reply the client rejects makes it ask again. The last test checks that leaving removes the day's
 * objects and that landing again logs a new plan.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Anomalias.Tests
{
    public class DayTests
    {
        [Fact]
        public void LoaderStartWritesTheSettingsAndAHiddenManager()
        {
            // Session writes only the [General] heading and MinutosDeEspera, so every other line
            // asserted below has to be written by the plug-in when it starts.
            new Session("");
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
            foreach (var line in new[] { "[General]", "[Anomalias]", "[Pruebas]", "ProbabilidadDia = 0.6", "MaximoPorDia = 3",
                         "MinutosDeEspera = 0", "walkie = true", "ForzarTodas = false", "CercaDeLaEntrada = false" })
                Assert.Contains(line, cfg);
            GameObject go = GameObject.Find("Anomalias");
            Assert.Equal(HideFlags.HideAndDontSave, go.hideFlags);
            Assert.NotNull(go.GetComponent<Manager>());
        }

        [Theory]
        [InlineData(false, "Anomalías de hoy: retrato, apagon\n")]
        [InlineData(true, "Anomalías de hoy: retrato, apagon, eco, walkie\n")]
        public void ForcedDayTakesEnabledKindsAndVoiceKindsOnlyWithAProvider(bool voice, string expected)
        {
            // With voice false, Session sets VozAnomalias.Proveedor to null, so the expected day
            // drops eco and walkie even though the settings turn all four on.
            var s = new Session(Session.Only("retrato", "apagon", "eco", "walkie"), voice: voice);
            s.Land();
            Assert.Contains(expected, s.Log.Replace("\r", ""));
        }

        [Fact]
        public void DayChanceAndCountFollowTheSettings()
        {
            var s = new Session("ProbabilidadDia = 0\n");
            s.Land();
            Assert.Contains("Hoy no hay anomalías.", s.Log);
            // A chance of 1 makes a day certain, and with retrato, mensaje and eco off and both
            // the minimum and the maximum set to 2, exactly two kinds must be listed.
            s = new Session("ProbabilidadDia = 1\nMinimoPorDia = 2\nMaximoPorDia = 2\n[Anomalias]\nretrato = false\nmensaje = false\neco = false\n");
            s.Land();
            string day = s.Log.Split('\n').Single(l => l.Contains("Anomalías de hoy: "));
            // Counts the names after the first ": ", for example "retrato, apagon" splits into 2.
            Assert.Equal(2, day.Substring(day.IndexOf(": ") + 2).Split(", ").Length);
        }

        [Fact]
        public void NicknamePairsNeedOneEqualsAndBothSides()
        {
            // Only Ana=Lucero7 is a valid pair: "=Grillo" lacks a left side and "X=Y=Tormenta" has
            // two equals signs, so Grillo and Tormenta keep their own names.
            var s = new Session("Apodos = Ana=Lucero7; =Grillo; X=Y=Tormenta\n" + Session.Only("apagon"));
            s.Land();
            Assert.Equal(new[] { "Ana", "Grillo", "Tormenta" }, s.Level.Players.Select(Manager.Instance.NickOf));
        }

        [Fact]
        public void ClientAsksTheHostUntilItGetsAWellFormedDay()
        {
            NetworkManager host = null;
            int port = 0, asked = 0;
            var s = new Session("", host: false, before: () =>
            {
                host = new GameObject("Anfitrion").AddComponent<NetworkManager>();
                port = host.StartHost(0);
            });
            host.CustomMessagingManager.RegisterNamedMessageHandler("Anomalias_Pide1", (id, r) =>
            {
                // The client has to refuse the first reply, because the test expects a second
                // request; the second reply names Zorro for Grillo, who is Players[1] in a client
                // Level.
                string day = ++asked == 1 ? "v2|1|retrato" : "v1|9|retrato|Zorro=Grillo|-7.6,1.65,5,0,0,-1|";
                using (var w = new FastBufferWriter(64, Allocator.Temp))
                {
                    w.WriteValueSafe(day);
                    host.CustomMessagingManager.SendNamedMessage("Anomalias_Dia1", id, w);
                }
            });
            s.Level.Net.StartClient("localhost", port);
            s.Land();
            // With net true, each step sleeps, which gives messages between the real host and the
            // client time to get through.
            Assert.True(s.Until(() => GameObject.Find("AnomaliaRetrato") != null, 40f, net: true));
            Assert.Equal(2, asked);
            Assert.Equal("Zorro", Manager.Instance.NickOf(s.Level.Players[1]));
            host.Shutdown();
        }

        [Fact]
        public void LeavingClearsTheDayAndTheNextLandingPlansAgain()
        {
            var s = new Session(Session.Only("retrato", "mensaje", "eco"));
            s.Land();
            Assert.NotNull(GameObject.Find("AnomaliaRetrato"));
            Assert.NotNull(GameObject.Find("AnomaliaPintada"));
            Assert.NotNull(VozAnomalias.CentroEco);
            s.Level.Leave();
            s.Run(0.2f);
            Assert.Null(GameObject.Find("AnomaliaRetrato"));
            Assert.Null(GameObject.Find("AnomaliaPintada"));
            Assert.Null(VozAnomalias.CentroEco);
            s.Land();
            // Splitting on the heading gives one more piece than there are headings, so a result
            // of 2 means the second landing logged its own day.
            Assert.Equal(2, s.Log.Split("Anomalías de hoy").Length - 1);
        }
    }
}
