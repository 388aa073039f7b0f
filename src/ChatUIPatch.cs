/*
 * Draws a chat overlay with Unity's immediate-mode GUI: a history panel in the lower-left corner
 * that fades out after idle time, and an input window opened with T. Update reads keys and
 * advances the fade timer. OnGUI draws the recent ChatSystem messages and, while input is open, a
 * window whose Enter key or Send button passes the trimmed text to ChatSystem.SendChatMessage. The
 * live component is kept in a static field so ChatUIManager can close the input from outside.
 * ChatUIManager also adds a Harmony prefix to the escape-menu handler, so ESC first closes an open
 * chat input, and EscapeHandledFrame stops the same press from also opening the menu.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BoltNetwork = Photon.Bolt.BoltNetwork;
using HarmonyLib;
using Landfall.TABS;

namespace Caldalin
{
    /// <summary>
    /// 简陋的聊天UI系统
    /// </summary>
    internal class ChatUI : MonoBehaviour
    {
        // 静态引用
        private static ChatUI instance;

        // 最近一次由聊天输入栏处理 ESC 的帧号
        internal static int EscapeHandledFrame = -1;
        
        // UI状态
        private bool showChat = false;
        /// <summary>
        /// Starts true. New messages, opening the input, or pressing Y while the panel has faded
        /// all force it back to true.
        /// </summary>
        private bool showChatHistory = true;
        private string chatInput = "";
        /// <summary>
        /// DrawChatHistory sets y to float.MaxValue when a new message arrives, and the next
        /// BeginScrollView clamps it to the bottom, which is how the newest line comes into view.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;
        
        // UI样式
        private GUIStyle windowStyle;
        private GUIStyle labelStyle;
        private GUIStyle textFieldStyle;
        private GUIStyle buttonStyle;
        
        // 输入框焦点管理
        private bool isFocused = false;
        
        // 显示配置
        private const int MAX_DISPLAY_MESSAGES = 20; // 最多显示消息数
        /// <summary>
        /// At 20 pixels per line plus 10, 14 lines need 290 pixels and 15 need 310, so from 15
        /// shown messages the panel is capped and the rest must be scrolled.
        /// </summary>
        private const float MAX_HISTORY_HEIGHT = 300f; // 历史窗口最大高度
        /// <summary>
        /// Idle time is measured against Time.unscaledTime, so a paused or slowed game still hides
        /// the panel on the same schedule.
        /// </summary>
        private const float HideAfterIdleSeconds = 5f; // 5秒无动作后淡出消失
        private const float FadeSeconds = 0.6f;        // 淡出过渡时长
        /// <summary>
        /// The count and the newest timestamp are compared together, so a change is caught even
        /// when the count alone stays the same.
        /// </summary>
        private int lastMessageCount = 0;              // 上次的消息数，用于检测新消息
        private float lastMessageTimestamp = 0f;       // 上次消息的时间戳
        /// <summary>
        /// Starts far in the past, so before any activity the elapsed time is well past idle plus
        /// fade and the computed alpha is 0.
        /// </summary>
        private float lastActivityUnscaled = -1000f;   // 活动时间戳（历史可见）
        /// <summary>
        /// Multiplied into the GUI.color alpha while drawing the history. At 0.01 or below, the
        /// panel counts as gone and its layout calls are skipped.
        /// </summary>
        private float historyAlpha = 0f;                // 历史透明度（0..1）
        
        // 检查聊天框是否打开（供主菜单可见性使用）
        internal static bool IsInputOpen => instance != null && instance.showChat;

        /// <summary>
        /// Called by the escape-menu prefix. It returns true only when it actually closed an open
        /// input, which tells the caller that the key press has been used up.
        /// </summary>
        internal static bool CloseInputIfOpen()
        {
            if (instance == null || !instance.showChat)
                return false;
            instance.CloseInput();
            return true;
        }

        /// <summary>
        /// The most recently enabled component becomes the static instance.
        /// </summary>
        private void OnEnable()
        {
            instance = this;
        }
        
        /// <summary>
        /// The field is cleared only if it still points here, so disabling an older component does
        /// not unregister a newer one.
        /// </summary>
        private void OnDisable()
        {
            if (instance == this)
                instance = null;
        }
        
        /// <summary>
        /// If style creation throws here, the error is logged and the styles stay null; OnGUI then
        /// builds any that are still missing.
        /// </summary>
        private void Start()
        {
            InitializeStyles();
        }

        /// <summary>
        /// Clears the draft and restarts the idle timer, so the history stays fully visible for
        /// another five seconds before it fades. It also stamps the current frame so the
        /// escape-menu prefix can tell that this ESC press was already handled.
        /// </summary>
        private void CloseInput()
        {
            showChat = false;
            isFocused = false;
            chatInput = "";
            lastActivityUnscaled = Time.unscaledTime;
            EscapeHandledFrame = Time.frameCount;
        }

        /// <summary>
        /// isFocused asks the next draw of the window content to move keyboard focus into the text
        /// field, once.
        /// </summary>
        private void OpenInput()
        {
            showChat = true;
            isFocused = true;
            showChatHistory = true;   // 打开窗口时也把历史顶出来
            historyAlpha = 1f;
            lastActivityUnscaled = Time.unscaledTime;
        }

        // 更新历史淡出计时器：输入框打开时常驻，关闭后超过 HideAfterIdleSeconds 开始淡出
        private void UpdateHistoryFade()
        {
            // While the input is open the timer is kept at the current time, so idle time counts
            // from the moment the input closes.
            if (showChat)
            {
                historyAlpha = 1f;
                lastActivityUnscaled = Time.unscaledTime;
                return;
            }
            float elapsed = Time.unscaledTime - lastActivityUnscaled;
            if (elapsed <= HideAfterIdleSeconds)
            {
                historyAlpha = 1f;
                return;
            }
            // Example: 5.3 seconds idle gives 1 - 0.3 / 0.6 = 0.5. At 5.6 seconds or more the
            // value drops to 0 and the clamp holds it there.
            historyAlpha = Mathf.Clamp01(1f - (elapsed - HideAfterIdleSeconds) / FadeSeconds);
        }

        /// <summary>
        /// Checks both the input manager and the current GUI event, so a press is caught through
        /// either path. Character 27 is the escape control character.
        /// </summary>
        private bool IsEscapePressedThisFrame()
        {
            if (Input.GetKeyDown(KeyCode.Escape))
                return true;
            Event e = Event.current;
            if (e != null && e.rawType == EventType.KeyDown &&
                (e.keyCode == KeyCode.Escape || e.character == (char)27))
                return true;
            return false;
        }

        /// <summary>
        /// Runs before OnGUI in each frame, so an ESC handled here has already closed the input by
        /// the time OnGUI checks.
        /// </summary>
        private void Update()
        {
            UpdateHistoryFade();

            // 按 T 键打开聊天窗口
            if (!showChat && Input.GetKeyDown(KeyCode.T))
            {
                // Skipped while the input is open, so typing a T into the field does not reopen
                // it.
                OpenInput();
            }
            
            // 按 Y 键显示/隐藏聊天历史
            if (Input.GetKeyDown(KeyCode.Y) && !showChat)
            {
                // A faded-out history is brought back instead of being toggled off.
                showChatHistory = !showChatHistory || historyAlpha <= 0.01f;
                // Showing the panel restarts the idle timer, so it stays up for the full five
                // seconds before fading again.
                if (showChatHistory)
                {
                    historyAlpha = 1f;
                    lastActivityUnscaled = Time.unscaledTime;
                }
            }
            
            // 按 ESC 关闭聊天窗口
            if (showChat && Input.GetKeyDown(KeyCode.Escape))
            {
                // If OnGUI later sees the same press, showChat is already false there, so the
                // input is closed only once.
                CloseInput();
            }
        }
        
        // 使用 OnGUI 进行所有 GUI 操作（必须在 OnGUI 中执行）
        private void OnGUI()
        {
            // OnGUI runs once for each GUI event, such as Layout, Repaint and key events, so
            // everything below repeats several times per frame. Errors are logged with their
            // message only.
            try
            {
                // 确保 GUIStyle 已初始化（OnGUI 可能在 Start 之前调用）
                if (windowStyle == null || labelStyle == null || textFieldStyle == null || buttonStyle == null)
                {
                    InitializeStyles();
                }

                // Use() marks the event as consumed, so later GUI code in this event, including
                // the text field, does not act on it.
                if (showChat && IsEscapePressedThisFrame())
                {
                    Event.current?.Use();
                    CloseInput();
                }

                // 绘制聊天历史
                DrawChatHistory();
                
                // 绘制聊天窗口
                if (showChat)
                {
                    DrawChatWindow();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] ChatUI.OnGUI 错误: {ex.Message}");
            }
        }

        private void DrawChatHistory()
        {
            // While the panel is toggled off and the input is closed, this returns before the
            // new-message check. Messages that arrive then do not bring the panel back; the first
            // call after it reopens sees the changed count and scrolls to the bottom.
            if (!showChatHistory && !showChat) return;

            try
            {
                List<ChatSystem.ChatMessage> messages = ChatSystem.GetChatMessages();
                // With no messages at all, nothing is drawn, even when the input is open.
                if (messages == null || messages.Count == 0) return;

                // 检测是否有新消息：若有，强制滚到底并重新顶出
                if (messages.Count > 0)
                {
                    ChatSystem.ChatMessage newestMsg = messages[messages.Count - 1];
                    if (messages.Count != lastMessageCount ||
                        newestMsg.Timestamp != lastMessageTimestamp)
                    {
                        // Any change also makes the panel fully visible again and restarts its
                        // idle timer.
                        scrollPosition.y = float.MaxValue;
                        lastMessageCount = messages.Count;
                        lastMessageTimestamp = newestMsg.Timestamp;
                        showChatHistory = true;
                        historyAlpha = 1f;
                        lastActivityUnscaled = Time.unscaledTime;
                    }
                }

                // 历史已淡出完毕：不再执行布局调用
                if (!showChat && historyAlpha <= 0.01f) return;
                
                // 只显示最近N条消息
                int startIndex = Mathf.Max(0, messages.Count - MAX_DISPLAY_MESSAGES);
                // Example: 35 messages give a startIndex of 15 and the last 20 messages; 8
                // messages give a startIndex of 0 and all 8. The height is then 3 lines → 70
                // pixels, or 20 lines → 410, capped at 300. The panel is lifted to 100 pixels
                // above the bottom while the input is open.
                List<ChatSystem.ChatMessage> displayMessages = messages.GetRange(startIndex, messages.Count - startIndex);
                
                // 计算高度
                float height = Mathf.Min(MAX_HISTORY_HEIGHT, displayMessages.Count * 20f + 10f);
                
                // 创建历史窗口
                Rect historyRect = new Rect(10, Screen.height - height - (showChat ? 100 : 10), 400, height);
                
                // 淡出渲染：保存原始 GUI.color，乘以 historyAlpha 后绘制，结束时恢复
                Color originalColor = GUI.color;
                // The finally block restores the original color even if layout throws, so GUI
                // drawn later is not left tinted.
                try
                {
                    GUI.color = new Color(originalColor.r, originalColor.g, originalColor.b,
                        originalColor.a * historyAlpha);
                
                    GUIStyle histLabelStyle = labelStyle ?? GUI.skin.label;
                    GUILayout.BeginArea(historyRect);
                    GUILayout.BeginVertical("box");

                    // 聊天记录滚动区
                    scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Height(height - 10));

                    // 显示消息
                    foreach (ChatSystem.ChatMessage msg in displayMessages)
                    {
                        GUILayout.Label($"[{msg.PlayerName}]: {msg.Message}", histLabelStyle);
                    }

                    GUILayout.EndScrollView();

                    GUILayout.EndVertical();
                    GUILayout.EndArea();
                }
                finally
                {
                    // Restores the untinted color that was saved before drawing.
                    GUI.color = originalColor;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] ChatUI.DrawChatHistory 错误: {ex.Message}");
            }
        }
        
        private void DrawChatWindow()
        {
            try
            {
                // The rectangle is rebuilt on each call, placing the window 10 pixels from the
                // left and 120 above the bottom edge.
                Rect windowRect = new Rect(10, Screen.height - 120, 500, 100);

                GUIStyle currentWindowStyle = windowStyle ?? GUI.skin.window;
                // 12346 is the window id that Unity uses to match this window across GUI events.
                // DrawChatWindowContent is invoked as its content callback.
                windowRect = GUILayout.Window(
                    12346,
                    windowRect,
                    DrawChatWindowContent,
                    ModL10n.T("chat_title"),
                    currentWindowStyle
                );
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] ChatUI.DrawChatWindow 错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Runs inside the window callback for each GUI event. It handles keys first, then lays out
        /// the hint, the text field and the Send button.
        /// </summary>
        private void DrawChatWindowContent(int windowID)
        {
            try
            {
                GUIStyle currentLabelStyle = labelStyle ?? GUI.skin.label;
                GUIStyle currentTextFieldStyle = textFieldStyle ?? GUI.skin.textField;
                GUIStyle currentButtonStyle = buttonStyle ?? GUI.skin.button;

                GUILayout.BeginVertical();

                // Enter 发送说明
                GUILayout.Label(ModL10n.T("chat_hint"), currentLabelStyle);

                // 聊天输入行
                GUILayout.BeginHorizontal();

                // 在渲染 TextField 前拦截 Enter / ESC
                Event e = Event.current;
                // Enter and ESC are intercepted before the TextField is created, so the field does
                // not receive them first.
                if (e != null && (e.type == EventType.KeyDown || e.rawType == EventType.KeyDown))
                {
                    if (e.keyCode == KeyCode.Escape || e.character == (char)27)
                    {
                        e.Use();
                        CloseInput();
                        // The early return still closes the horizontal and vertical groups opened
                        // above, keeping the layout groups paired for this event. The Enter path
                        // below does the same.
                        GUILayout.EndHorizontal();
                        GUILayout.EndVertical();
                        GUI.DragWindow();
                        return;
                    }

                    bool isEnter = (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);
                    if (isEnter)
                    {
                        // Enter is taken only when the focused control is the named input field or
                        // a control with no name.
                        string focused = GUI.GetNameOfFocusedControl();
                        if (focused == "ChatInput" || string.IsNullOrEmpty(focused))
                        {
                            e.Use();  // 吞掉按键，防止底层菜单收到
                            // Blank or whitespace-only input closes the window without sending
                            // anything.
                            if (!string.IsNullOrWhiteSpace(chatInput))
                            {
                                SendChatMessage();
                            }
                            // 发送完毕立即收起输入栏
                            CloseInput();
                            GUILayout.EndHorizontal();
                            GUILayout.EndVertical();
                            GUI.DragWindow();
                            return;
                        }
                    }
                }

                // This name must match the one checked on Enter and the one passed to FocusControl
                // below.
                GUI.SetNextControlName("ChatInput");
                chatInput = GUILayout.TextField(chatInput, currentTextFieldStyle, GUILayout.Height(30), GUILayout.ExpandWidth(true));

                // Clicking Send with blank input leaves the window open and does nothing.
                if (GUILayout.Button(ModL10n.T("send"), currentButtonStyle, GUILayout.Width(60), GUILayout.Height(30)) &&
                    !string.IsNullOrWhiteSpace(chatInput))
                {
                    SendChatMessage();
                    CloseInput();
                }

                GUILayout.EndHorizontal();

                GUILayout.EndVertical();

                // 确保输入框有焦点
                if (isFocused)
                {
                    // Focus is set after the field has been laid out. isFocused is then cleared,
                    // so focus is forced only once per opening.
                    GUI.FocusControl("ChatInput");
                    isFocused = false;
                }
                
                // 使窗口可拖动
                GUI.DragWindow();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] ChatUI.DrawChatWindowContent 错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Sends the trimmed text. If sending throws, the draft is not cleared here, but both
        /// callers then call CloseInput, which clears it.
        /// </summary>
        private void SendChatMessage()
        {
            if (string.IsNullOrWhiteSpace(chatInput)) return;
            
            try
            {
                // 使用聊天系统发送消息
                ChatSystem.SendChatMessage(chatInput.Trim());
                
                // 清空输入框
                chatInput = "";
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] ChatUI.SendChatMessage 错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Copies each style from the current GUI skin and overrides its font size. Only null
        /// styles are rebuilt, so repeated calls from OnGUI fill in just the missing ones.
        /// </summary>
        private void InitializeStyles()
        {
            try
            {
                // 初始化GUI样式
                if (windowStyle == null)
                {
                    windowStyle = new GUIStyle(GUI.skin.window);
                    windowStyle.fontSize = 14;
                }
                
                if (labelStyle == null)
                {
                    labelStyle = new GUIStyle(GUI.skin.label);
                    labelStyle.fontSize = 12;
                    labelStyle.wordWrap = true;
                    labelStyle.normal.textColor = Color.white;
                }
                
                if (textFieldStyle == null)
                {
                    textFieldStyle = new GUIStyle(GUI.skin.textField);
                    textFieldStyle.fontSize = 14;
                }
                
                if (buttonStyle == null)
                {
                    buttonStyle = new GUIStyle(GUI.skin.button);
                    buttonStyle.fontSize = 12;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] ChatUI.InitializeStyles 错误: {ex.Message}");
            }
        }
    }
    
    /// <summary>
    /// 聊天UI管理器 - 负责创建和管理聊天UI实例
    /// </summary>
    internal static class ChatUIManager
    {
        /// <summary>
        /// Non-null while the chat UI exists; it also keeps Initialize from creating a second
        /// object or patch.
        /// </summary>
        private static GameObject uiObject;
        
        /// <summary>
        /// 初始化聊天UI系统
        /// </summary>
        public static void Initialize()
        {
            // Calling Initialize again while the object exists does nothing, so the escape-menu
            // patch is applied only once per created object.
            if (uiObject == null)
            {
                // 直接创建GameObject和组件实例
                uiObject = new GameObject("Caldalin_ChatUI");
                uiObject.AddComponent<ChatUI>();
                // Keeps the chat component alive across scene loads.
                GameObject.DontDestroyOnLoad(uiObject);

                var harmony = new Harmony("Caldalin.ChatUI");
                // If the method is not found, no patch is applied and ESC opens the menu whatever
                // the chat state.
                var escMethod = AccessTools.Method(typeof(EscapeMenuHandler), "GoToEscapeMenu");
                if (escMethod != null)
                {
                    harmony.Patch(escMethod,
                        prefix: new HarmonyMethod(typeof(ChatUIManager), nameof(GoToEscapeMenuPrefix)));
                    Debug.Log("[Caldalin] ChatUI: 已拦截 ESC 菜单，聊天开启时先关闭输入栏");
                }
                Debug.Log("[Caldalin] ChatUI 已初始化");
            }
        }

        // 只拦截「打开 ESC 菜单」，不拦截关闭
        private static bool GoToEscapeMenuPrefix()
        {
            // 设置菜单内打开主菜单时不拦截
            if (EscapeMenuHandler.InSettings)
                return true;

            if (ChatUI.CloseInputIfOpen())
                return false;
            // Returning false skips GoToEscapeMenu. The menu is also held back when ChatUI already
            // closed the input earlier in this same frame, in Update or OnGUI, so one ESC press
            // does not both close the chat and open the menu.
            return ChatUI.EscapeHandledFrame != Time.frameCount;
        }
        
        /// <summary>
        /// 销毁聊天UI系统
        /// </summary>
        public static void Destroy()
        {
            if (uiObject != null)
            {
                GameObject.Destroy(uiObject);
                uiObject = null;
                Debug.Log("[Caldalin] ChatUI 已销毁");
            }
        }
    }
}
