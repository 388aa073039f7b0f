/*
 * UnitStateBroadcastRunner keeps one persistent GameObject whose per-frame Update calls
 * UnitStateBroadcast.Update; Ensure creates it on the first call and returns the same instance
 * afterwards.
 */
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 驱动兵种静止状态的高频广播循环。挂载在独立的 DontDestroyOnLoad GameObject 上。
    /// </summary>
    internal sealed class UnitStateBroadcastRunner : MonoBehaviour
    {
        private static UnitStateBroadcastRunner _instance;

        public static UnitStateBroadcastRunner Ensure()
        {
            if (_instance != null) return _instance;
            var go = new GameObject("Caldalin_UnitStateBroadcastRunner");
            // This keeps the broadcast loop ticking across scene loads.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<UnitStateBroadcastRunner>();
            return _instance;
        }

        private void Update()
        {
            UnitStateBroadcast.Update();
        }
    }
}
