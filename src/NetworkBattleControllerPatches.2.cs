/*
 * Replaces the game's network ready and battle-start flow so the host starts a battle only after
 * itself and every counted client have marked ready. The placement UI's start button becomes a
 * ready toggle. The host records each client's state from PlayerReadyEvent, keyed by connection id
 * with 0 for itself, and retries ServerStartBattle after each change or disconnect. Clients start
 * only when a StartBattleEvent arrives, with a delayed check that forces the battle state. Ready
 * state is cleared whenever placement is entered or a battle starts, so every round begins with
 * nobody ready.
 */
using Photon.Bolt;
using HarmonyLib;
using TFBGames;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;
using System.Collections;
using System.Collections.Generic;

namespace Caldalin
{
    internal static class NetworkBattleControllerPatches
    {
        /// <summary>
        /// The local player's ready toggle; it also answers IsPlayerReady for the local team.
        /// </summary>
        private static bool localReady;
        /// <summary>
        /// Host-side ready flags per Bolt connection id; the host writes its own state under key 0,
        /// and an absent id counts as not ready.
        /// </summary>
        private static readonly Dictionary<uint, bool> playerReady = new Dictionary<uint, bool>();
        /// <summary>
        /// Per-team ready flags written by SetTeamIsReadyPrefix and read by IsPlayerReadyPrefix for
        /// teams other than the local one.
        /// </summary>
        private static readonly Dictionary<Team, bool> teamReady = new Dictionary<Team, bool>();
        /// <summary>
        /// Set when a client receives StartBattleEvent and reset on entering placement, so
        /// StartBattlePrefix can tell a host-ordered start from a stale one.
        /// </summary>
        private static bool hasReceivedStartBattleEvent;
        /// <summary>
        /// Field accessor for the controller's event delegate, so SetTeamIsReadyPrefix can raise
        /// the event even though it skips the original method.
        /// </summary>
        private static readonly AccessTools.FieldRef<NetworkBattleController, NetworkBattleController.PlayerIsReadyChangedEventHandler> PlayerIsReadyChanged = AccessTools.FieldRefAccess<NetworkBattleController, NetworkBattleController.PlayerIsReadyChangedEventHandler>("PlayerIsReadyChanged");
        /// <summary>
        /// Prefixes that return false skip the original method entirely. ClearAllReadyStates is
        /// attached as a postfix to both EnterPlacementState and StartBattle so ready flags reset
        /// at both round boundaries.
        /// </summary>
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.NetworkBattleController");
            harmony.Patch(AccessTools.Method(typeof(GameStateManager), "EnterBattleState"), prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(EnterBattleStatePrefix)));
            harmony.Patch(AccessTools.Method(typeof(GameStateManager), "EnterPlacementState"), prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(EnterPlacementStatePrefix)), postfix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(ClearAllReadyStates)));
            harmony.Patch(AccessTools.Method(typeof(GameStateManager), "EnterNoneState"), prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(EnterNoneStatePrefix)));
            harmony.Patch(AccessTools.Method(typeof(NetworkBattleController), "IsPlayerReady"), prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(IsPlayerReadyPrefix)));
            harmony.Patch(AccessTools.Method(typeof(NetworkBattleController), "SetTeamIsReady"), prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(SetTeamIsReadyPrefix)));
            harmony.Patch(AccessTools.Method(typeof(NetworkBattleController), "ServerStartBattle"), prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(ServerStartBattlePrefix)));
            harmony.Patch(AccessTools.Method(typeof(NetworkBattleController), "StartBattle"), prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(StartBattlePrefix)), postfix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(ClearAllReadyStates)));
            harmony.Patch(AccessTools.Method(typeof(NetworkBattleController), "OnEvent", new System.Type[] { typeof(StartBattleEvent) }), prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(OnEventStartBattlePrefix)), postfix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(OnEventStartBattlePostfix)));
            harmony.Patch(AccessTools.Method(typeof(NetworkBattleController), "OnEvent", new System.Type[] { typeof(PlayerReadyEvent) }), postfix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(OnEventPlayerReadyPostfix)));
            harmony.Patch(AccessTools.Method(typeof(PlacementUI), "StartBattle"), prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(PlacementUIStartBattlePrefix)));
            Debug.Log("[Caldalin] NetworkBattleController 补丁应用完成");
        }
        internal static void ClearAllReadyStates()
        {
            // Offline the flags are left as they are; they are only read while Bolt is running.
            if (BoltNetwork.IsRunning)
            {
                playerReady.Clear();
                teamReady.Clear();
                localReady = false;
            }
        }
        /// <summary>
        /// Online during placement each press flips readiness instead of starting the battle: first
        /// press ready, second press not ready. Returning false stops the original button handler;
        /// offline or outside placement it runs unchanged.
        /// </summary>
        private static bool PlacementUIStartBattlePrefix()
        {
            if (!BoltNetwork.IsRunning) return true;
            GameModeSwitchPatches.EnsureOnlineGameModeState();
            GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
            NetworkBattleController nbc = ServiceLocator.GetService<NetworkBattleController>();
            if (gsm == null || gsm.GameState != GameState.PlacementState || nbc == null) return true;
            Team localTeam = PlayerTeamMapping.GetLocalPlayerTeam();
            localReady = !localReady;
            // Only the host fills playerReady here; a client's state reaches the host through its
            // PlayerReadyEvent handler below.
            if (BoltNetwork.IsServer) playerReady[0] = localReady;
            if (localReady) nbc.PlayerIsReady(localTeam);
            else nbc.PlayerIsNotReady(localTeam);
            Debug.Log($"[Caldalin] 准备状态: {localReady} (Team={localTeam}, IsServer={BoltNetwork.IsServer})");
            // The host tries to start on every toggle, and ServerStartBattlePrefix decides whether
            // everyone is ready.
            if (BoltNetwork.IsServer) nbc.ServerStartBattle();
            return false;
        }
        private static bool IsPlayerReadyPrefix(Team team, ref bool __result)
        {
            // Team lookups missing from teamReady answer false instead of reaching the original
            // method.
            if (BoltNetwork.IsRunning && team == PlayerTeamMapping.GetLocalPlayerTeam()) __result = localReady;
            else __result = teamReady.TryGetValue(team, out bool ready) && ready;
            return false;
        }
        private static bool SetTeamIsReadyPrefix(NetworkBattleController __instance, Team team, bool isReady)
        {
            // A missing entry counts as not ready, so the changed-event fires only when the stored
            // value flips. For example, a first call of false for an unseen team raises nothing.
            bool flag = teamReady.TryGetValue(team, out bool old) && old;
            teamReady[team] = isReady;
            if (flag != isReady) PlayerIsReadyChanged(__instance)?.Invoke(team, flag, isReady);
            return false;
        }
        private static void OnEventPlayerReadyPostfix(NetworkBattleController __instance, PlayerReadyEvent playerReadyEvent)
        {
            // Only the host tracks per-connection readiness; events without a sender are ignored.
            if (!BoltNetwork.IsServer || playerReadyEvent == null || playerReadyEvent.RaisedBy == null)
                return;
            playerReady[playerReadyEvent.RaisedBy.ConnectionId] = playerReadyEvent.IsReady;
            Debug.Log($"[Caldalin] 玩家 {playerReadyEvent.RaisedBy.ConnectionId} 准备状态: {playerReadyEvent.IsReady}");
            // Each incoming ready change re-runs the all-ready check through the patched
            // ServerStartBattle.
            __instance.ServerStartBattle();
        }

        /// <summary>
        /// Counts the host plus every connection that is neither excluded by PossessionSync nor
        /// still choosing a team. For example, host ready, client A ready, client B not ready and
        /// client C in team selection gives ready 2 and total 3, which is false.
        /// </summary>
        private static bool AllPlayersReady(out int ready, out int total)
        {
            ready = IsReady(0u) ? 1 : 0;
            total = 1;
            if (BoltNetwork.Connections != null)
            {
                foreach (var conn in BoltNetwork.Connections)
                {
                    if (conn == null || PossessionSync.IsExcludedConnection(conn.ConnectionId))
                        continue;
                    // 跳过还在队伍选择阶段的客户端
                    if (PhaseSync.GetClientPhase(conn.ConnectionId) == NetworkGamePhase.TeamSelection)
                        continue;
                    total++;
                    if (IsReady(conn.ConnectionId)) ready++;
                }
            }
            return ready == total;
        }

        // 玩家断开时调用：清除该玩家的准备状态，并在剩余玩家全部准备后自动开局
        internal static void OnPlayerDisconnected(uint connectionId)
        {
            // Removal runs on any peer, but only the host goes on to attempt a start.
            playerReady.Remove(connectionId);
            if (!BoltNetwork.IsServer) return;
            // 断开后如果剩余玩家全部已准备，自动开局
            if (IsReady(0u))
            {
                // The coroutine waits a frame and then calls the patched ServerStartBattle, which
                // still performs the full AllPlayersReady check.
                MainThreadDispatch.StartCoroutine(StartIfAllReadyNextFrame());
            }
        }

        private static IEnumerator StartIfAllReadyNextFrame()
        {
            yield return null; // 等一帧，让断开事件完全处理
            NetworkBattleController nbcR = ServiceLocator.GetService<NetworkBattleController>();
            // Conditions are re-checked after the frame because the battle may already have
            // started or the host may have un-readied.
            if (BoltNetwork.IsServer && nbcR != null && !nbcR.m_battleStarted && IsReady(0u))
            {
                nbcR.ServerStartBattle();
            }
        }

        private static bool IsReady(uint connectionId)
        {
            if (playerReady.TryGetValue(connectionId, out bool ready)) return ready;
            return false;
        }
        /// <summary>
        /// Always returns false, so the original start logic never runs; clients and already
        /// started battles fall through with no effect.
        /// </summary>
        private static bool ServerStartBattlePrefix(NetworkBattleController __instance)
        {
            if (!BoltNetwork.IsServer || __instance.m_battleStarted) return false;

            if (!AllPlayersReady(out int ready, out int total))
            {
                Debug.Log($"[Caldalin] 等待所有玩家准备: {ready}/{total}");
                return false;
            }

            Debug.Log($"[Caldalin] 所有玩家已准备 ({total})，开始战斗");
            // Clients are told to start before the host starts locally; the StartBattle postfix
            // then clears all ready flags.
            StartBattleEvent.Create(GlobalTargets.AllClients).Send();
            __instance.StartBattle();
            return false;
        }
        private static bool StartBattlePrefix(NetworkBattleController __instance)
        {
            // Blocks only a pure client that has no StartBattleEvent this round while the
            // controller already counts the battle as started; everything else runs the original.
            if (BoltNetwork.IsClient && !BoltNetwork.IsServer && !hasReceivedStartBattleEvent)
            {
                if (__instance.m_battleStarted)
                {
                    Debug.LogWarning("[Caldalin] 拦截到 StartBattle 调用：玩家中途加入（未收到 StartBattleEvent），保持在 PlacementState 等待下一轮");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Runs before the original event handler, so any StartBattle it calls already sees the
        /// flag set.
        /// </summary>
        private static void OnEventStartBattlePrefix()
        {
            if (BoltNetwork.IsClient)
            {
                hasReceivedStartBattleEvent = true;
            }
        }
        private static void OnEventStartBattlePostfix(NetworkBattleController __instance)
        {
            if (!BoltNetwork.IsClient) return;
            // If the original handler did not start the battle, the client starts it here.
            if (!__instance.m_battleStarted)
            {
                __instance.StartBattle();
            }
            MainThreadDispatch.StartCoroutine(CheckBattleStateAfterDelay(__instance));
        }
        private static System.Collections.IEnumerator CheckBattleStateAfterDelay(NetworkBattleController instance)
        {
            // After 0.3 seconds, a client still outside BattleState while the controller counts
            // the battle as started is moved into it directly.
            yield return new WaitForSeconds(0.3f);
            GameStateManager gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm != null && instance != null)
            {
                GameState currentState = gsm.GameState;
                if (currentState != GameState.BattleState && instance.m_battleStarted)
                {
                    Debug.LogWarning($"[Caldalin] 客户端收到 StartBattleEvent 后仍处于 {currentState}，强制进入战斗");
                    gsm.EnterBattleState();
                }
            }
        }
        private static bool EnterPlacementStatePrefix(GameStateManager __instance)
        {
            // 已经处于 PlacementState 则跳过，避免重复走过渡
            if (__instance == null) return true;
            // Returning false here also skips the ClearAllReadyStates postfix, so flags survive a
            // repeated placement request.
            if (__instance.GameState == GameState.PlacementState)
                return false;

            // 客户端准备开始新一轮放置，允许重新接收 StartBattleEvent
            if (BoltNetwork.IsClient)
            {
                hasReceivedStartBattleEvent = false;
            }

            NetworkBattleController nbc = BoltNetwork.IsRunning ? ServiceLocator.GetService<NetworkBattleController>() : null;
            if (nbc != null)
            {
                var phase = nbc.Phase;
                // Only these four phases are reset to Placement; any other phase is left as it is.
                if (phase == NetworkGamePhase.BattleWin ||
                    phase == NetworkGamePhase.BattleLoss ||
                    phase == NetworkGamePhase.GameOver ||
                    phase == NetworkGamePhase.UnitPlacement)
                {
                    // 胜利/失败/游戏结束后回到放置阶段
                    nbc.SetPhase(NetworkGamePhase.Placement);
                }
            }
            return true;
        }
        private static bool EnterNoneStatePrefix(GameStateManager __instance)
        {
            // Entering the none state is refused only while in CampaignState; a null manager lets
            // the original run.
            return __instance == null || __instance.GameState != GameState.CampaignState;
        }
        private static bool EnterBattleStatePrefix(GameStateManager __instance)
        {
            // 已在战斗中则跳过
            if (__instance != null && __instance.GameState == GameState.BattleState)
            {
                return false;
            }

            // 仅在主机且服务器尚未真正启动过战斗时才发送 StartBattleEvent
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || __instance == null) return true;
            // 只处理从 PlacementState 进入的 BattleState
            if (__instance.GameState != GameState.PlacementState) return true;

            var nbc = ServiceLocator.GetService<NetworkBattleController>();
            // Marking m_battleStarted makes later ServerStartBattle calls return early, so the
            // event is not sent twice for one round.
            if (nbc != null && !nbc.m_battleStarted)
            {
                StartBattleEvent.Create(GlobalTargets.AllClients).Send();
                nbc.m_battleStarted = true;
                ClearAllReadyStates();
                nbc.m_playerActions?.m_enterExitBattle?.ClearInputState();
            }
            return true;
        }
    }
}
