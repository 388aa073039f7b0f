/*
 * Shows an IMGUI window for browsing, creating and joining lobby rooms, and for viewing the room
 * you are in. A MonoBehaviour switches between three views: a room list, a mode picker and the
 * current lobby. The room list comes from Bolt's private session list, read by reflection, with a
 * network-service session query as a fallback. Update polls on a timer: it refreshes the list
 * every 3 seconds and, on clients, watches for the host starting the game so it can load the map
 * and hide. Room creation, joining, passwords, team assignment and map or campaign start are
 * passed on to other static systems.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEntity;
using Landfall.TABS.Workshop;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using TFBGames;
using UdpKit;
using UdpKit.Platform;
using UnityEngine;

namespace Caldalin
{
    
    internal class ModLobbyUI : MonoBehaviour
    {
        /// <summary>
        /// One display row per listed session, built by FromPhotonSession from the session and its
        /// property dictionary.
        /// </summary>
        private struct RoomRow
        {
            /// <summary>
            /// Taken from the session's HostName; BuildRows matches it against NetworkSession.Id.
            /// </summary>
            public string Id;

            public string Host;

            public int Current;

            /// <summary>
            /// Falls back to 16 when the session reports a maximum of zero or less.
            /// </summary>
            public int Max;

            public bool Started;

            public bool Locked;

            /// <summary>
            /// True when the mode flag property is "1" or the room carries a non-empty password.
            /// </summary>
            public bool IsMod;

            /// <summary>
            /// The raw password property, or an empty string; it is passed to JoinListedRoom when
            /// the row's join button is clicked.
            /// </summary>
            public string Password;

            public string ModeName;
        }

        /// <summary>
        /// Chooses which Draw method DrawWindow calls and which title OnGUI shows.
        /// </summary>
        private enum View
        {
            List,
            Lobby,
            SelectMode
        }

        /// <summary>
        /// Gates both Update and OnGUI; while false the component does nothing each frame.
        /// </summary>
        private bool visible;

        private View view = View.List;

        private string joinCodeInput = string.Empty;

        /// <summary>
        /// Keeps its previous contents whenever a Bolt read returns null, so a failed read does not
        /// blank the list.
        /// </summary>
        private List<RoomRow> rooms = new List<RoomRow>();

        /// <summary>
        /// DateTime.MinValue means no refresh has finished yet, so DrawList hides the
        /// elapsed-seconds label.
        /// </summary>
        private DateTime lastRefresh = DateTime.MinValue;

        private Vector2 listScroll;

        private Vector2 lobbyScroll;

        private GUIStyle windowStyle;

        private GUIStyle labelStyle;

        private GUIStyle buttonStyle;

        private GUIStyle textFieldStyle;

        private GUIStyle redTeamLabelStyle;

        private GUIStyle blueTeamLabelStyle;

        /// <summary>
        /// Header styles cached per team by TeamHeaderStyle so a new GUIStyle is not built every
        /// frame.
        /// </summary>
        private readonly Dictionary<Landfall.TABS.Team, GUIStyle> teamHeaderStyles = new Dictionary<Landfall.TABS.Team, GUIStyle>();

        /// <summary>
        /// Makes OnGUI log only its first exception, so a failure repeated each frame does not
        /// flood the log.
        /// </summary>
        private bool hasLoggedError;

        /// <summary>
        /// Set while a query is in flight; it disables the refresh button and stops Update from
        /// starting overlapping refreshes.
        /// </summary>
        private bool isRefreshing;

        /// <summary>
        /// Unscaled time of the last started-room check, used to throttle that check to one every
        /// 0.5 seconds.
        /// </summary>
        private float lastStartedCheck;

        private bool waitingForMapLoad;

        /// <summary>
        /// Join code cached for the session whose id is held in cachedSessionId; LeaveRoom clears
        /// both.
        /// </summary>
        private string cachedJoinCode;

        private string cachedSessionId;

        public void ShowList()
        {
            // Shows whatever Bolt already holds right away, then schedules a deferred refresh. Any
            // earlier deferred refresh is stopped first, so only one is pending.
            visible = true;
            view = View.List;
            MainMenuModButtonPatch.HideMainMenuOptions();
            ApplyLocalRoomSnapshot();
            if (refreshRoutine != null)
            {
                StopCoroutine(refreshRoutine);
            }
            refreshRoutine = StartCoroutine(CoRefreshRoomsDeferred());
        }

        /// <summary>
        /// Handle of the pending deferred refresh; it is cleared when the coroutine runs and
        /// replaced by each ShowList call.
        /// </summary>
        private Coroutine refreshRoutine;

        private void ApplyLocalRoomSnapshot()
        {
            // A null result means the session list could not be read, so the current rooms are
            // kept.
            List<RoomRow> fromBolt = GetRoomsFromBolt();
            if (fromBolt != null)
            {
                rooms = fromBolt;
            }
            // The list counts as refreshing only when Bolt is not running and there is nothing to
            // show yet. That state waits for the deferred coroutine, whose forced refresh ignores
            // this flag.
            isRefreshing = !BoltNetwork.IsRunning && (rooms == null || rooms.Count == 0);
            if (!isRefreshing)
            {
                lastRefresh = DateTime.Now;
            }
        }

        private IEnumerator CoRefreshRoomsDeferred()
        {
            // Waits one frame and then 0.2 seconds of real time, so the delay still passes when
            // Time.timeScale is zero.
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            refreshRoutine = null;
            // Does nothing if the window was hidden or the view changed during the wait.
            if (visible && view == View.List)
            {
                // When Bolt is running, its session list is read again. Otherwise a forced refresh
                // runs, which may query the network service.
                if (BoltNetwork.IsRunning)
                {
                    ApplyLocalRoomSnapshot();
                }
                else
                {
                    RefreshRooms(force: true);
                }
            }
        }

        public void ShowLobby()
        {
            visible = true;
            view = View.Lobby;
            // Clears any earlier wait for a map load when the lobby is shown again.
            waitingForMapLoad = false;
            MainMenuModButtonPatch.HideMainMenuOptions();
        }

        public void Hide(bool restoreMainMenu = true)
        {
            visible = false;
            // With restoreMainMenu true, a pending room creation is cancelled and the main menu
            // options come back. With false, such as when a game is starting, only the menu's
            // hidden flag is cleared and the menu stays hidden.
            if (restoreMainMenu)
            {
                RoomPasswordSystem.CancelCreatingRoom();
                MainMenuModButtonPatch.ShowMainMenuOptions();
            }
            else
            {
                MainMenuModButtonPatch.ClearHiddenFlag();
            }
        }

        private void Update()
        {
            if (!visible)
            {
                return;
            }
            // Client-only auto start: in the lobby view, off the main menu, before the start map
            // has loaded, and once the room reports started. The check runs at most every 0.5
            // unscaled seconds.
            if (view == View.Lobby && BoltNetwork.IsClient && BoltNetwork.IsRunning && !IsOnMainMenu() && !RoomPasswordSystem.HasClientLoadedStartMap && RoomPasswordSystem.IsCurrentRoomStarted() && Time.unscaledTime - lastStartedCheck > 0.5f)
            {
                lastStartedCheck = Time.unscaledTime;
                waitingForMapLoad = true;
                GameModeSwitchPatches.TryLoadMapForClientFromCurrentSession();
                // Hides without restoring the main menu, because a map is about to load.
                Hide(restoreMainMenu: false);
            }
            // Background poll every 3 seconds while the list is shown. It passes allowStartClient
            // false, so it only re-reads Bolt's list and never starts a network session query.
            if (view == View.List && !isRefreshing && !RoomPasswordSystem.IsCreatingRoom && (DateTime.Now - lastRefresh).TotalSeconds >= 3.0)
            {
                RefreshRooms(force: false, allowStartClient: false);
            }
        }

        private static bool IsOnMainMenu()
        {
            // Any failure looking up the service counts as not being on the main menu.
            try
            {
                GameModeService service = ServiceLocator.GetService<GameModeService>();
                return (service?.CurrentGameMode) is MainMenuGameMode;
            }
            catch
            {
                return false;
            }
        }

        private void OnGUI()
        {
            if (!visible)
            {
                return;
            }
            try
            {
                // Styles are built lazily inside OnGUI, since GUI.skin can only be read during a
                // GUI call.
                if (windowStyle == null || labelStyle == null || buttonStyle == null || textFieldStyle == null || redTeamLabelStyle == null || blueTeamLabelStyle == null)
                {
                    InitializeStyles();
                }
                // Centres a 720 by 640 window. On a 1920 by 1080 screen, x = 960 - 360 = 600 and y
                // = 540 - 320 = 220.
                Rect rect = new Rect(Screen.width / 2 - 360, Screen.height / 2 - 320, 720f, 640f);
                GUIStyle useWindowStyle = windowStyle ?? GUI.skin.window;
                string title = ((view == View.Lobby) ? ModL10n.T("title_lobby") : ((view != View.SelectMode) ? ModL10n.T("title_room_list") : ModL10n.T("title_select_mode")));
                // 12350 is the window ID given to GUILayout.Window; DrawWindow draws the contents.
                rect = GUILayout.Window(12350, rect, DrawWindow, title, useWindowStyle);
            }
            catch (Exception ex)
            {
                // On any exception the window is hidden and the main menu restored, so a broken
                // frame does not leave the player without a menu.
                if (!hasLoggedError)
                {
                    UnityEngine.Debug.LogError("[Caldalin] ModLobbyUI OnGUI: " + ex.Message);
                    hasLoggedError = true;
                }
                visible = false;
                MainMenuModButtonPatch.ShowMainMenuOptions();
            }
        }

        private void DrawWindow(int id)
        {
            // Each style falls back to the default skin if InitializeStyles has not filled it.
            GUIStyle gUIStyle = labelStyle ?? GUI.skin.label;
            GUIStyle gUIStyle2 = buttonStyle ?? GUI.skin.button;
            GUIStyle gUIStyle3 = textFieldStyle ?? GUI.skin.textField;
            GUILayout.BeginVertical();
            if (view == View.Lobby)
            {
                DrawLobby(gUIStyle, gUIStyle2, gUIStyle3);
            }
            else if (view == View.SelectMode)
            {
                DrawSelectMode(gUIStyle, gUIStyle2);
            }
            else
            {
                DrawList(gUIStyle, gUIStyle2, gUIStyle3);
            }
            GUILayout.EndVertical();
            // Only the top 24 pixels can be dragged; the 10000 width covers any window width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }

        private void DrawList(GUIStyle label, GUIStyle button, GUIStyle field)
        {
            GUILayout.Label(ModL10n.T("photon_list_hint"), label);
            GUILayout.BeginHorizontal();
            // Refresh is disabled while a refresh or room creation is running. The create button
            // below is disabled only during creation.
            GUI.enabled = !isRefreshing && !RoomPasswordSystem.IsCreatingRoom;
            if (GUILayout.Button(isRefreshing ? ModL10n.T("refreshing") : ModL10n.T("refresh"), button, GUILayout.Width(120f)))
            {
                RefreshRooms(force: true);
            }
            GUI.enabled = !RoomPasswordSystem.IsCreatingRoom;
            if (GUILayout.Button(RoomPasswordSystem.IsCreatingRoom ? ModL10n.T("creating") : ModL10n.T("create_room"), button, GUILayout.Width(120f)))
            {
                view = View.SelectMode;
            }
            GUI.enabled = true;
            // While a room is being created this button cancels the creation instead of closing
            // the window.
            if (GUILayout.Button(RoomPasswordSystem.IsCreatingRoom ? ModL10n.T("cancel") : ModL10n.T("close"), button, GUILayout.Width(80f)))
            {
                if (RoomPasswordSystem.IsCreatingRoom)
                {
                    RoomPasswordSystem.CancelCreatingRoom();
                }
                else
                {
                    Hide();
                }
            }
            GUILayout.EndHorizontal();
            if (RoomPasswordSystem.IsCreatingRoom)
            {
                GUILayout.Label(ModL10n.T("creating_wait"), label);
            }
            GUILayout.Space(8f);
            GUILayout.Label(ModL10n.T("join_with_code"), label);
            GUILayout.BeginHorizontal();
            // The text field keeps its value between frames only because the returned string is
            // stored back into the field.
            joinCodeInput = GUILayout.TextField(joinCodeInput, field, GUILayout.Width(420f));
            if (GUILayout.Button(ModL10n.T("join"), button, GUILayout.Width(80f)))
            {
                JoinByCode(joinCodeInput);
            }
            GUILayout.EndHorizontal();
            // Shows the seconds since the last refresh with no decimals, for example 3.6 seconds
            // shows as "4".
            if (lastRefresh != DateTime.MinValue)
            {
                GUILayout.Label(ModL10n.F("last_refresh", (DateTime.Now - lastRefresh).TotalSeconds.ToString("F0")), label);
            }
            GUILayout.Space(6f);
            // Null rooms shows a loading label and an empty list shows a no-rooms label; either
            // one skips the scroll view.
            if (rooms == null)
            {
                GUILayout.Label(ModL10n.T("loading"), label);
                return;
            }
            if (rooms.Count == 0)
            {
                GUILayout.Label(ModL10n.T("no_mod_rooms"), label);
                return;
            }
            GUILayout.Label(ModL10n.F("mod_room_count", rooms.Count), label);
            listScroll = GUILayout.BeginScrollView(listScroll, false, true, GUILayout.Height(380f), GUILayout.MaxHeight(380f));
            // Rows that are not mod rooms are skipped here as well, even though GetRoomsFromBolt
            // and BuildRows already keep only mod rows.
            foreach (RoomRow room in rooms)
            {
                if (!room.IsMod)
                {
                    continue;
                }
                GUILayout.BeginVertical("box");
                string statusText = (room.Started ? ModL10n.T("scene_started") : ModL10n.T("scene_not_started"));
                string lockText = (room.Locked ? ModL10n.T("locked") : ModL10n.T("unlocked"));
                GUILayout.Label(ModL10n.F("room_fmt", ShortId(room.Id)), label);
                if (!string.IsNullOrEmpty(room.Host))
                {
                    GUILayout.Label(ModL10n.F("host_fmt", room.Host), label);
                }
                GUILayout.Label(ModL10n.F("mode_fmt", room.ModeName), label);
                GUILayout.Label(ModL10n.F("players_fmt", room.Current, room.Max, statusText, lockText), label);
                GUILayout.BeginHorizontal();
                // A locked room's button is drawn disabled, and GUI.enabled is reset after the
                // button so later controls stay usable.
                if (room.Locked)
                {
                    GUI.enabled = false;
                }
                if (GUILayout.Button(room.Locked ? ModL10n.T("locked") : ModL10n.T("join"), button, GUILayout.Width(100f)))
                {
                    if (room.Locked)
                    {
                        RoomPasswordSystem.ShowRoomLockedPopup();
                    }
                    else
                    {
                        // Joins with the password stored on the row, then switches to the lobby
                        // view at once. DrawLobby shows a waiting label until a session exists.
                        RoomPasswordSystem.JoinListedRoom(room.Id, room.Password);
                        ShowLobby();
                    }
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                GUILayout.Space(4f);
            }
            GUILayout.EndScrollView();
        }

        private void DrawSelectMode(GUIStyle label, GUIStyle button)
        {
            // While a room is being created only a cancel button is shown, and cancelling returns
            // to the list.
            if (RoomPasswordSystem.IsCreatingRoom)
            {
                GUILayout.Label(ModL10n.T("creating_wait"), label);
                if (GUILayout.Button(ModL10n.T("cancel"), button, GUILayout.Width(120f)))
                {
                    RoomPasswordSystem.CancelCreatingRoom();
                    view = View.List;
                }
                return;
            }
            GUILayout.Label(ModL10n.T("select_room_mode"), label);
            GUILayout.Space(8f);
            GUILayout.BeginVertical("box");
            GUILayout.Label(ModL10n.T("mode_sandbox"), label);
            GUILayout.Label(ModL10n.T("mode_sandbox_desc"), label);
            if (GUILayout.Button(ModL10n.T("select_sandbox"), button, GUILayout.Height(36f)))
            {
                // Each mode button sets GameRoomModeState's mode before calling CreateLobbyRoom.
                // The four blocks differ only in mode and text keys.
                GameRoomModeState.Select(GameRoomMode.Sandbox);
                RoomPasswordSystem.CreateLobbyRoom();
            }
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            GUILayout.BeginVertical("box");
            GUILayout.Label(ModL10n.T("mode_classic"), label);
            GUILayout.Label(ModL10n.T("mode_classic_desc"), label);
            if (GUILayout.Button(ModL10n.T("select_classic"), button, GUILayout.Height(36f)))
            {
                GameRoomModeState.Select(GameRoomMode.Classic);
                RoomPasswordSystem.CreateLobbyRoom();
            }
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            GUILayout.BeginVertical("box");
            GUILayout.Label(ModL10n.T("mode_plunder"), label);
            GUILayout.Label(ModL10n.T("mode_plunder_desc"), label);
            if (GUILayout.Button(ModL10n.T("select_plunder"), button, GUILayout.Height(36f)))
            {
                GameRoomModeState.Select(GameRoomMode.Plunder);
                RoomPasswordSystem.CreateLobbyRoom();
            }
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            GUILayout.BeginVertical("box");
            GUILayout.Label(ModL10n.T("mode_campaign"), label);
            GUILayout.Label(ModL10n.T("mode_campaign_desc"), label);
            if (GUILayout.Button(ModL10n.T("select_campaign"), button, GUILayout.Height(36f)))
            {
                GameRoomModeState.Select(GameRoomMode.Campaign);
                RoomPasswordSystem.CreateLobbyRoom();
            }
            GUILayout.EndVertical();
            GUILayout.Space(12f);
            if (GUILayout.Button(ModL10n.T("back"), button, GUILayout.Width(120f)))
            {
                view = View.List;
            }
        }

        private void DrawLobby(GUIStyle label, GUIStyle button, GUIStyle field)
        {
            // Shown while Bolt is not running or no session exists yet, for example right after a
            // join or create click.
            if (!BoltNetwork.IsRunning || BoltMatchmaking.CurrentSession == null)
            {
                GUILayout.Label(ModL10n.T("creating_or_joining"), label);
                if (GUILayout.Button(ModL10n.T("back_to_list"), button, GUILayout.Width(120f)))
                {
                    view = View.List;
                }
                return;
            }
            UdpKit.UdpSession currentSession = BoltMatchmaking.CurrentSession;
            // The session id string also serves as the cache key inside GetJoinCode.
            string text = ((currentSession != null) ? currentSession.Id.ToString() : "");
            GUILayout.Label(BoltNetwork.IsServer ? ModL10n.T("you_are_host") : ModL10n.T("you_are_client"), label);
            GUILayout.Label(ModL10n.F("mode_fmt", GameRoomModeState.DisplayName), label);
            GUILayout.Label(ModL10n.F("room_id_fmt", ShortId(text)), label);
            GUILayout.Label(RoomPasswordSystem.IsCurrentRoomStarted() ? ModL10n.T("status_started") : ModL10n.T("status_waiting"), label);
            string joinCode = GetJoinCode();
            // The join code row is hidden when no code could be produced, for example when there
            // is no network service or an error occurs.
            if (!string.IsNullOrEmpty(joinCode))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("JoinCode: " + joinCode, label);
                if (GUILayout.Button(ModL10n.T("copy"), button, GUILayout.Width(80f)))
                {
                    // Copies the code to the operating system clipboard.
                    GUIUtility.systemCopyBuffer = joinCode;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(8f);
            DrawTeamCountToggle(label, button);
            GUILayout.Label(ModL10n.T("players_in_room"), label);
            lobbyScroll = GUILayout.BeginScrollView(lobbyScroll, GUILayout.Height(280f));
            DrawPlayers(label);
            GUILayout.EndScrollView();
            GUILayout.Space(8f);
            // Only the server gets a start button. A campaign lobby opens the campaign picker and
            // other modes open map selection.
            if (BoltNetwork.IsServer)
            {
                bool campaignLobby = GameRoomModeState.Current == GameRoomMode.Campaign;
                if (GUILayout.Button(campaignLobby ? ModL10n.T("open_select_campaign") : ModL10n.T("open_select_scene"), button, GUILayout.Height(36f)))
                {
                    if (campaignLobby)
                    {
                        CampaignModeSystem.ShowCampaignPicker(delegate(TABSCampaignAsset asset)
                        {
                            // Each start callback marks the wait for a map load and hides the
                            // window without restoring the main menu.
                            waitingForMapLoad = true;
                            CampaignModeSystem.HostStartCampaign(asset);
                            Hide(restoreMainMenu: false);
                        }, null);
                    }
                    else
                    {
                        MapSelectionUIManager.ShowMapSelection(delegate(MapAsset.MapType mapType, int mapIndex, string mapName)
                        {
                            waitingForMapLoad = true;
                            RoomPasswordSystem.StartGameWithMap(mapType, mapIndex);
                            Hide(restoreMainMenu: false);
                        }, null);
                    }
                }
            }
            else
            {
                GUILayout.Label(ModL10n.T("wait_host_open"), label);
            }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(ModL10n.T("leave_room"), button, GUILayout.Width(120f)))
            {
                LeaveRoom();
            }
            if (GUILayout.Button(ModL10n.T("close_window"), button, GUILayout.Width(120f)))
            {
                Hide();
            }
            GUILayout.EndHorizontal();
        }

        private void DrawPlayers(GUIStyle label)
        {
            // The server passes 0 as its own id. FormatLobbyPlayerLine treats id 0 as the host and
            // only tags a self suffix on clients.
            uint myId = !BoltNetwork.IsServer ? PossessionSync.GetMyServerConnectionId() : 0u;
            bool isCampaign = GameRoomModeState.Current == GameRoomMode.Campaign;
            // A campaign uses a one-element array holding the default Team value, so every player
            // lands in a single column.
            Landfall.TABS.Team[] activeTeams = (isCampaign ? new Landfall.TABS.Team[1] : TeamConfig.ActiveTeams);
            Dictionary<Landfall.TABS.Team, List<uint>> teamPlayers = new Dictionary<Landfall.TABS.Team, List<uint>>();
            Landfall.TABS.Team[] array = activeTeams;
            foreach (Landfall.TABS.Team key in array)
            {
                teamPlayers[key] = new List<uint>();
            }
            foreach (uint knownPlayerConnectionId in PossessionSync.GetKnownPlayerConnectionIds())
            {
                Landfall.TABS.Team playerTeam = PlayerTeamMapping.GetPlayerTeam(knownPlayerConnectionId);
                // A player whose mapped team is not active goes into the first active team, so
                // every known player is listed.
                if (!teamPlayers.ContainsKey(playerTeam))
                {
                    playerTeam = activeTeams[0];
                }
                teamPlayers[playerTeam].Add(knownPlayerConnectionId);
            }
            // Team changes are allowed only on the server and never in campaign mode.
            bool canEdit = BoltNetwork.IsServer && !isCampaign;
            // Columns are laid out two per row: four teams give rows (0,1) and (2,3), three teams
            // give (0,1) and (2).
            for (int j = 0; j < activeTeams.Length; j += 2)
            {
                GUILayout.BeginHorizontal();
                for (int k = j; k < Math.Min(j + 2, activeTeams.Length); k++)
                {
                    DrawTeamColumn(activeTeams[k], teamPlayers[activeTeams[k]], label, myId, canEdit);
                }
                GUILayout.EndHorizontal();
            }
        }

        private void DrawTeamColumn(Landfall.TABS.Team team, List<uint> ids, GUIStyle label, uint myId, bool canEdit)
        {
            GUIStyle style = TeamHeaderStyle(team, label);
            GUILayout.BeginVertical("box", GUILayout.MinWidth(320f), GUILayout.ExpandWidth(true));
            GUILayout.Label($"{TeamConfig.ColumnTitle(team)} ({ids.Count})", style);
            if (ids.Count == 0)
            {
                GUILayout.Label(ModL10n.T("empty"), label);
            }
            for (int i = 0; i < ids.Count; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FormatLobbyPlayerLine(ids[i], myId), label);
                if (canEdit)
                {
                    GUILayout.FlexibleSpace();
                    Landfall.TABS.Team[] activeTeams = TeamConfig.ActiveTeams;
                    // For each player there is one small button per other active team, labelled
                    // with the first letter of that team's name. Clicking one asks the host to
                    // move the player to that team.
                    foreach (Landfall.TABS.Team team2 in activeTeams)
                    {
                        if (team2 != team)
                        {
                            // GUI.color is saved and restored around each button, so the team tint
                            // does not spread to later controls.
                            Color color = GUI.color;
                            GUI.color = TeamConfig.ColorOf(team2);
                            string text = TeamConfig.Name(team2).Substring(0, 1);
                            if (GUILayout.Button(text, buttonStyle ?? GUI.skin.button, GUILayout.Width(28f)))
                            {
                                TeamConfig.HostAssign(ids[i], team2);
                            }
                            GUI.color = color;
                        }
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        private GUIStyle TeamHeaderStyle(Landfall.TABS.Team team, GUIStyle fallback)
        {
            // The style is built once per team from the fallback passed on the first call. Later
            // calls return the cached style even if a different fallback is given.
            if (!teamHeaderStyles.TryGetValue(team, out var value))
            {
                value = new GUIStyle(fallback)
                {
                    fontSize = 14,
                    fontStyle = FontStyle.Bold
                };
                value.normal.textColor = TeamConfig.ColorOf(team);
                teamHeaderStyles[team] = value;
            }
            return value;
        }

        private void DrawTeamCountToggle(GUIStyle label, GUIStyle button)
        {
            // The toggle row appears only when the mode allows four teams. Only the server may
            // switch between 2 and 4, and only when four teams can be used.
            if (TeamConfig.ModeAllowsFour)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(ModL10n.F("team_count_fmt", TeamConfig.IsFour ? 4 : 2), label, GUILayout.Width(120f));
                if (BoltNetwork.IsServer)
                {
                    if (!TeamConfig.CanUseFour)
                    {
                        GUILayout.Label(ModL10n.T("teams_four_missing"), label);
                    }
                    else if (GUILayout.Button(TeamConfig.IsFour ? ModL10n.T("teams_use_two") : ModL10n.T("teams_use_four"), button, GUILayout.Width(160f)))
                    {
                        TeamConfig.HostSetCount(TeamConfig.IsFour ? 2 : 4);
                    }
                }
                GUILayout.EndHorizontal();
            }
        }

        private static string FormatLobbyPlayerLine(uint id, uint myId)
        {
            string text = PossessionSync.GetPlayerNameFromEvent(id);
            // Id 0 is the host: its name falls back to a host label and it always gets the host
            // suffix.
            if (id == 0)
            {
                if (string.IsNullOrEmpty(text))
                {
                    text = ModL10n.T("host");
                }
                return ModL10n.F("player_id_fmt", id, text, ModL10n.T("host_suffix"));
            }
            if (string.IsNullOrEmpty(text))
            {
                text = ModL10n.T("player");
            }
            // The self suffix is added only on a client, for its own non-zero id; the server never
            // tags itself this way.
            string arg = ((!BoltNetwork.IsServer && myId != 0 && id == myId) ? ModL10n.T("self_suffix") : "");
            return ModL10n.F("player_id_fmt", id, text, arg);
        }

        private string GetJoinCode()
        {
            try
            {
                // The cache is keyed on the session id string, which is null when there is no
                // session.
                string arg = BoltMatchmaking.CurrentSession?.Id.ToString();
                // A cached code is reused only if one exists and the session is unchanged. A null
                // cached code forces a new generation.
                if (cachedJoinCode != null && cachedSessionId == arg)
                {
                    return cachedJoinCode;
                }
                INetworkService networkService = GetNetworkService();
                if (networkService == null)
                {
                    return null;
                }
                // The code and its session key are stored together so the next frame can reuse
                // them.
                cachedJoinCode = RoomPasswordSystem.GenerateJoinCode(networkService, false);
                cachedSessionId = arg;
                return cachedJoinCode;
            }
            catch
            {
                return null;
            }
        }

        private void JoinByCode(string input)
        {
            // Empty input is ignored. Other input is trimmed once for the pending password and
            // again for the join call.
            if (string.IsNullOrEmpty(input))
            {
                return;
            }
            INetworkService networkService = GetNetworkService();
            // Without a network service nothing happens and the view stays on the list.
            if (networkService != null)
            {
                // The pending join password is set before the join starts.
                RoomPasswordJoinPatches.SetPendingJoinPassword(input.Trim());
                RoomPasswordSystem.JoinRoomByPassword(input.Trim(), networkService);
                ShowLobby();
            }
        }

        private void LeaveRoom()
        {
            // A pending room creation is cancelled before the session shuts down. Shutdown errors
            // are swallowed so leaving always returns to the list.
            RoomPasswordSystem.CancelCreatingRoom();
            try
            {
                GetNetworkService()?.ShutdownAsync(null);
            }
            catch
            {
            }
            // The cached join code is cleared so the next room generates a fresh one.
            cachedJoinCode = null;
            cachedSessionId = null;
            view = View.List;
            // A forced refresh follows leaving, so the list updates at once.
            RefreshRooms(force: true);
        }

        private void RefreshRooms(bool force, bool allowStartClient = true)
        {
            // Skipped when a refresh is already running and not forced, while a room is being
            // created, or while this instance hosts a running server.
            if ((isRefreshing && !force) || RoomPasswordSystem.IsCreatingRoom || (BoltNetwork.IsServer && BoltNetwork.IsRunning))
            {
                return;
            }
            isRefreshing = true;
            try
            {
                List<RoomRow> roomsFromBolt = GetRoomsFromBolt();
                if (roomsFromBolt != null)
                {
                    rooms = roomsFromBolt;
                }
                // Stops with Bolt's list when it has mod rooms, when Bolt is already running, or
                // when the caller forbids starting a query. Only otherwise is the network service
                // asked for sessions.
                if ((roomsFromBolt != null && roomsFromBolt.Count > 0) || BoltNetwork.IsRunning || !allowStartClient)
                {
                    lastRefresh = DateTime.Now;
                    isRefreshing = false;
                    return;
                }
                INetworkService networkService = GetNetworkService();
                if (networkService == null)
                {
                    isRefreshing = false;
                    return;
                }
                // The callback clears isRefreshing and stamps lastRefresh whether or not the query
                // failed. On failure the previous rooms stay in place.
                networkService.GetSessionsAsync(delegate(NetworkSession[] sessions, NetworkException exception)
                {
                    isRefreshing = false;
                    lastRefresh = DateTime.Now;
                    if (exception != null)
                    {
                        UnityEngine.Debug.LogError($"[Caldalin] 房间列表失败: {exception.ErrorCode}");
                    }
                    else
                    {
                        rooms = BuildRows(sessions);
                    }
                });
            }
            catch (Exception ex)
            {
                isRefreshing = false;
                UnityEngine.Debug.LogError("[Caldalin] RefreshRooms: " + ex.Message);
            }
        }

        /// <summary>
        /// Reflection handles cached across calls and instances; they are filled on first use.
        /// </summary>
        private static FieldInfo sessionListField;

        private static PropertyInfo photonPropertiesProp;

        private static PropertyInfo sessionEntryValueProp;

        /// <summary>
        /// Returns null when Bolt's session list cannot be read, and a list, possibly empty, of mod
        /// rooms when it can. Callers treat null as "keep what we have".
        /// </summary>
        private List<RoomRow> GetRoomsFromBolt()
        {
            try
            {
                if (sessionListField == null)
                {
                    // Reads BoltNetwork's non-public static field "_sessionList" by reflection.
                    sessionListField = typeof(BoltNetwork).GetField("_sessionList", BindingFlags.Static | BindingFlags.NonPublic);
                }
                object obj = sessionListField?.GetValue(null);
                if (obj == null)
                {
                    return null;
                }
                // The stored object is enumerated directly if it can be; otherwise its "Values"
                // property is enumerated instead.
                IEnumerable enumerable = obj as IEnumerable;
                if (enumerable == null)
                {
                    enumerable = obj.GetType().GetProperty("Values")?.GetValue(obj) as IEnumerable;
                }
                if (enumerable == null)
                {
                    return null;
                }
                List<RoomRow> list = new List<RoomRow>();
                foreach (object item in enumerable)
                {
                    UdpKit.UdpSession udp = item as UdpKit.UdpSession;
                    // An entry that is not a session itself is read through its "Value" property,
                    // as with key/value pair entries. The PropertyInfo is fetched again whenever
                    // the entry type changes.
                    if (udp == null && item != null)
                    {
                        Type type = item.GetType();
                        if (sessionEntryValueProp == null || sessionEntryValueProp.DeclaringType != type)
                        {
                            sessionEntryValueProp = type.GetProperty("Value");
                        }
                        udp = sessionEntryValueProp?.GetValue(item) as UdpKit.UdpSession;
                    }
                    // Only sessions whose runtime type is named "PhotonSession" are turned into
                    // rows, and only mod rows are kept.
                    if (udp != null && udp.GetType().Name == "PhotonSession")
                    {
                        RoomRow item2 = FromPhotonSession(udp);
                        if (item2.IsMod)
                        {
                            list.Add(item2);
                        }
                    }
                }
                return list;
            }
            catch
            {
                return null;
            }
        }

        private List<RoomRow> BuildRows(NetworkSession[] sessions)
        {
            List<RoomRow> list = new List<RoomRow>();
            // A null session array gives an empty list, which replaces the current rooms in
            // RefreshRooms' callback.
            if (sessions == null)
            {
                return list;
            }
            List<RoomRow> source = GetRoomsFromBolt() ?? new List<RoomRow>();
            NetworkSession[] array = sessions;
            foreach (NetworkSession session in array)
            {
                if (session != null)
                {
                    // FirstOrDefault on the struct returns a default row with a null Id when
                    // nothing matches. The Id check below filters those out.
                    RoomRow roomRow = source.FirstOrDefault((RoomRow r) => r.Id == session.Id);
                    if (!string.IsNullOrEmpty(roomRow.Id) && roomRow.IsMod)
                    {
                        list.Add(roomRow);
                    }
                }
            }
            // When no queried session matches a Bolt row but Bolt has mod rows, the whole Bolt
            // list is returned instead.
            if (list.Count == 0 && source.Count > 0)
            {
                return source;
            }
            return list;
        }

        private RoomRow FromPhotonSession(UdpKit.UdpSession udp)
        {
            int currentPlayers = udp.ConnectionsCurrent;
            // Example: ConnectionsMax of 0 gives Max 16; ConnectionsMax of 8 gives 8.
            int maxPlayers = ((udp.ConnectionsMax > 0) ? udp.ConnectionsMax : 16);
            object properties = GetPhotonProperties(udp);
            string password = ReadDictString(properties, "MP16_Password");
            string startedValue = ReadDictString(properties, "MP16_Started");
            string modValue = ReadDictString(properties, "MP16_Mod");
            string lockedValue = ReadDictString(properties, "MP16_Locked");
            string modeValue = ReadDictString(properties, "MP16_Mode");
            // A room counts as a mod room if its mod flag is exactly "1" or it has any non-empty
            // password.
            bool isModRoom = modValue == "1" || !string.IsNullOrEmpty(password);
            // Started and locked accept "1" or "True" in any letter case; a missing property reads
            // as false.
            bool started = startedValue == "1" || string.Equals(startedValue, "True", StringComparison.OrdinalIgnoreCase);
            bool locked = lockedValue == "1" || string.Equals(lockedValue, "True", StringComparison.OrdinalIgnoreCase);
            string hostName = ReadDictString(properties, MultiplayerSessionMetadata.HostPlayerDisplayNameKey) ?? "";
            // The mode property is parsed and turned into a display name by GameRoomModeState.
            string displayName = GameRoomModeState.GetDisplayName(GameRoomModeState.ParseMode(modeValue));
            return new RoomRow
            {
                Id = udp.HostName,
                Host = hostName,
                Current = currentPlayers,
                Max = maxPlayers,
                Started = started,
                Locked = locked,
                IsMod = isModRoom,
                Password = (password ?? ""),
                ModeName = displayName
            };
        }

        private static object GetPhotonProperties(UdpKit.UdpSession udp)
        {
            if (udp == null)
            {
                return null;
            }
            // The PropertyInfo is taken from the first session's runtime type and reused for later
            // sessions.
            if (photonPropertiesProp == null)
            {
                photonPropertiesProp = ((object)udp).GetType().GetProperty("Properties");
            }
            try
            {
                return photonPropertiesProp?.GetValue(udp);
            }
            catch
            {
                return null;
            }
        }

        private static string ReadDictString(object properties, string key)
        {
            if (properties == null || string.IsNullOrEmpty(key))
            {
                return null;
            }
            // Only IDictionary properties are read. A missing key, a null value or any other type
            // gives null.
            if (properties is System.Collections.IDictionary dictionary)
            {
                if (!dictionary.Contains(key))
                {
                    return null;
                }
                return dictionary[key]?.ToString();
            }
            return null;
        }

        private static string ShortId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return "";
            }
            // Ids up to 18 characters are shown whole. Longer ones are cut, so a 24-character id
            // shows its first 18 characters plus "...".
            if (id.Length <= 18)
            {
                return id;
            }
            return id.Substring(0, 18) + "...";
        }

        private static INetworkService GetNetworkService()
        {
            try
            {
                // Any lookup failure gives null, so callers treat a missing service like an
                // unavailable one.
                return ServiceLocator.GetService<INetworkService>();
            }
            catch
            {
                return null;
            }
        }

        private void InitializeStyles()
        {
            // Each style copies the matching default skin style and changes only its font size,
            // word wrap or colour.
            windowStyle = new GUIStyle(GUI.skin.window)
            {
                fontSize = 14
            };
            labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                wordWrap = true
            };
            buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13
            };
            textFieldStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 13
            };
            redTeamLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold
            };
            redTeamLabelStyle.normal.textColor = new Color(1f, 0.28f, 0.28f);
            blueTeamLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold
            };
            blueTeamLabelStyle.normal.textColor = new Color(0.32f, 0.58f, 1f);
        }
    }
}
