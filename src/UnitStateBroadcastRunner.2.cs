/*
 * Creates one persistent hidden GameObject whose per-frame Update drives
 * UnitStateBroadcast.Update.
 */
using UnityEngine;

namespace Caldalin
{
    internal sealed class UnitStateBroadcastRunner : MonoBehaviour
    {
        private static UnitStateBroadcastRunner _instance;

        public static UnitStateBroadcastRunner Ensure()
        {
            // Repeat calls return the existing runner instead of adding another.
            if (_instance != null)
                return _instance;

            var go = new GameObject("Caldalin_UnitStateBroadcastRunner");
            // Keeps the runner ticking across scene loads.
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<UnitStateBroadcastRunner>();
            return _instance;
        }

        private void Update()
        {
            UnitStateBroadcast.Update();
        }
    }
}
