/*
 * Harmony hooks that tidy the menus after settings or the pause menu close. In the main menu,
 * leaving settings closes the settings state and clears menu blur. In game, closing settings or
 * the pause menu turns off their canvas, and leaving settings returns to the pause menu or clears
 * its background blur. A prefix on opening the pause menu lifts the input block while settings are
 * open. Targets that are not found are not patched.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 在游戏内联机：从设定返回后，清掉可能残留的 EscapeMenu 背景模糊
    /// </summary>
    internal static class SettingsEscapePatches
    {
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.SettingsEscape");

            var okGoBack = AccessTools.Method(typeof(SettingsHandler), "OkGoBack");
            if (okGoBack != null)
            {
                harmony.Patch(okGoBack, postfix: new HarmonyMethod(typeof(SettingsEscapePatches), nameof(OkGoBackPostfix)));
                Debug.Log("[Caldalin] 已Patch SettingsHandler.OkGoBack (关闭设定后收掉暂停灰底)");
            }

            var settingsOnClose = AccessTools.Method(typeof(SettingsHandler), "OnClose");
            if (settingsOnClose != null)
            {
                harmony.Patch(settingsOnClose, postfix: new HarmonyMethod(typeof(SettingsEscapePatches), nameof(SettingsOnClosePostfix)));
            }

            var escapeOnClose = AccessTools.Method(typeof(EscapeMenuComponent), "OnClose");
            if (escapeOnClose != null)
            {
                harmony.Patch(escapeOnClose, postfix: new HarmonyMethod(typeof(SettingsEscapePatches), nameof(EscapeOnClosePostfix)));
                Debug.Log("[Caldalin] 已Patch EscapeMenuComponent.OnClose (关闭暂停菜单时收灰底)");
            }

            var goToEscape = AccessTools.Method(typeof(Landfall.TABS.EscapeMenuHandler), "GoToEscapeMenu");
            if (goToEscape != null)
            {
                harmony.Patch(goToEscape, prefix: new HarmonyMethod(typeof(SettingsEscapePatches), nameof(GoToEscapeMenuUnblockPrefix)));
            }
        }

        /// <summary>设定关闭后：主菜单关 Settings；游戏内恢复暂停菜单或去灰底。</summary>
        private static void OkGoBackPostfix(SettingsHandler __instance)
        {
            // OkGoBack is the only hook that acts in the main menu; the others return there.
            if (IsMainMenu())
            {
                RestoreMainMenuAfterSettings();
                return;
            }

            // The canvas goes off first, then the pause menu is restored or its blur removed.
            TurnOffCanvas(__instance);
            RestorePauseMenuOrClearBlur();
        }

        private static void SettingsOnClosePostfix(SettingsHandler __instance)
        {
            if (IsMainMenu()) return;
            TurnOffCanvas(__instance);
        }

        private static void EscapeOnClosePostfix(EscapeMenuComponent __instance)
        {
            if (IsMainMenu()) return;
            // Blur and canvas are switched off in separate guarded steps, so a failure in one does
            // not stop the other.
            try { __instance.ShowBackgroundBlur(false); } catch { }
            TurnOffCanvas(__instance);
        }

        /// <summary>设定打开时解除输入屏蔽，以便进入暂停菜单。</summary>
        private static bool GoToEscapeMenuUnblockPrefix()
        {
            if (Landfall.TABS.EscapeMenuHandler.InSettings)
            {
                // Unblocks input only while settings are open; the prefix returns true, so the
                // original always runs.
                UIScreenInputBlocker.DoBlockInput(false);
            }

            return true;
        }

        private static bool IsMainMenu()
        {
            // An exception counts as not being in the main menu, so the in-game handling runs.
            try { return TABSSceneManager.IsInMainMenuScene(); }
            catch { return false; }
        }

        /// <summary>主菜单：关掉遮住按钮的 Settings，并清掉卡在 UI 上的背景模糊。</summary>
        private static void RestoreMainMenuAfterSettings()
        {
            try
            {
                var handler = MainMenuStateHandler.Instance;
                if (handler != null && handler.m_CurrentMenuState == MenuState.Settings)
                {
                    handler.CloseSettingsUI();
                }
            }
            catch { }

            // Blur is cleared even if closing settings failed or the menu was in another state.
            MainMenuModButtonPatch.ClearMenuBlur();
        }

        private static void RestorePauseMenuOrClearBlur()
        {
            if (IsMainMenu()) return;

            // The three components are found before GoToEscapeMenu runs, while escapeMenu.IsActive
            // below is read after it.
            var escapeMenu = UnityEngine.Object.FindObjectOfType<EscapeMenuComponent>();
            var interfaceState = UnityEngine.Object.FindObjectOfType<UIStateManager.InterfaceStateManager>();
            var escapeHandler = UnityEngine.Object.FindObjectOfType<Landfall.TABS.EscapeMenuHandler>();

            try
            {
                if (escapeHandler != null && Landfall.TABS.EscapeMenuHandler.InSettings)
                {
                    escapeHandler.GoToEscapeMenu();
                }
            }
            catch { }

            // Stops when there is no pause menu or it is already active.
            if (escapeMenu == null || escapeMenu.IsActive) return;

            // A backgrounded pause menu is reopened through the state manager; otherwise only its
            // blur is turned off.
            if (interfaceState != null && escapeMenu.IsBackgrounded)
            {
                try { interfaceState.OpenUIComponent(escapeMenu, false); }
                catch { }
            }
            else
            {
                try { escapeMenu.ShowBackgroundBlur(false); }
                catch { }
            }
        }

        private static void TurnOffCanvas(GamepadUI.StateManager.Core.UIComponent component)
        {
            if (component == null) return;
            // A missing canvas toggle is skipped, and errors are swallowed.
            try { component.canvasToggle?.TurnOff(); }
            catch { }
        }
    }
}
