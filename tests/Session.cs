// Starts the plug-in as the loader does, on the example's level, with a settings file written first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Anomalias.Tests
{
    /// <summary>
    /// Rebuilds the world and the plug-in's static state for each test. World, AudioSource.Played,
    /// console output and Paths.ConfigPath are shared statics, so the assembly turns off parallel
    /// test runs.
    /// </summary>
    internal sealed class Session
    {
        public readonly Level Level;
        public readonly StringWriter Out = new StringWriter();
        public readonly List<VozAnomalias.Peticion> Voices = new List<VozAnomalias.Peticion>();

        /// <summary>
        /// Order matters here. The settings file is written before the Plugin component is added,
        /// so the plug-in finds it when it starts. before runs ahead of Level so that a separate
        /// host can exist first. The random seed is set last so every test draws the same day.
        /// </summary>
        public Session(string cfg, bool host = true, bool voice = true, Action before = null)
        {
            World.Clear();
            AudioSource.Played.Clear();
            VozAnomalias.CentroEco = null;
            VozAnomalias.Proveedor = voice ? p => { Voices.Add(p); return true; } : (Func<VozAnomalias.Peticion, bool>)null;
            Console.SetOut(Out);
            // A new temporary folder each time keeps one test's settings file out of the next.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[General]\nMinutosDeEspera = 0\n" + cfg);
            new GameObject("BepInEx").AddComponent<Plugin>();
            before?.Invoke();
            Level = new Level(host ? 0 : 1, "Lucero7", "Grillo", "Tormenta");
            if (host) Level.Net.StartHost(0);
            UnityEngine.Random.InitState(5);
        }

        /// <summary>Settings for a forced day of just these kinds, with the detailed log.</summary>
        public static string Only(params string[] kinds) =>
            "[Anomalias]\n" + string.Concat(Plugin.Kinds.Select(k => k + " = " + (kinds.Contains(k) ? "true" : "false") + "\n")) +
            "[Pruebas]\nForzarTodas = true\nLogDetallado = true\n";

        public string Log => Out.ToString();

        /// <summary>
        /// Steps the world 0.05 s at a time until done holds or time runs out, so 60 s allows up to
        /// 1200 steps. done is checked once more after the loop, so a condition met on the last
        /// step still counts. With net, each step also sleeps 5 ms so real sockets can deliver.
        /// </summary>
        public bool Until(Func<bool> done, float seconds = 60f, bool net = false)
        {
            for (float t = 0; t < seconds && !done(); t += 0.05f)
            {
                World.Step(0.05f);
                if (net) System.Threading.Thread.Sleep(5);
            }
            return done();
        }

        public void Run(float seconds) => Until(() => false, seconds);

        /// <summary>
        /// The 0.2 s after landing is four steps, which lets work started on landing run before the
        /// test looks.
        /// </summary>
        public void Land() { Level.Land(); Run(0.2f); }

        /// <summary>Puts player i inside at pos, looking at target (or along +X).</summary>
        public void Look(int i, Vector3 pos, Vector3 target)
        {
            Vector3 d = target - pos;
            // Yaw in degrees from atan2(dx, dz): a target along +X, d = (5, 0, 0), gives 90, and
            // one along +Z gives 0.
            Level.Place(Level.Players[i], pos, (float)(Math.Atan2(d.x, d.z) * 180 / Math.PI), true);
        }

        public static Vector3 Normal(GameObject g) => -g.transform.forward;
    }
}
