/*
 * Installs Harmony patches that reroute unit possession in a Photon Bolt session: the camera
 * ability's enter and exit, the possession controller's start, send and receive hooks, the
 * possession event factories, unit-id exchange and disconnect cleanup. On the host (IsServer and
 * not IsClient), the hooks take over entry: they send the possession event themselves and attach
 * host transform sync. On clients they switch the main rigidbody's kinematic flag and post unit-id
 * pairs straight to the server. Shared state sits in lock-guarded maps: ConnectionPossessedUnit
 * (connection id to unit id, where key 0 is the host), UnitPossessor and ClientIdToHostUnitId.
 * ApplyPatches must run before any hook can fire, because it creates the Harmony instance that
 * every patch method uses.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    //这个脚本用于同步单位附身事件，主要是启动补丁
    
    /// <summary>
    /// 附身状态同步：拦截附身/退出附身事件，构造 UnitEnterPossessionEvent 并在客户端处理。
    /// </summary>
    
    internal static partial class PossessionSync
    {
        //核心静态类和私有静态字段
        private static Harmony _harmony;

        private static float _lastHostPossessTime;    // 最近一次附身补丁触发时间
        private static float _lastHostExitTime;       // 最近一次退出附身补丁触发时间
        private static object _cachedPossessCam;
        /// <summary>
        /// Read by ExitUnitPostfix; while it is true, the host's own exit handling
        /// (HandleHostSelfExit) is skipped.
        /// </summary>
        private static bool _inheritTransformPossession;
        private static PossessedNetworkUnit CachedHostPnu; //缓存主机端附身的单位
        private static float PnuCacheUntil;
        private static Unit _cachedLocalPossessedUnit;      // 客机端本地玩家为主机附身单位构造的Unit（不在NetworkUnitsManager注册，需缓存）
        
        private static PlayerInfoEvent _postfixOnceEvent;// 用于通知玩家信息变更的网络事件
        private static float _lastRosterSent;    // 最近一次发送玩家名册的时间
        private static bool _rosterQueued;       // 标记有待发送的 roster
        private static uint _lastIdSyncId;
        private static float _lastIdSyncAt;

        /// <summary>
        /// A plain membership test on ExcludedConnectionIds; it does no locking of its own.
        /// </summary>
        internal static bool IsExcludedConnection(uint connectionId)
        {
            return ExcludedConnectionIds.Contains(connectionId);
        }
        
        internal static int DodgeSnapForceWeapon => 125;
        
        
        
        // 遵循"先绑定字段 → 再定义方法 → 最后打补丁"的顺序
        public static void ApplyPatches()
        {
            // Must be assigned first, since every PatchXxx helper below and the nested overhead
            // patcher use this same instance.
            _harmony = new Harmony("Caldalin.PossessionSync");
            PatchPossessionEvents();
            PatchPossessGuard();
            PatchPlayerInfoEvent();
            // The nested class gets the shared Harmony instance so that its patches are registered
            // under the same id.
            PossessionSync.PossessionNameOverhead.ApplyPatches(_harmony);
            Debug.Log((object)"[Caldalin] PossessionSync 补丁应用完成");
        }
        
        /// <summary>
        /// Resolves a hook by method name on PossessionSync through reflection, so renaming a hook
        /// method without updating its string here detaches that hook.
        /// </summary>
        private static HarmonyMethod Hook(string name)
        {
            return new HarmonyMethod(typeof(PossessionSync), name);
        }

        private static void PatchPossessionEvents()
        {
            // Most patched targets below live on this controller type, so it is captured once.
            Type type = typeof(PossessedNetworkUnitController);

            //CameraAbilityPossess.EnterUnit（带参数）、CameraAbilityPossess.ExitUnit
            _harmony.Patch(
                AccessTools.Method(
                    typeof(CameraAbilityPossess),
                    "EnterUnit",
                    new Type[] { typeof(Unit) }
                ),
                prefix: Hook("EnterUnitPrefix"),
                postfix: Hook("EnterUnitPostfix")
            );

            // No parameter types are given, so the ExitUnit method is looked up by name alone.
            _harmony.Patch(
                AccessTools.Method(typeof(CameraAbilityPossess), "ExitUnit"),
                prefix: Hook("ExitUnitPrefix"),
                postfix: Hook("ExitUnitPostfix")
            );

            //PossessedNetworkUnitController.Start
            _harmony.Patch(AccessTools.Method(type, "Start"), postfix: Hook("StartPostfix"));

            //PossessedNetworkUnitController.SendEnterPossessionEvent、SendExitPossessionEvent
            _harmony.Patch(
                AccessTools.Method(type, "SendEnterPossessionEvent"),
                prefix: Hook("SendEnterPossessionPrefix")
            );

            // This prefix and the one above intercept the controller's own send paths for enter
            // and exit events.
            _harmony.Patch(
                AccessTools.Method(type, "SendExitPossessionEvent"),
                prefix: Hook("SendExitPossessionPrefix")
            );

            //PossessedNetworkUnitController.OnEnterPossession、OnExitPossession
            _harmony.Patch(
                AccessTools.Method(type, "OnEnterPossession"),
                prefix: Hook("OnEnterPossessionPrefix"),
                postfix: Hook("OnEnterPossessionPostfix")
            );

            // Prefix plus postfix on exit mirrors the enter pair above.
            _harmony.Patch(
                AccessTools.Method(type, "OnExitPossession"),
                prefix: Hook("OnExitPossessionPrefix"),
                postfix: Hook("OnExitPossessionPostfix")
            );

            //OnEvent(UnitEnterPossessionEvent)、OnEvent(UnitExitPossessionEvent)
            _harmony.Patch(
                AccessTools.Method(type, "OnEvent", new Type[] { typeof(UnitEnterPossessionEvent) }),
                prefix: Hook("OnUnitEnterPossessionPrefix")
            );

            // OnEvent is overloaded per event type, so the parameter type array picks the
            // exit-event overload, just as the enter-event overload was picked above.
            _harmony.Patch(
                AccessTools.Method(type, "OnEvent", new Type[] { typeof(UnitExitPossessionEvent) }),
                prefix: Hook("OnUnitExitPossessionPrefix")
            );

            //NetworkUnitsManager.Disconnected、OnEvent(UnitIdsEvent)、NonOwnerSendUnitIdsEvent
            _harmony.Patch(
                AccessTools.Method(typeof(NetworkUnitsManager), "Disconnected", new Type[] { typeof(BoltConnection) }),
                postfix: Hook("DisconnectedPostfix")
            );

            // Postfix runs after the manager has handled the id pair, to record the client-to-host
            // mapping on the server.
            _harmony.Patch(
                AccessTools.Method(typeof(NetworkUnitsManager), "OnEvent", new Type[] { typeof(UnitIdsEvent) }),
                postfix: Hook("UnitIdsEventPostfix")
            );

            // Prefix replaces the client's id reply with a direct post to the server.
            _harmony.Patch(
                AccessTools.Method(typeof(NetworkUnitsManager), "NonOwnerSendUnitIdsEvent"),
                prefix: Hook("NonOwnerSendUnitIdsEventPrefix")
            );

            // 附身事件的 Create 走 transpiler，去掉其中的服务器判断分支。
            HarmonyMethod allowServerPost = Hook("PossessionAllowServerPostTranspiler");
            // Each event type has a three-argument and a two-argument Create overload; all four
            // receive the same transpiler, which removes the server-side branch.
            System.Type unitExitPossessionEvent = typeof(UnitExitPossessionEvent);
            _harmony.Patch(
                AccessTools.Method(typeof(UnitEnterPossessionEvent), "Create", new[] { typeof(byte), typeof(BoltConnection), typeof(ReliabilityModes) }),
                transpiler: allowServerPost);
            _harmony.Patch(
                AccessTools.Method(unitExitPossessionEvent, "Create", new[] { typeof(byte), typeof(BoltConnection), typeof(ReliabilityModes) }),
                transpiler: allowServerPost);
            _harmony.Patch(
                AccessTools.Method(typeof(UnitEnterPossessionEvent), "Create", new[] { typeof(BoltConnection), typeof(ReliabilityModes) }),
                transpiler: allowServerPost);
            _harmony.Patch(
                AccessTools.Method(unitExitPossessionEvent, "Create", new[] { typeof(BoltConnection), typeof(ReliabilityModes) }),
                transpiler: allowServerPost);
            // NetworkUnit-level postfixes adjust transform sync on the host and rigidbody
            // kinematics on clients.
            _harmony.Patch(
                AccessTools.Method(typeof(NetworkUnit), "OnEnterPossession"),
                postfix: Hook("NetworkUnitOnEnterPossessionPostfix"));
            _harmony.Patch(
                AccessTools.Method(typeof(NetworkUnit), "OnExitPossession"),
                postfix: Hook("NetworkUnitOnExitPossessionPostfix"));
            _harmony.Patch(
                AccessTools.Method(typeof(NetworkUnit), "Initialize"),
                postfix: Hook("NetworkUnitInitializePostfix"));

            // The Unit-typed overload is selected explicitly; the prefix can veto the original
            // when the Bolt entity is not usable.
            _harmony.Patch(AccessTools.Method(typeof(PossessedNetworkUnit), "OnExitPossession", new[] { typeof(Unit) }), 
                prefix: Hook("PossessedNetworkUnitOnExitPrefix"));

            _harmony.Patch(AccessTools.Method(typeof(PossessedNetworkUnit), "OnEnterPossession", new[] { typeof(Unit) }), 
                prefix: Hook("PossessedNetworkUnitOnEnterPrefix"));
        }



        /// <summary>
        /// Host and client take separate paths; the host branch always returns, so the kinematic
        /// change below only ever happens on a client.
        /// </summary>
        private static void NetworkUnitOnEnterPossessionPostfix(NetworkUnit __instance)
        {
            if (__instance?.Unit == null) return;

            // == 主机端 ==
            if (BoltNetwork.IsServer && !BoltNetwork.IsClient)
            {
                // 只在真的主机附身了才挂同步
                if (__instance.Unit.api != null && __instance.Unit.api.IsPossessed)
                {
                    EnableHostPossessionTransformSync(__instance.Unit);
                }
                return;
            }

            // == 客机端 ==
            // 只有客户端拿到 mainRig 后才解除 kinematic。
            if (!BoltNetwork.IsClient) return;
            // A unit without a main rigidbody needs no change, so the postfix stops here.
            if (__instance.Unit.data?.mainRig == null) return;
            try
            {
                var r = __instance.Unit.data.mainRig;
                // Only a kinematic rig is switched and logged, so repeated calls on a rig that is
                // already dynamic do nothing.
                if (r.isKinematic)
                {
                    r.isKinematic = false;
                    Debug.Log($"[Caldalin] PossessionSync: 客户端附身 unit={__instance.Unit.InstanceId}，已解除 mainRig.isKinematic（使 Wings/AddForce 生效）");
                }
            }
            catch (Exception ex) { Debug.LogWarning($"[Caldalin] NetworkUnitOnEnterPossessionPostfix: {ex.Message}"); }
        }

        /// <summary>
        /// Host only. Initialization can come just before possession, so the unit is matched either
        /// against the camera's current unit or against local-player possession.
        /// </summary>
        private static void NetworkUnitInitializePostfix(NetworkUnit __instance, Unit unit)
        {
            if (!BoltNetwork.IsServer || BoltNetwork.IsClient) return;
            if (unit == null) return;

            // 相机技能可能紧接着进入附身；只要是相机当前单位也挂上主机同步。
            try
            {
                var cam = GetPossessCamera();
                var passengerUnit = cam != null ? GetCameraCurrentUnit(cam) : null;
                if (passengerUnit == unit || IsUnitPossessedByLocalPlayer(unit))
                {
                    EnableHostPossessionTransformSync(unit);
                }
            }
            catch { }
        }

        /// <summary>
        /// Client counterpart of the enter postfix: it sets the rig back to kinematic, but only
        /// when the unit's data asks for a kinematic main rig (setMainRigKinematic) and the rig is
        /// currently dynamic.
        /// </summary>
        private static void NetworkUnitOnExitPossessionPostfix(NetworkUnit __instance)
        {
            if (BoltNetwork.IsServer || !BoltNetwork.IsClient) return;
            var unit = __instance?.Unit;
            if (unit?.data?.mainRig == null) return;

            try
            {
                if (unit.data.setMainRigKinematic && !unit.data.mainRig.isKinematic)
                    unit.data.mainRig.isKinematic = true;
            }
            catch { }
        }

        /// <summary>
        /// Returning false skips the original OnExitPossession when the instance is null, Bolt is
        /// not running, or its entity is missing or detached; an exception during these checks also
        /// skips it.
        /// </summary>
        private static bool PossessedNetworkUnitOnExitPrefix(PossessedNetworkUnit __instance)
        {
            try
            {
                if (__instance == null) return false;
                if (!BoltNetwork.IsRunning) return false;

                var entity = __instance.entity;
                if (entity == null || !entity.IsAttached) return false;
            }
            catch { return false; }
            return true;
        }

        // PossessedNetworkUnit.OnEnterPossession 内部的原版转发
        private static bool PossessedNetworkUnitOnEnterPrefix(PossessedNetworkUnit __instance)
        {
            // Same veto rules as the exit prefix above, applied to entering possession.
            try
            {
                if (__instance == null) return false;
                if (!BoltNetwork.IsRunning) return false;

                var entity = __instance.entity;
                if (entity == null || !entity.IsAttached) return false;
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// Rewrites the first pattern "call X; brtrue L" into "call X; pop; br L". The pop keeps
        /// the evaluation stack balanced by discarding the call's bool that brtrue used to consume,
        /// and br then always jumps to L, so the path taken when the call returned true becomes
        /// unconditional. Only the first match is changed; if no call is followed by brtrue, the IL
        /// comes back unmodified.
        /// </summary>
        private static IEnumerable<CodeInstruction> PossessionAllowServerPostTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // 找到第一个紧跟 brtrue 的调用，把条件跳转改成：弹出调用结果 + 无条件跳转。
            var list = new List<CodeInstruction>(instructions);
            for (int i = 0; i < list.Count - 1; i++)
            {
                if (list[i].opcode != OpCodes.Call && list[i].opcode != OpCodes.Callvirt) continue;
                var next = list[i + 1];
                if (next.opcode != OpCodes.Brtrue && next.opcode != OpCodes.Brtrue_S) continue;
                // A branch without a target label cannot be redirected, so the scan moves on.
                if (next.operand == null) continue;
                // The replacement jump keeps the original branch's short or long form.
                bool isShort = next.opcode == OpCodes.Brtrue_S;
                list[i + 1] = new CodeInstruction(OpCodes.Pop);                       // brtrue → Pop（弹出调用结果）
                // Inserted right after the pop so that control falls straight from the pop into
                // the jump.
                list.Insert(i + 2, new CodeInstruction(isShort ? OpCodes.Br_S : OpCodes.Br, next.operand)); // 无条件跳转
                return list;
            }
            return list;
        }
        
        
        // ---------------------------------------------------------------
        // UnitIdsEvent 拦截：记录 clientId -> hostId 映射
        // ---------------------------------------------------------------
        private static void UnitIdsEventPostfix(UnitIdsEvent idsEvent)
        {
            // Server only. Example: UnitRemoteInstanceId=7 and UnitInstanceId=42 store
            // ClientIdToHostUnitId[7]=42; a later event for the same client id overwrites the
            // entry. The dictionary itself serves as the lock object, so other code that locks it
            // is serialized with this write.
            if (!BoltNetwork.IsServer || idsEvent == null) return;
            try
            {
                int hostId = idsEvent.UnitInstanceId;
                int clientId = idsEvent.UnitRemoteInstanceId;
                lock (ClientIdToHostUnitId)
                    ClientIdToHostUnitId[clientId] = hostId;
                Debug.Log($"[Caldalin] PossessionSync UnitIdsEvent: 记录 clientId={clientId} -> hostId={hostId}");
            }
            catch { }
        }

        /// <summary>
        /// Not a client: the original runs. On a client the original is always skipped: an
        /// instanceId of 0 sends nothing, and any other id is posted to the server with
        /// remoteInstanceId first and instanceId second, even if that post throws.
        /// </summary>
        private static bool NonOwnerSendUnitIdsEventPrefix(int instanceId, int remoteInstanceId)
        {
            if (!BoltNetwork.IsClient) return true;
            if (instanceId == 0) return false;
            try
            {
                // The event goes to GlobalTargets.OnlyServer instead of through the original
                // sender.
                UnitIdsEvent.Post(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered, remoteInstanceId, instanceId);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Caldalin] NonOwnerSendUnitIdsEvent +OnlyServer 异常: {ex.Message}");
            }
            return false;
        }
        
        // ---------------------------------------------------------------
        // 断线时清理附身状态
        // ---------------------------------------------------------------
        private static void DisconnectedPostfix(BoltConnection connection)
        {
            // Finds the unit the departing connection possessed and removes it from UnitPossessor,
            // ConnectionPossessedUnit, the overhead names and the transform receivers.
            // ConnectionPossessedUnit is locked first and UnitPossessor inside it. A connection
            // with no mapping changes nothing.
            if (connection == null) return;
            uint cid = connection.ConnectionId;
            lock (ConnectionPossessedUnit)
            {
                if (ConnectionPossessedUnit.TryGetValue(cid, out int unitId))
                {
                    lock (UnitPossessor) UnitPossessor.Remove(unitId);
                    ConnectionPossessedUnit.Remove(cid);
                    PossessionSync.PossessionNameOverhead.ClearByUnitInstanceId(unitId);
                    RemovePossessionTransformReceiver(unitId);
                }
            }
        }

        // ---------------------------------------------------------------
        // CameraAbilityPossess.EnterUnit
        // ---------------------------------------------------------------
        
        private static void EnterUnitPrefix(object __instance, Unit unitAPI)
        {
            // Logging only: the unit and the Bolt state are written out, and any exception is
            // swallowed so that it cannot stop the original EnterUnit. Harmony binds unitAPI by
            // parameter name.
            try
            {
                if (unitAPI != null)
                {
                    // 打印联机状态信息
                    bool isServer = BoltNetwork.IsServer;
                    bool isClient = BoltNetwork.IsClient;
                    bool isRunning = BoltNetwork.IsRunning;
                    
                    Debug.Log($"[Caldalin] ========== 操控单位播报 ==========");
                    Debug.Log($"[Caldalin] 玩家操控单位: unit={unitAPI.InstanceId}, RemoteInstanceId={unitAPI.RemoteInstanceId}");
                    Debug.Log($"[Caldalin] 联机状态: IsServer={isServer}, IsClient={isClient}, IsRunning={isRunning}");
                    Debug.Log($"[Caldalin] ================================");
                }
                else
                {
                    Debug.LogWarning($"[Caldalin] EnterUnitPrefix: unitAPI 为 null");
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[Caldalin] EnterUnitPrefix 异常: {ex.Message}");
            }
        }

        private static void EnterUnitPostfix(object __instance, Unit unitAPI)
        {
            try
            {
                // Runs after the original, so the camera's currentUnit must equal the argument
                // before the entry is treated as done; then only the host goes on to send its own
                // possession.
                if (unitAPI == null || __instance == null) return;
                
                // 读取相机的 currentUnit 进行校验
                var currentUnit = GetCameraCurrentUnit(__instance);
                if (currentUnit == null || currentUnit != unitAPI)
                {
                    Debug.LogWarning($"[Caldalin] EnterUnitPostfix: currentUnit 不匹配或为 null");
                    return;
                }
                
                Debug.Log($"[Caldalin] EnterUnitPostfix: 操控单位成功 unit={currentUnit.InstanceId}, RemoteInstanceId={currentUnit.RemoteInstanceId}");

                if (BoltNetwork.IsServer && !BoltNetwork.IsClient)
                {
                    HandleHostSelfPossession(currentUnit);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[Caldalin] EnterUnitPostfix 异常: {ex.Message}");
            }
        }

        // ---------------------------------------------------------------
        // CameraAbilityPossess.ExitUnit — 拦截误退出
        // ---------------------------------------------------------------
        private static bool ExitUnitPrefix(object __instance, bool __runOriginal)
        {
            // Offline or without an instance, the original exit always runs.
            if (!BoltNetwork.IsRunning || __instance == null) return true;

            try
            {
                var currentUnit = GetCameraCurrentUnit(__instance);
                // The bool cast uses Unity's object check, so a destroyed unit counts as missing
                // even while the reference is non-null.
                if (currentUnit != null && (bool)currentUnit)
                {
                    // 正常活着时放行原版，退死亡附身必须能退
                    if (currentUnit.data == null || !currentUnit.data.Dead)
                        return true;
                }

                // 本地映射的附身单位仍然活着时，重新附身到该单位
                var mappedUnit = GetLocalMappedPossessedUnit();
                // Reached when the camera unit is missing or dead. Example: camera unit dead,
                // mapped unit alive: the exit is cancelled and the mapped unit is re-entered. If
                // both are dead or missing, the original exit runs.
                if (mappedUnit != null && (bool)mappedUnit)
                {
                    if (mappedUnit.data == null || !mappedUnit.data.Dead)
                    {
                        // Returning false skips the original even if another prefix returns true.
                        __runOriginal = false;
                        Debug.Log($"[Caldalin] ExitUnit: 拦截误退出，重新附身 mapped={mappedUnit.InstanceId} remote={mappedUnit.RemoteInstanceId}");
                        TryLocalEnterUnit(mappedUnit);
                        return false;
                    }
                }
            }
            catch (Exception ex) { Debug.LogWarning($"[Caldalin] ExitUnitPrefix: {ex.Message}"); }

            return true;
        }

        /// <summary>
        /// The host looks itself up under key 0; a client uses its connection id on the server.
        /// </summary>
        public static Unit GetLocalMappedPossessedUnit()
        {
            var cid = BoltNetwork.IsServer ? 0U : GetMyServerConnectionId();
            return GetUnitPossessedBy(cid);
        }

        // 通用：根据 connectionId + ConnectionPossessedUnit 查主机端的靶单位
        internal static Unit GetUnitPossessedBy(uint cid)
        {
            // A missing entry and a stored id of 0 both mean no possession. The lock is released
            // before the service calls below.
            int unitId = 0;
            lock (ConnectionPossessedUnit)
            {
                if (!ConnectionPossessedUnit.TryGetValue(cid, out unitId) || unitId == 0) return null;
            }
            try
            {
                var mgr = ServiceLocator.GetService<INetworkUnitsManager>();
                if (mgr == null) return null;
                var unit = mgr.GetUnitByInstanceId(unitId);
                // The stored id may be either a host instance id or a remote instance id, so both
                // lookups are tried in that order.
                if (unit == null) unit = mgr.GetUnitByRemoteInstanceId(unitId);
                return unit;
            }
            catch { return null; }
        }

        // 清理指定单位残留的附身映射、头顶名称和位姿同步，确保之后能再次正常附身。
        public static void ClearStalePossessionForUnit(Unit unit)
        {
            // Clears both the instance id and, when nonzero, the remote instance id from every
            // store, so that this unit can be possessed again.
            if (unit == null) return;
            try
            {
                int remoteId = unit.InstanceId;
                int remoteRemote = unit.RemoteInstanceId;
                
                lock (UnitPossessor)
                {
                    UnitPossessor.Remove(remoteId);
                    if (remoteRemote != 0) UnitPossessor.Remove(remoteRemote);
                }

                lock (ConnectionPossessedUnit)
                {
                    var cid = BoltNetwork.IsServer ? 0U : GetMyServerConnectionId();
                    // Entries in ConnectionPossessedUnit are removed only when the local
                    // connection's own mapping does not point at this unit. Example: local cid
                    // maps to 10 and cid 5 maps to 42, the unit's id: cid 5's entry goes. If the
                    // local cid maps to 42, no entry is removed.
                    if (!ConnectionPossessedUnit.TryGetValue(cid, out var mapped) || (mapped != remoteId && (remoteRemote == 0 || mapped != remoteRemote)))
                    {
                        // Keys are collected first and removed afterwards, because a dictionary
                        // cannot be changed while it is being enumerated.
                        var dead = new List<uint>();
                        foreach (var kv in ConnectionPossessedUnit)
                        {
                            if (kv.Value == remoteId || (remoteRemote != 0 && kv.Value == remoteRemote)) dead.Add(kv.Key);
                        }
                        for (int i = 0; i < dead.Count; i++) ConnectionPossessedUnit.Remove(dead[i]);
                    }
                }

                // 清理完旧映射后，如果 unit 确实处于附身状态，先恢复可见/激活状态
                try
                {
                    // A unit that is still possessed is made active again after its mappings are
                    // cleared; failures here are ignored so that the cleanup below still runs.
                    if (unit.api != null && unit.api.IsPossessed)
                        unit.api.SetActive(true, false);
                }
                catch { }

                PossessionSync.PossessionNameOverhead.ClearByUnitInstanceId(remoteId);
                if (remoteRemote != 0) PossessionSync.PossessionNameOverhead.ClearByUnitInstanceId(remoteRemote);

                // Both the receiver and the host observer are removed for each id, so that no
                // transform sync for this unit is left behind.
                PossessionSync.PossessedUnitTransformSync.RemoveReceiver(remoteId);
                PossessionSync.PossessedUnitTransformSync.RemoveHostPossessionObserver(remoteId);
                if (remoteRemote != 0)
                {
                    PossessionSync.PossessedUnitTransformSync.RemoveReceiver(remoteRemote);
                    PossessionSync.PossessedUnitTransformSync.RemoveHostPossessionObserver(remoteRemote);
                }
            }
            catch { }
        }
        // ---------------------------------------------------------------
        // 主机退出附身后处理主机自身的退出
        // ---------------------------------------------------------------
        private static void ExitUnitPostfix(object __instance)
        {
            try
            {
                // Host only, and skipped while _inheritTransformPossession is set.
                if (!BoltNetwork.IsServer || BoltNetwork.IsClient) return;
                if (_inheritTransformPossession) return;
                
                var currentUnit = GetCameraCurrentUnit(__instance);
                // The original ExitUnit has already run, so the camera may have dropped its unit;
                // the host's key-0 mapping is the fallback, looked up by instance id only.
                if (currentUnit == null)
                {
                    lock (ConnectionPossessedUnit)
                    {
                        if (ConnectionPossessedUnit.TryGetValue(0, out int hostUnitId))
                        {
                            var mgr = ServiceLocator.GetService<INetworkUnitsManager>();
                            currentUnit = mgr?.GetUnitByInstanceId(hostUnitId);
                        }
                    }
                }
                if (currentUnit != null) HandleHostSelfExit(currentUnit);
            }
            catch (Exception ex) { Debug.LogWarning($"[Caldalin] ExitUnitPostfix 异常: {ex.Message}"); }
        }

        // ---------------------------------------------------------------
        // PossessedNetworkUnitController.Start — 保证主机端 m_playerCameras 已初始化
        // ---------------------------------------------------------------
        private static void StartPostfix(PossessedNetworkUnitController __instance)
        {
            try
            {
                // Host only. The controller gets the camera manager right away; callback
                // registration either runs now or waits for FoundPlayerCameras.
                if (!BoltNetwork.IsServer || BoltNetwork.IsClient) return;

                EnsureHostPlayerName();

                var camMgr = ServiceLocator.GetService<PlayerCamerasManager>();
                if (camMgr == null) return;

                __instance.m_playerCameras = camMgr;

                if (camMgr.CamerasCount > 0)
                {
                    // 相机已就绪，立即注册相机回调
                    RegisterHostPossessCameraCallbacks(__instance);
                }
                else
                {
                    // 订阅 FoundPlayerCameras，相机就绪后再注册回调
                    camMgr.FoundPlayerCameras += () =>
                    {
                        try
                        {
                            __instance.m_playerCameras = camMgr;
                            RegisterHostPossessCameraCallbacks(__instance);
                        }
                        catch (Exception ex) { Debug.LogWarning($"[Caldalin] StartPostfix 相机就绪回调异常: {ex.InnerException?.Message ?? ex.Message}"); }
                    };
                    
                    Debug.Log("[Caldalin] PossessionSync: 主机端已订阅相机事件，等待相机准备好");
                }
            }
            catch (Exception ex) { Debug.LogWarning($"[Caldalin] StartPostfix 异常: {ex.InnerException?.Message ?? ex.Message}"); }
        }
        
        /// <summary>
        /// Calls the controller's OnFoundPlayerCameras by hand after assigning the manager, and
        /// falls back to the service when the field is still null.
        /// </summary>
        static void RegisterHostPossessCameraCallbacks(PossessedNetworkUnitController instance)
        {
            if (instance == null) return;
            var camMgr = instance.m_playerCameras ?? ServiceLocator.GetService<PlayerCamerasManager>();
            if (camMgr == null) return;
            // 相机管理器晚于附身器 Start 填充时，原版 OnFoundPlayerCameras 不会自动调用，这里补调一次。
            instance.m_playerCameras = camMgr;
            instance.OnFoundPlayerCameras();
            EnsureHostPlayerName();
            Debug.Log($"[Caldalin] PossessionSync: 主机端已注册相机回调，可以触发OnEnterPossession");
        }
        // ---------------------------------------------------------------
        // 原版 PossessedNetworkUnitController.OnEnterPossession — 主机端有相机当前单位时
        // 由我们处理附身并跳过原版逻辑，否则放行原版
        // ---------------------------------------------------------------
        /// <summary>
        /// Prefix：主机端直接调用 HandleHostSelfPossession 并跳过原版 OnEnterPossession。
        /// </summary>
        private static bool OnEnterPossessionPrefix(PossessedNetworkUnitController __instance, bool __runOriginal)
        {
            // The original runs whenever no camera or no current unit is found, on any client, or
            // after an exception; only the host with a current unit replaces it.
            try
            {
                Debug.Log($"[Caldalin] PossessionSync OnEnterPossessionPrefix: 被调用 IsServer={BoltNetwork.IsServer}, IsClient={BoltNetwork.IsClient}");
                // 检查是否满足附身条件
                object cam = __instance.m_cameraPossess;
                if (cam == null)
                {
                    Debug.LogWarning("[Caldalin] PossessionSync OnEnterPossessionPrefix: cameraPossess 为 null，继续执行原版逻辑");
                    return true;
                }
                
                // 读取相机的 currentUnit
                var possessedUnit = GetCameraCurrentUnit(cam);
                if (possessedUnit == null)
                {
                    Debug.LogWarning("[Caldalin] PossessionSync OnEnterPossessionPrefix: unit 为 null，继续执行原版逻辑");
                    return true;
                }
                
                // 记录检测到的附身单位
                Debug.Log($"[Caldalin] PossessionSync OnEnterPossessionPrefix: 检测到附身 unit={possessedUnit.InstanceId}, RemoteInstanceId={possessedUnit.RemoteInstanceId}, IsServer={BoltNetwork.IsServer}, IsClient={BoltNetwork.IsClient}");
                
                // 只有服务器端才需要处理
                if (BoltNetwork.IsServer && !BoltNetwork.IsClient)
                {
                    // Assigned by hand because the original, which is being skipped, would
                    // otherwise leave the field unset; the postfix reads this field.
                    __instance.m_possessedUnit = possessedUnit;
                    // 直接调用HandleHostSelfPossession发送附身事件
                    HandleHostSelfPossession(possessedUnit);
                    // 跳过原版逻辑
                    __runOriginal = false;
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[Caldalin] OnEnterPossessionPrefix 异常: {ex.Message}");
            }
            return true;
        }

        /// <summary>
        /// Postfix：记录原版 OnEnterPossession 执行后的附身单位。
        /// </summary>
        private static void OnEnterPossessionPostfix(PossessedNetworkUnitController __instance)
        {
            // Harmony runs postfixes even when a prefix skipped the original, so on the host this
            // logs the unit the prefix assigned. It only logs and changes no state.
            try
            {
                var unit = __instance.m_possessedUnit;
                if (unit != null)
                {
                    Debug.Log($"[Caldalin] PossessionSync OnEnterPossessionPostfix: 原版逻辑执行完成 unit={unit.InstanceId}, RemoteInstanceId={unit.RemoteInstanceId}, IsServer={BoltNetwork.IsServer}, IsClient={BoltNetwork.IsClient}");
                }
                else
                {
                    Debug.LogWarning($"[Caldalin] PossessionSync OnEnterPossessionPostfix: unit 为 null，可能原版逻辑未正确执行");
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[Caldalin] OnEnterPossessionPostfix 异常: {ex.Message}");
            }
        }
    }
}
