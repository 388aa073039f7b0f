/*
 * Hooks the game's unit-possession flow with Harmony so that taking and releasing control of a
 * unit is relayed across a Bolt session and stays consistent on host and clients. ApplyPatches
 * creates one Harmony instance, and PatchPossessionEvents attaches prefixes, postfixes and a
 * transpiler to the camera possession ability, the possession controller's send and receive
 * methods, unit id exchange, disconnect handling and per-unit physics setup. Each target is found
 * by reflection and skipped when absent. The id-exchange and disconnect postfixes maintain shared
 * dictionaries under locks, and GetUnitPossessedBy reads them back, which lets the ExitUnit prefix
 * re-enter the mapped unit when the camera's unit has died.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 附身同步 - 服务器校验 + 广播，客户端接收事件并应用附身
    /// 客户端按键时发 RPC 到服务器，服务器更新 Bolt Unit.OnlyPlayerPossessed 并广播给所有端，
    /// 接收端（含发送者）在 OnEvent 里调 TryPossessUnit/TryRemovePossessionUnit
    /// </summary>
    internal static partial class PossessionSync
    {
        private static PlayerInfoEvent _postfixOnceEvent;
        private static float _lastRosterSent;
        private static bool _rosterQueued;
        private static uint _lastIdSyncId;
        private static float _lastIdSyncAt;
        /// <summary>
        /// Set once by ApplyPatches and reused for every patch below, so PatchPossessionEvents and
        /// the other Patch* helpers must run only after it is assigned.
        /// </summary>
        private static Harmony _harmony;
        private static float _lastHostPossessTime;
        private static float _lastHostExitTime;
        private static Type _cameraPossessType;
        private static object _cachedPossessCam;
        private static bool _inheritTransformPossession;
        private static PossessedNetworkUnit CachedHostPnu;
        private static float PnuCacheUntil;
        private static Landfall.TABS.Unit _cachedLocalPossessedUnit;

        internal static int DodgeSnapForceWeapon
        {
            get { return 125; }
        }

        /// <summary>
        /// Creates the Harmony instance first, then runs each patch group in order; the
        /// overhead-name patches receive the same instance so all hooks share one Harmony id.
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.PossessionSync");

            PatchPossessionEvents();
            PatchPossessGuard();
            PatchPlayerInfoEvent();
            PossessionSync.PossessionNameOverhead.ApplyPatches(_harmony);

            UnityEngine.Debug.Log("[Caldalin] PossessionSync 补丁应用完成");
        }

        private static void PatchPossessionEvents()
        {
            Type t = typeof(PossessedNetworkUnitController);
            // Resolved by name at runtime, so the EnterUnit/ExitUnit patches take the instance as
            // object and are only installed when the type exists in the loaded game.
            Type camPossessType = AccessTools.TypeByName("CameraAbilityPossess");

            if (camPossessType != null)
            {
                // 确保单机模式下也能捕获并播报技能发起的附身
                // 我们不再返回 false，而是仅作为记录并继续执行原逻辑，
                // 在 Postfix 里进行广播
                var enterUnit = AccessTools.Method(camPossessType, "EnterUnit", new[] { typeof(Landfall.TABS.Unit) });
                if (enterUnit != null)
                {
                    _harmony.Patch(enterUnit,
                        prefix: new HarmonyMethod(typeof(PossessionSync), nameof(EnterUnitPrefix)),
                        postfix: new HarmonyMethod(typeof(PossessionSync), nameof(EnterUnitPostfix)));
                    UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch CameraAbilityPossess.EnterUnit (确保无论是否联机都有播报)");
                }

                // 技能「转变」：拦截 ExitUnit，避免误退出导致转变失败
                var exitUnit = AccessTools.Method(camPossessType, "ExitUnit");
                if (exitUnit != null)
                {
                    _harmony.Patch(exitUnit,
                        prefix: new HarmonyMethod(typeof(PossessionSync), nameof(ExitUnitPrefix)),
                        postfix: new HarmonyMethod(typeof(PossessionSync), nameof(ExitUnitPostfix)));
                    UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch CameraAbilityPossess.ExitUnit (转变后防误退出)");
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[Caldalin] PossessionSync: 未找到 CameraAbilityPossess.EnterUnit 方法");
                }
            }
            else
            {
                UnityEngine.Debug.LogWarning("[Caldalin] PossessionSync: 未找到 CameraAbilityPossess 类型");
            }

            // Patch Start -> 让主机端也初始化客户端逻辑
            var startM = t.GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance);
            if (startM != null)
            {
                _harmony.Patch(startM,
                    prefix: null,
                    postfix: new HarmonyMethod(typeof(PossessionSync), nameof(StartPostfix)));
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch Start (让主机端也初始化客户端逻辑)");
            }

            // Patch SendEnterPossessionEvent -> 设置 OnlyServer+AllClients+OnlySelf
            var sendEnter = t.GetMethod("SendEnterPossessionEvent", BindingFlags.NonPublic | BindingFlags.Instance);
            if (sendEnter != null)
            {
                _harmony.Patch(sendEnter,
                    prefix: new HarmonyMethod(typeof(PossessionSync), nameof(SendEnterPossessionPrefix)),
                    postfix: null);
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch SendEnterPossessionEvent (OnlyServer+AllClients+OnlySelf)");
            }

            // Patch SendExitPossessionEvent -> 设置 OnlyServer+AllClients+OnlySelf
            var sendExit = t.GetMethod("SendExitPossessionEvent", BindingFlags.NonPublic | BindingFlags.Instance);
            if (sendExit != null)
            {
                _harmony.Patch(sendExit,
                    prefix: new HarmonyMethod(typeof(PossessionSync), nameof(SendExitPossessionPrefix)),
                    postfix: null);
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch SendExitPossessionEvent (OnlyServer+AllClients+OnlySelf)");
            }

            // Patch OnEnterPossession -> 添加详细日志，让主机端也能触发
            var onEnter = t.GetMethod("OnEnterPossession", BindingFlags.NonPublic | BindingFlags.Instance);
            if (onEnter != null)
            {
                _harmony.Patch(onEnter,
                    prefix: new HarmonyMethod(typeof(PossessionSync), nameof(OnEnterPossessionPrefix)),
                    postfix: new HarmonyMethod(typeof(PossessionSync), nameof(OnEnterPossessionPostfix)));
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch OnEnterPossession (确保主机端也能触发附身事件，添加详细日志)");
            }

            // Patch OnExitPossession -> 添加详细日志，让主机端也能触发
            var onExit = t.GetMethod("OnExitPossession", BindingFlags.NonPublic | BindingFlags.Instance);
            if (onExit != null)
            {
                _harmony.Patch(onExit,
                    prefix: new HarmonyMethod(typeof(PossessionSync), nameof(OnExitPossessionPrefix)),
                    postfix: new HarmonyMethod(typeof(PossessionSync), nameof(OnExitPossessionPostfix)));
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch OnExitPossession (确保主机端也能触发退出附身事件，添加详细日志)");
            }

            // Patch PossessedNetworkUnitController.OnEvent(UnitEnterPossessionEvent)
            var onEnterEvent = AccessTools.Method(t, "OnEvent", new[] { typeof(UnitEnterPossessionEvent) });
            if (onEnterEvent != null)
            {
                _harmony.Patch(onEnterEvent,
                    prefix: new HarmonyMethod(typeof(PossessionSync), nameof(OnUnitEnterPossessionPrefix)),
                    postfix: null);
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch OnEvent(UnitEnterPossessionEvent)");
            }

            // Patch OnEvent(UnitExitPossessionEvent)
            var onExitEvent = AccessTools.Method(t, "OnEvent", new[] { typeof(UnitExitPossessionEvent) });
            if (onExitEvent != null)
            {
                _harmony.Patch(onExitEvent,
                    prefix: new HarmonyMethod(typeof(PossessionSync), nameof(OnUnitExitPossessionPrefix)),
                    postfix: null);
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch OnEvent(UnitExitPossessionEvent)");
            }

            // Patch NetworkUnitsManager.Disconnected for cleanup
            var disconMethod = AccessTools.Method(typeof(NetworkUnitsManager), "Disconnected", new[] { typeof(BoltConnection) });
            if (disconMethod != null)
            {
                _harmony.Patch(disconMethod,
                    prefix: null,
                    postfix: new HarmonyMethod(typeof(PossessionSync), nameof(DisconnectedPostfix)));
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch Disconnected (清除附身映射)");
            }

            // Patch NetworkUnitsManager.OnEvent(UnitIdsEvent) 记录 client->host 映射
            var unitIdsEvent = AccessTools.Method(typeof(NetworkUnitsManager), "OnEvent", new[] { typeof(UnitIdsEvent) });
            if (unitIdsEvent != null)
            {
                _harmony.Patch(unitIdsEvent,
                    prefix: null,
                    postfix: new HarmonyMethod(typeof(PossessionSync), nameof(UnitIdsEventPostfix)));
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch OnEvent(UnitIdsEvent) 记录 client->host 映射");
            }

            // Patch NonOwnerSendUnitIdsEvent -> 添加 OnlyServer flag
            var nonOwnerSend = AccessTools.Method(typeof(NetworkUnitsManager), "NonOwnerSendUnitIdsEvent");
            if (nonOwnerSend != null)
            {
                _harmony.Patch(nonOwnerSend,
                    prefix: new HarmonyMethod(typeof(PossessionSync), nameof(NonOwnerSendUnitIdsEventPrefix)),
                    postfix: null);
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch NonOwnerSendUnitIdsEvent (+OnlyServer)");
            }

            // Patch Create event 方法 -> 绕过 IsSceneEventFromServer 检查，允许主机转发
            {
                // Four Create overloads, with and without a leading byte, all get the same
                // transpiler; each is patched only if reflection finds it.
                var m1 = AccessTools.Method(typeof(UnitEnterPossessionEvent), "Create",
                    new[] { typeof(byte), typeof(BoltConnection), typeof(ReliabilityModes) });
                var m2 = AccessTools.Method(typeof(UnitExitPossessionEvent), "Create",
                    new[] { typeof(byte), typeof(BoltConnection), typeof(ReliabilityModes) });
                var m3 = AccessTools.Method(typeof(UnitEnterPossessionEvent), "Create",
                    new[] { typeof(BoltConnection), typeof(ReliabilityModes) });
                var m4 = AccessTools.Method(typeof(UnitExitPossessionEvent), "Create",
                    new[] { typeof(BoltConnection), typeof(ReliabilityModes) });

                var transpiler = new HarmonyMethod(typeof(PossessionSync), nameof(PossessionAllowServerPostTranspiler));
                if (m1 != null)
                {
                    _harmony.Patch(m1, transpiler: transpiler);
                    UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch UnitEnterPossessionEvent.Create(byte, BoltConnection, ReliabilityModes) (允许主机转发)");
                }
                if (m2 != null)
                {
                    _harmony.Patch(m2, transpiler: transpiler);
                    UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch UnitExitPossessionEvent.Create(byte, BoltConnection, ReliabilityModes) (允许主机转发)");
                }
                if (m3 != null)
                {
                    _harmony.Patch(m3, transpiler: transpiler);
                    UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch UnitEnterPossessionEvent.Create(BoltConnection, ReliabilityModes) (允许主机转发)");
                }
                if (m4 != null)
                {
                    _harmony.Patch(m4, transpiler: transpiler);
                    UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch UnitExitPossessionEvent.Create(BoltConnection, ReliabilityModes) (允许主机转发)");
                }
            }

            // Patch NetworkUnit.OnEnterPossession -> 客户端解除 isKinematic（否则 Wings/AddForce 不生效，玩家为 Kinematic 刚体）
            var nuOnEnter = AccessTools.Method(typeof(NetworkUnit), "OnEnterPossession");
            var nuOnExit = AccessTools.Method(typeof(NetworkUnit), "OnExitPossession");
            if (nuOnEnter != null)
            {
                _harmony.Patch(nuOnEnter,
                    prefix: null,
                    postfix: new HarmonyMethod(typeof(PossessionSync), nameof(NetworkUnitOnEnterPossessionPostfix)));
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch NetworkUnit.OnEnterPossession (客户端附身时解除 isKinematic)");
            }
            if (nuOnExit != null)
            {
                _harmony.Patch(nuOnExit,
                    prefix: null,
                    postfix: new HarmonyMethod(typeof(PossessionSync), nameof(NetworkUnitOnExitPossessionPostfix)));
                UnityEngine.Debug.Log("[Caldalin] PossessionSync: 已 Patch NetworkUnit.OnExitPossession (客户端退出附身时恢复 isKinematic)");
            }
            var nuInit = AccessTools.Method(typeof(NetworkUnit), "Initialize");
            if (nuInit != null)
            {
                _harmony.Patch(nuInit,
                    prefix: null,
                    postfix: new HarmonyMethod(typeof(PossessionSync), nameof(NetworkUnitInitializePostfix)));
            }

            // PossessedNetworkUnit 进入/退出附身前校验 Bolt 运行中且 entity 已挂接
            var pnuOnExit = AccessTools.Method(
                typeof(PossessedNetworkUnit),
                "OnExitPossession",
                new[] { typeof(Landfall.TABS.Unit) });
            if (pnuOnExit != null)
            {
                _harmony.Patch(pnuOnExit,
                    prefix: new HarmonyMethod(typeof(PossessionSync), nameof(PossessedNetworkUnitOnExitPrefix)),
                    postfix: null);
            }

            var pnuOnEnter = AccessTools.Method(
                typeof(PossessedNetworkUnit),
                "OnEnterPossession",
                new[] { typeof(Landfall.TABS.Unit) });
            if (pnuOnEnter != null)
            {
                _harmony.Patch(pnuOnEnter,
                    prefix: new HarmonyMethod(typeof(PossessionSync), nameof(PossessedNetworkUnitOnEnterPrefix)),
                    postfix: null);
            }
        }

        /// <summary>客户端：本机附身成功后让 mainRig 可动力学，否则物理推力全部是空操作。</summary>
        private static void NetworkUnitOnEnterPossessionPostfix(NetworkUnit __instance)
        {
            // Null-conditional access so a NetworkUnit without a Unit ends the postfix instead of
            // throwing.
            var unit = __instance?.Unit;
            if (unit == null) return;

            // Pure host (server and not client): only enable transform sync, and only when the
            // unit's api reports it possessed; the kinematic change below is for clients only.
            if (BoltNetwork.IsServer && !BoltNetwork.IsClient)
            {
                if (unit.api != null && unit.api.IsPossessed)
                    EnableHostPossessionTransformSync(unit);
                return;
            }

            if (!BoltNetwork.IsClient) return;
            if (unit.data?.mainRig == null) return;

            try
            {
                Rigidbody rb = unit.data.mainRig;
                // Only flips and logs when the rig is still kinematic, so repeated enter calls are
                // silent no-ops.
                if (rb.isKinematic)
                {
                    rb.isKinematic = false;
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 客户端附身 unit={unit.InstanceId}，已解除 mainRig.isKinematic（使 Wings/AddForce 生效）");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] NetworkUnitOnEnterPossessionPostfix: {ex.Message}");
            }
        }

        /// <summary>
        /// Harmony fills the unit argument by name from the patched Initialize method's parameter.
        /// </summary>
        private static void NetworkUnitInitializePostfix(NetworkUnit __instance, Landfall.TABS.Unit unit)
        {
            // Runs only on a pure host with a real unit; on clients the enter postfix handles
            // physics instead.
            if (!BoltNetwork.IsServer || BoltNetwork.IsClient || unit == null)
                return;
            // 仅当该单位正被本机附身时才启用 transform 同步
            try
            {
                object cam = GetPossessCamera();
                // Syncs if either the camera's current unit is this unit or the possession mapping
                // says the local player holds it; any exception leaves sync off.
                bool shouldSync = (cam != null && GetCameraCurrentUnit(cam) == unit) || IsUnitPossessedByLocalPlayer(unit);
                if (shouldSync)
                {
                    EnableHostPossessionTransformSync(unit);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Client-only mirror of the enter postfix: it returns early on any server and when not a
        /// client.
        /// </summary>
        private static void NetworkUnitOnExitPossessionPostfix(NetworkUnit __instance)
        {
            if (BoltNetwork.IsServer || !BoltNetwork.IsClient)
                return;
            var rd = __instance?.Unit?.data;
            if (rd?.mainRig == null) return;
            try
            {
                // Restores kinematic only when the unit's data asks for a kinematic main rig, so
                // units configured as dynamic stay dynamic after exit.
                if (rd.setMainRigKinematic && !rd.mainRig.isKinematic)
                    rd.mainRig.isKinematic = true;
            }
            catch
            {
            }
        }

        /// <summary>技能/核心链路：退出附身前放行，避免 NRE（Bolt 未就绪或 entity 已失效时直接跳过原逻辑）。</summary>
        private static bool PossessedNetworkUnitOnExitPrefix(PossessedNetworkUnit __instance)
        {
            // Returning false skips the original OnExitPossession; this happens when Bolt is not
            // running, the entity is missing or detached, or the checks themselves throw.
            try
            {
                if (__instance == null || !BoltNetwork.IsRunning)
                    return false;
                if (__instance.entity == null || !__instance.entity.IsAttached)
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>技能/核心链路：进入附身前放行，避免 NRE（Bolt 未就绪或 entity 已失效时直接跳过原逻辑）。</summary>
        private static bool PossessedNetworkUnitOnEnterPrefix(PossessedNetworkUnit __instance)
        {
            // Same gate as the exit prefix: the original enter logic runs only when Bolt is
            // running and the entity is attached.
            try
            {
                if (__instance == null || !BoltNetwork.IsRunning)
                    return false;
                if (__instance.entity == null || !__instance.entity.IsAttached)
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 允许主机事件转发：把调用后的 brtrue 改为 pop + 无条件跳转，使 if(!IsSceneEventFromServer){...return null;} 分支不再执行，
        /// 保留原指令序列用于 return 分支，确保 CIL 栈平衡。
        /// </summary>
        private static IEnumerable<CodeInstruction> PossessionAllowServerPostTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // Works on a copy of the IL and rewrites only the first call that is immediately
            // followed by a brtrue or brtrue.s with a target label.
            var code = new List<CodeInstruction>(instructions);
            for (int i = 0; i < code.Count - 1; i++)
            {
                // The call's bool result is what the brtrue tests, so only call/callvirt
                // immediately before the branch qualify.
                if (code[i].opcode != OpCodes.Call && code[i].opcode != OpCodes.Callvirt)
                    continue;
                var next = code[i + 1];
                if (next.opcode != OpCodes.Brtrue && next.opcode != OpCodes.Brtrue_S)
                    continue;
                if (next.operand == null) continue;
                bool isShort = next.opcode == OpCodes.Brtrue_S;
                // Example: call X; brtrue.s L becomes call X; pop; br.s L. The pop discards the
                // bool so the stack stays balanced, and the jump to L is taken whatever X
                // returned.
                code[i + 1] = new CodeInstruction(OpCodes.Pop);
                // Keeps the short or long form of the original branch and its label operand.
                code.Insert(i + 2, new CodeInstruction(isShort ? OpCodes.Br_S : OpCodes.Br, next.operand));
                return code;
            }
            // With no matching call/branch pair the method body is returned unchanged.
            return code;
        }

        private static void UnitIdsEventPostfix(UnitIdsEvent idsEvent)
        {
            // Only the server records mappings; a repeated client id overwrites the earlier host
            // id.
            if (!BoltNetwork.IsServer || idsEvent == null) return;
            try
            {
                int hostUnitId = idsEvent.UnitInstanceId;
                int clientUnitId = idsEvent.UnitRemoteInstanceId;
                // The dictionary is shared with other readers, so writes happen under a lock on
                // the dictionary itself.
                lock (ClientIdToHostUnitId)
                {
                    ClientIdToHostUnitId[clientUnitId] = hostUnitId;
                }
                UnityEngine.Debug.Log($"[Caldalin] PossessionSync UnitIdsEvent: 记录 clientId={clientUnitId} -> hostId={hostUnitId}");
            }
            catch { }
        }

        /// <summary>
        /// Parameters are bound by name to the original NonOwnerSendUnitIdsEvent arguments.
        /// </summary>
        private static bool NonOwnerSendUnitIdsEventPrefix(int instanceId, int remoteInstanceId)
        {
            // On hosts the original method runs unchanged.
            if (!BoltNetwork.IsClient)
                return true;
            // A zero instance id sends nothing and also suppresses the original.
            if (instanceId == 0)
                return false;
            try
            {
                // Posts to others plus OnlyServer, reliable and ordered, passing remoteInstanceId
                // before instanceId; the original is skipped afterwards even if this throws.
                UnitIdsEvent.Post(GlobalTargets.Others | GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered, remoteInstanceId, instanceId);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] NonOwnerSendUnitIdsEvent +OnlyServer 异常: {ex.Message}");
            }
            return false;
        }

        private static void DisconnectedPostfix(BoltConnection connection)
        {
            if (connection == null) return;
            // The connection id keys the connection-to-unit map; nothing happens if this
            // connection had no possessed unit.
            uint connId = connection.ConnectionId;
            // Locks ConnectionPossessedUnit and then UnitPossessor inside it; any other code
            // taking both in the reverse order could deadlock against this.
            lock (ConnectionPossessedUnit)
            {
                if (ConnectionPossessedUnit.TryGetValue(connId, out int unitId))
                {
                    lock (UnitPossessor)
                    {
                        UnitPossessor.Remove(unitId);
                    }
                    ConnectionPossessedUnit.Remove(connId);
                    // After the maps are cleared, the overhead name and the transform receiver
                    // tied to that unit id are removed as well.
                    PossessionSync.PossessionNameOverhead.ClearByUnitInstanceId(unitId);
                    RemovePossessionTransformReceiver(unitId);
                }
            }
        }

        // ==================== CameraAbilityPossess.EnterUnit (技能附身) ====================

        private static void EnterUnitPrefix(object __instance, Landfall.TABS.Unit unitAPI)
        {
            // Logging only; the void prefix never blocks EnterUnit.
            try
            {
                if (unitAPI != null)
                {
                    bool isServer = BoltNetwork.IsServer;
                    bool isClient = BoltNetwork.IsClient;
                    bool isRunning = BoltNetwork.IsRunning;

                    UnityEngine.Debug.Log($"[Caldalin] ========== 操控单位播报 ==========");
                    UnityEngine.Debug.Log($"[Caldalin] 玩家操控单位: unit={unitAPI.InstanceId}, RemoteInstanceId={unitAPI.RemoteInstanceId}");
                    UnityEngine.Debug.Log($"[Caldalin] 联机状态: IsServer={isServer}, IsClient={isClient}, IsRunning={isRunning}");
                    UnityEngine.Debug.Log($"[Caldalin] ================================");
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[Caldalin] EnterUnitPrefix: unitAPI 为 null");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] EnterUnitPrefix 异常: {ex.Message}");
            }
        }

        /// <summary>
        /// EnterUnit Postfix - 校验 currentUnit 与目标单位一致；纯主机端由 HandleHostSelfPossession 处理本机附身。
        /// </summary>
        private static void EnterUnitPostfix(object __instance, Landfall.TABS.Unit unitAPI)
        {
            try
            {
                // Both the camera instance and the target must be present before the result is
                // checked.
                if (unitAPI == null || __instance == null)
                    return;

                // 我们以 currentUnit 校验（多数游戏版本与参数无关）
                var current = GetCameraCurrentUnit(__instance);
                if (current == null || current != unitAPI)
                {
                    UnityEngine.Debug.LogWarning($"[Caldalin] EnterUnitPostfix: currentUnit 不匹配或为 null");
                    return;
                }

                UnityEngine.Debug.Log($"[Caldalin] EnterUnitPostfix: 操控单位成功 unit={current.InstanceId}, RemoteInstanceId={current.RemoteInstanceId}");

                // Only a pure host handles its own possession here; clients rely on the
                // controller's event path.
                if (BoltNetwork.IsServer && !BoltNetwork.IsClient)
                {
                    HandleHostSelfPossession(current);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] EnterUnitPostfix 异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Returning false or setting __runOriginal to false both skip the original ExitUnit; the
        /// method keeps them in agreement.
        /// </summary>
        private static bool ExitUnitPrefix(object __instance, ref bool __runOriginal)
        {
            // Outside a running Bolt session the exit always proceeds normally.
            if (!BoltNetwork.IsRunning || __instance == null)
                return true;
            try
            {
                var cur = GetCameraCurrentUnit(__instance);
                // The cast to UnityEngine.Object uses Unity's destroyed-object check, so a
                // destroyed unit counts as absent.
                if (cur != null && (UnityEngine.Object)cur)
                {
                    // Unity 对 Destroy 之后的对象需再做一次布尔判断，避免转变结算时 NRE
                    if (cur.data == null || !cur.data.Dead)
                        return true;
                }
                // Reached when the camera's unit is gone or dead, e.g. after a transformation
                // replaces it; the unit this machine is mapped to decides whether to cancel.
                var mapped = GetLocalMappedPossessedUnit();
                if (mapped != null && (UnityEngine.Object)mapped)
                {
                    // Example: the current unit is dead but the mapped unit is alive, so the exit
                    // is cancelled and the camera re-enters the mapped unit.
                    if (mapped.data == null || !mapped.data.Dead)
                    {
                        __runOriginal = false;
                        UnityEngine.Debug.Log($"[Caldalin] ExitUnit: 拦截误退出，重新附身 mapped={mapped.InstanceId} remote={mapped.RemoteInstanceId}");
                        TryLocalEnterUnit(mapped);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] ExitUnitPrefix: {ex.Message}");
            }
            // Exceptions and the no-mapping case fall back to the normal exit.
            return true;
        }

        /// <summary>本机当前附身单位（可能本地 InstanceId 或 RemoteInstanceId）；客户端按自身连接 ID 查，服务器则按「主机 = ConnectionId 0」查</summary>
        public static Landfall.TABS.Unit GetLocalMappedPossessedUnit()
        {
            // The server looks itself up as connection 0; a client uses its own server connection
            // id.
            uint cid = BoltNetwork.IsServer ? 0u : GetMyServerConnectionId();
            return GetUnitPossessedBy(cid);
        }


        /// <summary>
        /// Returns null for an unknown connection, a stored id of 0, a missing units manager, no
        /// unit found, or any exception.
        /// </summary>
        internal static Landfall.TABS.Unit GetUnitPossessedBy(uint cid)
        {
            int unitId = 0;
            // The lock covers only the dictionary read; the service lookup below runs after it is
            // released.
            lock (ConnectionPossessedUnit)
            {
                if (!ConnectionPossessedUnit.TryGetValue(cid, out unitId) || unitId == 0)
                    return null;
            }

            try
            {
                var nuMgr = ServiceLocator.GetService<INetworkUnitsManager>();
                if (nuMgr == null) return null;
                // The stored id can be either a local InstanceId or a RemoteInstanceId, so the
                // local id is tried first and the remote id second.
                var u = nuMgr.GetUnitByInstanceId(unitId);
                if (u == null)
                    u = nuMgr.GetUnitByRemoteInstanceId(unitId);
                return u;
            }
            catch
            {
            }
            return null;
        }
    }
}
