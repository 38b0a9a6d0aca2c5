/*
 * Registers the mod's settings with BepInEx and starts a hidden, persistent object that carries
 * the Manager component. All settings live in static fields. The on/off switch for each kind of
 * event is built in a loop over Kinds, paired by index with a local description array. Verbose
 * logging goes through V, which checks its setting on every call.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Anomalias
{
    // Al aterrizar, cada día decide (a suerte) si va a haber anomalías. Si le toca, tras unos minutos empieza a
    // jugar con vosotros: una cara que cambia en un retrato, una pintada que cambia de nombre, la luz
    // que se apaga, el cadáver de un compañero vivo, chatarra que se mueve cuando no miráis...
    // Multijugador: casi toda la configuración solo cuenta en el host.

    [BepInPlugin(Guid, "Anomalias", Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx names the plugin's config file after this GUID, so changing it orphans existing
        /// user settings.
        /// </summary>
        public const string Guid = "altevik.Anomalias";
        public const string Version = "1.0.1";

        /// <summary>
        /// Only set in Awake, so Log and V can't be used before the plugin has loaded.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> DayChance, WaitMinutes;
        internal static ConfigEntry<int> MinPerDay, MaxPerDay;
        internal static ConfigEntry<string> Nicknames;   // Apodo=nombre; ...
        internal static ConfigEntry<bool> ForceAll, Verbose, NearEntrance;
        /// <summary>
        /// Keys are exactly the strings in Kinds, and lookups use the default case-sensitive
        /// comparer, so a differently spelled key finds nothing.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<bool>> Enabled = new Dictionary<string, ConfigEntry<bool>>();
        /// <summary>
        /// Order matters: the description at the same index in Awake belongs to each name, and each
        /// name is also the config key under the Anomalias section.
        /// </summary>
        internal static readonly string[] Kinds = { "retrato", "mensaje", "apagon", "cuerpo", "chatarra", "puerta", "eco", "walkie" };

        private void Awake()
        {
            Log = Logger;
            DayChance    = Config.Bind("General", "ProbabilidadDia",   0.6f,  "Probabilidad de que un día haya anomalías (0 a 1). Solo cuenta la del host.");
            MinPerDay    = Config.Bind("General", "MinimoPorDia",      1,     "Mínimo de anomalías en un día con anomalías. Solo cuenta la del host.");
            MaxPerDay    = Config.Bind("General", "MaximoPorDia",      3,     "Máximo de anomalías en un día con anomalías. Solo cuenta la del host.");
            WaitMinutes  = Config.Bind("General", "MinutosDeEspera",   2f,    "Minutos (reales) desde el aterrizaje hasta que empiezan, para que la primera entrada sea normal. Solo cuenta la del host.");
            Nicknames    = Config.Bind("General", "Apodos", "Ana=Lucero7; Beto=Grillo; Carla=Tormenta; Dani=Farolillo; Elena=Pizarra; Hugo=Ruisenor",
                                       "Apodo=nombre en el juego, separados por punto y coma. Se usan en las pintadas y en el cadáver falso. Solo cuenta la del host.");

            // Must have at least as many entries as Kinds, in the same order, or the loop below
            // throws IndexOutOfRangeException; any extra entries are ignored.
            string[] desc =
            {
                "Un retrato vuestro en una pared que cambia cuando no lo miras.",
                "Una pintada (NO TE FÍES DE ...) que cambia de nombre cuando vuelves a pasar.",
                "Las luces de un pasillo se apagan una a una hacia ti y luego vuelven de golpe.",
                "Ves el cadáver de un compañero que está vivo; al acercarte o apartar la vista desaparece.",
                "La chatarra de una sala se mueve cuando no miras y acaba amontonada detrás de ti.",
                "Llaman a una puerta cerrada (y si el host tiene MirageReplyHost, se oye a un compañero que está lejos).",
                "Una sala repite lo que dices con tu voz unos segundos después (necesita MirageReplyHost en el host).",
                "Un walkie tirado en el suelo recibe mensajes de compañeros (necesita MirageReplyHost en el host)."
            };
            // Every kind defaults to enabled; a user turns one off by setting its key to false in
            // the config file.
            for (int i = 0; i < Kinds.Length; i++)
                Enabled[Kinds[i]] = Config.Bind("Anomalias", Kinds[i], true, desc[i]);

            ForceAll     = Config.Bind("Pruebas", "ForzarTodas",  false, "Todos los días, todas las anomalías activadas y más frecuentes (para probar). Solo cuenta la del host.");
            Verbose      = Config.Bind("Pruebas", "LogDetallado", false, "Escribir en el log cada anomalía que se dispara.");
            NearEntrance = Config.Bind("Pruebas", "CercaDeLaEntrada", false, "Poner el retrato y la pintada cerca de la entrada principal, para encontrarlos fácil al probar. Solo cuenta la del host.");

            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad keeps Manager alive across scene loads, so there is one instance
            // for the whole session.
            var go = new GameObject("Anomalias");
            go.hideFlags = HideFlags.HideAndDontSave;
            GameObject.DontDestroyOnLoad(go);
            go.AddComponent<Manager>();

            Log.LogInfo("Anomalias " + Version + " cargado.");
        }

        /// <summary>
        /// Reads Verbose.Value on each call, so a changed LogDetallado value applies to later
        /// messages without a restart.
        /// </summary>
        internal static void V(string s) { if (Verbose.Value) Log.LogInfo(s); }
    }
}
