/*
 * Draws two draggable IMGUI windows over a Photon Bolt session: an F1-toggled panel for the
 * current room and its players, and a room-list panel that Update refreshes every three seconds
 * while it is open. Update flips the flags and starts refreshes, OnGUI draws whichever windows the
 * flags enable, and both windows share the styles that InitializeStyles builds lazily. The
 * current-room panel reads session counts, host name, password and lock state, partly through
 * reflection, and on the server adds lock, team-switch and kick buttons. The room list is filled
 * either from Bolt's private session list, converted through the game's NetworkSessionHelper, or
 * from the network service's GetSessionsAsync callback. The fields allSessions, isRefreshing and
 * the two refresh timestamps carry results between frames.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using HarmonyLib;
using Photon.Bolt;

namespace Caldalin
{
    /// <summary>
    /// 房间信息UI显示系统
    /// </summary>
    class RoomInfoUI : MonoBehaviour
    {
        /// <summary>
        /// Flipped by F1 in Update and read by OnGUI; OnGUI also forces it back to false when
        /// drawing throws.
        /// </summary>
        private bool showRoomInfo = false;  // 显示房间信息界面
        /// <summary>
        /// Gates both the drawing of the room-list window and the three-second auto refresh in
        /// Update.
        /// </summary>
        private bool showRoomList = false;  // 显示房间列表界面
        /// <summary>
        /// Kept between frames because GUILayout.BeginScrollView takes the previous offset and
        /// returns the new one on each call.
        /// </summary>
        private Vector2 scrollPosition = Vector2.zero;
        /// <summary>
        /// Scroll offset for the room-list scroll view, carried between frames in the same way as
        /// scrollPosition.
        /// </summary>
        private Vector2 roomListScrollPosition = Vector2.zero;
        /// <summary>
        /// The three styles stay null until InitializeStyles succeeds, and every draw path falls
        /// back to the matching GUI.skin style while they are null.
        /// </summary>
        private GUIStyle windowStyle;
        private GUIStyle labelStyle;
        private GUIStyle buttonStyle;
        /// <summary>
        /// Shared by OnGUI, DrawRoomInfoWindow and DrawRoomBasicInfo. After any one of them logs,
        /// later errors from all three are no longer logged.
        /// </summary>
        private bool hasLoggedError = false;
        /// <summary>
        /// Used only for failures while reading a room's password in the room list, so that warning
        /// is logged at most once.
        /// </summary>
        private bool hasLoggedRoomListError = false;
        // F1 房间信息「锁房」点击冷却，防止连按重复切换
        private float lockClickUntil = 0f;
        
        // 房间列表相关
        private TFBGames.NetworkSession[] allSessions = null;
        /// <summary>
        /// Set only when a fetch produces sessions. MinValue means no successful fetch yet, and
        /// DrawRoomListWindow then hides the "last refresh" label.
        /// </summary>
        private DateTime lastRefreshTime = DateTime.MinValue;
        /// <summary>
        /// Starting at MinValue makes the first elapsed-time check in Update pass at once, so
        /// opening the room list refreshes on its first frame.
        /// </summary>
        private DateTime lastAutoRefreshTime = DateTime.MinValue;  // 上次自动刷新时间
        /// <summary>
        /// Only ConvertSession is ever stored here, keyed by method name. A failed lookup is not
        /// cached, so it is repeated on the next call.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, MethodInfo> reflectionCache = new System.Collections.Generic.Dictionary<string, MethodInfo>();  // 反射方法缓存
        /// <summary>
        /// Compared against TimeSpan.TotalSeconds measured with DateTime.Now, not against Unity's
        /// scaled time.
        /// </summary>
        private const float AUTO_REFRESH_INTERVAL = 3f;  // 自动刷新间隔（秒）
        /// <summary>
        /// Set at the start of RefreshRoomList. It is cleared on each early return, on success, in
        /// the catch, and in the GetSessionsAsync callback. While it is true, Update skips the auto
        /// refresh and the button shows the refreshing label.
        /// </summary>
        private bool isRefreshing = false;  // 是否正在刷新（防止重复调用）
        
        /// <summary>
        /// Builds the styles early; if that fails, InitializeStyles logs the error and OnGUI
        /// retries while any style is still null.
        /// </summary>
        void Start()
        {
            InitializeStyles();
        }
        
        void Update()
        {
            // 检测F1键
            if (Input.GetKeyDown(KeyCode.F1))
            {
                // GetKeyDown is true only on the frame the key goes down, so holding F1 toggles
                // the panel once.
                showRoomInfo = !showRoomInfo;
                Debug.Log($"[Caldalin] F1按键按下，显示房间信息: {showRoomInfo}");
            }
            
            // 房间列表界面打开时，每3秒自动刷新一次
            if (showRoomList && !isRefreshing)
            {
                // Measured on the wall clock. With lastAutoRefreshTime at MinValue the span is
                // enormous, so the first check always refreshes.
                TimeSpan timeSinceLastRefresh = DateTime.Now - lastAutoRefreshTime;
                if (timeSinceLastRefresh.TotalSeconds >= AUTO_REFRESH_INTERVAL)
                {
                    // Passing false means a fetch already in progress is not restarted.
                    RefreshRoomList(false);  // 自动刷新
                    // Stamped after the call whatever its outcome, so a failed fetch is retried
                    // only after another three seconds, not on every frame.
                    lastAutoRefreshTime = DateTime.Now;
                }
            }
        }
        
        /// <summary>
        /// Unity can call OnGUI several times per frame, once per layout and repaint event, so
        /// everything drawn here is rebuilt on each call.
        /// </summary>
        void OnGUI()
        {
            // Any exception escaping the window drawing lands in the catch below, which closes
            // both windows.
            try
            {
                // 确保样式已初始化
                if (windowStyle == null || labelStyle == null || buttonStyle == null)
                {
                    // Retried here because the skin is reliably available inside OnGUI, even if
                    // the attempt in Start failed.
                    InitializeStyles();
                }
                
                // 绘制房间信息界面
                if (showRoomInfo)
                {
                    // Rebuilt at a fixed 400×500 size at (50, 50) on each call.
                    Rect windowRect = new Rect(50, 50, 400, 500);
                    // 确保总是有样式，避免布局改变
                    GUIStyle style = windowStyle ?? GUI.skin.window;
                    // Window ID 12345 differs from the room list's 12347, so Unity keeps the two
                    // windows' state apart; DrawRoomInfoWindow runs as this window's content
                    // function.
                    windowRect = GUILayout.Window(12345, windowRect, DrawRoomInfoWindow, ModL10n.T("f1_room_info"), style);
                }
                
                // 绘制房间列表界面
                if (showRoomList)
                {
                    // Same origin as the info window but 600×600, so with both flags set the
                    // windows overlap.
                    Rect windowRect = new Rect(50, 50, 600, 600);
                    // 确保总是有样式，避免布局改变
                    GUIStyle style = windowStyle ?? GUI.skin.window;
                    // DrawRoomListWindow supplies this window's content under its own ID, 12347.
                    windowRect = GUILayout.Window(12347, windowRect, DrawRoomListWindow, ModL10n.T("all_rooms"), style);
                }
            }
            catch (Exception ex)
            {
                // 只记录一次错误
                if (!hasLoggedError)
                {
                    // Only the message is logged, without a stack trace.
                    Debug.LogError($"[Caldalin] OnGUI 错误: {ex.Message}");
                    hasLoggedError = true;
                }
                // 如果OnGUI出错，关闭所有窗口避免持续报错
                showRoomInfo = false;
                // Turning both flags off stops the same exception from repeating on every OnGUI
                // call.
                showRoomList = false;
            }
        }
        
        /// <summary>
        /// 绘制房间信息窗口
        /// </summary>
        private void DrawRoomInfoWindow(int windowID)
        {
            try
            {
                // 确保样式已初始化
                if (labelStyle == null)
                {
                    // Only labelStyle is checked here because the content below draws with labels,
                    // falling back to the skin if this still fails.
                    InitializeStyles();
                }
                
                // Paired with the EndVertical below, or with the one in the catch when drawing
                // throws partway through.
                GUILayout.BeginVertical();
                
                // 房间基本信息
                DrawRoomBasicInfo();
                
                // Ten-pixel gap between the room summary and the player list.
                GUILayout.Space(10);
                
                // 玩家列表
                DrawPlayerList();
                
                GUILayout.EndVertical();
                
                // 允许拖拽窗口
                GUI.DragWindow();
            }
            catch (Exception ex)
            {
                if (!hasLoggedError)
                {
                    Debug.LogError($"[Caldalin] DrawRoomInfoWindow 错误: {ex.Message}");
                    hasLoggedError = true;
                }
                
                try
                {
                    // Tries to close the vertical group left open by the exception so layout
                    // groups stay balanced. If the exception came before BeginVertical, this call
                    // may throw instead, and the empty catch absorbs that.
                    GUILayout.EndVertical();
                }
                catch { }
            }
        }
        
        /// <summary>
        /// 绘制房间基本信息
        /// </summary>
        private void DrawRoomBasicInfo()
        {
            // 确保样式已初始化
            GUIStyle style = labelStyle ?? GUI.skin.label;
            
            // Header line drawn before the session check, so it appears even when not in a room.
            GUILayout.Label(ModL10n.T("room_info_header"), style);
            
            // 获取房间信息
            UdpKit.UdpSession session = Photon.Bolt.Matchmaking.BoltMatchmaking.CurrentSession;
            // Details are shown only for a session whose runtime type is named PhotonSession; a
            // null session or any other type falls through to the not-in-room label.
            if (session != null && session.GetType().Name == "PhotonSession")
            {
                try
                {
                    // All member lookups below are repeated on every draw; none of them is cached.
                    Type sessionType = session.GetType();
                    Type boltUtilsType = typeof(Photon.Bolt.Utils.BoltUtils);
                    // Harmony's AccessTools looks up BoltUtils.GetProtocolToken(UdpSession). If it
                    // is absent, the client branch below draws no lock status.
                    MethodInfo getProtocolTokenMethod = boltUtilsType != null ? AccessTools.Method(boltUtilsType, "GetProtocolToken", new Type[] { typeof(UdpKit.UdpSession) }) : null;
                    PropertyInfo currentProperty = sessionType.GetProperty("ConnectionsCurrent");
                    PropertyInfo maxProperty = sessionType.GetProperty("ConnectionsMax");
                    // The three properties are read from the runtime session type; a missing one
                    // yields 0 or the "unknown" name instead of throwing.
                    PropertyInfo hostProperty = sessionType.GetProperty("HostName");
                    
                    // 获取玩家人数（优化：只获取当前和最大人数）
                    int current = currentProperty != null ? (int)currentProperty.GetValue(session) : 0;
                    // Missing count properties leave both numbers at 0.
                    int max = maxProperty != null ? (int)maxProperty.GetValue(session) : 0;
                    
                    // 如果是客户端，使用连接数+1（包括Host），因为ConnectionsCurrent可能只包含客户端
                    if (!BoltNetwork.IsServer)
                    {
                        // 客户端可以访问Connections列表（包括Host）
                        if (BoltNetwork.Connections != null)
                        {
                            // Count() walks the whole connection enumeration each draw.
                            int connectionCount = BoltNetwork.Connections.Count();
                            // Example: a client whose ConnectionsCurrent reads 1 and that holds
                            // one connection to the host gets current = 1 + 1 = 2. A value already
                            // at 2 or more is kept as is.
                            if (connectionCount > 0 && current <= 1)  // 如果ConnectionsCurrent只显示1（客户端自己），使用实际连接数+1
                            {
                                current = 1 + connectionCount;  // 客户端 + Host + 其他连接
                            }
                        }
                    }
                    
                    // The session's HostName is what the panel shows as the room name.
                    string name = hostProperty != null ? (string)hostProperty.GetValue(session) : ModL10n.T("unknown");
                    
                    // A null or empty password selects the password_none label below.
                    string currentPassword = RoomPasswordSystem.GetCurrentRoomPassword();

                    GUILayout.Label(ModL10n.F("room_name_fmt", name), style);
                    GUILayout.Label(ModL10n.F("player_count_fmt", current, max), style);
                    
                    // 显示房间暗号和状态（状态放在文字行，按钮仅「开启/关闭」）
                    if (!string.IsNullOrEmpty(currentPassword))
                    {
                        GUILayout.Label(ModL10n.F("password_fmt", currentPassword), style);
                    }
                    else
                    {
                        GUILayout.Label(ModL10n.T("password_none"), style);
                    }
                    
                    // Only the server gets the lock toggle, with state taken from
                    // RoomOpenPatches.IsManuallyClosed. Clients only see a label read from the
                    // session's protocol token.
                    if (BoltNetwork.IsServer)
                    {
                        GUIStyle btnStyle = buttonStyle ?? GUI.skin.button;
                        bool isLocked = RoomOpenPatches.IsManuallyClosed;
                        GUILayout.Label(ModL10n.F("room_status_fmt", isLocked ? ModL10n.T("locked") : ModL10n.T("unlocked")), style);
                        // Unscaled time keeps the cooldown running even when Time.timeScale is 0.
                        bool cooldownOk = Time.unscaledTime >= lockClickUntil;
                        // Setting GUI.enabled to false greys out the button that follows and makes
                        // it unclickable during the cooldown.
                        GUI.enabled = cooldownOk;
                        // The label shows the action that would change the current state: unlock
                        // when locked, lock when unlocked.
                        bool clicked = GUILayout.Button(isLocked ? ModL10n.T("unlock_room") : ModL10n.T("lock_room"), btnStyle);
                        // 冷却期间内：灰色，不可按
                        // GUI.enabled：控制按钮是否可点击（false = 灰色，不可按）
                        if (clicked && cooldownOk)
                        {
                            // Example: a click at 10.0 s disables the button until unscaledTime
                            // reaches 10.5 s.
                            lockClickUntil = Time.unscaledTime + 0.5f;
                            // Passes the inverse of the state read earlier in this same draw call.
                            RoomOpenPatches.SetRoomLocked(!isLocked);
                        }
                        // Restored at once so controls drawn after this point are not left
                        // disabled.
                        GUI.enabled = true;
                    }
                    else if (getProtocolTokenMethod != null)
                    {
                        // 客户端：从房间的 Protocol Token 读取锁定状态
                        object token = getProtocolTokenMethod.Invoke(null, new object[] { session });
                        // The token is passed as returned, possibly null; the lock decision
                        // belongs to RoomOpenPatches.
                        bool isLocked = RoomOpenPatches.IsPropertiesLocked(token);
                        GUILayout.Label(ModL10n.F("room_status_fmt", isLocked ? ModL10n.T("locked") : ModL10n.T("unlocked")), style);
                    }
                }
                catch (Exception ex)
                {
                    if (!hasLoggedError)
                    {
                        Debug.LogError($"[Caldalin] 获取房间信息失败: {ex.Message}");
                        hasLoggedError = true;
                    }
                    // Replaces the details with a failure line. The logging is guarded by the
                    // shared hasLoggedError flag.
                    GUILayout.Label(ModL10n.T("room_info_fail"), style);
                }
            }
            else
            {
                // Shown when not in a PhotonSession, including when there is no session at all.
                GUILayout.Label(ModL10n.T("not_in_room"), style);
            }
        }
        
        /// <summary>
        /// 切换房间开放状态
        /// </summary>
        private void ToggleRoomOpen(object session, bool isOpen)
        {
            // Gets the session's protocol token, sets its IsOpen property through reflection, then
            // publishes it with BoltMatchmaking.UpdateSession. Each missing step ends the method
            // quietly, and exceptions are logged.
            try
            {
                // 获取Protocol Token
                Type sessionType = session.GetType();
                Type boltUtilsType = typeof(Photon.Bolt.Utils.BoltUtils);
                // Exact-signature lookup that returns null when no such public static overload
                // exists.
                MethodInfo getProtocolTokenMethod = boltUtilsType.GetMethod("GetProtocolToken", new Type[] { typeof(UdpKit.UdpSession) });
                
                if (getProtocolTokenMethod != null)
                {
                    // A session that is not a UdpSession is passed as null.
                    object token = getProtocolTokenMethod.Invoke(null, new object[] { session as UdpKit.UdpSession });
                    if (token != null)
                    {
                        // 设置IsOpen属性
                        PropertyInfo isOpenProp = token.GetType().GetProperty("IsOpen");
                        if (isOpenProp != null)
                        {
                            // SetValue throws if the property has no setter or the type does not
                            // match; the outer catch logs that.
                            isOpenProp.SetValue(token, isOpen);
                            
                            // 调用UpdateSession更新房间状态
                            IProtocolToken protocolToken = token as IProtocolToken;
                            if (protocolToken != null)
                            {
                                // Runs only for tokens that implement IProtocolToken. Other tokens
                                // keep the changed IsOpen value but are never sent to matchmaking.
                                Photon.Bolt.Matchmaking.BoltMatchmaking.UpdateSession(protocolToken);
                                Debug.Log($"[Caldalin] 手动{(isOpen ? "开启" : "关闭")}房间");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged each time, unlike the once-only logging of the panel.
                Debug.LogError($"[Caldalin] 切换房间状态失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 绘制玩家列表
        /// </summary>
        private void DrawPlayerList()
        {
            // 确保样式已初始化
            GUIStyle style = labelStyle ?? GUI.skin.label;
            
            // Header drawn before the running check so the section stays labelled even when the
            // network is down.
            GUILayout.Label(ModL10n.T("player_list_header"), style);
            
            // Returns before BeginScrollView, so no scroll group is left unclosed.
            if (!BoltNetwork.IsRunning)
            {
                // This message replaces the whole list, including the "no other players" hint
                // further down.
                GUILayout.Label(ModL10n.T("network_not_running"), style);
                return;
            }
            
            // 创建滚动视图
            scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Height(200));
            
            // Counts only rows that were drawn without throwing; it drives the hint below.
            int playerCount = 0;
            // The server uses 0, which is the host's ID in this list. Clients ask PossessionSync
            // for their own server-side connection ID.
            int myConnectionId = BoltNetwork.IsServer ? 0 : (int)PossessionSync.GetMyServerConnectionId();
            
            // 遍历已知玩家的连接ID（主机为 ID 0）
            uint[] playersSnapshot = PossessionSync.GetKnownPlayerConnectionIds().ToArray();
            // Loops over an array copy, so changes to PossessionSync's known set during drawing
            // cannot disturb the loop.
            foreach (uint boltEntityId in playersSnapshot)
            {
                try
                {
                    // ID 0 marks the host in PossessionSync's list.
                    bool isHost = boltEntityId == 0;  // ConnectionId=0 是Host
                    // Only clients mark a "self" row, and only when their own ID is known and
                    // nonzero. On the server its own row is the isHost row.
                    bool isSelf = !BoltNetwork.IsServer && myConnectionId != 0 && boltEntityId == (uint)myConnectionId;  // 是自己（仅客户端）
                    // An empty or null name selects the fallback labels below.
                    string playerName = PossessionSync.GetPlayerNameFromEvent(boltEntityId);
                    
                    string displayName;
                    if (isHost)
                    {
                        // The host row falls back to a generic host label when no name arrived.
                        displayName = string.IsNullOrEmpty(playerName) ? ModL10n.T("host") : playerName;
                    }
                    else if (isSelf)
                    {
                        // The self row shows the bare self label without a name, or formats the
                        // name into the self_name_fmt text.
                        displayName = string.IsNullOrEmpty(playerName) ? ModL10n.T("self") : ModL10n.F("self_name_fmt", playerName);
                    }
                    else
                    {
                        // 其他玩家：显示名字和ConnectionId（如果没有名字则只显示ID）
                        displayName = string.IsNullOrEmpty(playerName) ? ModL10n.F("player_id_only", boltEntityId) : $"{playerName} (ID: {boltEntityId})";
                    }
                    
                    // 获取对应的BoltConnection
                    BoltConnection boltConnection = null;
                    // A linear search over all connections. boltConnection stays null when no
                    // connection ID matches, and DrawPlayerInfo then hides the switch and kick
                    // buttons for non-host rows.
                    if (BoltNetwork.Connections != null)
                    {
                        // 直接通过ConnectionId查找对应的BoltConnection
                        foreach (BoltConnection conn in BoltNetwork.Connections)
                        {
                            // Null connections are skipped, and the search stops at the first
                            // matching ID.
                            if (conn != null && conn.ConnectionId == boltEntityId)
                            {
                                boltConnection = conn;
                                break;  // 找到后立即退出循环
                            }
                        }
                    }
                    
                    // 获取队伍信息：主机自己、本地玩家、或从映射中获取
                    object team;
                    // The local player's team comes from local state, whether it is a client's own
                    // row or the server's host row. Every other row is looked up in
                    // PlayerTeamMapping by ID.
                    if (isSelf || (BoltNetwork.IsServer && isHost)) // 自己或主机自己：从本地组件获取
                    {
                        team = PlayerTeamMapping.GetLocalPlayerTeam();
                    }
                    else // 其他玩家：从映射中获取
                    {
                        team = PlayerTeamMapping.GetPlayerTeam(boltEntityId);
                    }
                    
                    // The connection may be null and is passed on as is.
                    DrawPlayerInfo(displayName, team, isHost, boltConnection);
                    playerCount++;
                }
                catch (Exception ex)
                {
                    // The per-row catch keeps the remaining players drawing when one row fails.
                    Debug.LogWarning($"[Caldalin] 绘制玩家信息失败: {ex.Message}");
                }
            }
            
            // Closes the scroll view opened above, after all rows are drawn.
            GUILayout.EndScrollView();
            
            // 玩家不超过1个时显示提示
            if (playerCount <= 1)
            {
                // With at most one drawn row, the server says there is no one else, and a client
                // says it is waiting for players to sync.
                GUIStyle style2 = labelStyle ?? GUI.skin.label;
                GUILayout.Label(
                    BoltNetwork.IsServer ? ModL10n.T("no_other_players") : ModL10n.T("waiting_player_sync"),
                    style2 ?? GUI.skin.label);
            }
        }
        
        /// <summary>
        /// 绘制单个玩家信息
        /// </summary>
        private void DrawPlayerInfo(string playerName, object team, bool isHost, BoltConnection connection = null)
        {
            // 确保样式已初始化
            GUIStyle labelStyleToUse = labelStyle ?? GUI.skin.label;
            // Falls back to the skin button when buttonStyle is still null.
            GUIStyle buttonStyleToUse = buttonStyle ?? GUI.skin.button;
            
            // Each player is one horizontal row, closed by the EndHorizontal at the end.
            GUILayout.BeginHorizontal();
            
            // 玩家信息
            string teamName = GetTeamName(team);
            // Only the host row gets a mark; other rows get an empty string.
            string hostMark = isHost ? ModL10n.T("host_mark") : "";
            // The connection may be null; PhotonP2PPatches decides the label in that case.
            string typeLabel = Caldalin.PhotonP2PPatches.GetConnectionTypeLabel(connection);
            // The host mark, connection type, name and team name are combined by the team_fmt
            // text.
            GUILayout.Label(ModL10n.F("team_fmt", hostMark, typeLabel, playerName, teamName), labelStyleToUse);
            
            // 主机权限按钮
            if (BoltNetwork.IsServer)
            {
                // Pushes the buttons to the right edge of the row.
                GUILayout.FlexibleSpace();

                // 战役模式下不允许主机侧队伍调整
                if (!GameRoomModeState.IsCampaign)
                {
                    // The host row always gets a switch button. Other rows get one only when a
                    // matching BoltConnection was found.
                    if (isHost)
                    {
                        // 主机自己：点按钮切换到下一个队伍（不开菜单）
                        if (GUILayout.Button(ModL10n.T("switch_team"), buttonStyleToUse, GUILayout.Width(80)))
                        {
                            // The host is addressed as ID 0.
                            ShowTeamSelectionMenu(0);
                        }
                    }
                    else if (connection != null)
                    {
                        // 其他玩家：点按钮切换到下一个队伍（不开菜单）
                        if (GUILayout.Button(ModL10n.T("switch_team"), buttonStyleToUse, GUILayout.Width(80)))
                        {
                            // Other players are addressed by their BoltConnection ID.
                            ShowTeamSelectionMenu(connection.ConnectionId);
                        }
                    }
                }

                // 踢出玩家按钮（只对非主机玩家显示）
                if (!isHost && connection != null)
                {
                    // Five-pixel gap between the switch and kick buttons.
                    GUILayout.Space(5);
                    if (GUILayout.Button(ModL10n.T("kick"), buttonStyleToUse, GUILayout.Width(60)))
                    {
                        // Kick is offered only on the server, for non-host rows that have a
                        // connection.
                        KickPlayer(connection);
                    }
                }
            }
            
            GUILayout.EndHorizontal();
        }
        
        /// <summary>
        /// 切换玩家队伍：由主机分配到下一个队伍
        /// </summary>
        private void ShowTeamSelectionMenu(uint connectionId)
        {
            // Shows no menu: it reads the player's current team from PlayerTeamMapping, takes
            // TeamConfig.Next of it, and asks TeamConfig.HostAssign to apply it.
            TeamConfig.HostAssign(connectionId, TeamConfig.Next(PlayerTeamMapping.GetPlayerTeam(connectionId)));
        }
        
        /// <summary>
        /// 踢出玩家（调用 KickPlayerSystem）
        /// </summary>
        private void KickPlayer(BoltConnection connection)
        {
            // Returns without doing anything when there is no connection to kick.
            if (connection == null) return;
            try
            {
                // Kicks by connection ID through KickPlayerSystem.
                KickPlayerSystem.KickPlayer(connection.ConnectionId);
                Debug.Log($"[Caldalin] RoomInfoUI: 已踢出玩家 ConnectionId={connection.ConnectionId}");
            }
            catch (Exception ex)
            {
                // Failures are logged, so one failed kick does not break the row drawing.
                Debug.LogError($"[Caldalin] RoomInfoUI.KickPlayer 错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 获取队伍名称
        /// </summary>
        private string GetTeamName(object team)
        {
            Team teamEnum;
            // Only a boxed Team value gets a real name. Null or any other type gives the
            // unknown-team label.
            if (team is Team)
            {
                teamEnum = (Team)team;
            }
            else
            {
                return ModL10n.T("team_unknown");
            }
            // TeamConfig supplies the display name for the enum value.
            return TeamConfig.Name(teamEnum);
        }
        
        /// <summary>
        /// 刷新房间列表（异步调用）
        /// </summary>
        /// <param name="forceRefresh">是否强制刷新（点击刷新按钮时为true，忽略正在刷新的状态）</param>
        private void RefreshRoomList(bool forceRefresh = false)
        {
            // 防止重复调用
            if (isRefreshing && !forceRefresh)
            {
                // Returns at once while a fetch is in progress, unless forceRefresh is set.
                return;
            }
            
            // Set before any work, so Update calls made while the async fetch is pending return
            // early.
            isRefreshing = true;
            
            try
            {
                // Looked up through reflection on every refresh; none of the lookups is cached.
                var networkService = GetNetworkService();
                if (networkService == null)
                {
                    // No network service means nothing can be fetched, so the flag is cleared at
                    // once.
                    isRefreshing = false;
                    return;
                }
                
                Type networkServiceType = networkService.GetType();
                var isRunningProperty = networkServiceType.GetProperty("IsRunning");
                var isClientProperty = networkServiceType.GetProperty("IsClient");
                bool isRunning = isRunningProperty != null ? (bool)isRunningProperty.GetValue(networkService) : false;
                // IsRunning and IsClient are read by reflection; a missing property counts as
                // false.
                bool isClient = isClientProperty != null ? (bool)isClientProperty.GetValue(networkService) : false;
                
                // Only a running client tries Bolt's own session list first. A host, or a service
                // that is not running, goes straight to GetSessionsAsync.
                if (isRunning && isClient)
                {
                    TFBGames.NetworkSession[] sessions = GetSessionsFromBoltNetwork();
                    // An empty array is treated like null, so "no rooms" here leads to another
                    // attempt and not to an empty list.
                    if (sessions != null && sessions.Length > 0)
                    {
                        // allSessions and both timestamps change only when sessions were actually
                        // found.
                        allSessions = sessions;
                        lastRefreshTime = DateTime.Now;
                        lastAutoRefreshTime = DateTime.Now;
                        Debug.Log($"[Caldalin] 从 BoltNetwork 获取到 {allSessions.Length} 个房间");
                        isRefreshing = false;
                        return;
                    }
                    // 客户端：通知平台房间列表已变化
                    try
                    {
                        // Asks Bolt's platform to rebuild its session list before the second read.
                        TriggerSessionListRefresh();
                    }
                    catch (Exception refreshEx)
                    {
                        Debug.LogWarning($"[Caldalin] 触发房间列表刷新失败: {refreshEx.Message}");
                    }

                    // 等待后再从 BoltNetwork 的 _sessionList 读取
                    System.Threading.Thread.Sleep(100);
                    // Read again after the 100 ms Thread.Sleep above, which blocks the calling
                    // thread, here the main thread via Update, for that time.
                    sessions = GetSessionsFromBoltNetwork();
                    if (sessions != null && sessions.Length > 0)
                    {
                        allSessions = sessions;
                        lastRefreshTime = DateTime.Now;
                        lastAutoRefreshTime = DateTime.Now;
                        Debug.Log($"[Caldalin] 延迟后从 BoltNetwork 获取到 {allSessions.Length} 个房间");
                        isRefreshing = false;
                        return;
                    }
                    // After this warning, control falls through to GetSessionsAsync below.
                    Debug.LogWarning($"[Caldalin] 无法从 BoltNetwork 获取，使用缓存列表");
                }
                
                // 使用异步方式获取会话列表（标准接口）
                networkService.GetSessionsAsync((sessions, exception) => {
                    // Cleared when the callback runs. Until then the flag stays true and blocks
                    // auto refreshes.
                    isRefreshing = false;
                    if (exception != null)
                    {
                        Debug.LogError($"[Caldalin] 获取房间列表失败: {exception.ErrorCode}");
                        // A failed fetch clears the list, so the window shows the loading label
                        // again.
                        allSessions = null;
                    }
                    else
                    {
                        // A null result is stored as is and also shows the loading label; the log
                        // then reports 0.
                        allSessions = sessions;
                        lastRefreshTime = DateTime.Now;
                        lastAutoRefreshTime = DateTime.Now;
                        Debug.Log($"[Caldalin] 成功获取 {(sessions != null ? sessions.Length : 0)} 个房间");
                    }
                });
            }
            catch (Exception ex)
            {
                // Clears the flag so later refreshes are not blocked after an exception.
                isRefreshing = false;
                Debug.LogError($"[Caldalin] RefreshRoomList 错误: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 获取 NetworkService 实例
        /// </summary>
        private TFBGames.INetworkService GetNetworkService()
        {
            // Resolves ServiceLocator.GetService<INetworkService>() by reflection. Null is
            // returned after logging when any step fails.
            try
            {
                // 获取 Assembly-CSharp 程序集
                Assembly gameAssembly = AssemblyHelper.GetGameAssembly();
                // AssemblyHelper supplies the game assembly that all the reflection below uses.
                if (gameAssembly == null)
                {
                    Debug.LogError($"[Caldalin] 无法找到 Assembly-CSharp 程序集");
                    return null;
                }
                
                // 获取 ServiceLocator 类型
                Type serviceLocatorType = gameAssembly.GetType("ServiceLocator") ??
                    gameAssembly.GetType("TFBG.ServiceLocator");
                // Tries the unqualified type name first, then the TFBG namespace.
                if (serviceLocatorType == null)
                {
                    Debug.LogError($"[Caldalin] 未找到 ServiceLocator 类型");
                    return null;
                }
                
                // 获取泛型方法
                MethodInfo getServiceMethod = serviceLocatorType.GetMethod("GetService", 
                    BindingFlags.Public | BindingFlags.Static);
                // GetMethod by name throws AmbiguousMatchException when several public static
                // GetService overloads exist; the catch below handles that.
                if (getServiceMethod == null)
                {
                    Debug.LogError($"[Caldalin] 未找到 GetService 方法");
                    return null;
                }
                
                // 调用泛型方法 GetService<INetworkService>
                MethodInfo genericMethod = getServiceMethod.MakeGenericMethod(typeof(TFBGames.INetworkService));
                // The method is static and takes no parameters, so both the target and the
                // arguments are null.
                object networkServiceObj = genericMethod.Invoke(null, null);
                
                // Returns null if the located service does not implement INetworkService.
                return networkServiceObj as TFBGames.INetworkService;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] 获取 NetworkService 失败: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// 从 BoltNetwork 直接获取房间列表
        /// </summary>
        private TFBGames.NetworkSession[] GetSessionsFromBoltNetwork()
        {
            // Returns null when the list cannot be read or converted, an empty array when Bolt
            // holds no sessions, and the converted sessions otherwise.
            try
            {
                // 获取 BoltNetwork._sessionList
                FieldInfo sessionListField = typeof(BoltNetwork).GetField("_sessionList",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (sessionListField == null)
                {
                    // Returns null when the private _sessionList field cannot be found.
                    return null;
                }

                object sessionListObj = sessionListField.GetValue(null);
                if (sessionListObj == null)
                {
                    // Returns null when the field exists but currently holds nothing.
                    return null;
                }

                // 优先按 ICollection 解析
                ICollection sessionSet = null;
                // Non-generic ICollection is tried first. For a dictionary, its elements are
                // key/value entries, which the loop unwraps through their Value property.
                var icollection = sessionListObj as ICollection;
                if (icollection != null)
                {
                    sessionSet = icollection;
                }
                else
                {
                    // 通过反射取 Values 属性
                    var valuesProp = sessionListObj.GetType().GetProperty("Values");
                    if (valuesProp != null)
                    {
                        // Falls back to a Values property when the list object is not an
                        // ICollection itself.
                        sessionSet = valuesProp.GetValue(sessionListObj) as ICollection;
                    }
                }
                if (sessionSet == null || sessionSet.Count == 0)
                {
                    // Returns an empty array, not null, so callers can tell "no sessions" apart
                    // from "could not read".
                    return new TFBGames.NetworkSession[0];
                }
                
                // 转换会话列表
                Assembly gameAssembly = AssemblyHelper.GetGameAssembly();
                if (gameAssembly == null)
                {
                    // Returns null when the game assembly cannot be found, since the converter
                    // lives there.
                    return null;
                }
                
                // 获取 NetworkSessionHelper 类型
                Type networkSessionHelperType = gameAssembly.GetType("TFBGames.NetworkSessionHelper");
                if (networkSessionHelperType == null)
                {
                    // Returns null when the NetworkSessionHelper type is absent.
                    return null;
                }
                
                // 获取 ConvertSession 方法
                MethodInfo convertSessionMethod = null;
                // Only a found method is cached, so a missing ConvertSession is looked up again on
                // each call.
                if (!reflectionCache.TryGetValue("ConvertSession", out convertSessionMethod))
                {
                    convertSessionMethod = networkSessionHelperType.GetMethod("ConvertSession",
                        BindingFlags.Public | BindingFlags.Static);
                    if (convertSessionMethod != null)
                    {
                        reflectionCache["ConvertSession"] = convertSessionMethod;
                    }
                }
                if (convertSessionMethod == null)
                {
                    // Without a converter no session can be turned into a NetworkSession, so null
                    // is returned.
                    return null;
                }
                
                // Collects only the sessions that converted successfully.
                var sessions = new System.Collections.Generic.List<TFBGames.NetworkSession>();
                foreach (var sessionObj in sessionSet)
                {
                    try
                    {
                        // 元素可能是 UdpSession，也可能是带 Value 属性的字典条目
                        UdpKit.UdpSession photonSession = null;
                        // A plain UdpSession element is used directly.
                        if (sessionObj is UdpKit.UdpSession directSess)
                        {
                            photonSession = directSess;
                        }
                        else
                        {
                            // Other elements are unwrapped through a Value property, as with
                            // dictionary entries; elements without one are skipped.
                            var entryValueProp = sessionObj.GetType().GetProperty("Value");
                            if (entryValueProp != null)
                            {
                                photonSession = entryValueProp.GetValue(sessionObj) as UdpKit.UdpSession;
                            }
                        }
                        // Only sessions whose runtime type is named PhotonSession are converted.
                        if (photonSession != null && photonSession.GetType().Name == "PhotonSession")
                        {
                            // Results that are not NetworkSession instances become null and are
                            // dropped.
                            var networkSession = convertSessionMethod.Invoke(null, new object[] { photonSession }) as TFBGames.NetworkSession;
                            if (networkSession != null)
                            {
                                sessions.Add(networkSession);
                            }
                        }
                    }
                    catch (Exception convEx)
                    {
                        // One bad element is logged and skipped, and the rest of the list is still
                        // converted.
                        Debug.LogWarning($"[Caldalin] 转换会话失败: {convEx.Message}");
                    }
                }
                
                // Can be empty when every element was skipped or failed to convert.
                return sessions.ToArray();
            }
            catch (Exception ex)
            {
                // Any unexpected failure is logged as a warning and reported as null.
                Debug.LogWarning($"[Caldalin] 从 BoltNetwork 获取会话列表失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Follows BoltNetwork._udpSocket, then its platform property, then that object's private
        /// SessionListHasChanged method, and calls it with no arguments. It returns quietly as soon
        /// as any link is missing or null.
        /// </summary>
        private void TriggerSessionListRefresh()
        {
            try
            {
                // Looked up on Bolt's private static fields.
                FieldInfo udpSocketField = typeof(BoltNetwork).GetField("_udpSocket",
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (udpSocketField == null)
                {
                    return;
                }

                object udpSocket = udpSocketField.GetValue(null);
                if (udpSocket == null)
                {
                    return;
                }

                // Default GetProperty lookup, so only a public property named platform is found.
                PropertyInfo platformProperty = udpSocket.GetType().GetProperty("platform");
                if (platformProperty == null)
                {
                    return;
                }

                object platform = platformProperty.GetValue(udpSocket);
                if (platform != null)
                {
                    // Only a non-public instance method with this name is found.
                    MethodInfo sessionListHasChanged = platform.GetType().GetMethod(
                        "SessionListHasChanged",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (sessionListHasChanged != null)
                    {
                        // Called with no arguments on the platform object.
                        sessionListHasChanged.Invoke(platform, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings only; RefreshRoomList goes on to read the list
                // again afterwards.
                Debug.LogWarning($"[Caldalin] 触发房间列表刷新失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 绘制房间列表窗口
        /// </summary>
        private void DrawRoomListWindow(int windowID)
        {
            try
            {
                GUIStyle style = labelStyle ?? GUI.skin.label;
                // Both styles fall back to the skin when InitializeStyles has not succeeded.
                GUIStyle btnStyle = buttonStyle ?? GUI.skin.button;
                
                // Paired with the EndVertical after the list.
                GUILayout.BeginVertical();
                GUILayout.Label(ModL10n.T("server_room_list"), style);
                
                // 刷新按钮
                if (GUILayout.Button(isRefreshing ? ModL10n.T("refreshing") : ModL10n.T("refresh_list"), btnStyle))
                {
                    // A click while a fetch is running is ignored, so the button cannot start a
                    // second fetch.
                    if (!isRefreshing)
                    {
                        // A forced refresh started from the button.
                        RefreshRoomList(true);  // 强制刷新
                    }
                }
                
                // 显示上次刷新时间
                if (lastRefreshTime != DateTime.MinValue)
                {
                    TimeSpan elapsed = DateTime.Now - lastRefreshTime;
                    // Example: a refresh 2.5 s ago passes 2.5 to the last_refresh_sec text.
                    GUILayout.Label(ModL10n.F("last_refresh_sec", elapsed.TotalSeconds), style);
                }
                
                GUILayout.Space(10);
                
                // 房间列表
                if (allSessions == null)
                {
                    // Null means no successful fetch yet, or the last async fetch failed.
                    GUILayout.Label(ModL10n.T("loading_rooms"), style);
                }
                else if (allSessions.Length == 0)
                {
                    // Shown when a fetch returned no rooms.
                    GUILayout.Label(ModL10n.T("no_rooms"), style);
                }
                else
                {
                    // The count line is shown before the scrollable list of rooms.
                    GUILayout.Label(ModL10n.F("found_rooms", allSessions.Length), style);
                    GUILayout.Space(5);
                    
                    // 滚动视图
                    roomListScrollPosition = GUILayout.BeginScrollView(roomListScrollPosition, GUILayout.Height(500));
                    
                    // Null entries are skipped without drawing a box.
                    foreach (var session in allSessions)
                    {
                        if (session == null) continue;
                        
                        // Each room gets a "box" group. The EndVertical below sits outside the
                        // inner try, so the group is closed even when drawing the room throws.
                        GUILayout.BeginVertical("box");
                        try
                        {
                            // 使用反射获取 NetworkSession 属性
                            Type sessionType = session.GetType();
                            var connectionsCurrentProp = sessionType.GetProperty("ConnectionsCurrent");
                            var connectionsMaxProp = sessionType.GetProperty("ConnectionsMax");
                            var hostNameProp = sessionType.GetProperty("HostName");
                            
                            // Missing properties give 0 or the unknown label, the same fallbacks
                            // as in DrawRoomBasicInfo.
                            int current = connectionsCurrentProp != null ? (int)connectionsCurrentProp.GetValue(session) : 0;
                            int max = connectionsMaxProp != null ? (int)connectionsMaxProp.GetValue(session) : 0;
                            string hostName = hostNameProp != null ? (string)hostNameProp.GetValue(session) : ModL10n.T("unknown");
                            
                            // The session Id is what the password lookup below matches against.
                            GUILayout.Label(ModL10n.F("room_id_fmt", session.Id), style);
                            GUILayout.Label(ModL10n.F("host_fmt", hostName), style);
                            GUILayout.Label(ModL10n.F("players_num_fmt", current, max), style);
                            // Open/closed and visible/hidden come straight from the
                            // NetworkSession.
                            GUILayout.Label(ModL10n.F("state_open_vis", session.IsOpen ? ModL10n.T("open") : ModL10n.T("closed"), session.IsVisible ? ModL10n.T("visible") : ModL10n.T("hidden")), style);
                            bool isLocked = false;
                            // The lock check reads the session's Properties through reflection;
                            // any failure leaves the room shown as unlocked.
                            try { isLocked = Caldalin.RoomOpenPatches.IsPropertiesLocked(sessionType.GetProperty("Properties")?.GetValue(session)); } catch { }
                            GUILayout.Label(ModL10n.F("lock_fmt", isLocked ? ModL10n.T("locked") : ModL10n.T("unlocked")), style);
                            
                            // 尝试显示房间暗号（从Bolt的PhotonSession属性读取）
                            try
                            {
                                // Bolt's private session list is re-read for every room on every
                                // OnGUI call to find the matching raw session.
                                FieldInfo sessionListField = typeof(BoltNetwork).GetField("_sessionList", 
                                    BindingFlags.NonPublic | BindingFlags.Static);
                                if (sessionListField != null)
                                {
                                    object sessionListObj = sessionListField.GetValue(null);
                                    if (sessionListObj != null)
                                    {
                                        IEnumerable sessions = sessionListObj as IEnumerable;
                                        if (sessions != null)
                                        {
                                            // 根据HostName找到对应的PhotonSession
                                            foreach (var sessionItem in sessions)
                                            {
                                                // Elements are either UdpSession objects or entries
                                                // with a Value property, as in
                                                // GetSessionsFromBoltNetwork.
                                                UdpKit.UdpSession udpSession = sessionItem as UdpKit.UdpSession;
                                                if (udpSession == null)
                                                {
                                                    // 字典条目：取其 Value
                                                    var containerValueProp = sessionItem.GetType().GetProperty("Value");
                                                    if (containerValueProp != null)
                                                    {
                                                        udpSession = containerValueProp.GetValue(sessionItem) as UdpKit.UdpSession;
                                                    }
                                                }
                                                // The raw session matches when its HostName equals
                                                // this NetworkSession's Id.
                                                if (udpSession != null && udpSession.HostName == session.Id)
                                                {
                                                    Type photonSessionType = udpSession.GetType();
                                                    // Only PhotonSession properties are searched for a
                                                    // password.
                                                    if (photonSessionType.Name == "PhotonSession")
                                                    {
                                                        PropertyInfo propertiesProp = photonSessionType.GetProperty("Properties");
                                                        if (propertiesProp != null)
                                                        {
                                                            object properties = propertiesProp.GetValue(udpSession);
                                                            if (properties != null)
                                                            {
                                                                // 尝试读取暗号属性
                                                                Type propertiesType = properties.GetType();
                                                                // Requires a ContainsKey(object) overload on the
                                                                // properties object; without one, no password line
                                                                // is drawn.
                                                                MethodInfo containsKeyMethod = propertiesType.GetMethod("ContainsKey", new Type[] { typeof(object) });
                                                                if (containsKeyMethod != null)
                                                                {
                                                                    // Checks for the MP16_Password key.
                                                                    bool hasPassword = (bool)containsKeyMethod.Invoke(properties, new object[] { "MP16_Password" });
                                                                    if (hasPassword)
                                                                    {
                                                                        // The indexer is reflected as a property named Item
                                                                        // that takes one object parameter.
                                                                        PropertyInfo indexerProp = propertiesType.GetProperty("Item", new Type[] { typeof(object) });
                                                                        if (indexerProp != null)
                                                                        {
                                                                            // A value that is not a string becomes null and
                                                                            // shows the code_none label.
                                                                            string password = indexerProp.GetValue(properties, new object[] { "MP16_Password" }) as string;
                                                                            if (!string.IsNullOrEmpty(password))
                                                                            {
                                                                                GUILayout.Label(ModL10n.F("code_fmt", password), style);
                                                                            }
                                                                            else
                                                                            {
                                                                                GUILayout.Label(ModL10n.T("code_none"), style);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            GUILayout.Label(ModL10n.T("code_none"), style);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        GUILayout.Label(ModL10n.T("code_none"), style);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Stops at the first raw session with a matching
                                                    // HostName, whether or not a password line was
                                                    // drawn.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception passwordEx)
                            {
                                // 无法获取暗号
                                if (!hasLoggedRoomListError)
                                {
                                    Debug.LogWarning($"[Caldalin] 获取房间暗号失败: {passwordEx.Message}");
                                    // Only the first failure is logged; later ones are silent.
                                    hasLoggedRoomListError = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning($"[Caldalin] 绘制房间信息失败: {ex.Message}");
                            // A failing room shows only its Id with a failure note.
                            GUILayout.Label(ModL10n.F("room_id_fail", session.Id), style);
                        }
                        GUILayout.EndVertical();
                        // Five-pixel gap between room boxes.
                        GUILayout.Space(5);
                    }
                    
                    // Closes the scroll view opened above, after the last room box.
                    GUILayout.EndScrollView();
                }
                
                GUILayout.EndVertical();
                
                // 允许拖拽窗口
                GUI.DragWindow();
            }
            catch (Exception ex)
            {
                // Unlike OnGUI, this catch keeps the window open and logs on every failure.
                Debug.LogError($"[Caldalin] DrawRoomListWindow 错误: {ex.Message}");
            }
        }
        
        
        /// <summary>
        /// 初始化GUI样式
        /// </summary>
        private void InitializeStyles()
        {
            // Each style is built only while it is still null, so a partial failure is retried for
            // the missing styles on the next call.
            try
            {
                if (windowStyle == null)
                {
                    // Copies the skin's window style with a 14-point font.
                    windowStyle = new GUIStyle(GUI.skin.window);
                    windowStyle.fontSize = 14;
                }
                
                if (labelStyle == null)
                {
                    // Labels use a 12-point font and wrap long text within the window width.
                    labelStyle = new GUIStyle(GUI.skin.label);
                    labelStyle.fontSize = 12;
                    labelStyle.wordWrap = true;
                }
                
                if (buttonStyle == null)
                {
                    // Buttons copy the skin button with a 12-point font.
                    buttonStyle = new GUIStyle(GUI.skin.button);
                    buttonStyle.fontSize = 12;
                }
            }
            catch (Exception ex)
            {
                // Logged every time, and the styles left null keep falling back to GUI.skin.
                Debug.LogError($"[Caldalin] 初始化GUI样式失败: {ex.Message}");
            }
        }
    }
}
