/*
 * Keeps a single ModLobbyUI component on a persistent GameObject and gives static entry points to
 * show its room-list page, show its lobby page or hide it. The two Show methods create the host on
 * first use, while Hide only acts on a host that already exists.
 */
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// ModLobbyUI 管理器　—　悬浮房间列表/房间大厅的单例宿主
    /// </summary>
    internal static class ModLobbyUIManager
    {
        /// <summary>
        /// The host object is marked DontDestroyOnLoad, so it and its component survive scene
        /// changes.
        /// </summary>
        private static GameObject uiObject;
        private static ModLobbyUI ui;

        public static void Initialize()
        {
            // Guarding on uiObject makes repeated Initialize calls a no-op; if uiObject still
            // exists while ui has become null, Initialize returns without a new component, and the
            // null-conditional calls below then do nothing.
            if (uiObject != null) return;
            uiObject = new GameObject("Caldalin_ModLobbyUI");
            ui = uiObject.AddComponent<ModLobbyUI>();
            UnityEngine.Object.DontDestroyOnLoad(uiObject);
            Debug.Log("[Caldalin] ModLobbyUI 已初始化");
        }

        /// <summary>
        /// 显示「房间列表」页
        /// </summary>
        public static void ShowRoomList()
        {
            if (ui == null) Initialize();
            ui?.ShowList();
        }

        /// <summary>
        /// 显示「房间大厅」页
        /// </summary>
        public static void ShowLobby()
        {
            if (ui == null) Initialize();
            ui?.ShowLobby();
        }

        /// <summary>
        /// 隐藏 ModLobbyUI
        /// </summary>
        public static void Hide()
        {
            // Unlike the Show methods, this never creates the UI, so calling it before Initialize
            // does nothing.
            ui?.Hide(false);
        }
    }
}
