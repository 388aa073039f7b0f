/*
 * Adds an extra button to the game's main menu through Harmony and lets the mod hide and restore
 * that menu. The postfix on MainMenuButtons.Start clones an existing menu button, relabels it,
 * strips its handlers and wires it to ModLobbyUIManager.ShowRoomList. HideMainMenuOptions and
 * ShowMainMenuOptions switch the menu's buttons and canvas, and the shared menuHiddenByMod flag
 * lets the prefix on PopStackOnAllComponentsClosed skip the original method while the menu stays
 * hidden. The clone is kept in modButtonGo so RefreshModButtonLabel can reapply its text later.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Caldalin
{
    internal static class MainMenuModButtonPatch
    {
        /// <summary>
        /// StartPostfix looks for a child with this name so that a repeated Start on the same
        /// container does not add a second button.
        /// </summary>
        private const string ButtonObjectName = "MP16_ModLobbyButton";
        /// <summary>
        /// Only a successful HideMainMenuOptions sets this. ShowMainMenuOptions and ClearHiddenFlag
        /// reset it, and PopStackPrefix reads it.
        /// </summary>
        private static bool menuHiddenByMod = false;
        private static GameObject modButtonGo;

        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.MainMenuModButton");

            harmony.Patch(
                AccessTools.Method(typeof(MainMenuButtons), "Start"),
                postfix: new HarmonyMethod(typeof(MainMenuModButtonPatch), "StartPostfix"));

            harmony.Patch(
                AccessTools.Method(typeof(UIStateManager.InterfaceStateManager), "PopStackOnAllComponentsClosed"),
                prefix: new HarmonyMethod(typeof(MainMenuModButtonPatch), "PopStackPrefix"));
        }

        /// <summary>
        /// Harmony prefix: returning true lets PopStackOnAllComponentsClosed run, and false skips
        /// it. The method is skipped while the mod has hidden the menu and the scene check reports
        /// the main menu. If the check throws, the empty catch falls through, and the method is
        /// still skipped.
        /// </summary>
        private static bool PopStackPrefix()
        {
            if (!menuHiddenByMod)
            {
                return true;
            }

            try
            {
                if (!TABSSceneManager.IsInMainMenuScene())
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static void StartPostfix(MainMenuButtons __instance)
        {
            try
            {
                Transform container = __instance.m_ButtonsContainer;
                if (container == null)
                {
                    return;
                }

                if (container.Find(ButtonObjectName) != null)
                {
                    return;
                }

                // Template order: the ProjectMars button if it exists and is itself active. Next
                // comes the multiplayer button, active or not. Last is the first Button under any
                // child of the container, inactive ones included.
                Button template = __instance.m_ProjectMarsButton;
                if (template == null || !template.gameObject.activeSelf)
                {
                    template = __instance.m_MultiplayerButton;
                }

                if (template == null)
                {
                    foreach (Transform child in container)
                    {
                        Button b = child.GetComponentInChildren<Button>(true);
                        if (b != null)
                        {
                            template = b;
                            break;
                        }
                    }
                }

                if (template == null)
                {
                    return;
                }

                // Parenting to the container puts the copy in the same layout. SetActive(true)
                // covers an inactive template, and the last sibling slot places it after the
                // existing buttons.
                GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, container);
                clone.name = ButtonObjectName;
                clone.SetActive(true);
                clone.transform.SetAsLastSibling();
                modButtonGo = clone;

                SetButtonLabel(clone, ModL10n.T("mod_button"));

                // The copy carries the template's click handlers, so each Button in it gets a
                // fresh empty event before the lobby handler is added. Without this, a click would
                // also run the template's action.
                foreach (var b in clone.GetComponentsInChildren<Button>(true))
                {
                    b.onClick = new Button.ButtonClickedEvent();
                    b.interactable = true;
                }

                Button mainButton = clone.GetComponent<Button>() ?? clone.GetComponentInChildren<Button>(true);
                if (mainButton != null)
                {
                    mainButton.onClick.AddListener(delegate
                    {
                        ModLobbyUIManager.ShowRoomList();
                    });
                }

                __instance.RebuildNavigation();
                Debug.Log("[Caldalin] 主界面已添加「联机模组」按钮");
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 添加主界面联机模组按钮失败: " + ex.Message);
            }
        }

        public static void HideMainMenuOptions()
        {
            MainMenuButtons buttons = MainMenuButtons.Instance;
            if (buttons == null || menuHiddenByMod)
            {
                return;
            }

            try
            {
                buttons.SetButtonsInteractive(false);
                ToggleMenuCanvas(buttons, false);
                // The flag is set only after both steps succeed. If either throws, the flag stays
                // false, and PopStackPrefix keeps letting the original method run.
                menuHiddenByMod = true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 隐藏主菜单选项失败: " + ex.Message);
            }
        }

        public static void ClearHiddenFlag()
        {
            menuHiddenByMod = false;
        }

        public static void ClearMenuBlur()
        {
            MainMenuButtons buttons = MainMenuButtons.Instance;
            if (buttons == null)
            {
                return;
            }

            SetMenuBlur(buttons, 0f);
        }

        public static void ShowMainMenuOptions()
        {
            if (!menuHiddenByMod)
            {
                return;
            }

            // The flag is cleared before the scene and instance checks, so it ends up false even
            // when the menu is not restored here. A throwing scene check is ignored, and
            // restoration continues.
            menuHiddenByMod = false;

            try
            {
                if (!TABSSceneManager.IsInMainMenuScene())
                {
                    return;
                }
            }
            catch
            {
            }

            MainMenuButtons buttons = MainMenuButtons.Instance;
            if (buttons == null)
            {
                return;
            }

            try
            {
                buttons.SetButtonsInteractive(true);
                ToggleMenuCanvas(buttons, true);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 显示主菜单选项失败: " + ex.Message);
            }
        }

        private static void ToggleMenuCanvas(MainMenuButtons buttons, bool turnOn)
        {
            CanvasToggle toggle = buttons.canvasToggle;
            if (toggle == null)
            {
                return;
            }

            if (turnOn)
            {
                toggle.TurnOn();
            }
            else
            {
                toggle.TurnOff();
            }
        }

        /// <summary>
        /// Writes the same value to the fade effect and to the depth-of-field amount and skips
        /// whichever is missing; ClearMenuBlur passes 0.
        /// </summary>
        private static void SetMenuBlur(MainMenuButtons buttons, float value)
        {
            if (buttons.m_FadeEffects != null)
            {
                buttons.m_FadeEffects.fadeValue = value;
            }

            if (buttons.m_PostEffects != null)
            {
                buttons.m_PostEffects.dofAmount = value;
            }
        }

        internal static void RefreshModButtonLabel()
        {
            if (modButtonGo != null)
            {
                SetButtonLabel(modButtonGo, ModL10n.T("mod_button"));
            }
        }

        /// <summary>
        /// Covers each kind of label a cloned button might hold. The first LocalizeText gets
        /// Localized turned off and the text put into LocaleID, and the first legacy Text gets the
        /// text. Every TextMeshProUGUI, inactive ones included, gets it as well.
        /// </summary>
        private static void SetButtonLabel(GameObject go, string text)
        {
            var loc = go.GetComponentInChildren<LocalizeText>(true);
            if (loc != null)
            {
                loc.Localized = false;
                loc.LocaleID = text;
            }

            var legacy = go.GetComponentInChildren<Text>(true);
            if (legacy != null)
            {
                legacy.text = text;
            }

            foreach (TextMeshProUGUI tmp in go.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                tmp.text = text;
            }
        }
    }
}
