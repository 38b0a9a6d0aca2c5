/*
 * Static meeting point: a request type for a positioned sound, a delegate slot for whoever handles
 * those requests, and an echo centre with its radius.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Anomalias
{
    public static class VozAnomalias
    {
        public class Peticion
        {
            public string Tipo;
            public Vector3 Posicion;
            public NetworkObject Pegado;        // si va pegado a algo
            public List<PlayerControllerB> Cerca = new List<PlayerControllerB>();
            public bool Radio;
        }
        /// <summary>
        /// Null until something assigns it, so callers need a null check before invoking.
        /// </summary>
        public static Func<Peticion, bool> Proveedor;

        /// <summary>
        /// Nullable, so null stands for having no echo centre at all.
        /// </summary>
        public static Vector3? CentroEco;
        public static float RadioEco = 6f;
    }
}
