/*
 * Keeps at most one persistent host object for RoomInfoUI in a static field; Initialize creates it
 * once, and Destroy removes it and clears the field.
 */
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 房间信息 UI
    /// </summary>
    internal static class RoomInfoUIManager
    {
        private static GameObject uiObject;

        public static void Initialize()
        {
            if (uiObject == null)
            {
                uiObject = new GameObject("Caldalin_RoomInfoUI");
                uiObject.AddComponent<RoomInfoUI>();
                // Keeps the UI alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(uiObject);
                Debug.Log("[Caldalin] RoomInfoUI 已初始化");
            }
        }

        public static void Destroy()
        {
            if (uiObject != null)
            {
                UnityEngine.Object.Destroy(uiObject);
                // Clearing the field lets a later Initialize create the object again.
                uiObject = null;
                Debug.Log("[Caldalin] RoomInfoUI 已销毁");
            }
        }
    }
}
