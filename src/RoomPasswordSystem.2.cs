/*
 * Runs password-gated multiplayer rooms on both sides of a Bolt/Photon connection. The host
 * creates a session, writes the password and status flags into the room's custom properties
 * through two Harmony postfixes and delayed coroutines, and keeps the room open. A client joins
 * either by a base64 join code that the network service decodes, or by listing sessions and
 * matching the password, and transient failures are retried. After joining, the client reads the
 * room's stored password and disconnects on a mismatch. All state is static and shared by every
 * coroutine and callback, and ApplyPatches must run before a room is created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using Photon.Bolt.Utils;
using TFBGames;
using UnityEngine;
using UdpKit;

namespace Caldalin
{
    internal static class RoomPasswordSystem
    {
        /// <summary>
        /// Custom room property that holds the password. SetRoomPassword, the creation postfix and
        /// the delayed coroutines write it. ReadSessionPassword, FindSessionByPassword,
        /// CheckSessionJoinable and CheckRoomPassword read it.
        /// </summary>
        private const string ROOM_PASSWORD_KEY = "MP16_Password";
        /// <summary>
        /// Marker property. SetRoomStarted and ConvertRoomPropertiesPostfix always write it as 1.
        /// </summary>
        internal const string ROOM_MOD_KEY = "MP16_Mod";
        /// <summary>
        /// Written as 1 or 0. IsCurrentRoomStarted treats any non-empty value other than "0" as
        /// started.
        /// </summary>
        internal const string ROOM_STARTED_KEY = "MP16_Started";
        
        /// <summary>
        /// Chosen per creation call. It decides whether a successful creation loads a map or shows
        /// the lobby, and it is published as the started flag by ConvertRoomPropertiesPostfix and
        /// SetRoomStarted.
        /// </summary>
        private static bool loadMapAfterCreate = true;
        /// <summary>
        /// Guards against a second creation while one is in progress. It also acts as a cancel
        /// signal: EnsureReadyThenCreateRoutine polls it and exits once it is cleared.
        /// EndCreatingRoomUi and CancelCreatingRoom clear it.
        /// </summary>
        private static bool isCreatingRoom;
        /// <summary>
        /// Stops ShowCreatingRoomWaitPopup from opening a second wait popup. CloseCreatingRoomPopup
        /// resets it.
        /// </summary>
        private static bool creatingRoomPopupShown;
        /// <summary>
        /// Local started flag. IsCurrentRoomStarted checks it before any room property, so it wins
        /// even when the session property says "0".
        /// </summary>
        private static bool localRoomStarted;
        /// <summary>
        /// The last started map is kept here so that ResendMapStartToClients and
        /// SendMapStartToConnectionIfNeeded replay exactly the message first broadcast by
        /// StartGameWithMap.
        /// </summary>
        private static int startedMapType;
        private static int startedMapIndex;
        private static string startedMapName = "";

        public static bool IsCreatingRoom { get { return isCreatingRoom; } }
        /// <summary>
        /// Becomes true only through MarkClientLoadedStartMap. It is cleared by
        /// ClearClientLoadedStartMap, by SetRoomStarted(false) and by ResetLobbyState.
        /// </summary>
        public static bool HasClientLoadedStartMap { get { return clientLoadedStartMap; } }
        private static bool clientLoadedStartMap;

        public static string GetStartedMapName()
        {
            // Never returns null, even if the field were set to null.
            return startedMapName ?? "";
        }

        /// <summary>
        /// Clears started and map state when leaving or resetting the lobby. The password and the
        /// creating popup are kept while a creation is in progress, because the creation postfixes
        /// still read currentRoomPassword after the session exists.
        /// </summary>
        public static void ResetLobbyState()
        {
            localRoomStarted = false;
            clientLoadedStartMap = false;
            startedMapType = 0;
            startedMapIndex = 0;
            startedMapName = "";
            if (!isCreatingRoom)
            {
                currentRoomPassword = string.Empty;
                CloseCreatingRoomPopup();
            }
        }

        public static void CancelCreatingRoom()
        {
            // Clearing the flag makes EnsureReadyThenCreateRoutine stop at its next 0.1 s poll. It
            // also keeps the 15 s creation watchdog from reporting a failure.
            isCreatingRoom = false;
            CloseCreatingRoomPopup();
        }

        private static void ShowCreatingRoomWaitPopup()
        {
            // The flag is set only after the popup really opened. If ModalPanel is missing, it
            // stays false and a later call tries again.
            if (creatingRoomPopupShown)
            {
                return;
            }

            try
            {
                var modal = ServiceLocator.GetService<ModalPanel>();
                if (modal != null)
                {
                    modal.WaitPopUpWithFocus("MP_LABEL_CREATING", true);
                    creatingRoomPopupShown = true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] 显示创建房间提示失败: {ex.Message}");
            }
        }

        private static void CloseCreatingRoomPopup()
        {
            // The flag is reset before hiding, so the panel is still hidden even if the modal
            // service is missing.
            creatingRoomPopupShown = false;
            HideModalPanel();
        }

        /// <summary>
        /// Closes whatever modal is showing, not only the creating popup: it closes the wait popup,
        /// force-closes any popup and deactivates the panel object.
        /// </summary>
        private static void HideModalPanel()
        {
            var modal = ServiceLocator.GetService<ModalPanel>();
            if (modal == null)
            {
                return;
            }
            modal.CloseWaitPopup(false);
            modal.ForcePopUpClose();
            if (modal.m_PanelObject != null)
            {
                modal.m_PanelObject.SetActive(false);
            }
        }

        /// <summary>
        /// Single exit point for a creation attempt. It always drops the creating flag and popup.
        /// On failure it shows the generic session-failed popup unless the error is AlreadyBusy or
        /// WrongVersion. A null error (from thrown exceptions or the 15 s timeout) still shows the
        /// popup, but nothing is logged.
        /// </summary>
        private static void EndCreatingRoomUi(bool success, NetworkException error = null)
        {
            isCreatingRoom = false;
            CloseCreatingRoomPopup();

            if (!success)
            {
                if (error == null ||
                    (error.ErrorCode != NetworkErrorCode.AlreadyBusyException &&
                     error.ErrorCode != NetworkErrorCode.WrongVersion))
                {
                    try
                    {
                        var modal = ServiceLocator.GetService<ModalPanel>();
                        if (modal != null)
                        {
                            modal.PopUp("NETWORK_ERROR_FAILED_SESSION");
                        }
                    }
                    catch { }
                    if (error != null)
                    {
                        Debug.LogError($"[Caldalin] 创建房间失败: {error.ErrorCode}");
                    }
                }
            }
        }

        /// <summary>
        /// 标记连接已通过暗号验证
        /// </summary>
        public static void MarkConnectionAuthorized(uint connectionId)
        {
            // Connection ids go into a HashSet, so marking the same id twice has no effect.
            // VerifyPasswordAfterJoin calls this for every connection once the client passes the
            // password check.
            authorizedConnections.Add(connectionId);
            Debug.Log($"[Caldalin] 标记连接 {connectionId} 为已授权");
        }

        /// <summary>
        /// 检查连接是否已授权
        /// </summary>
        public static bool IsConnectionAuthorized(uint connectionId)
        {
            // A connection never marked here, or cleared by ClearConnectionAuthorization, reads as
            // unauthorized.
            return authorizedConnections.Contains(connectionId);
        }

        /// <summary>
        /// 清除连接的授权记录
        /// </summary>
        public static void ClearConnectionAuthorization(uint connectionId)
        {
            // Removing an id that is not present is a no-op.
            authorizedConnections.Remove(connectionId);
        }

        /// <summary>
        /// Installs two postfixes that run after the original methods. After CreateSessionFromInfo,
        /// a delayed password write is started. After ConvertRoomProperties, the password and flags
        /// are stamped onto every room token while currentRoomPassword is set.
        /// </summary>
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.RoomPassword");
            harmony.Patch(
                original: AccessTools.Method(typeof(NetworkService), "CreateSessionFromInfo"),
                postfix: new HarmonyMethod(typeof(RoomPasswordSystem), nameof(CreateSessionFromInfoPostfix))
            );
            harmony.Patch(
                original: AccessTools.Method(typeof(NetworkSessionHelper), "ConvertRoomProperties"),
                postfix: new HarmonyMethod(typeof(RoomPasswordSystem), nameof(ConvertRoomPropertiesPostfix))
            );
            Debug.Log("[Caldalin] RoomPassword 补丁应用完成");
        }

        public static void SetRoomPassword(string password)
        {
            // The field always ends up non-null; null becomes empty.
            currentRoomPassword = password ?? string.Empty;
            Debug.Log($"[Caldalin] 设置房间暗号: {currentRoomPassword}");

            // An empty password only clears the local field. A password already stored in the room
            // property is not removed.
            if (!string.IsNullOrEmpty(currentRoomPassword))
            {
                RoomProps.Set(ROOM_PASSWORD_KEY, currentRoomPassword);
            }
        }

        /// <summary>
        /// The session's room property is preferred. The local field is used only on a pure host
        /// (server and not client). A client with no password property gets an empty string.
        /// </summary>
        public static string GetCurrentRoomPassword()
        {
            string sessionPassword = ReadSessionPassword();
            if (!string.IsNullOrEmpty(sessionPassword))
                return sessionPassword;

            if (BoltNetwork.IsServer && !BoltNetwork.IsClient)
                return currentRoomPassword;

            return string.Empty;
        }

        private static string ReadSessionPassword()
        {
            return RoomProps.Get(ROOM_PASSWORD_KEY) ?? string.Empty;
        }

        /// <summary>
        /// Checked in order: the local flag, then whether a session exists, then the property. For
        /// example, with no local flag, the property "1" gives true, and "0" or a missing property
        /// gives false.
        /// </summary>
        public static bool IsCurrentRoomStarted()
        {
            if (localRoomStarted)
            {
                return true;
            }

            if (BoltMatchmaking.CurrentSession == null)
            {
                return false;
            }

            var started = GetCurrentRoomCustomString(ROOM_STARTED_KEY);
            if (string.IsNullOrEmpty(started))
            {
                return false;
            }
            return started != "0";
        }

        public static void NotifyClientGameStarted()
        {
            // Sets only the local flag and writes no room property, so it affects only this
            // machine's IsCurrentRoomStarted.
            localRoomStarted = true;
        }

        /// <summary>Client finished loading the started map.</summary>
        public static void MarkClientLoadedStartMap()
        {
            // Loading the start map also counts as the room being started locally.
            clientLoadedStartMap = true;
            localRoomStarted = true;
        }

        public static void ClearClientLoadedStartMap()
        {
            clientLoadedStartMap = false;
        }

        /// <summary>
        /// Publishes the started flag as 1 or 0 and also re-asserts the mod marker. Every call
        /// forces the room visible and open, so starting or stopping a game reopens a room that was
        /// closed.
        /// </summary>
        public static void SetRoomStarted(bool started)
        {
            localRoomStarted = started;
            if (!started)
            {
                // Stopping the game clears the client's loaded flag, so the next start needs a
                // fresh load.
                clientLoadedStartMap = false;
            }
            SetCurrentRoomCustomProperty(ROOM_STARTED_KEY, started ? 1 : 0);
            SetCurrentRoomCustomProperty(ROOM_MOD_KEY, 1);
            SetCurrentRoomVisibleAndOpen();
        }

        public static void JoinListedRoom(string sessionId, string password)
        {
            // Join for a room picked from the list. The sessionId may be a host name or a session
            // id; IsSessionLockedInList accepts either.
            var networkService = GetNetworkServiceStatic();
            if (networkService == null)
            {
                Debug.LogError("[Caldalin] JoinListedRoom: NetworkService 为空");
                return;
            }

            // A room already marked locked in the current list is rejected before any network
            // call, and the join UI is closed.
            if (IsSessionLockedInList(sessionId))
            {
                ShowRoomLockedPopup();
                return;
            }

            // The password is kept in two places: as RoomPasswordJoinPatches' pending value, and
            // as this class's target and pending values used by verification after the join.
            if (!string.IsNullOrEmpty(password))
            {
                RoomPasswordJoinPatches.SetPendingJoinPassword(password);
                SetTargetRoomPassword(password);
            }

            // The region passed is null, so ResolveJoinRegion uses NormalizeRegionCode of an empty
            // code, or "asia" if that gives nothing. Retry count 0 makes this a fresh attempt that
            // is subject to the duplicate-join guard.
            JoinRoomByJoinCodeWithRetry(networkService, sessionId, ResolveJoinRegion(null), password ?? string.Empty, 0);
        }

        /// <summary>刷新列表中标记为锁定的房间，在发起加入前直接拦截</summary>
        internal static bool IsSessionLockedInList(string sessionId)
        {
            // An empty id never matches, so it counts as unlocked.
            if (string.IsNullOrEmpty(sessionId))
                return false;

            // Every entry in the current session list whose HostName or stringified Id equals
            // sessionId is checked. One locked match is enough to return true.
            foreach (var kv in BoltNetwork.SessionList)
            {
                var session = kv.Value;
                if (session == null)
                    continue;

                if (session.HostName != sessionId && session.Id.ToString() != sessionId)
                    continue;

                // Non-Photon sessions yield null properties, and IsPropertiesLocked decides what
                // null means.
                var properties = (session as UdpKit.Platform.Photon.PhotonSession)?.Properties;
                if (RoomOpenPatches.IsPropertiesLocked(properties))
                    return true;
            }

            return false;
        }

        internal static void ShowRoomLockedPopup()
        {
            // The join state is cleared before the popup, so a failing popup cannot leave
            // isJoiningRoom set.
            CloseJoinLoadingUi();
            try
            {
                var modal = ServiceLocator.GetService<ModalPanel>();
                modal?.PopUp(ModL10n.T("room_locked_popup"));
            }
            catch { }
            Debug.LogWarning("[Caldalin] 该房间已锁定");
        }

        internal static void CloseJoinLoadingUi()
        {
            // Resets the duplicate-join guard and the saved retry info, then hides the modal. Any
            // retry already waiting in a coroutine still runs after its delay.
            isJoiningRoom = false;
            joinRoomStartTime = 0f;
            ClearCurrentJoinInfo();
            HideModalPanel();
        }

        /// <summary>
        /// 开始游戏并加载指定地图
        /// </summary>
        public static void StartGameWithMap(MapAsset.MapType mapType, int mapIndex)
        {
            // Host-side start. The map is recorded first, so the broadcast, the delayed resends
            // and any late-joiner sends all use the same type, index and name. Then the room
            // properties are updated and the map is loaded last.
            localRoomStarted = true;
            startedMapType = (int)mapType;
            startedMapIndex = mapIndex;
            startedMapName = ResolveMapName(mapType, mapIndex);
            // SetRoomStarted sets localRoomStarted again and also publishes the started flag and
            // reopens the room.
            SetRoomStarted(true);
            UpdateCurrentRoomMap(mapType, mapIndex);
            GameModeSwitchPatches.EnsureOnlineGameModeState();

            ChatSystem.BroadcastMapStart(startedMapType, startedMapIndex, startedMapName);
            // Without a coroutine runner only the single broadcast above is sent.
            var runner = GameModeSwitchPatches.GetCoroutineRunner();
            if (runner != null)
            {
                runner.StartCoroutine(ResendMapStartToClients());
            }

            GameModeSwitchPatches.LoadMapByTypeAndIndex(mapType, mapIndex);
        }

        /// <summary>
        /// Prefers the asset's MapName and falls back to its entity name. It returns an empty
        /// string when no asset exists or any lookup throws, so the broadcast always gets a
        /// non-null name.
        /// </summary>
        private static string ResolveMapName(MapAsset.MapType mapType, int mapIndex)
        {
            try
            {
                var asset = DM.ContentDatabase.Instance()?.GetMapAssetByTypeAndMapIndex(mapType, mapIndex);
                if (asset == null)
                {
                    return "";
                }
                if (!string.IsNullOrEmpty(asset.MapName))
                {
                    return asset.MapName;
                }
                return asset.Entity != null ? asset.Entity.Name : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sends two extra map-start broadcasts, 0.4 s and 1.6 s after the start, in real time so
        /// the game's time scale does not stretch them. Each is skipped if the game was stopped or
        /// this machine is no longer a running server.
        /// </summary>
        private static IEnumerator ResendMapStartToClients()
        {
            yield return new WaitForSecondsRealtime(0.4f);
            if (localRoomStarted && BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                ChatSystem.BroadcastMapStart(startedMapType, startedMapIndex, startedMapName);
            }

            yield return new WaitForSecondsRealtime(1.2f);
            if (localRoomStarted && BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                ChatSystem.BroadcastMapStart(startedMapType, startedMapIndex, startedMapName);
            }
        }

        public static void SendMapStartToConnectionIfNeeded(BoltConnection connection)
        {
            // Only a running server that has started a game answers a new connection, using the
            // map recorded by StartGameWithMap.
            if (BoltNetwork.IsServer &&
                localRoomStarted &&
                connection != null)
            {
                ChatSystem.SendMapStart(connection, startedMapType, startedMapIndex, startedMapName);
            }
        }

        internal static string GetCurrentRoomCustomString(string key)
        {
            // Returns whatever RoomProps.Get yields for the key in the current room, which may be
            // null.
            return RoomProps.Get(key);
        }

        internal static string ReadPropertyString(object source, string key)
        {
            return RoomProps.ReadString(source, key);
        }

        /// <summary>
        /// Internal entry point to SetCurrentRoomCustomProperty for callers outside this class.
        /// </summary>
        internal static void SetCurrentRoomCustomPropertyPublic(string key, object value)
        {
            SetCurrentRoomCustomProperty(key, value);
        }

        private static void SetCurrentRoomCustomProperty(string key, object value)
        {
            RoomProps.Set(key, value);
        }

        private static void SetCurrentRoomVisibleAndOpen()
        {
            // Both flags are set in one update of the current room's properties.
            RoomProps.Update(p =>
            {
                p.IsVisible = true;
                p.IsOpen = true;
            });
        }

        private static void UpdateCurrentRoomMap(MapAsset.MapType mapType, int mapIndex)
        {
            // NetworkSessionHelper.UpdateMap writes the map type and index into the current room's
            // properties.
            RoomProps.Update(p => NetworkSessionHelper.UpdateMap(p, mapType, mapIndex));
        }

        /// <summary>
        /// 静态方法：获取 NetworkService（通过 ServiceLocator）
        /// </summary>
        private static INetworkService GetNetworkServiceStatic()
        {
            // Returns null when no INetworkService is registered; callers check for that.
            return ServiceLocator.GetService<INetworkService>();
        }

        /// <summary>
        /// 设置目标房间暗号（用于直接连接）
        /// </summary>
        public static void SetTargetRoomPassword(string password)
        {
            // Null becomes empty in both fields. pendingJoinPassword takes priority in
            // VerifyCurrentConnectionPassword, and VerifyPasswordAfterJoin clears it after a
            // successful check.
            targetRoomPassword = password ?? string.Empty;
            // 同时设置pendingJoinPassword
            pendingJoinPassword = password ?? string.Empty;
            Debug.Log($"[Caldalin] 设置目标房间暗号: {targetRoomPassword}");
        }

        /// <summary>
        /// 创建带暗号的房间（在连接建立前设置）
        /// </summary>
        public static void CreateRoomWithPassword(string password)
        {
            // A password-only creation uses custom map 0 and loads the map right away.
            CreateRoomWithPasswordAndMap(password, MapAsset.MapType.Custom, 0);
        }

        public static void CreateLobbyRoom()
        {
            // Password-less lobby creation. It generates a password of "L" plus the first 8 hex
            // characters of a fresh GUID, for example "L" followed by 8 digits such as 3f9a0c1b,
            // and passes false so a successful creation shows the lobby instead of loading a map.
            CreateRoomWithPasswordAndMap(
                "L" + Guid.NewGuid().ToString("N").Substring(0, 8),
                MapAsset.MapType.Custom,
                0,
                false
            );
        }

        /// <summary>
        /// 创建带暗号的房间，并指定地图（在连接建立前设置）
        /// </summary>
        public static void CreateRoomWithPasswordAndMap(string password, MapAsset.MapType mapType, int mapIndex)
        {
            // Keeps the older three-argument form, which always loads the map after creation.
            CreateRoomWithPasswordAndMap(password, mapType, mapIndex, true);
        }

        /// <summary>
        /// Host-side creation. The checks run first: an empty password, a creation already running,
        /// or a missing service makes it return without changing any state.
        /// </summary>
        public static void CreateRoomWithPasswordAndMap(string password, MapAsset.MapType mapType, int mapIndex, bool loadMap)
        {
            if (string.IsNullOrEmpty(password))
            {
                Debug.LogWarning("[Caldalin] CreateRoomWithPasswordAndMap: 暗号为空");
                return;
            }

            if (isCreatingRoom)
            {
                Debug.Log("[Caldalin] 正在创建房间，忽略重复点击");
                return;
            }

            var networkService = ServiceLocator.GetService<INetworkService>();
            if (networkService == null)
            {
                Debug.LogError("[Caldalin] 无法获取 NetworkService，无法创建房间");
                return;
            }

            // These fields are set before the session is created, because the Harmony postfixes
            // and the OnRoomCreated callback read loadMapAfterCreate and currentRoomPassword while
            // creation is in progress.
            loadMapAfterCreate = loadMap;
            currentRoomPassword = password;
            isCreatingRoom = true;
            ShowCreatingRoomWaitPopup();

            Debug.Log($"[Caldalin] 准备创建带暗号的房间，暗号: {currentRoomPassword}, 地图类型: {mapType}, 地图索引: {mapIndex}, 立即进图: {loadMap}");

            try
            {
                // 创建 CreateSessionProperties
                var createProperties = new CreateSessionProperties(mapType, mapIndex, true, false);

                // The callback forwards the requested map, which OnRoomCreated passes on to the
                // timeout-confirmation path.
                EnsureReadyThenCreate(networkService, createProperties, (session, exception) =>
                {
                    OnRoomCreated(session, exception, mapType, mapIndex);
                });
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] 创建房间时出错: {ex.Message}");
                // Clearing the password stops the postfixes from stamping it onto a session that
                // was not meant to be created.
                currentRoomPassword = string.Empty;
                EndCreatingRoomUi(false);
            }
        }

        /// <summary>
        /// Creation callback. A reported network timeout gets a second chance through
        /// ConfirmCreateAfterReportedFailure, because the session may exist anyway. Any other
        /// error, or a timeout with no runner, clears the password and shows the failure popup.
        /// </summary>
        private static void OnRoomCreated(NetworkSession session, NetworkException exception,
            MapAsset.MapType mapType, int mapIndex)
        {
            if (exception != null)
            {
                if (exception.ErrorCode == NetworkErrorCode.NetworkTimeoutException)
                {
                    var runner = GameModeSwitchPatches.GetCoroutineRunner();
                    if (runner != null)
                    {
                        runner.StartCoroutine(ConfirmCreateAfterReportedFailure(exception, mapType, mapIndex));
                        return;
                    }
                }
                currentRoomPassword = string.Empty;
                EndCreatingRoomUi(false, exception);
                return;
            }

            // On success the creation UI ends first. Then the started flag is published to match
            // loadMapAfterCreate, and either the lobby is shown or the map from the session
            // metadata is loaded.
            EndCreatingRoomUi(true);
            Debug.Log($"[Caldalin] 成功创建带暗号的房间，暗号: {currentRoomPassword}, 地图: {mapType} #{mapIndex}");
            SetRoomStarted(loadMapAfterCreate);

            if (!loadMapAfterCreate)
            {
                ModLobbyUIManager.ShowLobby();
            }
            else if (session?.Metadata != null)
            {
                try
                {
                    GameModeSwitchPatches.EnsureOnlineGameModeState();
                    ServiceLocator.GetService<GameModeService>()?.SetGameMode<OnlineMultiplayerGameMode>();
                    var mapAsset = DM.ContentDatabase.Instance()?.GetMapAssetByTypeAndMapIndex(
                        session.Metadata.RoomMapType, session.Metadata.RoomMapIndex);
                    if (mapAsset != null)
                    {
                        TABSSceneManager.LoadMap(mapAsset, true);
                    }
                    else
                    {
                        Debug.LogWarning($"[Caldalin] 未找到地图: 类型={session.Metadata.RoomMapType}, 索引={session.Metadata.RoomMapIndex}");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Caldalin] 加载地图时出错: {ex.Message}\n{ex.StackTrace}");
                }
            }

            // Half a second later the room is reopened if it was closed while slots are still
            // free.
            MainThreadDispatch.StartCoroutine(DelayedEnsureRoomOpen());
        }

        private static void EnsureReadyThenCreate(INetworkService networkService,
            CreateSessionProperties createProperties, CreateSessionCallback callback)
        {
            // With no service, the callback still runs, with SystemIsRunning, so the creator
            // always gets exactly one result path.
            if (networkService == null)
            {
                callback?.Invoke(null, new NetworkException(NetworkErrorCode.SystemIsRunning));
                return;
            }

            var runner = GameModeSwitchPatches.GetCoroutineRunner();
            if (runner != null)
            {
                runner.StartCoroutine(EnsureReadyThenCreateRoutine(networkService, createProperties, callback));
            }
            else
            {
                // Without a coroutine runner the session is created at once. The shutdown wait and
                // the 15 s watchdog are skipped.
                DoCreateSession(networkService, createProperties, callback);
            }
        }

        /// <summary>
        /// Gets the network service ready and then creates the session. A running server counts as
        /// already in a room: creation ends as success without calling the callback, so
        /// OnRoomCreated never runs and no map is loaded. A running client, such as one holding a
        /// list-refresh connection, is shut down first.
        /// </summary>
        private static IEnumerator EnsureReadyThenCreateRoutine(INetworkService networkService,
            CreateSessionProperties createProperties, CreateSessionCallback callback)
        {
            if (networkService.IsRunning && networkService.IsServer)
            {
                Debug.Log("[Caldalin] 已在房间中，直接进入大厅");
                EndCreatingRoomUi(true);
                if (!loadMapAfterCreate)
                {
                    ModLobbyUIManager.ShowLobby();
                }
                yield break;
            }

            if (networkService.IsRunning)
            {
                Debug.Log("[Caldalin] 刷新列表占用了客户端连接，先关闭再创建房间");
                bool shutdownDone = false;
                // It waits up to 8 s for the shutdown callback and then up to 5 s more for
                // IsRunning to drop, polling every 0.1 s real time. If CancelCreatingRoom clears
                // isCreatingRoom, the routine exits silently.
                networkService.ShutdownAsync(_ => { shutdownDone = true; });

                float waited = 0f;
                while (!shutdownDone && waited < 8f)
                {
                    if (!isCreatingRoom)
                    {
                        yield break;
                    }
                    yield return new WaitForSecondsRealtime(0.1f);
                    waited += 0.1f;
                }

                waited = 0f;
                while (networkService.IsRunning && waited < 5f)
                {
                    if (!isCreatingRoom)
                    {
                        yield break;
                    }
                    yield return new WaitForSecondsRealtime(0.1f);
                    waited += 0.1f;
                }

                // If the service is still running after both waits, the creation is reported as
                // failed with SystemIsRunning through the normal callback.
                if (networkService.IsRunning)
                {
                    Debug.LogError("[Caldalin] 关闭客户端连接超时，无法创建房间");
                    callback?.Invoke(null, new NetworkException(NetworkErrorCode.SystemIsRunning));
                    yield break;
                }

                // An extra second after a shutdown before creating, so the new session does not
                // start on a connection that is still closing.
                yield return new WaitForSecondsRealtime(1f);
            }

            // If creation was cancelled during the waits, no session is created.
            if (isCreatingRoom)
            {
                Debug.Log("[Caldalin] 开始 CreateSessionAsync");
                DoCreateSession(networkService, createProperties, callback);

                float waited = 0f;
                // Watchdog: the callback normally clears isCreatingRoom through EndCreatingRoomUi.
                // If the flag is still set after 15 s (60 polls of 0.25 s), creation is ended as a
                // failure with no error code. The password is not cleared on this path.
                while (isCreatingRoom && waited < 15f)
                {
                    yield return new WaitForSecondsRealtime(0.25f);
                    waited += 0.25f;
                }

                if (isCreatingRoom)
                {
                    Debug.LogError("[Caldalin] 创建房间超时");
                    EndCreatingRoomUi(false);
                }
            }
        }

        private static void DoCreateSession(INetworkService networkService,
            CreateSessionProperties createProperties, CreateSessionCallback callback)
        {
            // A synchronous throw from CreateSessionAsync is turned into a SystemIsRunning
            // callback, so callers handle failure in one place.
            try
            {
                networkService.CreateSessionAsync(createProperties, callback);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] CreateSessionAsync 调用失败: {ex.Message}");
                callback?.Invoke(null, new NetworkException(NetworkErrorCode.SystemIsRunning));
            }
        }

        /// <summary>
        /// Used when creation reported a network timeout. It polls every 0.1 s real time for up to
        /// about 2.5 s (25 checks) for a running server with a current session. If one appears, the
        /// result counts as success and the requested map arguments are loaded, since no session
        /// metadata is at hand. Otherwise the original exception is reported.
        /// </summary>
        private static IEnumerator ConfirmCreateAfterReportedFailure(
            NetworkException exception,
            MapAsset.MapType mapType,
            int mapIndex)
        {
            for (float waited = 0f; waited < 2.5f; waited += 0.1f)
            {
                if (BoltNetwork.IsServer &&
                    BoltNetwork.IsRunning &&
                    BoltMatchmaking.CurrentSession != null)
                {
                    break;
                }
                yield return new WaitForSecondsRealtime(0.1f);
            }

            if (BoltNetwork.IsServer &&
                BoltNetwork.IsRunning &&
                BoltMatchmaking.CurrentSession != null)
            {
                Debug.LogWarning("[Caldalin] CreateSession 曾回报失败，但房间已建立，按成功处理");
                EndCreatingRoomUi(true);
                Debug.Log($"[Caldalin] 成功创建带暗号的房间，暗号: {currentRoomPassword}, 地图: {mapType} #{mapIndex}");
                SetRoomStarted(loadMapAfterCreate);

                if (!loadMapAfterCreate)
                {
                    ModLobbyUIManager.ShowLobby();
                }
                else
                {
                    try
                    {
                        GameModeSwitchPatches.EnsureOnlineGameModeState();
                        ServiceLocator.GetService<GameModeService>()?.SetGameMode<OnlineMultiplayerGameMode>();
                        GameModeSwitchPatches.LoadMapByTypeAndIndex(mapType, mapIndex);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"[Caldalin] 加载地图时出错: {ex.Message}\n{ex.StackTrace}");
                    }
                }

                // Same delayed reopen as the normal success path.
                MainThreadDispatch.StartCoroutine(DelayedEnsureRoomOpen());
            }
            else
            {
                // The password is cleared only when the room really failed, so the postfixes stop
                // stamping it.
                currentRoomPassword = string.Empty;
                EndCreatingRoomUi(false, exception);
            }
        }

        private static string ResolveJoinRegion(string regionCode)
        {
            // Null is treated as an empty code. When normalization yields nothing, "asia" is used,
            // so the result is never empty.
            var normalized = RegionFixPatches.NormalizeRegionCode(regionCode ?? "");
            if (!string.IsNullOrEmpty(normalized))
            {
                return normalized;
            }
            return "asia";
        }

        private static bool ClientNeedsRegionSwitch(INetworkService networkService, string regionCode)
        {
            // A switch is needed only while the service runs as a client. When the service is idle
            // or hosting, the join uses the target region directly.
            if (networkService == null || !networkService.IsRunning || !networkService.IsClient)
            {
                return false;
            }
            var currentRegion = RegionFixPatches.NormalizeRegionCode(networkService.RegionCode ?? "");
            var targetRegion = ResolveJoinRegion(regionCode);
            // An unknown current region is treated as "asia". The comparison ignores case. For
            // example, current "EU" against target "asia" returns true, and "ASIA" against "asia"
            // returns false.
            if (string.IsNullOrEmpty(currentRegion))
            {
                currentRegion = "asia";
            }
            return !string.Equals(currentRegion, targetRegion, StringComparison.OrdinalIgnoreCase);
        }

        private static NetworkSession[] GetCachedSessions(INetworkService networkService)
        {
            // Only the concrete NetworkService exposes its cached session list. Any other
            // implementation gets null.
            var concrete = networkService as NetworkService;
            return concrete?.cachedSessions.ToArray();
        }

        /// <summary>
        /// 生成当前房间的JoinCode（类似好友邀请）
        /// </summary>
        public static string GenerateJoinCode(INetworkService networkService, bool logOutput = true)
        {
            // Builds a shareable join code. It needs a service, a running session and a non-empty
            // session id; it returns null otherwise. logOutput false lets callers poll without
            // filling the log.
            if (networkService == null)
            {
                if (logOutput)
                {
                    Debug.LogError("[Caldalin] GenerateJoinCode: networkService 为 null");
                }
                return null;
            }

            // 检查服务状态
            if (!networkService.IsRunning)
            {
                if (logOutput)
                {
                    Debug.LogWarning("[Caldalin] GenerateJoinCode: networkService 未运行，房间可能还未创建完成");
                }
                return null;
            }

            // 检查是否有活动的会话（这是关键检查）
            if (BoltMatchmaking.CurrentSession == null)
            {
                if (logOutput)
                {
                    Debug.LogWarning("[Caldalin] GenerateJoinCode: CurrentSession 为 null，房间可能还未创建完成");
                }
                return null;
            }

            string sessionId = networkService.CurrentSessionId;
            string regionCode = networkService.RegionCode;

            if (string.IsNullOrEmpty(sessionId))
            {
                if (logOutput)
                {
                    Debug.LogWarning("[Caldalin] GenerateJoinCode: CurrentSessionId 为空，房间可能还未创建完成");
                }
                return null;
            }

            try
            {
                // The normalized region goes into the join data, so the code carries a consistent
                // region. The raw value is only logged for comparison.
                var normalizedRegion = RegionFixPatches.NormalizeRegionCode(regionCode ?? "");
                if (logOutput && normalizedRegion != regionCode)
                {
                    Debug.Log($"[Caldalin] GenerateJoinCode: 区域码规范化 {regionCode} -> {normalizedRegion}");
                }

                // 调用 NetworkService 的方法生成 joinData
                byte[] joinData = networkService.GetDataBufferFromSessionInfo(sessionId, normalizedRegion);
                
                // An empty buffer counts as failure, so a join code is never an empty string.
                if (joinData == null || joinData.Length == 0)
                {
                    if (logOutput)
                    {
                        Debug.LogError("[Caldalin] GenerateJoinCode: 无法生成joinData");
                    }
                    return null;
                }

                // 转换为 base64 字符串作为 JoinCode
                string joinCode = Convert.ToBase64String(joinData);
                
                if (logOutput)
                {
                    Debug.Log($"[Caldalin] ✓ 生成JoinCode成功: {joinCode} (SessionId: {sessionId}, Region: {normalizedRegion}, 原始: {regionCode})");
                }
                return joinCode;
            }
            catch (Exception ex)
            {
                if (logOutput)
                {
                    Debug.LogError($"[Caldalin] GenerateJoinCode 错误: {ex.Message}");
                }
                return null;
            }
        }

        /// <summary>
        /// 解析JoinCode获取SessionId和RegionCode
        /// </summary>
        public static bool ParseJoinCode(string joinCode, out string sessionId, out string regionCode)
        {
            // Both out values start as null, so a false result always leaves them null. On success
            // regionCode can still be null or empty, since only sessionId is checked.
            sessionId = null;
            regionCode = null;

            if (string.IsNullOrEmpty(joinCode))
            {
                return false;
            }

            var networkService = ServiceLocator.GetService<INetworkService>();
            if (networkService == null)
            {
                Debug.LogError("[Caldalin] ParseJoinCode: NetworkService为null");
                return false;
            }

            try
            {
                // 作为base64字符串解析（标准JoinCode格式）
                byte[] joinData = Convert.FromBase64String(joinCode);
                if (joinData.Length == 0)
                {
                    return false;
                }

                networkService.GetSessionInfoFromDataBuffer(joinData, ref sessionId, ref regionCode);

                if (string.IsNullOrEmpty(sessionId))
                {
                    Debug.LogError("[Caldalin] ParseJoinCode: sessionId为空");
                    return false;
                }

                Debug.Log($"[Caldalin] 解析JoinCode成功: SessionId={sessionId}, RegionCode={regionCode}");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] ParseJoinCode 错误: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// True only while a join is running and the saved join password has the join-code shape.
        /// CheckSessionJoinable uses it to skip the lock check.
        /// </summary>
        internal static bool IsJoiningByJoinCode()
        {
            return isJoiningRoom && IsJoinCode(currentJoinPassword);
        }

        /// <summary>
        /// A shape test only: the input must decode from base64, and its UTF-8 text must contain
        /// exactly one '|' (Split gives two parts). For example, "abc" is not a multiple of four
        /// characters, so decoding throws and it is treated as an ordinary password.
        /// </summary>
        public static bool IsJoinCode(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }
            
            try
            {
                var decoded = Convert.FromBase64String(input);
                if (decoded == null || decoded.Length == 0)
                {
                    return false;
                }
                var text = System.Text.Encoding.UTF8.GetString(decoded);
                return text.Contains("|") && text.Split('|').Length == 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 根据暗号加入房间（客户端调用）
        /// </summary>
        public static void JoinRoomByPassword(string password, INetworkService networkService)
        {
            // Client entry for a typed password or join code. A join code takes the direct join
            // path. Anything else, or a code that fails to parse, goes to the list search, which
            // matches the password.
            if (networkService == null)
            {
                Debug.LogError("[Caldalin] JoinRoomByPassword: networkService 为 null");
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                Debug.LogWarning("[Caldalin] JoinRoomByPassword: 暗号为空");
                return;
            }

            // 防止重复调用（添加超时检查）
            if (isJoiningRoom)
            {
                // The duplicate guard expires: after 30 s a join still marked as running is
                // treated as stuck, and the new call goes ahead.
                float elapsedTime = Time.realtimeSinceStartup - joinRoomStartTime;
                if (elapsedTime > 30f)
                {
                    // 超过30秒还在加入，可能卡住了，重置并允许重试
                    Debug.LogWarning($"[Caldalin] 加入房间超时（已等待 {elapsedTime:F1} 秒），重置标志并允许重试");
                    isJoiningRoom = false;
                    joinRoomStartTime = 0f;
                }
                else
                {
                    Debug.LogWarning($"[Caldalin] 正在尝试加入房间，忽略重复调用（已等待 {elapsedTime:F1} 秒）");
                    return;
                }
            }

            // 保存目标暗号（原始暗号，不是解析后的sessionId）
            SetTargetRoomPassword(password);

            // 检查暗号是否是JoinCode格式（方式一）
            if (IsJoinCode(password))
            {
                // Passing the original text, not the parsed session id, matters: verification
                // after the join uses IsJoinCode on it to skip the password comparison.
                Debug.Log($"[Caldalin] 检测到JoinCode格式，使用直接加入方式（类似好友邀请）");
                
                // 尝试解析JoinCode
                if (ParseJoinCode(password, out string sessionId, out string regionCode))
                {
                    // NormalizeRegionCode is applied here, and JoinRoomByJoinCodeWithRetry still
                    // passes the result through ResolveJoinRegion.
                    regionCode = RegionFixPatches.NormalizeRegionCode(regionCode ?? "");
                    // 使用解析出的SessionId和RegionCode直接加入（类似好友邀请）
                    JoinRoomByJoinCode(networkService, sessionId, regionCode, password);
                    return;
                }
                else
                {
                    Debug.LogError("[Caldalin] JoinCode解析失败，回退到传统搜索方式");
                    // 解析失败，回退到传统搜索方式
                }
            }

            // 传统方式：通过获取房间列表并匹配暗号（方式二）
            isJoiningRoom = true;
            // The start time feeds the 30 s stale check above.
            joinRoomStartTime = Time.realtimeSinceStartup;
            MainThreadDispatch.StartCoroutine(TryGetSessionsAndJoinCoroutine(networkService, password, 0));
        }

        /// <summary>
        /// 通过JoinCode直接加入房间（类似好友邀请）
        /// </summary>
        private static void JoinRoomByJoinCode(INetworkService networkService, string sessionId, string regionCode, string originalPassword)
        {
            JoinRoomByJoinCodeWithRetry(networkService, sessionId, regionCode, originalPassword, 0);
        }

        /// <summary>
        /// retryCount 0 means a fresh attempt. Only a fresh attempt is blocked by the duplicate
        /// guard, saves the join info, checks the list lock and may switch region; retries go
        /// straight to JoinSessionAsync. Invalid arguments clear all join state.
        /// </summary>
        private static void JoinRoomByJoinCodeWithRetry(INetworkService networkService, string sessionId, string regionCode, string originalPassword, int retryCount)
        {
            if (networkService == null || string.IsNullOrEmpty(sessionId))
            {
                Debug.LogError("[Caldalin] JoinRoomByJoinCodeWithRetry: 参数无效");
                isJoiningRoom = false;
                ClearCurrentJoinInfo();
                return;
            }

            // 防止重复调用（对于重试，允许重试）
            if (isJoiningRoom && retryCount == 0)
            {
                Debug.LogWarning("[Caldalin] 正在尝试加入房间，忽略重复调用");
                return;
            }

            // An empty region falls back to the default, so JoinSessionProperties never gets an
            // empty region from here.
            regionCode = ResolveJoinRegion(regionCode);

            isJoiningRoom = true;
            joinRoomStartTime = Time.realtimeSinceStartup;

            // 保存当前加入信息（用于重试）
            if (retryCount == 0)
            {
                // The saved info lets RetryJoinFromOnJoinRoomFailed repeat this join from outside
                // without the caller's arguments.
                currentJoinSessionId = sessionId;
                currentJoinRegionCode = regionCode;
                currentJoinPassword = originalPassword;
                currentJoinNetworkService = networkService;
                currentJoinRetryCount = 0;
            }
            else
            {
                currentJoinRetryCount = retryCount;
            }

            // A running attempt clears the pending marker, so its own failure can schedule the
            // next retry.
            joinRetryPending = false;

            // 设置targetRoomPassword（确保验证时使用）
            SetTargetRoomPassword(originalPassword);

            // Join codes skip the list lock check. A password or listed id that is locked in the
            // current list stops here, and the popup also clears the join state.
            if (retryCount == 0 && !IsJoinCode(originalPassword) && IsSessionLockedInList(sessionId))
            {
                ShowRoomLockedPopup();
                return;
            }

            // The region switch runs in a coroutine that shuts the client down first. If no runner
            // is available, the join goes ahead without switching.
            if (retryCount == 0 && ClientNeedsRegionSwitch(networkService, regionCode))
            {
                Debug.Log($"[Caldalin] 当前客户端区域与房间不符，先切换到 {regionCode} 再加入");
                var runner = GameModeSwitchPatches.GetCoroutineRunner();
                if (runner != null)
                {
                    runner.StartCoroutine(JoinRoomByJoinCodeWithRegionSwitch(networkService, sessionId, regionCode, originalPassword));
                    return;
                }
            }

            var joinRegion = regionCode;
            if (retryCount > 0)
            {
                Debug.Log($"[Caldalin] 重试加入房间 ({retryCount}/{MAX_JOIN_RETRIES}): SessionId={sessionId}, Region={joinRegion ?? "null(best)"}");
            }
            else
            {
                Debug.Log($"[Caldalin] 使用JoinCode加入房间: SessionId={sessionId}, Region={joinRegion ?? "null(best)"}");
            }

            // 使用JoinSessionAsync直接加入（类似好友邀请，使用指定区域）
            var joinProperties = new JoinSessionProperties(sessionId, joinRegion);
            networkService.JoinSessionAsync(false, joinProperties, (session, exception) =>
            {
                if (exception != null)
                {
                    var innerMsg = exception.InnerException?.Message ?? "";
                    // Any ClientJoinFailed counts as retryable, as do the service-state,
                    // master-server and not-client codes. Other codes, such as a version mismatch,
                    // fail at once.
                    bool isRetryable =
                        (exception.ErrorCode == NetworkErrorCode.ClientJoinFailed &&
                         (innerMsg.Contains("Game does not exist") || innerMsg.Contains("32758"))) ||
                        exception.ErrorCode == NetworkErrorCode.ServiceIsNotInAValidState ||
                        exception.ErrorCode == NetworkErrorCode.NoResponseFromMasterServer ||
                        exception.ErrorCode == NetworkErrorCode.ClientJoinFailed ||
                        exception.ErrorCode == NetworkErrorCode.ClientIsNotClientException;

                    if (isRetryable)
                    {
                        if (retryCount < MAX_JOIN_RETRIES)
                        {
                            // The delay depends on the error: ServiceIsNotInAValidState waits 3 s,
                            // NoResponseFromMasterServer waits 2 s, and the rest wait 1.5 s. With
                            // MAX_JOIN_RETRIES at 5 that is at most 6 attempts.
                            float delay = exception.ErrorCode == NetworkErrorCode.ServiceIsNotInAValidState ? 3f :
                                (exception.ErrorCode == NetworkErrorCode.NoResponseFromMasterServer ? 2f : JOIN_RETRY_INTERVAL_SECONDS);
                            ScheduleJoinRetry(networkService, sessionId, regionCode, originalPassword, retryCount + 1, delay);
                            return;
                        }
                    }

                    Debug.LogError($"[Caldalin] 通过JoinCode加入房间失败: {exception.ErrorCode}");
                    if (exception.InnerException != null)
                    {
                        Debug.LogError($"[Caldalin] 内部异常: {exception.InnerException.Message}");
                    }

                    string errorMsg = exception.InnerException != null ? exception.InnerException.Message : "";

                    // 非JoinCode方式检查房间是否已锁定
                    if (!IsJoinCode(originalPassword) && exception.ErrorCode == NetworkErrorCode.ClientJoinFailed)
                    {
                        if (errorMsg.Contains("Game closed") ||
                            errorMsg.Contains("32764") ||
                            IsSessionLockedInList(sessionId))
                        {
                            ShowRoomLockedPopup();
                            return;
                        }
                    }

                    // Every other final failure just resets the join state and hides the modal,
                    // with no popup.
                    CloseJoinLoadingUi();
                    return;
                }

                if (session != null)
                {
                    Debug.Log($"[Caldalin] ✓ 通过JoinCode成功加入房间: {session.Id}");
                    // Join info is cleared before verification, so a later patch-driven
                    // RetryJoinFromOnJoinRoomFailed finds nothing to retry.
                    ClearCurrentJoinInfo();
                    isJoiningRoom = false;
                    joinRoomStartTime = 0f;
                    // 通过JoinCode加入时不需要验证暗号（JoinCode包含完整的连接信息）
                    // 但如果原始暗号格式不是JoinCode，则需要验证
                    VerifyPasswordAfterJoin(originalPassword);
                }
                else
                {
                    Debug.LogError("[Caldalin] 通过JoinCode加入房间失败: session为null");
                    ClearCurrentJoinInfo();
                    isJoiningRoom = false;
                    joinRoomStartTime = 0f;
                }
            });
        }

        // 重试相关常量
        private const int MAX_JOIN_RETRIES = 5;
        /// <summary>
        /// Default retry delay for direct joins and patch-driven retries.
        /// </summary>
        private const float JOIN_RETRY_INTERVAL_SECONDS = 1.5f;
        /// <summary>
        /// Wait before each retried list search in TryGetSessionsAndJoinCoroutine.
        /// </summary>
        private const float RETRY_DELAY = 2f;
        /// <summary>
        /// How long the list search waits for the concrete service to report Idle, checked every
        /// 0.5 s.
        /// </summary>
        private const float NETWORK_SERVICE_IDLE_TIMEOUT_SECONDS = 3f;
        /// <summary>
        /// Set while a retry coroutine is waiting. It keeps the join callback and the patch-driven
        /// retry from both scheduling for the same failure.
        /// </summary>
        private static bool joinRetryPending = false;

        /// <summary>
        /// 安排加入重试
        /// </summary>
        private static void ScheduleJoinRetry(INetworkService networkService, string sessionId, string regionCode, string originalPassword, int retryCount, float delay)
        {
            // A second request while one is pending is dropped, even if it carries a different
            // delay or count.
            if (!joinRetryPending)
            {
                joinRetryPending = true;
                Debug.LogWarning($"[Caldalin] 加入失败，{delay}秒后重试 ({retryCount}/{MAX_JOIN_RETRIES})");
                MainThreadDispatch.StartCoroutine(DelayedRetryJoinRoomByJoinCode(networkService, sessionId, regionCode, originalPassword, retryCount, delay));
            }
        }

        /// <summary>
        /// 延迟重试加入房间（协程实现）
        /// </summary>
        private static System.Collections.IEnumerator DelayedRetryJoinRoomByJoinCode(INetworkService networkService, string sessionId, string regionCode, string originalPassword, int retryCount, float delay)
        {
            // Uses scaled game time, unlike the real-time waits of room creation. The pending
            // marker is cleared before the retry, so that attempt can schedule another.
            yield return new UnityEngine.WaitForSeconds(delay);
            joinRetryPending = false;
            JoinRoomByJoinCodeWithRetry(networkService, sessionId, regionCode, originalPassword, retryCount);
        }

        /// <summary>
        /// 清除当前加入信息
        /// </summary>
        private static void ClearCurrentJoinInfo()
        {
            // Also clears the pending marker. A retry coroutine already waiting still runs,
            // because it holds its own copy of the arguments.
            currentJoinSessionId = null;
            currentJoinRegionCode = null;
            currentJoinPassword = null;
            currentJoinNetworkService = null;
            currentJoinRetryCount = 0;
            joinRetryPending = false;
        }

        /// <summary>
        /// 供补丁调用的重试方法
        /// </summary>
        public static void RetryJoinFromOnJoinRoomFailed()
        {
            // Retries using the info saved by the fresh attempt, with the saved count plus one and
            // the default delay. After 5 retries it gives up and clears the join state. It does
            // nothing if no join is saved or a retry is already pending.
            if (!joinRetryPending && currentJoinNetworkService != null && !string.IsNullOrEmpty(currentJoinSessionId))
            {
                if (currentJoinRetryCount < MAX_JOIN_RETRIES)
                {
                    ScheduleJoinRetry(currentJoinNetworkService, currentJoinSessionId, currentJoinRegionCode,
                        currentJoinPassword, currentJoinRetryCount + 1, JOIN_RETRY_INTERVAL_SECONDS);
                }
                else
                {
                    ClearCurrentJoinInfo();
                    isJoiningRoom = false;
                }
            }
        }

        /// <summary>
        /// Leaves the current client connection before joining a room in another region. It waits
        /// up to 5 s for the shutdown, continues even if the service still runs, and then waits 2 s
        /// more before joining.
        /// </summary>
        private static IEnumerator JoinRoomByJoinCodeWithRegionSwitch(INetworkService networkService, string sessionId, string regionCode, string originalPassword)
        {
            Debug.Log("[Caldalin] JoinRoomByJoinCodeWithRegionSwitch: 开始区域切换流程");

            // 如果当前是客户端连接状态，先关闭
            if (networkService.IsRunning && networkService.IsClient)
            {
                Debug.Log("[Caldalin] 正在关闭客户端以切换区域...");
                bool shutdownComplete = false;
                
                networkService.ShutdownAsync(exception => {
                    shutdownComplete = true;
                    if (exception != null)
                    {
                        Debug.LogWarning($"[Caldalin] 客户端关闭时出现异常: {exception.ErrorCode}");
                    }
                    else
                    {
                        Debug.Log("[Caldalin] 客户端已关闭");
                    }
                });
                
                // 等待关闭完成（最多5秒）
                float waitStartTime = Time.realtimeSinceStartup;
                // The loop ends as soon as the callback fires or the service stops running,
                // whichever comes first.
                while (!shutdownComplete && networkService.IsRunning && (Time.realtimeSinceStartup - waitStartTime) < 5f)
                {
                    yield return new WaitForSeconds(0.1f);
                }
                
                if (networkService.IsRunning)
                {
                    Debug.LogWarning("[Caldalin] 客户端关闭超时，但继续尝试加入");
                }
                else
                {
                    Debug.Log("[Caldalin] 客户端已成功关闭");
                }
                
                // 额外等待一小段时间确保网络完全关闭
                yield return new WaitForSeconds(2f);
            }

            // 现在加入目标房间
            Debug.Log($"[Caldalin] 准备加入房间: SessionId={sessionId}, RegionCode={regionCode}");
            var joinProperties = new JoinSessionProperties(sessionId, regionCode);
            networkService.JoinSessionAsync(false, joinProperties, (session, exception) =>
            {
                // The join flags are cleared before the result is handled, so a success or a null
                // session both leave no join running.
                isJoiningRoom = false;
                joinRoomStartTime = 0f;
                
                if (exception != null)
                {
                    Debug.LogError($"[Caldalin] 通过JoinCode加入房间失败（区域切换后）: {exception.ErrorCode}");
                    if (exception.InnerException != null)
                    {
                        Debug.LogError($"[Caldalin] 内部异常: {exception.InnerException.Message}");
                    }
                    // 如果失败，安排重试
                    ScheduleJoinRetry(networkService, sessionId, regionCode, originalPassword, 1, 2f);
                    return;
                }

                if (session != null)
                {
                    Debug.Log($"[Caldalin] ✓✓ 通过JoinCode成功加入房间（区域切换后）: {session.Id}");
                    VerifyPasswordAfterJoin(originalPassword);
                }
                else
                {
                    Debug.LogError("[Caldalin] 通过JoinCode加入房间失败（区域切换后）: session为null");
                }
            });
        }

        /// <summary>
        /// JoinSessionAsync 超时协程，防止回调永远不到导致卡死
        /// </summary>
        private static System.Collections.IEnumerator JoinSessionTimeoutCoroutine()
        {
            // Watchdog for the list-search join. It checks once a second and clears the join flags
            // if no callback has cleared them within MAX_JOIN_WAIT_SECONDS. It stops early once
            // isJoiningRoom drops.
            float startTime = Time.realtimeSinceStartup;
            
            while (isJoiningRoom && (Time.realtimeSinceStartup - startTime) < MAX_JOIN_WAIT_SECONDS)
            {
                yield return new WaitForSeconds(1f);
            }
            
            // 如果超时了，重置标志
            if (isJoiningRoom)
            {
                Debug.LogError($"[Caldalin] JoinSessionAsync 回调超时（等待了 {MAX_JOIN_WAIT_SECONDS} 秒），重置 isJoiningRoom 标志");
                isJoiningRoom = false;
                joinRoomStartTime = 0f;
            }
        }

        /// <summary>
        /// 协程：尝试获取房间列表并加入（支持重试）
        /// </summary>
        private static System.Collections.IEnumerator TryGetSessionsAndJoinCoroutine(INetworkService networkService, string password, int retryCount)
        {
            // 如果是重试，等待一段时间
            if (retryCount > 0)
            {
                // Retries of the whole search, not only the join call, wait RETRY_DELAY first.
                Debug.LogWarning($"[Caldalin] 等待 {RETRY_DELAY} 秒后重试 ({retryCount}/{MAX_JOIN_RETRIES})");
                yield return new WaitForSeconds(RETRY_DELAY);
            }

            // Gives the concrete service up to 3 s to become Idle before listing. Other
            // implementations skip the wait.
            var concreteService = networkService as NetworkService;
            for (float idleWait = 0f; idleWait < NETWORK_SERVICE_IDLE_TIMEOUT_SECONDS; idleWait += 0.5f)
            {
                if (concreteService == null || concreteService.state == NetworkService.State.Idle)
                {
                    break;
                }
                yield return new WaitForSeconds(0.5f);
            }
            
            bool callbackInvoked = false;
            NetworkSession[] sessionsResult = null;
            NetworkException exceptionResult = null;

            // A service hosting a room cannot list rooms, so a SystemIsRunning result is made up
            // locally without calling the service.
            if (networkService.IsRunning && !networkService.IsClient)
            {
                Debug.LogWarning("[Caldalin] 服务正在运行但不是客户端，无法获取房间列表（SystemIsRunning）");
                exceptionResult = new NetworkException(NetworkErrorCode.SystemIsRunning);
                callbackInvoked = true;
            }
            else
            {
                networkService.GetSessionsAsync((sessions, exception) =>
                {
                    sessionsResult = sessions;
                    exceptionResult = exception;
                    callbackInvoked = true;
                });
            }

            // 等待回调返回（最多15秒）
            float elapsed = 0f;
            // The callback may come back on a later frame. It is polled every 0.1 s for up to 15
            // s, and a timeout restarts the search until the retry limit is reached.
            while (!callbackInvoked && elapsed < 15f)
            {
                yield return new WaitForSeconds(0.1f);
                elapsed += 0.1f;
            }

            if (!callbackInvoked)
            {
                Debug.LogError($"[Caldalin] GetSessionsAsync 回调超时（等待了 {elapsed} 秒）");
                if (retryCount < MAX_JOIN_RETRIES)
                {
                    MainThreadDispatch.StartCoroutine(TryGetSessionsAndJoinCoroutine(networkService, password, retryCount + 1));
                }
                else
                {
                    isJoiningRoom = false;
                }
                yield break;
            }

            // A client whose listing reports SystemIsRunning falls back to the service's cached
            // sessions, when any exist, and goes on as if the listing had succeeded.
            if (exceptionResult != null &&
                exceptionResult.ErrorCode == NetworkErrorCode.SystemIsRunning &&
                networkService.IsClient)
            {
                var cachedSessions = GetCachedSessions(networkService);
                if (cachedSessions != null && cachedSessions.Length > 0)
                {
                    sessionsResult = cachedSessions;
                    exceptionResult = null;
                }
            }

            if (exceptionResult != null)
            {
                // The join flag is dropped before any retry. Retries restart this coroutine
                // directly, so the duplicate guard in JoinRoomByPassword does not block them.
                isJoiningRoom = false;
                
                // ServiceIsNotInAValidState 和 SystemIsRunning 通常是暂时的问题，值得重试
                if (exceptionResult.ErrorCode == NetworkErrorCode.ServiceIsNotInAValidState || 
                    exceptionResult.ErrorCode == NetworkErrorCode.SystemIsRunning)
                {
                    if (retryCount < MAX_JOIN_RETRIES)
                    {
                        Debug.LogWarning($"[Caldalin] 服务状态异常 ({exceptionResult.ErrorCode})，稍后重试 ({retryCount + 1}/{MAX_JOIN_RETRIES})");
                        MainThreadDispatch.StartCoroutine(TryGetSessionsAndJoinCoroutine(networkService, password, retryCount + 1));
                        yield break;
                    }
                }
                
                Debug.LogError($"[Caldalin] 获取房间列表失败: {exceptionResult.ErrorCode}");
                yield break;
            }

            if (sessionsResult == null || sessionsResult.Length == 0)
            {
                Debug.LogWarning("[Caldalin] 未找到任何房间");
                isJoiningRoom = false;
                yield break;
            }

            // 根据暗号硬匹配查找房间
            var availableSessions = sessionsResult.Where(s => s != null).ToList();
            var targetSession = FindSessionByPassword(availableSessions, password);

            if (targetSession == null)
            {
                Debug.LogWarning($"[Caldalin] 未找到暗号为 '{password}' 的房间");
                isJoiningRoom = false;
                yield break;
            }

            // 额外验证：检查房间是否可加入
            if (!CheckSessionJoinable(targetSession))
            {
                Debug.LogWarning($"[Caldalin] 房间 {targetSession.Id} 不可加入（可能已满或已关闭）");
                isJoiningRoom = false;
                yield break;
            }

            Debug.Log($"[Caldalin] 找到房间: {targetSession.Id}，准备加入");

            // 设置加入超时检查（在JoinSessionAsync之前启动）
            MainThreadDispatch.StartCoroutine(JoinSessionTimeoutCoroutine());

            // 使用JoinSessionProperties加入目标房间
            networkService.JoinSessionAsync(false, new JoinSessionProperties(targetSession.Id, null), (joinedSession, joinException) =>
            {
                joinRoomStartTime = 0f;
                isJoiningRoom = false;
                if (joinException != null)
                {
                    Debug.LogError($"[Caldalin] 加入房间失败: {joinException.ErrorCode} - {GetJoinErrorMessage(joinException.ErrorCode)}");
                    if (joinException.InnerException != null)
                    {
                        Debug.LogError($"[Caldalin] 内部异常: {joinException.InnerException.Message}");
                    }

                    // ClientJoinFailed 是暂时性错误，值得重试
                    if (joinException.ErrorCode == NetworkErrorCode.ClientJoinFailed)
                    {
                        if (retryCount < MAX_JOIN_RETRIES)
                        {
                            MainThreadDispatch.StartCoroutine(TryGetSessionsAndJoinCoroutine(networkService, password, retryCount + 1));
                            return;
                        }
                    }
                }
                else
                {
                    Debug.Log($"[Caldalin] 成功加入房间: {targetSession.Id}");
                    // 验证暗号（双重验证，确保加入的是正确的房间）
                    VerifyPasswordAfterJoin(password);
                }
            });
        }

        /// <summary>
        /// 验证加入房间后的暗号
        /// </summary>
        private static void VerifyPasswordAfterJoin(string expectedPassword)
        {
            // Only Photon sessions are checked. Any other session type is accepted without a
            // check.
            var session = BoltMatchmaking.CurrentSession;
            if (session == null || !(session is UdpKit.Platform.Photon.PhotonSession))
            {
                return;
            }

            string actualPassword = ReadSessionPassword();

            // A room with a password rejects a client that supplied none and accepts any join-code
            // text without comparing. Otherwise the comparison ignores case, so "Abc" matches
            // "abc". Every rejection disconnects after a 0.5 s delay.
            if (!string.IsNullOrEmpty(actualPassword))
            {
                if (string.IsNullOrEmpty(expectedPassword))
                {
                    Debug.LogError("[Caldalin] 房间需要暗号，但客户端没有提供暗号（可能是通过官方联机直接加入），断开连接");
                    DisconnectFromSession();
                    return;
                }

                // 如果是使用 JoinCode 加入的，不需要验证暗号（JoinCode 包含完整的连接信息，等同于好友邀请）
                if (IsJoinCode(expectedPassword))
                {
                    Debug.Log($"[Caldalin] 检测到使用 JoinCode ({expectedPassword}) 加入，跳过密码匹配验证");
                    return;
                }
                
                // 比较暗号（不区分大小写）
                if (!actualPassword.Equals(expectedPassword, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogError($"[Caldalin] 房间暗号不匹配！期望: {expectedPassword}, 实际: {actualPassword}，断开连接");
                    DisconnectFromSession();
                }
                else
                {
                    Debug.Log("[Caldalin] 房间暗号验证通过！");

                    // After a match, a client sends the mod handshake and marks every current
                    // connection authorized, then drops the pending password.
                    if (BoltNetwork.IsClient)
                    {
                        Debug.Log("[Caldalin] 验证通过，发送 Mod 握手包以维持连接");
                        ChatSystem.SendHandshake();
                    }

                    // 客户端验证通过后，授权对应连接
                    if (BoltNetwork.IsClient && BoltNetwork.IsConnected)
                    {
                        try
                        {
                            var connections = BoltNetwork.Connections;
                            if (connections != null)
                            {
                                foreach (var connection in connections)
                                {
                                    if (connection != null)
                                    {
                                        MarkConnectionAuthorized(connection.ConnectionId);
                                        Debug.Log($"[Caldalin] 客户端：暗号验证通过，连接 {connection.ConnectionId} 已授权");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning($"[Caldalin] 标记连接授权时出错: {ex.Message}");
                        }
                    }

                    // 清理临时暗号，避免残留影响后续连接
                    pendingJoinPassword = string.Empty;
                }
            }
            else
            {
                // A room without a password accepts anyone. Clients still send the handshake.
                Debug.Log("[Caldalin] 房间没有设置暗号，允许加入");
                
                if (BoltNetwork.IsClient)
                {
                    Debug.Log("[Caldalin] 发送 Mod 握手包以维持连接");
                    ChatSystem.SendHandshake();
                }

                // 清理临时暗号
                pendingJoinPassword = string.Empty;
            }
        }

        /// <summary>
        /// 验证当前连接的暗号
        /// </summary>
        public static void VerifyCurrentConnectionPassword()
        {
            // 优先使用 pendingJoinPassword（用户正在加入的暗号）
            string passwordToVerify = pendingJoinPassword;
            // The pending password is tried first, then the target password. If neither exists,
            // the client is disconnected only when the room reports a password.
            if (string.IsNullOrEmpty(passwordToVerify))
            {
                passwordToVerify = targetRoomPassword;
            }

            if (string.IsNullOrEmpty(passwordToVerify))
            {
                // 如果没有暗号，但房间需要暗号，则断开连接
                var session = BoltMatchmaking.CurrentSession;
                if (session != null && session is UdpKit.Platform.Photon.PhotonSession)
                {
                    // GetCurrentRoomPassword reads only the session property on a client, so a
                    // room whose property has not arrived yet is not treated as protected.
                    string actualPassword = GetCurrentRoomPassword();
                    if (!string.IsNullOrEmpty(actualPassword))
                    {
                        Debug.LogError("[Caldalin] 房间需要暗号，但客户端没有提供暗号（可能是通过官方联机直接加入），断开连接");
                        DisconnectFromSession();
                    }
                }
                return;
            }

            // 执行暗号验证
            VerifyPasswordAfterJoin(passwordToVerify);
        }

        /// <summary>
        /// 客户端验证未通过时断开连接
        /// </summary>
        private static void DisconnectFromSession()
        {
            // The disconnect waits 0.5 s in a coroutine, so the verification call and its logging
            // finish before the service shuts down.
            try
            {
                // 延迟断开连接，确保验证逻辑完成
                MainThreadDispatch.StartCoroutine(DelayedDisconnectCoroutine());
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] DisconnectFromSession 错误: {ex.Message}");
            }
        }

        private static System.Collections.IEnumerator DelayedDisconnectCoroutine()
        {
            yield return new WaitForSeconds(0.5f);
            DoDisconnect();
        }

        private static void DoDisconnect()
        {
            // Without a network service it shuts Bolt down directly, and only if Bolt is running.
            var networkService = ServiceLocator.GetService<INetworkService>();
            if (networkService == null)
            {
                // 尝试直接使用 BoltNetwork
                if (BoltNetwork.IsRunning)
                {
                    BoltNetwork.Shutdown();
                }
                return;
            }

            Debug.Log("[Caldalin] 正在断开连接（暗号验证失败）...");
            networkService.ShutdownAsync(exception =>
            {
                if (exception != null)
                {
                    Debug.LogError($"[Caldalin] 断开连接时出错: {exception.ErrorCode}");
                }
            });
        }

        /// <summary>
        /// 检查房间是否可加入
        /// </summary>
        private static bool CheckSessionJoinable(NetworkSession session)
        {
            // Joinable unless the room is locked, or it has no password and is closed or hidden. A
            // passworded room skips the open and visible checks: IsOpen false with a stored
            // password still returns true.
            if (session == null) return false;

            bool hasPassword = !string.IsNullOrEmpty(
                RoomProps.ReadString(RoomProps.FindListed(session.Id)?.Properties, ROOM_PASSWORD_KEY));

            // Join-code joins skip the lock checks. Otherwise a lock in the current list or in the
            // session itself rejects the room.
            if (!IsJoiningByJoinCode() &&
                (IsSessionLockedInList(session.Id) || RoomOpenPatches.IsPropertiesLocked(session)))
            {
                Debug.LogWarning($"[Caldalin] 房间 {session.Id} 已锁定");
                return false;
            }

            if (!session.IsOpen && !hasPassword)
            {
                Debug.LogWarning($"[Caldalin] 房间 {session.Id} 已关闭");
                return false;
            }

            if (!session.IsVisible && !hasPassword)
            {
                Debug.LogWarning($"[Caldalin] 房间 {session.Id} 不可见");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a join error code to a log message. Codes not listed fall back to a text that
        /// includes the code.
        /// </summary>
        private static string GetJoinErrorMessage(NetworkErrorCode errorCode)
        {
            switch (errorCode)
            {
                case NetworkErrorCode.ClientJoinFailed:
                    return "无法连接到房间（房间可能已满、已关闭或不存在）";
                case NetworkErrorCode.JoinSessionFailed:
                    return "无法连接到平台会话";
                case NetworkErrorCode.ServiceIsNotInAValidState:
                    return "服务繁忙，请稍后重试";
                case NetworkErrorCode.SessionDataMissing:
                    return "无法获取加入数据";
                default:
                    return $"未知错误: {errorCode}";
            }
        }

        private static IEnumerator DelayedEnsureRoomOpen()
        {
            // Scaled-time delay before the open check, giving the session update time to settle.
            yield return new WaitForSeconds(0.5f);
            EnsureRoomStaysOpen();
        }

        private static IEnumerator DelayedEnsureRoomVisible()
        {
            yield return new WaitForSeconds(0.3f);
            EnsureRoomVisible();
        }

        /// <summary>
        /// 确保房间处于开启状态
        /// </summary>
        private static void EnsureRoomVisible()
        {
            // Only IsOpen is checked and set here; IsVisible is left as it is. It runs only on a
            // running server with a current room token.
            var roomProps = RoomProps.CurrentToken();
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning && roomProps != null && !roomProps.IsOpen)
            {
                roomProps.IsOpen = true;
                BoltMatchmaking.UpdateSession(roomProps);
            }
        }

        /// <summary>
        /// 确保房间保持开启状态（满人自动关闭的补救）
        /// </summary>
        private static void EnsureRoomStaysOpen()
        {
            // Reopens the room only when there is a free slot. For example, 3 of 8 connections
            // with IsOpen false gets reopened, while 8 of 8 stays closed.
            var session = BoltMatchmaking.CurrentSession;
            var roomProps = RoomProps.CurrentToken();
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || session == null || roomProps == null)
            {
                return;
            }

            // 如果房间因服务器自动设置满而关闭了，但实际上还有空位，强制开启
            if (session.ConnectionsCurrent < session.ConnectionsMax && !roomProps.IsOpen)
            {
                roomProps.IsOpen = true;
                BoltMatchmaking.UpdateSession(roomProps);
                Debug.Log($"[Caldalin] EnsureRoomStaysOpen: 强制设置 IsOpen = true ({session.ConnectionsCurrent}/{session.ConnectionsMax})");
            }
        }

        /// <summary>
        /// 根据暗号查找房间
        /// </summary>
        private static NetworkSession FindSessionByPassword(List<NetworkSession> sessions, string password)
        {
            // Matching uses the listed properties looked up by session id. It prefers rooms that
            // are open and visible, and falls back to visible rooms only when none are open. The
            // first case-insensitive match wins, and rooms without a password never match.
            if (sessions == null || sessions.Count == 0)
            {
                return null;
            }

            // 使用硬匹配：只匹配 IsOpen && IsVisible 的房间
            // 如果没有完全匹配的房间，再尝试 IsVisible 的房间
            var availableSessions = sessions.Where(s => s.IsOpen && s.IsVisible).ToList();
            if (availableSessions.Count == 0)
            {
                availableSessions = sessions.Where(s => s.IsVisible).ToList();
            }

            // 先查找有暗号的房间进行匹配
            foreach (var session in availableSessions)
            {
                string sessionPassword = RoomProps.ReadString(RoomProps.FindListed(session.Id)?.Properties, ROOM_PASSWORD_KEY);
                if (!string.IsNullOrEmpty(sessionPassword))
                {
                    if (sessionPassword.Equals(password, StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.Log($"[Caldalin] 找到匹配暗号的房间: {session.Id}");
                        return session;
                    }
                }
            }

            // 注意：不回退匹配无暗号的房间，因为这会导致错误加入
            Debug.LogWarning($"[Caldalin] 未找到匹配暗号 '{password}' 的房间");

            return null;
        }

        /// <summary>
        /// 从房间属性中获取暗号
        /// </summary>
        private static string GetPasswordFromRoomProperties(object roomProperties)
        {
            // Unlike RoomProps.ReadString, it never returns null.
            var password = RoomProps.ReadString(roomProperties, ROOM_PASSWORD_KEY);
            return password != null ? password : string.Empty;
        }

        private static void CreateSessionFromInfoPostfix(NetworkService __instance)
        {
            // Harmony passes the patched NetworkService as __instance, and its StartCoroutine runs
            // the delayed write. Nothing starts when no creation password is pending.
            if (!string.IsNullOrEmpty(currentRoomPassword))
            {
                Debug.Log($"[Caldalin] CreateSessionFromInfoPostfix: 房间创建完成，准备设置暗号");
                __instance.StartCoroutine(SetPasswordAfterSessionCreated());
            }
        }

        /// <summary>
        /// 在会话创建后设置暗号（延迟较长时间确保房间完全初始化）
        /// </summary>
        private static System.Collections.IEnumerator SetPasswordAfterSessionCreated()
        {
            // Waits 3 s in scaled time, and stops if this machine is no longer the server or the
            // password was cleared in the meantime.
            yield return new WaitForSeconds(3f);

            if (!BoltNetwork.IsServer || string.IsNullOrEmpty(currentRoomPassword))
            {
                yield break;
            }

            // If the session is still missing, it waits one extra second once, with no loop. The
            // token check below decides whether to continue.
            if (BoltMatchmaking.CurrentSession == null)
            {
                yield return new WaitForSeconds(1f);
            }

            var roomProps = RoomProps.CurrentToken();
            if (roomProps == null)
            {
                Debug.LogWarning("[Caldalin] SetPasswordAfterSessionCreated: 当前会话没有房间属性，跳过设置暗号");
                yield break;
            }

            {
                // 保存暗号到BoltNetwork的会话数据中，确保客户端可以获取
                string currentPassword = RoomProps.ReadString(roomProps, ROOM_PASSWORD_KEY);
                // The password is written only when it is missing or differs beyond case, so a
                // stored "ABC" is not rewritten for "abc". Writing also reopens the room.
                if (string.IsNullOrEmpty(currentPassword) || !currentPassword.Equals(currentRoomPassword, StringComparison.OrdinalIgnoreCase))
                {
                    roomProps.IsOpen = true;
                    roomProps.AddRoomProperty(ROOM_PASSWORD_KEY, currentRoomPassword, true);
                    BoltMatchmaking.UpdateSession(roomProps);
                    Debug.Log($"[Caldalin] 已设置房间暗号: {currentRoomPassword}");
                }
            }

            // It reopens the room at once if slots are free, and again through the delayed IsOpen
            // check 0.3 s later.
            EnsureRoomStaysOpen();
            MainThreadDispatch.StartCoroutine(DelayedEnsureRoomVisible());
        }

        /// <summary>
        /// 在会话创建后延迟更新房间属性
        /// </summary>
        public static IEnumerator DelayedUpdateRoomPropertiesAfterCreated(UdpSession session)
        {
            // Public version of the delayed property write, for a session handed in by the caller.
            // After 2.5 s it works only on a server that still has a password.
            yield return new WaitForSeconds(2.5f);

            if (!BoltNetwork.IsServer || string.IsNullOrEmpty(currentRoomPassword))
            {
                yield break;
            }

            // The current session is preferred over the one passed in. HostData must be non-empty,
            // because the room token is read from it.
            var currentSession = BoltMatchmaking.CurrentSession ?? session;
            if (currentSession == null || currentSession.HostData == null || currentSession.HostData.Length == 0)
            {
                yield break;
            }

            var roomProps = BoltUtils.GetProtocolToken(currentSession) as PhotonRoomProperties;
            if (roomProps != null)
            {
                roomProps.IsVisible = true;
                roomProps.IsOpen = true;
                roomProps.AddRoomProperty(ROOM_PASSWORD_KEY, currentRoomPassword, true);
                // The lock flag follows the current manual-close state instead of always starting
                // unlocked as in the creation postfix.
                roomProps.AddRoomProperty("MP16_Locked", RoomOpenPatches.IsManuallyClosed ? 1 : 0, true);
                BoltMatchmaking.UpdateSession(roomProps);
            }
        }

        /// <summary>
        /// Harmony passes the converted token as __result. While a creation password is set, every
        /// converted token is forced visible and open and gets the full property set. Clearing
        /// currentRoomPassword stops this stamping.
        /// </summary>
        private static void ConvertRoomPropertiesPostfix(PhotonRoomProperties __result)
        {
            if (string.IsNullOrEmpty(currentRoomPassword) || __result == null)
            {
                return;
            }

            __result.IsVisible = true;
            __result.IsOpen = true;
            __result.AddRoomProperty(ROOM_PASSWORD_KEY, currentRoomPassword, true);
            __result.AddRoomProperty(ROOM_MOD_KEY, 1, true);
            // The started flag mirrors the pending creation's load choice, so a lobby room created
            // with loadMap false is published as not started.
            __result.AddRoomProperty(ROOM_STARTED_KEY, loadMapAfterCreate ? 1 : 0, true);
            __result.AddRoomProperty("MP16_Locked", 0, true);
            __result.AddRoomProperty("MP16_Mode", (int)GameRoomModeState.Selected, true);
        }

        public static bool CheckRoomPassword(object session, string password)
        {
            // Checks the listed Photon properties first. A stored password there decides the
            // result alone, with case ignored.
            string roomPassword = RoomProps.ReadString((session as UdpKit.Platform.Photon.PhotonSession)?.Properties, ROOM_PASSWORD_KEY);
            if (!string.IsNullOrEmpty(roomPassword))
            {
                return roomPassword.Equals(password, StringComparison.OrdinalIgnoreCase);
            }

            // Without a listed password it falls back to the session's protocol token. A token
            // with no password accepts any input, and a session with no readable token returns
            // false.
            var photonSession = session as UdpSession;
            IProtocolToken token = photonSession != null ? BoltUtils.GetProtocolToken(photonSession) : null;
            var roomPropertiesToken = token as PhotonRoomProperties;
            if (roomPropertiesToken != null)
            {
                string storedPassword = RoomProps.ReadString(roomPropertiesToken, ROOM_PASSWORD_KEY);
                return string.IsNullOrEmpty(storedPassword) || storedPassword.Equals(password, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Host-side creation password. The postfixes and delayed writes stamp it only while it is
        /// non-empty.
        /// </summary>
        private static string currentRoomPassword = string.Empty;
        /// <summary>
        /// Client's last requested password or join code, used by VerifyCurrentConnectionPassword
        /// when no pending value is set.
        /// </summary>
        private static string targetRoomPassword = string.Empty;
        /// <summary>
        /// Password of the join in progress. It is preferred in verification and cleared after a
        /// successful or password-free check.
        /// </summary>
        private static string pendingJoinPassword = string.Empty;
        /// <summary>
        /// Shared guard for both join paths. The join callbacks, the failure exits and the 30 s
        /// watchdogs clear it.
        /// </summary>
        private static bool isJoiningRoom = false;
        
        // 最大等待 JoinSessionAsync 回调的时间（秒），防止永久卡死
        private const float MAX_JOIN_WAIT_SECONDS = 30f;
        /// <summary>
        /// Real-time start of the current join, used by the 30 s stale check in JoinRoomByPassword.
        /// Zero means no join is being timed.
        /// </summary>
        private static float joinRoomStartTime = 0f;
        
        // 重试相关的变量
        private static string currentJoinSessionId = null;
        /// <summary>
        /// Saved together with the session id by a fresh direct join. ClearCurrentJoinInfo resets
        /// all of them and the retry count, which the patch-driven retry uses.
        /// </summary>
        private static string currentJoinRegionCode = null;
        private static string currentJoinPassword = null;
        private static INetworkService currentJoinNetworkService = null;
        private static int currentJoinRetryCount = 0;
        
        // 记录已授权的连接ID（已通过暗号验证的连接）
        private static HashSet<uint> authorizedConnections = new HashSet<uint>();
    }
}
