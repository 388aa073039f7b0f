/*
 * Reworks the end of an online battle so the room goes back to placement without leaving the
 * session. ApplyPatches hooks several game-mode and network-controller methods with Harmony, and
 * installs each hook only when its reflected method is found. On the host, Tab either opens a
 * yes/no modal or calls HostReturnToPlacement. That method resets match state, enters placement
 * locally and then sends StartPlacementEvent to the other peers. Clients run the same cleanup when
 * that event arrives during battle, and they skip the sequencer path of OnEnterPlacementState. The
 * static _restartConfirmOpen flag is shared by the Tab handler, the modal callbacks and
 * CloseRestartConfirmIfOpen.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.Services;
using Photon.Bolt;
using TFBG;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 主机战斗中按 Tab 确认「重启战斗」：不退出房间，复用现有 StartPlacement 门控重开。
    /// </summary>
    internal static class BattleRestartPatches
    {
        private static Harmony _harmony;
        /// <summary>
        /// True while the restart modal is showing. It is cleared by either button, by a failure to
        /// open the modal, or by CloseRestartConfirmIfOpen.
        /// </summary>
        private static bool _restartConfirmOpen;

        /// <summary>
        /// Compiled by-reference accessor to the private m_battleStarted field. Cleanup can assign
        /// it directly without a reflection lookup on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<NetworkBattleController, bool> BattleStarted =
            AccessTools.FieldRefAccess<NetworkBattleController, bool>("m_battleStarted");

        /// <summary>
        /// Every target is looked up by name. A method that is absent is simply left unpatched,
        /// with no error, and the remaining patches are still applied.
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.BattleRestart");

            var method1 = AccessTools.Method(typeof(OnlineMultiplayerGameMode), "RequestEndBattle");
            if (method1 != null)
            {
                _harmony.Patch(method1,
                    prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(RequestEndBattlePrefix)));
            }

            var method2 = AccessTools.Method(typeof(OnlineMultiplayerGameMode), "BeginEndingMatch");
            if (method2 != null)
            {
                _harmony.Patch(method2,
                    postfix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(BeginEndingMatchPostfix)));
            }

            var mStart = AccessTools.Method(typeof(OnlineMultiplayerGameMode), "OnCountDownTimerEnded");
            if (mStart != null)
            {
                // Online, the countdown's end handler is skipped completely. The log message
                // describes this as disabling the 10-second wait.
                _harmony.Patch(mStart, prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(OnCountDownTimerEndedPrefix)));
                Debug.Log("[Caldalin] 已Patch OnlineMultiplayerGameMode.OnCountDownTimerEnded (禁用10秒等待)");
            }

            var mSet = AccessTools.Method(typeof(NetworkBattleController), "SetReadyForPlacement");
            if (mSet != null)
            {
                // With this suppressed online, the way back to placement is HostReturnToPlacement
                // plus StartPlacementEvent.
                _harmony.Patch(mSet, prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(SetReadyForPlacementPrefix)));
                Debug.Log("[Caldalin] 已Patch NetworkBattleController.SetReadyForPlacement (禁用原版自动回放置)");
            }

            var mServer = AccessTools.Method(typeof(NetworkBattleController), "ServerStartPlacement");
            if (mServer != null)
            {
                _harmony.Patch(mServer, prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(ServerStartPlacementPrefix)));
                Debug.Log("[Caldalin] 已Patch NetworkBattleController.ServerStartPlacement (防重复延迟广播)");
            }

            var mOnlineEnter = AccessTools.Method(typeof(OnlineMultiplayerGameMode), "OnEnterPlacementState");
            if (mOnlineEnter != null)
            {
                _harmony.Patch(mOnlineEnter,
                    postfix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(OnlineOnEnterPlacementStatePostfix)));
            }

            var mAbort = AccessTools.Method(typeof(NetworkBattleController), "OnLocalOrRemotePrematurelyEndedBattle");
            if (mAbort != null)
            {
                _harmony.Patch(mAbort, prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(OnLocalOrRemotePrematurelyEndedBattlePrefix)));
            }

            // The parameter type array selects the OnEvent overload that takes
            // StartPlacementEvent.
            var mOnEvent = AccessTools.Method(typeof(NetworkBattleController), "OnEvent", new[] { typeof(StartPlacementEvent) });
            if (mOnEvent != null)
            {
                _harmony.Patch(mOnEvent,
                    prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(OnEventStartPlacementPrefix)));
                Debug.Log("[Caldalin] 已Patch NetworkBattleController.OnEvent(StartPlacementEvent)");
            }

            var mBaseEnter = AccessTools.Method(typeof(BaseGameMode), "OnEnterPlacementState");
            if (mBaseEnter != null)
            {
                // This is patched on BaseGameMode, so the prefix sees every game mode and narrows
                // to OnlineMultiplayerGameMode itself.
                _harmony.Patch(mBaseEnter,
                    prefix: new HarmonyMethod(typeof(BattleRestartPatches), nameof(OnEnterPlacementStatePrefix)));
                Debug.Log("[Caldalin] 已Patch BaseGameMode.OnEnterPlacementState (战斗返回时跳过序列器)");
            }

            Debug.Log("[Caldalin] BattleRestartPatches: 主机 Tab 战斗中确认重启");
        }

        /// <summary>
        /// Tab handler. An online client never runs the original, so it cannot abandon the fight.
        /// On the host, a battle in progress asks for confirmation; otherwise the campaign may
        /// continue after a win, else everyone returns to placement. Returning false also lets later
        /// prefixes see that the original is skipped. When neither client nor server, the original
        /// runs.
        /// </summary>
        private static bool RequestEndBattlePrefix(OnlineMultiplayerGameMode __instance, bool __runOriginal)
        {
            // --- 客机逻辑：完全拦截战斗放弃 ---
            if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
            {
                __runOriginal = false;
                return false; // 拦截 Tab 退出战斗
            }

            // --- 主机逻辑：战斗中按 Tab ---
            if (BoltNetwork.IsServer)
            {
                // A second Tab while the modal is already up is swallowed, so no second modal is
                // stacked.
                if (_restartConfirmOpen && IsBattleInProgress(__instance))
                {
                    __runOriginal = false;
                    return false;
                }

                // This check comes before the campaign check, so during a live fight the campaign
                // continue path is never reached.
                if (IsBattleInProgress(__instance))
                {
                    ShowRestartConfirm(__instance);
                    __runOriginal = false;
                    return false;
                }

                // When the campaign does not take over, the host falls through to returning
                // everyone to placement.
                if (CampaignModeSystem.TryHostContinueAfterWin(__instance))
                {
                    __runOriginal = false;
                    return false;
                }

                HostReturnToPlacement(__instance);
                __runOriginal = false;
                return false;
            }

            return true;
        }

        // 判断战斗是否真正进行中（排除战斗前准备/未开局/已结束）
        private static bool IsBattleInProgress(OnlineMultiplayerGameMode gameMode)
        {
            // MatchOver is checked first. A battle whose end has been declared counts as finished
            // even while the state machine still reports BattleState. A missing GameStateManager
            // also yields false.
            if (gameMode == null || gameMode.MatchOver)
            {
                return false;
            }
            var gsm = ServiceLocator.GetService<GameStateManager>();
            return gsm != null && gsm.GameState == GameState.BattleState;
        }

        private static void ShowRestartConfirm(OnlineMultiplayerGameMode gameMode)
        {
            var modal = ServiceLocator.GetService<ModalPanel>();
            // Without a ModalPanel, the restart happens at once instead of asking for
            // confirmation.
            if (modal == null)
            {
                HostReturnToPlacement(gameMode);
                return;
            }

            // The flag is raised before the modal opens, so a Tab press while it is visible hits
            // the early return in RequestEndBattlePrefix.
            _restartConfirmOpen = true;
            try
            {
                modal.Choice(string.Empty, "是否要重启战斗", delegate
                {
                    _restartConfirmOpen = false;
                    HostReturnToPlacement(gameMode);
                }, delegate
                {
                    _restartConfirmOpen = false;
                }, new[] { "是", "否" });
            }
            catch (Exception ex)
            {
                // If Choice throws, the flag is reset and the restart goes ahead without
                // confirmation.
                _restartConfirmOpen = false;
                Debug.LogWarning("[Caldalin] 重启确认弹窗失败: " + ex.Message);
                HostReturnToPlacement(gameMode);
            }
        }

        /// <summary>
        /// The panel is closed only when this class's flag says the restart modal is open. The flag
        /// is cleared before ForcePopUpClose, so it is reset even if that call throws.
        /// </summary>
        private static void CloseRestartConfirmIfOpen()
        {
            if (!_restartConfirmOpen)
            {
                return;
            }
            _restartConfirmOpen = false;
            try
            {
                ServiceLocator.GetService<ModalPanel>()?.ForcePopUpClose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reports the winner to CampaignModeSystem in every mode. While Bolt runs, it then
        /// unsubscribes the game mode and the countdown timer service. If the first unsubscribe
        /// throws, the second is skipped and the error is ignored.
        /// </summary>
        private static void BeginEndingMatchPostfix(OnlineMultiplayerGameMode __instance, Team winningTeam)
        {
            CampaignModeSystem.NotifyWinner(winningTeam);

            if (!BoltNetwork.IsRunning || __instance == null)
            {
                return;
            }

            try
            {
                __instance.Unsubscribe();
                ServiceLocator.GetService<CountdownTimerService>()?.Unsubscribe();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Online, the original never runs; offline it runs unchanged.
        /// </summary>
        private static bool OnCountDownTimerEndedPrefix(bool __runOriginal)
        {
            if (!BoltNetwork.IsRunning)
            {
                return true;
            }

            __runOriginal = false;
            return false;
        }

        private static bool SetReadyForPlacementPrefix(bool __runOriginal)
        {
            if (!BoltNetwork.IsRunning)
            {
                return true;
            }

            __runOriginal = false;
            return false;
        }

        /// <summary>
        /// Skips ServerStartPlacement when the local state is already PlacementState, for example
        /// after HostReturnToPlacement has called EnterPlacementState. This keeps placement from
        /// being started a second time.
        /// </summary>
        private static bool ServerStartPlacementPrefix(bool __runOriginal)
        {
            if (!BoltNetwork.IsRunning)
            {
                return true;
            }
            var gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm != null && gsm.GameState == GameState.PlacementState)
            {
                __runOriginal = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after the online mode's own OnEnterPlacementState. On a client coming back from
        /// battle, it puts time back to normal.
        /// </summary>
        private static void OnlineOnEnterPlacementStatePostfix(OnlineMultiplayerGameMode __instance)
        {
            if (ShouldFastReturnFromBattle())
            {
                RestoreTimeImmediate();
            }
        }

        /// <summary>
        /// True only on a pure client whose previous game state was BattleState.
        /// </summary>
        private static bool ShouldFastReturnFromBattle()
        {
            if (!IsOnlineClient())
            {
                return false;
            }
            var gsm = ServiceLocator.GetService<GameStateManager>();
            return gsm != null && gsm.PreviousGameState == GameState.BattleState;
        }

        /// <summary>
        /// Unlocks and unpauses the time service, sets its state, and turns on Bolt's
        /// overrideTimeScale. Any exception, including a missing BoltRuntimeSettings instance,
        /// silently skips the remaining steps.
        /// </summary>
        private static void RestoreTimeImmediate()
        {
            try
            {
                ITimeService timeService = ServiceLocator.GetService<ITimeService>();
                timeService?.Unlock();
                timeService?.UnPause();
                timeService?.SetState(1f, 0f, true);
                BoltRuntimeSettings.instance.overrideTimeScale = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes the restart modal first in every case, even on a client or with a null game mode.
        /// On the server it returns early when already in PlacementState, so repeated calls do
        /// nothing. Otherwise it cleans up, enters placement locally, and only then sends
        /// StartPlacementEvent reliably and in order to all other connections.
        /// </summary>
        internal static void HostReturnToPlacement(OnlineMultiplayerGameMode gameMode)
        {
            CloseRestartConfirmIfOpen();

            if (!BoltNetwork.IsServer || gameMode == null)
            {
                return;
            }

            var gsm = ServiceLocator.GetService<GameStateManager>();
            if (gsm != null && gsm.GameState == GameState.PlacementState)
            {
                return;
            }

            CleanupBattleEndForReturnToPlacement(gameMode);

            gsm?.EnterPlacementState();

            try
            {
                StartPlacementEvent.Create(GlobalTargets.Others, ReliabilityModes.ReliableOrdered)?.Send();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 主机返回放置失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Used by both host and client. Each step has its own try block, so one failure does not
        /// stop the rest. Subscriptions are detached first, then MatchOver is cleared, the curtains
        /// are opened and time is unpaused via reflection, and time is restored. Finally the
        /// network controller's battle flag and phase are reset. Without a NetworkBattleController,
        /// the controller steps are skipped.
        /// </summary>
        internal static void CleanupBattleEndForReturnToPlacement(OnlineMultiplayerGameMode gameMode)
        {
            if (gameMode == null)
            {
                return;
            }

            try
            {
                ServiceLocator.GetService<CountdownTimerService>()?.Unsubscribe();
            }
            catch
            {
            }

            try
            {
                gameMode.Unsubscribe();
            }
            catch
            {
            }

            gameMode.MatchOver = false;

            try
            {
                // CurtainController is read from BaseGameMode, and OpenCurtains is looked up on
                // the runtime type of that value. A null value or a missing method leaves the null
                // chain doing nothing.
                var cc = AccessTools.Property(typeof(BaseGameMode), "CurtainController")?.GetValue(gameMode);
                AccessTools.Method(cc?.GetType(), "OpenCurtains")?.Invoke(cc, null);
            }
            catch
            {
            }

            try
            {
                AccessTools.Method(typeof(OnlineMultiplayerGameMode), "SetTimeToPaused")?.Invoke(gameMode, new object[] { false });
            }
            catch
            {
            }

            RestoreTimeImmediate();

            NetworkBattleController net = ServiceLocator.GetService<NetworkBattleController>();
            if (net == null)
            {
                return;
            }

            try
            {
                BattleStarted(net) = false;
            }
            catch
            {
            }

            try
            {
                NetworkGamePhase phase = net.Phase;
                // Only Fight and Ended are moved back to Waiting; any other phase is left as it
                // is.
                if (phase == NetworkGamePhase.Fight || phase == NetworkGamePhase.Ended)
                {
                    typeof(NetworkBattleController)
                        .GetMethod("SetPhase", BindingFlags.NonPublic | BindingFlags.Instance)
                        ?.Invoke(net, new object[] { NetworkGamePhase.Waiting });
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Runs before the controller handles StartPlacementEvent and returns void, so the original
        /// handler still runs afterwards. Only a pure client that is still in BattleState cleans up
        /// the finished battle and snaps the camera.
        /// </summary>
        private static void OnEventStartPlacementPrefix()
        {
            if (!IsOnlineClient())
            {
                return;
            }

            try
            {
                OnlineMultiplayerGameMode gm = ServiceLocator.GetService<GameModeService>()?.CurrentGameMode
                    as OnlineMultiplayerGameMode;
                if (gm != null)
                {
                    var gsm = ServiceLocator.GetService<GameStateManager>();
                    if (gsm != null && gsm.GameState == GameState.BattleState)
                    {
                        Debug.Log("[Caldalin] 客机收到 StartPlacementEvent（自战斗返回），清理结算状态");
                        CleanupBattleEndForReturnToPlacement(gm);
                        ForceSnapPlacementCamera();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] StartPlacementEvent 清理结算状态失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 客机从战斗返回放置时，跳过会播放计时/轨道镜头的 TaskSequencer 路径。
        /// 战斗保留原版完整流程；回放置改为即时收尾。
        /// </summary>
        private static bool OnEnterPlacementStatePrefix(BaseGameMode __instance, bool __runOriginal)
        {
            if (!ShouldFastReturnFromBattle())
            {
                return true;
            }

            if (!(__instance is OnlineMultiplayerGameMode gameMode))
            {
                return true;
            }

            Debug.Log("[Caldalin] 客机自战斗返回放置: 跳过 TaskSequencer");
            FastFinishClientPlacementSetup(gameMode);
            __runOriginal = false;
            return false;
        }

        /// <summary>
        /// Performs the pieces of placement entry this code keeps for the skipped sequencer path.
        /// It resets match variables by reflection, resets all budgets and notifies the brush. A
        /// null budget or brush is skipped.
        /// </summary>
        private static void FastFinishClientPlacementSetup(OnlineMultiplayerGameMode gameMode)
        {
            AccessTools.Method(typeof(BaseGameMode), "ResetMatchVariables")?.Invoke(gameMode, null);
            gameMode.BattleBudget?.ResetBudgetAll();
            gameMode.Brush?.OnEnterPlacementState();
        }

        private static bool IsOnlineClient()
        {
            return BoltNetwork.IsRunning && BoltNetwork.IsClient && !BoltNetwork.IsServer;
        }

        /// <summary>
        /// 取消撤军/战败镜头的游戏内插值，立即回到放置镜头。
        /// </summary>
        private static void ForceSnapPlacementCamera()
        {
            try
            {
                var cam = UnityEngine.Object.FindObjectOfType<SandboxPlacementCamera>();
                if (cam == null)
                {
                    return;
                }

                // Stopping the coroutines ends any running camera move. The moving and
                // rotation-reset flags are then cleared so neither reads as still in progress.
                cam.StopAllCoroutines();
                AccessTools.Field(typeof(SandboxPlacementCamera), "m_isGoingToPos")?.SetValue(cam, false);
                AccessTools.Field(typeof(SandboxPlacementCamera), "<IsResettingRotation>k__BackingField")?.SetValue(cam, false);

                if (cam.IsInFreeLook())
                {
                    AccessTools.Method(typeof(SandboxPlacementCamera), "ExitFreeLook")?.Invoke(cam, null);
                    // m_isGoingToPos is cleared again after ExitFreeLook. The camera then jumps to
                    // its stored start position when that field holds a Vector3.
                    AccessTools.Field(typeof(SandboxPlacementCamera), "m_isGoingToPos")?.SetValue(cam, false);
                    var start = AccessTools.Field(typeof(SandboxPlacementCamera), "cameraPlacementStartPosition")?.GetValue(cam);
                    if (start is Vector3 pos)
                    {
                        cam.transform.position = pos;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Always returns true, so the original runs unchanged.
        /// </summary>
        private static bool OnLocalOrRemotePrematurelyEndedBattlePrefix(NetworkBattleController __instance, bool __runOriginal)
        {
            return true;
        }
    }
}
