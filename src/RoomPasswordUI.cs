/*
 * Draws an in-game IMGUI window for room passwords and join codes, and creates the persistent
 * object that hosts it. The host side sets or clears the room password through RoomPasswordSystem
 * and shows a join code, which is cached and rebuilt only when the Bolt session id changes. Update
 * clears that cache when the session goes away. A player who is not hosting can pick a map and
 * create a password room, or join one by password or join code. Both join-code generation and
 * joining get the game's INetworkService by reflection through ServiceLocator.GetService.
 * RoomPasswordUIManager.Initialize must run once to attach the component to a GameObject that
 * survives scene loads.
 */
using System;
using System.Reflection;
using UdpKit;
using UnityEngine;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using Photon.Bolt.Internal;
using TFBGames;

namespace Caldalin
{
    /// <summary>
    /// 房间密码UI系统
    /// 在Mod加载器界面提供密码输入功能
    /// </summary>
    internal class RoomPasswordUI : MonoBehaviour
    {
        /// <summary>
        /// OnGUI draws nothing while this is false, and OnGUI sets it back to false after any
        /// exception, so one failure hides the window.
        /// </summary>
        private bool showPasswordUI = false;
        private string passwordInput = string.Empty;
        private string joinPasswordInput = string.Empty;
        private Vector2 scrollPosition = Vector2.zero;
        private GUIStyle windowStyle;
        private GUIStyle labelStyle;
        private GUIStyle textFieldStyle;
        private GUIStyle buttonStyle;
        /// <summary>
        /// OnGUI and DrawPasswordWindow share this flag, so only the first error from either of
        /// them is logged. Nothing in this class resets it.
        /// </summary>
        private bool hasLoggedError = false;
        /// <summary>
        /// Holds the join code together with the session id it was made for, in cachedSessionId.
        /// DrawPasswordWindow rebuilds the code only when it is null or the ids differ.
        /// </summary>
        private string cachedJoinCode = null;
        private string cachedSessionId = null;

        /// <summary>
        /// MonoBehaviour Start方法
        /// </summary>
        private void Start()
        {
            // If any style fails to build here, the catch in InitializeStyles leaves it null, and
            // OnGUI and DrawPasswordWindow retry on a later frame.
            InitializeStyles();
        }

        /// <summary>
        /// MonoBehaviour Update方法
        /// </summary>
        private void Update()
        {
            // 检查SessionId是否变化，如果变化则清除缓存（房间已关闭）
            string currentSessionId = BoltMatchmaking.CurrentSession?.Id.ToString();
            // This only acts once a code has been cached. For example, with a cached id "A", a
            // session that ends gives null and a new room gives a different id; both differ from
            // "A", so the stale code is dropped.
            if (cachedSessionId != null && cachedSessionId != currentSessionId)
            {
                // SessionId变化，说明房间已关闭，清除缓存
                cachedJoinCode = null;
                cachedSessionId = null;
            }
        }

        /// <summary>
        /// MonoBehaviour OnGUI方法
        /// </summary>
        private void OnGUI()
        {
            if (!showPasswordUI)
                return;

            try
            {
                // Builds only the styles that are still null, so a style that was created earlier
                // is kept.
                if (windowStyle == null || labelStyle == null || textFieldStyle == null || buttonStyle == null)
                {
                    InitializeStyles();
                }

                // The rect is built again on every frame from fixed values. At 1920 px wide it
                // spans x 1470 to 1870, which leaves a 50 px right margin.
                Rect windowRect = new Rect(Screen.width - 450, 50, 400, 300);
                GUIStyle safeWindowStyle = windowStyle ?? GUI.skin.window;
                // 12346 is the window id that GUILayout.Window passes back to the
                // DrawPasswordWindow callback.
                windowRect = GUILayout.Window(12346, windowRect, DrawPasswordWindow, ModL10n.T("password_settings"), safeWindowStyle);
            }
            catch (Exception ex)
            {
                // A layout error would repeat every frame, so only the first one is logged before
                // the window is hidden.
                if (!hasLoggedError)
                {
                    UnityEngine.Debug.LogError($"[Caldalin] RoomPasswordUI OnGUI 错误: {ex.Message}");
                    hasLoggedError = true;
                }
                showPasswordUI = false;
            }
        }

        /// <summary>
        /// 绘制密码设置窗口
        /// </summary>
        /// <param name="windowID">窗口ID</param>
        private void DrawPasswordWindow(int windowID)
        {
            try
            {
                // The window style is not needed inside the callback, so only the three content
                // styles are checked here.
                if (labelStyle == null || textFieldStyle == null || buttonStyle == null)
                {
                    InitializeStyles();
                }

                // Uses the default skin style wherever a custom style could not be built, so
                // drawing goes on even without custom styles.
                GUIStyle safeLabelStyle = labelStyle ?? GUI.skin.label;
                GUIStyle safeTextFieldStyle = textFieldStyle ?? GUI.skin.textField;
                GUIStyle safeButtonStyle = buttonStyle ?? GUI.skin.button;

                GUILayout.BeginVertical();
                
                // 主机：设置密码
                if (BoltNetwork.IsServer)
                {
                    // This branch runs only on the Bolt server, meaning the host.
                    GUILayout.Label(ModL10n.T("set_password_header"), safeLabelStyle);
                    
                    // Shows the localized "none" text when the stored password is null or empty,
                    // and the stored value otherwise.
                    GUILayout.Label(ModL10n.F("current_password_fmt", string.IsNullOrEmpty(RoomPasswordSystem.GetCurrentRoomPassword()) ? ModL10n.T("none") : RoomPasswordSystem.GetCurrentRoomPassword()), safeLabelStyle);
                    
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(ModL10n.T("new_password"), safeLabelStyle, GUILayout.Width(80));
                    passwordInput = GUILayout.TextField(passwordInput, safeTextFieldStyle, GUILayout.Width(200));
                    GUILayout.EndHorizontal();
                    
                    if (GUILayout.Button(ModL10n.T("set_password"), safeButtonStyle))
                    {
                        // The field is emptied after setting the password, so the password stays
                        // visible only through the current-password label above.
                        RoomPasswordSystem.SetRoomPassword(passwordInput);
                        passwordInput = string.Empty;
                    }
                    
                    if (GUILayout.Button(ModL10n.T("clear_password"), safeButtonStyle))
                    {
                        // Clearing sends an empty string to SetRoomPassword and leaves the
                        // new-password field as it is.
                        RoomPasswordSystem.SetRoomPassword(string.Empty);
                    }
                    
                    GUILayout.Space(10);
                    
                    // 显示JoinCode给主机（如果房间已创建）
                    if (BoltNetwork.IsRunning && BoltMatchmaking.CurrentSession != null)
                    {
                        // The join-code section needs a running Bolt session, so a host that has
                        // not opened a room sees only the password controls.
                        GUILayout.Label(ModL10n.T("joincode_header"), safeLabelStyle);
                        GUILayout.Label(ModL10n.T("joincode_hint"), safeLabelStyle);
                        
                        // 尝试生成JoinCode
                        try
                        {
                            // 使用优化的程序集查找方法
                            Assembly gameAssembly = AssemblyHelper.GetGameAssembly();
                            if (gameAssembly == null)
                            {
                                UnityEngine.Debug.LogWarning("[Caldalin] 无法找到 Assembly-CSharp 程序集");
                                return;
                            }

                            // Tries the unqualified type name first, then the namespaced one.
                            Type serviceLocatorType = gameAssembly.GetType("ServiceLocator") 
                                ?? gameAssembly.GetType("TFBG.ServiceLocator");
                            
                            if (serviceLocatorType != null)
                            {
                                // Looks up the static generic ServiceLocator.GetService<T>(),
                                // closes it over INetworkService, and invokes it with no target
                                // and no arguments.
                                MethodInfo getServiceMethod = serviceLocatorType.GetMethod("GetService", BindingFlags.Public | BindingFlags.Static);
                                if (getServiceMethod != null)
                                {
                                    MethodInfo genericMethod = getServiceMethod.MakeGenericMethod(typeof(INetworkService));
                                    INetworkService networkService = genericMethod.Invoke(null, null) as INetworkService;
                                    
                                    if (networkService != null)
                                    {
                                        // 检查SessionId是否变化，如果变化则重新生成JoinCode
                                        string currentSessionId = BoltMatchmaking.CurrentSession?.Id.ToString();
                                        // The code is made at most once per session id, not once
                                        // per frame. A failed or empty result is also cached for
                                        // that session.
                                        if (cachedJoinCode == null || cachedSessionId != currentSessionId)
                                        {
                                            cachedJoinCode = RoomPasswordSystem.GenerateJoinCode(networkService, false);
                                            cachedSessionId = currentSessionId;
                                            
                                            // 添加日志
                                            if (!string.IsNullOrEmpty(cachedJoinCode))
                                            {
                                                UnityEngine.Debug.Log($"[Caldalin] JoinCode已更新: {cachedJoinCode} (SessionId: {currentSessionId})");
                                            }
                                        }
                                        
                                        // A null or empty code shows neither the label nor the
                                        // copy button.
                                        if (!string.IsNullOrEmpty(cachedJoinCode))
                                        {
                                            GUILayout.Label($"JoinCode: {cachedJoinCode}", safeLabelStyle);
                                            
                                            if (GUILayout.Button(ModL10n.T("copy_joincode"), safeButtonStyle))
                                            {
                                                // systemCopyBuffer writes to the operating system
                                                // clipboard.
                                                GUIUtility.systemCopyBuffer = cachedJoinCode;
                                                UnityEngine.Debug.Log($"[Caldalin] JoinCode已复制到剪贴板: {cachedJoinCode}");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unlike the outer handler, this logs every time generation throws,
                            // which can be every frame the window draws.
                            UnityEngine.Debug.LogWarning($"[Caldalin] 生成JoinCode失败: {ex.Message}");
                        }
                        
                        GUILayout.Space(10);
                    }
                }
                // 客户端：创建房间并设置密码
                else if (!BoltNetwork.IsRunning || BoltMatchmaking.CurrentSession == null)
                {
                    // This is shown only when this machine is not the server and no Bolt session
                    // is active.
                    GUILayout.Label(ModL10n.T("create_password_header"), safeLabelStyle);
                    
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(ModL10n.T("room_password"), safeLabelStyle, GUILayout.Width(80));
                    passwordInput = GUILayout.TextField(passwordInput, safeTextFieldStyle, GUILayout.Width(200));
                    GUILayout.EndHorizontal();
                    
                    if (GUILayout.Button(ModL10n.T("create_pick_map"), safeButtonStyle))
                    {
                        // An empty password only logs a warning. No room is created without one.
                        if (!string.IsNullOrEmpty(passwordInput))
                        {
                            try
                            {
                                // 显示地图选择UI
                                MapSelectionUIManager.ShowMapSelection(
                                    onSelected: (mapType, mapIndex, mapName) =>
                                    {
                                        // 地图选择完成后创建房间
                                        RoomPasswordSystem.CreateRoomWithPasswordAndMap(passwordInput, mapType, mapIndex);
                                        // The lambda reads passwordInput when the map is picked,
                                        // not when the button is clicked, so an edit made in
                                        // between is the one sent.
                                        passwordInput = string.Empty;
                                    },
                                    onCancel: () =>
                                    {
                                        UnityEngine.Debug.Log("[Caldalin] 已取消地图选择");
                                    }
                                );
                            }
                            catch (Exception ex)
                            {
                                // This catches exceptions thrown while ShowMapSelection runs. It
                                // catches one from onSelected only if that callback is invoked
                                // before ShowMapSelection returns.
                                UnityEngine.Debug.LogError($"[Caldalin] 创建房间失败: {ex.Message}");
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning("[Caldalin] 请输入房间暗号");
                        }
                    }
                    
                    GUILayout.Space(10);
                }
                
                // 客户端/主机：加入房间
                if (!BoltNetwork.IsServer || (BoltNetwork.IsClient && BoltMatchmaking.CurrentSession != null))
                {
                    // This section shows whenever this machine is not the server. A client without
                    // a session therefore sees both the create and the join sections.
                    GUILayout.Label(ModL10n.T("join_password_header"), safeLabelStyle);
                    GUILayout.Label(ModL10n.T("join_password_hint"), safeLabelStyle);
                    
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(ModL10n.T("password_or_joincode"), safeLabelStyle, GUILayout.Width(100));
                    joinPasswordInput = GUILayout.TextField(joinPasswordInput, safeTextFieldStyle, GUILayout.Width(200));
                    GUILayout.EndHorizontal();
                    
                    if (GUILayout.Button(ModL10n.T("join_room"), safeButtonStyle))
                    {
                        // Clicking with an empty field does nothing and logs nothing.
                        if (!string.IsNullOrEmpty(joinPasswordInput))
                        {
                            try
                            {
                                // 获取NetworkService
                            // 使用优化的程序集查找方法
                            Assembly gameAssembly = AssemblyHelper.GetGameAssembly();
                            if (gameAssembly == null)
                            {
                                UnityEngine.Debug.LogError("[Caldalin] 无法找到 Assembly-CSharp 程序集");
                                return;
                            }

                            // Uses the same ServiceLocator lookup as the host branch, but logs a
                            // distinct error for each step that fails.
                            Type serviceLocatorType = gameAssembly.GetType("ServiceLocator");
                            if (serviceLocatorType == null)
                            {
                                serviceLocatorType = gameAssembly.GetType("TFBG.ServiceLocator");
                            }
                            
                            if (serviceLocatorType == null)
                            {
                                UnityEngine.Debug.LogError("[Caldalin] 未找到 ServiceLocator 类型");
                                return;
                            }

                            MethodInfo getServiceMethod = serviceLocatorType.GetMethod("GetService", BindingFlags.Public | BindingFlags.Static);
                            if (getServiceMethod == null)
                            {
                                UnityEngine.Debug.LogError("[Caldalin] 未找到 GetService 方法");
                                return;
                            }

                            MethodInfo genericMethod = getServiceMethod.MakeGenericMethod(typeof(INetworkService));
                            INetworkService networkService = genericMethod.Invoke(null, null) as INetworkService;
                            
                            if (networkService != null)
                            {
                                // 保存暗号/joinCode，用于在加入过程中验证
                                RoomPasswordJoinPatches.SetPendingJoinPassword(joinPasswordInput);
                                // 使用暗号/joinCode加入房间
                                RoomPasswordSystem.JoinRoomByPassword(joinPasswordInput, networkService);
                            }
                            else
                            {
                                UnityEngine.Debug.LogWarning("[Caldalin] NetworkService 为 null，可能服务尚未初始化。请先进入联机模式。");
                            }
                            }
                            catch (Exception ex)
                            {
                                // The stack trace is logged as well, because a failure can come
                                // from deep inside JoinRoomByPassword.
                                UnityEngine.Debug.LogError($"[Caldalin] 加入房间失败: {ex.Message}\n{ex.StackTrace}");
                            }
                        }
                    }
                }
                
                GUILayout.EndVertical();
                GUI.DragWindow();
            }
            catch (Exception ex)
            {
                // Shares the log-once flag with OnGUI. Unlike OnGUI, this handler leaves the
                // window visible.
                if (!hasLoggedError)
                {
                    UnityEngine.Debug.LogError($"[Caldalin] RoomPasswordUI DrawPasswordWindow 错误: {ex.Message}");
                    hasLoggedError = true;
                }
                try
                {
                    // Tries to close the vertical group opened earlier, so the layout stays
                    // balanced after the exception. Any failure here is ignored.
                    GUILayout.EndVertical();
                }
                catch { }
            }
        }

        /// <summary>
        /// 初始化GUI样式
        /// </summary>
        private void InitializeStyles()
        {
            try
            {
                // 初始化窗口样式
                if (windowStyle == null)
                {
                    // Each style copies a default skin style, so changing the font size does not
                    // change the shared skin.
                    windowStyle = new GUIStyle(GUI.skin.window);
                    windowStyle.fontSize = 14;
                }

                // 初始化标签样式
                if (labelStyle == null)
                {
                    labelStyle = new GUIStyle(GUI.skin.label);
                    labelStyle.fontSize = 12;
                    // Word wrap lets long localized hints fit the 400 px window instead of being
                    // cut off.
                    labelStyle.wordWrap = true;
                }

                // 初始化文本框样式
                if (textFieldStyle == null)
                {
                    textFieldStyle = new GUIStyle(GUI.skin.textField);
                    textFieldStyle.fontSize = 12;
                }

                // 初始化按钮样式
                if (buttonStyle == null)
                {
                    buttonStyle = new GUIStyle(GUI.skin.button);
                    buttonStyle.fontSize = 12;
                }
            }
            catch (Exception ex)
            {
                // Any styles not yet built stay null, and the drawing code then uses the skin
                // defaults.
                UnityEngine.Debug.LogError($"[Caldalin] RoomPasswordUI 初始化GUI样式失败: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// 房间密码UI系统管理器
    /// </summary>
    internal static class RoomPasswordUIManager
    {
        /// <summary>
        /// Holds the single UI object. Initialize and Destroy use its null state as the guard.
        /// </summary>
        private static GameObject uiObject;

        /// <summary>
        /// 初始化密码UI系统
        /// </summary>
        public static void Initialize()
        {
            // Repeated calls do nothing while the object exists, so only one RoomPasswordUI
            // component is ever created.
            if (uiObject != null)
                return;

            uiObject = new GameObject("Caldalin_RoomPasswordUI");
            uiObject.AddComponent<RoomPasswordUI>();
            // The object survives scene loads, so the UI and its join-code cache last across map
            // changes.
            UnityEngine.Object.DontDestroyOnLoad(uiObject);
            UnityEngine.Debug.Log("[Caldalin] RoomPasswordUI 已初始化");
        }

        /// <summary>
        /// 销毁密码UI系统
        /// </summary>
        public static void Destroy()
        {
            if (uiObject != null)
            {
                // Unity destroys the object at the end of the frame, but the field is cleared at
                // once, so Initialize can be called again right away.
                UnityEngine.Object.Destroy(uiObject);
                uiObject = null;
            }
        }
    }
}
