/*
 * Uses Harmony to add an extra entry to the game's main menu and to hide and restore the menu's
 * own buttons while the mod's screens are open. A postfix on MainMenuButtons.Start copies an
 * existing menu button, relabels it with ModL10n text and makes clicking it open
 * ModLobbyUIManager.ShowRoomList. HideMainMenuOptions and ShowMainMenuOptions share the static
 * menuHiddenByMod flag. While that flag is set and the main menu scene is active, a prefix blocks
 * InterfaceStateManager.PopStackOnAllComponentsClosed. Private game fields and methods are reached
 * by name through reflection, and any patch whose target is not found is skipped.
 */
using System;
using System.Reflection;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UIStateManager;

namespace Caldalin
{
    /// <summary>
    /// 主菜单增加「联机模组」入口，并在加载房间/准备配置前隐藏主菜单选项。
    /// </summary>
    internal static class MainMenuModButtonPatch
    {
        /// <summary>
        /// Name given to the cloned button; StartPostfix looks for a child with this name so that a
        /// repeated Start does not add a second copy.
        /// </summary>
        private const string ButtonObjectName = "MP16_ModLobbyButton";
        /// <summary>
        /// Set only by HideMainMenuOptions and cleared by ShowMainMenuOptions or ClearHiddenFlag;
        /// it stops a second hide from running and decides what PopStackPrefix returns.
        /// </summary>
        private static bool menuHiddenByMod;
        /// <summary>
        /// Looked up and cached on the first hide; ShowMainMenuOptions only reuses it, so a show
        /// that comes before any hide cannot call it.
        /// </summary>
        private static MethodInfo setButtonsInteractiveMethod;
        private static GameObject modButtonGo;

        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.MainMenuModButton");

            var mStart = AccessTools.Method(typeof(MainMenuButtons), "Start");
            if (mStart != null)
            {
                harmony.Patch(mStart, postfix: new HarmonyMethod(
                    typeof(MainMenuModButtonPatch), nameof(StartPostfix)));
                Debug.Log("[Caldalin] 已Patch MainMenuButtons.Start（联机模组按钮）");
            }

            var mPopStack = AccessTools.Method(
                typeof(UIStateManager.InterfaceStateManager), "PopStackOnAllComponentsClosed");
            if (mPopStack != null)
            {
                harmony.Patch(mPopStack,
                    prefix: new HarmonyMethod(typeof(MainMenuModButtonPatch), nameof(PopStackPrefix)));
            }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method. The skip happens only
        /// while the mod has hidden the menu and the scene check says main menu. If the scene check
        /// throws, the exception is swallowed and the call is still skipped.
        /// </summary>
        private static bool PopStackPrefix()
        {
            if (!menuHiddenByMod) return true;
            try
            {
                if (!TABSSceneManager.IsInMainMenuScene())
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The postfix runs after each MainMenuButtons.Start. It clones a template button into the
        /// buttons container, relabels it, swaps its click handlers for one listener and then asks
        /// the menu to rebuild navigation. Any exception is logged as a warning, and the menu stays
        /// as the game built it.
        /// </summary>
        private static void StartPostfix(MainMenuButtons __instance)
        {
            try
            {
                var containerField = AccessTools.Field(typeof(MainMenuButtons), "m_ButtonsContainer");
                var projectMarsField = AccessTools.Field(typeof(MainMenuButtons), "m_ProjectMarsButton");
                var multiplayerField = AccessTools.Field(typeof(MainMenuButtons), "m_MultiplayerButton");
                var container = containerField?.GetValue(__instance) as Transform;
                // Stops if the container can't be read or already holds the clone.
                if (container == null || container.Find(ButtonObjectName) != null)
                    return;

                // The template is picked in this order: the ProjectMars button if it is set and
                // itself active, then the multiplayer button, then the first Button, inactive ones
                // included, found under any child of the container.
                var template = projectMarsField?.GetValue(__instance) as Button;
                if (template == null || !template.gameObject.activeSelf)
                    template = multiplayerField?.GetValue(__instance) as Button;
                if (template == null)
                {
                    foreach (Transform child in container)
                    {
                        var b = child.GetComponentInChildren<Button>(true);
                        if (b != null) { template = b; break; }
                    }
                }
                if (template == null) return;

                // The clone is parented into the container and moved to the last sibling slot, so
                // it follows the existing buttons.
                var go = UnityEngine.Object.Instantiate(template.gameObject, container);
                go.name = ButtonObjectName;
                go.SetActive(true);
                go.transform.SetAsLastSibling();
                modButtonGo = go;

                SetButtonLabel(go, ModL10n.T("mod_button"));

                // A cloned Button keeps the template's serialized click handlers. Each Button in
                // the clone gets a new empty event first, so a click runs only the listener added
                // below and not the template's action.
                foreach (var btn in go.GetComponentsInChildren<Button>(true))
                {
                    btn.onClick = new Button.ButtonClickedEvent();
                    btn.interactable = true;
                }

                // The listener goes on the root Button if there is one, otherwise on the first
                // Button found among the children.
                var finalBtn = go.GetComponent<Button>() ?? go.GetComponentInChildren<Button>(true);
                if (finalBtn != null)
                {
                    finalBtn.onClick.AddListener(() => ModLobbyUIManager.ShowRoomList());
                }

                // Invoked by reflection after the clone is inserted; if no method with this name
                // exists, the step is skipped.
                var rebuild = AccessTools.Method(typeof(MainMenuButtons), "RebuildNavigation");
                rebuild?.Invoke(__instance, null);
                Debug.Log("[Caldalin] 主界面已添加「联机模组」按钮");
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] 添加主界面联机模组按钮失败: {e.Message}");
            }
        }

        /// <summary>隐藏主菜单按钮（进入模组菜单时）。</summary>
        public static void HideMainMenuOptions()
        {
            // Returns early when there is no menu instance or the menu is already hidden, so
            // repeated calls do nothing.
            var buttons = MainMenuButtons.Instance;
            if (buttons == null || menuHiddenByMod)
                return;

            try
            {
                if (setButtonsInteractiveMethod == null)
                    setButtonsInteractiveMethod = AccessTools.Method(typeof(MainMenuButtons), "SetButtonsInteractive");
                setButtonsInteractiveMethod?.Invoke(buttons, new object[] { false });
                ToggleMenuCanvas(buttons, false);
                // The flag is set only after both calls return; if either throws, the flag stays
                // false and a later call tries again.
                menuHiddenByMod = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] 隐藏主菜单选项失败: {e.Message}");
            }
        }

        /// <summary>仅清除隐藏标记，不播动画。</summary>
        public static void ClearHiddenFlag()
        {
            // Afterwards ShowMainMenuOptions returns at once and PopStackPrefix lets the original
            // run. The buttons keep whatever interactive and canvas state they had.
            menuHiddenByMod = false;
        }

        /// <summary>进房时清除主菜单背景模糊（不播 PlayOut，不调 ClearFocus）。</summary>
        public static void ClearMenuBlur()
        {
            var buttons = MainMenuButtons.Instance;
            if (buttons == null)
                return;
            // Writes 0 to both the fade value and the depth-of-field amount.
            SetMenuBlur(buttons, 0f);
        }

        /// <summary>显示主菜单选项（返回或退回主菜单时）。</summary>
        public static void ShowMainMenuOptions()
        {
            if (!menuHiddenByMod)
                return;

            // The flag is cleared before the scene check. Outside the main menu scene the call
            // only clears the flag. An exception from the check is ignored and the buttons are
            // restored anyway.
            menuHiddenByMod = false;
            try
            {
                if (!TABSSceneManager.IsInMainMenuScene())
                    return;
            }
            catch { }

            var buttons = MainMenuButtons.Instance;
            if (buttons == null)
                return;
            try
            {
                setButtonsInteractiveMethod?.Invoke(buttons, new object[] { true });
                ToggleMenuCanvas(buttons, true);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] 显示主菜单选项失败: {e.Message}");
            }
        }

        /// <summary>
        /// Returns without playing when the allowAnimation field reads false; a missing field or a
        /// non-bool value counts as allowed.
        /// </summary>
        private static void PlayMenuAnimation(MainMenuButtons buttons, bool playIn)
        {
            var allowField = AccessTools.Field(typeof(UIComponentMainMenu), "allowAnimation");
            if (allowField?.GetValue(buttons) is bool allow && !allow)
                return;

            var animField = AccessTools.Field(typeof(UIComponentMainMenu), "stateCodeAnimation");
            var anim = animField?.GetValue(buttons) as CodeAnimation;
            if (anim == null)
                return;

            if (playIn) anim.PlayIn();
            else anim.PlayOut();
        }

        private static void ToggleMenuCanvas(MainMenuButtons buttons, bool turnOn)
        {
            // canvasToggle is read from the UIComponent base class; if it is missing or null,
            // nothing is toggled.
            var toggleField = AccessTools.Field(typeof(UIComponent), "canvasToggle");
            var toggle = toggleField?.GetValue(buttons) as CanvasToggle;
            if (toggle == null)
                return;
            if (turnOn)
                toggle.TurnOn();
            else
                toggle.TurnOff();
        }

        /// <summary>
        /// fadeValue and dofAmount are found as public fields on the runtime types of the two
        /// effect objects. Any lookup or set failure is swallowed, so the call never throws.
        /// </summary>
        private static void SetMenuBlur(MainMenuButtons buttons, float value)
        {
            try
            {
                var fadeField = AccessTools.Field(typeof(MainMenuButtons), "m_FadeEffects");
                var postField = AccessTools.Field(typeof(MainMenuButtons), "m_PostEffects");
                var fade = fadeField?.GetValue(buttons);
                var post = postField?.GetValue(buttons);
                if (fade != null)
                {
                    var fadeValue = fade.GetType().GetField("fadeValue");
                    fadeValue?.SetValue(fade, value);
                }
                if (post != null)
                {
                    var dof = post.GetType().GetField("dofAmount");
                    dof?.SetValue(post, value);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the ModL10n text again and writes it onto the clone; it does nothing until
        /// StartPostfix has created the clone.
        /// </summary>
        internal static void RefreshModButtonLabel()
        {
            if (modButtonGo != null)
                SetButtonLabel(modButtonGo, ModL10n.T("mod_button"));
        }

        /// <summary>
        /// Sets the text on three kinds of label: the first LocalizeText, with Localized turned off
        /// and LocaleID given the text; the first legacy UI Text; and every component whose type
        /// name is TextMeshProUGUI. The TextMeshProUGUI text is written through reflection, so no
        /// compile-time reference to that type is needed.
        /// </summary>
        private static void SetButtonLabel(GameObject go, string text)
        {
            var locText = go.GetComponentInChildren<LocalizeText>(true);
            if (locText != null)
            {
                locText.Localized = false;
                locText.LocaleID = text;
            }

            var legacy = go.GetComponentInChildren<Text>(true);
            if (legacy != null) legacy.text = text;

            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                if (mb.GetType().Name != "TextMeshProUGUI") continue;
                var p = mb.GetType().GetProperty("text");
                if (p != null && p.CanWrite) p.SetValue(mb, text, null);
            }
        }
    }
}
