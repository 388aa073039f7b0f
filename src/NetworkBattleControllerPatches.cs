/*
 * Hooks the game's networked battle controller and game-state manager with Harmony so that ready
 * flags are kept for every team, not only Attacker and Defender, and so that the start of a battle
 * is gated and kept in step between host and clients. ApplyPatches must run once to install the
 * hooks: first on the manager's Enter*State methods and GameState setter, then on the controller's
 * readiness, start and event handlers. All hooks share three static pieces of state: the per-team
 * ready dictionary, the client's start-event-received flag and the host's start-confirmed flag.
 * Entering placement state resets both flags and, in an online session, clears the dictionary. The
 * host's button press sets its confirmation and calls ServerStartBattle, whose prefix broadcasts
 * StartBattleEvent and runs StartBattle locally. Clients start their battle from that event's
 * postfix and check the resulting state after a delay.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.GameState;
using TFBGames;
using UnityEngine;
using Photon.Bolt;

namespace Caldalin
{
    /// <summary>
    /// 修补 NetworkBattleController 以支持 16 个玩家（8v8）
    /// 独立存储每个team的准备状态，绕过游戏原版NetworkBattleController的限制
    /// </summary>
    static class NetworkBattleControllerPatches
    {
        // 独立存储每个team的准备状态，绕过游戏的限制
        private static readonly Dictionary<Team, bool> multiPlayerReadyStates = new Dictionary<Team, bool>();

        // 【关键修复】跟踪客户端是否已收到 StartBattleEvent
        // 如果没有收到 StartBattleEvent，就不应该调用 StartBattle
        // 这可以防止玩家在战斗中途加入时，客户端错误地启动战斗
        private static bool hasReceivedStartBattleEvent = false;

        // 【联机修复】主机最终开战确认标记
        // 解决"主机可点开战"问题：主机点击开战时必须独立于客户端准备状态
        // EnterPlacementState 时清零，ServerStartBattlePrefix 检查此标记
        private static bool hostHasConfirmedStart = false;

        // PlayerIsReadyChanged 事件字段，用于手动触发事件通知 UI
        private static readonly FieldInfo PlayerIsReadyChangedField = AccessTools.Field(
            typeof(NetworkBattleController), "PlayerIsReadyChanged");

        /// <summary>
        /// 应用所有 NetworkBattleController 补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // Every hook below is registered under this one Harmony id. Each hook is installed
            // only if its target is found by name, so a missing game member leaves out just that
            // hook; some branches log a warning and others log nothing.
            var harmony = new Harmony("Caldalin.NetworkBattleController");

            // 首先Patch GameStateManager 的状态切换方法
            try
            {
                // 在运行时查找 GameStateManager 类型
                var assembly = AssemblyHelper.GetGameAssembly();
                // The manager type is looked up by full name first. If GetType returns null, the
                // loop below scans every type in the assembly. If the assembly itself is null, the
                // type stays null and only the warning in the final else is logged.
                Type gameStateManagerType = assembly?.GetType("Landfall.TABS.GameState.GameStateManager");
                if (gameStateManagerType == null && assembly != null)
                {
                    // GetType 失败时，遍历所有类型查找
                    foreach (var type in assembly.GetTypes())
                    {
                        // Both the simple name and the namespace must match, so a same-named type
                        // in another namespace is not taken. The first match ends the scan.
                        if (type.Name == "GameStateManager" && type.Namespace == "Landfall.TABS.GameState")
                        {
                            gameStateManagerType = type;
                            UnityEngine.Debug.Log($"[Caldalin] 通过搜索找到 GameStateManager 类型: {type.FullName}");
                            break;
                        }
                    }
                }
                
                if (gameStateManagerType != null)
                {
                    // EnterBattleStatePrefix turns repeat calls into no-ops. On the host, it also
                    // sends StartBattleEvent when battle state is entered from placement without
                    // the battle having been marked started.
                    var enterBattleStateMethod = AccessTools.Method(gameStateManagerType, "EnterBattleState");
                    if (enterBattleStateMethod != null)
                    {
                        harmony.Patch(
                            original: enterBattleStateMethod,
                            prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(EnterBattleStatePrefix))
                        );
                        UnityEngine.Debug.Log("[Caldalin] 已Patch GameStateManager.EnterBattleState");
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("[Caldalin] 无法找到 GameStateManager.EnterBattleState 方法");
                    }
                    
                    // Patch EnterPlacementState 防止重复调用（原版 PostLobbyState.Pulse 每帧无条件调用）
                    var enterPlacementMethod = AccessTools.Method(gameStateManagerType, "EnterPlacementState");
                    if (enterPlacementMethod != null)
                    {
                        // EnterPlacementState gets a second hook, a postfix, near the end of this
                        // method. The prefix registered here also resets the host and client start
                        // flags and clears leftover network phases on a real entry.
                        harmony.Patch(
                            original: enterPlacementMethod,
                            prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(EnterPlacementStatePrefix))
                        );
                        UnityEngine.Debug.Log("[Caldalin] 已Patch GameStateManager.EnterPlacementState (防重复)");
                    }
                    
                    // Patch EnterNoneState（防止重复）
                    var enterNoneMethod = AccessTools.Method(gameStateManagerType, "EnterNoneState");
                    // EnterNoneStatePrefix only skips calls made while already in NoneState; it
                    // has no network logic.
                    if (enterNoneMethod != null)
                    {
                        harmony.Patch(
                            original: enterNoneMethod,
                            prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(EnterNoneStatePrefix))
                        );
                        UnityEngine.Debug.Log("[Caldalin] 已Patch GameStateManager.EnterNoneState (防重复)");
                    }
                    
                    // 添加调试日志：监控游戏状态变化
                    var gameStateProperty = AccessTools.Property(gameStateManagerType, "GameState");
                    if (gameStateProperty != null)
                    {
                        // GetSetMethod(true) also returns a non-public setter, so a private or
                        // internal setter is still hooked. The postfix only logs state changes
                        // while a Bolt session runs.
                        var setter = gameStateProperty.GetSetMethod(true);
                        if (setter != null)
                        {
                            var postfix = new HarmonyMethod(typeof(NetworkBattleControllerPatches), 
                                nameof(GameStateSetterPostfix));
                            harmony.Patch(
                                original: setter,
                                postfix: postfix
                            );
                            UnityEngine.Debug.Log("[Caldalin] 已Patch GameStateManager.GameState setter");
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning("[Caldalin] 无法找到 GameStateManager.GameState setter 方法");
                        }
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("[Caldalin] 无法找到 GameStateManager.GameState 属性");
                    }
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[Caldalin] 无法找到 GameStateManager 类型");
                }
            }
            catch (Exception ex)
            {
                // An exception from the type lookup or from patching the manager ends only this
                // block; the controller hooks below are still attempted.
                UnityEngine.Debug.LogWarning($"[Caldalin] 无法Patch GameStateManager: {ex.Message}\n{ex.StackTrace}");
            }

            // Patch IsPlayerReady - 返回我们存储的值
            var isPlayerReadyMethod = AccessTools.Method(typeof(NetworkBattleController), "IsPlayerReady");
            // IsPlayerReadyPrefix always returns false, so the game's own IsPlayerReady body never
            // runs once this hook is in place. Every readiness query is answered from the shared
            // dictionary.
            if (isPlayerReadyMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(IsPlayerReadyPrefix));
                harmony.Patch(original: isPlayerReadyMethod, prefix: prefix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch NetworkBattleController.IsPlayerReady");
            }

            // Patch SetTeamIsReady - 通过postfix确保我们的存储始终更新
            var setTeamIsReadyMethod = AccessTools.Method(typeof(NetworkBattleController), "SetTeamIsReady",
                new Type[] { typeof(Team), typeof(bool) });
            // SetTeamIsReady is matched by its (Team, bool) signature. The same method gets a
            // prefix further down. Harmony runs postfixes even when a prefix skips the original,
            // so this postfix still fires for extra teams.
            if (setTeamIsReadyMethod != null)
            {
                var postfix = new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(SetTeamIsReadyPostfix));
                harmony.Patch(original: setTeamIsReadyMethod, postfix: postfix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch NetworkBattleController.SetTeamIsReady");
            }

            // Patch ServerStartBattle - 在服务器调用原方法之前检查主机是否确认开战
            var serverStartBattleMethod = AccessTools.Method(typeof(NetworkBattleController), "ServerStartBattle");
            // With this prefix in place, ServerStartBattlePrefix decides the server's
            // ServerStartBattle on its own. It skips the original in every server case except a
            // missing bolt.user assembly.
            if (serverStartBattleMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(ServerStartBattlePrefix));
                harmony.Patch(original: serverStartBattleMethod, prefix: prefix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch NetworkBattleController.ServerStartBattle");
            }
            
            // 【联机修复】Patch PlacementUI.StartBattle - 联机时主机按钮不可点击的修复
            // 原版 PlacementUI.StartBattle 把"准备状态"当作"主机开战"按钮，
            // 导致主机提前准备后无法真正点击开战。
            // 修复：联机时直接调用原版 ServerStartBattle / PlayerIsReady / PlayerIsNotReady。
            var placementUIStartBattleMethod = AccessTools.Method(
                typeof(Landfall.TABS.PlacementUI), "StartBattle");
            // The PlacementUI hook replaces the start button's behaviour only during an online
            // session in placement state. Offline, or when a needed service is missing, it falls
            // through to the game's own method.
            if (placementUIStartBattleMethod != null)
            {
                var prefix = new HarmonyMethod(
                    typeof(NetworkBattleControllerPatches),
                    nameof(PlacementUIStartBattlePrefix));
                harmony.Patch(original: placementUIStartBattleMethod, prefix: prefix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch PlacementUI.StartBattle (联机开战)");
            }
            
            // StartBattle gets two hooks. This prefix can block a client that joined mid-battle. A
            // postfix registered further down clears the ready dictionary after each call while a
            // Bolt session runs.
            var startBattleMethod = AccessTools.Method(typeof(NetworkBattleController), "StartBattle");
            if (startBattleMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(StartBattlePrefix));
                harmony.Patch(original: startBattleMethod, prefix: prefix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch NetworkBattleController.StartBattle");
            }
            
            // Patch OnEvent - 在处理 StartBattleEvent 后让客户端也进入战斗状态
            try
            {
                // StartBattleEvent is resolved by name from the assembly this helper returns.
                // OnEvent is then picked by that exact parameter type.
                var assembly = AssemblyHelper.GetBoltUserAssembly();
                if (assembly == null)
                {
                    UnityEngine.Debug.LogWarning("[Caldalin] 无法找到 bolt.user 程序集");
                    // When that assembly is not found, this return ends ApplyPatches early. The
                    // PlayerReadyEvent hook, the extra-team SetTeamIsReady prefix, both
                    // ready-clearing postfixes and the completion log are then not installed.
                    return;
                }
                var startBattleEventType = assembly.GetType("Photon.Bolt.StartBattleEvent");
                if (startBattleEventType != null)
                {
                    var onEventMethod = AccessTools.Method(typeof(NetworkBattleController), "OnEvent", 
                        new Type[] { startBattleEventType });
                    if (onEventMethod != null)
                    {
                        var prefix = new HarmonyMethod(typeof(NetworkBattleControllerPatches),
                            nameof(OnEventStartBattlePrefix));
                        var postfix = new HarmonyMethod(typeof(NetworkBattleControllerPatches),
                            nameof(OnEventStartBattlePostfix));
                        // The prefix records on a client that the start event arrived, before the
                        // original handler runs. The postfix then starts the client's battle after
                        // the original handler has finished.
                        harmony.Patch(original: onEventMethod, prefix: prefix, postfix: postfix);
                        UnityEngine.Debug.Log("[Caldalin] 已Patch NetworkBattleController.OnEvent(StartBattleEvent)");
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] 无法Patch OnEvent(StartBattleEvent): {ex.Message}");
            }
            
            // Patch PlayerReadyEvent 的 OnEvent - 确保服务器能够检测到玩家准备好
            var onEventPlayerReadyMethod = AccessTools.Method(typeof(NetworkBattleController), "OnEvent",
                new Type[] { Type.GetType("Photon.Bolt.PlayerReadyEvent") ?? typeof(object) });
            // The first lookup uses Type.GetType with a bare name and falls back to object as the
            // parameter type when that returns null. If no OnEvent overload matches, the event
            // type is resolved from the bolt.user assembly instead.
            if (onEventPlayerReadyMethod == null)
            {
                try
                {
                    var assembly = AssemblyHelper.GetBoltUserAssembly();
                    if (assembly == null)
                    {
                        // A missing assembly here also returns from ApplyPatches, which skips
                        // every hook registered below.
                        return;
                    }
                    var playerReadyEventType = assembly.GetType("Photon.Bolt.PlayerReadyEvent");
                    if (playerReadyEventType != null)
                    {
                        // This second lookup succeeds only if OnEvent has an overload that takes
                        // exactly the resolved PlayerReadyEvent type.
                        onEventPlayerReadyMethod = AccessTools.Method(typeof(NetworkBattleController), "OnEvent",
                            new Type[] { playerReadyEventType });
                    }
                }
                catch
                {
                    // 查找失败时忽略
                }
            }
            if (onEventPlayerReadyMethod != null)
            {
                // OnEventPlayerReadyPostfix runs after the game has processed a ready event. On
                // the server, it schedules a delayed ServerStartBattle attempt.
                var postfix = new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(OnEventPlayerReadyPostfix));
                harmony.Patch(original: onEventPlayerReadyMethod, postfix: postfix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch NetworkBattleController.OnEvent(PlayerReadyEvent)");
            }

            // Patch SetTeamIsReady - 额外team的准备状态直接存入dictionary
            var setExtraTeamIsReadyMethod = AccessTools.Method(typeof(NetworkBattleController), "SetTeamIsReady",
                new Type[] { typeof(Team), typeof(bool) });
            if (setExtraTeamIsReadyMethod != null)
            {
                // This prefix keeps teams other than Attacker and Defender out of the game's own
                // ready logic. Harmony runs prefixes before the original and postfixes after it,
                // whatever order they were registered in.
                harmony.Patch(original: setExtraTeamIsReadyMethod,
                    prefix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(SetExtraTeamIsReadyPrefix)));
            }

            // 战斗开始和进入布置阶段后清除准备状态
            var clearOnStartBattleMethod = AccessTools.Method(typeof(NetworkBattleController), "StartBattle");
            if (clearOnStartBattleMethod != null)
            {
                // ClearAllReadyStates takes no parameters, so Harmony injects nothing into it. It
                // clears the dictionary only while a Bolt session runs.
                harmony.Patch(original: clearOnStartBattleMethod,
                    postfix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(ClearAllReadyStates)));
            }

            // This hook is attached through the compile-time GameStateManager type, so it does not
            // depend on whether the name-based search at the top succeeded.
            var clearOnEnterPlacementMethod = AccessTools.Method(typeof(GameStateManager), "EnterPlacementState");
            if (clearOnEnterPlacementMethod != null)
            {
                // This postfix runs on every EnterPlacementState call, but only clears the ready
                // dictionary when the original actually ran, not on repeats that
                // EnterPlacementStatePrefix skips.
                harmony.Patch(original: clearOnEnterPlacementMethod,
                    postfix: new HarmonyMethod(typeof(NetworkBattleControllerPatches), nameof(ClearReadyStatesOnEnterPlacementPostfix)));
            }

            // Reaching this log means neither of the early returns above was taken.
            UnityEngine.Debug.Log("[Caldalin] NetworkBattleController 补丁应用完成");
        }

        /// <summary>
        /// Patch SetTeamIsReady - 额外team（非原版Defender/Attacker）直接更新dictionary，跳过原版NetworkBattleController的限制
        /// </summary>
        private static bool SetExtraTeamIsReadyPrefix(NetworkBattleController __instance, Team team, bool isReady)
        {
            // Defender和Attacker使用原版逻辑
            if (team == Team.Attacker || team == Team.Defender)
            {
                // Returning true lets the game's own SetTeamIsReady run for the two vanilla teams.
                // The postfix registered earlier then copies the value into the dictionary.
                return true; // 继续执行原版方法
            }
            
            // 额外team直接处理，跳过原版方法
            bool oldReady = multiPlayerReadyStates.TryGetValue(team, out bool old) && old;
            // For every other team, the dictionary is the only store, and a missing entry counts
            // as not ready. Example: a first call with isReady true gives oldReady false, stores
            // true and fires (team, false, true). A repeated call with true stores true again and
            // fires nothing.
            multiPlayerReadyStates[team] = isReady;
            
            // 手动触发 PlayerIsReadyChanged 事件以通知 UI
            if (oldReady != isReady)
            {
                try
                {
                    // The handler is read from the PlayerIsReadyChanged backing field by
                    // reflection, because C# lets only the declaring class invoke an event. If the
                    // field was not found or has no subscribers, the null-conditional calls do
                    // nothing.
                    var handler = PlayerIsReadyChangedField?.GetValue(__instance) as NetworkBattleController.PlayerIsReadyChangedEventHandler;
                    handler?.Invoke(team, oldReady, isReady);
                }
                catch (Exception ex)
                {
                    // A subscriber that throws is logged here. The dictionary has already been
                    // updated and stays updated.
                    UnityEngine.Debug.LogWarning($"[Caldalin] PlayerIsReadyChanged 回调失败: {ex.Message}");
                }
            }
            
            // Skipping the original means the game's own fields never hold extra-team readiness.
            // SetTeamIsReadyPostfix still runs afterwards and writes the same value again, so its
            // change check finds no difference and logs nothing.
            return false; // 跳过原版方法，防止原版对Extra team的额外操作
        }
        
        /// <summary>
        /// 进入布置阶段后清除 ready 状态（仅当原方法实际执行时）
        /// </summary>
        private static void ClearReadyStatesOnEnterPlacementPostfix(bool __runOriginal)
        {
            // Without this check, the per-frame repeat calls during placement would wipe every
            // ready flag set since placement began.
            if (__runOriginal)
            {
                ClearAllReadyStates();
            }
        }

        /// <summary>
        /// 清除所有队伍 ready 状态（战斗开始和进入布置阶段后调用）
        /// </summary>
        internal static void ClearAllReadyStates()
        {
            // Outside an online session, the dictionary is left as it is. ClearReadyStates further
            // down clears it unconditionally and also resets the host confirmation flag.
            if (BoltNetwork.IsRunning)
            {
                multiPlayerReadyStates.Clear();
            }
        }

        /// <summary>
        /// 玩家断开时调用：主机已确认开战而战斗未开始时，等一帧后重新检查开战
        /// </summary>
        internal static void OnPlayerDisconnected(uint connectionId)
        {
            // Only the server reacts, and only after the host has pressed start. A disconnect
            // before that leaves the start waiting for the host's own press.
            if (!BoltNetwork.IsServer || !hostHasConfirmedStart) return;
            var nbc = ServiceLocator.GetService<NetworkBattleController>();
            // The retried call goes through ServerStartBattlePrefix, so the host's earlier
            // confirmation is reused without another press. It starts nothing if the battle is
            // already on.
            var serverStartBattle = typeof(NetworkBattleController).GetMethod("ServerStartBattle",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // The retry runs about 0.1 seconds later via DelayedCallServerStartBattle, not
            // immediately.
            if (nbc != null && serverStartBattle != null)
                MainThreadDispatch.StartCoroutine(DelayedCallServerStartBattle(nbc, serverStartBattle));
        }

        /// <summary>
        /// 【联机修复】PlacementUI.StartBattle 前缀补丁
        /// 
        /// 原版 bug：PlacementUI.StartBattle 把"准备状态"当作"主机开战"按钮。
        /// 主机选好兵点击"准备"后 IsReady 变 true，按钮设为 IsInteractable=false，
        /// 等所有客户端也准备好后自动开战——导致"缺人"时主机无法正常开始。
        ///
        /// 修复：联机时直接调用原版 NetworkBattleController：
        ///   服务器：SetTeamIsReady(Team, true) → ServerStartBattle()
        ///   客户端：PlayerIsReady() / PlayerIsNotReady()
        /// 单机时走原版逻辑。
        ///
        /// 触发时机：GameState == PlacementState
        /// </summary>
        private static bool PlacementUIStartBattlePrefix()
        {
            // 单机时走原版
            if (!BoltNetwork.IsRunning)
            {
                // Returning true hands the press to the game's PlacementUI.StartBattle unchanged.
                return true;
            }

            // Any failure inside this block is caught below, which also falls back to the game's
            // original button logic.
            try
            {
                // 联机时强制执行 GameMode=SettingUp
                GameModeSwitchPatches.EnsureOnlineGameModeState();

                var gameStateManager = ServiceLocator.GetService<GameStateManager>();
                // Presses outside placement state, or with no state-manager service, keep the
                // game's own behaviour.
                if (gameStateManager == null || gameStateManager.GameState != GameState.PlacementState)
                {
                    return true;
                }

                var networkBattleController = ServiceLocator.GetService<NetworkBattleController>();
                if (networkBattleController == null)
                {
                    UnityEngine.Debug.LogWarning("[Caldalin] PlacementUI.StartBattle: NetworkBattleController 为空，走原版");
                    return true;
                }

                // The local team comes from PlayerTeamMapping, so it can be one of the extra teams
                // as well as Attacker or Defender.
                var localTeam = PlayerTeamMapping.GetLocalPlayerTeam();
                UnityEngine.Debug.Log($"[Caldalin] PlacementUI.StartBattle 联机处理 IsServer={BoltNetwork.IsServer} Team={localTeam}");

                // On the server, the press is taken as the start command itself: it sets
                // hostHasConfirmedStart and marks the host's team ready. On a client, the press
                // toggles that client's own ready flag.
                if (BoltNetwork.IsServer)
                {
                    // 服务器/主机：标记主机已确认开战
                    hostHasConfirmedStart = true;

                    // 先设置 Dictionary 状态（确保 IsPlayerReady getter 返回正确值）
                    multiPlayerReadyStates[localTeam] = true;

                    // 通过 NetworkBattleController 的原版方法设置准备状态
                    var setTeamMethod = AccessTools.Method(typeof(NetworkBattleController), "SetTeamIsReady", new Type[] { typeof(Team), typeof(bool) });
                    // The reflective call still runs the SetTeamIsReady hooks. For an extra team,
                    // the dictionary already holds true from the line above, so the prefix sees no
                    // change and raises no event. For Attacker or Defender, the game's setter runs
                    // and the postfix stores true again.
                    setTeamMethod?.Invoke(networkBattleController, new object[] { localTeam, true });

                    // 通过 ServerStartBattle 发送 StartBattleEvent 给所有客户端
                    var serverMethod = AccessTools.Method(typeof(NetworkBattleController), "ServerStartBattle");
                    // If ServerStartBattle is not found, the host stays marked confirmed and
                    // ready, but this press starts nothing.
                    if (serverMethod != null)
                    {
                        // The call enters ServerStartBattlePrefix with hostHasConfirmedStart
                        // already true. Unless the battle has already started, StartBattleEvent is
                        // broadcast and StartBattle runs on the host at once. There is no check
                        // that clients are ready.
                        serverMethod.Invoke(networkBattleController, null);
                    }
                    // Returning false stops the game's own handler in both server outcomes above.
                    return false;
                }
                else
                {
                    // 客户端：使用原版 NetworkBattleController 的 PlayerIsReady/PlayerIsNotReady
                    if (networkBattleController.IsPlayerReady(localTeam))
                    {
                        // IsPlayerReady is answered by IsPlayerReadyPrefix from the dictionary, so
                        // a second press un-readies a team that the first press readied.
                        networkBattleController.PlayerIsNotReady(localTeam);
                    }
                    else
                    {
                        networkBattleController.PlayerIsReady(localTeam);
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[Caldalin] PlacementUIStartBattlePrefix 错误: {ex.Message}\n{ex.StackTrace}");
                // The exception is logged with its stack trace, and the game's original handler
                // then runs.
                return true;
            }
        }

        /// <summary>
        /// 前缀补丁：IsPlayerReady - 返回我们存储的值
        /// </summary>
        private static bool IsPlayerReadyPrefix(NetworkBattleController __instance, Team team, ref bool __result)
        {
            // 调用时从dictionary中获取
            if (multiPlayerReadyStates.TryGetValue(team, out bool storedValue))
            {
                // The result comes only from the dictionary; the game's own per-team ready state
                // is never read.
                __result = storedValue;
                return false; // 跳过原方法
            }
            
            // 如果dictionary中没有该team，返回false
            __result = false;
            // A team with no entry reads as not ready, for example right after the dictionary was
            // cleared by StartBattle or a placement entry. The original is skipped in this case
            // too.
            return false;
        }
        
        /// <summary>
        /// 后缀补丁：SetTeamIsReady - setter后确保我们的dictionary更新
        /// </summary>
        private static void SetTeamIsReadyPostfix(NetworkBattleController __instance, Team team, bool isReady)
        {
            // 只更新dictionary，不调用其他方法，避免触发原有逻辑
            bool changed = !multiPlayerReadyStates.TryGetValue(team, out bool old) || old != isReady;
            // changed is true when the team had no entry or its stored value differs. Example: no
            // entry with isReady false still counts as a change and is logged once; a second false
            // call is not logged.
            multiPlayerReadyStates[team] = isReady;
            
            // 注意：不再手动触发 PlayerIsReadyChanged 事件
            // 原版 SetTeamIsReady setter 已经自动触发事件了（当 oldready != isReady 时）
            // 如果我们再手动触发第二次，会导致事件被触发两次，引发重复处理和状态混乱
            
            // 只在状态变化时打印日志，避免日志太多
            if (changed)
            {
                UnityEngine.Debug.Log($"[Caldalin] 设置队伍准备状态: Team={team}, IsReady={isReady}");
            }
        }

        /// <summary>
        /// 前缀补丁：ServerStartBattle - 在主机确认开战后才启动战斗
        /// </summary>
        private static bool ServerStartBattlePrefix(NetworkBattleController __instance)
        {
            UnityEngine.Debug.Log("[Caldalin] ServerStartBattlePrefix 被调用");
            
            // On a client, the game's own ServerStartBattle runs untouched.
            if (!BoltNetwork.IsServer)
            {
                UnityEngine.Debug.Log("[Caldalin] 不是服务器，让原方法执行");
                return true; // 客户端直接执行原方法
            }

            // 【关键修复】检查战斗是否已经开始，如果已开始就直接退出
            var battleStartedField = typeof(NetworkBattleController).GetField("m_battleStarted", 
                BindingFlags.NonPublic | BindingFlags.Instance);
            // m_battleStarted is read by reflection. If the field cannot be found, this guard is
            // skipped and the start goes ahead as if the battle had not begun. Repeated delayed
            // calls from several ready events stop here once the battle is on.
            if (battleStartedField != null)
            {
                bool battleStarted = (bool)battleStartedField.GetValue(__instance);
                if (battleStarted)
                {
                    UnityEngine.Debug.Log("[Caldalin] 战斗已开始，跳过原方法");
                    return false; // 战斗已开始，跳过原方法
                }
            }

            // 【联机修复】检查主机本地准备状态
            // 主机必须在本地点击开战后（hostHasConfirmedStart=true）才能真正开战
            Team hostTeam = PlayerTeamMapping.GetLocalPlayerTeam();
            // hostTeam is used only in the log below. The start is gated only by
            // hostHasConfirmedStart, which PlacementUIStartBattlePrefix sets and which
            // EnterPlacementStatePrefix and ClearReadyStates reset.
            if (!hostHasConfirmedStart)
            {
                UnityEngine.Debug.Log($"[Caldalin] 主机未准备，等待主机开战");
                // Client ready events that arrive before the host's press end here. The host's
                // later press calls ServerStartBattle again itself.
                return false; // 不调用原方法，等待主机手动开战
            }

            UnityEngine.Debug.Log($"[Caldalin] 主机已准备，启动战斗 Team={hostTeam}");
            
            // 直接发送 StartBattleEvent 给所有客户端（确保一定被发送）
            try
            {
                // The event is sent before StartBattle runs on the server. A missing bolt.user
                // assembly is the only server case in which the game's original ServerStartBattle
                // runs.
                var boltUserAssembly = AssemblyHelper.GetBoltUserAssembly();
                if (boltUserAssembly == null)
                {
                    UnityEngine.Debug.LogWarning("[Caldalin] 无法找到 bolt.user 程序集，走原版 ServerStartBattle");
                    return true;
                }
                var startBattleEventType = boltUserAssembly.GetType("Photon.Bolt.StartBattleEvent");
                if (startBattleEventType != null)
                {
                    // Create is picked by its (GlobalTargets, ReliabilityModes) overload.
                    // AllClients with ReliableOrdered addresses every connected client with
                    // reliable, in-order delivery.
                    var createMethod = startBattleEventType.GetMethod("Create", new Type[] { typeof(GlobalTargets), typeof(ReliabilityModes) });
                    if (createMethod != null)
                    {
                        var startBattleEvt = createMethod.Invoke(null, new object[] { GlobalTargets.AllClients, ReliabilityModes.ReliableOrdered });
                        if (startBattleEvt != null)
                        {
                            // Send is looked up by name on the created event's runtime type and
                            // called with no arguments.
                            startBattleEvt.GetType().GetMethod("Send")?.Invoke(startBattleEvt, null);
                            UnityEngine.Debug.Log("[Caldalin] 已发送 StartBattleEvent 给所有客户端");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to send is only logged; StartBattle below still runs on the server.
                UnityEngine.Debug.LogError($"[Caldalin] 发送 StartBattleEvent 时出错: {ex.Message}\n{ex.StackTrace}");
            }
            
            // 然后在服务器上调用 StartBattle
            var startBattleMethod = typeof(NetworkBattleController).GetMethod("StartBattle",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // StartBattle is invoked through reflection, so StartBattlePrefix and the
            // ClearAllReadyStates postfix both run around it.
            if (startBattleMethod != null)
            {
                try
                {
                    startBattleMethod.Invoke(__instance, null);
                    UnityEngine.Debug.Log("[Caldalin] 服务器已调用 StartBattle");
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError($"[Caldalin] 调用 StartBattle 时出错: {ex.Message}\n{ex.StackTrace}");
                }
            }
            else
            {
                UnityEngine.Debug.LogError("[Caldalin] 无法找到 StartBattle 方法");
            }

            // Once the host has confirmed, the game's original ServerStartBattle body does not run
            // on the server.
            return false; // 跳过原方法
        }

        /// <summary>
        /// 后缀补丁：OnEvent(PlayerReadyEvent) - 服务器需要检查客户端是否准备好
        /// 这是服务器接收客户端准备事件的关键点
        /// </summary>
        private static void OnEventPlayerReadyPostfix(NetworkBattleController __instance, object playerReadyEvent)
        {
            try
            {
                // The event's Team and IsReady values are read by reflection, since its type is
                // only known at run time. If either property is missing, the event is ignored.
                var teamProp = playerReadyEvent.GetType().GetProperty("Team");
                var isReadyProp = playerReadyEvent.GetType().GetProperty("IsReady");
                
                if (teamProp != null && isReadyProp != null)
                {
                    // Team is unboxed as an int, which works only if the property is typed int;
                    // any other type throws and is caught below. receivedTeam is used only in the
                    // log line.
                    int receivedTeamInt = (int)teamProp.GetValue(playerReadyEvent);
                    bool isReady = (bool)isReadyProp.GetValue(playerReadyEvent);
                    Team receivedTeam = (Team)receivedTeamInt;
                    
                    UnityEngine.Debug.Log($"[Caldalin] ✓ 收到 PlayerReadyEvent: Team={receivedTeam}, IsReady={isReady}, IsServer={BoltNetwork.IsServer}");
                    
                    // 服务器端：收到客户端准备事件时，检查是否应该开始战斗
                    if (BoltNetwork.IsServer && isReady)
                    {
                        // Only ready events, not un-ready ones, on the server trigger a start
                        // attempt. Each such event schedules its own attempt, and
                        // ServerStartBattlePrefix stops every attempt after the battle has
                        // started.
                        UnityEngine.Debug.Log($"[Caldalin] 服务器收到准备事件，准备调用 ServerStartBattle");
                        
                        // 直接获取 ServerStartBattle 方法并调用
                        var serverStartBattle = typeof(NetworkBattleController).GetMethod("ServerStartBattle",
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        // The attempt still passes through ServerStartBattlePrefix, so nothing
                        // starts until the host has pressed start.
                        if (serverStartBattle != null)
                        {
                            // 使用协程延迟调用，确保游戏状态已经更新
                            MainThreadDispatch.StartCoroutine(DelayedCallServerStartBattle(__instance, serverStartBattle));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] OnEventPlayerReadyPostfix 错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 延迟调用 ServerStartBattle，确保游戏状态已经更新
        /// </summary>
        private static System.Collections.IEnumerator DelayedCallServerStartBattle(
            NetworkBattleController instance, MethodInfo method)
        {
            // 等待 0.1 秒，确保状态已经更新
            yield return new UnityEngine.WaitForSeconds(0.1f);
            
            // After the wait, the method is invoked on the instance captured when the coroutine
            // was created. Exceptions thrown inside it reach this catch wrapped in a
            // TargetInvocationException.
            try
            {
                method.Invoke(instance, null);
                UnityEngine.Debug.Log($"[Caldalin] ✓ 延迟调用 ServerStartBattle 完成");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[Caldalin] ✗ 延迟调用 ServerStartBattle 失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 前缀补丁：StartBattle - 在调用原方法之前确保客户端状态正确
        /// 【关键修复】如果客户端没有收到 StartBattleEvent，战斗中途加入时不应该启动战斗
        /// 这可以防止玩家在战斗中途加入时，客户端错误地启动战斗
        /// </summary>
        private static bool StartBattlePrefix(NetworkBattleController __instance)
        {
            // 如果是客户端但没有收到 StartBattleEvent，说明是战斗中途加入的
            // 应该保持在 PlacementState，等待下一轮
            if (BoltNetwork.IsClient && !BoltNetwork.IsServer && !hasReceivedStartBattleEvent)
            {
                // A call is blocked only on a client that is not also the host, has not received
                // StartBattleEvent since it last entered placement, and already reports
                // m_battleStarted. Host calls, and calls from clients that received the event,
                // always pass.
                var battleStartedField = typeof(NetworkBattleController).GetField("m_battleStarted", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                if (battleStartedField != null)
                {
                    bool battleStarted = (bool)battleStartedField.GetValue(__instance);
                    if (battleStarted)
                    {
                        UnityEngine.Debug.LogWarning("[Caldalin] 拦截到 StartBattle 调用：玩家中途加入（未收到 StartBattleEvent），保持在 PlacementState 等待下一轮");
                        return false; // 跳过原始方法
                    }
                }
            }
            // In every other case, including a missing m_battleStarted field, the original
            // StartBattle runs.
            return true; // 继续执行原始方法
        }

        /// <summary>
        /// 前缀补丁：OnEvent(StartBattleEvent) - 客户端收到 StartBattleEvent 时记录标记
        /// </summary>
        private static void OnEventStartBattlePrefix(NetworkBattleController __instance, object startBattleEvent)
        {
            // 【关键修复】客户端收到 StartBattleEvent 时标记为已收到
            // 这样客户端在 StartBattle Prefix 中才知道是主动开始，而不是中途加入
            if (BoltNetwork.IsClient)
            {
                UnityEngine.Debug.Log($"[Caldalin] 客户端开始处理 StartBattleEvent");
                // The flag stays true until the client's next real entry into placement state,
                // where EnterPlacementStatePrefix clears it.
                hasReceivedStartBattleEvent = true;
                return;
            }
            
            // This is reached only when BoltNetwork.IsClient is false; the server branch here only
            // logs.
            if (BoltNetwork.IsServer)
            {
                UnityEngine.Debug.Log($"[Caldalin] 服务器开始处理 StartBattleEvent");
            }
        }

        /// <summary>
        /// 后缀补丁：OnEvent(StartBattleEvent) - 在客户端收到 StartBattleEvent 之后调用 StartBattle()
        /// </summary>
        private static void OnEventStartBattlePostfix(NetworkBattleController __instance, object startBattleEvent)
        {
            // 只处理客户端收到的 StartBattleEvent
            if (BoltNetwork.IsClient)
            {
                UnityEngine.Debug.Log($"[Caldalin] 客户端收到 StartBattleEvent，准备进入战斗状态");
                try
                {
                    // StartBattle is looked up as a non-public instance method. If it is not
                    // found, no start is attempted, but the delayed state check below is still
                    // scheduled.
                    var startBattleMethod = typeof(NetworkBattleController).GetMethod("StartBattle",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    if (startBattleMethod != null)
                    {
                        // 检查是否已经开始了战斗（避免重复调用）
                        var battleStartedField = typeof(NetworkBattleController).GetField("m_battleStarted",
                            BindingFlags.NonPublic | BindingFlags.Instance);
                        // StartBattle runs when m_battleStarted is false or the field cannot be
                        // read. By this point OnEventStartBattlePrefix has set
                        // hasReceivedStartBattleEvent, so StartBattlePrefix lets the call through.
                        if (battleStartedField == null || !(bool)battleStartedField.GetValue(__instance))
                        {
                            UnityEngine.Debug.Log($"[Caldalin] 客户端调用 StartBattle 方法");
                            // m_battleStarted is read again right after the call to log whether
                            // the game marked the battle started during it.
                            startBattleMethod.Invoke(__instance, null);
                            
                            // 再次检查是否成功
                            if (battleStartedField != null && (bool)battleStartedField.GetValue(__instance))
                            {
                                UnityEngine.Debug.Log($"[Caldalin] ✓ 客户端 StartBattle 调用成功，战斗已开始");
                            }
                            else
                            {
                                UnityEngine.Debug.LogWarning($"[Caldalin] ⚠ 客户端 StartBattle 调用后，战斗状态仍未设置，可能需要延迟检查");
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.Log($"[Caldalin] 客户端战斗已开始，跳过 StartBattle");
                        }
                    }
                    
                    // 额外检查：确保客户端状态最终同步到 BattleState
                    // 延迟检查，确保服务器状态已经同步
                    MainThreadDispatch.StartCoroutine(CheckBattleStateAfterDelay(__instance));
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogError($"[Caldalin] OnEventStartBattlePostfix 处理失败: {ex.Message}\n{ex.StackTrace}");
                }
            }
            else if (BoltNetwork.IsServer)
            {
                // The host branch only logs. On the host, StartBattle is called from
                // ServerStartBattlePrefix instead.
                UnityEngine.Debug.Log($"[Caldalin] 服务器收到 StartBattleEvent（可能是自己发送的）");
            }
        }
        
        /// <summary>
        /// 延迟检查客户端战斗状态，确保游戏状态已同步
        /// </summary>
        private static System.Collections.IEnumerator CheckBattleStateAfterDelay(NetworkBattleController instance)
        {
            // 等待 0.3 秒，确保状态更新
            yield return new WaitForSeconds(0.3f);
            
            // After 0.3 seconds, the client's state is checked. A missing manager ends the check
            // without any log.
            var gameStateManager = ServiceLocator.GetService<GameStateManager>();
            if (gameStateManager == null)
            {
                yield break;
            }
            
            // 检查当前游戏状态
            var currentStateProp = typeof(GameStateManager).GetProperty("GameState");
            // GetProperty with no flags finds the public GameState property. A missing property or
            // null state gives a null string, which does not equal "BattleState" below.
            string currentState = currentStateProp?.GetValue(gameStateManager)?.ToString();
            
            // 检查战斗是否已开始
            var battleStartedField = typeof(NetworkBattleController).GetField("m_battleStarted",
                BindingFlags.NonPublic | BindingFlags.Instance);
            bool battleStarted = battleStartedField != null && (bool)battleStartedField.GetValue(instance);
            
            UnityEngine.Debug.Log($"[Caldalin] 客户端状态检查: GameState={currentState}, BattleStarted={battleStarted}");
            
            // There are three outcomes. Already in BattleState: it only logs. Not in BattleState
            // but m_battleStarted true: EnterBattleState is forced once and checked again 0.2
            // seconds later. Neither: the failure is only logged.
            if (currentState != "BattleState")
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] 客户端收到 StartBattleEvent 后，当前状态是 {currentState}，不是 BattleState，尝试强制进入");
                // 如果战斗已开始但游戏状态没有同步，尝试再次调用 EnterBattleState
                if (battleStarted)
                {
                    // GetMethod with no flags finds only a public EnterBattleState. The call goes
                    // through EnterBattleStatePrefix, which on a client skips it only when the
                    // client is already in BattleState.
                    var enterBattleStateMethod = typeof(GameStateManager).GetMethod("EnterBattleState");
                    if (enterBattleStateMethod != null)
                    {
                        // invokeSucceeded lets the second wait happen outside the try, because C#
                        // does not allow yield return inside a try block that has a catch clause.
                        bool invokeSucceeded = false;
                        try
                        {
                            enterBattleStateMethod.Invoke(gameStateManager, null);
                            UnityEngine.Debug.Log($"[Caldalin] ✓ 客户端已强制调用 EnterBattleState");
                            invokeSucceeded = true;
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.LogError($"[Caldalin] ✗ 强制调用 EnterBattleState 失败: {ex.Message}\n{ex.StackTrace}");
                        }
                        
                        if (invokeSucceeded)
                        {
                            // 再次检查状态
                            yield return new WaitForSeconds(0.2f);
                            currentState = currentStateProp?.GetValue(gameStateManager)?.ToString();
                            if (currentState == "BattleState")
                            {
                                UnityEngine.Debug.Log($"[Caldalin] ✓ 客户端已成功进入 BattleState");
                            }
                            else
                            {
                                UnityEngine.Debug.LogError($"[Caldalin] ✗ 客户端强制调用 EnterBattleState 后，状态仍为 {currentState}");
                            }
                        }
                    }
                }
                else
                {
                    UnityEngine.Debug.LogError($"[Caldalin] ✗ 客户端战斗未开始，无法强制进入战斗状态");
                }
            }
            else
            {
                UnityEngine.Debug.Log($"[Caldalin] ✓ 客户端已处于 BattleState");
            }
        }

        /// <summary>
        /// 前缀补丁：EnterPlacementState - 防止重复调用
        /// 原版 PostLobbyState.Pulse 每帧无条件调用 EnterPlacementState，
        /// 我们在此拦截已在 PlacementState 的重复调用
        /// </summary>
        private static bool EnterPlacementStatePrefix(GameStateManager __instance, bool __runOriginal)
        {
            // With a null instance, the original runs and no flags are reset.
            if (__instance == null)
            {
                return true;
            }

            // 如果已在 PlacementState，跳过重复调用
            if (__instance.GameState == GameState.PlacementState)
            {
                // Returning false skips the original.
                __runOriginal = false;
                // Each repeat call while already in placement returns here before any reset, so
                // hostHasConfirmedStart and the client flag survive the per-frame calls.
                return false;
            }
            
            // 客户端：进入 PlacementState 时重置 StartBattleEvent 标记
            if (BoltNetwork.IsClient)
            {
                // Clearing this on a real entry into placement arms StartBattlePrefix again, so a
                // client can start the next round only after a fresh StartBattleEvent.
                hasReceivedStartBattleEvent = false;
                UnityEngine.Debug.Log("[Caldalin] EnterPlacementState: 重置 StartBattleEvent 标记");
            }
            
            // 主机/服务器进入 PlacementState 时，重置主机开战确认标记
            if (BoltNetwork.IsServer)
            {
                // A host confirmation never carries over into the next round; the host must press
                // start again.
                hostHasConfirmedStart = false; // 【联机修复】重置主机开战确认标记
            }
            
            // 【重要修复】清除重启相关状态
            // 当战斗结束后主机准备重启时，NetworkBattleController 可能处于
            // RequestBattleEnd/PrematurelyEndingBattle 等状态，导致主机无法开始新战斗
            // 这里通过 SetPhase 清除这些状态，让游戏可以正常开始新战斗
            if (BoltNetwork.IsRunning)
            {
                try
                {
                    // The controller comes from ServiceLocator. Without it, or without a Phase
                    // property, no phase is reset.
                    var networkBattleController = ServiceLocator.GetService<NetworkBattleController>();
                    if (networkBattleController != null)
                    {
                        var phaseProp = AccessTools.Property(typeof(NetworkBattleController), "Phase");
                        if (phaseProp != null)
                        {
                            var phaseValue = phaseProp.GetValue(networkBattleController);
                            string phaseStr = phaseValue?.ToString();

                            // Four phase names count as left over from a finished or aborted
                            // battle. Phases are compared by enum name string, and any other phase
                            // is left alone.
                            if (phaseStr == "RequestBattleEnd" || phaseStr == "PrematurelyEndingBattle" || phaseStr == "BattleEnded" || phaseStr == "ReadyForPlacement")
                            {
                                UnityEngine.Debug.Log($"[Caldalin] EnterPlacementStatePrefix: 检测到重启相关状态 Phase={phaseStr}，正在清除以防止无法开启战斗");
                                
                                // 使用 SetPhase 方法清除重启状态
                                var setPhaseMethod = typeof(NetworkBattleController).GetMethod("SetPhase",
                                    BindingFlags.NonPublic | BindingFlags.Instance);
                                if (setPhaseMethod != null)
                                {
                                    try
                                    {
                                        // 设置为 EnteringPlacement，这是进入布局阶段应有的状态
                                        var targetPhase = Enum.Parse(typeof(NetworkGamePhase), "EnteringPlacement");
                                        // The target value is parsed from the name
                                        // EnteringPlacement, so a missing enum member throws and
                                        // takes the field fallback in the catch below.
                                        setPhaseMethod.Invoke(networkBattleController, new object[] { targetPhase });
                                        UnityEngine.Debug.Log($"[Caldalin] EnterPlacementStatePrefix: ✓ 已通过 SetPhase 重置 Phase 为 EnteringPlacement");
                                        
                                        // 再次验证
                                        var newPhaseValue = phaseProp.GetValue(networkBattleController);
                                        string newPhaseStr = newPhaseValue?.ToString();
                                        // This check tests only the two end-of-battle names. A
                                        // phase still reading BattleEnded or ReadyForPlacement
                                        // after the call is reported as cleared.
                                        if (newPhaseStr != "RequestBattleEnd" && newPhaseStr != "PrematurelyEndingBattle")
                                        {
                                            UnityEngine.Debug.Log($"[Caldalin] EnterPlacementStatePrefix: ✓ 重启状态已清除，当前 Phase={newPhaseStr}");
                                        }
                                        else
                                        {
                                            UnityEngine.Debug.LogWarning($"[Caldalin] EnterPlacementStatePrefix: ⚠ 重启状态清除失败，当前 Phase={newPhaseStr}");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception from Enum.Parse or SetPhase lands here.
                                        // The fallback writes the m_phase field directly, which
                                        // bypasses anything else SetPhase does.
                                        UnityEngine.Debug.LogWarning($"[Caldalin] EnterPlacementStatePrefix: 设置 Phase 失败: {ex.Message}");
                                        // 如果 SetPhase 失败，尝试直接设置字段
                                        var phaseField = typeof(NetworkBattleController).GetField("m_phase",
                                            BindingFlags.NonPublic | BindingFlags.Instance);
                                        if (phaseField != null)
                                        {
                                            try
                                            {
                                                var targetPhase = Enum.Parse(typeof(NetworkGamePhase), "EnteringPlacement");
                                                phaseField.SetValue(networkBattleController, targetPhase);
                                                UnityEngine.Debug.Log($"[Caldalin] EnterPlacementStatePrefix: ✓ 已通过直接设置字段重置 Phase 为 EnteringPlacement");
                                            }
                                            catch (Exception ex2)
                                            {
                                                UnityEngine.Debug.LogError($"[Caldalin] EnterPlacementStatePrefix: 直接设置 Phase 字段也失败: {ex2.Message}");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    UnityEngine.Debug.LogWarning($"[Caldalin] EnterPlacementStatePrefix: ⚠ 无法找到 SetPhase 方法，无法清除重启状态");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors in this clean-up are logged, and the original EnterPlacementState
                    // still runs.
                    UnityEngine.Debug.LogWarning($"[Caldalin] EnterPlacementStatePrefix: 清除重启状态时出错: {ex.Message}");
                }
            }
            
            // 让原方法执行
            return true;
        }

        /// <summary>
        /// 前缀补丁：EnterNoneState - 防止重复调用
        /// 当已经在 NoneState 时跳过
        /// </summary>
        private static bool EnterNoneStatePrefix(GameStateManager __instance, bool __runOriginal)
        {
            if (__instance == null)
            {
                return true;
            }

            // 如果已经在 NoneState，跳过重复调用
            if (__instance.GameState == GameState.NoneState)
            {
                __runOriginal = false;
                // The original is skipped whenever the manager is already in NoneState. In every
                // other state, or with a null instance, it runs.
                return false;
            }

            return true;
        }

        /// <summary>
        /// 前缀补丁：EnterBattleState
        /// 已在 BattleState 时跳过重复调用；
        /// 主机从 PlacementState 进入 BattleState 但战斗尚未开始时，
        /// 发送 StartBattleEvent 给所有客户端并标记战斗已开始
        /// </summary>
        private static bool EnterBattleStatePrefix(GameStateManager __instance, bool __runOriginal)
        {
            // Repeat calls while already in BattleState are skipped on every peer, host or client,
            // before any network check.
            if (__instance != null && __instance.GameState == GameState.BattleState)
            {
                __runOriginal = false;
                return false;
            }

            // 如果不是联机服务器，直接执行原逻辑
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
            {
                // Clients and offline play run the original unchanged from this point.
                return true;
            }

            // __instance is the patched manager; the service lookup is used only when it is null.
            var gameStateManager = __instance ?? ServiceLocator.GetService<GameStateManager>();
            if (gameStateManager == null)
            {
                return true;
            }

            // 【关键】如果主机从 PlacementState 进入 BattleState，说明主机开始了游戏
            // 此时如果 m_battleStarted 为 false，强制发送 StartBattleEvent
            if (gameStateManager.GameState.ToString() == "PlacementState")
            {
                // The sync path runs only when the host is leaving PlacementState, compared by
                // enum name. Entering battle from any other state goes straight to the original.
                UnityEngine.Debug.Log("[Caldalin] 检测到主机从 PlacementState 进入 BattleState，检查是否需要发送 StartBattleEvent");
                
                // 获取 NetworkBattleController
                var nbcResult = ServiceLocator.GetService<NetworkBattleController>();
                if (nbcResult == null)
                {
                    UnityEngine.Debug.LogWarning("[Caldalin] NetworkBattleController 未找到，无法发送 StartBattleEvent");
                    return true;
                }
                
                // 记录当前阶段
                var phaseProp = AccessTools.Property(typeof(NetworkBattleController), "Phase");
                // Phase and RemotePhase are read only for the log. If RemotePhase is missing, null
                // is logged.
                var remotePhaseProp = AccessTools.Property(typeof(NetworkBattleController), "RemotePhase");
                
                if (phaseProp != null)
                {
                    var phaseValue = phaseProp.GetValue(nbcResult);
                    string phaseStr = phaseValue?.ToString();
                    var remotePhaseValue = remotePhaseProp?.GetValue(nbcResult);
                    string remotePhaseStr = remotePhaseValue?.ToString();
                    
                    UnityEngine.Debug.Log($"[Caldalin] EnterBattleStatePrefix: 当前 Phase={phaseStr}, RemotePhase={remotePhaseStr}");
                }
                
                var battleStartedField = typeof(NetworkBattleController).GetField("m_battleStarted",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                
                // 如果战斗还没开始，发送 StartBattleEvent
                if (battleStartedField == null || !(bool)battleStartedField.GetValue(nbcResult))
                {
                    // If m_battleStarted cannot be read, the battle counts as not started and the
                    // event is sent.
                    UnityEngine.Debug.LogWarning("[Caldalin] ⚠ 主机 EnterBattleState 被调用，但战斗尚未开始。这可能是直接通过 UI 触发的。");
                    
                    // 特殊处理：强制发送 StartBattleEvent
                    UnityEngine.Debug.Log("[Caldalin] 发送 StartBattleEvent 给所有客户端以确保同步");
                    try
                    {
                        var boltUserAssembly = AssemblyHelper.GetBoltUserAssembly();
                        if (boltUserAssembly == null)
                        {
                            UnityEngine.Debug.LogWarning("[Caldalin] 无法找到 bolt.user 程序集");
                            return true;
                        }
                        var startBattleEventType = boltUserAssembly.GetType("Photon.Bolt.StartBattleEvent");
                        if (startBattleEventType != null)
                        {
                            var createMethod = startBattleEventType.GetMethod("Create", new Type[] { typeof(GlobalTargets), typeof(ReliabilityModes) });
                            if (createMethod != null)
                            {
                                // This is the same creation as in ServerStartBattlePrefix: a
                                // StartBattleEvent for all clients, with reliable ordered
                                // delivery.
                                var startBattleEvt = createMethod.Invoke(null, new object[] { GlobalTargets.AllClients, ReliabilityModes.ReliableOrdered });
                                if (startBattleEvt != null)
                                {
                                    var sendMethod = startBattleEvt.GetType().GetMethod("Send");
                                    if (sendMethod != null)
                                    {
                                        sendMethod.Invoke(startBattleEvt, null);
                                        UnityEngine.Debug.Log("[Caldalin] ✓ 已通过 EnterBattleState 发送 StartBattleEvent 给所有客户端");
                                        
                                        // 额外步骤：强制标记战斗开始
                                        if (battleStartedField != null)
                                        {
                                            // Setting m_battleStarted by hand makes any later
                                            // ServerStartBattle call on the host stop at its
                                            // already-started guard. StartBattle itself is not
                                            // called on the host here. This step and the resets
                                            // below are skipped when the field is missing.
                                            battleStartedField.SetValue(nbcResult, true);
                                            
                                            // 重置准备状态
                                            var setTeamMethod = typeof(NetworkBattleController).GetMethod("SetTeamIsReady",
                                                BindingFlags.NonPublic | BindingFlags.Instance);
                                            if (setTeamMethod != null)
                                            {
                                                // Here SetTeamIsReady is found only if it is
                                                // non-public. When found, both vanilla teams are set
                                                // not ready, each call passing through the
                                                // SetTeamIsReady hooks, and the whole dictionary,
                                                // extra teams included, is then cleared.
                                                setTeamMethod.Invoke(nbcResult, new object[] { Team.Attacker, false });
                                                setTeamMethod.Invoke(nbcResult, new object[] { Team.Defender, false });
                                                multiPlayerReadyStates.Clear();
                                            }
                                            
                                            // 重置 enterExitBattle 输入状态
                                            var playerActionsField = typeof(NetworkBattleController).GetField("m_playerActions",
                                                BindingFlags.NonPublic | BindingFlags.Instance);
                                            // The chain m_playerActions, then m_enterExitBattle,
                                            // then ClearInputState stops quietly at any missing
                                            // step. m_enterExitBattle is looked up with default
                                            // flags, so only a public field matches.
                                            if (playerActionsField != null)
                                            {
                                                var playerActions = playerActionsField.GetValue(nbcResult);
                                                if (playerActions != null)
                                                {
                                                    var enterExitField = playerActions.GetType().GetField("m_enterExitBattle");
                                                    if (enterExitField != null)
                                                    {
                                                        var enterExitBattle = enterExitField.GetValue(playerActions);
                                                        if (enterExitBattle != null)
                                                        {
                                                            // ClearInputState is looked up by name on the input
                                                            // object's runtime type and called with no
                                                            // arguments.
                                                            var clearMethod = enterExitBattle.GetType().GetMethod("ClearInputState");
                                                            if (clearMethod != null)
                                                            {
                                                                clearMethod.Invoke(enterExitBattle, null);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            
                                            UnityEngine.Debug.Log("[Caldalin] ✓ 已标记战斗已开始并重置相关状态");
                                        }
                                    }
                                    else
                                    {
                                        UnityEngine.Debug.LogError("[Caldalin] ✗ 无法找到 StartBattleEvent.Send 方法");
                                    }
                                }
                                else
                                {
                                    UnityEngine.Debug.LogError("[Caldalin] ✗ StartBattleEvent.Create 返回 null");
                                }
                            }
                            else
                            {
                                UnityEngine.Debug.LogError("[Caldalin] ✗ 无法找到 StartBattleEvent.Create 方法");
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.LogError("[Caldalin] ✗ 无法找到 StartBattleEvent 类型");
                        }
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogError($"[Caldalin] ✗ 在 EnterBattleState 中发送 StartBattleEvent 失败: {ex.Message}\n{ex.StackTrace}");
                    }
                }
                else
                {
                    UnityEngine.Debug.Log("[Caldalin] 主机战斗已开始，EnterBattleState 正常调用");
                }
            }
            
            // 返回 true，让原方法继续执行
            return true;
        }

        /// <summary>
        /// 后缀补丁：GameState setter - 监控游戏状态变化
        /// </summary>
        private static void GameStateSetterPostfix(object __instance)
        {
            // This hook only logs and changes no state. Outside a Bolt session it returns at once.
            if (!BoltNetwork.IsRunning)
                return;

            try
            {
                // The new value is read back from the property after the setter has run, not taken
                // from the setter's argument.
                var gameStateProp = typeof(GameStateManager).GetProperty("GameState");
                var currentState = gameStateProp?.GetValue(__instance);
                string stateStr = currentState?.ToString();

                if (BoltNetwork.IsServer)
                {
                    UnityEngine.Debug.Log($"[Caldalin] 主机游戏状态变化: {stateStr}");
                    
                    // 如果主机进入 BattleState，但战斗未开始，记录警告
                    if (stateStr == "BattleState")
                    {
                        var nbc = ServiceLocator.GetService<NetworkBattleController>();
                        if (nbc != null)
                        {
                            var battleStartedField = typeof(NetworkBattleController).GetField("m_battleStarted",
                                BindingFlags.NonPublic | BindingFlags.Instance);
                            // On the host, entering BattleState without m_battleStarted set only
                            // produces a warning; a missing field also counts as not started.
                            if (battleStartedField == null || !(bool)battleStartedField.GetValue(nbc))
                            {
                                UnityEngine.Debug.LogWarning("[Caldalin] ⚠ 主机进入 BattleState，但战斗未开始标记。这可能表示状态不同步。");
                            }
                        }
                    }
                }
                else if (BoltNetwork.IsClient)
                {
                    UnityEngine.Debug.Log($"[Caldalin] 客户端游戏状态变化: {stateStr}");
                    
                    // 重要：如果客户端进入 BattleState，确保战斗已开始
                    if (stateStr == "BattleState")
                    {
                        var nbcc = ServiceLocator.GetService<NetworkBattleController>();
                        if (nbcc != null)
                        {
                            var battleStartedField = typeof(NetworkBattleController).GetField("m_battleStarted",
                                BindingFlags.NonPublic | BindingFlags.Instance);
                            // On a client, the check runs the other way: only a readable, true
                            // m_battleStarted counts as started.
                            if (battleStartedField != null && (bool)battleStartedField.GetValue(nbcc))
                            {
                                UnityEngine.Debug.Log($"[Caldalin] ✓ 客户端已同步进入 BattleState，战斗已开始");
                            }
                            else
                            {
                                UnityEngine.Debug.LogWarning($"[Caldalin] ⚠ 客户端进入 BattleState，但战斗未开始标记。可能需要等待 StartBattleEvent。");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] GameStateSetterPostfix 错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 清除所有准备状态（用于每局开始时）
        /// </summary>
        public static void ClearReadyStates()
        {
            // Unlike ClearAllReadyStates, this clears the dictionary whether or not a Bolt session
            // runs, and it also drops the host's start confirmation. hasReceivedStartBattleEvent
            // is not touched.
            multiPlayerReadyStates.Clear();
            hostHasConfirmedStart = false; // 【联机修复】同步清除主机确认标记
            UnityEngine.Debug.Log("[Caldalin] 已清除所有准备状态");
        }
    }
}
