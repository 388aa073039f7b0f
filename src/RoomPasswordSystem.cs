using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using TFBGames;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using Photon.Bolt.Utils;
using Landfall.TABS.GameMode;
using UdpKit;

namespace Caldalin
{
    /// <summary>
    /// Static so that the Harmony postfixes, coroutines and UI callers all share one set of room
    /// and join state; nothing here is per-instance.
    /// </summary>
    internal static class RoomPasswordSystem
    {
        /// <summary>
        /// Room property key holding the host's password. It is added with the third
        /// AddRoomProperty argument set to true, and clients read it from raw session properties in
        /// FindSessionByPassword and CheckSessionJoinable without joining first.
        /// </summary>
        internal const string ROOM_PASSWORD_KEY = "MP16_Password";
        /// <summary>
        /// Written as the int 1 both when a room is converted in ConvertRoomPropertiesPostfix and
        /// whenever SetRoomStarted runs, so every room this host publishes carries it.
        /// </summary>
        internal const string ROOM_MOD_KEY = "MP16_Mod";
        /// <summary>
        /// Stored as the int 1 or 0. IsCurrentRoomStarted treats any non-empty value other than "0"
        /// as started, so a room that lacks the key counts as not started.
        /// </summary>
        internal const string ROOM_STARTED_KEY = "MP16_Started";

        /// <summary>
        /// True from the moment a create request passes its guards until EndCreatingRoomUi runs. It
        /// rejects repeated create clicks, and the creation coroutine polls it, so clearing it
        /// through CancelCreatingRoom ends the shutdown waits and the 15-second watchdog early.
        /// </summary>
        private static bool isCreatingRoom;
        /// <summary>
        /// Keeps ShowCreatingRoomWaitPopup from opening a second wait popup; it is only set after
        /// the popup call returns without throwing.
        /// </summary>
        private static bool creatingRoomPopupShown;
        /// <summary>
        /// Local "game started" flag. IsCurrentRoomStarted checks it before the room property, so
        /// it answers true before the property update has reached the room. It also gates the
        /// delayed map-start resends and SendMapStartToConnectionIfNeeded.
        /// </summary>
        private static bool localRoomStarted;
        /// <summary>
        /// Map type stored as its int value by StartGameWithMap, together with the index below, so
        /// that resends and late joiners get exactly the map that was broadcast first.
        /// </summary>
        private static int startedMapType;
        private static int startedMapIndex;
        /// <summary>
        /// Set when this client has loaded the host's start map. It is cleared by ResetLobbyState,
        /// ClearClientLoadedStartMap and SetRoomStarted(false).
        /// </summary>
        private static bool clientLoadedStartMap;
        /// <summary>
        /// Ensures that at most one delayed join retry is queued at a time. Both the join callback
        /// and RetryJoinFromOnJoinRoomFailed may try to schedule one for the same failure.
        /// </summary>
        private static bool joinRetryPending;

        /// <summary>
        /// Read-only view for UI code that needs to know whether a create request is still running.
        /// </summary>
        public static bool IsCreatingRoom => isCreatingRoom;

        /// <summary>Client has loaded the map after host start.</summary>
        public static bool HasClientLoadedStartMap => clientLoadedStartMap;

        /// <summary>Host: name of the started map (from ContentDatabase; empty if not found).</summary>
        public static string GetStartedMapName() => startedMapName ?? "";

        /// <summary>
        /// Clears started-map state when returning to the lobby. The password and wait popup are
        /// left alone while a room is being created, because the creation patches and the create
        /// callback still need currentRoomPassword.
        /// </summary>
        public static void ResetLobbyState()
        {
            localRoomStarted = false;
            clientLoadedStartMap = false;
            startedMapType = 0;
            startedMapIndex = 0;
            startedMapName = "";
            // During creation a reset would otherwise empty the password before
            // ConvertRoomPropertiesPostfix writes it into the room.
            if (!isCreatingRoom)
            {
                currentRoomPassword = string.Empty;
                CloseCreatingRoomPopup();
            }
        }

        /// <summary>Abort room creation.</summary>
        public static void CancelCreatingRoom()
        {
            // Clearing the flag makes EnsureReadyThenCreateRoutine leave at its next check and
            // makes any later create callback a no-op for the watchdog; currentRoomPassword is
            // kept as it is.
            isCreatingRoom = false;
            CloseCreatingRoomPopup();
        }

        private static void ShowCreatingRoomWaitPopup()
        {
            // Guard against stacking popups. If the ModalPanel service is missing, the flag stays
            // false, so a later call can try again.
            if (creatingRoomPopupShown) return;
            try
            {
                Landfall.TABS.ModalPanel modal = ServiceLocator.GetService<Landfall.TABS.ModalPanel>();
                if (modal != null)
                {
                    // The string is a localisation key passed to the game's wait popup; true is
                    // passed as the second argument.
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
            // The flag is cleared before the close attempts, so an exception while closing still
            // lets the next create show a popup.
            creatingRoomPopupShown = false;
            try
            {
                Landfall.TABS.ModalPanel modal = ServiceLocator.GetService<Landfall.TABS.ModalPanel>();
                if (modal != null)
                {
                    // Three closing steps in order: close the wait popup, force any popup closed,
                    // then deactivate the private m_PanelObject through reflection. The last step
                    // catches a panel that the first two leave active.
                    modal.CloseWaitPopup(false);
                    modal.ForcePopUpClose();
                    Type modalType = typeof(Landfall.TABS.ModalPanel);
                    FieldInfo panelField = AccessTools.Field(modalType, "m_PanelObject");
                    GameObject panelObject = panelField?.GetValue(modal) as GameObject;
                    if (panelObject != null)
                        panelObject.SetActive(false);
                }
            }
            catch { }
        }

        private static void EndCreatingRoomUi(bool success, NetworkException error = null)
        {
            // Common end of every creation path, success or failure. Clearing isCreatingRoom here
            // is also what lets the watchdog loop in EnsureReadyThenCreateRoutine finish without
            // reporting a timeout.
            isCreatingRoom = false;
            CloseCreatingRoomPopup();
            if (!success)
            {
                // StateNotRunning and UserCancelled count as the user backing out, so no popup is
                // shown. A null error, which the internal failure paths pass, is not a cancel: it
                // still shows the generic popup but logs no error code.
                bool userCancelled = error != null
                    && (error.ErrorCode == NetworkErrorCode.StateNotRunning
                     || error.ErrorCode == NetworkErrorCode.UserCancelled);
                if (!userCancelled)
                {
                    try
                    {
                        // The argument is the game's localisation key for a failed session; a
                        // missing ModalPanel just skips the popup.
                        ServiceLocator.GetService<Landfall.TABS.ModalPanel>()?.PopUp("NETWORK_ERROR_FAILED_SESSION");
                    }
                    catch { }
                    if (error != null)
                        Debug.LogError($"[Caldalin] 创建房间失败: {error.ErrorCode}");
                }
            }
        }

        /// <summary>
        /// 标记连接为已授权（同伴已通过暗号验证）
        /// </summary>
        public static void MarkConnectionAuthorized(uint connectionId)
        {
            // HashSet, so marking the same connection twice has no effect.
            authorizedConnections.Add(connectionId);
            Debug.Log($"[Caldalin] 标记连接 {connectionId} 为已授权");
        }

        /// <summary>
        /// 检查连接是否已授权
        /// </summary>
        public static bool IsConnectionAuthorized(uint connectionId)
        {
            // Membership test keyed by Bolt's ConnectionId; connections are only added by
            // MarkConnectionAuthorized.
            return authorizedConnections.Contains(connectionId);
        }

        /// <summary>
        /// 清除连接授权（连接断开时调用）
        /// </summary>
        public static void ClearConnectionAuthorization(uint connectionId)
        {
            // Removing an id that was never added does nothing.
            authorizedConnections.Remove(connectionId);
        }

        /// <summary>
        /// 应用房间暗号补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // Must run before the first password room is created, otherwise neither postfix sees
            // the creation. Each patch is applied only if reflection finds its target; a missing
            // target is skipped without a warning.
            Harmony harmony = new Harmony("Caldalin.RoomPassword");

            // Patch NetworkService.CreateSessionFromInfo (PRIVATE method)
            Type networkServiceType = typeof(NetworkService);
            // CreateSessionFromInfo is private, so it is looked up by name through AccessTools.
            MethodInfo createSessionMethod = AccessTools.Method(networkServiceType, "CreateSessionFromInfo");
            if (createSessionMethod != null)
            {
                // The variable is named prefix but holds CreateSessionFromInfoPostfix, and it is
                // passed as the postfix, so it runs after the game has built the session.
                var prefix = new HarmonyMethod(typeof(RoomPasswordSystem), nameof(CreateSessionFromInfoPostfix));
                harmony.Patch(createSessionMethod, prefix: null, postfix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkService.CreateSessionFromInfo (添加暗号)");
            }

            // Patch NetworkSessionHelper.ConvertRoomProperties
            Type networkSessionHelperType = typeof(NetworkSessionHelper);
            // The exact (CreateSessionProperties, bool, bool) signature picks one overload; if it
            // changes, the lookup returns null and the password is only written by the later
            // SetPasswordAfterSessionCreated coroutine.
            MethodInfo convertRoomPropertiesMethod = AccessTools.Method(
                networkSessionHelperType, 
                "ConvertRoomProperties", 
                new Type[] { typeof(CreateSessionProperties), typeof(bool), typeof(bool) });
            if (convertRoomPropertiesMethod != null)
            {
                // ConvertRoomPropertiesPostfix receives the converted room-property object as
                // __result and can add keys before the room is published.
                var prefix = new HarmonyMethod(typeof(RoomPasswordSystem), nameof(ConvertRoomPropertiesPostfix));
                harmony.Patch(convertRoomPropertiesMethod, prefix: null, postfix: prefix);
                Debug.Log("[Caldalin] 已Patch NetworkSessionHelper.ConvertRoomProperties (添加暗号)");
            }

            Debug.Log("[Caldalin] RoomPassword 补丁应用完成");
        }

        /// <summary>
        /// Carries the loadMap choice across the asynchronous create. The create callback,
        /// EnsureReadyThenCreateRoutine, ConfirmCreateAfterReportedFailure and
        /// ConvertRoomPropertiesPostfix (for the started key) all read it, so it must be set before
        /// the network call.
        /// </summary>
        static bool loadMapAfterCreate = true;

        /// <summary>
        /// 设置房间暗号（创建房间时调用）
        /// </summary>
        public static void SetRoomPassword(string password)
        {
            // Null becomes empty. Outside an active host session this only stores the value for
            // the next creation, where the postfixes pick it up.
            currentRoomPassword = password ?? string.Empty;
            Debug.Log($"[Caldalin] 设置房间暗号: {currentRoomPassword}");

            // 如果已经创建了房间，立即更新房间属性
            UdpSession currentSession = BoltMatchmaking.CurrentSession;
            // Room properties can only be changed by a running host whose current session is a
            // PhotonSession; the type is checked by name because the access below is all
            // reflection.
            if (BoltNetwork.IsServer && currentSession != null && currentSession.GetType().Name == "PhotonSession")
            {
                try
                {
                    // The protocol token of a Photon session holds the editable room properties;
                    // it is fetched by reflection and only used if its runtime type is
                    // PhotonRoomProperties.
                    MethodInfo tokenMethod = currentSession.GetType().GetMethod("GetProtocolToken");
                    if (tokenMethod != null)
                    {
                        object protocolToken = tokenMethod.Invoke(currentSession, null);
                        if (protocolToken != null && protocolToken.GetType().Name == "PhotonRoomProperties")
                        {
                            // 始终使用 CustomRoomPropertiesInLobby 确保房间在列表中可见
                            if (!string.IsNullOrEmpty(currentRoomPassword))
                            {
                                // An empty password leaves the room untouched: an existing
                                // password key is not removed, it is only no longer stored
                                // locally.
                                Type roomPropsType = protocolToken.GetType();
                                // 传递 true 作为第三个参数，确保属性添加到大厅可见属性列表
                                MethodInfo addRoomPropertyMethod = roomPropsType.GetMethod("AddRoomProperty", new Type[] { typeof(string), typeof(object), typeof(bool) });
                                // AddRoomProperty(key, value, true) is preferred because its third
                                // argument also lists the key for the lobby, which
                                // FindSessionByPassword needs on clients.
                                if (addRoomPropertyMethod != null)
                                {
                                    // The change is pushed with UpdateSession only when
                                    // AddRoomProperty reports success; on false the local token
                                    // may differ from what Photon holds.
                                    bool success = (bool)addRoomPropertyMethod.Invoke(protocolToken, new object[] { ROOM_PASSWORD_KEY, currentRoomPassword, true });
                                    if (success)
                                    {
                                        var photonToken = protocolToken as IProtocolToken;
                                        if (photonToken != null)
                                        {
                                            BoltMatchmaking.UpdateSession(photonToken);
                                            Debug.Log($"[Caldalin] 已更新房间暗号到房间属性 (已添加到房间列表)");
                                        }
                                    }
                                    else
                                    {
                                        Debug.LogWarning($"[Caldalin] AddRoomProperty 返回 false，属性可能无效");
                                    }
                                }
                                else
                                {
                                    // 回退：使用索引器
                                    PropertyInfo itemProperty = roomPropsType.GetProperty("Item", new Type[] { typeof(string) });
                                    // Fallback when AddRoomProperty is missing: the string indexer
                                    // sets the value, and the key is then added to
                                    // CustomRoomPropertiesInLobby by hand because the indexer has
                                    // no lobby flag.
                                    if (itemProperty != null && itemProperty.CanWrite)
                                    {
                                        itemProperty.SetValue(protocolToken, currentRoomPassword, new object[] { ROOM_PASSWORD_KEY });
                                        
                                        // 确保添加到 CustomRoomPropertiesInLobby，确保房间在列表中可见
                                        PropertyInfo lobbyPropsProperty = roomPropsType.GetProperty("CustomRoomPropertiesInLobby");
                                        // If the lobby key list cannot be found, the value is
                                        // still set and pushed, but lobby listings may not carry
                                        // it.
                                        if (lobbyPropsProperty != null)
                                        {
                                            object lobbyProps = lobbyPropsProperty.GetValue(protocolToken);
                                            if (lobbyProps != null)
                                            {
                                                MethodInfo lobbyAddMethod = lobbyProps.GetType().GetMethod("Add", new Type[] { typeof(string) });
                                                if (lobbyAddMethod != null)
                                                {
                                                    lobbyAddMethod.Invoke(lobbyProps, new object[] { ROOM_PASSWORD_KEY });
                                                }
                                            }
                                        }
                                        
                                        // The session is only updated after both the value and the
                                        // lobby key have been written, so a single update carries
                                        // both.
                                        var photonToken = protocolToken as IProtocolToken;
                                        if (photonToken != null)
                                        {
                                            BoltMatchmaking.UpdateSession(photonToken);
                                            Debug.Log($"[Caldalin] 已更新房间暗号到房间属性 (使用索引器)");
                                        }
                                    }
                                    else
                                    {
                                        Debug.LogWarning($"[Caldalin] 无法更新房间暗号：未找到 AddRoomProperty 或索引器");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Caldalin] SetRoomPassword 更新房间属性失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 获取当前房间暗号（优先读取房间属性，主机端回退到本地暗号）
        /// </summary>
        public static string GetCurrentRoomPassword()
        {
            // The room property comes first, so a joined client sees the host's password. If it is
            // empty, a pure host falls back to its local password, which covers the moment before
            // the property has been written. A client without the property gets an empty string
            // even if it typed one.
            string sessionPassword = ReadSessionPassword();
            if (!string.IsNullOrEmpty(sessionPassword))
                return sessionPassword;

            // IsServer && !IsClient restricts the local fallback to a running host; a client's own
            // typed password never counts as the room's.
            if (BoltNetwork.IsServer && !BoltNetwork.IsClient)
                return currentRoomPassword;

            return string.Empty;
        }

        /// <summary>
        /// Reads the password from the current session's protocol token and returns an empty
        /// string, never null, for a missing session, a non-Photon session, a wrong token type or
        /// any exception.
        /// </summary>
        private static string ReadSessionPassword()
        {
            UdpSession session = BoltMatchmaking.CurrentSession;
            if (session == null || session.GetType().Name != "PhotonSession")
                return string.Empty;

            try
            {
                MethodInfo tokenMethod = session.GetType().GetMethod("GetProtocolToken");
                if (tokenMethod == null)
                    return string.Empty;

                object protocolToken = tokenMethod.Invoke(session, null);
                if (protocolToken == null || protocolToken.GetType().Name != "PhotonRoomProperties")
                    return string.Empty;

                Type roomPropsType = protocolToken.GetType();
                // GetValue(string) is a generic method in the room-property type and is closed
                // over string here. When it exists, its result is returned even if empty, and the
                // indexer is never tried.
                MethodInfo getValueMethod = roomPropsType.GetMethod("GetValue", new Type[] { typeof(string) });
                if (getValueMethod != null)
                {
                    return getValueMethod.MakeGenericMethod(typeof(string)).Invoke(protocolToken, new object[] { ROOM_PASSWORD_KEY }) as string ?? string.Empty;
                }

                // Indexer fallback for token types without GetValue; a non-string value becomes
                // empty through the as-cast.
                PropertyInfo itemProperty = roomPropsType.GetProperty("Item", new Type[] { typeof(string) });
                if (itemProperty != null && itemProperty.CanRead)
                {
                    return itemProperty.GetValue(protocolToken, new object[] { ROOM_PASSWORD_KEY }) as string ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] ReadSessionPassword 获取失败: {ex.Message}");
            }

            return string.Empty;
        }

        public static bool IsCurrentRoomStarted()
        {
            // The local flag wins, so the host and any client told about the start through
            // NotifyClientGameStarted answer true without waiting for the room property.
            if (localRoomStarted)
                return true;
            if (BoltMatchmaking.CurrentSession == null)
                return false;

            // Example: a property read as "1" gives true, "0" gives false, and a missing key (null
            // or empty) gives false.
            string started = GetCurrentRoomCustomString(ROOM_STARTED_KEY);
            if (string.IsNullOrEmpty(started))
                return false;
            return started != "0";
        }

        public static void NotifyClientGameStarted()
        {
            // Only sets the local flag; unlike SetRoomStarted it publishes nothing to the room.
            localRoomStarted = true;
        }

        public static void MarkClientLoadedStartMap()
        {
            // Loading the start map also implies the game has started, so both flags are set
            // together.
            clientLoadedStartMap = true;
            localRoomStarted = true;
        }

        public static void ClearClientLoadedStartMap()
        {
            clientLoadedStartMap = false;
        }

        public static void SetRoomStarted(bool started)
        {
            // The local flag is set before publishing, so IsCurrentRoomStarted reflects it at
            // once. Stopping also clears clientLoadedStartMap so a new start needs a fresh load.
            localRoomStarted = started;
            if (!started)
                clientLoadedStartMap = false;
            // Each of the three helpers returns early when not the server, so on a client only the
            // local flags change. Each one issues its own UpdateSession.
            SetCurrentRoomCustomProperty(ROOM_STARTED_KEY, started ? 1 : 0);
            SetCurrentRoomCustomProperty(ROOM_MOD_KEY, 1);
            // Every published room is made visible and open again here, so a start or stop also
            // undoes any earlier hidden or closed state.
            SetCurrentRoomVisibleAndOpen();
        }

        /// <summary>
        /// Joins a room chosen from the session list by its id. The locked check comes first so a
        /// locked room fails at once with a popup instead of a network attempt.
        /// </summary>
        public static void JoinListedRoom(string sessionId, string password)
        {
            INetworkService networkService = GetNetworkServiceStatic();
            if (networkService == null)
            {
                Debug.LogError("[Caldalin] JoinListedRoom: NetworkService 为空");
                return;
            }

            // Uses the Bolt session list already held locally; no refresh is made before the
            // check.
            if (IsSessionLockedInList(sessionId))
            {
                ShowRoomLockedPopup();
                return;
            }

            // An empty password skips both stores here; JoinRoomByJoinCodeWithRetry still calls
            // SetTargetRoomPassword with the empty string, so the verification after joining sees
            // no expected password.
            if (!string.IsNullOrEmpty(password))
            {
                RoomPasswordJoinPatches.SetPendingJoinPassword(password);
                SetTargetRoomPassword(password);
            }

            // A null region lets ResolveJoinRegion decide; when normalisation yields nothing the
            // region is "asia". Retry count 0 means a first attempt, which is ignored if a join is
            // already in progress.
            JoinRoomByJoinCodeWithRetry(networkService, sessionId, ResolveJoinRegion(null), password ?? string.Empty, 0);
        }

        internal static bool IsSessionLockedInList(string sessionId)
        {
            // An empty id can never match, so it counts as unlocked.
            if (string.IsNullOrEmpty(sessionId))
                return false;

            try
            {
                // Reads Bolt's private static _sessionList through reflection; if the field is
                // renamed or missing, every room counts as unlocked.
                object listObj = typeof(BoltNetwork).GetField("_sessionList", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                if (listObj == null)
                    return false;

                // The list may enumerate sessions directly or key/value pairs. If the object
                // itself is not enumerable, its Values property is tried.
                System.Collections.IEnumerable list = listObj as System.Collections.IEnumerable;
                if (list == null)
                    list = listObj.GetType().GetProperty("Values")?.GetValue(listObj) as System.Collections.IEnumerable;
                if (list == null)
                    return false;

                foreach (object item in list)
                {
                    UdpSession s = item as UdpSession;
                    // Dictionary entries are unwrapped through their Value property; entries that
                    // yield no UdpSession are skipped.
                    if (s == null)
                        s = item.GetType().GetProperty("Value")?.GetValue(item) as UdpSession;
                    if (s == null) continue;
                    // A session matches by HostName or by its Id as text, so either form of id
                    // from a list entry or join code finds it.
                    if (s.HostName != sessionId && s.Id.ToString() != sessionId)
                        continue;

                    // RoomOpenPatches decides from the raw Properties object; the first match that
                    // is locked returns true, and other sessions with the same id keep being
                    // checked if it is not.
                    if (RoomOpenPatches.IsPropertiesLocked(s.GetType().GetProperty("Properties")?.GetValue(s)))
                        return true;
                }
            }
            catch { }

            // Any reflection failure reads as "not locked", so the join is still attempted.
            return false;
        }

        internal static void ShowRoomLockedPopup()
        {
            // The join UI is closed first: this clears isJoiningRoom and the retry target, so no
            // pending retry keeps joining a locked room, and the wait popup does not cover the
            // message.
            CloseJoinLoadingUi();
            try
            {
                // ModL10n.T turns the key into the displayed text; failures to show the popup are
                // ignored.
                ServiceLocator.GetService<Landfall.TABS.ModalPanel>()?.PopUp(ModL10n.T("room_locked_popup"));
            }
            catch { }
            Debug.LogWarning("[Caldalin] 该房间已锁定");
        }

        internal static void CloseJoinLoadingUi()
        {
            // Resets the whole join state, not only the UI: the flag, the start time and, through
            // ClearCurrentJoinInfo, the retry target and the pending-retry flag.
            isJoiningRoom = false;
            joinRoomStartTime = 0f;
            ClearCurrentJoinInfo();
            try
            {
                Landfall.TABS.ModalPanel modal = ServiceLocator.GetService<Landfall.TABS.ModalPanel>();
                if (modal != null)
                {
                    // Same three-step close as CloseCreatingRoomPopup, including deactivating
                    // m_PanelObject when the first two steps leave it active.
                    modal.CloseWaitPopup(false);
                    modal.ForcePopUpClose();
                    GameObject panelObject = AccessTools.Field(typeof(Landfall.TABS.ModalPanel), "m_PanelObject")?.GetValue(modal) as GameObject;
                    if (panelObject != null)
                        panelObject.SetActive(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Host start order: record the map locally, publish the started flag and room visibility,
        /// write the map into the room metadata, make sure the online game mode is set, tell
        /// clients, schedule resends, and only then load the map locally.
        /// </summary>
        public static void StartGameWithMap(Landfall.TABS.MapAsset.MapType mapType, int mapIndex)
        {
            localRoomStarted = true;
            startedMapType = (int)mapType;
            startedMapIndex = mapIndex;
            // The name is resolved once here so that every broadcast and resend carries the same
            // text.
            startedMapName = ResolveMapName(mapType, mapIndex);
            SetRoomStarted(true);
            UpdateCurrentRoomMap(mapType, mapIndex);
            GameModeSwitchPatches.EnsureOnlineGameModeState();
            // The first broadcast goes out before the host begins loading, so connected clients
            // learn the map while the host loads.
            ChatSystem.BroadcastMapStart(startedMapType, startedMapIndex, startedMapName);
            GameModeSwitchPatches.CoroutineRunner runner = GameModeSwitchPatches.GetCoroutineRunner();
            // Without a coroutine runner the resends are skipped and only the first broadcast is
            // sent.
            if (runner != null)
                runner.StartCoroutine(ResendMapStartToClients());
            // Local map load goes through GameModeSwitchPatches with the same type and index that
            // were broadcast.
            GameModeSwitchPatches.LoadMapByTypeAndIndex(mapType, mapIndex);
        }

        private static string ResolveMapName(Landfall.TABS.MapAsset.MapType mapType, int mapIndex)
        {
            // Falls back from MapName to the entity name and then to an empty string; any
            // exception, such as a missing database, also yields an empty string.
            try
            {
                Landfall.TABS.MapAsset mapAsset = DM.ContentDatabase.Instance()?.GetMapAssetByTypeAndMapIndex(mapType, mapIndex);
                if (mapAsset == null)
                    return "";
                if (!string.IsNullOrEmpty(mapAsset.MapName))
                    return mapAsset.MapName;
                return mapAsset.Entity != null ? mapAsset.Entity.Name : "";
            }
            catch
            {
                return "";
            }
        }

        private static IEnumerator ResendMapStartToClients()
        {
            // Realtime waits ignore time scale. The first resend comes 0.4 s after the start and
            // the second 1.2 s after that, so about 1.6 s in total.
            yield return new WaitForSecondsRealtime(0.4f);
            // Each resend is skipped if the room was stopped or this peer is no longer a running
            // host by then.
            if (localRoomStarted && BoltNetwork.IsServer && BoltNetwork.IsRunning)
                ChatSystem.BroadcastMapStart(startedMapType, startedMapIndex, startedMapName);
            yield return new WaitForSecondsRealtime(1.2f);
            if (localRoomStarted && BoltNetwork.IsServer && BoltNetwork.IsRunning)
                ChatSystem.BroadcastMapStart(startedMapType, startedMapIndex, startedMapName);
        }

        public static void SendMapStartToConnectionIfNeeded(BoltConnection connection)
        {
            // For connections that arrive after the start: only a host whose local started flag is
            // set sends them the stored map.
            if (BoltNetwork.IsServer && localRoomStarted && connection != null)
                ChatSystem.SendMapStart(connection, startedMapType, startedMapIndex, startedMapName);
        }

        internal static string GetCurrentRoomCustomString(string key)
        {
            // Looks up a custom room property as text, first on the current session's protocol
            // token and then on its raw Properties object. Returns null when there is no session
            // or on any failure.
            try
            {
                UdpSession session = BoltMatchmaking.CurrentSession;
                if (session == null) return null;

                object fromToken = null;
                MethodInfo tok = session.GetType().GetMethod("GetProtocolToken");
                if (tok != null)
                    fromToken = tok.Invoke(session, null);

                // An empty string from the token is treated like "not found" and falls through to
                // the raw properties.
                string v = ReadPropertyString(fromToken, key);
                if (!string.IsNullOrEmpty(v))
                    return v;

                PropertyInfo propsProp = session.GetType().GetProperty("Properties");
                // The raw Properties are the second source, so a client whose token lacks the key
                // can still read what the lobby listing carries.
                if (propsProp != null)
                    return ReadPropertyString(propsProp.GetValue(session), key);
            }
            catch { }

            return null;
        }

        internal static string ReadPropertyString(object source, string key)
        {
            // Tries several reflective access forms on an unknown property container and returns
            // the first non-null value as text, or null.
            if (source == null || string.IsNullOrEmpty(key))
                return null;

            try
            {
                Type srcType = source.GetType();

                // Tries GetValue<string> and then GetValue<int>, each in its own try, so a type
                // mismatch in the first falls through to the second. Example: a started flag
                // stored as the int 1 comes back as "1" from the int attempt.
                MethodInfo getValueMethod = srcType.GetMethod("GetValue", new Type[] { typeof(string) });
                if (getValueMethod != null)
                {
                    try
                    {
                        object v = getValueMethod.MakeGenericMethod(typeof(string))
                            .Invoke(source, new object[] { key });
                        if (v != null) return v.ToString();
                    }
                    catch { }
                    try
                    {
                        object v = getValueMethod.MakeGenericMethod(typeof(int))
                            .Invoke(source, new object[] { key });
                        if (v != null) return v.ToString();
                    }
                    catch { }
                }

                // An exception from one of the indexers below is not caught locally; it reaches
                // the outer catch and ends the lookup with null instead of trying the next form.
                PropertyInfo itemProp = srcType.GetProperty("Item", new Type[] { typeof(string) });
                if (itemProp != null)
                {
                    object v = itemProp.GetValue(source, new object[] { key });
                    if (v != null) return v.ToString();
                }

                // Object-keyed indexer for Hashtable-like containers such as Photon's raw room
                // properties.
                PropertyInfo objItem = srcType.GetProperty("Item", new Type[] { typeof(object) });
                if (objItem != null)
                {
                    object v = objItem.GetValue(source, new object[] { key });
                    if (v != null) return v.ToString();
                }

                // Last fallback, gated by ContainsKey; it uses the same object indexer as above,
                // so it only adds a result where that indexer returned null for a key that exists.
                MethodInfo containsKey = srcType.GetMethod("ContainsKey", new Type[] { typeof(object) });
                if (containsKey != null && (bool)containsKey.Invoke(source, new object[] { key }))
                {
                    PropertyInfo item = srcType.GetProperty("Item", new Type[] { typeof(object) });
                    if (item != null)
                    {
                        object v = item.GetValue(source, new object[] { key });
                        if (v != null) return v.ToString();
                    }
                }
            }
            catch { }

            return null;
        }

        internal static void SetCurrentRoomCustomPropertyPublic(string key, object value)
        {
            // Internal entry point so other parts of the program can set a room property through
            // the same host-only path.
            SetCurrentRoomCustomProperty(key, value);
        }

        private static void SetCurrentRoomCustomProperty(string key, object value)
        {
            // Only the host can change room properties; on clients this is a no-op.
            if (!BoltNetwork.IsServer) return;
            try
            {
                UdpSession session = BoltMatchmaking.CurrentSession;
                if (session == null) return;
                object token = session.GetType().GetMethod("GetProtocolToken")?.Invoke(session, null);
                if (token != null)
                {
                    // The key is always added with lobby visibility. The return value of
                    // AddRoomProperty is ignored, and the session is updated even if the method is
                    // missing, which then pushes the unchanged token.
                    MethodInfo add = token.GetType().GetMethod("AddRoomProperty", new Type[] { typeof(string), typeof(object), typeof(bool) });
                    if (add != null) add.Invoke(token, new object[] { key, value, true });
                    var photonToken = token as IProtocolToken;
                    if (photonToken != null)
                        BoltMatchmaking.UpdateSession(photonToken);
                }
            }
            catch (Exception ex) { Debug.LogWarning($"[Caldalin] SetCurrentRoomCustomProperty 失败: {ex.Message}"); }
        }

        // 所有房间均对外展示（大厅与 JoinCode）
        private static void SetCurrentRoomVisibleAndOpen()
        {
            // Forces the room visible and open and pushes the change; properties missing on the
            // token are skipped through the null-conditional, and all errors are swallowed.
            if (!BoltNetwork.IsServer) return;
            try
            {
                UdpSession session = BoltMatchmaking.CurrentSession;
                if (session == null) return;
                object token = session.GetType().GetMethod("GetProtocolToken")?.Invoke(session, null);
                if (token != null)
                {
                    Type ti = token.GetType();
                    ti.GetProperty("IsVisible")?.SetValue(token, true);
                    ti.GetProperty("IsOpen")?.SetValue(token, true);
                    var photonToken = token as IProtocolToken;
                    if (photonToken != null) BoltMatchmaking.UpdateSession(photonToken);
                }
            }
            catch { }
        }

        private static void UpdateCurrentRoomMap(Landfall.TABS.MapAsset.MapType mapType, int mapIndex)
        {
            // Writes the started map into the host's room metadata so that list entries show it;
            // clients do nothing here.
            if (!BoltNetwork.IsServer) return;
            try
            {
                UdpSession session = BoltMatchmaking.CurrentSession;
                if (session == null) return;
                // Tries the static BoltUtils.GetProtocolToken(session) first and then the
                // session's own GetProtocolToken method, keeping the first non-null result.
                object token = typeof(BoltUtils).GetMethod("GetProtocolToken", new Type[] { typeof(UdpSession) })?.Invoke(null, new object[] { session });
                if (token == null)
                    token = session.GetType().GetMethod("GetProtocolToken")?.Invoke(session, null);
                if (token == null) return;
                // Looks first for an exact UpdateMap overload on the token's runtime type. Failing
                // that, it takes the first three-parameter UpdateMap whose second parameter type
                // name contains "MapType", which allows the token parameter to be a base type.
                MethodInfo updateMap = typeof(NetworkSessionHelper).GetMethod("UpdateMap", new Type[] { token.GetType(), typeof(Landfall.TABS.MapAsset.MapType), typeof(int) });
                if (updateMap == null)
                {
                    foreach (MethodInfo m in typeof(NetworkSessionHelper).GetMethods())
                    {
                        if (m.Name != "UpdateMap") continue;
                        ParameterInfo[] ps = m.GetParameters();
                        if (ps.Length == 3 && ps[1].ParameterType.Name.Contains("MapType")) { updateMap = m; break; }
                    }
                }
                // The method is static, hence the null target. If none was found nothing is
                // written, but the session is still updated below.
                updateMap?.Invoke(null, new object[] { token, mapType, mapIndex });
                var photonToken = token as IProtocolToken;
                if (photonToken != null)
                    BoltMatchmaking.UpdateSession(photonToken);
            }
            catch (Exception ex) { Debug.LogWarning($"[Caldalin] UpdateCurrentRoomMap 失败: {ex.Message}"); }
        }

        private static INetworkService GetNetworkServiceStatic()
        {
            try
            {
                // The ServiceLocator type is looked up under two names in the game assembly; any
                // failure, including a missing assembly, returns null.
                Assembly asm = AssemblyHelper.GetGameAssembly();
                Type serviceLocator = asm?.GetType("ServiceLocator") ?? asm?.GetType("TFBG.ServiceLocator");
                MethodInfo getService = serviceLocator?.GetMethod("GetService", BindingFlags.Public | BindingFlags.Static);
                return getService?.MakeGenericMethod(typeof(INetworkService)).Invoke(null, null) as INetworkService;
            }
            catch { return null; }
        }

        /// <summary>
        /// 设置目标房间暗号
        /// </summary>
        public static void SetTargetRoomPassword(string password)
        {
            // Both fields get the same value. pendingJoinPassword is consumed and cleared by
            // verification after a join, while targetRoomPassword stays as a fallback for
            // VerifyCurrentConnectionPassword.
            targetRoomPassword = password ?? string.Empty;
            pendingJoinPassword = password ?? string.Empty; // 同时设置pendingJoinPassword
            Debug.Log($"[Caldalin] 设置目标房间暗号: {targetRoomPassword}");
        }

        /// <summary>
        /// 创建带暗号的房间（调用游戏原版的CreateSessionAsync）
        /// </summary>
        public static void CreateRoomWithPassword(string password)
        {
            // 使用Main地图类型，索引0作为默认值
            Assembly asm = AssemblyHelper.GetGameAssembly();
            // Finds the default map type by reflection: "Main" if the enum has it, otherwise its
            // first value, and index 0 in either case.
            if (asm == null)
            {
                Debug.LogError("[Caldalin] 无法找到 Assembly-CSharp 程序集");
                return;
            }
            // The nested enum is named with "+", the runtime name for a type nested in MapAsset.
            Type mapTypeEnum = asm.GetType("Landfall.TABS.MapAsset+MapType");
            object mainType = null;
            if (mapTypeEnum != null)
            {
                try { mainType = Enum.Parse(mapTypeEnum, "Main"); }
                catch
                {
                    // 如果Main不存在，使用第一个可用的地图类型
                    Array values = Enum.GetValues(mapTypeEnum);
                    // An enum with no values falls back to the value 0.
                    mainType = values != null && values.Length > 0 ? values.GetValue(0) : Enum.ToObject(mapTypeEnum, 0);
                }
            }
            else
            {
                mainType = 0; // 回退方案
            }
            
            CreateRoomWithPasswordAndMap(password, (Landfall.TABS.MapAsset.MapType)mainType, 0);
        }

        /// <summary>Create a room with a generated password without loading a map.</summary>
        public static void CreateLobbyRoom()
        {
            // Generated password: "L" followed by the first 8 hex digits of a new GUID, for
            // example "L" plus eight characters in 0-9 and a-f. This gives lobby rooms a password,
            // which CreateRoomWithPasswordAndMap requires.
            string password = "L" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Map type 0 with index 0 is only a placeholder here, because loadMap is false and no
            // map is loaded.
            Landfall.TABS.MapAsset.MapType type = (Landfall.TABS.MapAsset.MapType)0;
            CreateRoomWithPasswordAndMap(password, type, 0, false);
        }

        public static void CreateRoomWithPasswordAndMap(string password, Landfall.TABS.MapAsset.MapType mapType, int mapIndex)
        {
            // The three-argument overload always loads the map right after creation.
            CreateRoomWithPasswordAndMap(password, mapType, mapIndex, true);
        }

        public static void CreateRoomWithPasswordAndMap(string password, Landfall.TABS.MapAsset.MapType mapType, int mapIndex, bool loadMap)
        {
            // An empty password is rejected, so every room created here carries a password key;
            // ConvertRoomPropertiesPostfix skips rooms without one.
            if (string.IsNullOrEmpty(password))
            {
                Debug.LogWarning("[Caldalin] CreateRoomWithPasswordAndMap: 暗号为空");
                return;
            }

            // A second click while a create is running is ignored; the running attempt keeps its
            // password and map choice.
            if (isCreatingRoom)
            {
                Debug.Log("[Caldalin] 正在创建房间，忽略重复点击");
                return;
            }

            // These must be set before the network call: the postfixes read currentRoomPassword
            // and loadMapAfterCreate while the room is being built, and the creation coroutine
            // polls isCreatingRoom.
            loadMapAfterCreate = loadMap;
            currentRoomPassword = password;
            isCreatingRoom = true;
            ShowCreatingRoomWaitPopup();

            Debug.Log($"[Caldalin] 准备创建带暗号的房间，暗号: {currentRoomPassword}, " +
                      $"地图类型: {mapType}, 地图索引: {mapIndex}, 立即进图: {loadMap}");

            try
            {
                // Every early failure below clears the password and ends the UI, so a failed
                // attempt leaves no password for the next unrelated room.
                Assembly asm = AssemblyHelper.GetGameAssembly();
                if (asm == null)
                {
                    Debug.LogError("[Caldalin] 无法找到 Assembly-CSharp 程序集，无法创建房间");
                    currentRoomPassword = string.Empty;
                    EndCreatingRoomUi(false, null);
                    return;
                }
                Type serviceLocatorType = asm.GetType("ServiceLocator");
                if (serviceLocatorType == null) serviceLocatorType = asm.GetType("TFBG.ServiceLocator");

                Type networkServiceInterfaceType = typeof(INetworkService);
                MethodInfo getServiceMethod = serviceLocatorType?.GetMethod("GetService", BindingFlags.Public | BindingFlags.Static);
                // The network service is resolved through the game's generic
                // ServiceLocator.GetService by reflection.
                INetworkService networkService = getServiceMethod?.MakeGenericMethod(networkServiceInterfaceType).Invoke(null, null) as INetworkService;
                
                if (networkService != null)
                {
                    try
                    {
                        // The map choice travels in the create properties; on success the map is
                        // read back from session.Metadata rather than from these arguments.
                        CreateSessionProperties createProperties = new CreateSessionProperties(
                            mapType,
                            mapIndex,
                            true,
                            false
                            );

                        // Shutdown old client before CreateSessionAsync (ChangeToServer throws if still running).
                        EnsureReadyThenCreate(networkService, createProperties,
                            delegate(NetworkSession session, NetworkException exception)
                            {
                                // Callback of CreateSessionAsync, or a synthetic error from
                                // EnsureReadyThenCreate or DoCreateSession.
                                if (exception != null)
                                {
                                    // CreateSession can report failure after Bolt server is already up.
                                    if (exception.ErrorCode == NetworkErrorCode.FailedToCreateSession)
                                    {
                                        // On FailedToCreateSession the check is handed to
                                        // ConfirmCreateAfterReportedFailure, which watches for a
                                        // running server for up to 2.5 s. Without a coroutine
                                        // runner it is treated as a plain failure.
                                        GameModeSwitchPatches.CoroutineRunner errRunner = GameModeSwitchPatches.GetCoroutineRunner();
                                        if (errRunner != null)
                                        {
                                            errRunner.StartCoroutine(ConfirmCreateAfterReportedFailure(exception, mapType, mapIndex));
                                            return;
                                        }
                                    }
                                    // Clearing the password on failure keeps the postfixes from
                                    // tagging a room created later for a different purpose.
                                    currentRoomPassword = string.Empty;
                                    EndCreatingRoomUi(false, exception);
                                    return;
                                }

                                // UI is closed and the creating flag cleared before the slower
                                // map-loading work, which also stops the watchdog in
                                // EnsureReadyThenCreateRoutine.
                                EndCreatingRoomUi(true, null);

                                Debug.Log($"[Caldalin] 成功创建带暗号的房间，暗号: {currentRoomPassword}, 地图: {mapType} #{mapIndex}");

                                // Lobby rooms are published as not started, rooms that load a map
                                // at once as started; this also sets the mod flag and makes the
                                // room visible and open.
                                SetRoomStarted(loadMapAfterCreate);

                                if (!loadMapAfterCreate)
                                    ModLobbyUIManager.ShowLobby();

                                try
                                {
                                    // Map loading is attempted only when loadMap was requested and
                                    // the session metadata is present; otherwise only a warning is
                                    // logged.
                                    if (loadMapAfterCreate && session != null && session.Metadata != null)
                                    {
                                        Type gameModeServiceType = asm.GetType("Landfall.TABS.GameMode.GameModeService");
                                        if (gameModeServiceType != null)
                                        {
                                            MethodInfo getGameModeServiceMethod = serviceLocatorType?.GetMethod("GetService", BindingFlags.Public | BindingFlags.Static);
                                            if (getGameModeServiceMethod != null)
                                            {
                                                object gameModeService = getGameModeServiceMethod.MakeGenericMethod(gameModeServiceType).Invoke(null, null);
                                                if (gameModeService != null)
                                                {
                                                    Type onlineGameModeType = asm.GetType("Landfall.TABS.GameMode.OnlineMultiplayerGameMode");
                                                    if (onlineGameModeType != null)
                                                    {
                                                        // SetGameMode<OnlineMultiplayerGameMode> is invoked
                                                        // through MakeGenericMethod because the types are
                                                        // only known by name. EnsureOnlineGameModeState runs
                                                        // first so the switch starts from a prepared state.
                                                        MethodInfo setGameModeMethod = gameModeServiceType.GetMethod("SetGameMode", BindingFlags.Public | BindingFlags.Instance);
                                                        if (setGameModeMethod != null)
                                                        {
                                                            MethodInfo genericMethod = setGameModeMethod.MakeGenericMethod(onlineGameModeType);
                                                            GameModeSwitchPatches.EnsureOnlineGameModeState();
                                                            genericMethod.Invoke(gameModeService, null);
                                                            Debug.Log("[Caldalin] 已设置游戏模式为 OnlineMultiplayerGameMode");
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        
                                        // RoomMapType and RoomMapIndex are read from the created
                                        // session's metadata, so the map loaded is the one the
                                        // room actually advertises.
                                        Type metadataType = session.Metadata.GetType();
                                        PropertyInfo mapTypeProperty = metadataType.GetProperty("RoomMapType");
                                        PropertyInfo mapIndexProperty = metadataType.GetProperty("RoomMapIndex");
                                        
                                        if (mapTypeProperty != null && mapIndexProperty != null)
                                        {
                                            object sessionMapType = mapTypeProperty.GetValue(session.Metadata);
                                            object sessionMapIndex = mapIndexProperty.GetValue(session.Metadata);
                                            
                                            Debug.Log($"[Caldalin] 从 session.Metadata 获取地图: 类型={sessionMapType}, 索引={sessionMapIndex}");
                                            
                                            DM.ContentDatabase contentDatabase = DM.ContentDatabase.Instance();
                                            if (contentDatabase != null)
                                            {
                                                // GetMapAssetByTypeAndMapIndex is invoked with the
                                                // metadata values as objects; a null result only
                                                // logs a warning and skips loading.
                                                MethodInfo getMapAssetMethod = contentDatabase.GetType().GetMethod("GetMapAssetByTypeAndMapIndex");
                                                if (getMapAssetMethod != null)
                                                {
                                                    object mapAsset = getMapAssetMethod.Invoke(contentDatabase, new object[] { sessionMapType, sessionMapIndex });
                                                    if (mapAsset != null)
                                                    {
                                                        try
                                                        {
                                                            // BoltNetwork is looked up by name in the game
                                                            // assembly; when that lookup returns null, the
                                                            // scene-sync step is skipped and the map still
                                                            // loads.
                                                            Type bnType = asm.GetType("Photon.Bolt.BoltNetwork");
                                                            if (bnType != null)
                                                            {
                                                                PropertyInfo isServerProp = bnType.GetProperty("IsServer", BindingFlags.Public | BindingFlags.Static);
                                                                // LoadSceneSync is only called when this peer is not
                                                                // the server and is already in a game scene rather
                                                                // than the main menu.
                                                                if (isServerProp != null && !(bool)isServerProp.GetValue(null)
                                                                    && TABSSceneManager.IsInGameScene()
                                                                    && !TABSSceneManager.IsInMainMenuScene())
                                                                {
                                                                    MethodInfo loadSceneSyncMethod = bnType.GetMethod("LoadSceneSync", BindingFlags.Public | BindingFlags.Static);
                                                                    if (loadSceneSyncMethod != null)
                                                                    {
                                                                        loadSceneSyncMethod.Invoke(null, null);
                                                                        Debug.Log("[Caldalin] 已调用 BoltNetwork.LoadSceneSync()");
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        catch (Exception syncEx) { Debug.LogWarning($"[Caldalin] SyncClientScene 失败: {syncEx.Message}"); }
                                                        
                                                        Type tabsSceneManagerType = asm.GetType("TABSSceneManager");
                                                        if (tabsSceneManagerType != null)
                                                        {
                                                            // Picks the first public static LoadMap whose first
                                                            // parameter is MapAsset; the two-parameter form gets
                                                            // true as its second argument.
                                                            MethodInfo[] mapLoadMethods = tabsSceneManagerType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                                                                                                             .Where(m => m.Name == "LoadMap")
                                                                                                             .ToArray();
                                                            if (mapLoadMethods.Length > 0)
                                                            {
                                                                Type mapAssetType = asm.GetType("Landfall.TABS.MapAsset");
                                                                if (mapAssetType != null)
                                                                {
                                                                    MethodInfo loadMapByParam = mapLoadMethods.FirstOrDefault(m =>
                                                                    {
                                                                        ParameterInfo[] parameters = m.GetParameters();
                                                                        return parameters.Length >= 1 && parameters[0].ParameterType == mapAssetType;
                                                                    });
                                                                    
                                                                    if (loadMapByParam != null)
                                                                    {
                                                                        if (loadMapByParam.GetParameters().Length == 2)
                                                                        {
                                                                            loadMapByParam.Invoke(null, new object[] { mapAsset, true });
                                                                            Debug.Log($"[Caldalin] 已调用 TABSSceneManager.LoadMap(MapAsset, bool) 加载地图: {mapAsset.GetType().GetProperty("MapName")?.GetValue(mapAsset)}");
                                                                        }
                                                                        else
                                                                        {
                                                                            loadMapByParam.Invoke(null, new object[] { mapAsset });
                                                                            Debug.Log($"[Caldalin] 已调用 TABSSceneManager.LoadMap(MapAsset) 加载地图: {mapAsset.GetType().GetProperty("MapName")?.GetValue(mapAsset)}");
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        Debug.LogWarning("[Caldalin] 未找到参数类型为MapAsset的LoadMap方法");
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    Debug.LogWarning("[Caldalin] 未找到MapAsset类型");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Debug.LogWarning("[Caldalin] 未找到TABSSceneManager.LoadMap方法");
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Debug.LogWarning($"[Caldalin] 未找到地图: 类型={sessionMapType}, 索引={sessionMapIndex}");
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Debug.LogWarning($"[Caldalin] 无法从 session.Metadata 获取地图属性");
                                        }
                                    }
                                    else
                                    {
                                        Debug.LogWarning($"[Caldalin] session 或 session.Metadata 为 null");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Debug.LogError($"[Caldalin] 加载地图时出错: {ex.Message}\n{ex.StackTrace}");
                                }

                                // The open-state check is scheduled 0.5 s later on both the map
                                // and lobby paths, after the room properties have been pushed.
                                MainThreadDispatch.StartCoroutine(DelayedEnsureRoomOpen());
                            });
                    }
                    catch (Exception ex)
                    {
                        // Catches synchronous exceptions from setting up the create request;
                        // asynchronous failures arrive through the callback instead.
                        Debug.LogError($"[Caldalin] 创建房间时出错: {ex.Message}");
                        currentRoomPassword = string.Empty;
                        EndCreatingRoomUi(false, null);
                    }
                }
                else
                {
                    Debug.LogError($"[Caldalin] 无法获取 NetworkService，无法创建房间");
                    currentRoomPassword = string.Empty;
                    EndCreatingRoomUi(false, null);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] 创建房间失败: {ex.Message}\n{ex.StackTrace}");
                currentRoomPassword = string.Empty;
                EndCreatingRoomUi(false, null);
            }
        }

        private static void EnsureReadyThenCreate(INetworkService networkService, CreateSessionProperties createProperties, CreateSessionCallback callback)
        {
            // With no service, the failure is reported through the callback so the caller's usual
            // failure path runs.
            if (networkService == null)
            {
                callback?.Invoke(null, new NetworkException(NetworkErrorCode.SystemIsRunning));
                return;
            }
            GameModeSwitchPatches.CoroutineRunner runner = GameModeSwitchPatches.GetCoroutineRunner();
            // The coroutine path handles shutting down a running client and the timeout. Without a
            // runner the create call is made directly, and neither is handled.
            if (runner != null)
            {
                runner.StartCoroutine(EnsureReadyThenCreateRoutine(networkService, createProperties, callback));
                return;
            }
            DoCreateSession(networkService, createProperties, callback);
        }

        private static System.Collections.IEnumerator EnsureReadyThenCreateRoutine(INetworkService networkService, CreateSessionProperties createProperties, CreateSessionCallback callback)
        {
            // Already hosting: no new session is created and the callback is never called, so
            // SetRoomStarted and the map loading in the callback do not run; only the UI is ended
            // and the lobby shown if needed.
            if (networkService.IsRunning && networkService.IsServer)
            {
                Debug.Log("[Caldalin] 已在房间中，直接进入大厅");
                EndCreatingRoomUi(true, null);
                if (!loadMapAfterCreate)
                    ModLobbyUIManager.ShowLobby();
                yield break;
            }

            // A client that is still running, for example after a list refresh, must shut down
            // first, because CreateSessionAsync fails while the client runs.
            if (networkService.IsRunning)
            {
                Debug.Log("[Caldalin] 刷新列表占用了客户端连接，先关闭再创建房间");
                bool shutdownDone = false;
                networkService.ShutdownAsync(delegate(NetworkException _) { shutdownDone = true; });
                float waited = 0f;
                // First wait: up to 8 s in 0.1 s realtime steps for the shutdown callback, about
                // 80 polls. A cancel (isCreatingRoom cleared) ends the routine with no further
                // callback.
                while (!shutdownDone && waited < 8f)
                {
                    if (!isCreatingRoom) yield break;
                    yield return new WaitForSecondsRealtime(0.1f);
                    waited += 0.1f;
                }
                waited = 0f;
                // Second wait: up to 5 s more until IsRunning becomes false, since the shutdown
                // callback can arrive before the service stops.
                while (networkService.IsRunning && waited < 5f)
                {
                    if (!isCreatingRoom) yield break;
                    yield return new WaitForSecondsRealtime(0.1f);
                    waited += 0.1f;
                }
                // Still running after both waits: SystemIsRunning is reported through the
                // callback, which is not a user cancel, so the failure popup shows.
                if (networkService.IsRunning)
                {
                    Debug.LogError("[Caldalin] 关闭客户端连接超时，无法创建房间");
                    callback?.Invoke(null, new NetworkException(NetworkErrorCode.SystemIsRunning));
                    yield break;
                }
                // Let Bolt finish its teardown before creating the room.
                yield return new WaitForSecondsRealtime(1f);
            }

            // A cancel during the final 1 s settle delay stops before any session is requested.
            if (!isCreatingRoom) yield break;
            Debug.Log("[Caldalin] 开始 CreateSessionAsync");
            DoCreateSession(networkService, createProperties, callback);
            float wait = 0f;
            // 15 s watchdog polled every 0.25 s, about 60 polls. The callback's EndCreatingRoomUi
            // clears isCreatingRoom and ends it. During ConfirmCreateAfterReportedFailure the flag
            // stays set for up to 2.5 s, which fits inside this window.
            while (isCreatingRoom && wait < 15f)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                wait += 0.25f;
            }
            // Timeout: the UI is ended with a null error, so the generic popup shows but no error
            // code is logged; the password is not cleared on this path.
            if (isCreatingRoom)
            {
                Debug.LogError("[Caldalin] 创建房间超时");
                EndCreatingRoomUi(false, null);
            }
        }

        private static System.Collections.IEnumerator CreateSessionAfterShutdown(INetworkService networkService, CreateSessionProperties createProperties, CreateSessionCallback callback)
        {
            // Waits 0.4 s of realtime and requests the session only if the create was not
            // cancelled meanwhile.
            yield return new WaitForSecondsRealtime(0.4f);
            if (isCreatingRoom)
                DoCreateSession(networkService, createProperties, callback);
        }

        private static void DoCreateSession(INetworkService networkService, CreateSessionProperties createProperties, CreateSessionCallback callback)
        {
            try
            {
                // Synchronous exceptions are turned into a SystemIsRunning callback, so callers
                // handle a single failure path.
                networkService.CreateSessionAsync(createProperties, callback);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] CreateSessionAsync 调用失败: {ex.Message}");
                callback?.Invoke(null, new NetworkException(NetworkErrorCode.SystemIsRunning));
            }
        }

        private static System.Collections.IEnumerator ConfirmCreateAfterReportedFailure(
            NetworkException exception, Landfall.TABS.MapAsset.MapType mapType, int mapIndex)
        {
            // Polls for up to 2.5 s in 0.1 s steps, 25 polls, for a running server with a current
            // session; it stops early once one is seen.
            for (float w = 0f; w < 2.5f; w += 0.1f)
            {
                if (BoltNetwork.IsServer && BoltNetwork.IsRunning && BoltMatchmaking.CurrentSession != null)
                    break;
                yield return new WaitForSecondsRealtime(0.1f);
            }
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning && BoltMatchmaking.CurrentSession != null)
            {
                // Success path matching the create callback, except that the map is loaded through
                // LoadMapByTypeAndIndex with the arguments passed in, not read from session
                // metadata, and the online game mode is not set here.
                Debug.LogWarning("[Caldalin] CreateSession 曾回报失败，但房间已建立，按成功处理");
                EndCreatingRoomUi(true, null);
                Debug.Log($"[Caldalin] 成功创建带暗号的房间，暗号: {currentRoomPassword}, 地图: {mapType} #{mapIndex}");
                SetRoomStarted(loadMapAfterCreate);
                if (!loadMapAfterCreate)
                    ModLobbyUIManager.ShowLobby();
                else
                    GameModeSwitchPatches.LoadMapByTypeAndIndex(mapType, mapIndex);
                MainThreadDispatch.StartCoroutine(DelayedEnsureRoomOpen());
            }
            else
            {
                // The original exception is passed on, so its error code decides whether the
                // failure popup shows.
                currentRoomPassword = string.Empty;
                EndCreatingRoomUi(false, exception);
            }
        }

        /// <summary>Normalized region code; defaults to asia if unknown.</summary>
        private static string ResolveJoinRegion(string regionCode)
        {
            // Example: null becomes "" before normalisation; if NormalizeRegionCode returns an
            // empty string the result is "asia", otherwise its normalised code.
            string n = RegionFixPatches.NormalizeRegionCode(regionCode ?? "");
            if (!string.IsNullOrEmpty(n))
                return n;
            return "asia";
        }

        private static bool ClientNeedsRegionSwitch(INetworkService networkService, string regionCode)
        {
            // A switch is only needed when a client connection is already running; an idle service
            // joins in whatever region the join request names.
            if (networkService == null || !networkService.IsRunning || !networkService.IsClient)
                return false;

            string currentRegion = RegionFixPatches.NormalizeRegionCode(networkService.RegionCode ?? "");
            string targetRegion = ResolveJoinRegion(regionCode);
            // An empty current region is read as "asia", the same default ResolveJoinRegion uses.
            // Example: current "" with target "asia" means no switch, while current "" with target
            // "eu" means a switch, compared case-insensitively.
            if (string.IsNullOrEmpty(currentRegion))
                currentRegion = "asia";
            return !string.Equals(currentRegion, targetRegion, StringComparison.OrdinalIgnoreCase);
        }

        private static NetworkSession[] GetCachedSessions(INetworkService networkService)
        {
            if (networkService == null)
                return null;

            try
            {
                // Reads the service's private cachedSessions field; returns null if the field is
                // missing, empty, not an ICollection, or throws.
                FieldInfo cachedField = networkService.GetType().GetField("cachedSessions", BindingFlags.NonPublic | BindingFlags.Instance);
                if (cachedField != null)
                {
                    object cachedObj = cachedField.GetValue(networkService);
                    if (cachedObj != null)
                    {
                        System.Collections.ICollection collection = cachedObj as System.Collections.ICollection;
                        if (collection != null)
                        {
                            NetworkSession[] result = new NetworkSession[collection.Count];
                            int i = 0;
                            // Each element is cast to NetworkSession while copying; an element of
                            // another type throws, and the catch then returns null for the whole
                            // cache.
                            foreach (NetworkSession cached in collection)
                                result[i++] = cached;
                            Debug.Log($"[Caldalin] GetCachedSessions: 从缓存获取 {result.Length} 个房间");
                            return result;
                        }
                    }
                }
                else
                {
                    Debug.LogWarning("[Caldalin] GetCachedSessions: 未找到 cachedSessions 字段");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] GetCachedSessions 错误: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// 生成加入代码
        /// 包含会话ID和区域代码的Base64编码字符串
        /// </summary>
        /// <param name="networkService">网络服务实例</param>
        /// <param name="logOutput">是否输出日志（默认true，可设为false以减少频繁调用时的日志噪音）</param>
        public static string GenerateJoinCode(INetworkService networkService, bool logOutput = true)
        {
            // Produces a join code only when the room is fully up: the service is running, a
            // current Bolt session exists, and the service reports a non-empty session id. Any
            // failure gives null, and logOutput only mutes the logs.
            if (networkService == null)
            {
                if (logOutput) Debug.LogError("[Caldalin] GenerateJoinCode: networkService 为 null");
                return null;
            }

            // 检查网络服务是否已初始化（房间是否真正创建完成）
            if (!networkService.IsRunning)
            {
                if (logOutput) Debug.LogWarning("[Caldalin] GenerateJoinCode: networkService 未运行，房间可能还未创建完成");
                return null;
            }

            if (BoltMatchmaking.CurrentSession == null)
            {
                if (logOutput) Debug.LogWarning("[Caldalin] GenerateJoinCode: CurrentSession 为 null，房间可能还未创建完成");
                return null;
            }

            string sessionId = networkService.CurrentSessionId;
            string regionCode = networkService.RegionCode;

            if (string.IsNullOrEmpty(sessionId))
            {
                if (logOutput) Debug.LogWarning("[Caldalin] GenerateJoinCode: CurrentSessionId 为空，房间可能还未创建完成");
                return null;
            }

            try
            {
                // 规范化区域码
                string normalizedRegion = RegionFixPatches.NormalizeRegionCode(regionCode ?? "");
                // The region is normalised before packing so the code carries the same form
                // ResolveJoinRegion produces on the joining side; the log only notes when it
                // changed.
                if (logOutput && normalizedRegion != regionCode)
                {
                    Debug.Log($"[Caldalin] GenerateJoinCode: 区域码规范化 {regionCode} -> {normalizedRegion}");
                }

                // The service builds the binary join data from session id and region; an empty or
                // null buffer means no code.
                byte[] buffer = networkService.GetDataBufferFromSessionInfo(sessionId, normalizedRegion);
                if (buffer == null || buffer.Length == 0)
                {
                    if (logOutput) Debug.LogError($"[Caldalin] GenerateJoinCode: 无法生成joinData");
                    return null;
                }

                // Base64 makes the binary buffer typeable; ParseJoinCode reverses it with
                // Convert.FromBase64String and then asks the service to unpack it.
                string joinCode = Convert.ToBase64String(buffer);
                if (logOutput)
                    Debug.Log($"[Caldalin] ✓ 生成JoinCode成功: {joinCode} (SessionId: {sessionId}, Region: {normalizedRegion}, 原始: {regionCode})");
                return joinCode;
            }
            catch (Exception ex)
            {
                if (logOutput) Debug.LogError($"[Caldalin] GenerateJoinCode 错误: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 从JoinCode解析会话ID和区域码
        /// </summary>
        public static bool ParseJoinCode(string joinCode, out string sessionId, out string regionCode)
        {
            // Both outputs start as null so every early false return leaves them null.
            sessionId = null;
            regionCode = null;

            if (string.IsNullOrEmpty(joinCode))
            {
                return false;
            }

            try
            {
                // JoinCode是Base64编码的字符串，需要先解码为字节数组
                byte[] joinData = Convert.FromBase64String(joinCode);
                
                // Invalid Base64 throws a FormatException, which the outer catch turns into false;
                // this check only covers an empty decode.
                if (joinData == null || joinData.Length == 0)
                {
                    Debug.LogError($"[Caldalin] ParseJoinCode: joinData为空");
                    return false;
                }

                // 使用NetworkService的方法解析，需要先获取NetworkService实例
                Assembly asm = AssemblyHelper.GetGameAssembly();
                if (asm == null)
                {
                    Debug.LogError("[Caldalin] ParseJoinCode: 无法找到 Assembly-CSharp 程序集");
                    return false;
                }
                
                Type serviceLocatorType = asm.GetType("ServiceLocator") 
                                        ?? asm.GetType("TFBG.ServiceLocator");
                if (serviceLocatorType == null)
                {
                    Debug.LogError("[Caldalin] ParseJoinCode: 未找到ServiceLocator");
                    return false;
                }

                MethodInfo getService = serviceLocatorType.GetMethod("GetService", 
                    BindingFlags.Public | BindingFlags.Static);
                if (getService == null)
                {
                    Debug.LogError("[Caldalin] ParseJoinCode: 未找到GetService方法");
                    return false;
                }

                Type networkServiceType = typeof(INetworkService);
                // Unpacking needs a NetworkService instance, which is resolved the same way as
                // elsewhere through ServiceLocator by reflection.
                INetworkService networkService = getService.MakeGenericMethod(networkServiceType).Invoke(null, null) as INetworkService;
                if (networkService == null)
                {
                    Debug.LogError("[Caldalin] ParseJoinCode: NetworkService为null");
                    return false;
                }

                // 使用NetworkService的方法解析
                networkService.GetSessionInfoFromDataBuffer(joinData, ref sessionId, ref regionCode);
                
                // Success needs only a non-empty session id; the region may come back empty and is
                // filled in later by ResolveJoinRegion.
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

        internal static bool IsJoiningByJoinCode()
        {
            // currentJoinPassword is only set on the first attempt in JoinRoomByJoinCodeWithRetry,
            // so this is false during a list-search join and after the join state has been
            // cleared.
            return isJoiningRoom && IsJoinCode(currentJoinPassword);
        }

        /// <summary>
        /// 检测字符串是否是JoinCode格式（Base64编码，解码后以 '|' 分隔为两段）
        /// </summary>
        public static bool IsJoinCode(string input)
        {
            // Heuristic test: the text must be valid Base64 whose UTF-8 decoding contains exactly
            // one '|', which gives two parts. A password that happens to meet this is also treated
            // as a join code.
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }

            // 尝试解码，如果能成功解码且恰好包含两段，则是JoinCode
            try
            {
                byte[] bytes = Convert.FromBase64String(input);
                if (bytes == null || bytes.Length == 0)
                {
                    return false;
                }

                string decoded = System.Text.Encoding.UTF8.GetString(bytes);
                // Example: decoded text "id|region" splits into 2 parts and counts; "a|b|c" gives
                // 3 parts and "abc" has no '|', so neither counts.
                return decoded.Contains("|") && decoded.Split('|').Length == 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 通过暗号加入房间
        /// </summary>
        /// <param name="password">暗号（可以是密码字符串或JoinCode）</param>
        /// <param name="networkService">网络服务实例</param>
        public static void JoinRoomByPassword(string password, INetworkService networkService)
        {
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

            // 如果已经在尝试加入房间，先检查是否超时
            if (isJoiningRoom)
            {
                // A join older than 30 s is treated as stuck and replaced. Example: started at
                // realtime 100, now 131, elapsed 31 > 30, so the flag is reset and this request
                // goes ahead; at 120 the request is ignored.
                float elapsed = Time.realtimeSinceStartup - joinRoomStartTime;
                // 如果超过30秒还没有回调，认为超时，允许新加入请求
                if (elapsed > 30f)
                {
                    Debug.LogWarning($"[Caldalin] 加入房间超时（已等待 {elapsed:F1} 秒），重置标志并允许重试");
                    isJoiningRoom = false;
                    joinRoomStartTime = 0f;
                }
                else
                {
                    Debug.LogWarning($"[Caldalin] 正在尝试加入房间，忽略重复调用（已等待 {elapsed:F1} 秒）");
                    return;
                }
            }

            // Target and pending passwords are set before either path, so verification after
            // joining compares against what the user typed.
            SetTargetRoomPassword(password);

            // 如果是JoinCode，直接解析并加入（不需要搜索房间）
            if (IsJoinCode(password))
            {
                Debug.Log($"[Caldalin] 检测到JoinCode格式，使用直接加入方式（类似好友邀请）");
                string sessionId;
                string regionCode;
                // Join-code path: decode, normalise the region, join directly. If parsing fails,
                // the text falls through and is searched for as an ordinary password.
                if (ParseJoinCode(password, out sessionId, out regionCode))
                {
                    // 规范化区域码（确保格式正确）
                    regionCode = RegionFixPatches.NormalizeRegionCode(regionCode ?? "");
                    // isJoiningRoom is deliberately still false here, because
                    // JoinRoomByJoinCodeWithRetry ignores a first attempt while it is set.
                    JoinRoomByJoinCode(networkService, sessionId, regionCode, password);
                    return; // 直接返回，不需要继续搜索
                }
                else
                {
                    Debug.LogError("[Caldalin] JoinCode解析失败，回退到传统搜索方式");
                }
            }

            // 传统方式：通过密码搜索房间
            isJoiningRoom = true;
            // The start time feeds the 30 s stale check at the top of this method.
            joinRoomStartTime = Time.realtimeSinceStartup;

            // The list search runs as a coroutine because it waits for GetSessionsAsync by
            // polling.
            MainThreadDispatch.StartCoroutine(TryGetSessionsAndJoinCoroutine(networkService, password, 0));
        }

        /// <summary>
        /// 通过JoinCode直接加入房间（类似好友邀请加入）
        /// 使用JoinSessionAsync直接加入指定会话，而不是搜索房间列表
        /// </summary>
        /// <param name="networkService">网络服务实例</param>
        /// <param name="sessionId">会话ID（从JoinCode解析得到）</param>
        /// <param name="regionCode">区域码（从JoinCode解析得到）</param>
        /// <param name="originalPassword">原始JoinCode（用于验证）</param>
        private static void JoinRoomByJoinCode(INetworkService networkService, string sessionId, string regionCode, string originalPassword)
        {
            // Always starts at retry 0, which records this target for later retries.
            JoinRoomByJoinCodeWithRetry(networkService, sessionId, regionCode, originalPassword, 0);
        }
        
        /// <summary>
        /// 通过JoinCode加入房间（带重试机制）
        /// </summary>
        private static void JoinRoomByJoinCodeWithRetry(INetworkService networkService, string sessionId, string regionCode, string originalPassword, int retryCount)
        {
            // Invalid input ends any join state so later requests are not blocked.
            if (networkService == null || string.IsNullOrEmpty(sessionId))
            {
                Debug.LogError("[Caldalin] JoinRoomByJoinCodeWithRetry: 参数无效");
                isJoiningRoom = false;
                ClearCurrentJoinInfo();
                return;
            }

            // 如果是重试调用，不检查isJoiningRoom（因为新的加入请求会设置它）
            if (isJoiningRoom && retryCount == 0)
            {
                // Only first attempts are rejected while a join runs. Retries pass a count above 0
                // and go through even though isJoiningRoom is still set from the failed attempt.
                Debug.LogWarning("[Caldalin] 正在尝试加入房间，忽略重复调用");
                return;
            }
            
            // Each attempt resolves the region again, so a null or unknown code from a list entry
            // or join code becomes a concrete region, "asia" by default.
            regionCode = ResolveJoinRegion(regionCode);

            isJoiningRoom = true;
            joinRoomStartTime = Time.realtimeSinceStartup;
            // The first attempt records session, region, password and service for
            // RetryJoinFromOnJoinRoomFailed; a retry only updates the count so the original target
            // stays.
            if (retryCount == 0)
            {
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
            // The retry now running is no longer pending, so a failure of this attempt may
            // schedule the next one.
            joinRetryPending = false;

            // Sets the expected password again on every attempt; for a join code this is the code
            // itself, which VerifyPasswordAfterJoin then accepts without comparing.
            SetTargetRoomPassword(originalPassword);

            // Lock check only on the first attempt and only for plain passwords or list joins;
            // joining by code bypasses the lock check.
            if (retryCount == 0 && !IsJoinCode(originalPassword) && IsSessionLockedInList(sessionId))
            {
                ShowRoomLockedPopup();
                return;
            }

            // Region switch only on the first attempt. If no coroutine runner exists, the join
            // goes ahead without shutting down the running client first.
            if (retryCount == 0 && ClientNeedsRegionSwitch(networkService, regionCode))
            {
                Debug.Log($"[Caldalin] 当前客户端区域与房间不符，先切换到 {regionCode} 再加入");
                GameModeSwitchPatches.CoroutineRunner runner = GameModeSwitchPatches.GetCoroutineRunner();
                if (runner != null)
                {
                    runner.StartCoroutine(JoinRoomByJoinCodeWithRegionSwitch(networkService, sessionId, regionCode, originalPassword));
                    return;
                }
            }

            string actualRegionCode = regionCode;
            if (retryCount > 0)
                Debug.Log($"[Caldalin] 重试加入房间 ({retryCount}/{5}): SessionId={sessionId}, Region={actualRegionCode ?? "null(best)"}");
            else
                Debug.Log($"[Caldalin] 使用JoinCode加入房间: SessionId={sessionId}, Region={actualRegionCode ?? "null(best)"}");

            // actualRegionCode is never null or empty here after ResolveJoinRegion.
            JoinSessionProperties properties = new JoinSessionProperties(sessionId, actualRegionCode);

            networkService.JoinSessionAsync(false, properties, delegate(NetworkSession session, NetworkException exception)
            {
                if (exception != null)
                {
                    bool shouldRetry = false;
                    
                    try
                    {
                        // The error code and inner message are read through reflection so the
                        // inner message text can be matched as well.
                        PropertyInfo errorCodeProperty = exception.GetType().GetProperty("ErrorCode");
                        if (errorCodeProperty != null)
                        {
                            object errorCode = errorCodeProperty.GetValue(exception);
                            if (errorCode != null && errorCode.ToString().Contains("FailedToConnectToSession"))
                            {
                                PropertyInfo innerExceptionProp = exception.GetType().GetProperty("InnerException");
                                if (innerExceptionProp != null)
                                {
                                    object innerException = innerExceptionProp.GetValue(exception);
                                    if (innerException != null)
                                    {
                                        PropertyInfo messageProperty = innerException.GetType().GetProperty("Message");
                                        if (messageProperty != null)
                                        {
                                            string innerMessage = messageProperty.GetValue(innerException)?.ToString();
                                            // FailedToConnectToSession whose inner message
                                            // contains one of these two fragments is marked for
                                            // retry; the fragments are matched as given.
                                            if (innerMessage != null && (innerMessage.Contains("Game does not exist") || innerMessage.Contains("32758")))
                                                shouldRetry = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                    
                    // Retry classes: any flagged inner message, CannotConnectToGame,
                    // GameIsNotResponding, FailedToConnectToSession and StillConnecting; every
                    // other error fails at once.
                    if (shouldRetry || exception.ErrorCode == NetworkErrorCode.CannotConnectToGame || 
                        exception.ErrorCode == NetworkErrorCode.GameIsNotResponding ||
                        exception.ErrorCode == NetworkErrorCode.FailedToConnectToSession ||
                        exception.ErrorCode == NetworkErrorCode.StillConnecting)
                    {
                        // Up to 5 retries. Delay is 3 s for CannotConnectToGame, 2 s for
                        // GameIsNotResponding and 1.5 s otherwise. Example: a CannotConnectToGame
                        // failure at retry 2 schedules retry 3 in 3 s; a failure at retry 5 falls
                        // through to the error handling below.
                        if (retryCount < 5)
                        {
                            float delay = exception.ErrorCode == NetworkErrorCode.CannotConnectToGame ? 3f :
                                         (exception.ErrorCode == NetworkErrorCode.GameIsNotResponding ? 2f : 1.5f);
                            ScheduleJoinRetry(networkService, sessionId, regionCode, originalPassword, retryCount + 1, delay);
                            return;
                        }
                    }
                    
                    Debug.LogError($"[Caldalin] 通过JoinCode加入房间失败: {exception.ErrorCode}");
                    if (exception.InnerException != null)
                        Debug.LogError($"[Caldalin] 内部异常: {exception.InnerException.Message}");

                    string errMsg = exception.InnerException != null ? exception.InnerException.Message : "";
                    // For list or password joins, a session failure whose inner message contains
                    // "Game closed" or "32764", or a room now marked locked in the list, is shown
                    // as the locked-room popup.
                    if (!IsJoinCode(originalPassword) && exception.ErrorCode == NetworkErrorCode.FailedToConnectToSession)
                    {
                        if (errMsg.Contains("Game closed") || errMsg.Contains("32764") || IsSessionLockedInList(sessionId))
                        {
                            ShowRoomLockedPopup();
                            return;
                        }
                    }

                    // Any other final failure closes the loading UI, which also clears the join
                    // state.
                    CloseJoinLoadingUi();
                }
                else if (session != null)
                {
                    Debug.Log($"[Caldalin] ✓ 通过JoinCode成功加入房间: {session.Id}");
                    // Join state is cleared before verification, because verification can
                    // disconnect and the next request must not be blocked.
                    ClearCurrentJoinInfo();
                    isJoiningRoom = false;
                    joinRoomStartTime = 0f;

                    VerifyPasswordAfterJoin(originalPassword);
                }
                else
                {
                    // A null session with no exception ends the join without verification or
                    // retry.
                    Debug.LogError("[Caldalin] 通过JoinCode加入房间失败: session为null");
                    ClearCurrentJoinInfo();
                    isJoiningRoom = false;
                    joinRoomStartTime = 0f;
                }
            });
        }
        
        private static void ScheduleJoinRetry(INetworkService networkService, string sessionId, string regionCode, string originalPassword, int retryCount, float delay)
        {
            // A retry already queued absorbs further failures, so one failure reported by both the
            // callback and RetryJoinFromOnJoinRoomFailed gives one retry.
            if (joinRetryPending) return;
            joinRetryPending = true;
            Debug.LogWarning($"[Caldalin] 加入失败，{delay}秒后重试 ({retryCount}/5)");
            MainThreadDispatch.StartCoroutine(DelayedRetryJoinRoomByJoinCode(networkService, sessionId, regionCode, originalPassword, retryCount, delay));
        }
        
        private static System.Collections.IEnumerator DelayedRetryJoinRoomByJoinCode(INetworkService networkService, string sessionId, string regionCode, string originalPassword, int retryCount, float delay)
        {
            // Uses scaled WaitForSeconds, unlike the realtime waits used for creation, so a time
            // scale of 0 delays the retry.
            yield return new WaitForSeconds(delay);
            // The pending flag is cleared before calling, because the retried attempt may itself
            // fail and need to schedule the next retry.
            joinRetryPending = false;
            JoinRoomByJoinCodeWithRetry(networkService, sessionId, regionCode, originalPassword, retryCount);
        }
        
        private static void ClearCurrentJoinInfo()
        {
            // Resets the retry target and the pending flag together so
            // RetryJoinFromOnJoinRoomFailed finds nothing to retry.
            currentJoinSessionId = null;
            currentJoinRegionCode = null;
            currentJoinPassword = null;
            currentJoinNetworkService = null;
            currentJoinRetryCount = 0;
            joinRetryPending = false;
        }

        /// <summary>加入房间失败时调用，在次数上限内重试当前加入</summary>
        public static void RetryJoinFromOnJoinRoomFailed()
        {
            // Does nothing without a recorded target or while a retry is already queued;
            // list-search joins never record a target, so they are not retried from here.
            if (joinRetryPending || currentJoinNetworkService == null || string.IsNullOrEmpty(currentJoinSessionId))
                return;

            // The count continues from the last attempt. Example: after retry 3 fails this
            // schedules retry 4 in 1.5 s; at 5 the join state is cleared instead.
            if (currentJoinRetryCount < 5)
            {
                ScheduleJoinRetry(currentJoinNetworkService, currentJoinSessionId, currentJoinRegionCode, currentJoinPassword, currentJoinRetryCount + 1, 1.5f);
                return;
            }

            ClearCurrentJoinInfo();
            isJoiningRoom = false;
        }

        private static System.Collections.IEnumerator JoinRoomByJoinCodeWithRegionSwitch(INetworkService networkService, string sessionId, string regionCode, string originalPassword)
        {
            Debug.Log("[Caldalin] JoinRoomByJoinCodeWithRegionSwitch: 开始区域切换流程");
            
            // Shuts down the running client before joining in the other region; if it is not
            // running, the join goes ahead at once.
            if (networkService.IsRunning && networkService.IsClient)
            {
                Debug.Log("[Caldalin] 正在关闭客户端以切换区域...");
                bool shutdownComplete = false;
                networkService.ShutdownAsync(delegate(NetworkException exception)
                {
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

                float waitStartTime = Time.realtimeSinceStartup;
                // Waits until the callback fires, IsRunning drops, or 5 s of realtime pass; after
                // a timeout the join is still attempted.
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

                // A fixed 2 s pause after shutdown before joining, using scaled time.
                yield return new WaitForSeconds(2f);
            }

            Debug.Log($"[Caldalin] 准备加入房间: SessionId={sessionId}, RegionCode={regionCode}");
            JoinSessionProperties properties = new JoinSessionProperties(sessionId, regionCode);
            networkService.JoinSessionAsync(false, properties, delegate(NetworkSession session, NetworkException exception)
            {
                // The join flag is cleared in the callback for both outcomes, unlike the direct
                // path, which keeps it during retries.
                isJoiningRoom = false;
                joinRoomStartTime = 0f;

                if (exception != null)
                {
                    Debug.LogError($"[Caldalin] 通过JoinCode加入房间失败（区域切换后）: {exception.ErrorCode}");
                    if (exception.InnerException != null)
                        Debug.LogError($"[Caldalin] 内部异常: {exception.InnerException.Message}");
                    
                    // Failures go to retry 1 in 2 s through JoinRoomByJoinCodeWithRetry; with a
                    // count above 0 that path skips both the lock check and another region switch.
                    ScheduleJoinRetry(networkService, sessionId, regionCode, originalPassword, 1, 2f);
                }
                else if (session != null)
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
        /// 超时保护：30秒后如果还没有回调，重置isJoiningRoom标志
        /// </summary>
        private static IEnumerator JoinSessionTimeoutCoroutine()
        {
            // Independent watchdog started by the list-search join. It polls every second and, if
            // isJoiningRoom is still set after 30 s, forces it false; it does not cancel the
            // network request.
            float startTime = Time.realtimeSinceStartup;
            while (isJoiningRoom && (Time.realtimeSinceStartup - startTime) < 30f)
            {
                yield return new WaitForSeconds(1f);
            }

            // 如果30秒后还在加入状态，强制重置
            if (isJoiningRoom)
            {
                Debug.LogError($"[Caldalin] JoinSessionAsync 回调超时（等待了 {30f} 秒），重置 isJoiningRoom 标志");
                isJoiningRoom = false;
                joinRoomStartTime = 0f;
            }
        }

        /// <summary>
        /// 通过搜索房间列表加入房间（使用协程处理异步回调）
        /// </summary>
        /// <param name="networkService">网络服务实例</param>
        private static IEnumerator TryGetSessionsAndJoinCoroutine(INetworkService networkService, string password, int retryCount)
        {
            // 如果是重试，等待一段时间再重试
            if (retryCount > 0)
            {
                // Retries of the list search start with a 2 s pause; the first attempt runs at
                // once.
                Debug.LogWarning($"[Caldalin] 等待 {2f} 秒后重试 ({retryCount}/{5})");
                yield return new WaitForSeconds(2f);
            }

            // Waits up to 3 s in 0.5 s steps for the service's private state field to read "Idle".
            // A missing field waits the full 3 s, and a reflection error stops waiting at once.
            Debug.Log($"[Caldalin] 检查服务状态...");
            // 检查服务状态（如果服务状态为Idle，GetSessionsAsync可能不会触发回调）
            for (float idleWaitElapsed = 0f; idleWaitElapsed < 3f; idleWaitElapsed += 0.5f)
            {
                try
                {
                    FieldInfo stateField = networkService.GetType().GetField("state", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (stateField != null)
                    {
                        object state = stateField.GetValue(networkService);
                        if (state != null && state.ToString() == "Idle")
                        {
                            Debug.Log($"[Caldalin] 服务状态已变为Idle");
                            break;
                        }
                    }
                }
                catch
                {
                    break;
                }
                yield return new WaitForSeconds(0.5f);
            }

            // These locals are filled by the GetSessionsAsync callback and polled by the
            // coroutine, which runs on the same thread in a later frame.
            bool callbackInvoked = false;
            NetworkSession[] sessionsResult = null;
            NetworkException exceptionResult = null;
            
            Debug.Log($"[Caldalin] 检查服务状态...");
            try
            {
                Type networkServiceType = networkService.GetType();
                PropertyInfo isRunningProperty = networkServiceType.GetProperty("IsRunning");
                PropertyInfo isClientProperty = networkServiceType.GetProperty("IsClient");
                
                if (isRunningProperty != null && isClientProperty != null)
                {
                    bool isRunning = (bool)isRunningProperty.GetValue(networkService);
                    bool isClient = (bool)isClientProperty.GetValue(networkService);
                    
                    // A running client can list sessions; a running host cannot, so that case is
                    // marked as failed with SystemIsRunning ahead of the request.
                    if (isRunning && isClient)
                    {
                        Debug.Log($"[Caldalin] 服务正在运行且是客户端，强制从服务器获取最新房间列表（不使用缓存以确保同步）");
                    }
                    else if (isRunning && !isClient)
                    {
                        Debug.LogWarning($"[Caldalin] 服务正在运行但不是客户端，无法获取房间列表（SystemIsRunning）");
                        // The request below is still sent; if its callback arrives it overwrites
                        // this preset exception and result.
                        exceptionResult = new NetworkException(NetworkErrorCode.SystemIsRunning);
                        callbackInvoked = true;
                    }
                }
            }
            catch (Exception stateCheckEx)
            {
                Debug.LogWarning($"[Caldalin] 检查服务状态时出错: {stateCheckEx.Message}");
            }

            Debug.Log($"[Caldalin] 强制从服务器获取最新房间列表（不使用缓存以确保同步）...");
            networkService.GetSessionsAsync(delegate(NetworkSession[] sessions, NetworkException exception)
            {
                sessionsResult = sessions;
                exceptionResult = exception;
                callbackInvoked = true;
                Debug.Log($"[Caldalin] GetSessionsAsync 回调完成 - sessions: {sessions?.Length ?? 0}, exception: {exception?.ErrorCode.ToString() ?? "null"}");
                Debug.Log($"[Caldalin] 回调中设置 callbackInvoked = true, sessionsResult = {sessionsResult?.Length.ToString() ?? "null"}");
            });

            // Waits up to 15 s in 0.1 s steps; every 10 polls it logs progress and every 50 polls,
            // about 5 s, it logs the service's private state.
            float timeout = 15f;
            float elapsed = 0f;
            int checkCount = 0;
            
            Debug.Log($"[Caldalin] 开始等待回调，callbackInvoked = {callbackInvoked}");
            while (!callbackInvoked && elapsed < timeout)
            {
                yield return new WaitForSeconds(0.1f);
                elapsed += 0.1f;
                checkCount++;
                if (checkCount % 10 == 0)
                {
                    Debug.Log($"[Caldalin] 等待 GetSessionsAsync 回调完成... (已等待 {elapsed:F1} 秒, callbackInvoked = {callbackInvoked})");

                    if (checkCount % 50 == 0) // 每5秒输出一次详细日志
                    {
                        try
                        {
                            FieldInfo stateField = networkService.GetType().GetField("state", BindingFlags.NonPublic | BindingFlags.Instance);
                            if (stateField != null)
                            {
                                object state = stateField.GetValue(networkService);
                                Debug.Log($"[Caldalin] 当前服务状态: {state}");
                            }
                        }
                        catch { }
                    }
                }
            }
            
            Debug.Log($"[Caldalin] 等待循环结束，callbackInvoked = {callbackInvoked}, elapsed = {elapsed:F1}");
            
            // The extra 0.1 s after the callback does not change the results, which were already
            // stored before callbackInvoked was set.
            if (callbackInvoked)
            {
                Debug.Log($"[Caldalin] 回调已触发，额外等待0.1秒确保完全执行...");
                yield return new WaitForSeconds(0.1f);
                Debug.Log($"[Caldalin] 额外等待完成，sessionsResult = {(sessionsResult == null ? "null" : sessionsResult.Length.ToString())}");
            }

            if (!callbackInvoked)
            {
                Debug.LogError($"[Caldalin] GetSessionsAsync 回调超时（等待了 {elapsed} 秒）");
                // On timeout the search restarts as a new coroutine with retryCount + 1, up to 5.
                // isJoiningRoom stays set across these restarts and is only cleared when they run
                // out.
                if (retryCount < 5)
                {
                    Debug.LogWarning($"[Caldalin] 超时，将重试 ({retryCount + 1}/{5})");
                    MainThreadDispatch.StartCoroutine(TryGetSessionsAndJoinCoroutine(networkService, password, retryCount + 1));
                }
                else
                {
                    isJoiningRoom = false;
                    Debug.Log($"[Caldalin] 达到最大重试次数，重置 isJoiningRoom 标志");
                }
                yield break;
            }

            Debug.Log($"[Caldalin] 回调已触发，检查结果...");

            // 检查异常
            if (exceptionResult != null)
            {
                // SystemIsRunning while the service is a client means the live request was
                // refused, so the service's cached list is used if it has at least one session.
                Debug.Log($"[Caldalin] 获取房间列表时出现异常: {exceptionResult.ErrorCode}");

                // 服务运行状态异常但为客户端时，尝试使用缓存的房间列表
                if (exceptionResult.ErrorCode == NetworkErrorCode.SystemIsRunning)
                {
                    try
                    {
                        PropertyInfo isClientProp = networkService.GetType().GetProperty("IsClient");
                        if (isClientProp != null && (bool)isClientProp.GetValue(networkService))
                        {
                            Debug.Log($"[Caldalin] 服务运行状态异常但为客户端，尝试使用缓存列表");
                            NetworkSession[] cachedSessions = GetCachedSessions(networkService);
                            if (cachedSessions != null && cachedSessions.Length != 0)
                            {
                                Debug.Log($"[Caldalin] 从缓存获取到 {cachedSessions.Length} 个房间，继续处理");
                                sessionsResult = cachedSessions;
                                exceptionResult = null;
                            }
                        }
                    }
                    catch (Exception cacheEx)
                    {
                        Debug.LogWarning($"[Caldalin] 尝试获取缓存列表时出错: {cacheEx.Message}");
                    }
                }

                if (exceptionResult != null)
                {
                    // CannotConnectToGame and SystemIsRunning are retried up to 5 times with a
                    // fresh search. The flag is cleared first; the new coroutine does not set it
                    // again.
                    if (exceptionResult.ErrorCode == NetworkErrorCode.CannotConnectToGame || 
                        exceptionResult.ErrorCode == NetworkErrorCode.SystemIsRunning)
                    {
                        if (retryCount < 5)
                        {
                            Debug.LogWarning($"[Caldalin] 服务状态异常 ({exceptionResult.ErrorCode})，稍后重试 ({retryCount + 1}/{5})");
                            isJoiningRoom = false;
                            MainThreadDispatch.StartCoroutine(TryGetSessionsAndJoinCoroutine(networkService, password, retryCount + 1));
                            yield break;
                        }
                    }

                    Debug.LogError($"[Caldalin] 获取房间列表失败: {exceptionResult.ErrorCode}");
                    isJoiningRoom = false;
                    Debug.Log($"[Caldalin] 获取房间列表失败，重置 isJoiningRoom 标志");
                    yield break;
                }
            }

            Debug.Log($"[Caldalin] 检查房间列表结果 - sessionsResult: {(sessionsResult == null ? "null" : "not null")}, Length: {(sessionsResult != null ? sessionsResult.Length : 0)}");
            // Nothing listed ends the join with the flag cleared and no retry.
            if (sessionsResult == null || sessionsResult.Length == 0)
            {
                Debug.LogWarning($"[Caldalin] 未找到任何房间");
                isJoiningRoom = false;
                Debug.Log($"[Caldalin] 未找到房间，重置 isJoiningRoom 标志");
                yield break;
            }

            NetworkSession[] safeSessions = sessionsResult;
            Debug.Log($"[Caldalin] 获取到 {safeSessions.Length} 个房间，开始搜索暗号: {password}");

            // 转换为List<NetworkSession>以便使用FindSessionByPassword
            List<NetworkSession> sessionsList = new List<NetworkSession>();
            // Null entries are dropped. The per-session logging below reads metadata and raw
            // properties but has no effect on which room is chosen.
            foreach (NetworkSession session in safeSessions)
            {
                if (session != null)
                {
                    sessionsList.Add(session);
                    
                    // 输出每个房间的详细信息（用于调试）
                    Debug.Log($"[Caldalin] ===== 房间详情 =====");
                    Debug.Log($"[Caldalin] 房间ID: {session.Id}");
                    Debug.Log($"[Caldalin] IsOpen: {session.IsOpen}, IsVisible: {session.IsVisible}");
                    
                    // 输出Metadata
                    try
                    {
                        PropertyInfo metadataProp = session.GetType().GetProperty("Metadata");
                        if (metadataProp != null)
                        {
                            object metadata = metadataProp.GetValue(session);
                            if (metadata != null)
                            {
                                PropertyInfo passwordProp = metadata.GetType().GetProperty("HostRoomIsPublic");
                                if (passwordProp != null)
                                {
                                    bool isPublic = (bool)passwordProp.GetValue(metadata);
                                    Debug.Log($"[Caldalin] HostRoomIsPublic: {isPublic}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[Caldalin] 获取房间 Metadata 失败: {ex.Message}");
                    }
                    
                    // 尝试访问原始 UdpSession 的 Properties（包含所有房间属性）
                    try
                    {
                        // BoltNetwork._sessionList 类型是 Dictionary<string, UdpSession>
                        FieldInfo sessionListField = typeof(BoltNetwork).GetField("_sessionList", BindingFlags.NonPublic | BindingFlags.Static);
                        if (sessionListField != null)
                        {
                            object sessionListObj = sessionListField.GetValue(null);
                            if (sessionListObj != null)
                            {
                                // 遍历Dictionary的Values
                                if (sessionListObj is System.Collections.IEnumerable sessionList)
                                {
                                    foreach (object item in sessionList)
                                    {
                                        try
                                        {
                                            UdpSession s = item as UdpSession;
                                            if (s == null)
                                            {
                                                PropertyInfo valueProperty = item.GetType().GetProperty("Value");
                                                if (valueProperty != null)
                                                    s = valueProperty.GetValue(item) as UdpSession;
                                            }
                                            if (s == null || s.HostName != session.Id)
                                                continue;
                                            Type sType = s.GetType();
                                            // On the first raw session whose HostName equals this
                                            // session's id, the block logs and breaks whatever it
                                            // finds; a non-Photon type or missing properties also
                                            // end the search.
                                            if (sType.Name != "PhotonSession") break;
                                            PropertyInfo propertiesProp = sType.GetProperty("Properties");
                                            if (propertiesProp == null) break;
                                            object propertiesHashtable = propertiesProp.GetValue(s);
                                            if (propertiesHashtable == null) break;
                                            Type hashtableType = propertiesHashtable.GetType();
                                            MethodInfo containsKeyMethod = hashtableType.GetMethod("ContainsKey", new Type[] { typeof(object) });
                                            if (containsKeyMethod == null) break;
                                            bool hasPasswordKey = (bool)containsKeyMethod.Invoke(propertiesHashtable, new object[] { ROOM_PASSWORD_KEY });
                                            Debug.Log($"[Caldalin] 房间 Properties 包含暗号键 '{ROOM_PASSWORD_KEY}': {hasPasswordKey}");
                                            if (hasPasswordKey)
                                            {
                                                PropertyInfo itemIndexerProperty = hashtableType.GetProperty("Item", new Type[] { typeof(object) });
                                                if (itemIndexerProperty != null)
                                                {
                                                    string passwordValue = itemIndexerProperty.GetValue(propertiesHashtable, new object[] { ROOM_PASSWORD_KEY }) as string;
                                                    Debug.Log($"[Caldalin] 房间暗号: {passwordValue}");
                                                }
                                            }
                                            break;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[Caldalin] 获取房间原始属性失败: {ex.Message}");
                    }
                    
                    Debug.Log($"[Caldalin] =====================");
                }
            }
            
            // Picks the first listed room whose raw password key matches case-insensitively; see
            // FindSessionByPassword for the candidate order.
            NetworkSession targetSession = FindSessionByPassword(sessionsList, password);

            if (targetSession != null)
            {
                // 先检查房间是否可加入（避免无意义的加入尝试）
                if (!CheckSessionJoinable(targetSession))
                {
                    // A matching room that is locked, closed without a password, invisible without
                    // a password, or full ends the search without a retry.
                    Debug.LogWarning($"[Caldalin] 房间 {targetSession.Id} 不可加入（可能已满或已关闭）");
                    isJoiningRoom = false;
                    Debug.Log($"[Caldalin] 房间不可加入，重置 isJoiningRoom 标志");
                    yield break;
                }
                
                Debug.Log($"[Caldalin] 找到房间: {targetSession.Id}（将尝试加入，暗号验证在加入后进行）");
                Debug.Log($"[Caldalin] 房间状态 - IsOpen: {targetSession.IsOpen}, IsVisible: {targetSession.IsVisible}");

                // The region comes from the session's RegionCode property if present and is passed
                // as is, possibly null, without ResolveJoinRegion.
                string region = null;
                try
                {
                    PropertyInfo regionProp = targetSession.GetType().GetProperty("RegionCode");
                    if (regionProp != null)
                        region = regionProp.GetValue(targetSession) as string;
                }
                catch { }

                Debug.Log($"[Caldalin] 准备加入房间: {targetSession.Id}，区域: {region ?? "null"}");

                // The watchdog runs alongside the join request and clears the flag if no callback
                // arrives within 30 s.
                MainThreadDispatch.StartCoroutine(JoinSessionTimeoutCoroutine());

                networkService.JoinSessionAsync(false, new JoinSessionProperties(targetSession.Id, region), delegate(NetworkSession joinedSession, NetworkException joinException)
                {
                    // The start time is cleared for both outcomes; the flag is cleared in each
                    // branch below.
                    joinRoomStartTime = 0f;

                    if (joinException != null)
                    {
                        string errorMessage = GetJoinErrorMessage(joinException.ErrorCode);
                        Debug.LogError($"[Caldalin] 加入房间失败: {joinException.ErrorCode} - {errorMessage}");
                        if (joinException.InnerException != null)
                            Debug.LogError($"[Caldalin] 内部异常: {joinException.InnerException.Message}");

                        isJoiningRoom = false;
                        Debug.Log($"[Caldalin] 加入房间失败，重置 isJoiningRoom 标志，允许重试");

                        // Only FailedToConnectToSession leads to a new full search after 2 s, up
                        // to 5 times; the retry is not tracked by joinRetryPending.
                        if (joinException.ErrorCode == NetworkErrorCode.FailedToConnectToSession && retryCount < 5)
                        {
                            Debug.LogWarning($"[Caldalin] 连接失败，将在 {2f} 秒后重试 ({retryCount + 1}/{5})");
                            MainThreadDispatch.StartCoroutine(TryGetSessionsAndJoinCoroutine(networkService, password, retryCount + 1));
                        }
                    }
                    else
                    {
                        Debug.Log($"[Caldalin] 成功加入房间: {targetSession.Id}");
                        // Verification runs before the flag is cleared; it may schedule a
                        // disconnect 0.5 s later if the passwords differ.
                        VerifyPasswordAfterJoin(password);
                        isJoiningRoom = false;
                        Debug.Log($"[Caldalin] 成功加入房间，重置 isJoiningRoom 标志");
                    }
                });
            }
            else
            {
                Debug.LogWarning($"[Caldalin] 未找到暗号为 '{password}' 的房间");
                isJoiningRoom = false;
                Debug.Log($"[Caldalin] 未找到匹配房间，重置 isJoiningRoom 标志");
            }
        }

        /// <summary>
        /// 通过搜索房间列表加入房间（回调版本，作为回退）
        /// </summary>
        private static void TryGetSessionsAndJoin(INetworkService networkService, string password, int retryCount)
        {
            Debug.LogWarning("[Caldalin] 使用同步方法（回退），建议使用协程版本");
            // Callback-only variant of the list search: no retries, no timeout, and it never
            // touches isJoiningRoom or the join state, so failures only log.
            networkService.GetSessionsAsync(delegate(NetworkSession[] sessions, NetworkException exception)
            {
                if (exception != null)
                {
                    Debug.LogError($"[Caldalin] 获取房间列表失败: {exception.ErrorCode}");
                    return;
                }

                if (sessions == null || sessions.Length == 0)
                {
                    Debug.LogWarning("[Caldalin] 未找到任何房间");
                    return;
                }

                List<NetworkSession> sessionsList = new List<NetworkSession>();
                foreach (NetworkSession session in sessions)
                {
                    if (session != null)
                        sessionsList.Add(session);
                }

                // Uses the same matching and joinability checks as the coroutine version, so both
                // choose rooms the same way.
                NetworkSession targetSession = FindSessionByPassword(sessionsList, password);
                if (targetSession == null)
                {
                    Debug.LogWarning($"[Caldalin] 未找到匹配暗号 '{password}' 的房间");
                    return;
                }

                if (!CheckSessionJoinable(targetSession))
                {
                    Debug.LogWarning($"[Caldalin] 房间 {targetSession.Id} 不可加入");
                    return;
                }

                string region = null;
                try
                {
                    PropertyInfo regionProp = targetSession.GetType().GetProperty("RegionCode");
                    if (regionProp != null)
                        region = regionProp.GetValue(targetSession) as string;
                }
                catch { }

                // Joins with the listed region as given, then verifies the password against the
                // one searched for.
                networkService.JoinSessionAsync(false, new JoinSessionProperties(targetSession.Id, region), delegate(NetworkSession joinedSession, NetworkException joinException)
                {
                    if (joinException != null)
                    {
                        Debug.LogError($"[Caldalin] 加入房间失败: {joinException.ErrorCode}");
                        return;
                    }
                    Debug.Log($"[Caldalin] 成功加入房间: {targetSession.Id}");
                    VerifyPasswordAfterJoin(password);
                });
            });
        }

        /// <summary>
        /// 加入后验证房间暗号，不匹配则断开连接
        /// </summary>
        private static void VerifyPasswordAfterJoin(string expectedPassword)
        {
            // Only PhotonSession rooms are checked; other session types pass without handshake or
            // authorization.
            UdpSession session = BoltMatchmaking.CurrentSession;
            if (session == null || session.GetType().Name != "PhotonSession")
                return;

            // A room with a password follows a fixed order: no expected password disconnects, a
            // join code skips the comparison, a case-insensitive mismatch disconnects, and a match
            // sends the handshake and authorizes connections.
            string roomPassword = ReadSessionPassword();
            if (!string.IsNullOrEmpty(roomPassword))
            {
                if (string.IsNullOrEmpty(expectedPassword))
                {
                    Debug.LogError("[Caldalin] 房间需要暗号，但客户端没有提供暗号（可能是通过官方联机直接加入），断开连接");
                    DisconnectFromSession();
                    return;
                }

                // A join code already named the exact session, so it stands in for the password.
                // This branch returns before the handshake and authorization below, and
                // pendingJoinPassword stays set.
                if (IsJoinCode(expectedPassword))
                {
                    Debug.Log($"[Caldalin] 检测到使用 JoinCode ({expectedPassword}) 加入，跳过密码匹配验证");
                    return;
                }

                // Case-insensitive comparison. Example: room "Abc" with typed "aBC" passes, while
                // typed "Abd" disconnects.
                if (!roomPassword.Equals(expectedPassword, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogError($"[Caldalin] 房间暗号不匹配！期望: {expectedPassword}, 实际: {roomPassword}，断开连接");
                    DisconnectFromSession();
                    return;
                }

                Debug.Log("[Caldalin] 房间暗号验证通过！");
                if (BoltNetwork.IsClient)
                {
                    Debug.Log("[Caldalin] 验证通过，发送 Mod 握手包以维持连接");
                    ChatSystem.SendHandshake();
                }

                // Every current connection is marked authorized after a match; on a client this
                // covers the link to the host.
                if (BoltNetwork.IsClient && BoltNetwork.IsConnected)
                {
                    try
                    {
                        IEnumerable<BoltConnection> connections = BoltNetwork.Connections;
                        if (connections != null)
                        {
                            foreach (BoltConnection connection in connections)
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

                // The pending password is cleared only after a pass or when the room has no
                // password; the disconnect paths keep it.
                pendingJoinPassword = string.Empty;
                return;
            }

            // Rooms without a password key accept anyone, and a client still sends the handshake.
            Debug.Log("[Caldalin] 房间没有设置暗号，允许加入");
            if (BoltNetwork.IsClient)
            {
                Debug.Log("[Caldalin] 发送 Mod 握手包以维持连接");
                ChatSystem.SendHandshake();
            }
            pendingJoinPassword = string.Empty;
        }

        public static void VerifyCurrentConnectionPassword()
        {
            // Chooses what to verify against: the pending password first, then the target
            // password. If neither exists but the room has a password, the peer is disconnected.
            if (!string.IsNullOrEmpty(pendingJoinPassword))
            {
                VerifyPasswordAfterJoin(pendingJoinPassword);
                return;
            }

            if (!string.IsNullOrEmpty(targetRoomPassword))
            {
                VerifyPasswordAfterJoin(targetRoomPassword);
                return;
            }

            UdpSession session = BoltMatchmaking.CurrentSession;
            // GetCurrentRoomPassword reads the room property first, so a client that joined a
            // password room without one is caught here.
            if (session != null && session.GetType().Name == "PhotonSession" && !string.IsNullOrEmpty(GetCurrentRoomPassword()))
            {
                Debug.LogError("[Caldalin] 房间需要暗号，但客户端没有提供暗号（可能是通过官方联机直接加入），断开连接");
                DisconnectFromSession();
            }
        }

        private static void DisconnectFromSession()
        {
            try
            {
                // The disconnect runs 0.5 s later through a coroutine, letting the join callback
                // and its logs finish first.
                MainThreadDispatch.StartCoroutine(DelayedDisconnectCoroutine());
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] DisconnectFromSession 错误: {ex.Message}");
            }
        }

        private static IEnumerator DelayedDisconnectCoroutine()
        {
            yield return new WaitForSeconds(0.5f);
            DoDisconnect();
        }

        private static void DoDisconnect()
        {
            try
            {
                // Prefers the network service's own shutdown. It falls back to
                // BoltNetwork.Shutdown when the game assembly or service cannot be found, or when
                // the attempt throws.
                Assembly asm = AssemblyHelper.GetGameAssembly();
                if (asm == null)
                {
                    Debug.LogWarning("[Caldalin] 无法找到 Assembly-CSharp 程序集，尝试直接关闭 Bolt");
                    if (BoltNetwork.IsRunning)
                        BoltNetwork.Shutdown();
                    return;
                }

                Type serviceLocatorType = asm.GetType("ServiceLocator");
                if (serviceLocatorType == null) serviceLocatorType = asm.GetType("TFBG.ServiceLocator");

                MethodInfo getServiceMethod = serviceLocatorType?.GetMethod("GetService", BindingFlags.Public | BindingFlags.Static);
                INetworkService networkService = getServiceMethod?.MakeGenericMethod(typeof(INetworkService)).Invoke(null, null) as INetworkService;

                if (networkService != null)
                {
                    Debug.Log("[Caldalin] 正在断开连接（暗号验证失败）...");
                    // The shutdown is asynchronous; its result is only logged.
                    networkService.ShutdownAsync(delegate(NetworkException exception)
                    {
                        if (exception != null)
                        {
                            Debug.LogError($"[Caldalin] 断开连接时出错: {exception.ErrorCode}");
                            return;
                        }
                        Debug.Log("[Caldalin] 已断开连接（暗号验证失败）");
                    });
                }
                else
                {
                    Debug.LogWarning("[Caldalin] 无法获取 NetworkService，尝试直接关闭 Bolt");
                    if (BoltNetwork.IsRunning)
                        BoltNetwork.Shutdown();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] DoDisconnect 错误: {ex.Message}\n{ex.StackTrace}");
                try
                {
                    // Last resort after an exception; errors from this shutdown are ignored.
                    if (BoltNetwork.IsRunning)
                        BoltNetwork.Shutdown();
                }
                catch { }
            }
        }

        /// <summary>
        /// 检查房间是否可加入（锁定、开放、可见、人数）；带暗号的房间放宽开放与可见检查
        /// </summary>
        private static bool CheckSessionJoinable(NetworkSession session)
        {
            if (session == null)
                return false;

            // Whether the room has a password is read from the raw Photon session that has the
            // same HostName. This is only used to relax the open and visible checks below.
            bool hasPassword = false;
            try
            {
                FieldInfo sessionListField = typeof(BoltNetwork).GetField("_sessionList", BindingFlags.NonPublic | BindingFlags.Static);
                if (sessionListField != null)
                {
                    object sessionListObj = sessionListField.GetValue(null);
                    if (sessionListObj is System.Collections.IEnumerable sessionList)
                    {
                        foreach (object item in sessionList)
                        {
                            UdpSession s = item as UdpSession;
                            if (s == null)
                            {
                                PropertyInfo valueProperty = item.GetType().GetProperty("Value");
                                if (valueProperty != null)
                                    s = valueProperty.GetValue(item) as UdpSession;
                            }
                            if (s == null || s.HostName != session.Id)
                                continue;

                            Type sType = s.GetType();
                            if (sType.Name != "PhotonSession") break;
                            PropertyInfo propertiesProp = sType.GetProperty("Properties");
                            if (propertiesProp == null) break;
                            object properties = propertiesProp.GetValue(s);
                            if (properties == null) break;
                            MethodInfo containsKeyMethod = properties.GetType().GetMethod("ContainsKey", new Type[] { typeof(object) });
                            if (containsKeyMethod == null) break;
                            hasPassword = (bool)containsKeyMethod.Invoke(properties, new object[] { ROOM_PASSWORD_KEY });
                            // The first raw session with a matching HostName decides; the loop
                            // breaks even when the type or properties are missing, leaving
                            // hasPassword false.
                            break;
                        }
                    }
                }
            }
            catch { }

            // The lock check is skipped for join-code joins, matching JoinRoomByJoinCodeWithRetry;
            // a list or password join to a locked room is refused here.
            if (!IsJoiningByJoinCode())
            {
                if (IsSessionLockedInList(session.Id) || RoomOpenPatches.IsPropertiesLocked(session))
                {
                    Debug.LogWarning($"[Caldalin] 房间 {session.Id} 已锁定");
                    return false;
                }
            }

            // Closed or invisible rooms are refused unless they carry a password key, in which
            // case they are only logged and the join goes ahead.
            if (!session.IsOpen)
            {
                if (!hasPassword)
                {
                    Debug.LogWarning($"[Caldalin] 房间 {session.Id} 已关闭");
                    return false;
                }
                Debug.LogWarning($"[Caldalin] 房间 {session.Id} 已关闭，但检测到暗号，允许加入（主机端会强制保持开放）");
            }

            if (!session.IsVisible)
            {
                if (!hasPassword)
                {
                    Debug.LogWarning($"[Caldalin] 房间 {session.Id} 不可见");
                    return false;
                }
                Debug.LogWarning($"[Caldalin] 房间 {session.Id} 不可见，但检测到暗号，允许加入");
            }

            try
            {
                Type sessionType = session.GetType();
                // The capacity check runs only when the object's runtime type is named
                // PhotonSession; otherwise it is skipped and the room counts as joinable.
                if (sessionType.Name == "PhotonSession")
                {
                    PropertyInfo currentProp = sessionType.GetProperty("ConnectionsCurrent");
                    PropertyInfo maxProp = sessionType.GetProperty("ConnectionsMax");
                    if (currentProp != null && maxProp != null)
                    {
                        int current = (int)currentProp.GetValue(session);
                        int max = (int)maxProp.GetValue(session);
                        // A password room with fewer than 16 slots only logs a warning; it does
                        // not block the join.
                        if (max < 16 && hasPassword)
                        {
                            Debug.LogWarning($"[Caldalin] 房间 {session.Id} MaxPlayers={max}，暗号房间应该支持16人，但允许尝试加入");
                        }
                        // Full means current >= max. Example: 16 of 16 is refused, 15 of 16
                        // passes.
                        if (current >= max)
                        {
                            Debug.LogWarning($"[Caldalin] 房间 {session.Id} 已满 ({current}/{max})");
                            return false;
                        }
                        Debug.Log($"[Caldalin] 房间 {session.Id} 当前人数: {current}/{max}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while reading the player counts only log, and the room is treated as
                // joinable.
                Debug.LogWarning($"[Caldalin] 检查房间人数时出错: {ex.Message}");
            }

            return true;
        }

        private static string GetJoinErrorMessage(NetworkErrorCode errorCode)
        {
            string message;
            // Maps a few join error codes to text for the log; any other code is shown with its
            // enum name.
            switch (errorCode)
            {
                case NetworkErrorCode.FailedToConnectToSession:
                    message = "无法连接到房间（房间可能已满、已关闭或不存在）";
                    break;
                case NetworkErrorCode.FailedToConnectToPlatformSession:
                    message = "无法连接到平台会话";
                    break;
                case NetworkErrorCode.CannotConnectToGame:
                    message = "服务繁忙，请稍后重试";
                    break;
                case NetworkErrorCode.FailedToGetJoinData:
                    message = "无法获取加入数据";
                    break;
                default:
                    message = $"未知错误: {errorCode}";
                    break;
            }
            return message;
        }

        private static IEnumerator DelayedEnsureRoomOpen()
        {
            // Scaled 0.5 s delay before re-checking the open state, after the room properties have
            // been pushed.
            yield return new WaitForSeconds(0.5f);
            EnsureRoomStaysOpen();
        }

        private static IEnumerator DelayedEnsureRoomVisible()
        {
            // Scaled 0.3 s delay; EnsureRoomVisible then only re-checks IsOpen.
            yield return new WaitForSeconds(0.3f);
            EnsureRoomVisible();
        }

        private static void EnsureRoomVisible()
        {
            // Host only: forces IsOpen to true if it is false and pushes the change. Visibility is
            // neither read nor set, and nothing is pushed when the room is already open.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return;

            try
            {
                UdpSession session = BoltMatchmaking.CurrentSession;
                if (session == null || session.GetType().Name != "PhotonSession")
                    return;

                MethodInfo tokenMethod = session.GetType().GetMethod("GetProtocolToken");
                if (tokenMethod == null)
                    return;

                object protocolToken = tokenMethod.Invoke(session, null);
                if (protocolToken != null && protocolToken.GetType().Name == "PhotonRoomProperties")
                {
                    PropertyInfo isOpenProperty = protocolToken.GetType().GetProperty("IsOpen");
                    bool changed = false;
                    // The property must exist and be writable, and its current value is read
                    // first, so an open room causes no update.
                    if (isOpenProperty != null && isOpenProperty.CanWrite && !(bool)isOpenProperty.GetValue(protocolToken))
                    {
                        isOpenProperty.SetValue(protocolToken, true);
                        changed = true;
                        Debug.Log("[Caldalin] 强制设置房间开放状态为 true（不设可见性，阻止快速匹配）");
                    }

                    if (changed)
                    {
                        var photonToken = protocolToken as IProtocolToken;
                        if (photonToken != null)
                        {
                            BoltMatchmaking.UpdateSession(photonToken);
                            Debug.Log("[Caldalin] 已更新房间开放状态");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] EnsureRoomVisible 错误: {ex.Message}");
            }
        }

        private static void EnsureRoomStaysOpen()
        {
            // Keeps the host's room open when it has free slots or a password, and pushes an
            // update only if IsOpen actually changed.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return;

            try
            {
                UdpSession session = BoltMatchmaking.CurrentSession;
                if (session == null || session.GetType().Name != "PhotonSession")
                    return;

                Type sessionType = session.GetType();
                PropertyInfo currentProp = sessionType.GetProperty("ConnectionsCurrent");
                PropertyInfo maxProp = sessionType.GetProperty("ConnectionsMax");
                MethodInfo tokenMethod = sessionType.GetMethod("GetProtocolToken");
                if (currentProp == null || maxProp == null || tokenMethod == null)
                    return;

                int current = (int)currentProp.GetValue(session);
                int max = (int)maxProp.GetValue(session);
                object protocolToken = tokenMethod.Invoke(session, null);
                if (protocolToken == null || protocolToken.GetType().Name != "PhotonRoomProperties")
                    return;

                Type roomPropsType = protocolToken.GetType();
                PropertyInfo isOpenProperty = roomPropsType.GetProperty("IsOpen");

                bool hasPassword = false;
                try
                {
                    // The password is read with GetValue<string>; if that throws or the method is
                    // missing, hasPassword stays false and only the player count decides.
                    MethodInfo getValueMethod = roomPropsType.GetMethod("GetValue", new Type[] { typeof(string) });
                    if (getValueMethod != null)
                    {
                        object value = getValueMethod.MakeGenericMethod(typeof(string)).Invoke(protocolToken, new object[] { ROOM_PASSWORD_KEY });
                        hasPassword = value != null && !string.IsNullOrEmpty(value.ToString());
                    }
                }
                catch { }

                // Example: 3 of 8 with no password stays open, 8 of 8 with no password is left as
                // it is, and 8 of 8 with a password is forced open.
                if (current < max || hasPassword)
                {
                    bool changed = false;
                    if (isOpenProperty != null && isOpenProperty.CanWrite && !(bool)isOpenProperty.GetValue(protocolToken))
                    {
                        isOpenProperty.SetValue(protocolToken, true);
                        changed = true;
                        Debug.Log($"[Caldalin] EnsureRoomStaysOpen: 强制设置 IsOpen = true (暗号房间: {hasPassword}, {current}/{max})");
                    }

                    if (changed)
                    {
                        var photonToken = protocolToken as IProtocolToken;
                        if (photonToken != null)
                        {
                            BoltMatchmaking.UpdateSession(photonToken);
                            Debug.Log($"[Caldalin] 房间 ({current}/{max}) 保持开放，不设为可见（阻止快速匹配）");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] EnsureRoomStaysOpen 错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 从会话列表中查找匹配暗号的房间
        /// 使用原版 TABS 的过滤条件：只检查 IsOpen 和 IsVisible
        /// </summary>
        private static NetworkSession FindSessionByPassword(List<NetworkSession> sessions, string password)
        {
            // Null or empty input returns no room.
            if (sessions == null || sessions.Count == 0)
            {
                return null;
            }

            // 优先开放且可见的房间，没有时退回到仅可见的房间
            List<NetworkSession> visibleSessions = sessions
                .Where(s => s.IsOpen && s.IsVisible).ToList();
            // Open and visible rooms are the first choice. If none exist, visible rooms that are
            // closed are used; invisible rooms are never considered.
            if (visibleSessions.Count == 0)
            {
                visibleSessions = sessions.Where(s => s.IsVisible).ToList();
            }

            if (visibleSessions.Count == 0)
            {
                Debug.LogWarning($"[Caldalin] 未找到可加入的房间");
                return null;
            }

            Debug.Log($"[Caldalin] FindSessionByPassword: 开始搜索 {visibleSessions.Count} 个房间（包括可能关闭或不可见的暗号房间），暗号: {password}");
            
            // 先通过直接访问 BoltNetwork._sessionList 来获取原始 UdpSession（包含所有房间属性）
            try
            {
                // BoltNetwork._sessionList 类型是 Dictionary<string, UdpSession>
                FieldInfo sessionListField = typeof(BoltNetwork).GetField("_sessionList", BindingFlags.NonPublic | BindingFlags.Static);
                // Passwords are read from Bolt's private _sessionList of raw sessions, because
                // only their Properties carry the password key. A candidate with no raw entry of
                // the same HostName can never match.
                if (sessionListField != null)
                {
                    object sessionListObj = sessionListField.GetValue(null);
                    if (sessionListObj != null)
                    {
                        // 遍历 Dictionary 的 Values
                        if (sessionListObj is System.Collections.IEnumerable sessionList)
                        {
                            int itemCount = 0;
                            // Walks every raw session and, for each, every candidate with the same
                            // id. A failure on one item is logged and the walk continues with the
                            // next.
                            foreach (object item in sessionList)
                            {
                                itemCount++;
                                try
                                {
                                    UdpSession rawSession = item as UdpSession;
                                    if (rawSession == null)
                                    {
                                        PropertyInfo valueProperty = item.GetType().GetProperty("Value");
                                        if (valueProperty != null)
                                            rawSession = valueProperty.GetValue(item) as UdpSession;
                                    }
                                    if (rawSession == null)
                                        continue;

                                    Debug.Log($"[Caldalin] 检查 UdpSession: {rawSession.HostName}");

                                    foreach (var networkSession in visibleSessions)
                                    {
                                        if (rawSession.HostName != networkSession.Id)
                                            continue;

                                        Debug.Log($"[Caldalin] 找到匹配的 UdpSession 和 NetworkSession: {networkSession.Id}");
                                        Type rawType = rawSession.GetType();

                                        if (rawType.Name == "PhotonSession")
                                        {
                                            PropertyInfo propertiesProp = rawType.GetProperty("Properties");
                                            if (propertiesProp != null)
                                            {
                                                object propertiesHashtable = propertiesProp.GetValue(rawSession);
                                                if (propertiesHashtable != null)
                                                {
                                                    Type hashtableType = propertiesHashtable.GetType();
                                                    MethodInfo containsKeyMethod = hashtableType.GetMethod("ContainsKey", new Type[] { typeof(object) });
                                                    if (containsKeyMethod != null)
                                                    {
                                                        bool hasPasswordKey = (bool)containsKeyMethod.Invoke(propertiesHashtable, new object[] { RoomPasswordSystem.ROOM_PASSWORD_KEY });
                                                        Debug.Log($"[Caldalin] 房间 {networkSession.Id} Properties 包含键 '{RoomPasswordSystem.ROOM_PASSWORD_KEY}': {hasPasswordKey}");
                                                        
                                                        // A room without the key is skipped, so rooms
                                                        // created without a password are never returned
                                                        // here.
                                                        if (hasPasswordKey)
                                                        {
                                                            PropertyInfo itemIndexerProperty = hashtableType.GetProperty("Item", new Type[] { typeof(object) });
                                                            if (itemIndexerProperty != null)
                                                            {
                                                                // A non-string password value becomes null through
                                                                // the as-cast and is treated as empty.
                                                                string roomPassword = itemIndexerProperty.GetValue(propertiesHashtable, new object[] { RoomPasswordSystem.ROOM_PASSWORD_KEY }) as string;
                                                                
                                                                if (!string.IsNullOrEmpty(roomPassword))
                                                                {
                                                                    Debug.Log($"[Caldalin] 房间 {networkSession.Id} 暗号: {roomPassword}");
                                                                    // First case-insensitive match wins. Example: stored
                                                                    // "ROOM1" matches a search for "room1" and ends the
                                                                    // walk at once.
                                                                    if (roomPassword.Equals(password, StringComparison.OrdinalIgnoreCase))
                                                                    {
                                                                        Debug.Log($"[Caldalin] 找到匹配暗号的房间: {networkSession.Id}");
                                                                        return networkSession;
                                                                    }
                                                                    Debug.Log($"[Caldalin] 房间 {networkSession.Id} 暗号不匹配（期望: {password}, 实际: {roomPassword}），继续搜索");
                                                                }
                                                                else
                                                                {
                                                                    Debug.Log($"[Caldalin] 房间 {networkSession.Id} 暗号为空，跳过");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                Debug.LogWarning($"[Caldalin] 无法访问 Hashtable Item 索引器");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Debug.Log($"[Caldalin] 房间 {networkSession.Id} 没有设置暗号（Properties中不存在键 '{RoomPasswordSystem.ROOM_PASSWORD_KEY}'），跳过");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        Debug.LogWarning($"[Caldalin] 无法访问 Hashtable ContainsKey 方法");
                                                    }
                                                }
                                                else
                                                {
                                                    Debug.LogWarning($"[Caldalin] 房间 {networkSession.Id} Properties 为 null");
                                                }
                                            }
                                            else
                                            {
                                                Debug.LogWarning($"[Caldalin] 房间 {networkSession.Id} 没有 Properties 属性");
                                            }
                                        }
                                        else
                                        {
                                            Debug.LogWarning($"[Caldalin] 房间 {networkSession.Id} 不是 PhotonSession，类型: {rawType.Name}");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Debug.LogWarning($"[Caldalin] 处理会话项时出错: {ex.Message}\n{ex.StackTrace}");
                                }
                            }
                            Debug.Log($"[Caldalin] 遍历了 {itemCount} 个会话项");
                        }
                        else
                        {
                            Debug.LogWarning($"[Caldalin] sessionList 不是 IEnumerable");
                        }
                    }
                    else
                    {
                        Debug.LogWarning($"[Caldalin] BoltNetwork._sessionList 为 null");
                    }
                }
                else
                {
                    Debug.LogWarning($"[Caldalin] 未找到 BoltNetwork._sessionList 字段");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] 访问会话列表时出错: {ex.Message}\n{ex.StackTrace}");
            }

            // Reached when no candidate matched, including when _sessionList could not be read at
            // all.
            Debug.LogWarning($"[Caldalin] 未找到匹配暗号 '{password}' 的房间");
            return null;
        }
        
        /// <summary>
        /// 从房间属性（hashtable）中获取暗号
        /// 使用反射访问 Hashtable.Item 索引器
        /// </summary>
        private static string GetPasswordFromRoomProperties(object roomProperties)
        {
            // Reads the password key from a given room-property object: GetValue<string> first,
            // then the string indexer; always returns a string, empty on failure.
            if (roomProperties == null)
            {
                return string.Empty;
            }

            try
            {
                Type hashtableType = roomProperties.GetType();
                
                // 尝试使用 GetValue<string> 方法
                MethodInfo getValueMethod = hashtableType.GetMethod("GetValue", new Type[] { typeof(string) });
                // When GetValue exists its result is final even if empty, and the indexer is not
                // tried.
                if (getValueMethod != null)
                {
                    object result = getValueMethod.MakeGenericMethod(typeof(string)).Invoke(roomProperties, new object[] { ROOM_PASSWORD_KEY });
                    return result as string ?? string.Empty;
                }

                // 回退：直接访问 Hashtable.Item 索引器
                PropertyInfo itemProperty = hashtableType.GetProperty("Item", new Type[] { typeof(string) });
                if (itemProperty != null && itemProperty.CanRead)
                {
                    object result = itemProperty.GetValue(roomProperties, new object[] { ROOM_PASSWORD_KEY });
                    return result as string ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] GetPasswordFromRoomProperties 错误: {ex.Message}");
            }

            return string.Empty;
        }

        /// <summary>
        /// NetworkService.CreateSessionFromInfo 的后置补丁
        /// 在房间创建完成后设置暗号
        /// </summary>
        private static void CreateSessionFromInfoPostfix(NetworkService __instance)
        {
            // Acts only while a password is stored. The coroutine runs on the NetworkService
            // instance the patch received, which therefore must be a running component.
            if (!string.IsNullOrEmpty(currentRoomPassword))
            {
                Debug.Log($"[Caldalin] CreateSessionFromInfoPostfix: 房间创建完成，准备设置暗号");
                __instance.StartCoroutine(SetPasswordAfterSessionCreated());
            }
        }

        private static System.Collections.IEnumerator SetPasswordAfterSessionCreated()
        {
            Debug.Log($"[Caldalin] SetPasswordAfterSessionCreated 协程开始");
            // Fixed 3 s scaled wait to give the session time to come up before its properties are
            // inspected.
            yield return new WaitForSeconds(3f);
            Debug.Log($"[Caldalin] SetPasswordAfterSessionCreated: 等待完成，检查当前会话");

            if (!BoltNetwork.IsServer)
            {
                Debug.LogWarning($"[Caldalin] SetPasswordAfterSessionCreated: BoltNetwork.IsServer 为 false，无法设置房间暗号");
                yield break;
            }

            UdpSession session = BoltMatchmaking.CurrentSession;
            Debug.Log($"[Caldalin] SetPasswordAfterSessionCreated: CurrentSession = {(session != null ? (object)session.Id : "null")}, Type = {session?.GetType().Name ?? "null"}");

            // One extra 1 s wait if the session is not there yet; after that the coroutine gives
            // up.
            if (session == null)
            {
                Debug.LogWarning($"[Caldalin] SetPasswordAfterSessionCreated: CurrentSession 为 null，等待后重试...");
                yield return new WaitForSeconds(1f);
                session = BoltMatchmaking.CurrentSession;
                if (session == null)
                {
                    Debug.LogError($"[Caldalin] SetPasswordAfterSessionCreated: 重试后 CurrentSession 仍为 null，无法设置房间暗号");
                    yield break;
                }
            }

            // The password may have been cleared by a failed create during the wait.
            if (string.IsNullOrEmpty(currentRoomPassword))
            {
                Debug.LogWarning($"[Caldalin] SetPasswordAfterSessionCreated: currentRoomPassword 为空，无需设置");
                yield break;
            }

            Type sessionType = session.GetType();
            IProtocolToken protocolToken = null;

            // 先通过 BoltUtils.GetProtocolToken(session) 获取，失败再回退到实例方法与 HostObject
            try
            {
                // Type.GetType with a name that is not assembly-qualified only searches the
                // calling assembly and mscorlib. If BoltUtils lives elsewhere this gives null and
                // the two fallbacks below are used.
                Type boltUtilsType = Type.GetType("Photon.Bolt.Utils.BoltUtils");
                if (boltUtilsType != null)
                {
                    MethodInfo getTokenMethod = boltUtilsType.GetMethod("GetProtocolToken", new Type[] { typeof(UdpSession) });
                    if (getTokenMethod != null)
                    {
                        protocolToken = getTokenMethod.Invoke(null, new object[] { session }) as IProtocolToken;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] SetPasswordAfterSessionCreated: BoltUtils.GetProtocolToken 失败: {ex.Message}");
            }

            if (protocolToken == null)
            {
                try
                {
                    // Second source: a public parameterless instance GetProtocolToken on the
                    // session.
                    MethodInfo getProtocolTokenMethod = sessionType.GetMethod("GetProtocolToken",
                        BindingFlags.Public | BindingFlags.Instance,
                        null,
                        new Type[] { },
                        null);
                    if (getProtocolTokenMethod != null)
                    {
                        protocolToken = getProtocolTokenMethod.Invoke(session, null) as IProtocolToken;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Caldalin] SetPasswordAfterSessionCreated: 实例方法 GetProtocolToken 失败: {ex.Message}");
                }
            }

            if (protocolToken == null)
            {
                try
                {
                    // Third source: the session's HostObject, used only when it already implements
                    // IProtocolToken.
                    PropertyInfo hostObjectProp = sessionType.GetProperty("HostObject");
                    if (hostObjectProp != null)
                    {
                        object hostObj = hostObjectProp.GetValue(session);
                        if (hostObj != null && hostObj is IProtocolToken)
                        {
                            protocolToken = hostObj as IProtocolToken;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Caldalin] SetPasswordAfterSessionCreated: 从 HostObject 获取失败: {ex.Message}");
                }
            }

            if (protocolToken == null)
            {
                Debug.LogWarning($"[Caldalin] SetPasswordAfterSessionCreated: 无法获取 protocolToken，跳过设置暗号");
                Debug.Log($"[Caldalin] SetPasswordAfterSessionCreated 协程结束");
                yield break;
            }

            try
            {
                if (protocolToken != null && protocolToken.GetType().Name == "PhotonRoomProperties")
                {
                    Type roomPropsType = protocolToken.GetType();
                    
                    // If the token already holds the same password (case-insensitive), usually
                    // written by ConvertRoomPropertiesPostfix, nothing is written again.
                    bool passwordAlreadySet = false;
                    try
                    {
                        MethodInfo getValueMethod = roomPropsType.GetMethod("GetValue", new Type[] { typeof(string) });
                        if (getValueMethod != null)
                        {
                            string currentPassword = getValueMethod.MakeGenericMethod(typeof(string)).Invoke(protocolToken, new object[] { ROOM_PASSWORD_KEY }) as string;
                            if (!string.IsNullOrEmpty(currentPassword) && currentPassword.Equals(currentRoomPassword, StringComparison.OrdinalIgnoreCase))
                            {
                                passwordAlreadySet = true;
                                Debug.Log($"[Caldalin] SetPasswordAfterSessionCreated: 暗号已通过 ConvertRoomPropertiesPostfix 设置，无需重复设置");
                            }
                        }
                    }
                    catch { }
                    
                    if (!passwordAlreadySet)
                    {
                        // IsOpen is forced true only in the branch that writes the password; the
                        // visibility flag is not changed here.
                        PropertyInfo isOpenProperty = roomPropsType.GetProperty("IsOpen");
                        if (isOpenProperty != null && isOpenProperty.CanWrite)
                        {
                            isOpenProperty.SetValue(protocolToken, true);
                            Debug.Log($"[Caldalin] 确保房间开放状态设置为 true（不设可见性，阻止快速匹配）");
                        }

                        MethodInfo addRoomPropertyMethod = roomPropsType.GetMethod("AddRoomProperty", new Type[] { typeof(string), typeof(object), typeof(bool) });
                        if (addRoomPropertyMethod != null)
                        {
                            // Written with lobby visibility; the session is updated only when
                            // AddRoomProperty reports success.
                            bool success = (bool)addRoomPropertyMethod.Invoke(protocolToken, new object[] { ROOM_PASSWORD_KEY, (object)currentRoomPassword, true });
                            if (success)
                            {
                                IProtocolToken photonToken = protocolToken;
                                if (photonToken != null)
                                {
                                    BoltMatchmaking.UpdateSession(photonToken);
                                    Debug.Log($"[Caldalin] 已设置房间暗号: {currentRoomPassword}（房间开放、不可见）");
                                }
                            }
                            else
                            {
                                Debug.LogWarning($"[Caldalin] AddRoomProperty 返回 false，属性可能无效");
                            }
                        }
                        else
                        {
                            // Fallback through the string indexer plus a manual lobby key, as in
                            // SetRoomPassword.
                            PropertyInfo itemProperty = roomPropsType.GetProperty("Item", new Type[] { typeof(string) });
                            if (itemProperty != null && itemProperty.CanWrite)
                            {
                                itemProperty.SetValue(protocolToken, currentRoomPassword, new object[] { ROOM_PASSWORD_KEY });

                                PropertyInfo lobbyPropsProperty = roomPropsType.GetProperty("CustomRoomPropertiesInLobby");
                                if (lobbyPropsProperty != null)
                                {
                                    object lobbyProps = lobbyPropsProperty.GetValue(protocolToken);
                                    if (lobbyProps != null)
                                    {
                                        MethodInfo lobbyAddMethod = lobbyProps.GetType().GetMethod("Add", new Type[] { typeof(string) });
                                        if (lobbyAddMethod != null)
                                        {
                                            lobbyAddMethod.Invoke(lobbyProps, new object[] { ROOM_PASSWORD_KEY });
                                        }
                                    }
                                }

                                IProtocolToken photonToken = protocolToken;
                                if (photonToken != null)
                                {
                                    BoltMatchmaking.UpdateSession(photonToken);
                                    Debug.Log($"[Caldalin] 已设置房间暗号: {currentRoomPassword} (使用索引器)");
                                }
                            }
                            else
                            {
                                Debug.LogWarning($"[Caldalin] 无法设置房间暗号：未找到 AddRoomProperty 或索引器");
                            }
                        }
                    }
                    
                    // Runs whether or not a password had to be written, so a room set up elsewhere
                    // is still kept open.
                    Debug.Log($"[Caldalin] SetPasswordAfterSessionCreated: 调用 EnsureRoomStaysOpen");
                    EnsureRoomStaysOpen();

                    // A second, later open check through DelayedEnsureRoomVisible follows 0.3 s
                    // after this one.
                    MainThreadDispatch.StartCoroutine(DelayedEnsureRoomVisible());
                }
                else
                {
                    Debug.LogWarning($"[Caldalin] SetPasswordAfterSessionCreated: protocolToken 类型不匹配 (type: {protocolToken?.GetType().Name ?? "null"})");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] SetPasswordAfterSessionCreated 处理 protocolToken 时出错: {ex.Message}\n{ex.StackTrace}");
                // 即使失败，也尝试调用 EnsureRoomStaysOpen
                try
                {
                    // Even after a failure above, the open-state check is still tried, and its own
                    // errors are ignored.
                    EnsureRoomStaysOpen();
                }
                catch { }
            }
            Debug.Log($"[Caldalin] SetPasswordAfterSessionCreated 协程结束");
        }

        public static IEnumerator DelayedUpdateRoomPropertiesAfterCreated(UdpSession session)
        {
            // Public coroutine: waits 2.5 s of scaled time, then for a host with a stored password
            // forces visible and open and rewrites the password and lock flag.
            yield return new WaitForSeconds(2.5f);

            if (!BoltNetwork.IsServer || string.IsNullOrEmpty(currentRoomPassword))
                yield break;

            Debug.Log($"[Caldalin] DelayedUpdateRoomPropertiesAfterCreated: 开始更新房间属性");

            // Prefers the current session and falls back to the one passed in.
            UdpSession session2 = BoltMatchmaking.CurrentSession ?? session;
            if (session2 == null)
                yield break;

            try
            {
                Type sessionType = session2.GetType();
                IProtocolToken protocolToken = null;
                // If the session type has a HostData property, empty host data means the room is
                // not ready and the coroutine stops without retrying; types without the property
                // skip this check.
                PropertyInfo hostDataProperty = sessionType.GetProperty("HostData");
                if (hostDataProperty != null)
                {
                    byte[] hostData = hostDataProperty.GetValue(session2) as byte[];
                    if (hostData == null || hostData.Length == 0)
                    {
                        Debug.LogWarning($"[Caldalin] DelayedUpdateRoomPropertiesAfterCreated: HostData 尚未准备好");
                        yield break;
                    }
                }

                try
                {
                    Type boltUtilsType = Type.GetType("Photon.Bolt.Utils.BoltUtils");
                    if (boltUtilsType != null)
                    {
                        MethodInfo getToken = boltUtilsType.GetMethod("GetProtocolToken", new Type[] { typeof(UdpSession) });
                        if (getToken != null)
                            protocolToken = getToken.Invoke(null, new object[] { session2 }) as IProtocolToken;
                    }
                }
                catch { }

                if (protocolToken == null)
                {
                    try
                    {
                        PropertyInfo hostObjProp = sessionType.GetProperty("HostObject");
                        if (hostObjProp != null)
                        {
                            object hostObj = hostObjProp.GetValue(session2);
                            if (hostObj != null && hostObj is IProtocolToken)
                                protocolToken = hostObj as IProtocolToken;
                        }
                    }
                    catch { }
                }

                if (protocolToken == null || protocolToken.GetType().Name != "PhotonRoomProperties")
                {
                    yield break;
                }

                Type roomPropsType = protocolToken.GetType();

                PropertyInfo isVisibleProperty = roomPropsType.GetProperty("IsVisible");
                PropertyInfo isOpenProperty = roomPropsType.GetProperty("IsOpen");

                // Only runs when both IsVisible and IsOpen exist. Setting them is not guarded by
                // CanWrite; a read-only property throws into the catch.
                if (isVisibleProperty != null && isOpenProperty != null)
                {
                    isVisibleProperty.SetValue(protocolToken, true);
                    isOpenProperty.SetValue(protocolToken, true);

                    MethodInfo addRoomPropertyMethod = roomPropsType.GetMethod("AddRoomProperty", new Type[] { typeof(string), typeof(object), typeof(bool) });
                    if (addRoomPropertyMethod != null)
                    {
                        addRoomPropertyMethod.Invoke(protocolToken, new object[] { ROOM_PASSWORD_KEY, (object)currentRoomPassword, true });
                        // The lock flag is written as 1 when RoomOpenPatches reports a manual
                        // close and 0 otherwise.
                        addRoomPropertyMethod.Invoke(protocolToken, new object[] { "MP16_Locked", RoomOpenPatches.IsManuallyClosed ? 1 : 0, true });
                    }

                    // The session is updated even if AddRoomProperty was missing, which then
                    // pushes only the visibility and open changes.
                    BoltMatchmaking.UpdateSession(protocolToken as IProtocolToken);
                    Debug.Log($"[Caldalin] DelayedUpdateRoomPropertiesAfterCreated: 房间开放、不可见，已更新到 Photon");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] DelayedUpdateRoomPropertiesAfterCreated 错误: {ex.Message}");
            }
        }

        /// <summary>
        /// NetworkSessionHelper.ConvertRoomProperties 的后置补丁
        /// 为带暗号的房间添加模组房间属性，并确保房间可见、开放
        /// </summary>
        private static void ConvertRoomPropertiesPostfix(object __result, CreateSessionProperties source)
        {
            // Runs after every ConvertRoomProperties call but acts only while a password is stored
            // and a result exists, so rooms created without CreateRoomWithPasswordAndMap pass
            // through unchanged.
            if (!string.IsNullOrEmpty(currentRoomPassword) && __result != null)
            {
                try
                {
                    Type resultType = __result.GetType();
                    PropertyInfo isVisibleProperty = resultType.GetProperty("IsVisible");
                    PropertyInfo isOpenProperty = resultType.GetProperty("IsOpen");

                    // Forces the room visible before it is published.
                    if (isVisibleProperty != null && isVisibleProperty.CanWrite)
                    {
                        isVisibleProperty.SetValue(__result, true);
                    }

                    if (isOpenProperty != null && isOpenProperty.CanWrite)
                    {
                        // IsOpen is read first and only written when it is false, so an already
                        // open room is not touched.
                        bool currentIsOpen = (bool)isOpenProperty.GetValue(__result);
                        if (!currentIsOpen)
                        {
                            isOpenProperty.SetValue(__result, true);
                            Debug.Log($"[Caldalin] ConvertRoomPropertiesPostfix: 强制设置房间开放状态为 true（允许 JoinCode 加入）");
                        }
                    }
                    
                    MethodInfo addRoomPropertyMethod = resultType.GetMethod("AddRoomProperty", new Type[] { typeof(string), typeof(object), typeof(bool) });
                    if (addRoomPropertyMethod != null)
                    {
                        // Five properties, all lobby-visible: the password, mod flag 1, started
                        // flag from loadMapAfterCreate (1 when a map loads at once, 0 for a
                        // lobby), lock flag 0, and the selected room mode as an int.
                        addRoomPropertyMethod.Invoke(__result, new object[] { ROOM_PASSWORD_KEY, (object)currentRoomPassword, true });
                        addRoomPropertyMethod.Invoke(__result, new object[] { ROOM_MOD_KEY, 1, true });
                        addRoomPropertyMethod.Invoke(__result, new object[] { ROOM_STARTED_KEY, loadMapAfterCreate ? 1 : 0, true });
                        addRoomPropertyMethod.Invoke(__result, new object[] { "MP16_Locked", 0, true });
                        addRoomPropertyMethod.Invoke(__result, new object[] { "MP16_Mode", (int)GameRoomModeState.Selected, true });
                        Debug.Log($"[Caldalin] ConvertRoomPropertiesPostfix: 已添加模组房间属性（可见、开放）");
                    }
                    else
                    {
                        // The indexer fallback only writes the password and its lobby key; the
                        // mod, started, lock and mode keys are missing from such rooms.
                        PropertyInfo itemProperty = resultType.GetProperty("Item", new Type[] { typeof(string) });
                        if (itemProperty != null && itemProperty.CanWrite)
                        {
                            itemProperty.SetValue(__result, currentRoomPassword, new object[] { ROOM_PASSWORD_KEY });

                            PropertyInfo lobbyPropsProperty = resultType.GetProperty("CustomRoomPropertiesInLobby");
                            if (lobbyPropsProperty != null)
                            {
                                object lobbyProps = lobbyPropsProperty.GetValue(__result);
                                if (lobbyProps != null)
                                {
                                    MethodInfo lobbyAddMethod = lobbyProps.GetType().GetMethod("Add", new Type[] { typeof(string) });
                                    if (lobbyAddMethod != null)
                                    {
                                        lobbyAddMethod.Invoke(lobbyProps, new object[] { ROOM_PASSWORD_KEY });
                                        Debug.Log($"[Caldalin] ConvertRoomPropertiesPostfix: 已添加暗号键到 CustomRoomPropertiesInLobby");
                                    }
                                }
                            }
                            Debug.Log($"[Caldalin] ConvertRoomPropertiesPostfix: 已添加暗号到房间属性 (使用索引器)");
                        }
                        else
                        {
                            Debug.LogWarning($"[Caldalin] ConvertRoomPropertiesPostfix: 无法设置房间属性，未找到 AddRoomProperty 或索引器");
                        }
                    }
                    
                    // Reads both flags back for the log only.
                    if (isVisibleProperty != null && isOpenProperty != null)
                    {
                        bool visibility = (bool)isVisibleProperty.GetValue(__result);
                        bool open = (bool)isOpenProperty.GetValue(__result);
                        Debug.Log($"[Caldalin] ConvertRoomPropertiesPostfix: 房间属性 - IsVisible: {visibility}(阻止快速匹配), IsOpen: {open}, Password: 已设置");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[Caldalin] ConvertRoomPropertiesPostfix 错误: {ex.Message}\n{ex.StackTrace}");
                }
            }
            else
            {
                // Logs whichever condition skipped the tagging; this also happens for every room
                // created while no password is stored.
                if (string.IsNullOrEmpty(currentRoomPassword))
                {
                    Debug.LogWarning($"[Caldalin] ConvertRoomPropertiesPostfix: currentRoomPassword 为空，跳过暗号设置");
                }
                if (__result == null)
                {
                    Debug.LogWarning($"[Caldalin] ConvertRoomPropertiesPostfix: __result 为 null，无法设置房间属性");
                }
            }
        }

        /// <summary>
        /// 检查房间是否匹配暗号
        /// 通过会话属性（hashtable）中的暗号字段进行匹配
        /// </summary>
        /// <param name="session">会话对象（可以是原始的 UdpSession 或 NetworkSession）</param>
        /// <param name="password">要检查的暗号</param>
        /// <returns>如果暗号匹配返回 true，否则返回 false</returns>
        public static bool CheckRoomPassword(object session, string password)
        {
            // Checks a password against a session: raw Photon Properties first, then the protocol
            // token. Null sessions and any failure return false.
            if (session == null)
            {
                return false;
            }

            try
            {
                Type sessionType = session.GetType();
                
                // 如果是原始的 UdpSession（PhotonSession）
                if (sessionType.Name == "PhotonSession")
                {
                    // 尝试直接访问 Properties（hashtable）
                    PropertyInfo propertiesProp = sessionType.GetProperty("Properties");
                    if (propertiesProp != null)
                    {
                        object properties = propertiesProp.GetValue(session);
                        if (properties != null)
                        {
                            Type hashtableType = properties.GetType();
                            MethodInfo containsKeyMethod = hashtableType.GetMethod("ContainsKey", new Type[] { typeof(object) });
                            // A non-empty raw password decides the result through a
                            // case-insensitive compare. An empty or missing one falls through to
                            // the token check below.
                            if (containsKeyMethod != null && (bool)containsKeyMethod.Invoke(properties, new object[] { ROOM_PASSWORD_KEY }))
                            {
                                PropertyInfo itemIndexerProperty = hashtableType.GetProperty("Item", new Type[] { typeof(object) });
                                if (itemIndexerProperty != null)
                                {
                                    string roomPassword = itemIndexerProperty.GetValue(properties, new object[] { ROOM_PASSWORD_KEY }) as string;
                                    if (!string.IsNullOrEmpty(roomPassword))
                                    {
                                        return roomPassword.Equals(password, StringComparison.OrdinalIgnoreCase);
                                    }
                                }
                            }
                        }
                    }
                }
                
                // 否则通过 ProtocolToken 获取房间属性
                MethodInfo getTokenMethod = sessionType.GetMethod("GetProtocolToken");
                if (getTokenMethod != null)
                {
                    object protocolToken = getTokenMethod.Invoke(session, null);
                    // The token path treats an empty stored password as an open room. Example: no
                    // key on the token gives true for any typed password.
                    if (protocolToken != null && protocolToken.GetType().Name == "PhotonRoomProperties")
                    {
                        Type hashtableType = protocolToken.GetType();
                        MethodInfo getValueMethod = hashtableType.GetMethod("GetValue", new Type[] { typeof(string) });
                        string roomPassword = string.Empty;
                        if (getValueMethod != null)
                        {
                            roomPassword = getValueMethod.MakeGenericMethod(typeof(string)).Invoke(protocolToken, new object[] { ROOM_PASSWORD_KEY }) as string ?? string.Empty;
                        }
                        else
                        {
                            // 回退：尝试直接访问索引器
                            PropertyInfo itemProperty = hashtableType.GetProperty("Item", new Type[] { typeof(string) });
                            if (itemProperty != null && itemProperty.CanRead)
                            {
                                roomPassword = itemProperty.GetValue(protocolToken, new object[] { ROOM_PASSWORD_KEY }) as string ?? string.Empty;
                            }
                        }
                        
                        if (string.IsNullOrEmpty(roomPassword))
                        {
                            return true;
                        }
                        
                        return roomPassword.Equals(password, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] CheckRoomPassword 错误: {ex.Message}");
            }
            
            // Reached when neither source could be read, for example a session without
            // GetProtocolToken or with a token of another type.
            return false;
        }

        /// <summary>
        /// Set by StartGameWithMap and cleared by ResetLobbyState; GetStartedMapName turns null
        /// into an empty string.
        /// </summary>
        private static string startedMapName = "";
        /// <summary>
        /// Host-side password, set before creation and read by both Harmony postfixes and the
        /// delayed property coroutines; failed creates and ResetLobbyState outside creation clear
        /// it.
        /// </summary>
        private static string currentRoomPassword = string.Empty;
        /// <summary>
        /// Client-side password the user asked for; overwritten by every join attempt and used by
        /// VerifyCurrentConnectionPassword when no pending password is left.
        /// </summary>
        private static string targetRoomPassword = string.Empty;
        /// <summary>
        /// Password still waiting to be checked after a join; VerifyPasswordAfterJoin clears it on
        /// a pass or when the room has none.
        /// </summary>
        private static string pendingJoinPassword = string.Empty;
        /// <summary>
        /// Blocks overlapping join requests; the 30 s stale check in JoinRoomByPassword and
        /// JoinSessionTimeoutCoroutine can reset it.
        /// </summary>
        private static bool isJoiningRoom = false;
        /// <summary>
        /// Realtime (Time.realtimeSinceStartup) in seconds when the current join began, and 0 when
        /// idle.
        /// </summary>
        private static float joinRoomStartTime = 0f;
        /// <summary>
        /// Target of the current direct join, kept for RetryJoinFromOnJoinRoomFailed; these fields
        /// are set together on a first attempt and cleared together by ClearCurrentJoinInfo.
        /// </summary>
        private static string currentJoinSessionId = null;
        private static string currentJoinRegionCode = null;
        private static string currentJoinPassword = null;
        private static INetworkService currentJoinNetworkService = null;
        /// <summary>
        /// Number of the last attempt made for the current target: 0 for the first and at most 5.
        /// </summary>
        private static int currentJoinRetryCount = 0;
        /// <summary>
        /// Bolt ConnectionIds marked after a successful password check; entries stay until
        /// ClearConnectionAuthorization removes them.
        /// </summary>
        private static HashSet<uint> authorizedConnections = new HashSet<uint>();
    }
}
