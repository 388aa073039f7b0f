/*
 * Renders an IMGUI window with three views (a room list, a mode picker for creating a room, and an
 * in-room lobby) and switches between them through the visible and view fields. The list shows
 * only mod rooms, read from Bolt's cached session list and filtered by their Photon room
 * properties. The network service is asked for sessions asynchronously only when that cache is
 * empty and Bolt is not running. Opening the list applies the cached snapshot at once and defers
 * any network query to a coroutine that waits one frame plus 0.2 real seconds. While the window is
 * visible, Update polls every frame: in the lobby it starts the client map load once the room is
 * flagged started, and in the list it re-reads the cache every 3 seconds. Creating and joining
 * rooms, join codes and team assignment are handed to RoomPasswordSystem, TeamConfig and related
 * static helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using HarmonyLib;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using TFBGames;
using UdpKit;
using UdpKit.Platform.Photon;

namespace Caldalin
{
    /// <summary>
    /// 第16届 模组域：房间列表 + 房间大厅。
    /// 列表优先读 Bolt.SessionList 缓存，缓存为空且 Bolt 未运行时才回退到 GetSessionsAsync。
    /// </summary>
    internal class ModLobbyUI : MonoBehaviour
    {
        /// <summary>
        /// Selects which panel DrawWindow draws and which localized title OnGUI gives the window.
        /// </summary>
        private enum View { List, Lobby, SelectMode }

        /// <summary>
        /// One listed room, built by FromPhotonSession from a Photon session's custom properties;
        /// Id is the session host name, and it is the key BuildRows matches on and JoinListedRoom
        /// receives.
        /// </summary>
        private struct RoomRow
        {
            public string Id;
            public string Host;
            public int Current;
            public int Max;
            public bool Started;
            public bool Locked;
            public bool IsMod;
            /// <summary>
            /// Raw value of the password property, or "" when it is absent; passed unchanged to
            /// JoinListedRoom when the row's join button is clicked.
            /// </summary>
            public string Password;
            public string ModeName;
        }

        /// <summary>
        /// Gates both Update and OnGUI; while false the component does no per-frame work at all.
        /// </summary>
        private bool visible;
        private View view = View.List;
        private string joinCodeInput = string.Empty;
        private Vector2 listScroll;
        private Vector2 lobbyScroll;
        private GUIStyle windowStyle, labelStyle, buttonStyle, textFieldStyle;
        private GUIStyle redTeamLabelStyle, blueTeamLabelStyle;
        /// <summary>
        /// Makes OnGUI log only its first exception for the component's lifetime, so an error that
        /// repeats every frame is not logged every frame.
        /// </summary>
        private bool hasLoggedError;
        /// <summary>
        /// True while a list refresh is pending. It disables the refresh button, suppresses the
        /// timed refresh in Update and makes non-forced RefreshRooms calls return early.
        /// </summary>
        private bool isRefreshing;
        private List<RoomRow> rooms = new List<RoomRow>();
        /// <summary>
        /// MinValue means no refresh has happened yet; this hides the "last refresh" label and
        /// makes the first timed refresh due immediately.
        /// </summary>
        private DateTime lastRefresh = DateTime.MinValue;
        /// <summary>
        /// Unscaled time of the last started-room load attempt, used to space attempts at least 0.5
        /// s apart.
        /// </summary>
        private float lastStartedCheck;
        /// <summary>
        /// Set when the host or client starts a map or campaign load, and reset by ShowLobby.
        /// </summary>
        private bool waitingForMapLoad;
        /// <summary>
        /// Together with cachedSessionId this memoises GetJoinCode per session id, so the code is
        /// not regenerated on every OnGUI pass; LeaveRoom clears both.
        /// </summary>
        private string cachedJoinCode;
        private string cachedSessionId;
        /// <summary>
        /// Handle of the pending deferred refresh; ShowList stops an earlier one, so at most one is
        /// waiting.
        /// </summary>
        private Coroutine refreshRoutine;
        /// <summary>
        /// Team header styles built lazily by TeamHeaderStyle and reused, so a new GUIStyle is not
        /// allocated for every column on every GUI pass.
        /// </summary>
        private readonly Dictionary<Team, GUIStyle> teamHeaderStyles = new Dictionary<Team, GUIStyle>();

        public void ShowList()
        {
            // The list is made visible and the main menu hidden before any room data is touched,
            // so the panel appears in the same frame as the click.
            visible = true;
            view = View.List;
            MainMenuModButtonPatch.HideMainMenuOptions();   // 面板一打开立即藏掉骨架
            // 禁止在点击当帧做网络刷新/JoinSession；否则可能卡死或封 Bolt。
            ApplyLocalRoomSnapshot();
            // Restarting the coroutine means repeated clicks push the deferred query back instead
            // of stacking several.
            if (refreshRoutine != null)
                StopCoroutine(refreshRoutine);
            refreshRoutine = StartCoroutine(CoRefreshRoomsDeferred());
        }

        /// <summary>
        /// Replaces rooms with the mod rooms in Bolt's cache. GetRoomsFromBolt always returns a
        /// list, so an empty cache empties the list rather than keeping old rows.
        /// </summary>
        private void ApplyLocalRoomSnapshot()
        {
            var cached = GetRoomsFromBolt();
            if (cached != null)
                rooms = cached;
            // 未建房且缓存空：显示「扫描中」，不先入为主用回调结果
            isRefreshing = !BoltNetwork.IsRunning && (rooms == null || rooms.Count == 0);
            // Outside the scanning state the snapshot counts as a refresh, which resets the
            // 3-second timer in Update.
            if (!isRefreshing)
                lastRefresh = DateTime.Now;
        }

        private System.Collections.IEnumerator CoRefreshRoomsDeferred()
        {
            // The first yield skips the frame of the click; the following wait uses real time, so
            // it still elapses when Time.timeScale is 0.
            yield return null;
            yield return new WaitForSecondsRealtime(0.2f);
            refreshRoutine = null;
            // The user may have closed the window or switched views during the wait; in that case
            // nothing is fetched.
            if (!visible || view != View.List) yield break;
            // With Bolt running only the cache is read; otherwise RefreshRooms may start a session
            // query through the network service.
            if (BoltNetwork.IsRunning) ApplyLocalRoomSnapshot();
            else RefreshRooms(true, allowStartClient: true);
        }

        public void ShowLobby()
        {
            visible = true;
            view = View.Lobby;
            // Entering the lobby clears any earlier load flag, so a fresh room starts out not
            // waiting.
            waitingForMapLoad = false;
            MainMenuModButtonPatch.HideMainMenuOptions();
        }

        /// <param name="restoreMainMenu">
        /// 为 true 时取消建房并恢复主菜单骨架；
        /// 建房/进房路径传 false，只清掉隐藏标记、骨架保持隐藏。
        /// </param>
        public void Hide(bool restoreMainMenu = true)
        {
            // With the default true, a room still being created is cancelled and the menu
            // restored; passing false leaves the menu hidden for a following scene load.
            visible = false;
            if (restoreMainMenu)
            {
                RoomPasswordSystem.CancelCreatingRoom();
                MainMenuModButtonPatch.ShowMainMenuOptions();
            }
            else
                MainMenuModButtonPatch.ClearHiddenFlag();
        }

        private void Update()
        {
            if (!visible) return;
            // Fires for a client sitting in the lobby whose room is flagged started but whose
            // start map has not loaded and who is not on the main menu; the 0.5 s check spaces
            // repeated load attempts apart.
            if (view == View.Lobby && BoltNetwork.IsClient && BoltNetwork.IsRunning
                && !IsOnMainMenu() && !RoomPasswordSystem.HasClientLoadedStartMap
                && RoomPasswordSystem.IsCurrentRoomStarted()
                && Time.unscaledTime - lastStartedCheck > 0.5f)
            {
                lastStartedCheck = Time.unscaledTime;
                waitingForMapLoad = true;
                GameModeSwitchPatches.TryLoadMapForClientFromCurrentSession();
                // The main menu stays hidden because the map load is already under way.
                Hide(false);
            }
            // 列表视图每 3 秒自动刷新（只读本地缓存）
            if (view == View.List && !isRefreshing && !RoomPasswordSystem.IsCreatingRoom &&
                (DateTime.Now - lastRefresh).TotalSeconds >= 3)
            {
                // A non-forced refresh with allowStartClient false only re-reads the cache and
                // never starts a network query. For example, with lastRefresh stamped at 10 s,
                // this runs on the first frame at or after 13 s.
                RefreshRooms(false, false);
            }
        }

        /// <summary>
        /// Any failure in the service lookup counts as not being on the main menu.
        /// </summary>
        private static bool IsOnMainMenu()
        {
            try
            {
                var svc = ServiceLocator.GetService<GameModeService>();
                return svc?.CurrentGameMode is MainMenuGameMode;
            }
            catch
            {
                return false;
            }
        }

        private void OnGUI()
        {
            if (!visible) return;
            try
            {
                // Styles are built lazily here because GUI.skin can only be read from inside
                // OnGUI.
                if (windowStyle == null || labelStyle == null || buttonStyle == null || textFieldStyle == null ||
                    redTeamLabelStyle == null || blueTeamLabelStyle == null)
                    InitializeStyles();

                // A fixed 720x640 window centred on screen; on a 1920x1080 screen its top-left
                // corner is at (600, 220).
                var rect = new Rect(Screen.width / 2 - 360, Screen.height / 2 - 320, 720, 640);
                var style = windowStyle ?? GUI.skin.window;
                string title = view == View.Lobby ? ModL10n.T("title_lobby") : (view == View.SelectMode ? ModL10n.T("title_select_mode") : ModL10n.T("title_room_list"));
                // 12350 is the window id, which must not collide with other GUILayout windows
                // drawn in the same frame.
                rect = GUILayout.Window(12350, rect, DrawWindow, title, style);
            }
            catch (Exception e)
            {
                // On any drawing error the panel closes and the main menu is restored, so the user
                // is not left with a hidden menu and no window.
                if (!hasLoggedError)
                {
                    Debug.LogError("[Caldalin] ModLobbyUI OnGUI: " + e.Message);
                    hasLoggedError = true;
                }
                visible = false;
                MainMenuModButtonPatch.ShowMainMenuOptions();
            }
        }

        private void DrawWindow(int id)
        {
            // Each style falls back to the default skin when it has not been built.
            GUIStyle lb = labelStyle ?? GUI.skin.label;
            GUIStyle bt = buttonStyle ?? GUI.skin.button;
            GUIStyle tf = textFieldStyle ?? GUI.skin.textField;
            GUILayout.BeginVertical();
            if (view == View.Lobby)
                DrawLobby(lb, bt, tf);
            else if (view == View.SelectMode)
                DrawSelectMode(lb, bt);
            else
                DrawList(lb, bt, tf);
            GUILayout.EndVertical();
            // Only the top 24 pixels of the window act as the drag handle.
            GUI.DragWindow(new Rect(0, 0, 10000, 24));
        }

        private void DrawList(GUIStyle label, GUIStyle button, GUIStyle field)
        {
            GUILayout.Label(ModL10n.T("photon_list_hint"), label);

            GUILayout.BeginHorizontal();
            // Refresh and create are disabled during a refresh or room creation; GUI.enabled is
            // reset to true before the close button so that "cancel" stays clickable.
            GUI.enabled = !isRefreshing && !RoomPasswordSystem.IsCreatingRoom;
            if (GUILayout.Button(isRefreshing ? ModL10n.T("refreshing") : ModL10n.T("refresh"), button, GUILayout.Width(120)))
                RefreshRooms(true);
            GUI.enabled = !RoomPasswordSystem.IsCreatingRoom;
            if (GUILayout.Button(RoomPasswordSystem.IsCreatingRoom ? ModL10n.T("creating") : ModL10n.T("create_room"), button, GUILayout.Width(120)))
                view = View.SelectMode;
            GUI.enabled = true;
            if (GUILayout.Button(RoomPasswordSystem.IsCreatingRoom ? ModL10n.T("cancel") : ModL10n.T("close"), button, GUILayout.Width(80)))
            {
                if (RoomPasswordSystem.IsCreatingRoom)
                    RoomPasswordSystem.CancelCreatingRoom();
                else
                    Hide();
            }
            GUILayout.EndHorizontal();
            if (RoomPasswordSystem.IsCreatingRoom)
                GUILayout.Label(ModL10n.T("creating_wait"), label);

            GUILayout.Space(8);
            GUILayout.Label(ModL10n.T("join_with_code"), label);
            GUILayout.BeginHorizontal();
            // The text field holds the code between frames; JoinByCode trims it.
            joinCodeInput = GUILayout.TextField(joinCodeInput, field, GUILayout.Width(420));
            if (GUILayout.Button(ModL10n.T("join"), button, GUILayout.Width(80)))
                JoinByCode(joinCodeInput);
            GUILayout.EndHorizontal();

            // Whole seconds since the last refresh, formatted with no decimals.
            if (lastRefresh != DateTime.MinValue)
                GUILayout.Label(ModL10n.F("last_refresh", (DateTime.Now - lastRefresh).TotalSeconds.ToString("F0")), label);

            GUILayout.Space(6);

            // A null list shows a loading label and an empty list shows "no mod rooms"; either way
            // the scroll view is not opened.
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
            listScroll = GUILayout.BeginScrollView(listScroll, false, true, GUILayout.Height(380), GUILayout.MaxHeight(380));
            foreach (var r in rooms)
            {
                if (!r.IsMod) continue;
                GUILayout.BeginVertical("box");
                string state = r.Started ? ModL10n.T("scene_started") : ModL10n.T("scene_not_started");
                string locked = r.Locked ? ModL10n.T("locked") : ModL10n.T("unlocked");
                GUILayout.Label(ModL10n.F("room_fmt", ShortId(r.Id)), label);
                if (!string.IsNullOrEmpty(r.Host))
                    GUILayout.Label(ModL10n.F("host_fmt", r.Host), label);
                GUILayout.Label(ModL10n.F("mode_fmt", r.ModeName), label);
                GUILayout.Label(ModL10n.F("players_fmt", r.Current, r.Max, state, locked), label);
                GUILayout.BeginHorizontal();
                // Locked rooms get a disabled button; GUI.enabled is set back to true after each
                // row so later rows are not greyed out.
                if (r.Locked) GUI.enabled = false;
                if (GUILayout.Button(r.Locked ? ModL10n.T("locked") : ModL10n.T("join"), button, GUILayout.Width(100)))
                {
                    if (r.Locked) RoomPasswordSystem.ShowRoomLockedPopup();
                    else
                    {
                        // The join goes out with the row's id and password, then the lobby view
                        // shows "creating or joining" until Bolt reports a current session.
                        RoomPasswordSystem.JoinListedRoom(r.Id, r.Password);
                        ShowLobby();
                    }
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                GUILayout.Space(4);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Each mode button records the choice in GameRoomModeState before calling CreateLobbyRoom,
        /// so the creation path sees the chosen mode.
        /// </summary>
        private void DrawSelectMode(GUIStyle label, GUIStyle button)
        {
            // While creation is in progress only a cancel button is shown, and cancelling returns
            // to the list.
            if (RoomPasswordSystem.IsCreatingRoom)
            {
                GUILayout.Label(ModL10n.T("creating_wait"), label);
                if (GUILayout.Button(ModL10n.T("cancel"), button, GUILayout.Width(120)))
                {
                    RoomPasswordSystem.CancelCreatingRoom();
                    view = View.List;
                }
                return;
            }
            GUILayout.Label(ModL10n.T("select_room_mode"), label);
            GUILayout.Space(8);
            GUILayout.BeginVertical("box");
            GUILayout.Label(ModL10n.T("mode_sandbox"), label);
            GUILayout.Label(ModL10n.T("mode_sandbox_desc"), label);
            if (GUILayout.Button(ModL10n.T("select_sandbox"), button, GUILayout.Height(36)))
            {
                GameRoomModeState.Select(GameRoomMode.Sandbox);
                RoomPasswordSystem.CreateLobbyRoom();
            }
            GUILayout.EndVertical();
            GUILayout.Space(8);
            GUILayout.BeginVertical("box");
            GUILayout.Label(ModL10n.T("mode_classic"), label);
            GUILayout.Label(ModL10n.T("mode_classic_desc"), label);
            if (GUILayout.Button(ModL10n.T("select_classic"), button, GUILayout.Height(36)))
            {
                GameRoomModeState.Select(GameRoomMode.Classic);
                RoomPasswordSystem.CreateLobbyRoom();
            }
            GUILayout.EndVertical();
            GUILayout.Space(8);
            GUILayout.BeginVertical("box");
            GUILayout.Label(ModL10n.T("mode_plunder"), label);
            GUILayout.Label(ModL10n.T("mode_plunder_desc"), label);
            if (GUILayout.Button(ModL10n.T("select_plunder"), button, GUILayout.Height(36)))
            {
                GameRoomModeState.Select(GameRoomMode.Plunder);
                RoomPasswordSystem.CreateLobbyRoom();
            }
            GUILayout.EndVertical();
            GUILayout.Space(8);
            GUILayout.BeginVertical("box");
            GUILayout.Label(ModL10n.T("mode_campaign"), label);
            GUILayout.Label(ModL10n.T("mode_campaign_desc"), label);
            if (GUILayout.Button(ModL10n.T("select_campaign"), button, GUILayout.Height(36)))
            {
                GameRoomModeState.Select(GameRoomMode.Campaign);
                RoomPasswordSystem.CreateLobbyRoom();
            }
            GUILayout.EndVertical();
            GUILayout.Space(12);
            if (GUILayout.Button(ModL10n.T("back"), button, GUILayout.Width(120)))
                view = View.List;
        }

        private void DrawLobby(GUIStyle label, GUIStyle button, GUIStyle field)
        {
            // Before Bolt is running with a current session, which covers both a room being
            // created and a join in progress, only a waiting label and a way back are drawn.
            if (!BoltNetwork.IsRunning || BoltMatchmaking.CurrentSession == null)
            {
                GUILayout.Label(ModL10n.T("creating_or_joining"), label);
                if (GUILayout.Button(ModL10n.T("back_to_list"), button, GUILayout.Width(120)))
                    view = View.List;
                return;
            }

            var session = BoltMatchmaking.CurrentSession;
            string rid = session != null ? session.Id.ToString() : "";

            GUILayout.Label(BoltNetwork.IsServer ? ModL10n.T("you_are_host") : ModL10n.T("you_are_client"), label);
            GUILayout.Label(ModL10n.F("mode_fmt", GameRoomModeState.DisplayName), label);
            GUILayout.Label(ModL10n.F("room_id_fmt", ShortId(rid)), label);
            GUILayout.Label(RoomPasswordSystem.IsCurrentRoomStarted() ? ModL10n.T("status_started") : ModL10n.T("status_waiting"), label);

            // The join code row appears only when GetJoinCode produced a non-empty code; "copy"
            // puts it on the system clipboard.
            string code = GetJoinCode();
            if (!string.IsNullOrEmpty(code))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("JoinCode: " + code, label);
                if (GUILayout.Button(ModL10n.T("copy"), button, GUILayout.Width(80)))
                    GUIUtility.systemCopyBuffer = code;
                GUILayout.EndHorizontal();
            }

            GUILayout.Space(8);
            DrawTeamCountToggle(label, button);
            GUILayout.Label(ModL10n.T("players_in_room"), label);

            lobbyScroll = GUILayout.BeginScrollView(lobbyScroll, GUILayout.Height(280));
            DrawPlayers(label);
            GUILayout.EndScrollView();

            GUILayout.Space(8);
            // Only the server gets a start button. Campaign rooms open the campaign picker and
            // other modes open map selection; both callbacks start the load and hide the window
            // without restoring the main menu.
            if (BoltNetwork.IsServer)
            {
                bool campaign = GameRoomModeState.Current == GameRoomMode.Campaign;
                if (GUILayout.Button(campaign ? ModL10n.T("open_select_campaign") : ModL10n.T("open_select_scene"), button, GUILayout.Height(36)))
                {
                    if (campaign)
                    {
                        CampaignModeSystem.ShowCampaignPicker(asset =>
                        {
                            waitingForMapLoad = true; CampaignModeSystem.HostStartCampaign(asset); Hide(false);
                        });
                    }
                    else
                    {
                        MapSelectionUIManager.ShowMapSelection((mapType, mapIndex, mapName) =>
                        {
                            waitingForMapLoad = true;
                            RoomPasswordSystem.StartGameWithMap(mapType, mapIndex);
                            Hide(false);
                        });
                    }
                }
            }
            else
                GUILayout.Label(ModL10n.T("wait_host_open"), label);

            GUILayout.BeginHorizontal();
            // Leaving returns to the list view, while closing only hides the window with the main
            // menu restored.
            if (GUILayout.Button(ModL10n.T("leave_room"), button, GUILayout.Width(120))) LeaveRoom();
            if (GUILayout.Button(ModL10n.T("close_window"), button, GUILayout.Width(120))) Hide();
            GUILayout.EndHorizontal();
        }

        private void DrawPlayers(GUIStyle label)
        {
            // The server always shows itself as connection 0; a client asks PossessionSync for its
            // own id.
            var myId = BoltNetwork.IsServer ? 0u : PossessionSync.GetMyServerConnectionId();
            var campaign = GameRoomModeState.Current == GameRoomMode.Campaign;
            // Campaign rooms use a single bucket keyed by the default Team value, so every known
            // player is listed in one column.
            var activeTeams = campaign ? new Team[1] : TeamConfig.ActiveTeams;
            var buckets = new Dictionary<Team, List<uint>>();
            foreach (var t in activeTeams) buckets[t] = new List<uint>();
            foreach (uint id in PossessionSync.GetKnownPlayerConnectionIds())
            {
                var team = PlayerTeamMapping.GetPlayerTeam(id);
                // A player whose mapped team is not among the active teams is listed under the
                // first active team.
                if (!buckets.ContainsKey(team)) team = activeTeams[0];
                buckets[team].Add(id);
            }
            // Only the server may move players, and never in campaign rooms.
            bool canEdit = BoltNetwork.IsServer && !campaign;
            // Columns are laid out two per row: with 4 teams the rows are [0,1] and [2,3], and
            // with 3 teams they are [0,1] and [2].
            for (int row = 0; row < activeTeams.Length; row += 2)
            {
                GUILayout.BeginHorizontal();
                for (int col = row; col < Math.Min(row + 2, activeTeams.Length); col++)
                    DrawTeamColumn(activeTeams[col], buckets[activeTeams[col]], label, myId, canEdit);
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Draws a team's header with its player count, then one line per player; when editing is
        /// allowed, each line also gets a move button for every other active team.
        /// </summary>
        private void DrawTeamColumn(Team team, List<uint> ids, GUIStyle label, uint myId, bool canEdit)
        {
            var header = TeamHeaderStyle(team, label);
            GUILayout.BeginVertical("box", GUILayout.MinWidth(320), GUILayout.ExpandWidth(true));
            GUILayout.Label(string.Format("{0} ({1})", TeamConfig.ColumnTitle(team), ids.Count), header);
            if (ids.Count == 0) GUILayout.Label(ModL10n.T("empty"), label);
            foreach (var id in ids)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(FormatLobbyPlayerLine(id, myId), label);
                if (canEdit)
                {
                    GUILayout.FlexibleSpace();
                    foreach (var other in TeamConfig.ActiveTeams)
                    {
                        if (other == team) continue;
                        var oldColor = GUI.color;
                        GUI.color = TeamConfig.ColorOf(other);
                        // A button is labelled with the first letter of the target team's name and
                        // tinted with its colour; GUI.color is restored afterwards so the tint
                        // stays on that button.
                        if (GUILayout.Button(TeamConfig.Name(other).Substring(0, 1),
                            buttonStyle ?? GUI.skin.button, GUILayout.Width(28)))
                            TeamConfig.HostAssign(id, other);
                        GUI.color = oldColor;
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// The first call for a team clones whatever fallback style is passed then; later calls
        /// return the cached style and ignore their fallback.
        /// </summary>
        private GUIStyle TeamHeaderStyle(Team team, GUIStyle fallback)
        {
            GUIStyle style;
            if (!teamHeaderStyles.TryGetValue(team, out style))
            {
                style = new GUIStyle(fallback) { fontSize = 14, fontStyle = FontStyle.Bold };
                style.normal.textColor = TeamConfig.ColorOf(team);
                teamHeaderStyles[team] = style;
            }
            return style;
        }

        private void DrawTeamCountToggle(GUIStyle label, GUIStyle button)
        {
            // Nothing is drawn unless the mode allows four teams. Clients see only the current
            // count; the host sees a note when four teams are unavailable, or a button that
            // switches between 2 and 4.
            if (!TeamConfig.ModeAllowsFour) return;
            GUILayout.BeginHorizontal();
            GUILayout.Label(ModL10n.F("team_count_fmt", TeamConfig.IsFour ? 4 : 2), label, GUILayout.Width(120));
            if (BoltNetwork.IsServer)
            {
                if (!TeamConfig.CanUseFour)
                    GUILayout.Label(ModL10n.T("teams_four_missing"), label);
                else if (GUILayout.Button(TeamConfig.IsFour ? ModL10n.T("teams_use_two") : ModL10n.T("teams_use_four"), button, GUILayout.Width(160)))
                    TeamConfig.HostSetCount(TeamConfig.IsFour ? 2 : 4);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Id 0 is formatted as the host, with a host name or placeholder and a host suffix. The
        /// self suffix is added only on a client whose own id is known (non-zero) and matches.
        /// </summary>
        private static string FormatLobbyPlayerLine(uint id, uint myId)
        {
            string name = PossessionSync.GetPlayerNameFromEvent(id);
            if (id == 0)
            {
                if (string.IsNullOrEmpty(name))
                    name = ModL10n.T("host");
                return ModL10n.F("player_id_fmt", id, name, ModL10n.T("host_suffix"));
            }

            if (string.IsNullOrEmpty(name))
                name = ModL10n.T("player");

            string meSuffix = (!BoltNetwork.IsServer && myId != 0 && id == myId) ? ModL10n.T("self_suffix") : "";
            return ModL10n.F("player_id_fmt", id, name, meSuffix);
        }

        // ---- helpers ----

        private string GetJoinCode()
        {
            try
            {
                // The cache key is the current session id, or null when there is no session. A
                // cached code is reused only while that id stays the same; any exception returns
                // null, which hides the code row.
                string sessionId = BoltMatchmaking.CurrentSession?.Id.ToString();
                if (cachedJoinCode != null && cachedSessionId == sessionId) return cachedJoinCode;
                var net = GetNetworkService();
                if (net == null)
                    return null;
                var code = RoomPasswordSystem.GenerateJoinCode(net, false);
                cachedJoinCode = code;
                cachedSessionId = sessionId;
                return code;
            }
            catch
            {
                return null;
            }
        }

        private void JoinByCode(string input)
        {
            // Empty input, or no network service, does nothing; the trimmed input is stored as the
            // pending join password and also used for the join itself.
            if (string.IsNullOrEmpty(input)) return;
            var net = GetNetworkService();
            if (net == null) return;
            RoomPasswordJoinPatches.SetPendingJoinPassword(input.Trim());
            RoomPasswordSystem.JoinRoomByPassword(input.Trim(), net);
            ShowLobby();
        }

        private void LeaveRoom()
        {
            // Room creation is cancelled first, and any shutdown error is swallowed so the view
            // still returns to the list.
            RoomPasswordSystem.CancelCreatingRoom();
            try
            {
                GetNetworkService()?.ShutdownAsync(null);
            }
            catch
            {
            }
            cachedJoinCode = null;
            cachedSessionId = null;
            view = View.List;
            // A forced refresh, which RefreshRooms still skips while Bolt reports a running
            // server.
            RefreshRooms(true);
        }

        private void RefreshRooms(bool force, bool allowStartClient = true)
        {
            // Non-forced calls yield to a pending refresh, and every call yields to room creation;
            // a running host has no list to show.
            if ((isRefreshing && !force) || RoomPasswordSystem.IsCreatingRoom) return;
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning) return;

            isRefreshing = true;
            try
            {
                var local = GetRoomsFromBolt();
                if (local != null)
                    rooms = local;
                // The call stops here with no network query when the cache has rooms, Bolt is
                // already running, or starting a client is not allowed.
                if ((local != null && local.Count > 0) || BoltNetwork.IsRunning || !allowStartClient)
                {
                    lastRefresh = DateTime.Now;
                    isRefreshing = false;
                    return;
                }

                var net = GetNetworkService();
                if (net == null)
                {
                    isRefreshing = false;
                    return;
                }
                // The callback clears isRefreshing and stamps lastRefresh even on failure, so the
                // timed refresh resumes; on failure rooms keeps its previous contents.
                net.GetSessionsAsync((sessions, exception) =>
                {
                    isRefreshing = false;
                    lastRefresh = DateTime.Now;
                    if (exception != null)
                    {
                        Debug.LogError($"[Caldalin] 房间列表失败: {exception.ErrorCode}");
                        return;
                    }

                    rooms = BuildRows(sessions);
                });
            }
            catch (Exception e)
            {
                isRefreshing = false;
                Debug.LogError("[Caldalin] RefreshRooms: " + e.Message);
            }
        }

        private List<RoomRow> GetRoomsFromBolt()
        {
            var result = new List<RoomRow>();
            // Only Photon sessions are read, and only rows flagged as mod rooms are kept.
            foreach (var pair in BoltNetwork.SessionList)
            {
                var udp = pair.Value;
                if (!(udp is PhotonSession)) continue;
                var row = FromPhotonSession(udp);
                if (row.IsMod) result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Keeps only queried sessions whose id matches a cached mod room. Because RoomRow is a
        /// struct, FirstOrDefault returns a default row with a null Id when there is no match, and
        /// the empty-Id check drops it. If nothing matches but the cache has rooms, the cache is
        /// returned as is.
        /// </summary>
        private List<RoomRow> BuildRows(NetworkSession[] sessions)
        {
            var result = new List<RoomRow>();
            if (sessions == null) return result;

            var local = GetRoomsFromBolt() ?? new List<RoomRow>();
            foreach (var session in sessions)
            {
                if (session == null) continue;
                var row = local.FirstOrDefault(r => r.Id == session.Id);
                if (!string.IsNullOrEmpty(row.Id) && row.IsMod) result.Add(row);
            }

            if (result.Count == 0 && local.Count > 0)
                return local;
            return result;
        }

        /// <summary>从 Bolt 原始会话读房间。</summary>
        private RoomRow FromPhotonSession(UdpSession udp)
        {
            // Reads occupancy and the custom room flags from the session's properties.
            int cur = udp.ConnectionsCurrent;
            // A non-positive maximum is shown as 16.
            int max = udp.ConnectionsMax > 0 ? udp.ConnectionsMax : 16;
            object dict = GetPhotonProperties(udp);
            string pw = ReadDictString(dict, "MP16_Password");
            string started = ReadDictString(dict, "MP16_Started");
            string mod = ReadDictString(dict, "MP16_Mod");
            string lockedFlag = ReadDictString(dict, "MP16_Locked");
            string modeFlag = ReadDictString(dict, "MP16_Mode");
            // A room counts as a mod room when "MP16_Mod" is "1" or the password property is
            // non-empty. Started and Locked accept "1" or "True" in any letter case.
            bool isMod = mod == "1" || !string.IsNullOrEmpty(pw);
            bool st = started == "1" || string.Equals(started, "True", StringComparison.OrdinalIgnoreCase);
            bool locked = lockedFlag == "1" || string.Equals(lockedFlag, "True", StringComparison.OrdinalIgnoreCase);
            // The host's display name falls back to "" so the host line can be skipped.
            string host = ReadDictString(dict, MultiplayerSessionMetadata.HostPlayerDisplayNameKey) ?? "";
            string modeName = GameRoomModeState.GetDisplayName(GameRoomModeState.ParseMode(modeFlag));
            return new RoomRow
            {
                Id = udp.HostName,
                Host = host,
                Current = cur,
                Max = max,
                Started = st,
                Locked = locked,
                IsMod = isMod,
                Password = pw ?? "",
                ModeName = modeName
            };
        }

        private static object GetPhotonProperties(UdpSession udp)
        {
            // Non-Photon sessions yield null properties, which are then passed to
            // RoomProps.ReadString as they stand.
            return (udp as PhotonSession)?.Properties;
        }

        private static string ReadDictString(object properties, string key)
        {
            return RoomProps.ReadString(properties, key);
        }

        /// <summary>
        /// Ids longer than 18 characters are cut to 18 plus "...", so a 20-character id is shown as
        /// 21 characters; shorter ids are unchanged.
        /// </summary>
        private static string ShortId(string id)
        {
            if (string.IsNullOrEmpty(id))
                return "";
            if (id.Length > 18) id = id.Substring(0, 18) + "...";
            return id;
        }


        /// <summary>
        /// Returns null instead of throwing when the lookup fails; every caller checks for null
        /// before use.
        /// </summary>
        private static INetworkService GetNetworkService()
        {
            try
            {
                return ServiceLocator.GetService<INetworkService>();
            }
            catch
            {
                return null;
            }
        }

        private void InitializeStyles()
        {
            // Styles are cloned from the current skin with larger fonts; wordWrap on labels lets
            // long localized text fit the fixed window width.
            windowStyle = new GUIStyle(GUI.skin.window) { fontSize = 14 };
            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 13 };
            textFieldStyle = new GUIStyle(GUI.skin.textField) { fontSize = 13 };
            redTeamLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
            redTeamLabelStyle.normal.textColor = new Color(1f, 0.28f, 0.28f);
            blueTeamLabelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
            blueTeamLabelStyle.normal.textColor = new Color(0.32f, 0.58f, 1f);
        }
    }
}
