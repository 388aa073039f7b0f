/*
 * Moves the game into OnlineMultiplayerGameMode when a Bolt session is hosted or joined, and then
 * gets a joining client onto the host's map. Harmony postfixes on NetworkService.SessionConnected,
 * NetworkService.SessionCreatedOrUpdated and GlobalEventListener.BoltShutdownBegin, plus
 * LeftSession/JoinedSession subscriptions, are the entry points. For a client, SessionConnected or
 * JoinedSession starts DelayedSwitchToMultiplayerMode, which switches mode and then calls
 * LoadMapForClient; MapStart packets go through HandleClientMapStart, which records a pending map
 * for ClientMapLoadRetry. All of these share static flags (switch-in-progress, pending map, force
 * reload), and coroutines run on a persistent CoroutineRunner. Reset clears the flags when a
 * session is left or Bolt shuts down.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UdpKit;
using UnityEngine;
using TFBGames;
using ExitGames.Client.Photon;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using DM;
using InControl;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Caldalin
{
    // ============================================================
    // 游戏模式切换补丁 - 完美解决"游戏加载中"问题
    // ============================================================
    internal static class GameModeSwitchPatches
    {
        /// <summary>
        /// Set once the mode is known to be OnlineMultiplayerGameMode. The join handlers compare
        /// the actual mode first, so a true value seen alongside any other mode is treated as stale
        /// and cleared before switching again.
        /// </summary>
        private static bool hasSwitchedToMultiplayerMode = false;
        /// <summary>
        /// Set just before DelayedSwitchToMultiplayerMode is started and cleared on every exit path
        /// of that coroutine. SessionConnected and JoinedSession can both fire for one join, and
        /// this flag keeps the second from starting another switch; ClientMapLoadRetry also waits
        /// while it is true.
        /// </summary>
        private static bool isSwitchingGameMode = false;
        /// <summary>
        /// Unscaled time of the last scheduled delayed room-property update. The -999 start makes
        /// the first check pass, e.g. at unscaledTime 3 the gap is 3 - (-999) = 1002 &gt;= 5.
        /// </summary>
        private static float lastDelayedRoomPropAt = -999f;
        /// <summary>
        /// Map name from the latest MapStart. ResolveMapAsset tries this name before type/index, so
        /// it takes priority whenever it is non-empty.
        /// </summary>
        private static string pendingClientMapName = "";
        /// <summary>同一帧内只处理一次 BoltShutdownBegin。</summary>
        private static int _shutdownHandledFrame = -1;
        /// <summary>
        /// True while a WaitForHostMapStart poll is running, so StartWaitForHostMap never starts a
        /// second one.
        /// </summary>
        private static bool waitingForHostMapStart = false;
        /// <summary>
        /// Cached runner for coroutines that must outlive scene loads; filled lazily on the main
        /// thread by GetCoroutineRunner.
        /// </summary>
        private static CoroutineRunner coroutineRunner;

        /// <summary>
        /// Calls StartedPlayingOnlineMultiplayer only when the state differs, so calling this
        /// repeatedly is harmless. Any exception is logged rather than thrown, so callers carry on
        /// with SetGameMode or LoadMap even if this step failed.
        /// </summary>
        internal static void EnsureOnlineGameModeState()
        {
            try
            {
                if (CampaignPlayerDataHolder.CurrentGameModeState
                    != GameModeState.OnlineMultiplayer)
                {
                    CampaignPlayerDataHolder.StartedPlayingOnlineMultiplayer();
                    Debug.Log("[Caldalin] 已设置 CurrentGameModeState = OnlineMultiplayer");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] 设置 OnlineMultiplayer 状态失败: {e.Message}");
            }
        }

        // 协程运行器
        internal class CoroutineRunner : MonoBehaviour
        {
            /// <summary>
            /// Singleton reference, set by Awake or by the Instance getter.
            /// </summary>
            private static CoroutineRunner instance;
            
            /// <summary>
            /// Creates a GameObject on first use and marks it DontDestroyOnLoad, so coroutines
            /// started on it survive the scene changes that map loads cause. Off the main thread it
            /// returns null instead of creating Unity objects, and every caller checks for that.
            /// The Unity null check also recreates the runner if its object was destroyed.
            /// </summary>
            public static CoroutineRunner Instance
            {
                get
                {
                    if (instance == null)
                    {
                        if (!MainThreadDispatch.IsMainThread)
                            return null;
                        GameObject go = new GameObject("[Caldalin] CoroutineRunner");
                        instance = go.AddComponent<CoroutineRunner>();
                        DontDestroyOnLoad(go);
                        Debug.Log("[Caldalin] 创建持久的协程运行器");
                    }
                    return instance;
                }
            }
            
            /// <summary>
            /// AddComponent runs Awake immediately, so a runner created through Instance registers
            /// itself here first. Any later duplicate component destroys its own GameObject, which
            /// keeps a single runner.
            /// </summary>
            private void Awake()
            {
                if (instance == null)
                {
                    instance = this;
                    DontDestroyOnLoad(gameObject);
                }
                else if (instance != this)
                {
                    Destroy(gameObject);
                }
            }
        }

        /// <summary>
        /// Returns the cached runner. If nothing is cached yet and the caller is off the main
        /// thread, it returns null, and callers either skip the work or run it synchronously.
        /// </summary>
        internal static CoroutineRunner GetCoroutineRunner()
        {
            if (coroutineRunner == null)
            {
                if (!MainThreadDispatch.IsMainThread)
                    return null;
                coroutineRunner = CoroutineRunner.Instance;
            }
            return coroutineRunner;
        }
        
        /// <summary>
        /// Installs three postfixes and schedules the session-event subscription. Only the
        /// BoltShutdownBegin patch is guarded against a missing method; the other two are patched
        /// as soon as they are looked up.
        /// </summary>
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.GameModeSwitch");
            
            // 补丁1: 监听客户端加入成功
            var sessionConnectedMethod = AccessTools.Method(typeof(NetworkService), "SessionConnected");
            harmony.Patch(
                original: sessionConnectedMethod,
                postfix: new HarmonyMethod(typeof(GameModeSwitchPatches), nameof(SessionConnectedPostfix))
            );
            
            // 补丁2: 监听服务器端会话创建和客户端加入完成
            var sessionCreatedMethod = AccessTools.Method(typeof(NetworkService), "SessionCreatedOrUpdated");
            harmony.Patch(
                original: sessionCreatedMethod,
                postfix: new HarmonyMethod(typeof(GameModeSwitchPatches), nameof(SessionCreatedOrUpdatedPostfix))
            );
            
            // 补丁3: 监听 BoltShutdownBegin（房主/客户端断开）
            var boltShutdownMethod = AccessTools.Method(typeof(GlobalEventListener), "BoltShutdownBegin");
            if (boltShutdownMethod != null)
            {
                harmony.Patch(
                    original: boltShutdownMethod,
                    postfix: new HarmonyMethod(typeof(GameModeSwitchPatches), nameof(BoltShutdownBeginPostfix))
                );
            }
            
            // 补丁4: 监听 LeftSession（通过事件订阅，需要延迟订阅因为 NetworkService 可能不存在）
            // 订阅会在游戏启动后的某个时机完成
            MainThreadDispatch.StartCoroutine(DelayedSubscribeToSessionEvents());
            
            Debug.Log("[Caldalin] GameModeSwitch 补丁应用完成");
        }
        
        // 延迟订阅会话事件
        private static IEnumerator DelayedSubscribeToSessionEvents()
        {
            // Scaled-time wait before resolving NetworkService. The subscription is attempted
            // once, so if the service is not registered by then only the warning is logged and
            // LeftSession/JoinedSession are never handled.
            yield return new WaitForSeconds(2f); // 等待游戏完全加载
            
            var networkService = ServiceLocator.GetService<INetworkService>() as NetworkService;
            if (networkService != null)
            {
                networkService.LeftSession += OnLeftSession;
                networkService.JoinedSession += OnJoinedSession;
            }
            else
            {
                Debug.LogWarning("[Caldalin] 未找到 NetworkService，无法订阅会话事件");
            }
        }
        
        // 当离开会话时重置状态
        private static void OnLeftSession()
        {
            // While a room is being created, leaving the old session only clears the session
            // player list. The switch flags, pending map and lobby state are kept, because a full
            // Reset would discard state the new room still needs.
            if (RoomPasswordSystem.IsCreatingRoom)
            {
                PossessionSync.ClearSessionPlayers();
                return;
            }
            Debug.Log("[Caldalin] LeftSession 事件触发，重置游戏模式切换标志");
            Reset();
        }
        
        // 当加入会话时触发（作为备用方案）
        private static void OnJoinedSession()
        {
            Debug.Log("[Caldalin] JoinedSession 事件触发");
            
            // Only clients continue. The host side is handled in SessionCreatedOrUpdatedPostfix.
            var session = BoltMatchmaking.CurrentSession;
            if (session == null || !BoltNetwork.IsClient) return;

            RoomPasswordSystem.VerifyCurrentConnectionPassword();
            
            // 立即检查当前游戏模式，如果已经是 OnlineMultiplayerGameMode，就不需要切换
            try
            {
                var gameModeService = ServiceLocator.GetService<GameModeService>();
                if (gameModeService != null)
                {
                    var currentGameMode = gameModeService.CurrentGameMode;
                    // An exact type compare, so a subclass of OnlineMultiplayerGameMode counts as
                    // not switched and would trigger a switch.
                    if (currentGameMode != null && currentGameMode.GetType() == typeof(OnlineMultiplayerGameMode))
                    {
                        Debug.Log("[Caldalin] 当前已经是 OnlineMultiplayerGameMode，不需要切换");
                        hasSwitchedToMultiplayerMode = true;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] 检查当前游戏模式失败: {e.Message}");
            }
            
            // Runs after the mode check, so an already-online client still has its flag set even
            // while another switch is in flight.
            if (isSwitchingGameMode)
            {
                Debug.Log("[Caldalin] 正在切换游戏模式，跳过 JoinedSession 处理");
                return;
            }
            
            // 如果标志为 true 但游戏模式不是 OnlineMultiplayerGameMode，重置标志
            if (hasSwitchedToMultiplayerMode)
            {
                Debug.LogWarning("[Caldalin] hasSwitchedToMultiplayerMode 为 true，但当前游戏模式不是 OnlineMultiplayerGameMode，重置标志并重新切换");
                hasSwitchedToMultiplayerMode = false;
            }
            
            Debug.Log("[Caldalin] 通过 JoinedSession 事件触发游戏模式切换");
            
            var coroutineRunner = GetCoroutineRunner();
            if (coroutineRunner != null)
            {
                // Set before the coroutine starts, so a SessionConnected postfix arriving during
                // the 0.5 s delay sees it and skips.
                isSwitchingGameMode = true;
                coroutineRunner.StartCoroutine(DelayedSwitchToMultiplayerMode(session, true));
            }
            else
            {
                Debug.LogError("[Caldalin] 无法创建协程运行器");
            }
        }

        // 客户端加入成功后触发
        private static void SessionConnectedPostfix(NetworkService __instance, UdpSession session, IProtocolToken token)
        {
            Debug.Log($"[Caldalin] SessionConnectedPostfix 被调用 - IsClient: {BoltNetwork.IsClient}, IsServer: {BoltNetwork.IsServer}, hasSwitched: {hasSwitchedToMultiplayerMode}, isSwitching: {isSwitchingGameMode}");

            // Runs on both host and client before the server early-return. It reads the room mode
            // state that the host writes in SessionCreatedOrUpdatedPostfix.
            GameRoomModeState.ReadFromSession();

            if (BoltNetwork.IsServer)
            {
                Debug.Log("[Caldalin] 服务器端，跳过 SessionConnectedPostfix");
                return;
            }

            // Password check happens before any mode switch or map load for this connection.
            RoomPasswordSystem.VerifyCurrentConnectionPassword();

            // 已经是 OnlineMultiplayerGameMode 时直接加载地图
            try
            {
                var gameModeService = ServiceLocator.GetService<GameModeService>();
                if (gameModeService != null)
                {
                    var currentGameMode = gameModeService.CurrentGameMode;
                    if (currentGameMode != null && currentGameMode.GetType() == typeof(OnlineMultiplayerGameMode))
                    {
                        Debug.Log("[Caldalin] 当前已经是 OnlineMultiplayerGameMode，直接加载地图");
                        hasSwitchedToMultiplayerMode = true;
                        // This path skips the switch coroutine entirely and does not set
                        // isSwitchingGameMode. The map load only runs if a runner exists and the
                        // session is non-null.
                        var runner = GetCoroutineRunner();
                        if (runner != null && session != null)
                        {
                            runner.StartCoroutine(DelayedLoadMapForClient(session));
                        }
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] 检查当前游戏模式失败: {e.Message}");
            }

            if (isSwitchingGameMode)
            {
                Debug.Log("[Caldalin] 正在切换游戏模式，跳过 SessionConnectedPostfix");
                return;
            }

            // Same stale-flag handling as OnJoinedSession: the actual mode is not online here, so
            // the flag is cleared.
            if (hasSwitchedToMultiplayerMode)
            {
                Debug.LogWarning("[Caldalin] hasSwitchedToMultiplayerMode 为 true，但当前游戏模式不是 OnlineMultiplayerGameMode，重置标志并重新切换");
                hasSwitchedToMultiplayerMode = false;
            }

            Debug.Log("[Caldalin] 客户端加入房间成功，准备切换游戏模式");

            var coroutineRunner = GetCoroutineRunner();
            if (coroutineRunner != null)
            {
                isSwitchingGameMode = true;
                coroutineRunner.StartCoroutine(DelayedSwitchToMultiplayerMode(session, true));
            }
            else
            {
                Debug.LogError("[Caldalin] 无法创建协程运行器");
            }
        }

        // 延迟为客户端加载地图
        private static IEnumerator DelayedLoadMapForClient(UdpSession session)
        {
            Debug.Log("[Caldalin] DelayedLoadMapForClient 开始");
            yield return new WaitForSeconds(0.5f);

            if (session != null)
            {
                Debug.Log("[Caldalin] DelayedLoadMapForClient: 调用 LoadMapForClient");
                LoadMapForClient(session);
            }
            else
            {
                Debug.LogWarning("[Caldalin] DelayedLoadMapForClient: session 为 null");
            }
        }

        // 延迟切换到联机游戏模式，客户端随后加载地图
        private static IEnumerator DelayedSwitchToMultiplayerMode(UdpSession session, bool isClient)
        {
            Debug.Log($"[Caldalin] DelayedSwitchToMultiplayerMode 开始 - isClient: {isClient}, session: {(session != null ? session.HostName : "null")}");
            Debug.Log("[Caldalin] DelayedSwitchToMultiplayerMode: 等待 0.5 秒...");
            yield return new WaitForSeconds(0.5f);
            Debug.Log("[Caldalin] DelayedSwitchToMultiplayerMode: 等待完成");

            // The host branch only clears the in-progress flag and exits.
            if (!isClient)
            {
                isSwitchingGameMode = false;
                yield break;
            }

            // Only logged; the decision to switch is made below from the actual current mode.
            if (hasSwitchedToMultiplayerMode)
            {
                Debug.Log("[Caldalin] DelayedSwitchToMultiplayerMode: 已经切换过游戏模式");
            }

            GameModeService gameModeService = null;
            // C# cannot yield inside a try that has a catch, so each risky step records failure in
            // this flag and the yield break happens outside the try. Every failure exit clears
            // isSwitchingGameMode first; without that, later joins would be skipped forever.
            bool failed = false;
            try
            {
                gameModeService = ServiceLocator.GetService<GameModeService>();
            }
            catch (Exception e)
            {
                Debug.LogError($"[Caldalin] 获取 GameModeService 失败: {e.Message}");
                failed = true;
            }
            if (failed)
            {
                isSwitchingGameMode = false;
                yield break;
            }

            if (gameModeService == null)
            {
                Debug.LogWarning("[Caldalin] GameModeService 为 null，无法切换游戏模式");
                isSwitchingGameMode = false;
                yield break;
            }

            BaseGameMode currentGameMode = null;
            try
            {
                currentGameMode = gameModeService.CurrentGameMode;
            }
            catch (Exception e)
            {
                Debug.LogError($"[Caldalin] 获取当前游戏模式失败: {e.Message}");
                failed = true;
            }
            if (failed)
            {
                isSwitchingGameMode = false;
                yield break;
            }

            Debug.Log($"[Caldalin] 当前游戏模式: {(currentGameMode != null ? currentGameMode.GetType().Name : "null")}");

            // A null mode also triggers the switch. Online state is set before SetGameMode,
            // matching the order used in the host postfix and LoadMapByTypeAndIndex.
            if (currentGameMode == null || currentGameMode.GetType() != typeof(OnlineMultiplayerGameMode))
            {
                try
                {
                    Debug.Log("[Caldalin] 客户端加入房间成功，切换到 OnlineMultiplayerGameMode");
                    EnsureOnlineGameModeState();
                    gameModeService.SetGameMode<OnlineMultiplayerGameMode>();
                    hasSwitchedToMultiplayerMode = true;
                    BugDlcPatches.LockClientBugs();
                    Debug.Log("[Caldalin] 游戏模式切换完成");
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Caldalin] 切换游戏模式失败: {e.Message}\n{e.StackTrace}");
                    failed = true;
                }
                if (failed)
                {
                    isSwitchingGameMode = false;
                    yield break;
                }
            }
            else
            {
                hasSwitchedToMultiplayerMode = true;
            }

            // Reached on both the switched and already-online branches, so client bug settings are
            // locked in either case.
            if (isClient)
            {
                BugDlcPatches.LockClientBugs();
            }

            Debug.Log("[Caldalin] DelayedSwitchToMultiplayerMode: 等待游戏模式完全初始化 (0.3秒)...");
            // Scaled-time wait, so a paused timescale stalls it. It lets the new mode finish
            // initialising before any map load.
            yield return new WaitForSeconds(0.3f);
            Debug.Log("[Caldalin] DelayedSwitchToMultiplayerMode: 游戏模式初始化等待完成");

            if (session != null)
            {
                Debug.Log($"[Caldalin] DelayedSwitchToMultiplayerMode: session 不为 null，准备加载地图 (isClient={isClient})");
                if (isClient)
                {
                    Debug.Log("[Caldalin] 客户端：准备加载地图，等待游戏模式完全切换");
                    yield return new WaitForSeconds(0.5f);
                    Debug.Log("[Caldalin] 客户端：等待完成，开始加载地图");

                    // Diagnostic only: logs the mode right before loading and does not change
                    // flow.
                    try
                    {
                        var service = ServiceLocator.GetService<GameModeService>();
                        if (service != null)
                        {
                            var mode = service.CurrentGameMode;
                            Debug.Log($"[Caldalin] 客户端当前游戏模式: {(mode != null ? mode.GetType().Name : "null")}");
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[Caldalin] 检查游戏模式失败: {e.Message}");
                    }

                    Debug.Log("[Caldalin] 客户端：调用 LoadMapForClient 加载地图");
                    try
                    {
                        // LoadMapForClient has its own catch, so this catch only sees what escapes
                        // it. The flag below is cleared either way.
                        LoadMapForClient(session);
                        Debug.Log("[Caldalin] 客户端：LoadMapForClient 调用完成");
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[Caldalin] LoadMapForClient 失败: {e.Message}\n{e.StackTrace}");
                    }
                }
                else
                {
                    Debug.Log("[Caldalin] 主机：开局地图由 StartGameWithMap 负责，这里不重复加载");
                }
            }
            else
            {
                Debug.LogWarning("[Caldalin] DelayedSwitchToMultiplayerMode: session 为 null，无法加载地图");
            }

            Debug.Log("[Caldalin] DelayedSwitchToMultiplayerMode: 协程即将结束");
            // Normal completion path. The flag must be cleared here, or every later
            // SessionConnected/JoinedSession would be skipped.
            isSwitchingGameMode = false;
            Debug.Log("[Caldalin] DelayedSwitchToMultiplayerMode: 协程结束");
        }

        /// <summary>
        /// If the postfix fires more than once in the same frame, frameCount lets only the first
        /// call act, so Reset and its side effects (lobby reset, bug-setting restore) run once per
        /// shutdown frame.
        /// </summary>
        private static void BoltShutdownBeginPostfix()
        {
            int frame = Time.frameCount;
            if (_shutdownHandledFrame == frame)
                return;
            _shutdownHandledFrame = frame;

            // Same room-creation exception as OnLeftSession: the shutdown of the previous network
            // is part of creating the room, so only the session player list is cleared.
            if (RoomPasswordSystem.IsCreatingRoom)
            {
                PossessionSync.ClearSessionPlayers();
                return;
            }

            Debug.Log("[Caldalin] BoltShutdownBeginPostfix: 重置游戏模式切换标志");
            Reset();
        }

        // 当创建或更新会话时触发（服务器端）
        private static void SessionCreatedOrUpdatedPostfix(NetworkService __instance, UdpSession session)
        {
            Debug.Log($"[Caldalin] SessionCreatedOrUpdatedPostfix 被调用 - IsServer: {BoltNetwork.IsServer}, IsClient: {BoltNetwork.IsClient}, hasSwitched: {hasSwitchedToMultiplayerMode}");

            // 主机：写入 token 供客户端显示；有暗号时延迟更新房间属性。
            if (BoltNetwork.IsServer && session != null)
            {
                // Rewritten on each update so clients reading the session in
                // SessionConnectedPostfix see the current state.
                GameRoomModeState.WriteToSession();
                // Throttled to one delayed update per 5 s of unscaled time. Updates at t=10 and
                // t=12 schedule once; a third at t=15.2 schedules again. The coroutine runs on the
                // patched NetworkService instance.
                if (!string.IsNullOrEmpty(RoomPasswordSystem.GetCurrentRoomPassword())
                    && Time.unscaledTime - lastDelayedRoomPropAt >= 5f)
                {
                    lastDelayedRoomPropAt = Time.unscaledTime;
                    Debug.Log("[Caldalin] SessionCreatedOrUpdatedPostfix: 检测到暗号，延迟更新房间属性");
                    __instance.StartCoroutine(RoomPasswordSystem.DelayedUpdateRoomPropertiesAfterCreated(session));
                }
            }
            
            // 检查是否是服务器端创建会话
            if (!BoltNetwork.IsServer)
            {
                Debug.Log("[Caldalin] 非服务器端，跳过 SessionCreatedOrUpdatedPostfix");
                return;
            }

            // 仅主机：在收到会话更新后切换到联机模式
            // 但不在这里主动加载地图（避免和客机自己加载冲突 / 分裂场景状态）
            try
            {
                var gameModeService = ServiceLocator.GetService<GameModeService>();
                if (gameModeService != null)
                {
                    var currentGameMode = gameModeService.CurrentGameMode;
                    // Already online: only the state and flag are made consistent, and no
                    // SetGameMode call is made that could restart the mode.
                    if (currentGameMode != null && currentGameMode.GetType() == typeof(OnlineMultiplayerGameMode))
                    {
                        EnsureOnlineGameModeState();
                        hasSwitchedToMultiplayerMode = true;
                        return;
                    }

                    EnsureOnlineGameModeState();
                    gameModeService.SetGameMode<OnlineMultiplayerGameMode>();
                    hasSwitchedToMultiplayerMode = true;
                    Debug.Log("[Caldalin] 主机已切换到 OnlineMultiplayerGameMode（不在此处加载地图）");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] SessionCreatedOrUpdatedPostfix 切换游戏模式失败: {e.Message}");
            }
        }

        // 暂存客户端待切换的地图信息（等游戏模式切换完成后再 LoadMap）
        private static int pendingClientMapType = 0;
        /// <summary>
        /// Map index from the latest MapStart, paired with the stored map type.
        /// </summary>
        private static int pendingClientMapIndex = 0;
        /// <summary>
        /// True from a MapStart until a client load is issued or the current map is found to match.
        /// CurrentMapMatchesPending treats false as already matching, and LoadMapForClient
        /// delegates to the retry loop while it is true.
        /// </summary>
        private static bool hasPendingClientMap = false;
        /// <summary>
        /// Keeps a single ClientMapLoadRetry coroutine; set and cleared by the coroutine itself and
        /// cleared by Reset.
        /// </summary>
        private static bool clientMapLoadCoroutineRunning = false;

        // 强制重载标记：换图/换关卡时设为 true，客机才不会被"已在目标图"那条短路跳过。
        // 默认 false 以避免影响联机过程中其它跳转路径。
        private static bool _forceMapReload = false;

        /// <summary>
        /// Consumed only when LoadMapByTypeAndIndex actually issues a LoadMap, or by Reset. A call
        /// that gets deferred keeps the flag for its later attempt.
        /// </summary>
        internal static void RequestForceMapReload()
        {
            _forceMapReload = true;
        }

        // 可靠传递强制重载标志：把 forceReload 标志附到 MapStart 字节末尾。
        // MapStart 无 deliveryType，为 UDP send-once 语义：只写 1 字节时丢包会导致"换图后客机未加载"。
        // 这里改为 4 字节(int 0/1)，接收端读到了就采用；旧客机读到多余字节也安全(只读真实名字长度范围)。
        internal static byte[] AppendForceReloadToMapStart(byte[] data)
        {
            // Null input gives null. Example: a 20-byte payload becomes 24 bytes, with the flag's
            // four bytes at offsets 20–23 in BitConverter's platform byte order.
            if (data == null) return null;
            byte[] flag = BitConverter.GetBytes(_forceMapReload ? 1 : 0);
            byte[] combined = new byte[data.Length + flag.Length];
            Buffer.BlockCopy(data, 0, combined, 0, data.Length);
            Buffer.BlockCopy(flag, 0, combined, data.Length, flag.Length);
            return combined;
        }

        /// <summary>
        /// Supports two layouts. Example: nameStart 6 and nameLen 10 give afterNameStart 16. A
        /// 32-byte array reads the int at offset 28, a 20-byte array reads it at offset 16, and a
        /// 19-byte array returns false. Only the exact value 1 means force.
        /// </summary>
        internal static bool ReadForceReloadFromMapStart(byte[] data, int nameStart, ushort nameLen)
        {
            if (data == null) return false;
            int afterNameStart = nameStart + (int)nameLen;
            if (data.Length >= afterNameStart + 16)
                return BitConverter.ToInt32(data, afterNameStart + 12) == 1;
            // 兼容 4 字节（全 32 位）布局
            return data.Length >= afterNameStart + 4
                && BitConverter.ToInt32(data, afterNameStart) == 1;
        }

        /// <summary>
        /// Records the target, then either confirms the client is already there or starts a load.
        /// samePending matters when the packet has no name: the same type/index keeps the earlier
        /// name, while a different type/index clears it so a stale name cannot win in
        /// ResolveMapAsset.
        /// </summary>
        public static void HandleClientMapStart(int mapType, int mapIndex, string mapName, bool forceReload = false)
        {
            bool samePending = pendingClientMapType == mapType && pendingClientMapIndex == mapIndex;
            pendingClientMapType = mapType;
            pendingClientMapIndex = mapIndex;
            if (!string.IsNullOrEmpty(mapName))
                pendingClientMapName = mapName;
            else if (!samePending)
                pendingClientMapName = "";
            hasPendingClientMap = true;
            RoomPasswordSystem.NotifyClientGameStarted();

            // Campaign levels bound to the same map still need a scene reload, so this can
            // override the same-map shortcut below.
            bool campaignNeedsLoad = CampaignModeSystem.ShouldReloadSceneForBoundLevel();
            // Shortcut: the current map matches by name or type/index, the client is in the game
            // scene, and neither the packet nor the campaign demands a reload.
            if (CurrentMapMatchesPending() && !TABSSceneManager.IsInMainMenuScene() && TABSSceneManager.IsInGameScene()
                && !forceReload && !campaignNeedsLoad)
            {
                RoomPasswordSystem.MarkClientLoadedStartMap();
                hasPendingClientMap = false;
                // 同图：Bolt 场景可能尚未与 GameScene 对齐（场景ID!=0），补一次全场景对齐。
                SceneSyncManager.AlignBoltSceneToGameScene("MapStartSameMap");
                return;
            }

            // Makes the retry loop and LoadMapByTypeAndIndex skip their already-on-target checks.
            if (forceReload || campaignNeedsLoad)
                RequestForceMapReload();

            // Returns with the map still pending and no retry started here; a later
            // StartClientMapLoadRetry, for example from LoadMapForClient, picks it up.
            if (TABSSceneManager.IsLoading)
            {
                Debug.Log("[Caldalin] 客机换图: 已在加载中，等待当前 LoadMap 完成");
                return;
            }

            Debug.Log($"[Caldalin] 客机跟进换图 force={_forceMapReload} campaignReload={campaignNeedsLoad} packetForce={forceReload}");

            // 开始返回客机重新装载目标地图：
            // 1. 失效 MapStartSameMap 缓存，强制走下面的加载重试尝试。
            RoomPasswordSystem.ClearClientLoadedStartMap();
            // 2. 先把游戏模式切回 OnlineMultiplayerGameMode（客机此刻多半还在 MainMenuGameMode），
            //    否则后续的 LoadMap 状态回落会把场景"弄回主菜单"，Bolt 包也无法跨场景派发。
            EnsureOnlineGameModeState();
            // 3. 关闭大厅 TEST UI 面板，进游戏前不应该残留。
            ModLobbyUIManager.Hide();
            // 4. 重置场景同步状态；客户端稍后自己 LoadMap，由 TABSSceneManager.Load 侧的 HOST:started 完成同步。
            SceneSyncManager.Reset();
            // Reached only after all the preparation above, so the retry loop starts from a
            // cleared loaded-start marker and reset scene sync.
            StartClientMapLoadRetry();
        }

        /// <summary>
        /// Without a runner, which only happens off the main thread before caching, the pending map
        /// is loaded synchronously once with no retries.
        /// </summary>
        private static void StartClientMapLoadRetry()
        {
            if (clientMapLoadCoroutineRunning) return;
            var cr = GetCoroutineRunner();
            if (cr != null) cr.StartCoroutine(ClientMapLoadRetry());
            else LoadMapByTypeAndIndex((Landfall.TABS.MapAsset.MapType)pendingClientMapType, pendingClientMapIndex, pendingClientMapName);
        }

        /// <summary>
        /// Ends when the client stops running, the pending map is cleared, or 30 s of accumulated
        /// wait is reached. Waits are 0.1 s while a mode switch runs, 0.2 s while loading and 0.4 s
        /// after an attempt; time spent inside LoadMap itself is not counted. Example: ten loading
        /// polls add 2 s to the budget.
        /// </summary>
        private static IEnumerator ClientMapLoadRetry()
        {
            clientMapLoadCoroutineRunning = true;

            float waited = 0f;
            while (BoltNetwork.IsClient && BoltNetwork.IsRunning && hasPendingClientMap && waited < 30f)
            {
                // 关键：换图时主机已在执行 UnloadMap/延迟卸载 之类的状态迁移；客机此时
                // 若不等 TABSSceneManager.IsLoading 退回稳定态，客机的 LoadMap 会与其并发，
                // 最终要么被 HOST:reload_level 又重启场景，
                // 要么因为 loadStatus 卡在 Loading 周期而被下一次重试阻断，永远只停在某一张图。
                // 因此换图（forceReload）模式下无条件等到加载状态稳定后再发 LoadMap。
                if (!_forceMapReload && CurrentMapMatchesPending() && !TABSSceneManager.IsInMainMenuScene())
                    break;

                // Loading before the mode switch finishes would let the mode change interfere with
                // the new scene, so the loop waits.
                if (isSwitchingGameMode)
                {
                    yield return new WaitForSecondsRealtime(0.1f);
                    waited += 0.1f;
                    continue;
                }
                if (TABSSceneManager.IsLoading)
                {
                    yield return new WaitForSecondsRealtime(0.2f);
                    waited += 0.2f;
                    continue;
                }

                // On a client, LoadMapByTypeAndIndex clears hasPendingClientMap when it loads or
                // finds the map already loaded, which also ends the loop on its next check.
                LoadMapByTypeAndIndex((Landfall.TABS.MapAsset.MapType)pendingClientMapType, pendingClientMapIndex, pendingClientMapName);

                // 加载指令已发出且加载状态非 Loading → 结束；否则再等一拍再观察一次
                if (TABSSceneManager.IsLoading || (!_forceMapReload && CurrentMapMatchesPending()))
                    break;

                // The attempt neither started a load nor reached the target, for example because
                // the map could not be resolved or the call was deferred, so the loop tries again
                // after a pause.
                yield return new WaitForSecondsRealtime(0.4f);
                waited += 0.4f;
            }

            clientMapLoadCoroutineRunning = false;
        }

        /// <summary>
        /// No pending map counts as a match. Otherwise a non-empty pending name is compared
        /// case-insensitively with MapName or Entity.Name, and failing that the type and index are
        /// compared. Example: with the name cleared, pending type 2 and index 5 match any loaded
        /// map of type 2 and index 5.
        /// </summary>
        private static bool CurrentMapMatchesPending()
        {
            if (!hasPendingClientMap) return true;
            var cur = TABSSceneManager.CurrentLoadedMap;
            if (cur == null || TABSSceneManager.IsInMainMenuScene()) return false;
            if (!string.IsNullOrEmpty(pendingClientMapName) && (
                    string.Equals(cur.MapName, pendingClientMapName, StringComparison.OrdinalIgnoreCase)
                    || (cur.Entity != null && string.Equals(cur.Entity.Name, pendingClientMapName, StringComparison.OrdinalIgnoreCase))))
                return true;
            return (int)cur.m_MapType == pendingClientMapType && cur.m_mapIndex == pendingClientMapIndex;
        }

        // 为客户端加载地图
        private static void LoadMapForClient(UdpSession session)
        {
            try
            {
                if (hasPendingClientMap)
                {
                    StartClientMapLoadRetry();
                    return;
                }
                if (RoomPasswordSystem.HasClientLoadedStartMap && !TABSSceneManager.IsInMainMenuScene())
                {
                    Debug.Log("[Caldalin] LoadMapForClient: 已由 MAP_START 加载，跳过");
                    return;
                }
                // A main-menu client in an unstarted room returns quietly, without showing the
                // lobby or starting the host-start poll.
                if (ServiceLocator.GetService<GameModeService>()?.CurrentGameMode is MainMenuGameMode
                    && !RoomPasswordSystem.IsCurrentRoomStarted())
                    return;
            }
            catch { }

            // 房主尚未开局（房间还在大厅）时，客户端绝不应该加载游戏地图
            if (!RoomPasswordSystem.IsCurrentRoomStarted())
            {
                Debug.Log("[Caldalin] LoadMapForClient: 房间仍在大厅，跳过加载地图");
                ModLobbyUIManager.ShowLobby();
                StartWaitForHostMap();
                return;
            }

            Debug.Log(
                $"[Caldalin] LoadMapForClient 开始 - session: {(session != null ? session.HostName : "null")}");

            // 检查会话是否有效
            if (session == null || string.IsNullOrEmpty(session.HostName))
            {
                Debug.LogWarning("[Caldalin] LoadMapForClient: session 无效，跳过");
                return;
            }

            // 仅客户端加载地图
            try
            {
                if (!BoltNetwork.IsRunning)
                {
                    Debug.LogWarning("[Caldalin] LoadMapForClient: BoltNetwork 未运行");
                    return;
                }

                if (!BoltNetwork.IsClient)
                {
                    Debug.LogWarning(
                        $"[Caldalin] LoadMapForClient: 不是客户端 (IsServer={BoltNetwork.IsServer}, IsClient={BoltNetwork.IsClient})");
                    return;
                }

                // 确保当前游戏模式已经是 OnlineMultiplayerGameMode
                var gameModeService = ServiceLocator.GetService<GameModeService>();
                if (gameModeService == null)
                {
                    Debug.LogWarning("[Caldalin] LoadMapForClient: GameModeService 为 null，无法加载地图");
                    return;
                }

                var currentGameMode = gameModeService.CurrentGameMode;
                Debug.Log(
                    $"[Caldalin] LoadMapForClient: 当前游戏模式 = {(currentGameMode != null ? currentGameMode.GetType().Name : "null")}");
                // A wrong mode is only logged; LoadMap is still attempted.
                if (currentGameMode == null || currentGameMode.GetType() != typeof(OnlineMultiplayerGameMode))
                {
                    Debug.LogWarning(
                        $"[Caldalin] LoadMapForClient: 当前游戏模式不是 OnlineMultiplayerGameMode (实际: {(currentGameMode != null ? currentGameMode.GetType().Name : "null")})，但继续尝试加载地图");
                    // 不返回，继续尝试加载地图
                }

                // 获取当前会话元数据
                Debug.Log("[Caldalin] LoadMapForClient: 开始转换 UdpSession 为 NetworkSession");
                NetworkSession networkSession = null;
                try
                {
                    networkSession = NetworkSessionHelper.ConvertSession(session);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Caldalin] LoadMapForClient: ConvertSession 失败: {ex.Message}");
                    return;
                }

                if (networkSession == null)
                {
                    Debug.LogWarning("[Caldalin] LoadMapForClient: NetworkSessionHelper.ConvertSession 返回 null");
                    return;
                }

                if (networkSession.Metadata == null)
                {
                    Debug.LogWarning("[Caldalin] LoadMapForClient: networkSession.Metadata 为 null");
                    return;
                }

                var metadata = networkSession.Metadata;
                Debug.Log(
                    $"[Caldalin] LoadMapForClient: 元数据 - RoomMapType={metadata.RoomMapType}, RoomMapIndex={metadata.RoomMapIndex}");

                // Type and index come from the session metadata, but the name comes from the last
                // MapStart, and ResolveMapAsset prefers the name when it is set.
                MapAsset mapAsset = ResolveMapAsset((MapAsset.MapType)metadata.RoomMapType, metadata.RoomMapIndex, pendingClientMapName);
                if (mapAsset == null)
                {
                    Debug.LogWarning($"[Caldalin] LoadMapForClient: 无法找到地图 (Type={metadata.RoomMapType}, Index={metadata.RoomMapIndex})");
                    // An unresolved map falls back to the retry loop, which does nothing if no map
                    // is pending.
                    StartClientMapLoadRetry();
                    return;
                }

                // The skip applies only outside the main menu. In the main menu, even a matching
                // CurrentLoadedMap or an active load falls through to a fresh LoadMap.
                if (TABSSceneManager.IsLoading || IsAlreadyLoaded(mapAsset))
                {
                    if (!TABSSceneManager.IsInMainMenuScene())
                    {
                        Debug.Log($"[Caldalin] LoadMapForClient: 已在 {mapAsset.MapName} 或正在加载，跳过重复加载");
                        RoomPasswordSystem.MarkClientLoadedStartMap();
                        return;
                    }
                }

                Debug.Log(
                    $"[Caldalin] ✓ 客户端加载地图: {mapAsset.MapName} (Type={metadata.RoomMapType}, Index={metadata.RoomMapIndex})");

                try
                {
                    // The marker, the pending clear and the lobby hide run only if LoadMap does
                    // not throw.
                    TABSSceneManager.LoadMap(mapAsset, true);
                    RoomPasswordSystem.MarkClientLoadedStartMap();
                    hasPendingClientMap = false;
                    ModLobbyUIManager.Hide();
                    Debug.Log("[Caldalin] ✓ 客户端已调用 TABSSceneManager.LoadMap 加载地图和GameScene");
                }
                catch (Exception loadEx)
                {
                    Debug.LogError($"[Caldalin] ✗ TABSSceneManager.LoadMap 失败: {loadEx.Message}\n{loadEx.StackTrace}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Caldalin] ✗ LoadMapForClient 错误: {e.Message}\n{e.StackTrace}");
            }
        }

        // 加载地图（保留旧方法以保持兼容性）
        private static void LoadMapForSession(UdpSession session)
        {
            // 主机须先开局；客户端若在大厅收到会话更新，也不应拉主机走局内地图
            if (!RoomPasswordSystem.IsCurrentRoomStarted())
            {
                Debug.Log("[Caldalin] LoadMapForSession: 房间仍在大厅，跳过加载地图");
                ModLobbyUIManager.ShowLobby();
                return;
            }
            if (session == null)
                return;

            try
            {
                // 检查是否是客户端，如果是客户端则不应该加载地图（应该等待服务器同步）
                if (BoltNetwork.IsClient)
                {
                    Debug.Log("[Caldalin] 客户端：等待服务器同步场景，不主动加载地图");
                    return; // 客户端不应该主动加载地图，应该等待服务器同步
                }

                // 仅服务器端加载地图
                if (!BoltNetwork.IsServer)
                {
                    Debug.LogWarning("[Caldalin] 非服务器端，不应该加载地图");
                    return;
                }

                // 获取会话元数据
                NetworkSession networkSession = NetworkSessionHelper.ConvertSession(session);
                if (networkSession == null || networkSession.Metadata == null)
                {
                    Debug.LogWarning("[Caldalin] 无法获取会话元数据，跳过地图加载");
                    return;
                }

                MultiplayerSessionMetadata metadata = networkSession.Metadata;

                // 从 ContentDatabase 获取地图资产
                MapAsset mapAsset =
                    ContentDatabase.Instance()
                        .GetMapAssetByTypeAndMapIndex(metadata.RoomMapType, metadata.RoomMapIndex);

                if (mapAsset != null)
                {
                    // 主机端加载地图
                    // 检查是否已经在加载或已经加载了相同地图，避免重复加载导致场景被卸载
                    if (TABSSceneManager.IsLoading || IsAlreadyLoaded(mapAsset))
                    {
                        Debug.Log($"[Caldalin] LoadMapForSession: 已在 {mapAsset.MapName} 或正在加载，跳过重复加载");
                        return;
                    }

                    Debug.Log(
                        $"[Caldalin] 主机加载地图: {mapAsset.MapName} (Type={metadata.RoomMapType}, Index={metadata.RoomMapIndex})");

                    // LoadMap 会自动加载 GameScene
                    TABSSceneManager.LoadMap(mapAsset, true);
                }
                else
                {
                    Debug.LogWarning(
                        $"[Caldalin] 无法找到地图 (Type={metadata.RoomMapType}, Index={metadata.RoomMapIndex})，使用默认地图");

                    // 如果找不到指定地图，使用第一个可用地图
                    var firstMap = ContentDatabase.Instance().GetAllMapAssetsOrdered().FirstOrDefault();
                    if (firstMap != null)
                    {
                        Debug.Log($"[Caldalin] 主机加载默认地图: {firstMap.MapName}");
                        TABSSceneManager.LoadMap(firstMap, true);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Caldalin] LoadMapForSession 错误: {e.Message}\n{e.StackTrace}");
            }
        }

        // 按 MapType + MapIndex 加载地图（供 LobbyUI 调用）
        public static void LoadMapByTypeAndIndex(MapAsset.MapType mapType, int mapIndex)
        {
            LoadMapByTypeAndIndex(mapType, mapIndex, pendingClientMapName);
        }

        /// <summary>
        /// Makes sure the mode is online, resolves the asset, and then either skips (already on it
        /// and not forced), defers (a load in progress), or loads. An empty name falls back to the
        /// pending MapStart name.
        /// </summary>
        public static void LoadMapByTypeAndIndex(MapAsset.MapType mapType, int mapIndex, string mapName)
        {
            try
            {
                EnsureOnlineGameModeState();

                var gameModeService = ServiceLocator.GetService<GameModeService>();
                if (gameModeService != null)
                {
                    var currentGameMode = gameModeService.CurrentGameMode;
                    if (currentGameMode == null || currentGameMode.GetType() != typeof(OnlineMultiplayerGameMode))
                    {
                        gameModeService.SetGameMode<OnlineMultiplayerGameMode>();
                    }
                }

                if (string.IsNullOrEmpty(mapName))
                    mapName = pendingClientMapName;

                var mapAsset = ResolveMapAsset(mapType, mapIndex, mapName);
                if (mapAsset == null)
                {
                    Debug.LogWarning($"[Caldalin] LoadMapByTypeAndIndex: 未找到地图 {mapType} #{mapIndex} name={mapName}");
                    return;
                }

                // 客户端：已在目标图时通常跳过；换图时 _forceMapReload 让它重新加载
                if (!_forceMapReload && IsAlreadyLoaded(mapAsset) && !TABSSceneManager.IsInMainMenuScene())
                {
                    Debug.Log($"[Caldalin] LoadMapByTypeAndIndex: 已在 {mapAsset.MapName}，跳过重复加载");
                    if (BoltNetwork.IsClient)
                    {
                        RoomPasswordSystem.MarkClientLoadedStartMap();
                        hasPendingClientMap = false;
                    }
                    return;
                }
                // Deferred instead of loaded concurrently. The force flag is left set so the
                // delayed call still reloads.
                if (TABSSceneManager.IsLoading)
                {
                    LoadMapByTypeAndIndexDelayed(mapType, mapIndex, mapName);
                    return;
                }

                // The force flag and scene sync are reset only when a load is actually issued.
                _forceMapReload = false;
                SceneSyncManager.Reset();

                TABSSceneManager.LoadMap(mapAsset, true);

                if (BoltNetwork.IsClient)
                {
                    RoomPasswordSystem.MarkClientLoadedStartMap();
                    hasPendingClientMap = false;
                }

                Debug.Log($"[Caldalin] LoadMapByTypeAndIndex: {mapAsset.MapName}");
            }
            catch (Exception e)
            {
                Debug.LogError($"[Caldalin] LoadMapByTypeAndIndex 失败: {e.Message}");
            }
        }

        /// <summary>
        /// Lookup order: MapName match, Entity.Name match (both case-insensitive), the database
        /// type/index lookup, an exact type/index match in the list, and finally any map with the
        /// same index regardless of type. Example: if no type-3 map has index 7 but a type-1 map
        /// does, the type-1 map is returned. It returns null when there is no database, or when the
        /// list is empty or failed after the database lookup also failed.
        /// </summary>
        private static MapAsset ResolveMapAsset(MapAsset.MapType mapType, int mapIndex, string mapName)
        {
            var cdb = ContentDatabase.Instance();
            if (cdb == null) return null;

            List<MapAsset> allMaps = null;
            try
            {
                var ordered = cdb.GetAllMapAssetsOrdered();
                if (ordered != null) allMaps = ordered.Where(m => m != null).ToList();
            }
            catch { }

            if (!string.IsNullOrEmpty(mapName) && allMaps != null)
            {
                var byName = allMaps.FirstOrDefault(m =>
                    string.Equals(m.MapName, mapName, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName;
                byName = allMaps.FirstOrDefault(m =>
                    m.Entity != null && string.Equals(m.Entity.Name, mapName, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName;
            }

            try
            {
                var byTypeIndex = cdb.GetMapAssetByTypeAndMapIndex(mapType, mapIndex);
                if (byTypeIndex != null) return byTypeIndex;
            }
            catch { }

            if (allMaps == null || allMaps.Count == 0) return null;

            var exact = allMaps.FirstOrDefault(m => m.m_MapType == mapType && m.m_mapIndex == mapIndex);
            if (exact != null) return exact;

            return allMaps.FirstOrDefault(m => m.m_mapIndex == mapIndex);
        }

        /// <summary>
        /// Uses the name from the last MapStart.
        /// </summary>
        public static void LoadMapByTypeAndIndexDelayed(MapAsset.MapType mapType, int mapIndex)
        {
            LoadMapByTypeAndIndexDelayed(mapType, mapIndex, pendingClientMapName);
        }

        /// <summary>
        /// Without a runner it loads immediately, which may defer again if a load is in progress.
        /// </summary>
        public static void LoadMapByTypeAndIndexDelayed(MapAsset.MapType mapType, int mapIndex, string mapName)
        {
            var coroutineRunner = GetCoroutineRunner();
            if (coroutineRunner != null)
            {
                coroutineRunner.StartCoroutine(DelayLoadMapByTypeAndIndex(mapType, mapIndex, mapName));
            }
            else
            {
                LoadMapByTypeAndIndex(mapType, mapIndex, mapName);
            }
        }
        
        // 延迟加载地图
        private static IEnumerator DelayLoadMapByTypeAndIndex(MapAsset.MapType mapType, int mapIndex, string mapName)
        {
            float waited = 0f;
            while (TABSSceneManager.IsLoading && waited < 8f)
            {
                yield return new WaitForSecondsRealtime(0.1f);
                waited += 0.1f;
            }

            if (waited < 0.2f)
                yield return new WaitForSecondsRealtime(0.2f);

            LoadMapByTypeAndIndex(mapType, mapIndex, mapName);
        }

        /// <summary>
        /// True for the same asset reference or an equal non-empty MapName. This compare is
        /// case-sensitive, unlike the name matching in ResolveMapAsset and
        /// CurrentMapMatchesPending.
        /// </summary>
        private static bool IsAlreadyLoaded(MapAsset mapAsset)
        {
            if (mapAsset == null) return false;
            var current = TABSSceneManager.CurrentLoadedMap;
            if (current == null) return false;
            if (ReferenceEquals(current, mapAsset)) return true;
            return !string.IsNullOrEmpty(current.MapName) && current.MapName == mapAsset.MapName;
        }

        /// <summary>
        /// Runs the full LoadMapForClient gate chain against Bolt's current session; with no
        /// session it does nothing.
        /// </summary>
        public static void TryLoadMapForClientFromCurrentSession()
        {
            var s = BoltMatchmaking.CurrentSession;
            if (s != null) LoadMapForClient(s);
        }

        /// <summary>
        /// Clients only, and one poll at a time. With no runner it silently does nothing.
        /// </summary>
        private static void StartWaitForHostMap()
        {
            if (waitingForHostMapStart) return;
            if (!BoltNetwork.IsClient) return;

            var cr = GetCoroutineRunner();
            if (cr != null)
                cr.StartCoroutine(WaitForHostMapStart());
        }

        // 客机在大厅时定时检查，房主开局后自动跳入地图
        private static IEnumerator WaitForHostMapStart()
        {
            waitingForHostMapStart = true;
            float waited = 0f;
            while (BoltNetwork.IsClient && BoltNetwork.IsRunning && waited < 180f
                   && !RoomPasswordSystem.HasClientLoadedStartMap)
            {
                if (RoomPasswordSystem.IsCurrentRoomStarted())
                {
                    var session = BoltMatchmaking.CurrentSession;
                    if (session != null)
                        LoadMapForClient(session);
                    if (RoomPasswordSystem.HasClientLoadedStartMap || TABSSceneManager.IsLoading)
                        break;
                }
                yield return new WaitForSecondsRealtime(0.5f);
                waited += 0.5f;
            }
            waitingForHostMapStart = false;
        }
        
        // 重置标志（供外部调用）
        public static void Reset()
        {
            hasSwitchedToMultiplayerMode = false;
            isSwitchingGameMode = false;
            waitingForHostMapStart = false;
            hasPendingClientMap = false;
            pendingClientMapName = "";
            clientMapLoadCoroutineRunning = false;
            _forceMapReload = false;
            lastDelayedRoomPropAt = -999f;
            RoomOpenPatches.IsManuallyClosed = false;
            PossessionSync.ClearSessionPlayers();
            RoomPasswordSystem.ResetLobbyState();
            BugDlcPatches.RestoreClientBugSettings();
            if (!RoomPasswordSystem.IsCreatingRoom)
                GameRoomModeState.Reset();

            Debug.Log("[Caldalin] GameModeSwitch 已重置");
        }
    }
}
