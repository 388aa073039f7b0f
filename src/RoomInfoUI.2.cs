/*
 * Draws an F1-toggled immediate-mode window that shows the current matchmaking session and the
 * known players, and gives the host lock, team-switch and kick buttons. Update flips the
 * visibility flag. OnGUI, which Unity calls for several GUI events per frame, builds the styles
 * lazily and opens a draggable window. That window's callback draws the session block first, then
 * the scrollable player list, one row per player through DrawPlayerInfo, whose buttons call the
 * team, kick and room-lock helpers. The catch blocks that use hasLoggedError share it, so only the
 * first such failure is logged. RoomInfoUIManager owns a single persistent host object for the
 * component.
 */
using System;
using System.Linq;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using UdpKit;
using UdpKit.Platform.Photon;
using UnityEngine;
using Landfall.TABS;

namespace Caldalin
{
    internal class RoomInfoUI : MonoBehaviour
    {
        private bool showRoomInfo = false;
        private Vector2 scrollPosition = Vector2.zero;
        /// <summary>
        /// Starts at 50,50 with a 400x500 size; GUILayout.Window returns the dragged rect on every
        /// call, and storing it back here is what keeps the window where the user left it.
        /// </summary>
        private Rect windowRect = new Rect(50, 50, 400, 500);
        private GUIStyle windowStyle;
        private GUIStyle labelStyle;
        private GUIStyle buttonStyle;
        /// <summary>
        /// Set by the first error caught in OnGUI, the window callback or the session block, and
        /// never reset, so later failures on those paths stay silent for the life of the component.
        /// </summary>
        private bool hasLoggedError = false;
        /// <summary>
        /// Unscaled time before which the lock button stays disabled; each accepted click moves it
        /// 0.5 s ahead, so rapid clicks cannot queue several lock toggles.
        /// </summary>
        private float lockClickUntil = 0f;
        
        private void Start()
        {
            // If building the styles fails here, they stay null and OnGUI tries again on each call
            // until all three exist.
            InitializeStyles();
        }
        
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1))
            {
                showRoomInfo = !showRoomInfo;
                UnityEngine.Debug.Log($"[Caldalin] F1按键按下，显示房间信息: {showRoomInfo}");
            }
        }
        
        private void OnGUI()
        {
            try
            {
                if (windowStyle == null || labelStyle == null || buttonStyle == null)
                {
                    InitializeStyles();
                }

                if (showRoomInfo)
                {
                    // Falls back to the default skin when style creation failed, so the window
                    // still draws.
                    GUIStyle safeWindowStyle = windowStyle ?? GUI.skin.window;
                    // 12345 is only the window id, handed back to DrawRoomInfoWindow as windowID.
                    windowRect = GUILayout.Window(12345, windowRect, DrawRoomInfoWindow, ModL10n.T("f1_room_info"), safeWindowStyle);
                }
            }
            catch (Exception ex)
            {
                // 只记录一次错误
                if (!hasLoggedError)
                {
                    UnityEngine.Debug.LogError($"[Caldalin] OnGUI 错误: {ex.Message}");
                    hasLoggedError = true;
                }
                
                // 关闭窗口避免持续错误
                showRoomInfo = false;
            }
        }
        
        private void DrawRoomInfoWindow(int windowID)
        {
            try
            {
                if (labelStyle == null)
                {
                    InitializeStyles();
                }
                
                // Paired with the EndVertical below; if drawing throws between them, the catch
                // makes one more EndVertical attempt to keep the layout groups balanced.
                GUILayout.BeginVertical();
                
                // 房间基本信息
                DrawRoomBasicInfo();
                
                GUILayout.Space(10);
                
                // 玩家列表
                DrawPlayerList();
                
                GUILayout.EndVertical();
                
                // 保持窗口可拖拽
                GUI.DragWindow();
            }
            catch (Exception ex)
            {
                if (!hasLoggedError)
                {
                    UnityEngine.Debug.LogError($"[Caldalin] DrawRoomInfoWindow 错误: {ex.Message}");
                    hasLoggedError = true;
                }
                
                // 确保GUILayout配对
                try
                {
                    // If the exception happened before BeginVertical or after EndVertical, this
                    // extra call fails as well, and that failure is swallowed.
                    GUILayout.EndVertical();
                }
                catch
                {
                    // 忽略配对错误
                }
            }
        }
        
        private void DrawRoomBasicInfo()
        {
            GUIStyle safeLabelStyle = labelStyle ?? GUI.skin.label;
            
            GUILayout.Label(ModL10n.T("room_info_header"), safeLabelStyle);
            
            // 获取房间信息
            var session = BoltMatchmaking.CurrentSession;
            // A null session or a non-Photon session fails this pattern test, so either case falls
            // through to the not-in-room label.
            if (session is PhotonSession)
            {
                try
                {
                    // 获取玩家数量
                    int playerCount = session.ConnectionsCurrent;
                    int maxPlayers = session.ConnectionsMax;
                    
                    // 如果是Client，尝试从本地连接列表估算玩家数量
                    if (!BoltNetwork.IsServer)
                    {
                        var connections = BoltNetwork.Connections;
                        if (connections != null)
                        {
                            int connectionCount = connections.Count();
                            // The estimate applies only when the session reports at most one
                            // connection. For example, a client with 3 live Bolt connections and a
                            // reported count of 1 shows 1 + 3 = 4, while a reported count of 5 is
                            // kept as is.
                            if (connectionCount > 0 && playerCount <= 1)
                            {
                                playerCount = 1 + connectionCount; // 1 + 连接数
                            }
                        }
                    }

                    // A null host name shows the localized unknown text.
                    string roomName = session.HostName ?? ModL10n.T("unknown");

                    // 获取密码
                    var currentPassword = RoomPasswordSystem.GetCurrentRoomPassword();

                    GUILayout.Label(ModL10n.F("room_name_fmt", roomName), safeLabelStyle);
                    GUILayout.Label(ModL10n.F("player_count_fmt", playerCount, maxPlayers), safeLabelStyle);

                    // 显示密码
                    if (!string.IsNullOrEmpty(currentPassword))
                    {
                        GUILayout.Label(ModL10n.F("password_fmt", currentPassword), safeLabelStyle);
                    }
                    else
                    {
                        GUILayout.Label(ModL10n.T("password_none"), safeLabelStyle);
                    }
                    
                    // 管理员功能
                    if (BoltNetwork.IsServer)
                    {
                        GUIStyle safeButtonStyle = buttonStyle ?? GUI.skin.button;

                        // 房间锁定开关按钮
                        bool isLocked = RoomOpenPatches.IsManuallyClosed;

                        GUILayout.Label(ModL10n.F("room_status_fmt", isLocked ? ModL10n.T("locked") : ModL10n.T("unlocked")), safeLabelStyle);

                        float now = Time.unscaledTime;
                        bool canClick = now >= lockClickUntil;
                        // Disabling GUI greys out the button during the cooldown; it is set back
                        // to true right away so that later controls are not disabled too.
                        GUI.enabled = canClick;
                        bool clicked = GUILayout.Button(isLocked ? ModL10n.T("unlock_room") : ModL10n.T("lock_room"), safeButtonStyle);
                        GUI.enabled = true;

                        if (clicked && canClick)
                        {
                            lockClickUntil = now + 0.5f;
                            // Only flips the local flag at once; RoomOpenPatches writes the room
                            // property one frame later.
                            RoomOpenPatches.SetRoomLocked(!isLocked);
                        }
                    }
                    else
                    {
                        // IsLockedValue counts "1" or "true" in any case as locked, and any other
                        // value as unlocked.
                        bool isLocked = RoomOpenPatches.IsLockedValue(RoomProps.Get(RoomOpenPatches.ROOM_LOCKED_KEY));
                        GUILayout.Label(ModL10n.F("room_status_fmt", isLocked ? ModL10n.T("locked") : ModL10n.T("unlocked")), safeLabelStyle);
                    }
                }
                catch (Exception ex)
                {
                    if (!hasLoggedError)
                    {
                        UnityEngine.Debug.LogError($"[Caldalin] 获取房间信息失败: {ex.Message}");
                        hasLoggedError = true;
                    }
                    // On failure the block shows a single fallback label in place of the partial
                    // details.
                    GUILayout.Label(ModL10n.T("room_info_fail"), safeLabelStyle);
                }
            }
            else
            {
                GUILayout.Label(ModL10n.T("not_in_room"), safeLabelStyle);
            }
        }
        
        private void DrawPlayerList()
        {
            GUIStyle safeLabelStyle = labelStyle ?? GUI.skin.label;
            
            GUILayout.Label(ModL10n.T("player_list_header"), safeLabelStyle);
            
            // Returns before BeginScrollView, so no scroll group is left open when the network is
            // down.
            if (!BoltNetwork.IsRunning)
            {
                GUILayout.Label(ModL10n.T("network_not_running"), safeLabelStyle);
                return;
            }
            
            // Fixed 200-pixel-high scroll area. Each player is wrapped in its own try, so one bad
            // row cannot skip the EndScrollView below.
            scrollPosition = GUILayout.BeginScrollView(scrollPosition, GUILayout.Height(200));

            int displayedCount = 0;
            // The host uses 0. On a client, a returned 0 means its own id is unknown, and then no
            // row is marked as self.
            uint myJoinId = !BoltNetwork.IsServer ? PossessionSync.GetMyServerConnectionId() : 0u;

            var knownPlayerIds = PossessionSync.GetKnownPlayerConnectionIds();
            foreach (uint playerJoinId in knownPlayerIds)
            {
                try
                {
                    // Connection id 0 is treated as the host.
                    bool isHost = playerJoinId == 0; // 房主ID = 0
                    bool isMe = !BoltNetwork.IsServer && myJoinId != 0 && playerJoinId == myJoinId;

                    // 获取玩家名称
                    string playerName = PossessionSync.GetPlayerNameFromEvent(playerJoinId);
                    // Host and self rows fall back to fixed labels when there is no name. For
                    // another player, id 7 with no name uses the player_id_only format with 7,
                    // while the name A gives "A (ID: 7)".
                    string displayName = isHost ? (string.IsNullOrEmpty(playerName) ? ModL10n.T("host") : playerName) :
                                        isMe ? (string.IsNullOrEmpty(playerName) ? ModL10n.T("self") : ModL10n.F("self_name_fmt", playerName)) :
                                        (string.IsNullOrEmpty(playerName) ? ModL10n.F("player_id_only", playerJoinId) : $"{playerName} (ID: {playerJoinId})");

                    // 获取对应的连接（用于踢人功能）
                    BoltConnection connection = null;
                    if (BoltNetwork.Connections != null)
                    {
                        // Linear search for the Bolt connection whose id equals the join id. When
                        // nothing matches, connection stays null, which hides the kick button and
                        // the other-player switch-team button for that row.
                        foreach (var conn in BoltNetwork.Connections)
                        {
                            if (conn != null && conn.ConnectionId == playerJoinId)
                            {
                                connection = conn;
                                break;
                            }
                        }
                    }

                    // 获取团队信息
                    Landfall.TABS.Team currentTeam;
                    // The local player's team is read from the local mapping: on a client for the
                    // self row, on the host for the host row.
                    if (isMe || (BoltNetwork.IsServer && isHost))
                    {
                        currentTeam = PlayerTeamMapping.GetLocalPlayerTeam();
                    }
                    else
                    {
                        currentTeam = PlayerTeamMapping.GetPlayerTeam(playerJoinId);
                    }

                    DrawPlayerInfo(displayName, currentTeam, isHost, connection);
                    // Counts only rows drawn without an exception.
                    displayedCount++;
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning($"[Caldalin] 绘制玩家信息失败: {ex.Message}");
                }
            }
            
            GUILayout.EndScrollView();
            
            // One drawn row or none means only the local player is listed; the host is told there
            // is no one else, and a client is told to wait for sync.
            if (displayedCount <= 1)
            {
                GUILayout.Label(BoltNetwork.IsServer
                    ? ModL10n.T("no_other_players")
                    : ModL10n.T("waiting_player_sync"), safeLabelStyle ?? GUI.skin.label);
            }
        }
        
        /// <summary>
        /// team is taken as object, so a missing or non-Team value still draws, with the
        /// unknown-team label from GetTeamName.
        /// </summary>
        private void DrawPlayerInfo(string playerName, object team, bool isHost, BoltConnection connection = null)
        {
            GUIStyle safeLabelStyle = labelStyle ?? GUI.skin.label;
            GUIStyle safeButtonStyle = buttonStyle ?? GUI.skin.button;
            
            GUILayout.BeginHorizontal();
            
            string teamName = GetTeamName(team);
            string hostMark = isHost ? ModL10n.T("host_mark") : "";
            string connectionLabel = PhotonP2PPatches.GetConnectionTypeLabel(connection);
            GUILayout.Label(ModL10n.F("team_fmt", hostMark, connectionLabel, playerName, teamName), safeLabelStyle);

            if (BoltNetwork.IsServer)
            {
                GUILayout.FlexibleSpace();

                // Team switching is hidden in campaign mode, but kicking stays available.
                if (!GameRoomModeState.IsCampaign)
                {
                    if (isHost)
                    {
                        // The host row passes id 0, the same id the player list uses for the host.
                        if (GUILayout.Button(ModL10n.T("switch_team"), safeButtonStyle, GUILayout.Width(80)))
                            ShowTeamSelectionMenu(0);
                    }
                    else if (connection is object)
                    {
                        // `is object` is a non-null test on the connection.
                        if (GUILayout.Button(ModL10n.T("switch_team"), safeButtonStyle, GUILayout.Width(80)))
                            ShowTeamSelectionMenu(connection.ConnectionId);
                    }
                }

                // Only non-host rows with a matched connection get a kick button.
                if (!isHost && connection != null)
                {
                    GUILayout.Space(5);
                    if (GUILayout.Button(ModL10n.T("kick"), safeButtonStyle, GUILayout.Width(60)))
                        KickPlayer(connection);
                }
            }
            
            GUILayout.EndHorizontal();
        }
        
        private void ShowTeamSelectionMenu(uint connectionId)
        {
            // Each click moves the player to the team that TeamConfig.Next returns for their
            // current team and assigns it from the host side, so repeated clicks step through the
            // teams.
            var current = PlayerTeamMapping.GetPlayerTeam(connectionId);
            TeamConfig.HostAssign(connectionId, TeamConfig.Next(current));
        }
        
        private void KickPlayer(BoltConnection connection)
        {
            if (connection == null) return;
            
            try
            {
                // The success log runs only if the kick call returns; an exception is logged as an
                // error and the UI keeps drawing.
                KickPlayerSystem.KickPlayer(connection.ConnectionId);
                UnityEngine.Debug.Log($"[Caldalin] RoomInfoUI: 已踢出玩家 ConnectionId={connection.ConnectionId}");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[Caldalin] RoomInfoUI.KickPlayer 错误: {ex.Message}");
            }
        }
        
        private string GetTeamName(object team)
        {
            Team teamEnum;
            // Pattern matching fails for null or for a non-Team object, and either case returns
            // the unknown label.
            if (team is Team t) teamEnum = t;
            else return ModL10n.T("team_unknown");
            return TeamConfig.Name(teamEnum);
        }

        /// <summary>
        /// Builds each style only while it is still null, copying the current skin and changing the
        /// font size, with word wrap added for labels. If one style fails, the ones already built
        /// are kept.
        /// </summary>
        void InitializeStyles()
        {
            try
            {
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
                }
                
                if (buttonStyle == null)
                {
                    buttonStyle = new GUIStyle(GUI.skin.button);
                    buttonStyle.fontSize = 12;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[Caldalin] 初始化GUI样式失败: {ex.Message}");
            }
        }
    }
    
    // RoomInfoUI管理器
    internal static class RoomInfoUIManager
    {
        /// <summary>
        /// The single host object; it stays non-null until Destroy, which keeps Initialize from
        /// creating a second UI.
        /// </summary>
        private static GameObject uiObject;
        
        public static void Initialize()
        {
            if (uiObject == null)
            {
                uiObject = new GameObject("Caldalin_RoomInfoUI");
                uiObject.AddComponent<RoomInfoUI>();
                // Keeps the UI alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(uiObject);
                UnityEngine.Debug.Log("[Caldalin] RoomInfoUI 已初始化");
            }
        }
        
        /// <summary>
        /// Clears the reference after requesting destruction, so a later Initialize creates a fresh
        /// UI object.
        /// </summary>
        public static void Destroy()
        {
            if (uiObject != null)
            {
                UnityEngine.Object.Destroy(uiObject);
                uiObject = null;
                UnityEngine.Debug.Log("[Caldalin] RoomInfoUI 已销毁");
            }
        }
    }
}
