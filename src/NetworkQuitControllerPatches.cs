/*
 * Harmony prefixes that change how the game's network quit controller and escape menu handle
 * disconnects and quitting. ApplyPatches looks up each target by name and patches only those it
 * finds. On the host, the Disconnected prefix records the departing connection in
 * _leavingConnection. The opponent-quit and player-quit prefixes then skip the original while
 * other clients remain, so the session stays up for them. Loading the main menu becomes a
 * coroutine that starts a network shutdown and waits about 3 seconds at most. Quitting from the
 * escape menu starts the shutdown without waiting, and both paths close the waiting popups.
 */
using System.Collections;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using TFBGames;
using UdpKit;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// NetworkQuitController补丁 - 防止房主关闭网络
    /// </summary>
    internal static class NetworkQuitControllerPatches
    {
        /// <summary>
        /// Single Harmony instance, with its own id, under which every prefix in this class is
        /// registered.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Connection passed to the most recent Disconnected call, whatever its state.
        /// OpponentHasQuitPrefix leaves it out of its count. Nothing here resets it, so it keeps
        /// pointing at the last connection that disconnected.
        /// </summary>
        private static BoltConnection _leavingConnection;
        
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.NetworkQuitController");
            
            // Patch NetworkQuitController.Disconnected - 这是关键！防止客户端断开然后调用 OpponentHasQuit
            var disconnectedMethod = AccessTools.Method(
                typeof(NetworkQuitController),
                "Disconnected",
                new[] { typeof(BoltConnection) }
            );
            // AccessTools.Method returns null when no matching method exists. In that case this
            // patch and its log line are skipped instead of passing null to Patch. The same check
            // guards each lookup below.
            if (disconnectedMethod != null)
            {
                _harmony.Patch(
                    disconnectedMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(DisconnectedPrefix))
                );
                Debug.Log("[Caldalin] 已Patch NetworkQuitController.Disconnected (防止客户端断开导致主机断开)");
            }
            
            // Patch NetworkQuitController.OpponentHasQuit
            var opponentHasQuitMethod = AccessTools.Method(
                typeof(NetworkQuitController), 
                "OpponentHasQuit"
            );
            if (opponentHasQuitMethod != null)
            {
                _harmony.Patch(
                    opponentHasQuitMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(OpponentHasQuitPrefix))
                );
                Debug.Log("[Caldalin] 已Patch NetworkQuitController.OpponentHasQuit (防止主机关闭网络)");
            }
            
            // Patch NetworkQuitController.HandlePlayerQuit (private method)
            var handlePlayerQuitMethod = AccessTools.Method(
                typeof(NetworkQuitController),
                "HandlePlayerQuit",
                new[] { typeof(bool) }
            );
            if (handlePlayerQuitMethod != null)
            {
                _harmony.Patch(
                    handlePlayerQuitMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(HandlePlayerQuitPrefix))
                );
                Debug.Log("[Caldalin] 已Patch NetworkQuitController.HandlePlayerQuit (防止主机关闭网络)");
            }

            // Patch NetworkQuitController.LoadMainMenu — 关服时加 3s 超时，
            // 避免 ShutdownAsync 永等导致卡死；同时兜底关闭等待弹窗
            var loadMainMenuMethod = AccessTools.Method(
                typeof(NetworkQuitController),
                "LoadMainMenu"
            );
            if (loadMainMenuMethod != null)
            {
                _harmony.Patch(
                    loadMainMenuMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(LoadMainMenuPrefix))
                );
                Debug.Log("[Caldalin] 已Patch NetworkQuitController.LoadMainMenu (关服等待超时)");
            }

            // Patch EscapeMenuComponent.QuitMultiplayerAndWaitForItToEnd — 点"退出"回主菜单时
            // 直接关服并关闭等待弹窗，不再等待关服回调
            var quitMultiplayerMethod = AccessTools.Method(
                typeof(EscapeMenuComponent),
                "QuitMultiplayerAndWaitForItToEnd"
            );
            if (quitMultiplayerMethod != null)
            {
                _harmony.Patch(
                    quitMultiplayerMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(QuitMultiplayerAndWaitPrefix))
                );
                Debug.Log("[Caldalin] 已Patch EscapeMenuComponent.QuitMultiplayerAndWaitForItToEnd (回主菜单超时)");
            }

            // 客户端打开逃生菜单时放行输入并关闭等待弹窗，防止输入被遮罩整个屏蔽
            var goToEscapeMenuMethod = AccessTools.Method(
                typeof(Landfall.TABS.EscapeMenuHandler),
                "GoToEscapeMenu"
            );
            if (goToEscapeMenuMethod != null)
            {
                _harmony.Patch(
                    goToEscapeMenuMethod,
                    prefix: new HarmonyMethod(typeof(NetworkQuitControllerPatches), nameof(GoToEscapeMenuUnblockPrefix))
                );
            }

            // Logged whether or not each individual target was found and patched.
            Debug.Log("[Caldalin] NetworkQuitControllerPatches 补丁应用完成");
        }

        /// <summary>
        /// NetworkQuitController.Disconnected Prefix - 核心！防止主机未知超时断开
        /// 当客户端断开时，Bolt 会调用 Disconnected；
        /// 主机上忽略未知类型连接的超时断开，其余情况放行原方法
        /// </summary>
        private static bool DisconnectedPrefix(NetworkQuitController __instance, BoltConnection connection, ref bool __runOriginal)
        {
            // Stored before any check, so it is updated even when connection is null or the
            // original is allowed to run.
            _leavingConnection = connection;
            // 主机上处理断开逻辑
            if (connection != null && connection.DisconnectReason == UdpConnectionDisconnectReason.Timeout 
                && connection.ConnectionType == UdpConnectionType.Unknown && BoltNetwork.IsServer)
            {
                // 直接的未知超时断开
                Debug.Log("[Caldalin] DisconnectedPrefix: 忽略主机未知超时断开");
                // The original is skipped only on the server, and only for a connection that timed
                // out with an Unknown connection type. A timeout on a Direct or Relayed
                // connection, or any other disconnect reason, goes on to the checks below.
                __runOriginal = false;
                return false;
            }
            
            // 检查：如果主机，而还有其他连接，说明是客户端断开
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                var connections = BoltNetwork.Connections;
                if (connections != null)
                {
                    // Counts listed connections other than the one disconnecting. With A and B
                    // listed and B leaving, the count is 1. Both outcomes of this block return
                    // true, so the count only decides whether the log line is written.
                    int remainingConnections = 0;
                    foreach (var conn in connections)
                    {
                        if (conn != null && conn != connection) remainingConnections++;
                    }
                    if (remainingConnections > 0)
                    {
                        Debug.Log($"[Caldalin] DisconnectedPrefix: 客户端断开连接，但还有 {remainingConnections} 个客户端连接，主机不触发 OpponentHasQuit");
                        __runOriginal = true;
                        return true; // 放行
                    }
                }
            }
            
            return true; // 放行正常断开处理
        }
        
        /// <summary>
        /// NetworkQuitController.OpponentHasQuit Prefix - 防止主机关闭网络
        /// </summary>
        private static bool OpponentHasQuitPrefix(NetworkQuitController __instance, ref bool __runOriginal)
        {
            // 如果作为服务器运行且有客户端，忽略 opponenthasquit（可能是客户端断开）
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                var connections = BoltNetwork.Connections;
                if (connections != null)
                {
                    // Like DisconnectedPrefix, the connection last seen disconnecting is excluded,
                    // so a connection still listed while it disconnects is not counted.
                    int connCount = 0;
                    foreach (var conn in connections)
                    {
                        if (conn != null && conn != _leavingConnection) connCount++;
                    }
                    
                    // 如果还有客户端连接，说明是某个客户端断开，不是对方退出
                    if (connCount > 0)
                    {
                        Debug.Log($"[Caldalin] OpponentHasQuitPrefix: 主机检测到客户端断开，但还有 {connCount} 个客户端连接，不关闭网络");
                        // Units are destroyed only on this path. If the units manager service is
                        // absent, the call is skipped through the null-conditional.
                        ServiceLocator.GetService<INetworkUnitsManager>()?.DestroyAllUnits();
                        __runOriginal = false;
                        return false;
                    }
                }
            }
            return true; // 放行
        }
        
        /// <summary>
        /// NetworkQuitController.HandlePlayerQuit Prefix - 核心！防止主机处理玩家退出时关闭网络
        /// </summary>
        private static bool HandlePlayerQuitPrefix(NetworkQuitController __instance, bool loadMainMenu, ref bool __runOriginal)
        {
            // 如果作为服务器运行且有客户端
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                // 如果是主机自己退出（DidQuit = true），正常关闭
                if (__instance.DidQuit)
                {
                    // 退出前显式逐个断开客户端连接，避免客户端等到传输超时
                    try
                    {
                        // When the host itself quits, every listed connection is disconnected
                        // before the original runs. Any exception is swallowed, so the original
                        // still runs.
                        var connections = BoltNetwork.Connections;
                        if (connections != null)
                            foreach (var conn in connections)
                                conn?.Disconnect();
                    }
                    catch { /* 尽力而为 */ }
                    // 本地关服结束 — 清掉手动关房标记（见 RoomOpenPatches.IsManuallyClosed）
                    RoomOpenPatches.IsManuallyClosed = false;
                    // Returning true lets the original HandlePlayerQuit carry out the host's own
                    // shutdown.
                    return true;
                }
                
                // 如果是对方退出（获取其他客户端连接的情况）
                var networkService = ServiceLocator.GetService<INetworkService>();
                // This check uses the network service's connection count rather than
                // BoltNetwork.Connections, and it excludes no leaving connection. A client that is
                // still counted while quitting therefore also keeps the host up.
                if (networkService != null && networkService.GetConnectionsCount() > 0)
                {
                    Debug.Log($"[Caldalin] HandlePlayerQuitPrefix: 主机处理玩家退出，但还有 {networkService.GetConnectionsCount()} 个客户端连接，不关闭网络");
                        __runOriginal = false;
                    return false;
                }
            }
            return true; // 放行
        }
        
        /// <summary>
        /// NetworkQuitController.LoadMainMenu Prefix — 防止关服卡死
        /// 关服最多等待 3s，之后强制加载主菜单。
        /// 注意：协程函数不能有 ref 参数，
        /// 所以这里自己启动协程并返回 false 跳过原方法
        /// </summary>
        private static bool LoadMainMenuPrefix(NetworkQuitController __instance)
        {
            // The coroutine needs a MonoBehaviour to run on. Without a runner, the menu is loaded
            // at once with no shutdown wait.
            var runner = GameModeSwitchPatches.GetCoroutineRunner();
            if (runner != null)
            {
                // 借用 GameModeSwitchPatches.CoroutineRunner（MonoBehaviour）启动协程
                runner.StartCoroutine(LoadMainMenuTimed());
            }
            else
            {
                // 拿不到 runner：直接加载主菜单（不带超时）
                TABSSceneManager.LoadMainMenu();
            }
            return false; // 跳过原 LoadMainMenu，由上面的协程接手加载主菜单
        }
        
        /// <summary>
        /// Starts the shutdown only if the service exists and is running. It then polls IsRunning
        /// every 0.2 seconds of real time, so a zero time scale does not stall it. After about 3
        /// seconds of accumulated waits it stops waiting whether or not the shutdown has finished.
        /// In every case it closes the popups and loads the main menu.
        /// </summary>
        private static IEnumerator LoadMainMenuTimed()
        {
            var networkService = ServiceLocator.GetService<INetworkService>();
            if (networkService != null && networkService.IsRunning)
            {
                // If ShutdownAsync throws, the loop still runs until IsRunning turns false or the
                // timeout is reached.
                try { networkService.ShutdownAsync(); } catch { /* ShutdownAsync 偶尔抛 */ }
                float timeout = 0f;
                while (networkService.IsRunning && timeout < 3f)
                {
                    yield return new WaitForSecondsRealtime(0.2f);
                    timeout += 0.2f;
                }
            }
            // 清掉可能没被清的等待弹窗
            try { var mp = ServiceLocator.GetService<ModalPanel>(); mp?.CloseWaitPopup(); mp?.ForcePopUpClose(); } catch { }
            // 加载主菜单
            TABSSceneManager.LoadMainMenu();
            // Ends the coroutine after the single scene load.
            yield break;
        }
        
        /// <summary>
        /// EscapeMenuComponent.QuitMultiplayerAndWaitForItToEnd Prefix — 防止回主菜单超时卡死
        /// 直接退出联机并关服、关闭等待弹窗，跳过原方法的等待
        /// </summary>
        private static bool QuitMultiplayerAndWaitPrefix(EscapeMenuComponent __instance)
        {
            // Asks the quit controller to leave the game, starts the service shutdown without
            // waiting for it, and closes the wait popups. A failure at any step skips the
            // remaining cleanup steps in the try. The panel id on the component is cleared after
            // the try, so it is reset even when cleanup throws.
            try
            {
                ServiceLocator.GetService<INetworkQuitController>()?.QuitMultiplayerGame();
                // 同步真正关服
                var net = ServiceLocator.GetService<INetworkService>();
                // ShutdownAsync is not awaited, so this method returns whether or not the shutdown
                // completes.
                if (net != null && net.IsRunning) net.ShutdownAsync();
                var modalPanel = ServiceLocator.GetService<ModalPanel>();
                modalPanel?.CloseWaitPopup();
                modalPanel?.ForcePopUpClose();
                modalPanel?.SetForWaitingToShutdownPopup(false);
            }
            catch { /* 静默：极端情况下清理失败不影响退出 */ }
            // 清掉等待弹窗 Id
            __instance.m_waitForMultiplayerToEndOpenPanelId = null;
            return false; // 跳过原方法
        }

        /// <summary>
        /// EscapeMenuHandler.GoToEscapeMenu Prefix — 客户端联机中放行输入并关闭等待弹窗
        /// </summary>
        private static void GoToEscapeMenuUnblockPrefix()
        {
            // Acts only on a running client; the host and offline play pass through untouched. The
            // prefix returns void, so the original GoToEscapeMenu always runs afterwards.
            if (!BoltNetwork.IsClient || !BoltNetwork.IsRunning) return;
            try
            {
                UIScreenInputBlocker.DoBlockInput(false);
                ServiceLocator.GetService<ModalPanel>()?.CloseWaitPopup();
            }
            catch { }
        }
    }
}
