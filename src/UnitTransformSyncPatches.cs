/*
 * Keeps a unit's change of form consistent between the Bolt host and its clients during a
 * multiplayer battle, using Harmony patches on spawners, CopySelf, TransferPossession and the
 * unit-destroy paths. On a client, the spawn, copy and transfer steps are suppressed for a locally
 * possessed unit so that the host performs the change. On the host, Transfer is replaced by a
 * coroutine that waits for the new form's network ids, hands possession to the resolved connection
 * id and then destroys the old form. Static id sets, each guarded by a lock, mark old forms that
 * are pending destruction, units the host is destroying and small network ids under destruction;
 * the destroy prefixes consult them so the local destroy chain is skipped while a change is in
 * flight. Dictionaries keyed by unit id cache the possessor connection id and the blueprint used
 * to change back. ApplyPatches must run before any of this takes effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 单位转变（形态1→2/形态2→1）：
    /// 客机 — 附身跳过本地 Transfer/销毁，由主机执行。
    /// 主机 — Prefix 中止客机 Transfer；Postfix CopySelf 后先记新 cid 再 Transfer（接管补偿）；
    /// 新形态生成后 Transfer.OnDestroy → RemoveUnitEvent/DestroyRoot（均跳过对 pending 旧 unit 的销毁）；
    /// 主机延迟销毁旧形态本地对象（Bolt.Destroy(gameObject) 勿直接卸载）。
    /// </summary>
    internal static class UnitTransformSyncPatches
    {
        /// <summary>
        /// Harmony instance that owns every patch installed by ApplyPatches; it is assigned only
        /// there.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>主机+客机：Transfer 生成的新单位（待接管后转变）。</summary>
        private static readonly HashSet<int> _pendingTransferNewUnitIds = new HashSet<int>();
        /// <summary>主机：Transfer 进行中的旧单位（Unity id），与上面的集合共用同一把锁。</summary>
        private static readonly HashSet<int> _pendingTransferOldUnityIds = new HashSet<int>();
        /// <summary>主机+客机：待销毁的转变旧单位（Unity id）。新单位生成后会触发销毁链，周期内一律跳过。</summary>
        private static readonly HashSet<int> _pendingTransformOldUnityIds = new HashSet<int>();
        /// <summary>待销毁旧单位的 InstanceId。</summary>
        private static readonly HashSet<int> _pendingTransformOldInstanceIds = new HashSet<int>();
        /// <summary>
        /// Host: InstanceIds of units currently inside HostDestroyOldTransformUnitCoroutine. A
        /// failed Add makes a second concurrent destroy of the same unit exit early, and
        /// DestroyUnitPrefix lets DestroyUnit run unblocked for these ids.
        /// </summary>
        private static readonly HashSet<int> _hostDestroyingUnitIds = new HashSet<int>();
        /// <summary>SmallNetworkId：主机销毁旧形态期间屏蔽 UnitSpawner/Transfer。</summary>
        private static readonly HashSet<int> _transformDestroySmallIds = new HashSet<int>();

        /// <summary>（主机）技能操控者 InstanceId → CID。</summary>
        private static readonly Dictionary<int, uint> _skillPossessorByUnit = new Dictionary<int, uint>();
        /// <summary>
        /// (主机) Transfer 前快照操控者 CID，按 InstanceId 索引，不随销毁清空。
        /// 解决客机造成的转变交给主机后主机丢失 cid 导致新形态无人操控问题。
        /// </summary>
        private static readonly Dictionary<int, uint> _transformCidSnapshot = new Dictionary<int, uint>();
        /// <summary>（主机）新形态回转用的 SpawnerBlueprintHolder 蓝图。</summary>
        private static readonly Dictionary<int, UnityEngine.Object> _returnBlueprintByNetId = new Dictionary<int, UnityEngine.Object>();
        /// <summary>
        /// Same return blueprints keyed by Unity GetInstanceID, consulted when the unit has no
        /// network InstanceId or no entry in the map above. ClearTransformCid removes only net-id
        /// entries, so entries here stay behind.
        /// </summary>
        private static readonly Dictionary<int, UnityEngine.Object> _returnBlueprintByUnityId = new Dictionary<int, UnityEngine.Object>();

        /// <summary>
        /// Each target is looked up with AccessTools and patched only when found, so a target that
        /// cannot be resolved is skipped without error and the rest are still applied.
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.UnitTransformSync");

            var allowedMethod = AccessTools.Method(
                typeof(Landfall.TABS.UnitSpawner),
                "IsAllowedToSpawnInMultiplayer");
            if (allowedMethod != null)
            {
                _harmony.Patch(allowedMethod,
                    postfix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(UnitSpawnerAllowedPostfix)));
            }

            // Spawn gets both a prefix (blueprint fill-in and blocking) and a postfix (blueprint
            // write-back and old-form marking).
            var spawnMethod = AccessTools.Method(typeof(Landfall.TABS.UnitSpawner), "Spawn");
            if (spawnMethod != null)
            {
                _harmony.Patch(spawnMethod,
                    prefix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(UnitSpawnerSpawnPrefix)),
                    postfix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(UnitSpawnerSpawnPostfix)));
            }

            var copySelfMethod = AccessTools.Method(typeof(CopySelf), "DoEffect");
            if (copySelfMethod != null)
            {
                _harmony.Patch(copySelfMethod,
                    prefix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(CopySelfDoEffectPrefix)),
                    postfix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(CopySelfDoEffectPostfix)));
            }

            // Only a prefix is installed here: on the host it stops the original Transfer and runs
            // CoHostTransformTransfer instead.
            var transferMethod = AccessTools.Method(typeof(TransferPossession), nameof(TransferPossession.Transfer));
            if (transferMethod != null)
            {
                _harmony.Patch(transferMethod,
                    prefix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(TransferPossessionPrefix)));
            }

            // Selects the NetworkUnit.OnEvent overload by its single UnitTurnOnConditionalEvent
            // parameter, because OnEvent is overloaded per event type.
            var turnOnMethod = AccessTools.Method(
                typeof(NetworkUnit), "OnEvent",
                new[] { typeof(UnitTurnOnConditionalEvent) });
            if (turnOnMethod != null)
            {
                _harmony.Patch(turnOnMethod,
                    prefix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(OnTurnOnConditionalPrefix)));
            }

            var removeUnitMethod = AccessTools.Method(
                typeof(NetworkUnitsManager), "OnEvent",
                new[] { typeof(RemoveUnitEvent) });
            if (removeUnitMethod != null)
            {
                // Priority.First orders this prefix ahead of other prefixes patched onto the same
                // handler.
                _harmony.Patch(removeUnitMethod,
                    prefix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(RemoveUnitEventPrefix)) { priority = Priority.First });
            }

            var detachMethod = AccessTools.Method(typeof(NetworkUnitsManager), "OnNetworkUnitDetached");
            if (detachMethod != null)
            {
                _harmony.Patch(detachMethod,
                    prefix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(OnNetworkUnitDetachedPrefix)) { priority = Priority.First });
            }

            var destroyRootMethod = AccessTools.Method(typeof(DestroyRootObject), "DestroyRoot");
            if (destroyRootMethod != null)
            {
                _harmony.Patch(destroyRootMethod,
                    prefix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(DestroyRootPrefix)));
            }

            var destroyUnitMethod = AccessTools.Method(typeof(Landfall.TABS.Unit), "DestroyUnit");
            if (destroyUnitMethod != null)
            {
                _harmony.Patch(destroyUnitMethod,
                    prefix: new HarmonyMethod(typeof(UnitTransformSyncPatches), nameof(DestroyUnitPrefix)));
            }

            UnityEngine.Debug.Log("[Caldalin] UnitTransformSyncPatches 补丁应用完成（操控转变保附身+Blueprint回写）");
        }

        /// <summary>
        /// True while a new form produced by a host-side Transfer is waiting to be taken over. The
        /// id is cleared in the finally of CoHostTransformTransfer. This set shares its lock with
        /// _pendingTransferOldUnityIds.
        /// </summary>
        internal static bool IsPendingTransformEnter(Landfall.TABS.Unit unit)
        {
            if (unit == null) return false;
            lock (_pendingTransferNewUnitIds)
            {
                return _pendingTransferNewUnitIds.Contains(unit.GetInstanceID());
            }
        }

        /// <summary>
        /// Records the old form under both identities. The Unity id is always added; the network
        /// InstanceId is added only when non-zero, so 0 never becomes a match key.
        /// </summary>
        private static void MarkPendingTransformOld(Landfall.TABS.Unit oldUnit)
        {
            if (oldUnit == null) return;
            lock (_pendingTransformOldUnityIds)
            {
                _pendingTransformOldUnityIds.Add(oldUnit.GetInstanceID());
            }
            if (oldUnit.InstanceId != 0)
            {
                lock (_pendingTransformOldInstanceIds)
                {
                    _pendingTransformOldInstanceIds.Add((int)oldUnit.InstanceId);
                }
            }
        }

        /// <summary>
        /// Ignores zero ids, mirroring MarkPendingTransformOld, so callers can pass 0 for an id
        /// that was never captured.
        /// </summary>
        private static void ClearPendingTransformOld(int oldUnityId, int oldInstanceId)
        {
            if (oldUnityId != 0)
            {
                lock (_pendingTransformOldUnityIds)
                {
                    _pendingTransformOldUnityIds.Remove(oldUnityId);
                }
            }
            if (oldInstanceId != 0)
            {
                lock (_pendingTransformOldInstanceIds)
                {
                    _pendingTransformOldInstanceIds.Remove(oldInstanceId);
                }
            }
        }

        /// <summary>
        /// A unit counts as a pending old form if either its Unity id or its non-zero network
        /// InstanceId was marked.
        /// </summary>
        private static bool IsPendingTransformOldUnit(Landfall.TABS.Unit unit)
        {
            if (unit == null) return false;
            lock (_pendingTransformOldUnityIds)
            {
                if (_pendingTransformOldUnityIds.Contains(unit.GetInstanceID())) return true;
            }
            if (unit.InstanceId != 0)
            {
                lock (_pendingTransformOldInstanceIds)
                {
                    if (_pendingTransformOldInstanceIds.Contains((int)unit.InstanceId)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// SmallNetworkId 0 is never treated as marked.
        /// </summary>
        internal static bool IsTransformDestroySmallId(int smallNetworkId)
        {
            if (smallNetworkId == 0) return false;
            lock (_transformDestroySmallIds)
            {
                return _transformDestroySmallIds.Contains(smallNetworkId);
            }
        }

        /// <summary>
        /// uint.MaxValue is this file's sentinel for "no connection" and is never stored. The cid
        /// is written to both the possessor map and the snapshot, so a later ResolveTransformCid
        /// finds it at its first step.
        /// </summary>
        internal static void RecordSkillPossessor(Landfall.TABS.Unit unit, uint cid)
        {
            if (unit == null || cid == uint.MaxValue) return;
            lock (_skillPossessorByUnit)
            {
                _skillPossessorByUnit[(int)unit.InstanceId] = cid;
            }
            lock (_transformCidSnapshot)
            {
                _transformCidSnapshot[(int)unit.InstanceId] = cid;
            }
        }

        /// <summary>
        /// 主机收到客机转变请求（形态 2→1 等）：
        /// 立即记录 unit.InstanceId → 发起者 cid 作为快照，不依赖后续 Possess 链路；
        /// 不拦截原事件，Transfer 照常生成新形态。
        /// </summary>
        private static void OnTurnOnConditionalPrefix(NetworkUnit __instance, UnitTurnOnConditionalEvent turnOnEvent)
        {
            // Runs only on a running host and only for events not raised locally (FromSelf false).
            // It returns nothing, so the original handler always runs.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning) return;
            if (turnOnEvent == null || turnOnEvent.FromSelf) return;

            var unit = __instance?.Unit;
            if (unit == null || unit.InstanceId == 0) return;

            uint cid = uint.MaxValue;
            // The connection that raised the event wins; when RaisedBy is null, the unit's current
            // possessor from PossessionSync is used instead.
            cid = turnOnEvent.RaisedBy != null
                ? turnOnEvent.RaisedBy.ConnectionId
                : PossessionSync.GetPossessorConnectionId(unit);

            if (cid == uint.MaxValue) return;

            lock (_skillPossessorByUnit) { _skillPossessorByUnit[(int)unit.InstanceId] = cid; }
            lock (_transformCidSnapshot) { _transformCidSnapshot[(int)unit.InstanceId] = cid; }
            Debug.Log($"[Caldalin] 主机记录转变技能操控者 unit={unit.InstanceId} cid={cid}");
        }

        /// <summary>
        /// Client: any unit possessed by the local player is skipped. Host: only units marked as
        /// pending old forms are skipped. Everything else, including a null unit or Bolt not
        /// running, destroys normally.
        /// </summary>
        private static bool ShouldSkipLocalTransformDestroy(Landfall.TABS.Unit unit)
        {
            if (!BoltNetwork.IsRunning || unit == null) return false;
            if (BoltNetwork.IsClient
                && PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                return true;
            }
            if (BoltNetwork.IsServer && IsPendingTransformOldUnit(unit))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 拦截 UnitTransform 的 <see cref="DestroyRootObject"/>：转变销旧时跳过本地 DestroyRoot，
        /// 避免 OnDestroy → <see cref="RemoveUnitEventPrefix"/> 把旧 unit 销掉。
        /// </summary>
        private static bool DestroyRootPrefix(DestroyRootObject __instance)
        {
            if (__instance == null) return true;
            Landfall.TABS.Unit unit = null;
            // The Unit is searched in the parents first and then on the transform root. Exceptions
            // leave unit null, and ShouldSkipLocalTransformDestroy then lets the original
            // DestroyRoot run.
            try { unit = __instance.GetComponentInParent<Landfall.TABS.Unit>(); } catch { }
            if (unit == null)
            {
                try { unit = __instance.transform.root.GetComponent<Landfall.TABS.Unit>(); } catch { }
            }
            if (!ShouldSkipLocalTransformDestroy(unit)) return true;

            Debug.Log($"[Caldalin] DestroyRoot: 跳过本地销毁（转变销旧由主机接手后处理）unit={unit.InstanceId} remote={unit.RemoteInstanceId}");
            return false;
        }

        /// <summary>
        /// 拦截 <see cref="Landfall.TABS.Unit.DestroyUnit"/>（含 KillAfterSeconds.Destroy）。
        /// </summary>
        private static bool DestroyUnitPrefix(Landfall.TABS.Unit __instance)
        {
            // Units the host is destroying itself pass straight through. Without this, the
            // pending-old mark set during the transfer would block the DestroyUnit call made by
            // DestroyUnitLocal.
            if (__instance != null)
            {
                lock (_hostDestroyingUnitIds)
                {
                    if (_hostDestroyingUnitIds.Contains((int)__instance.InstanceId)) return true;
                }
            }

            if (!ShouldSkipLocalTransformDestroy(__instance)) return true;

            Debug.Log($"[Caldalin] DestroyUnit: 跳过本地销毁（转变销旧由主机接手后处理）unit={__instance.InstanceId} remote={__instance.RemoteInstanceId}");
            return false;
        }

        /// <summary>
        /// Precedence is snapshot, then skill-possessor map, then live possession, then the
        /// single-connection guess; MaxValue means none found. Example: snapshot 3 and skill map 5
        /// returns 3.
        /// </summary>
        private static uint ResolveTransformCid(Landfall.TABS.Unit unit)
        {
            if (unit == null) return uint.MaxValue;
            int instanceId = unit.InstanceId;

            // 0) 主机优先读取 Transfer 前快照（不依赖任何可能被销毁清空的字典）
            lock (_transformCidSnapshot)
            {
                if (_transformCidSnapshot.TryGetValue(instanceId, out var snap) && snap != uint.MaxValue)
                {
                    return snap;
                }
            }
            // 1) 已登记的技能操控者
            lock (_skillPossessorByUnit)
            {
                if (_skillPossessorByUnit.TryGetValue(instanceId, out var cached) && cached != uint.MaxValue)
                {
                    return cached;
                }
            }
            // 2) InputManager → ConnectionId
            uint fromPossession = PossessionSync.GetPossessorConnectionId(unit);
            if (fromPossession != uint.MaxValue)
            {
                return fromPossession;
            }
            // 3) 客机技能触发：单位由远端控制时，
            //    主机仅在唯一存在的活跃连接时才采用，避免盲猜。
            if (unit.IsRemotelyControlled && BoltNetwork.IsServer)
            {
                // Counts non-null connections and stops at the second. With exactly one, its id is
                // returned; with two or more, candidateCount is 2 and the method falls through to
                // MaxValue.
                BoltConnection candidate = null;
                int candidateCount = 0;
                foreach (var conn in BoltNetwork.Connections ?? System.Linq.Enumerable.Empty<BoltConnection>())
                {
                    if (conn == null) continue;
                    candidate = conn;
                    candidateCount++;
                    if (candidateCount > 1) break;
                }
                if (candidateCount == 1 && candidate != null)
                {
                    return candidate.ConnectionId;
                }
            }
            return uint.MaxValue;
        }

        /// <summary>
        /// 主机为 Transform/形态技能记录操控者，供 CopySelf/Transfer 后补偿。
        /// </summary>
        private static void SnapshotTransformCid(Landfall.TABS.Unit unit)
        {
            // Host only, and the snapshot is written only when a cid resolves. An existing
            // snapshot is read first by ResolveTransformCid, so it is written back unchanged
            // rather than replaced.
            if (unit == null || !BoltNetwork.IsServer) return;
            uint cid = ResolveTransformCid(unit);
            if (cid == uint.MaxValue) return;
            lock (_transformCidSnapshot)
            {
                _transformCidSnapshot[(int)unit.InstanceId] = cid;
            }
        }

        /// <summary>
        /// Removes the InstanceId from the snapshot, the skill-possessor map and the net-id
        /// blueprint map; the Unity-id blueprint map is left untouched.
        /// </summary>
        private static void ClearTransformCid(int unitInstanceId)
        {
            lock (_transformCidSnapshot)
            {
                _transformCidSnapshot.Remove(unitInstanceId);
            }
            lock (_skillPossessorByUnit)
            {
                _skillPossessorByUnit.Remove(unitInstanceId);
            }
            lock (_returnBlueprintByNetId)
            {
                _returnBlueprintByNetId.Remove(unitInstanceId);
            }
        }

        /// <summary>
        /// Copies the old form's blueprint into the new form's SpawnerBlueprintHolder so the new
        /// form can later spawn the old one back. It records the blueprint in both return maps even
        /// when no holder exists. Repeated calls for the same pair rewrite the same values.
        /// </summary>
        private static void EnsureReverseTransformBlueprint(Landfall.TABS.Unit oldUnit, Landfall.TABS.Unit newUnit)
        {
            if (oldUnit == null || newUnit == null) return;
            var blueprint = oldUnit.unitBlueprint;
            if (blueprint == null) return;

            try
            {
                var holder = newUnit.GetComponentInChildren<SpawnerBlueprintHolder>();
                if (holder != null)
                {
                    holder.unitBlueprint = blueprint;
                    Debug.Log($"[Caldalin] 回写 SpawnerBlueprintHolder（供形态2→1）new={newUnit.InstanceId} unity={newUnit.GetInstanceID()}");
                }

                RecordReturnBlueprint(newUnit, blueprint);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] EnsureReverseTransformBlueprint: " + ex.Message);
            }
        }

        private static void RecordReturnBlueprint(Landfall.TABS.Unit newUnit, UnityEngine.Object returnTo)
        {
            if (newUnit == null || returnTo == null) return;
            lock (_returnBlueprintByUnityId)
            {
                _returnBlueprintByUnityId[newUnit.GetInstanceID()] = returnTo;
            }
            if (newUnit.InstanceId != 0)
            {
                lock (_returnBlueprintByNetId)
                {
                    _returnBlueprintByNetId[(int)newUnit.InstanceId] = returnTo;
                }
            }
        }

        /// <summary>
        /// The net-id map is checked first and the Unity-id map second; null entries are treated as
        /// missing.
        /// </summary>
        private static UnityEngine.Object FindReturnBlueprint(Landfall.TABS.Unit unit)
        {
            if (unit == null) return null;
            if (unit.InstanceId != 0)
            {
                lock (_returnBlueprintByNetId)
                {
                    if (_returnBlueprintByNetId.TryGetValue((int)unit.InstanceId, out var bp) && bp != null)
                    {
                        return bp;
                    }
                }
            }
            lock (_returnBlueprintByUnityId)
            {
                if (_returnBlueprintByUnityId.TryGetValue(unit.GetInstanceID(), out var bp) && bp != null)
                {
                    return bp;
                }
            }
            return null;
        }

        /// <summary>
        /// Host only, and only for spawners using the spawner blueprint. It fills the holder on the
        /// wielder only when the holder exists and is empty; a holder that already has a blueprint
        /// is left as is.
        /// </summary>
        private static void EnsureSpawnerBlueprintBeforeSpawn(Landfall.TABS.UnitSpawner spawner)
        {
            if (spawner == null || !BoltNetwork.IsServer || !spawner.useSpawnerBlueprint) return;
            var wielder = GetRootUnit(spawner.transform);
            if (wielder == null) return;

            SpawnerBlueprintHolder holder = null;
            try
            {
                holder = wielder.GetComponentInChildren<SpawnerBlueprintHolder>();
            }
            catch { }

            if (holder != null && holder.unitBlueprint == null)
            {
                // Fallback order is recorded return blueprint, then the wielder's own blueprint,
                // then the spawner's blueprint. A recorded object that is not a UnitBlueprint
                // becomes null through the as-cast and falls through.
                var bp = FindReturnBlueprint(wielder) as Landfall.TABS.UnitBlueprint ?? wielder.unitBlueprint ?? spawner.unitBlueprint;
                if (bp == null)
                {
                    Debug.LogWarning($"[Caldalin] UnitSpawner: SpawnerBlueprintHolder 蓝图为空，形态2→1 无法生成 unit={wielder.InstanceId}");
                    return;
                }
                holder.unitBlueprint = bp;
                Debug.Log($"[Caldalin] UnitSpawner: 补全二次转变蓝图 unit={wielder.InstanceId}");
            }
        }

        /// <summary>
        /// A client that possesses the wielder always gets false, so it never spawns locally. The
        /// host changes only a false result: root-weapon spawners become allowed, and so do others
        /// whose wielder is remote or has a possessor. The cid is snapshotted first so the later
        /// Transfer still knows the possessor.
        /// </summary>
        private static void UnitSpawnerAllowedPostfix(Landfall.TABS.UnitSpawner __instance, ref bool __result)
        {
            if (!BoltNetwork.IsRunning || __instance == null) return;
            var wielder = GetRootUnit(__instance.transform);

            if (wielder != null && BoltNetwork.IsClient && PossessionSync.IsUnitPossessedByLocalPlayer(wielder))
            {
                __result = false;
                return;
            }

            if (__result || !BoltNetwork.IsServer) return;

            if (__instance.useRootWeapon)
            {
                if (wielder != null) SnapshotTransformCid(wielder);
                __result = true;
                return;
            }

            if (wielder == null) return;
            // A local, unpossessed wielder keeps the original false result.
            if (!wielder.IsRemotelyControlled && PossessionSync.GetPossessorConnectionId(wielder) == uint.MaxValue)
            {
                return;
            }
            SnapshotTransformCid(wielder);
            __result = true;
        }

        /// <summary>
        /// Host: fills a missing blueprint, then blocks spawns from wielders that are pending old
        /// forms or under destruction, and blueprint-holder spawns whose holder is still empty.
        /// Client: every path after the role check returns false, so spawners never run on a
        /// client.
        /// </summary>
        private static bool UnitSpawnerSpawnPrefix(Landfall.TABS.UnitSpawner __instance, bool __runOriginal)
        {
            if (!BoltNetwork.IsRunning || __instance == null) return true;

            if (BoltNetwork.IsServer)
            {
                EnsureSpawnerBlueprintBeforeSpawn(__instance);

                var wielder = GetRootUnit(__instance.transform);
                // A pending old form or one whose small id is being destroyed must not spawn
                // again, otherwise a second new form could appear from the same old unit.
                if (wielder != null && (IsPendingTransformOldUnit(wielder) || IsTransformDestroySmallId(wielder.SmallNetworkId)))
                {
                    __runOriginal = false;
                    return false;
                }

                if (__instance.useSpawnerBlueprint)
                {
                    var holder = wielder != null ? wielder.GetComponentInChildren<SpawnerBlueprintHolder>() : null;
                    if (holder != null && holder.unitBlueprint == null)
                    {
                        Debug.LogWarning("[Caldalin] UnitSpawner.Spawn: 回转变蓝图为空，跳过以免闪退");
                        __runOriginal = false;
                        return false;
                    }
                }
                return true;
            }

            // When Bolt is running but this peer is neither server nor client, the original runs.
            if (!BoltNetwork.IsClient) return true;

            var wielderClient = GetRootUnit(__instance.transform);

            if (__instance.useRootWeapon)
            {
                __runOriginal = false;
                return false;
            }

            if (wielderClient != null)
            {
                PossessionSync.IsUnitPossessedByLocalPlayer(wielderClient);
                __runOriginal = false;
                return false;
            }

            __runOriginal = false;
            return false;
        }

        /// <summary>
        /// Host only, after the original Spawn returned a unit. The blueprint is written back onto
        /// the spawned form for every spawn, even when the old form is not marked.
        /// </summary>
        private static void UnitSpawnerSpawnPostfix(Landfall.TABS.UnitSpawner __instance, Landfall.TABS.Unit __result)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer) return;
            if (__instance == null || __result == null) return;

            var oldUnit = GetRootUnit(__instance.transform);
            if (oldUnit == null) return;

            EnsureReverseTransformBlueprint(oldUnit, __result);

            // Only player-controlled old forms with a TransferPossession are marked; an AI unit's
            // old form goes through the game's normal destruction.
            if (__instance.GetComponent<TransferPossession>() != null
                && (oldUnit.IsRemotelyControlled || PossessionSync.GetPossessorConnectionId(oldUnit) != uint.MaxValue))
            {
                MarkPendingTransformOld(oldUnit);
            }
        }

        /// <summary>
        /// Checks run in order: a locally possessed unit on a client is skipped, and a pending old
        /// form on the host is skipped. A unit that is not remotely controlled runs normally. A
        /// remotely controlled unit runs only on the host, after its cid is snapshotted; on a
        /// client it is skipped.
        /// </summary>
        private static bool CopySelfDoEffectPrefix(CopySelf __instance)
        {
            if (!BoltNetwork.IsRunning || __instance == null) return true;
            var unit = GetRootUnit(__instance.transform);
            if (unit == null) return true;

            if (BoltNetwork.IsClient && PossessionSync.IsUnitPossessedByLocalPlayer(unit))
            {
                Debug.Log($"[Caldalin] CopySelf: 客机附身跳过本地转变，由主机执行 unit={unit.InstanceId}");
                return false;
            }

            if (BoltNetwork.IsServer && IsPendingTransformOldUnit(unit)) return false;

            if (!unit.IsRemotelyControlled) return true;

            if (BoltNetwork.IsServer)
            {
                SnapshotTransformCid(unit);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Host only. KillAfterSeconds components are removed from the old form. If any were found
        /// and the CopySelf object has no TransferPossession, the old form is destroyed here; when
        /// TransferPossession is present, CoHostTransformTransfer destroys it instead. Exceptions
        /// are swallowed.
        /// </summary>
        private static void CopySelfDoEffectPostfix(CopySelf __instance)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer || __instance == null) return;
            try
            {
                var oldUnit = GetRootUnit(__instance.transform);
                if (oldUnit == null) return;

                var kills = oldUnit.GetComponents<KillAfterSeconds>();
                bool clonedKill = false;
                for (int i = 0; i < kills.Length; i++)
                {
                    if (kills[i] == null) continue;
                    clonedKill = true;
                    UnityEngine.Object.Destroy(kills[i]);
                }

                if (clonedKill && __instance.GetComponent<TransferPossession>() == null)
                {
                    HostDestroyOldTransformUnit(oldUnit, oldUnit.InstanceId, oldUnit.SmallNetworkId);
                }
            }
            catch { }
        }

        /// <summary>
        /// Host path: the original Transfer is stopped and replaced by CoHostTransformTransfer. The
        /// exceptions are a missing coroutine runner, where the original runs, and a dead or dying
        /// old form, where the new form is destroyed. Client path: Transfer is always stopped.
        /// </summary>
        private static bool TransferPossessionPrefix(TransferPossession __instance, GameObject unitRoot, bool __runOriginal)
        {
            if (!BoltNetwork.IsRunning || unitRoot == null || __instance == null) return true;

            var newUnit = unitRoot.GetComponent<Landfall.TABS.Unit>();
            var oldUnit = GetRootUnit(__instance.transform);
            if (newUnit == null || oldUnit == null || newUnit == oldUnit)
            {
                if (BoltNetwork.IsRunning)
                {
                    __runOriginal = false;
                    return false;
                }
                return true;
            }

            if (BoltNetwork.IsClient)
            {
                __runOriginal = false;
                return false;
            }
            if (!BoltNetwork.IsServer) return true;

            bool hasTransferPending;
            lock (_pendingTransferNewUnitIds)
            {
                // Another transfer from this same old unit is already in flight for a different new
                // unit; this is treated like a dying old unit and the freshly spawned form is
                // discarded instead of taken over.
                hasTransferPending = _pendingTransferOldUnityIds.Contains(oldUnit.GetInstanceID())
                    && !_pendingTransferNewUnitIds.Contains(newUnit.GetInstanceID());
            }
            // The old form counts as gone in four cases: another transfer of it is in flight for a
            // different new unit, its small id is under destruction, its data is marked Dead, or
            // the host is already destroying it. In each case the freshly spawned form is
            // destroyed rather than taken over.
            bool oldDeadOrDying =
                hasTransferPending
                || IsTransformDestroySmallId(oldUnit.SmallNetworkId)
                || (oldUnit.data != null && oldUnit.data.Dead);
            if (!oldDeadOrDying)
            {
                lock (_hostDestroyingUnitIds)
                {
                    oldDeadOrDying = _hostDestroyingUnitIds.Contains((int)oldUnit.InstanceId);
                }
            }
            if (oldDeadOrDying)
            {
                try { UnityEngine.Object.Destroy(newUnit.gameObject); } catch { }
                __runOriginal = false;
                return false;
            }

            var runner = PossessionSync.RunnerHolder.Ensure();
            if (runner == null) return true;

            try
            {
                // The timed kills on the old form are removed so that they cannot destroy it while
                // the coroutine still needs it as the possession source.
                var oldKills = oldUnit.GetComponents<KillAfterSeconds>();
                for (int i = 0; i < oldKills.Length; i++)
                {
                    if (oldKills[i] != null) UnityEngine.Object.Destroy(oldKills[i]);
                }
            }
            catch { }

            __runOriginal = false;

            // The marks are set before the coroutine starts. From this point, the DestroyRoot,
            // DestroyUnit, Spawn and CopySelf prefixes all treat the old form as pending.
            lock (_pendingTransferNewUnitIds)
            {
                _pendingTransferNewUnitIds.Add(newUnit.GetInstanceID());
                _pendingTransferOldUnityIds.Add(oldUnit.GetInstanceID());
            }
            MarkPendingTransformOld(oldUnit);
            EnsureReverseTransformBlueprint(oldUnit, newUnit);

            uint cid = ResolveTransformCid(oldUnit);
            // cid 0 stands for the host's own player. Example: the host possesses the old form and
            // no remote cid resolves, so cid becomes 0 and the coroutine calls
            // InheritPossessionToNewUnit before the transfer.
            if (cid == uint.MaxValue && PossessionSync.IsUnitPossessedByLocalPlayer(oldUnit))
            {
                cid = 0;
            }

            bool wasPossessedOrRemote = oldUnit.IsRemotelyControlled || cid != uint.MaxValue;
            Debug.Log($"[Caldalin] 主机转变 Transfer: old={oldUnit.InstanceId} remote={wasPossessedOrRemote} cid={cid}");
            runner.StartCoroutine(CoHostTransformTransfer(oldUnit, newUnit, cid, wasPossessedOrRemote));
            return false;
        }

        /// <summary>
        /// Ids are captured up front because the Unity objects may be destroyed while the coroutine
        /// is suspended. The finally block clears every pending mark and cached cid for this
        /// transfer, whether it completes, times out or the new unit disappears.
        /// </summary>
        private static IEnumerator CoHostTransformTransfer(Landfall.TABS.Unit oldUnit, Landfall.TABS.Unit newUnit, uint cid, bool wasPossessedOrRemote)
        {
            int oldId = oldUnit != null ? oldUnit.InstanceId : 0;
            int oldSmall = oldUnit != null ? oldUnit.SmallNetworkId : 0;
            int oldUnityId = oldUnit != null ? oldUnit.GetInstanceID() : 0;
            int newUnityId = newUnit != null ? newUnit.GetInstanceID() : 0;
            try
            {
                // Waits up to 90 frames for the new form to receive both a network InstanceId and
                // a positive SmallNetworkId; it exits quietly if the new unit is destroyed
                // meanwhile.
                for (int i = 0; i < 90; i++)
                {
                    if (newUnit == null) yield break;
                    if (newUnit.InstanceId != 0 && newUnit.SmallNetworkId > 0) break;
                    yield return null;
                }
                // Only InstanceId is required after the wait, so a unit whose SmallNetworkId is
                // still 0 after 90 frames is still taken over.
                if (newUnit == null || newUnit.InstanceId == 0)
                {
                    Debug.LogWarning("[Caldalin] 主机转变：新单位 InstanceId 超时");
                    yield break;
                }

                // The cid is resolved again if the prefix found none, because possession data may
                // have arrived during the wait.
                if (cid == uint.MaxValue && oldUnit != null)
                {
                    cid = ResolveTransformCid(oldUnit);
                }

                Debug.Log($"[Caldalin] 主机转变接手：old={oldId} → new={newUnit.InstanceId} small={newUnit.SmallNetworkId} cid={cid}");

                if (oldUnit != null)
                {
                    EnsureReverseTransformBlueprint(oldUnit, newUnit);
                }

                if (cid != uint.MaxValue)
                {
                    if (cid == 0)
                    {
                        PossessionSync.InheritPossessionToNewUnit(oldUnit, newUnit);
                    }
                    PossessionSync.TransferPossessionAfterTransform(oldUnit, newUnit, cid, oldId);
                }
                else if (wasPossessedOrRemote)
                {
                    Debug.LogWarning("[Caldalin] 主机转变：无 cid，跳过接手");
                }

                // The destroy coroutine is run as a nested step, so the old form is destroyed
                // before the finally clears its pending marks.
                yield return HostDestroyOldTransformUnitCoroutine(oldUnit, oldId, oldSmall);
            }
            finally
            {
                ClearTransformCid(oldId);
                ClearPendingTransformOld(oldUnityId, oldId);
                lock (_pendingTransferNewUnitIds)
                {
                    _pendingTransferNewUnitIds.Remove(newUnityId);
                    _pendingTransferOldUnityIds.Remove(oldUnityId);
                }
            }
        }

        /// <summary>
        /// 主机在转变完成后销毁旧形态本地代理（不登记 pending，避免重复接管）。
        /// </summary>
        internal static void HostDestroyOldTransformUnit(Landfall.TABS.Unit unit, int fallbackInstanceId = 0, int fallbackSmallId = 0)
        {
            // The destroy runs as a coroutine on the runner. Without a runner, the iterator is
            // drained inline; its body contains only yield break, so one MoveNext completes it.
            var runner = PossessionSync.RunnerHolder.Ensure();
            if (runner != null)
            {
                runner.StartCoroutine(HostDestroyOldTransformUnitCoroutine(unit, fallbackInstanceId, fallbackSmallId));
                return;
            }
            var co = HostDestroyOldTransformUnitCoroutine(unit, fallbackInstanceId, fallbackSmallId);
            while (co.MoveNext()) { }
        }

        private static IEnumerator HostDestroyOldTransformUnitCoroutine(
            Landfall.TABS.Unit unit, int fallbackInstanceId, int fallbackSmallId)
        {
            // On a non-host peer the coroutine ends without doing anything.
            if (!BoltNetwork.IsServer) yield break;

            // A null reference, such as a unit Unity has already destroyed, is resolved again
            // through the units manager, first by small id and then by InstanceId.
            var unitRef = unit;
            if (unitRef == null)
            {
                try
                {
                    var mgr = ServiceLocator.GetService<TFBGames.INetworkUnitsManager>();
                    if (mgr != null)
                    {
                        if (fallbackSmallId > 0)
                        {
                            unitRef = mgr.GetUnitBySmallNetworkId((ushort)fallbackSmallId);
                        }
                        if (unitRef == null && fallbackInstanceId != 0)
                        {
                            unitRef = mgr.GetUnitByInstanceId(fallbackInstanceId);
                        }
                    }
                }
                catch { }
            }

            if (unitRef == null) yield break;

            int instanceId = unitRef.InstanceId;
            int smallId = unitRef.SmallNetworkId;

            lock (_hostDestroyingUnitIds)
            {
                // If this InstanceId is already being destroyed, the second call exits, so each
                // unit is destroyed at most once at a time.
                if (!_hostDestroyingUnitIds.Add(instanceId)) yield break;
            }
            // Marking the small id makes UnitSpawnerSpawnPrefix and TransferPossessionPrefix
            // reject this unit while it is being torn down.
            if (smallId != 0)
            {
                lock (_transformDestroySmallIds)
                {
                    _transformDestroySmallIds.Add(smallId);
                }
            }

            try
            {
                var kills = unitRef.GetComponents<KillAfterSeconds>();
                for (int i = 0; i < kills.Length; i++)
                {
                    if (kills[i] != null) UnityEngine.Object.Destroy(kills[i]);
                }
            }
            catch { }

            try
            {
                // Possession is cleared before destruction so no player mapping is left pointing
                // at the removed unit.
                PossessionSync.ClearStalePossessionForUnit(unitRef);
                DestroyUnitLocal(unitRef);
                yield break;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] HostDestroyOldTransformUnit: " + ex.Message);
                yield break;
            }
            finally
            {
                // The InstanceId mark is released at once. The small-id mark stays for two more
                // seconds through CoClearTransformDestroyMark, so late spawn or transfer calls are
                // still blocked, or it is removed immediately when no runner exists.
                lock (_hostDestroyingUnitIds)
                {
                    _hostDestroyingUnitIds.Remove(instanceId);
                }
                if (smallId != 0)
                {
                    var runner = PossessionSync.RunnerHolder.Ensure();
                    if (runner != null)
                    {
                        runner.StartCoroutine(CoClearTransformDestroyMark(smallId));
                    }
                    else
                    {
                        lock (_transformDestroySmallIds)
                        {
                            _transformDestroySmallIds.Remove(smallId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// WaitForSeconds uses scaled game time, so the two-second window stretches when the
        /// timescale is lowered.
        /// </summary>
        private static IEnumerator CoClearTransformDestroyMark(int smallId)
        {
            yield return new WaitForSeconds(2f);
            lock (_transformDestroySmallIds)
            {
                _transformDestroySmallIds.Remove(smallId);
            }
        }

        /// <summary>
        /// The Bolt entity is destroyed only when this peer owns it. DestroyUnit then runs; it
        /// passes DestroyUnitPrefix because the InstanceId is still in _hostDestroyingUnitIds. If
        /// DestroyUnit throws, the GameObject is destroyed directly.
        /// </summary>
        private static void DestroyUnitLocal(Landfall.TABS.Unit unit)
        {
            if (unit == null) return;
            try
            {
                NetworkUnit nu = null;
                if (unit.NetworkId != 0)
                {
                    nu = MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                }
                if (nu != null && nu.entity != null && nu.entity.IsOwner)
                {
                    BoltNetwork.Destroy(nu.gameObject);
                }
            }
            catch { }
            try
            {
                unit.DestroyUnit();
            }
            catch
            {
                try { UnityEngine.Object.Destroy(unit.gameObject); } catch { }
            }
        }

        /// <summary>
        /// Client in battle only. It replaces the detach handler: the unit is found from the
        /// NetworkUnit or through its entity's NetworkId, possession is cleared and the GameObject
        /// is destroyed. If the unit cannot be found, or the game is outside battle, the original
        /// handler runs.
        /// </summary>
        private static bool OnNetworkUnitDetachedPrefix(NetworkUnitsManager __instance, NetworkUnit networkUnit, bool __runOriginal)
        {
            if (!BoltNetwork.IsClient || networkUnit == null) return true;
            try
            {
                var gsm = ServiceLocator.GetService<GameStateManager>();
                if (gsm == null || gsm.GameState != GameState.BattleState) return true;
            }
            catch { return true; }

            var unit = networkUnit.Unit;
            if (unit == null)
            {
                try
                {
                    if (networkUnit.entity != null)
                    {
                        unit = __instance.GetUnit(networkUnit.entity.NetworkId);
                    }
                }
                catch { }
            }
            if (unit == null) return true;

            __runOriginal = false;
            try
            {
                PossessionSync.ClearStalePossessionForUnit(unit);
                UnityEngine.Object.Destroy(unit.gameObject);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Client in battle only. The unit is resolved by small id, then by InstanceId, then by
        /// remote InstanceId. If none matches, the event is dropped. A unit that is both possessed
        /// by the local player and the locally mapped possessed unit is kept. Any other unit has
        /// its possession cleared and is destroyed locally. An exception lets the original handler
        /// run.
        /// </summary>
        private static bool RemoveUnitEventPrefix(NetworkUnitsManager __instance, RemoveUnitEvent removeEvent, bool __runOriginal)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient || removeEvent == null || __instance == null)
                return true;

            try
            {
                var gsm = ServiceLocator.GetService<GameStateManager>();
                if (gsm == null || gsm.GameState != GameState.BattleState)
                    return true;

                Landfall.TABS.Unit unit = null;
                int small = removeEvent.UnitSmallNetworkId;
                if (small > 0)
                {
                    unit = __instance.GetUnitBySmallNetworkId((ushort)small);
                }
                if (unit == null && removeEvent.UnitInstanceId != 0)
                {
                    unit = __instance.GetUnitByInstanceId(removeEvent.UnitInstanceId)
                        ?? __instance.GetUnitByRemoteInstanceId(removeEvent.UnitInstanceId);
                }
                if (unit == null)
                {
                    __runOriginal = false;
                    return false;
                }

                if (PossessionSync.IsUnitPossessedByLocalPlayer(unit)
                    && PossessionSync.GetLocalMappedPossessedUnit() == unit)
                {
                    __runOriginal = false;
                    return false;
                }

                PossessionSync.ClearStalePossessionForUnit(unit);
                UnityEngine.Object.Destroy(unit.gameObject);
                __runOriginal = false;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Returns the Unit on the transform's root, or null when the root has none or the lookup
        /// throws.
        /// </summary>
        private static Landfall.TABS.Unit GetRootUnit(Transform t)
        {
            if (t == null) return null;
            try
            {
                var root = t.root;
                return root != null ? root.GetComponent<Landfall.TABS.Unit>() : null;
            }
            catch { return null; }
        }
    }
}
