/*
 * Draws a draggable IMGUI window for room passwords whose contents depend on the Bolt network
 * role. A host sets or clears the password and sees a join code. A non-server player with no
 * running session types a password and picks a map to create a room. Any non-server player can
 * type a password or join code to join. Styles are built lazily and retried from the draw path
 * while missing. The join code is cached per session id, and both Update and the draw path drop
 * the cache when that id changes. A static manager creates one persistent GameObject hosting the
 * component and can destroy it.
 */
using UnityEngine;
using Photon.Bolt;
using TFBGames;

namespace Caldalin
{
    /// <summary>
    /// 房间暗号UI界面 - 提供设置、创建和加入房间暗号的功能
    /// </summary>
    internal class RoomPasswordUI : MonoBehaviour
    {
        /// <summary>
        /// Text for the host's new-password field and for the create-room field; both branches bind
        /// to this one field. It is cleared after a set or after a map is picked.
        /// </summary>
        private string passwordInput = string.Empty;

        /// <summary>
        /// Text in the join field, kept across draws; it is not cleared after a join attempt.
        /// </summary>
        private string joinPasswordInput = string.Empty;

        private Vector2 scrollPosition = Vector2.zero;

        /// <summary>
        /// Gates OnGUI, so nothing is drawn while false; the OnGUI error handler sets it back to
        /// false.
        /// </summary>
        private bool showPasswordUI = false;

        private GUIStyle windowStyle;

        private GUIStyle labelStyle;

        private GUIStyle textFieldStyle;

        private GUIStyle buttonStyle;

        /// <summary>
        /// Shared by both error handlers, so only the first exception from either is logged. Later
        /// ones, which could repeat on every GUI event, stay silent.
        /// </summary>
        private bool hasLoggedError = false;

        /// <summary>
        /// Join code generated for the session named in cachedSessionId; null means the next host
        /// draw must generate it.
        /// </summary>
        private string cachedJoinCode = null;

        private string cachedSessionId = null;

        private void Start()
        {
            // GUI.skin is normally usable only inside OnGUI, so this early attempt may fail. The
            // failure is logged, the styles stay null, and OnGUI retries.
            InitializeStyles();
        }

        private void Update()
        {
            // The null-conditional makes sessionId null when there is no current session, so
            // leaving a session also counts as a change below.
            string sessionId = Photon.Bolt.Matchmaking.BoltMatchmaking.CurrentSession?.Id.ToString();

            // Drops the cache when the session changes, for example cached id A against current id
            // B, or A against null; the next host draw then regenerates the code. Nothing happens
            // while nothing is cached.
            if (cachedSessionId != null && cachedSessionId != sessionId)
            {
                cachedJoinCode = null;
                cachedSessionId = null;
            }
        }

        private void OnGUI()
        {
            if (!showPasswordUI) return;

            try
            {
                // Rebuilds any style left null by a failed earlier attempt; InitializeStyles
                // creates only the missing ones.
                if (windowStyle == null || labelStyle == null || textFieldStyle == null || buttonStyle == null)
                    InitializeStyles();

                var ui = Screen.width;
                // Anchors a 400 by 300 window 450 pixels from the right edge and 50 from the top,
                // for example at x = 1470 on a 1920-wide screen.
                var windowRect = new Rect(ui - 450f, 50f, 400f, 300f);
                // Falls back to the skin default if style creation failed.
                GUIStyle useStyle = windowStyle ?? GUI.skin.window;
                // DrawPasswordWindow is the window's content callback, and its exceptions are
                // caught inside it rather than here.
                windowRect = GUILayout.Window(12346, windowRect, DrawPasswordWindow, ModL10n.T("password_settings"), useStyle);
            }
            catch (System.Exception ex)
            {
                if (!hasLoggedError)
                {
                    Debug.LogError($"[Caldalin] RoomPasswordUI OnGUI 错误: {ex.Message}");
                    hasLoggedError = true;
                }
                // Hides the window after any failure so a lasting error does not recur on every
                // GUI event; it stays hidden until showPasswordUI is set again.
                showPasswordUI = false;
            }
        }

        private void DrawPasswordWindow(int windowID)
        {
            try
            {
                if (labelStyle == null || textFieldStyle == null || buttonStyle == null)
                    InitializeStyles();

                // Opened once here and closed at the end of the method or in the catch block,
                // because IMGUI layout needs balanced Begin and End calls.
                GUILayout.BeginVertical();

                // ==================== 主机：设置暗号 ====================
                if (BoltNetwork.IsServer)
                {
                    // Each branch picks its own styles, falling back to skin defaults for any
                    // style still null.
                    GUIStyle useLabel = labelStyle ?? GUI.skin.label;
                    GUIStyle useTextField = textFieldStyle ?? GUI.skin.textField;
                    GUIStyle useButton = buttonStyle ?? GUI.skin.button;

                    GUILayout.Label(ModL10n.T("set_password_header"), useLabel);
                    // Shows the localized placeholder when the stored password is null or empty.
                    GUILayout.Label(ModL10n.F("current_password_fmt", string.IsNullOrEmpty(RoomPasswordSystem.GetCurrentRoomPassword()) ? ModL10n.T("none") : RoomPasswordSystem.GetCurrentRoomPassword()), useLabel);

                    GUILayout.BeginHorizontal();
                    GUILayout.Label(ModL10n.T("new_password"), useLabel, GUILayout.Width(80));
                    passwordInput = GUILayout.TextField(passwordInput, useTextField, GUILayout.Width(200));
                    GUILayout.EndHorizontal();

                    if (GUILayout.Button(ModL10n.T("set_password"), useButton))
                    {
                        // Sends the typed text as it is, even if empty, then clears the field. The
                        // clear button below sends an empty string and leaves the field untouched.
                        RoomPasswordSystem.SetRoomPassword(passwordInput);
                        passwordInput = string.Empty;
                    }

                    if (GUILayout.Button(ModL10n.T("clear_password"), useButton))
                    {
                        RoomPasswordSystem.SetRoomPassword(string.Empty);
                    }

                    // The join-code section below appears only while Bolt runs with a current
                    // session.
                    GUILayout.Space(10);

                    // 显示JoinCode
                    if (BoltNetwork.IsRunning && Photon.Bolt.Matchmaking.BoltMatchmaking.CurrentSession != null)
                    {
                        GUILayout.Label(ModL10n.T("joincode_header"), useLabel);
                        GUILayout.Label(ModL10n.T("joincode_hint"), useLabel);

                        try
                        {
                            // Generation needs the network service; without it, the section shows
                            // only its headers.
                            var networkService = Landfall.TABS.ServiceLocator.GetService<TFBGames.INetworkService>();
                            if (networkService != null)
                            {
                                var currentSession = Photon.Bolt.Matchmaking.BoltMatchmaking.CurrentSession;
                                string sessionId = currentSession?.Id.ToString();

                                // Generates at most once per session instead of on every GUI
                                // event: a null cache or a different session id triggers it. A
                                // null result leaves the cache null, so the next draw tries again;
                                // an empty string is kept and not retried until the session id
                                // changes.
                                if (cachedJoinCode == null || cachedSessionId != sessionId)
                                {
                                    cachedJoinCode = RoomPasswordSystem.GenerateJoinCode(networkService, false);
                                    cachedSessionId = sessionId;
                                    if (!string.IsNullOrEmpty(cachedJoinCode))
                                        Debug.Log($"[Caldalin] JoinCode已更新: {cachedJoinCode} (SessionId: {sessionId})");
                                }

                                if (!string.IsNullOrEmpty(cachedJoinCode))
                                {
                                    GUILayout.Label($"JoinCode: {cachedJoinCode}", useLabel);
                                    if (GUILayout.Button(ModL10n.T("copy_joincode"), useButton))
                                    {
                                        GUIUtility.systemCopyBuffer = cachedJoinCode;
                                        Debug.Log($"[Caldalin] JoinCode已复制到剪贴板: {cachedJoinCode}");
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // Failures only warn, so the host controls above stay usable; the
                            // cache is left as it is.
                            Debug.LogWarning($"[Caldalin] 生成JoinCode失败: {ex.Message}");
                        }

                        GUILayout.Space(10);
                    }
                }
                // ==================== 未在大厅/未运行：设置并创建暗号房间 ====================
                else if (!BoltNetwork.IsRunning || Photon.Bolt.Matchmaking.BoltMatchmaking.CurrentSession == null)
                {
                    // Reached only when this instance is not the server and Bolt is not running or
                    // has no session; creating a room needs a non-empty password.
                    GUIStyle useLabel = labelStyle ?? GUI.skin.label;
                    GUIStyle useTextField = textFieldStyle ?? GUI.skin.textField;
                    GUIStyle useButton = buttonStyle ?? GUI.skin.button;

                    GUILayout.Label(ModL10n.T("create_password_header"), useLabel);

                    GUILayout.BeginHorizontal();
                    GUILayout.Label(ModL10n.T("room_password"), useLabel, GUILayout.Width(80));
                    passwordInput = GUILayout.TextField(passwordInput, useTextField, GUILayout.Width(200));
                    GUILayout.EndHorizontal();

                    if (GUILayout.Button(ModL10n.T("create_pick_map"), useButton))
                    {
                        if (!string.IsNullOrEmpty(passwordInput))
                        {
                            try
                            {
                                // The success callback reads passwordInput when a map is picked,
                                // not when this button was clicked. Edits made while the map
                                // picker is open are what get sent, and the field is then cleared.
                                MapSelectionUIManager.ShowMapSelection(
                                    (mapType, mapIndex, mapName) =>
                                    {
                                        RoomPasswordSystem.CreateRoomWithPasswordAndMap(passwordInput, mapType, mapIndex);
                                        passwordInput = string.Empty;
                                    },
                                    () =>
                                    {
                                        // Cancelling only logs, and the typed password stays in
                                        // the field.
                                        Debug.Log("[Caldalin] 已取消地图选择");
                                    }
                                );
                            }
                            catch (System.Exception ex)
                            {
                                Debug.LogError($"[Caldalin] 创建房间失败: {ex.Message}");
                            }
                        }
                        else
                        {
                            // An empty password only logs a warning, and no map picker opens.
                            Debug.LogWarning("[Caldalin] 请输入房间暗号");
                        }
                    }

                    GUILayout.Space(10);
                }

                // ==================== 客户端/未运行：使用暗号加入 ====================
                // 仅当当前不是主机（不是服务端）时，显示加入界面
                if (!BoltNetwork.IsServer || (BoltNetwork.IsClient && Photon.Bolt.Matchmaking.BoltMatchmaking.CurrentSession != null))
                {
                    // Shown on every non-server instance, so before any session exists the create
                    // and join sections appear together.
                    GUIStyle useLabel = labelStyle ?? GUI.skin.label;
                    GUIStyle useTextField = textFieldStyle ?? GUI.skin.textField;
                    GUIStyle useButton = buttonStyle ?? GUI.skin.button;

                    GUILayout.Label(ModL10n.T("join_password_header"), useLabel);
                    GUILayout.Label(ModL10n.T("join_password_hint"), useLabel);

                    GUILayout.BeginHorizontal();
                    GUILayout.Label(ModL10n.T("password_or_joincode"), useLabel, GUILayout.Width(100));
                    joinPasswordInput = GUILayout.TextField(joinPasswordInput, useTextField, GUILayout.Width(200));
                    GUILayout.EndHorizontal();

                    if (GUILayout.Button(ModL10n.T("join_room"), useButton))
                    {
                        // Empty input is ignored without any message.
                        if (!string.IsNullOrEmpty(joinPasswordInput))
                        {
                            try
                            {
                                var networkService = Landfall.TABS.ServiceLocator.GetService<TFBGames.INetworkService>();
                                if (networkService != null)
                                {
                                    // The pending password is stored before the join call, so it
                                    // is already in place when that call runs.
                                    RoomPasswordJoinPatches.SetPendingJoinPassword(joinPasswordInput);
                                    RoomPasswordSystem.JoinRoomByPassword(joinPasswordInput, networkService);
                                }
                                else
                                {
                                    // Without the network service, no join is attempted and
                                    // nothing is stored.
                                    Debug.LogWarning("[Caldalin] NetworkService 为 null，可能服务尚未初始化。请先进入联机模式。");
                                }
                            }
                            catch (System.Exception ex)
                            {
                                Debug.LogError($"[Caldalin] 加入房间失败: {ex.Message}\n{ex.StackTrace}");
                            }
                        }
                    }
                }

                GUILayout.EndVertical();
                // Lets the whole window be dragged from any area not taken by a control.
                GUI.DragWindow();
            }
            catch (System.Exception ex)
            {
                if (!hasLoggedError)
                {
                    Debug.LogError($"[Caldalin] RoomPasswordUI DrawPasswordWindow 错误: {ex.Message}");
                    hasLoggedError = true;
                }
                try
                {
                    // Closes the vertical group opened above so IMGUI layout stays balanced. If
                    // the exception came before BeginVertical, this call can itself throw, and
                    // that is swallowed.
                    GUILayout.EndVertical();
                }
                catch { }
            }
        }

        private void InitializeStyles()
        {
            try
            {
                // Each style is created only while still null, so after a partial failure the
                // finished styles are kept and only the rest are retried.
                if (windowStyle == null)
                {
                    // Copies of the current skin's styles with changed font sizes; labels also
                    // wrap long text instead of overflowing the fixed widths.
                    windowStyle = new GUIStyle(GUI.skin.window);
                    windowStyle.fontSize = 14;
                }

                if (labelStyle == null)
                {
                    labelStyle = new GUIStyle(GUI.skin.label);
                    labelStyle.fontSize = 12;
                    labelStyle.wordWrap = true;
                }

                if (textFieldStyle == null)
                {
                    textFieldStyle = new GUIStyle(GUI.skin.textField);
                    textFieldStyle.fontSize = 12;
                }

                if (buttonStyle == null)
                {
                    buttonStyle = new GUIStyle(GUI.skin.button);
                    buttonStyle.fontSize = 12;
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[Caldalin] RoomPasswordUI 初始化GUI样式失败: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// RoomPasswordUI 管理器
    /// </summary>
    internal static class RoomPasswordUIManager
    {
        /// <summary>
        /// The single host object: null until Initialize and again after Destroy.
        /// </summary>
        private static GameObject uiObject;

        /// <summary>
        /// 初始化房间暗号UI
        /// </summary>
        public static void Initialize()
        {
            // Repeated calls do nothing while the object exists. Unity's overloaded null check
            // also treats an object destroyed elsewhere as null, so it would then be recreated.
            if (uiObject == null)
            {
                uiObject = new GameObject("Caldalin_RoomPasswordUI");
                uiObject.AddComponent<RoomPasswordUI>();
                // Keeps the UI alive across scene loads, so only Destroy removes it.
                UnityEngine.Object.DontDestroyOnLoad(uiObject);
                Debug.Log("[Caldalin] RoomPasswordUI 已初始化");
            }
        }

        /// <summary>
        /// 销毁房间暗号UI
        /// </summary>
        public static void Destroy()
        {
            if (uiObject != null)
            {
                UnityEngine.Object.Destroy(uiObject);
                // Cleared so that a later Initialize builds a new object.
                uiObject = null;
            }
        }
    }
}
