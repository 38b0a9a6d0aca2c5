// Plays the loader's and the game's part, through the stand-in in stubs/: loads the plug-in as the
// loader does, builds a small level, starts a session as host or as a client of a host on this
// machine, lands, walks two players through the building while they turn around, leaves, and
// prints what happened. Images of the portrait and the wall writing go to the output folder.
//   host   <config-folder> <output-folder> [port]
//   client <config-folder> <output-folder> [port] [address]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Anomalias;
using BepInEx;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        private const float Dt = 0.05f, Speed = 10f;

        public static int Main(string[] args)
        {
            if (args.Length < 3 || (args[0] != "host" && args[0] != "client"))
            {
                Console.WriteLine("uso: host <carpeta-config> <carpeta-salida> [puerto] | client <carpeta-config> <carpeta-salida> [puerto] [direccion]");
                return 2;
            }
            bool host = args[0] == "host";
            int port = args.Length > 3 ? int.Parse(args[3]) : 7777;
            Directory.CreateDirectory(args[2]);

            // el cargador: carpeta de ajustes y el plug-in
            Paths.ConfigPath = args[1];
            Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            float wait = plugin.Config.Bind("General", "MinutosDeEspera", 2f, "").Value * 60f;

            // los otros plug-ins: voces y cuadros
            VozAnomalias.Proveedor = p =>
            {
                Console.WriteLine("[Voz] " + p.Tipo + " en " + p.Posicion + (p.Radio ? " por radio" : "") +
                                  ", cerca: " + string.Join(", ", p.Cerca.Select(c => c.playerUsername)));
                return true;
            };
            new GameObject("SharedPaintings").AddComponent<SharedPaintings.Manager>().canvases.AddRange(new[] { Level.Face(1), Level.Face(2), Level.Face(3) });

            var level = new Level(host ? 0 : 1, "Lucero7", "Grillo", "Tormenta");
            if (host) level.Net.StartHost(port);
            else level.Net.StartClient(args.Length > 4 ? args[4] : "localhost", port);
            UnityEngine.Random.InitState(host ? 7 : 8);
            level.Land();

            var shown = new Dictionary<string, Texture>();
            int sounds = 0, dark = 0;
            bool eco = false;
            float end = wait + 200f;
            for (float t = 0; t < end && level.Net.IsListening; t += Dt)
            {
                Walk(level, t - wait);
                World.Step(Dt);
                Thread.Sleep((int)(Dt * 1000 / Speed));
                foreach (var s in AudioSource.Played.Skip(sounds)) Console.WriteLine("[Sonido] " + s.clip.name + " en " + s.playedAt);
                sounds = AudioSource.Played.Count;
                int off = level.Rounds.allPoweredLightsAnimators.Count(a => !a.GetBool("on"));
                if (off != dark) Console.WriteLine("[Luces] apagadas: " + off);
                dark = off;
                if (!eco && VozAnomalias.CentroEco.HasValue) Console.WriteLine("[Eco] la sala que repite lo que dices está en " + VozAnomalias.CentroEco.Value);
                eco |= VozAnomalias.CentroEco.HasValue;
                Save(args[2], "retrato", GameObject.Find("Lienzo")?.GetComponent<MeshRenderer>().sharedMaterial.GetTexture("_BaseColorMap"), shown);
                Save(args[2], "pintada", GameObject.Find("AnomaliaPintada")?.GetComponent<UnityEngine.Rendering.HighDefinition.DecalProjector>()?.material.GetTexture("_BaseColorMap"), shown);
            }

            foreach (var s in level.Scrap) Console.WriteLine("[Chatarra] " + s.name + " en " + s.transform.position);
            level.Leave();
            for (int i = 0; i < 10; i++) World.Step(Dt);
            Console.WriteLine("Nave despegando; quedan anomalías en el mundo: " +
                              (GameObject.Find("AnomaliaRetrato") != null || GameObject.Find("AnomaliaPintada") != null));
            level.Net.Shutdown();
            return 0;
        }

        // Jugador 0 entra tras la espera y recorre el pasillo de ida y vuelta girando sobre sí mismo;
        // el jugador 1 hace lo mismo 25 s después; el 2 se queda en la nave.
        private static void Walk(Level level, float t)
        {
            for (int i = 0; i < 2; i++)
            {
                float s = t - 2f - 25f * i;
                if (s < 0) { Level.Place(level.Players[i], Level.Ship, 0, false); continue; }
                float x = (s * 1.2f) % 144f;
                x = x < 72f ? -36f + x : 108f - x;
                Level.Place(level.Players[i], new Vector3(x, 0, 0), s * 36f, true);
            }
        }

        private static void Save(string dir, string what, Texture tex, Dictionary<string, Texture> shown)
        {
            if (!(tex is Texture2D t) || (shown.TryGetValue(what, out var last) && ReferenceEquals(last, tex))) return;
            shown[what] = tex;
            string file = Path.Combine(dir, what + "_" + Time.time.ToString("000.00", System.Globalization.CultureInfo.InvariantCulture) + ".png");
            File.WriteAllBytes(file, t.EncodeToPNG());
            Console.WriteLine("[Imagen] " + file);
        }
    }
}
