/*
 * Fixes what the screen shows after the settings and pause menus close, using Harmony hooks on
 * SettingsHandler, EscapeMenuComponent and EscapeMenuHandler. When settings close on the main
 * menu, the main-menu state leaves Settings and the mod's menu blur is cleared, with no pause menu
 * and no input change. In a match, the settings canvas is turned off, then control returns to the
 * pause menu or the leftover background blur is hidden. When the pause menu closes outside the
 * main menu, its blur and canvas are turned off as well. Before GoToEscapeMenu runs, the prefix
 * lifts the screen input block if settings were open.
 */
using GamepadUI.StateManager.Core;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;
using Photon.Bolt;
using System;
using TFBGames;
using TFBGames.Adventure;
using TFBGames.Cosmetics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Caldalin
{
    internal static class SettingsEscapePatches
    {
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.SettingsEscape");

            // AccessTools returns null for a method it cannot find, so each patch is applied only
            // if its target exists.
            var okGoBack = AccessTools.Method(typeof(SettingsHandler), "OkGoBack");
            if (okGoBack != null)
            {
                harmony.Patch(okGoBack, postfix: new HarmonyMethod(typeof(SettingsEscapePatches), nameof(OkGoBackPostfix)));
                UnityEngine.Debug.Log("[Caldalin] 已Patch SettingsHandler.OkGoBack (关闭设定后收掉暂停灰底)");
            }

            var onClose = AccessTools.Method(typeof(SettingsHandler), "OnClose");
            if (onClose != null)
            {
                harmony.Patch(onClose, postfix: new HarmonyMethod(typeof(SettingsEscapePatches), nameof(SettingsOnClosePostfix)));
            }

            var escapeOnClose = AccessTools.Method(typeof(EscapeMenuComponent), "OnClose");
            if (escapeOnClose != null)
            {
                harmony.Patch(escapeOnClose, postfix: new HarmonyMethod(typeof(SettingsEscapePatches), nameof(EscapeOnClosePostfix)));
                UnityEngine.Debug.Log("[Caldalin] 已Patch EscapeMenuComponent.OnClose (关闭暂停菜单时收灰底)");
            }

            var goToEscape = AccessTools.Method(typeof(EscapeMenuHandler), "GoToEscapeMenu");
            if (goToEscape != null)
            {
                harmony.Patch(goToEscape, prefix: new HarmonyMethod(typeof(SettingsEscapePatches), nameof(GoToEscapeMenuUnblockPrefix)));
            }
        }

        /// <summary>
        /// The main-menu case returns early, so the canvas and pause-menu handling below runs only
        /// in a match.
        /// </summary>
        private static void OkGoBackPostfix(SettingsHandler __instance)
        {
            if (IsMainMenu())
            {
                RestoreMainMenuAfterSettings();
                return;
            }

            // The settings canvas is turned off before the pause menu is restored, so only the
            // pause menu stays visible.
            TurnOffCanvas(__instance);
            RestorePauseMenuOrClearBlur();
        }

        /// <summary>
        /// OnClose can run without OkGoBack, so the canvas is also turned off here, but only
        /// outside the main menu.
        /// </summary>
        private static void SettingsOnClosePostfix(SettingsHandler __instance)
        {
            if (!IsMainMenu())
            {
                TurnOffCanvas(__instance);
            }
        }

        private static void EscapeOnClosePostfix(EscapeMenuComponent __instance)
        {
            if (IsMainMenu())
            {
                return;
            }

            try
            {
                // A failure to hide the blur is ignored, so the canvas is still turned off below.
                __instance.ShowBackgroundBlur(false);
            }
            catch { }

            TurnOffCanvas(__instance);
        }

        /// <summary>
        /// 从 Settings 返回暂停菜单时解除输入封锁
        /// </summary>
        private static bool GoToEscapeMenuUnblockPrefix()
        {
            // Input is unblocked only when coming from settings, and returning true always lets
            // the original GoToEscapeMenu run afterward.
            if (EscapeMenuHandler.InSettings)
            {
                UIScreenInputBlocker.DoBlockInput(false);
            }

            return true;
        }

        private static bool IsMainMenu()
        {
            try
            {
                return TABSSceneManager.IsInMainMenuScene();
            }
            catch
            {
                // If the scene check throws, the code acts as if it were in a match.
                return false;
            }
        }

        /// <summary>
        /// 主菜单设定关闭后：勿开暂停菜单，勿关输入封锁；只清掉 Mod 的菜单灰底
        /// </summary>
        private static void RestoreMainMenuAfterSettings()
        {
            try
            {
                MainMenuStateHandler mainMenu = MainMenuStateHandler.Instance;
                // CloseSettingsUI is called only when the main menu is still in the Settings
                // state, so it is not closed twice.
                if (mainMenu != null && mainMenu.m_CurrentMenuState == MenuState.Settings)
                {
                    mainMenu.CloseSettingsUI();
                }
            }
            catch { }

            MainMenuModButtonPatch.ClearMenuBlur();
        }

        /// <summary>
        /// 战斗中设定关闭后：回到暂停菜单；暂停菜单在后台时重新打开，否则收掉灰底
        /// </summary>
        private static void RestorePauseMenuOrClearBlur()
        {
            if (IsMainMenu())
            {
                return;
            }

            // FindObjectOfType returns only active objects, so any of these can be null when its
            // menu is inactive.
            EscapeMenuComponent pauseMenu = UnityEngine.Object.FindObjectOfType<EscapeMenuComponent>();
            UIStateManager.InterfaceStateManager uiManager = UnityEngine.Object.FindObjectOfType<UIStateManager.InterfaceStateManager>();
            EscapeMenuHandler escapeHandler = UnityEngine.Object.FindObjectOfType<EscapeMenuHandler>();

            try
            {
                if (escapeHandler != null && EscapeMenuHandler.InSettings)
                {
                    // This call goes through the patched GoToEscapeMenu, so
                    // GoToEscapeMenuUnblockPrefix lifts the input block first.
                    escapeHandler.GoToEscapeMenu();
                }
            }
            catch { }

            // Nothing more is done when there is no pause menu or it is already active.
            if (pauseMenu == null || pauseMenu.IsActive)
            {
                return;
            }

            // A pause menu that is backgrounded is reopened through the UI state manager.
            // Otherwise only its blur is hidden.
            if (uiManager != null && pauseMenu.IsBackgrounded)
            {
                try
                {
                    uiManager.OpenUIComponent(pauseMenu, false);
                }
                catch { }
            }
            else
            {
                try
                {
                    pauseMenu.ShowBackgroundBlur(false);
                }
                catch { }
            }
        }

        private static void TurnOffCanvas(GamepadUI.StateManager.Core.UIComponent component)
        {
            if (component == null)
            {
                return;
            }

            try
            {
                // canvasToggle is a private field of the base UIComponent, so one lookup serves
                // both SettingsHandler and EscapeMenuComponent. A missing field or toggle leaves
                // everything unchanged.
                var field = AccessTools.Field(typeof(GamepadUI.StateManager.Core.UIComponent), "canvasToggle");
                var canvasToggle = field?.GetValue(component) as CanvasToggle;
                canvasToggle?.TurnOff();
            }
            catch { }
        }
    }
}
