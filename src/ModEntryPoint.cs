/*
 * Ties the mod to the game's lifecycles: the logger is kept from mod load, each world load creates
 * a host object carrying CabMapRunner, and world or mod unload destroys it.
 */
using System;
using Railroader.Modding;
using UnityEngine;

namespace ModernMowCabMap
{
    public class ModEntryPoint : IModEntryPoint, IWorldLifecycle
    {
        public const string Version = "0.2.7";
        public static IModLogger Log { get; private set; }
        private GameObject _runner;

        public void OnModLoad(IModContext context) { Log = context.Log; }
        public void OnModUnload() { OnWorldUnload(); Log = null; }

        public void OnWorldLoad()
        {
            _runner = new GameObject("ModernMowCabMap");
            _runner.AddComponent<CabMapRunner>();
        }
        public void OnWorldUnload()
        {
            // Destroying the host also removes its CabMapRunner; nulling the field makes a
            // repeated unload do nothing.
            if (_runner != null) UnityEngine.Object.Destroy(_runner);
            _runner = null;
        }
    }
}
