/*
 * Owns one scene-persistent GameObject carrying MapSelectionUI and forwards show requests to it,
 * creating it on first use. Destroy removes it and drops both references, so the next
 * ShowMapSelection builds a fresh one.
 */
using System;
using UnityEngine;
using Landfall.TABS;

namespace Caldalin
{
    internal static class MapSelectionUIManager
    {
        private static GameObject uiObject;
        private static MapSelectionUI mapSelectionUI;

        public static void Initialize()
        {
            // Unity's null check treats a destroyed object as absent, so a destroyed UI object is
            // replaced here.
            if (!(uiObject != null))
            {
                uiObject = new GameObject("Caldalin_MapSelectionUI");
                mapSelectionUI = uiObject.AddComponent<MapSelectionUI>();
                GameObject.DontDestroyOnLoad(uiObject);
                Debug.Log("[Caldalin] MapSelectionUI 已初始化");
            }
        }

        public static void ShowMapSelection(Action<MapAsset.MapType, int, string> onSelected, Action onCancel = null)
        {
            if (mapSelectionUI == null)
            {
                Initialize();
            }

            if (mapSelectionUI != null)
            {
                mapSelectionUI.ShowMapSelection(onSelected, onCancel);
            }
        }

        public static void Destroy()
        {
            if (uiObject != null)
            {
                GameObject.Destroy(uiObject);
                uiObject = null;
                mapSelectionUI = null;
            }
        }
    }
}
