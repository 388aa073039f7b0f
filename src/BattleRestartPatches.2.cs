/*
 * Harmony patches that let only the host decide how an online multiplayer match ends and goes back
 * to unit placement. On the host, the RequestEndBattle prefix opens a yes/no modal while a battle
 * is still running; after the match is over, both that prefix and the result-screen countdown
 * postfix hand off to ContinueAfterMatch, which tries the campaign continuation first and
 * otherwise calls HostReturnToPlacement. HostReturnToPlacement cleans up the local battle state,
 * enters placement and only then broadcasts StartPlacementEvent. Clients skip their own
 * SetReadyForPlacement, clean up when that event arrives while they are still in Battle, and skip
 * the stock placement task sequence. The static _restartConfirmOpen flag links the modal to
 * HostReturnToPlacement, and the patches take effect only after ApplyPatches has been called.
 */
using System;
using Photon.Bolt;
using UnityEngine;
using HarmonyLib;
using TFBG;
using TFBGames;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.Services;
using Landfall.TABS;

namespace Caldalin
{
    /// <summary>
    /// 主机在战斗结果界面点击「返回」时，不再丢给客机 / 玩家自行选择，
    /// 而是统一仅让主机弹出确认后执行开局逻辑。
    /// </summary>
    internal static class BattleRestartPatches
    {
        /// <summary>
        /// Holds the Harmony instance under the id that every patch in this class is registered
        /// with.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// True while the restart modal is showing. It stops RequestEndBattlePrefix from stacking a
        /// second dialog and tells CloseRestartConfirmIfOpen whether there is a popup to force
        /// shut.
        /// </summary>
        private static bool _restartConfirmOpen;

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.BattleRestart");

            // 主机：战斗中点「返回」不再结束对局，改为重新开局
            _harmony.Patch(
                AccessTools.Method(typeof(OnlineMultiplayerGameMode), "RequestEndBattle"),
                prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(RequestEndBattlePrefix)));

            // 主机：自然结算后结果界面倒计时结束
            _harmony.Patch(
                AccessTools.Method(typeof(OnlineMultiplayerGameMode), "BeginEndingMatch"),
                postfix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(BeginEndingMatchPostfix)));

            // As a postfix this runs after the stock countdown handler has finished, so
            // ContinueAfterMatch is layered on top of it rather than replacing it.
            _harmony.Patch(
                AccessTools.Method(typeof(OnlineMultiplayerGameMode), "OnCountDownTimerEnded"),
                postfix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(OnCountDownTimerEndedPostfix)));

            // 战斗结束后发布会卡死 + 放置相机卡顿（见下）
            _harmony.Patch(
                AccessTools.Method(typeof(NetworkBattleController), "SetReadyForPlacement"),
                prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(SetReadyForPlacementPrefix)));

            // HostReturnToPlacement enters placement before it broadcasts, so this prefix lets the
            // host skip the stock placement start once it is already there.
            _harmony.Patch(
                AccessTools.Method(typeof(NetworkBattleController), "ServerStartPlacement"),
                prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(ServerStartPlacementPrefix)));

            // The postfix goes on the online override, and its body only acts for clients coming
            // back from battle.
            _harmony.Patch(
                AccessTools.Method(typeof(OnlineMultiplayerGameMode), nameof(OnlineMultiplayerGameMode.OnEnterPlacementState)),
                postfix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(OnlineOnEnterPlacementStatePostfix)));

            // The explicit parameter-type array picks the OnEvent method whose single parameter is
            // a StartPlacementEvent.
            _harmony.Patch(
                AccessTools.Method(typeof(NetworkBattleController), "OnEvent",
                    new Type[] { typeof(StartPlacementEvent) }),
                prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(OnEventStartPlacementPrefix)));

            // This is patched on the base class, so the prefix itself checks for
            // OnlineMultiplayerGameMode and lets every other mode run normally.
            _harmony.Patch(
                AccessTools.Method(typeof(BaseGameMode), nameof(BaseGameMode.OnEnterPlacementState)),
                prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(OnEnterPlacementStatePrefix)));

            Debug.Log("[Caldalin] BattleRestartPatches: 主机控制战斗结束与返回放置");
        }

        /// <summary>
        /// Returning false skips the game's own end-battle logic. Pure clients are always blocked,
        /// a process that is neither client nor server keeps the original, and the host either asks
        /// for confirmation mid-battle or continues after the match.
        /// </summary>
        private static bool RequestEndBattlePrefix(OnlineMultiplayerGameMode __instance)
        {
            // A client that is not also the server is swallowed silently, so only the host can end
            // a battle.
            if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
                return false;

            // This is reached when neither flag is set, for example when no session is running,
            // and the original method then runs.
            if (!BoltNetwork.IsServer)
                return true;

            // 战斗中被主机请求结束：不通知其他人，由主机决定
            if (IsBattleInProgress(__instance))
            {
                // While the dialog is already open, repeated presses do nothing.
                if (!_restartConfirmOpen)
                    ShowRestartConfirm(__instance);
                return false;
            }

            // 结果界面倒计时仍走本方法时，复用与 OnCountDownTimerEnded 相同逻辑
            ContinueAfterMatch(__instance);
            // In both host branches the original is suppressed.
            return false;
        }

        /// <summary>
        /// 战斗结束后：战役可由主机继续则继续，否则返回放置。
        /// </summary>
        private static void ContinueAfterMatch(OnlineMultiplayerGameMode gameMode)
        {
            // The campaign continuation gets the first chance. Only when it returns false does the
            // host fall back to placement.
            if (!CampaignModeSystem.TryHostContinueAfterWin(gameMode))
                HostReturnToPlacement(gameMode);
        }

        private static bool IsBattleInProgress(OnlineMultiplayerGameMode gameMode)
        {
            // A match that is already over counts as not in progress even while the state is still
            // Battle, so presses on the result screen fall through to ContinueAfterMatch.
            if (gameMode == null || gameMode.MatchOver)
                return false;

            // Without a GameStateManager the battle is treated as not running.
            var stateMgr = ServiceLocator.GetService<GameStateManager>();
            return stateMgr != null && stateMgr.GameState == GameState.Battle;
        }

        private static void ShowRestartConfirm(OnlineMultiplayerGameMode gameMode)
        {
            // If there is no modal panel, the host returns to placement at once without asking.
            var modalPanel = ServiceLocator.GetService<ModalPanel>();
            if (modalPanel == null)
            {
                HostReturnToPlacement(gameMode);
                return;
            }

            // Both callbacks and the catch block clear the flag. Only "yes" and a failed dialog go
            // on to HostReturnToPlacement, and "no" just closes the dialog.
            _restartConfirmOpen = true;
            try
            {
                modalPanel.Choice(string.Empty,
                    ModL10n.T("restart_battle_confirm"),
                    delegate
                    {
                        _restartConfirmOpen = false;
                        HostReturnToPlacement(gameMode);
                    },
                    delegate
                    {
                        _restartConfirmOpen = false;
                    },
                    ModL10n.T("yes"),
                    ModL10n.T("no"));
            }
            catch (Exception ex)
            {
                // If opening the dialog throws, the flag is reset so later presses still work, and
                // the restart goes ahead without confirmation.
                _restartConfirmOpen = false;
                Debug.LogWarning("[Caldalin] 重启确认弹窗失败: " + ex.Message);
                HostReturnToPlacement(gameMode);
            }
        }

        /// <summary>
        /// HostReturnToPlacement calls this first, so a dialog still on screen when placement is
        /// reached by another path, such as the countdown ending, is dismissed. The flag is cleared
        /// even if no ModalPanel is found.
        /// </summary>
        private static void CloseRestartConfirmIfOpen()
        {
            if (!_restartConfirmOpen)
                return;

            _restartConfirmOpen = false;
            var modalPanel = ServiceLocator.GetService<ModalPanel>();
            modalPanel?.ForcePopUpClose();
        }

        /// <summary>
        /// Passes the team that won to CampaignModeSystem when the match starts ending.
        /// </summary>
        private static void BeginEndingMatchPostfix(Team winningTeam)
        {
            CampaignModeSystem.NotifyWinner(winningTeam);
        }

        /// <summary>
        /// 结果界面倒计时结束后，官方直接 EnterPlacementState（经常卡结算界面）。
        /// 主机改走 ContinueAfterMatch。
        /// </summary>
        private static void OnCountDownTimerEndedPostfix(OnlineMultiplayerGameMode __instance)
        {
            // Acts only on the host of a running Bolt session.
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer || __instance == null)
                return;

            // The match must already be over. Otherwise the countdown did not come from the result
            // screen.
            if (!__instance.MatchOver)
                return;

            var stateMgr = ServiceLocator.GetService<GameStateManager>();
            // If the state has already left Battle, nothing is done, so the continuation does not
            // run a second time.
            if (stateMgr == null || stateMgr.GameState != GameState.Battle)
                return;

            ContinueAfterMatch(__instance);
        }

        /// <summary>
        /// 主机已改走 HostReturnToPlacement；客机仍会调用 SetReadyForPlacement，必须跳过，
        /// 否则会与主机的放置切换叠加导致客机卡「准备中」。
        /// </summary>
        private static bool SetReadyForPlacementPrefix()
        {
            // Skips the original whenever Bolt is running, on host and client alike. Offline play
            // keeps the stock behaviour.
            return !BoltNetwork.IsRunning;
        }

        /// <summary>
        /// 联机时若本地已处于放置状态，跳过官方 ServerStartPlacement，避免重复进入放置。
        /// </summary>
        private static bool ServerStartPlacementPrefix()
        {
            // Outside a session, or without a state manager, the original always runs.
            if (!BoltNetwork.IsRunning)
                return true;

            var stateMgr = ServiceLocator.GetService<GameStateManager>();
            if (stateMgr == null)
                return true;

            // Returns false (skip) only when the state is already Placement.
            return stateMgr.GameState != GameState.Placement;
        }

        /// <summary>
        /// 自战斗结算返回放置时（客机），立即拉回 1x 时间，
        /// 避免结算界面仍留 chargeTime 时游戏变快、主机必须暂停/继续才能恢复。
        /// </summary>
        private static void OnlineOnEnterPlacementStatePostfix()
        {
            // Only online clients whose previous state was Battle get their time reset here.
            if (!ShouldFastReturnFromBattle())
                return;

            RestoreTimeImmediate();
        }

        private static bool ShouldFastReturnFromBattle()
        {
            // The host and offline play always get false, so the fast-return path is for clients
            // only.
            if (IsOnlineClient())
            {
                var stateMgr = ServiceLocator.GetService<GameStateManager>();
                return stateMgr != null && stateMgr.PreviousGameState == GameState.Battle;
            }

            return false;
        }

        private static void RestoreTimeImmediate()
        {
            // Clears any lock and pause and calls SetState with 1f and 0f. The Bolt time-scale
            // override is set even when there is no time service.
            var timeService = ServiceLocator.GetService<ITimeService>();
            if (timeService != null)
            {
                timeService.Unlock();
                timeService.UnPause();
                timeService.SetState(1f, 0f, true);
            }

            BoltRuntimeSettings.instance.overrideTimeScale = true;
        }

        private static void ResetCountdown()
        {
            // Leaves the countdown idle but allowed to start again, with elapsed and remaining
            // time at zero, ready for the next battle.
            var cd = ServiceLocator.GetService<CountdownTimerService>();
            if (cd != null)
            {
                cd.countingDown = false;
                cd.canCountDown = true;
                cd.elapsedTime = 0f;
                cd.timeLeft = 0f;
            }
        }

        /// <summary>
        /// 主机单方：先把本地对局收尾到放置状态，再广播 StartPlacement 让客机自行对齐。
        /// </summary>
        internal static void HostReturnToPlacement(OnlineMultiplayerGameMode gameMode)
        {
            // The dialog is closed before the early-return checks, so it is dismissed even when
            // the method then does nothing.
            CloseRestartConfirmIfOpen();

            if (!BoltNetwork.IsServer || gameMode == null)
                return;

            var stateMgr = ServiceLocator.GetService<GameStateManager>();
            // If the host is already in placement it returns here, so a second call from the
            // countdown and the button together neither re-enters placement nor broadcasts again.
            if (stateMgr != null && stateMgr.GameState == GameState.Placement)
                return;

            // The order is cleanup, then local placement, then broadcast, so clients receive the
            // event only after the host's state is already Placement.
            CleanupBattleEndForReturnToPlacement(gameMode);

            stateMgr?.EnterPlacementState();

            // Sent reliable and ordered to every client. Clients then align themselves in
            // OnEventStartPlacementPrefix.
            var ev = StartPlacementEvent.Create(GlobalTargets.AllClients, ReliabilityModes.ReliableOrdered);
            ev.Send();
        }

        /// <summary>
        /// 比半秒继续更轻的清理：只做放置必需的时间/倒计时/比赛标记，
        /// 不自动打开发布面板（由玩家自行点开发布）。
        /// </summary>
        internal static void CleanupBattleEndForReturnToPlacement(OnlineMultiplayerGameMode gameMode)
        {
            // Both the host (from HostReturnToPlacement) and clients (from
            // OnEventStartPlacementPrefix) use this.
            if (gameMode == null)
                return;

            gameMode.Unsubscribe();
            ResetCountdown();

            // Clearing MatchOver means IsBattleInProgress and the countdown postfix treat the next
            // battle as fresh.
            gameMode.MatchOver = false;
            gameMode.CurtainController?.OpenCurtains();
            gameMode.SetTimeToPaused(false);

            RestoreTimeImmediate();

            var bc = ServiceLocator.GetService<NetworkBattleController>();
            if (bc != null)
            {
                bc.m_battleStarted = false;
                var phase = bc.Phase;
                // The phase is rewound to PreMatch only from WaitingForPlayers or EndingMatch. Any
                // other phase is left as it is.
                if (phase == NetworkGamePhase.WaitingForPlayers ||
                    phase == NetworkGamePhase.EndingMatch)
                {
                    bc.SetPhase(NetworkGamePhase.PreMatch);
                }
            }
        }

        /// <summary>
        /// 官方在 Battle 状态下收到 StartPlacement 时不会执行放置。客机收到后主动对齐。
        /// 收到开局放置时仅在「本地仍在 Battle」时清理结算状态。
        /// </summary>
        private static void OnEventStartPlacementPrefix()
        {
            // Only clients act, and only while their local state is still Battle. In every other
            // case the stock handler runs unchanged.
            if (IsOnlineClient())
            {
                // 主机已进放置、客机仍标在 Battle → 对齐
                var gameMode = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode as OnlineMultiplayerGameMode;
                if (gameMode != null)
                {
                    var stateMgr = ServiceLocator.GetService<GameStateManager>();
                    if (stateMgr != null && stateMgr.GameState == GameState.Battle)
                    {
                        Debug.Log("[Caldalin] 客机收到 StartPlacementEvent（自战斗返回），清理结算状态");
                        CleanupBattleEndForReturnToPlacement(gameMode);
                        // The camera snap happens only on this client return path.
                        ForceSnapPlacementCamera();
                    }
                }
            }
        }

        /// <summary>
        /// 自战斗返回放置时，跳过官方 TaskSequencer（内含相机/音乐/地形等异步链）。
        /// 直接做放置必需的清理。
        /// </summary>
        private static bool OnEnterPlacementStatePrefix(BaseGameMode __instance)
        {
            // Uses the same client-back-from-battle test as the time postfix. The host, offline
            // play and other transitions run the full stock sequence.
            if (!ShouldFastReturnFromBattle())
                return true;
            if (!(__instance is OnlineMultiplayerGameMode))
                return true;

            Debug.Log("[Caldalin] 客机自战斗返回放置: 跳过 TaskSequencer");

            var teamLayouts = __instance.TeamLayouts;
            if (teamLayouts != null)
            {
                // The keys are copied into a list first, so clearing the layouts cannot disturb
                // the enumeration of m_layouts.
                var teams = System.Linq.Enumerable.ToList(teamLayouts.m_layouts.Keys);
                foreach (var team in teams)
                    teamLayouts.ClearTeamLayout(team, true);
            }

            __instance.ResetMatchVariables();
            __instance.BattleBudget?.ResetBudgetAll();
            __instance.Brush?.OnEnterPlacementState();
            // Returning false skips the original OnEnterPlacementState, task sequence included.
            return false;
        }

        private static bool IsOnlineClient()
        {
            // A process that is both client and server, such as the host, does not count as an
            // online client.
            return BoltNetwork.IsRunning && BoltNetwork.IsClient && !BoltNetwork.IsServer;
        }

        /// <summary>
        /// 客机自战斗返回：相机停在自由视角/世界高处，套 Lerp(0.33) 会拖很久。
        /// 这里立即拉回放置俯视（用相机记录的放置起点）。
        /// </summary>
        private static void ForceSnapPlacementCamera()
        {
            // Uses the first placement camera found; if there is none, nothing happens.
            var camera = UnityEngine.Object.FindObjectOfType<SandboxPlacementCamera>();
            if (camera == null)
                return;

            // Stopping the coroutines and clearing both flags cancels any movement or rotation
            // reset that is still running.
            camera.StopAllCoroutines();
            camera.m_isGoingToPos = false;
            camera.IsResettingRotation = false;

            // The position is pinned only when leaving free look. Otherwise just the flags above
            // are cleared and the camera stays where it is.
            if (camera.IsInFreeLook())
            {
                camera.ExitFreeLook();
                // ExitFreeLook 会转 MovingToPos + Lerp，再钉一次起点
                camera.m_isGoingToPos = false;
                camera.transform.position = camera.cameraPlacementStartPosition;
            }
        }
    }
}
