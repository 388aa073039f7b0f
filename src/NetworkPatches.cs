/*
 * Harmony prefixes and postfixes change how the game's multiplayer code handles quitting,
 * disconnects, the local team and game phases. NetworkQuitControllerPatches keeps a running server
 * up while other connections remain, and replaces the host's exit path with a shutdown that waits
 * a bounded time before loading the main menu. Its Disconnected prefix stores the leaving
 * connection in a shared static field, and the OpponentHasQuit and HandlePlayerQuit prefixes leave
 * it out when they count who remains. NetworkServicePatches makes the PlayerTeam getter return
 * PlayerTeamMapping's answer. PhaseSync sends client phase reports only to the server, keeps the
 * last phase per connection, merges them into one server phase and sets it by reflection. Each
 * ApplyPatches must run before the patched methods are called.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.Network;
using Photon.Bolt;
using UdpKit;
using TFBGames;

namespace Caldalin
{
    /// <summary>
    /// NetworkQuitController 补丁
    /// 让主机在客户端断开时保持运行，关服时等待客户端真正断开，并处理主机端退出（Escape）时的关服等待
    /// </summary>
    internal static class NetworkQuitControllerPatches
    {
        /// <summary>
        /// Harmony instance created in ApplyPatches; all six prefixes of this class are registered
        /// through it under one id.
        /// </summary>
        private static Harmony? _harmony;
        /// <summary>
        /// Last connection passed to DisconnectedPrefix. The two counting prefixes skip it, since
        /// it can still be listed in BoltNetwork.Connections while it disconnects. It is only ever
        /// assigned, so it keeps pointing at the most recent disconnect.
        /// </summary>
        private static BoltConnection? _leavingConnection;

        /// <summary>
        /// Each target is looked up by name and patched only when found, so a missing method just
        /// skips its patch. Each handler is a prefix, and a prefix that returns false stops the
        /// original method from running.
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.NetworkQuitController");
            
            // Patch: NetworkQuitController.Disconnected - 主机端：忽略客户端断开导致的事件
            var disconnectedMethod = AccessTools.Method(
                typeof(NetworkQuitController),
                nameof(NetworkQuitController.Disconnected),
                new Type[] { typeof(BoltConnection) }
            );
            // AccessTools.Method returns null when no method matches the name and parameter types,
            // so this check skips the patch and its log line.
            if (disconnectedMethod != null)
            {
                _harmony.Patch(
                    original: disconnectedMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(DisconnectedPrefix))
                );
                Debug.Log("[Caldalin] 已Patch NetworkQuitController.Disconnected (防止客户端断开导致主机断开)");
            }

            // 修补OpponentHasQuit方法，防止客户端退出导致主机断开
            var opponentHasQuitMethod = AccessTools.Method(
                typeof(NetworkQuitController),
                nameof(NetworkQuitController.OpponentHasQuit)
            );
            if (opponentHasQuitMethod != null)
            {
                _harmony.Patch(
                    original: opponentHasQuitMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(OpponentHasQuitPrefix))
                );
                Debug.Log("[Caldalin] 已Patch NetworkQuitController.OpponentHasQuit (防止主机关闭网络)");
            }

            // 修补HandlePlayerQuit：主机修改布尔值避免触发废弃警告，但不关闭网络
            var handlePlayerQuitMethod = AccessTools.Method(
                typeof(NetworkQuitController),
                nameof(NetworkQuitController.HandlePlayerQuit),
                new Type[] { typeof(bool) }
            );
            if (handlePlayerQuitMethod != null)
            {
                _harmony.Patch(
                    original: handlePlayerQuitMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(HandlePlayerQuitPrefix))
                );
                Debug.Log("[Caldalin] 已Patch NetworkQuitController.HandlePlayerQuit (防止主机关闭网络)");
            }

            // 修补LoadMainMenu：在关闭网络前先等待所有客户端真正断开
            var loadMainMenuMethod = AccessTools.Method(
                typeof(NetworkQuitController),
                nameof(NetworkQuitController.LoadMainMenu)
            );
            if (loadMainMenuMethod != null)
            {
                _harmony.Patch(
                    original: loadMainMenuMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(LoadMainMenuPrefix))
                );
                Debug.Log("[Caldalin] 已Patch NetworkQuitController.LoadMainMenu (关服等待超时)");
            }

            // 主机退出：QuitMultiplayerAndWaitForItToEnd -> 主菜单（避免卡死在关服）
            var quitMultiplayerWaitMethod = AccessTools.Method(
                typeof(EscapeMenuComponent),
                nameof(EscapeMenuComponent.QuitMultiplayerAndWaitForItToEnd)
            );
            if (quitMultiplayerWaitMethod != null)
            {
                _harmony.Patch(
                    original: quitMultiplayerWaitMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(QuitMultiplayerAndWaitPrefix))
                );
                Debug.Log("[Caldalin] 已Patch EscapeMenuComponent.QuitMultiplayerAndWaitForItToEnd (回主菜单超时)");
            }

            // 修补GoToEscapeMenu：解除输入锁定
            var goToEscapeMenuMethod = AccessTools.Method(
                typeof(Landfall.TABS.EscapeMenuHandler),
                "GoToEscapeMenu"
            );
            // The method is found by a string name, so if it is not found this patch is skipped
            // without any log line, unlike the others.
            if (goToEscapeMenuMethod != null)
            {
                _harmony.Patch(
                    original: goToEscapeMenuMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(GoToEscapeMenuUnblockPrefix))
                );
            }

            Debug.Log("[Caldalin] NetworkQuitControllerPatches 补丁应用完成");
        }

        /// <summary>
        /// The connection is recorded before any check, so the later prefixes see it even on the
        /// early-return path. The original is skipped only for the server's own Timeout disconnect
        /// with an Unknown connection type. Every other path returns true.
        /// </summary>
        private static bool DisconnectedPrefix(
            NetworkQuitController __instance,
            BoltConnection connection,
            bool __runOriginal)
        {
            _leavingConnection = connection;
            // 忽略主机自身超时断开（连接类型未知）
            if (connection != null && 
                connection.DisconnectReason == UdpConnectionDisconnectReason.Timeout &&
                connection.ConnectionType == UdpConnectionType.Unknown && 
                BoltNetwork.IsServer)
            {
                Debug.Log($"[Caldalin] DisconnectedPrefix: 忽略主机未知超时断开");
                __runOriginal = false;
                return false;
            }

            // 补充检查：只有当没有任何客户端连接时，才允许主机关闭网络
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                var connections = BoltNetwork.Connections;
                if (connections != null)
                {
                    int connectionCount = 0;
                    // Counts listed connections other than the one disconnecting. With {A, B,
                    // leaving} the count is 2.
                    foreach (var conn in connections)
                    {
                        if (conn != null && conn != connection)
                            connectionCount++;
                    }
                    
                    // Only the log depends on this count. This branch and the fall-through both
                    // return true, so the original runs either way.
                    if (connectionCount > 0)
                    {
                        Debug.Log($"[Caldalin] DisconnectedPrefix: 客户端断开连接，但还有 {connectionCount} 个客户端连接，主机不触发 OpponentHasQuit");
                        __runOriginal = true; // 允许原始方法执行，但OpponentHasQuit会被阻止
                        return true;
                    }
                }
            }
            
            return true; // 执行原始方法
        }

        /// <summary>
        /// Like DisconnectedPrefix, the connection last seen disconnecting is not counted, since it
        /// can still be listed while it disconnects. While any other connection remains,
        /// units are destroyed and the network stays up. With none left, the original shutdown
        /// runs.
        /// </summary>
        private static bool OpponentHasQuitPrefix(NetworkQuitController __instance, bool __runOriginal)
        {
            // 主机端：只有当所有客户端都断开时才关闭网络
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                var connections = BoltNetwork.Connections;
                if (connections != null)
                {
                    int connectionCount = 0;
                    foreach (var conn in connections)
                    {
                        if (conn != null && conn != _leavingConnection)
                            connectionCount++;
                    }
                    
                    if (connectionCount > 0)
                    {
                        // 还有客户端连接，不关闭网络
                        Debug.Log($"[Caldalin] OpponentHasQuitPrefix: 主机检测到客户端断开，但还有 {connectionCount} 个客户端连接，不关闭网络");
                        
                        // With {A, leaving} listed, the count is 1, so all networked units are
                        // destroyed and the original is skipped. If no units manager is
                        // registered, the destroy step is skipped but the original is still
                        // blocked.
                        var unitsManager = ServiceLocator.GetService<INetworkUnitsManager>();
                        unitsManager?.DestroyAllUnits();
                        
                        __runOriginal = false; // 阻止原始方法执行（不关闭网络）
                        return false;
                    }
                }
            }
            
            return true; // 没有客户端连接或不是服务器，执行原始方法
        }

        /// <summary>
        /// On a running server there are two paths. If the controller has already quit, every
        /// connection is dropped and the original runs. Otherwise the original is blocked while
        /// more connections remain than the one still leaving.
        /// </summary>
        private static bool HandlePlayerQuitPrefix(
            NetworkQuitController __instance,
            bool loadMainMenu,
            bool __runOriginal)
        {
            // 主机端：只有最后一个客户端退出（连接数=0）或主机按Esc（IsManuallyClosed=true）才真正关闭网络
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                if (__instance.DidQuit)
                {
                    // Any exception while dropping connections is swallowed, so the flag reset and
                    // the original still run.
                    try
                    {
                        var connections = BoltNetwork.Connections;
                        if (connections != null)
                        {
                            foreach (var connection in connections)
                            {
                                connection?.Disconnect();
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Clears the manual-close flag from RoomOpenPatches so that the next room
                    // starts without it.
                    RoomOpenPatches.IsManuallyClosed = false;
                    return true;
                }

                var networkService = ServiceLocator.GetService<INetworkService>();
                // Any remaining connection, other than one still listed while it disconnects,
                // keeps the host running. The original runs only when the count is 0 or the
                // service is missing.
                int leaving = BoltNetwork.Connections.Contains(_leavingConnection) ? 1 : 0;
                if (networkService != null && networkService.GetConnectionsCount() > leaving)
                {
                    Debug.Log($"[Caldalin] HandlePlayerQuitPrefix: 主机处理玩家退出，但还有 {networkService.GetConnectionsCount()} 个客户端连接，不关闭网络");
                    __runOriginal = false;
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// Always returns false, so the original LoadMainMenu never runs. With a coroutine runner
        /// from GameModeSwitchPatches, the shutdown wait runs first. Without one, the main menu
        /// loads at once with no shutdown.
        /// </summary>
        private static bool LoadMainMenuPrefix(NetworkQuitController __instance)
        {
            var runner = GameModeSwitchPatches.GetCoroutineRunner();
            if (runner != null)
            {
                runner.StartCoroutine(LoadMainMenuTimed());
            }
            else
            {
                TABSSceneManager.LoadMainMenu();
            }
            return false;
        }

        /// <summary>
        /// 主机退出 Esc：QuitMultiplayerAndWaitForItToEnd 会等关服回调后才 Destroy 场景
        /// 客户端常因回调被拦截/丢失而卡死，改为直接关连接后强制回主菜单
        /// </summary>
        private static bool QuitMultiplayerAndWaitPrefix(EscapeMenuComponent __instance)
        {
            try
            {
                // Asks the quit controller to quit with leaveGame false, if that service is
                // registered.
                var quitController = ServiceLocator.GetService<INetworkQuitController>();
                quitController?.QuitMultiplayerGame(leaveGame: false);

                var networkService = ServiceLocator.GetService<INetworkService>();
                // Shutdown is started but not awaited. Unlike LoadMainMenuTimed, nothing polls
                // IsRunning here.
                if (networkService != null && networkService.IsRunning)
                    networkService.ShutdownAsync(null);

                // Closes the wait popup and any open popup, and clears the waiting-for-shutdown
                // state, so nothing is left on screen over the menu.
                var modalPanel = ServiceLocator.GetService<ModalPanel>();
                modalPanel?.CloseWaitPopup(logoutDisconnect: false);
                modalPanel?.ForcePopUpClose();
                modalPanel?.SetForWaitingToShutdownPopup(waiting: false);
            }
            catch { }

            // Runs outside the try, so the panel id is cleared even if an earlier step threw. An
            // exception inside the try skips only the steps after it. Returning false stops the
            // original wait-for-shutdown routine.
            AccessTools.Field(typeof(EscapeMenuComponent), "m_waitForMultiplayerToEndOpenPanelId")?.SetValue(__instance, null);
            return false;
        }

        /// <summary>
        /// A void prefix, so the original always runs after it. Only on a running client does it
        /// lift the screen input block and close the wait popup before the escape menu opens.
        /// </summary>
        private static void GoToEscapeMenuUnblockPrefix()
        {
            if (!BoltNetwork.IsClient || !BoltNetwork.IsRunning) return;
            try
            {
                UIScreenInputBlocker.DoBlockInput(false);
                ServiceLocator.GetService<ModalPanel>()?.CloseWaitPopup(logoutDisconnect: false);
            }
            catch { }
        }

        /// <summary>
        /// Starts the shutdown, then checks IsRunning every 0.2 real-time seconds.
        /// WaitForSecondsRealtime is not affected by Time.timeScale. The loop stops once the
        /// service has stopped or the added waits reach about 3 seconds.
        /// </summary>
        private static IEnumerator LoadMainMenuTimed()
        {
            var networkService = ServiceLocator.GetService<INetworkService>();
            if (networkService != null && networkService.IsRunning)
            {
                try { networkService.ShutdownAsync(null); } catch { }
                float elapsed = 0f;
                while (networkService.IsRunning && elapsed < 3f)
                {
                    yield return new WaitForSecondsRealtime(0.2f);
                    // elapsed adds up the requested waits and does not measure real time, so it
                    // grows by 0.2 per loop until it is about 3, roughly 15 checks.
                    elapsed += 0.2f;
                }
            }

            try
            {
                var modalPanel = ServiceLocator.GetService<ModalPanel>();
                modalPanel?.CloseWaitPopup(logoutDisconnect: false);
                modalPanel?.ForcePopUpClose();
            }
            catch { }

            // Runs whether or not the shutdown finished inside the time limit.
            TABSSceneManager.LoadMainMenu();
        }
    }

    /// <summary>
    /// NetworkService 补丁
    /// 确保16人模式下NetworkService正确处理正确的队伍，防止因为主队索引判断错误导致的占领问题
    /// </summary>
    internal static class NetworkServicePatches
    {
        /// <summary>
        /// Only the PlayerTeam getter is patched. RemotePlayerTeam is looked up and logged, but no
        /// patch is applied to it.
        /// </summary>
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.NetworkService");

            // 修补NetworkService.PlayerTeam - 强制根据16人映射判断
            // 这是最关键的补丁，确保NetworkService认为正确的队伍是本地队伍
            var originalPlayerTeam = AccessTools.Property(
                typeof(NetworkService),
                nameof(NetworkService.PlayerTeam)
            );

            if (originalPlayerTeam != null)
            {
                var getter = originalPlayerTeam.GetGetMethod();
                if (getter != null)
                {
                    // A getter prefix that sets __result and returns false replaces the property's
                    // value on every read.
                    var prefix = new HarmonyMethod(typeof(NetworkServicePatches), nameof(PlayerTeamGetterPrefix));
                    harmony.Patch(original: getter, prefix: prefix);
                    Debug.Log("[Caldalin] 已Patch NetworkService.PlayerTeam getter");
                }
            }

            // 修补NetworkService.RemotePlayerTeam - 返回对方队伍
            var originalRemoteTeam = AccessTools.Property(
                typeof(NetworkService),
                nameof(NetworkService.RemotePlayerTeam)
            );

            if (originalRemoteTeam != null)
            {
                var getter = originalRemoteTeam.GetGetMethod();
                if (getter != null)
                {
                    // RemotePlayerTeam可能不应该强制修改，因为它表示的是对方队伍
                    // 但我们需要确保它在网络层一致
                    Debug.Log("[Caldalin] NetworkService.RemotePlayerTeam 已找到（16人模式下此属性意义有限）");
                }
            }

            Debug.Log("[Caldalin] NetworkService 补丁应用完成");
        }

        /// <summary>
        /// 修补NetworkService.PlayerTeam，强制返回正确的队伍
        /// 防止GetPlayerTeam的索引判断导致玩家的单位被分配到对方基地
        /// </summary>
        private static bool PlayerTeamGetterPrefix(NetworkService __instance, ref Team __result)
        {
            try
            {
                // Every read of PlayerTeam goes through PlayerTeamMapping. If that call throws,
                // the error is logged and returning true lets the original getter answer.
                var correctTeam = PlayerTeamMapping.GetLocalPlayerTeam();
                __result = correctTeam;
                return false; // 阻止原始方法执行
            }
            catch (Exception e)
            {
                Debug.LogError($"[Caldalin] PlayerTeamGetterPrefix 错误: {e.Message}");
                return true;
            }
        }
    }

    /// <summary>
    /// 游戏阶段（战斗/升级/战斗结束）同步
    /// 问题：每台客户端分别调用 SendGamePhaseEvent 发给服务器，服务器以最后一包为准 → 只有最后退出战斗的那台会进升级。
    /// 修复：每客户端记录最近一次上报的阶段；服务器按「所有尚未战斗结束的客户端」一致后广播；
    ///       不再单纯「首包非战斗则拉其他客户端」，避免与服务器状态锁步乱序。
    /// 仍保留 MaxUnits 首包下发，避免进升级后单位上限按房主配置。
    /// </summary>
    internal static class PhaseSync
    {
        /// <summary>
        /// Server-side map from BoltConnection.ConnectionId to the last phase that connection
        /// reported. OnGamePhaseEventPrefix writes it, a disconnect removes the entry, and the
        /// courier's Start clears it. A missing key reads as None.
        /// </summary>
        private static readonly Dictionary<uint, NetworkGamePhase> clientPhases = new Dictionary<uint, NetworkGamePhase>();

        /// <summary>
        /// Resolved once, when the type is first used. If it is null, ApplyAggregate cannot set the
        /// phase and does nothing.
        /// </summary>
        private static readonly MethodInfo? SetRemotePhaseMethod =
            AccessTools.Method(typeof(NetworkPhaseCourier), "SetRemotePhase");

        /// <summary>
        /// Reads the battle controller's settings profile manager, which SendMaxUnitsTo uses to
        /// find the host's unit limit.
        /// </summary>
        private static readonly FieldInfo? SettingsProfileManagerField =
            AccessTools.Field(typeof(NetworkBattleController), "m_settingsProfileManager");

        internal static NetworkGamePhase GetClientPhase(uint connectionId)
        {
            return clientPhases.TryGetValue(connectionId, out var phase) ? phase : NetworkGamePhase.None;
        }

        /// <summary>只读快照，供连接管理面板等展示阶段名（None 表示尚未上报）</summary>
        internal static IEnumerable<KeyValuePair<uint, NetworkGamePhase>> ClientPhases => clientPhases;

        /// <summary>
        /// Three prefixes take over sending, receiving and disconnect handling on the courier. A
        /// postfix on Start clears the recorded phases for each new courier.
        /// </summary>
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.PhaseSync");

            harmony.Patch(
                original: AccessTools.Method(typeof(NetworkPhaseCourier),
                    nameof(NetworkPhaseCourier.SendGamePhaseEvent)),
                prefix: new HarmonyMethod(typeof(PhaseSync), nameof(SendGamePhaseEventPrefix))
            );
            harmony.Patch(
                original: AccessTools.Method(typeof(NetworkPhaseCourier),
                    nameof(NetworkPhaseCourier.OnEvent), new[] { typeof(GamePhaseEvent) }),
                prefix: new HarmonyMethod(typeof(PhaseSync), nameof(OnGamePhaseEventPrefix))
            );
            harmony.Patch(
                original: AccessTools.Method(typeof(NetworkPhaseCourier),
                    nameof(NetworkPhaseCourier.Disconnected), new[] { typeof(BoltConnection) }),
                prefix: new HarmonyMethod(typeof(PhaseSync), nameof(DisconnectedPrefix))
            );
            harmony.Patch(
                original: AccessTools.Method(typeof(NetworkPhaseCourier), "Start"),
                postfix: new HarmonyMethod(typeof(PhaseSync), nameof(CourierStartPostfix))
            );

            Debug.Log("[Caldalin] PhaseSync 补丁应用完成");
        }

        private static void CourierStartPostfix()
        {
            clientPhases.Clear();
        }

        /// <summary>
        /// On a running client, the phase goes to the server only, reliable and in order, and the
        /// original send is skipped. On the server, or when the network is not running, the
        /// original runs. If Create returns null, nothing is sent but the original is still
        /// skipped.
        /// </summary>
        private static bool SendGamePhaseEventPrefix(NetworkGamePhase phase)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient) return true;
            var evt = GamePhaseEvent.Create(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered);
            if (evt != null)
            {
                evt.Phase = (int)phase;
                evt.Send();
            }
            return false;
        }

        /// <summary>
        /// Runs only on a running server. Every accepted event returns false, so the original never
        /// sets the phase from a single packet. An event with no RaisedBy connection is dropped.
        /// </summary>
        private static bool OnGamePhaseEventPrefix(NetworkPhaseCourier __instance, GamePhaseEvent phaseEvent)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer ||
                __instance == null || phaseEvent == null) return true;

            var connection = phaseEvent.RaisedBy;
            if (connection == null) return false;

            var reported = (NetworkGamePhase)phaseEvent.Phase;
            var prev = GetClientPhase(connection.ConnectionId);
            clientPhases[connection.ConnectionId] = reported;

            // prev is None both for a new connection and for one whose last report was None, so
            // both get a resend. That connection alone receives the server's current phase and
            // max-units setting.
            if (prev == NetworkGamePhase.None)
            {
                SendPhaseTo(connection, __instance.Phase);
                SendMaxUnitsTo(connection);
            }

            // Recomputes the server phase from all recorded clients after each report.
            ApplyAggregate(__instance);
            return false;
        }

        /// <summary>
        /// On the server, the leaving connection's phase is removed first. If no other connection
        /// is listed, the original runs. Otherwise the phase is recomputed from the clients that
        /// remain and the original is skipped.
        /// </summary>
        private static bool DisconnectedPrefix(NetworkPhaseCourier __instance, BoltConnection connection)
        {
            if (!BoltNetwork.IsServer || connection == null) return true;
            clientPhases.Remove(connection.ConnectionId);
            // 还有客户端时原逻辑会跳过 SetRemotePhase，导致主机/剩余客户端卡在旧阶段
            if (!(BoltNetwork.Connections?.Any(c => c != null && c != connection) ?? false)) return true;
            ApplyAggregate(__instance);
            return false;
        }

        /// <summary>
        /// 以「仍在战斗的客户端」为准：若有人还没进升级，服务器端就应处于 InCombat（原逻辑 Max 会让升级先赢）
        /// </summary>
        private static void ApplyAggregate(NetworkPhaseCourier courier)
        {
            // SetRemotePhase is called only when the merged phase differs from the current one, so
            // repeated equal reports change nothing.
            var agg = ComputeAggregate(courier.RemotePhase);
            if (agg != courier.RemotePhase)
                SetRemotePhaseMethod?.Invoke(courier, new object[] { agg });
        }

        /// <summary>
        /// Reduces per-client phases to one server phase. Only clients that have reported and are
        /// not in Results count. If none count, the current phase is kept only while nothing has
        /// been reported at all, otherwise the result is Results if any client reports it, else
        /// None. If all counting clients agree, that
        /// phase wins. For example, with {X, X} the result is X. With {X, Y} and current X, X is
        /// kept because a client still reports it. With {X, Y} and current Z, the smaller enum
        /// value of X and Y is taken.
        /// </summary>
        private static NetworkGamePhase ComputeAggregate(NetworkGamePhase current)
        {
            var active = clientPhases.Values
                .Where(p => p != NetworkGamePhase.None && p != NetworkGamePhase.Results)
                .ToList();
            // Examples: {A: Results, B: None} gives Results, and {A: None} gives None. An empty
            // map keeps the current phase.
            if (active.Count == 0)
            {
                // 仅有旧逻辑 OnlyServer 上报时（无 GamePhaseEvent）保持现状
                if (clientPhases.Count == 0) return current;
                return clientPhases.Values.Contains(NetworkGamePhase.Results) ? NetworkGamePhase.Results : NetworkGamePhase.None;
            }

            var first = active[0];
            if (active.All(p => p == first)) return first;
            // active.Min() compares the enum's underlying integer values, so the lowest-numbered
            // phase that any counting client is in wins.
            if (current == NetworkGamePhase.None || !active.Contains(current))
                return active.Min();
            return current;
        }

        /// <summary>
        /// Targets a single connection with reliable ordered delivery. A failure is logged as a
        /// warning and nothing else happens.
        /// </summary>
        private static void SendPhaseTo(BoltConnection connection, NetworkGamePhase phase)
        {
            try
            {
                var evt = GamePhaseEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                if (evt != null)
                {
                    evt.Phase = (int)phase;
                    evt.Send();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] PhaseSync.SendPhaseTo: {e.Message}");
            }
        }

        /// <summary>
        /// The profile manager comes from the battle controller's private field, or from the
        /// service locator if that yields null. If the manager, its current profile or
        /// MultiplayerMaxUnits is missing, the event carries MaxUnits 0 and HasMaxUnits false.
        /// </summary>
        private static void SendMaxUnitsTo(BoltConnection connection)
        {
            try
            {
                var battle = ServiceLocator.GetService<NetworkBattleController>();
                var profileMgr = battle != null
                    ? SettingsProfileManagerField?.GetValue(battle) as SettingsProfileManager
                    : null;
                profileMgr ??= ServiceLocator.GetService<SettingsProfileManager>();
                bool has = profileMgr != null &&
                           profileMgr.CurrentSettingsProfile != null &&
                           profileMgr.CurrentSettingsProfile.MultiplayerMaxUnits != null;

                var evt = MaxUnitsEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                if (evt != null)
                {
                    // MultiplayerMaxUnits is nullable, so .Value is read only after has has
                    // confirmed every link is non-null.
                    evt.MaxUnits = has ? profileMgr.CurrentSettingsProfile.MultiplayerMaxUnits.Value : 0;
                    evt.HasMaxUnits = has;
                    evt.Send();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] PhaseSync.SendMaxUnitsTo: {e.Message}");
            }
        }

    }
}
