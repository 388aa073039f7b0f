/*
 * Tracks which network connection possesses which unit in a Bolt-networked TABS match, and keeps
 * the host's and clients' lookup tables and overhead name labels in agreement. Coroutines handle
 * host possession, host exit and delayed client possession events. They write UnitPossessor and
 * ConnectionPossessedUnit under a lock on each dictionary, and the public id accessors read those
 * tables. The nested transform-sync class switches possessed units into remotely controlled
 * observer or kinematic receiver mode, saving the prior rigidbody settings. It also runs the
 * host's dodge window and broadcasts snapshot events at a throttled rate, which clients turn into
 * their own dodge window. Each coroutine yields at least one frame before it looks the unit up
 * through the units manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using TFBGames;
using Photon.Bolt;

namespace Caldalin
{
    /// <summary>
    /// PossessionSync - 附身状态同步
    /// </summary>
    internal static partial class PossessionSync
    {
        #region 核心数据结构
        
        // 单位 -> 附身者 cid (主查找表), uint.MaxValue 表示"本机附身但 cid 未知"
        static readonly Dictionary<int, uint> UnitPossessor = new Dictionary<int, uint>();
        
        // cid -> 被附身单位 (仅用于输入拦截)
        static readonly Dictionary<uint, int> ConnectionPossessedUnit = new Dictionary<uint, int>();
        
        // 玩家cid -> 玩家名称 (用于单位面具上方头顶名标签显示)
        static readonly Dictionary<uint, string> ConnectionIdToPlayerName = new Dictionary<uint, string>();
        
        // 被排除的连接ID - 一旦玩家进入游戏，就永久记住并排除
        static readonly HashSet<uint> ExcludedConnectionIds = new HashSet<uint>();
        
        #endregion

        #region 辅助方法

        /// <summary>
        /// Builds a list of connections with no duplicates from two sources:
        /// BoltNetwork.Connections first, then the Photon room's player table, which is read by
        /// reflection. Each Photon actor number is passed to BoltNetwork.FindConnection as a
        /// connection id. An actor is added only when that lookup succeeds; otherwise it is just
        /// logged.
        /// </summary>
        private static IEnumerable<BoltConnection> GetAllPlayerConnections()
        {
            List<BoltConnection> allConns = new List<BoltConnection>();
            if (BoltNetwork.Connections != null)
            {
                foreach (BoltConnection c in BoltNetwork.Connections)
                {
                    // Null entries are skipped, and Contains keeps a connection that appears in
                    // both sources from being listed twice.
                    if (c == null) continue;
                    if (!allConns.Contains(c))
                        allConns.Add(c);
                }
            }

            // Fallback: 从 PhotonPoller 获取（通过反射）
            try
            {
                // When that assembly is not loaded, Type.GetType returns null and the whole
                // reflection fallback is skipped, leaving only the Bolt connections.
                Type pkType = Type.GetType("UdpKit.Platform.Photon.PhotonPoller, udpkit.platform.photon");
                if (pkType != null)
                {
                    object pk = pkType.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                    if (pk != null)
                    {
                        object lbc = pkType.GetProperty("LoadBalancerClient", BindingFlags.Public | BindingFlags.Instance)?.GetValue(pk);
                        if (lbc != null)
                        {
                            object currentRoom = lbc.GetType().GetProperty("CurrentRoom", BindingFlags.Public | BindingFlags.Instance)?.GetValue(lbc);
                            if (currentRoom != null)
                            {
                                PropertyInfo playersProp = currentRoom.GetType().GetProperty("Players", BindingFlags.Public | BindingFlags.Instance);
                                if (playersProp != null)
                                {
                                    IDictionary players = playersProp.GetValue(currentRoom) as IDictionary;
                                    if (players != null)
                                    {
                                        foreach (DictionaryEntry kvp in players)
                                        {
                                            if (kvp.Value == null) continue;
                                            // Keys of the Photon Players dictionary are actor
                                            // numbers; they are converted to int and then cast to
                                            // uint, because FindConnection takes a uint id.
                                            int actorId = Convert.ToInt32(kvp.Key);
                                            BoltConnection conn = null;
                                            if (BoltNetwork.FindConnection((uint)actorId, ref conn))
                                            {
                                                if (!allConns.Contains(conn))
                                                    allConns.Add(conn);
                                            }
                                            else
                                            {
                                                UnityEngine.Debug.Log($"[Caldalin] GetAllPlayerConnections: 找到Photon玩家 ActorNumber={actorId}，但BoltNetwork中找不到对应的连接");
                                            }
                                         }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A reflection failure only logs a warning; the connections gathered before the
                // exception are still returned.
                UnityEngine.Debug.LogWarning($"[Caldalin] GetAllPlayerConnections 异常: {ex.Message}");
            }

            return allConns;
        }
        #endregion

        /// <summary>
        /// Client-side coroutine that works out who possessed a unit, waits a few frames, then
        /// tries three sources in order. First it checks UnitPossessor under eventUnitInstanceId,
        /// then under unitInstanceId. Last, it scans each connection's possessed-network-unit state
        /// for a MainTransform that is the same object as this unit's mainRig transform. On a match
        /// it writes both maps and sets the overhead label. A cid of 0 counts as "not found"
        /// throughout, so an entry mapped to 0 falls through to the transform scan.
        /// </summary>
        private static System.Collections.IEnumerator DelayedProcessClientPossessionEvent(int unitInstanceId, int eventUnitInstanceId)
        {
            UnityEngine.Debug.Log($"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent 开始 unitInstanceId={unitInstanceId} eventUnitInstanceId={eventUnitInstanceId}");

            // Ten null yields hold processing back by ten frames before any lookup is attempted.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                yield return null;
            }

            // Only yield break appears inside this try, because C# forbids yield return inside a
            // try block that has a catch clause; all the frame waiting therefore happens above it.
            try
            {
                var unitsManager = ServiceLocator.GetService<INetworkUnitsManager>();
                // Without a units manager the coroutine ends silently, with no log.
                if (unitsManager == null) yield break;

                var unit = unitsManager.GetUnitByInstanceId(unitInstanceId);
                if (unit == null)
                {
                    UnityEngine.Debug.LogWarning($"[Caldalin] DelayedProcessClientPossessionEvent: 未找到单位 unitInstanceId={unitInstanceId}");
                    yield break;
                }

                uint foundCid = 0;
                BoltConnection foundConn = null;

                lock (UnitPossessor)
                {

                    uint cid;
                    // The id carried by the event is tried before the resolved local instance id.
                    // A stored uint.MaxValue ("local but cid unknown") passes the cid != 0 test
                    // and is accepted as found.
                    if (UnitPossessor.TryGetValue(eventUnitInstanceId, out cid) && cid != 0)
                    {
                        foundCid = cid;
                        // The "?? Empty" guard lets the loop run when Connections is null. If no
                        // live connection has this id, foundConn stays null and SetPossessor later
                        // receives a null connection.
                        foreach (BoltConnection c in (BoltNetwork.Connections ?? System.Linq.Enumerable.Empty<BoltConnection>()))
                        {
                            if (c != null && c.ConnectionId == cid)
                            {
                                foundConn = c;
                                break;
                            }
                        }
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: 通过UnitPossessor（使用eventUnitInstanceId={eventUnitInstanceId}）获取到cid={foundCid} unit={unitInstanceId}");
                    }
                    else if (UnitPossessor.TryGetValue(unitInstanceId, out cid) && cid != 0)
                    {
                        foundCid = cid;
                        foreach (BoltConnection c in (BoltNetwork.Connections ?? System.Linq.Enumerable.Empty<BoltConnection>()))
                        {
                            if (c != null && c.ConnectionId == cid)
                            {
                                foundConn = c;
                                break;
                            }
                        }
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: 通过UnitPossessor（使用unitInstanceId={unitInstanceId}）获取到cid={foundCid}");
                    }
                    else
                    {
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: UnitPossessor中仍未找到映射 (eventUnitInstanceId={eventUnitInstanceId}, unitInstanceId={unitInstanceId})");
                        if (UnitPossessor.Count > 0)
                        {
                            // The dump is capped at the first ten entries, in dictionary
                            // enumeration order, to keep the log line bounded.
                            string mapDebug = string.Join(", ", UnitPossessor.Select(kv => $"{kv.Key}->{kv.Value}").Take(10));
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: UnitPossessor当前内容（前10个）: {mapDebug}");
                        }
                        else
                        {
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: UnitPossessor仍为空");
                        }
                    }
                }

                // This fallback runs outside the UnitPossessor lock; it only matters when neither
                // map lookup produced a non-zero cid.
                if (foundCid == 0)
                {
                    foreach (BoltConnection c in (BoltNetwork.Connections ?? System.Linq.Enumerable.Empty<BoltConnection>()))
                    {
                        if (c == null) continue;
                        
                        PossessedNetworkUnit pnu = FindPossessedNetworkUnitByConnection(c);
                        if (pnu == null) continue;
                        
                        var entity = pnu.GetComponent<BoltEntity>();
                        // Skips connections whose possessed unit has no Bolt entity, or whose
                        // entity state is not IPossessedUnitState, since GetState would not give
                        // the expected state.
                        if (entity == null || !entity.StateIs<IPossessedUnitState>()) continue;
                        
                        var pState = entity.GetState<IPossessedUnitState>();
                        if (pState.MainTransform == null || pState.MainTransform.Transform == null) continue;

                        // Reference equality of Transforms: a match means that connection's
                        // possessed-unit state is driving exactly this unit's main rig.
                        if (unit != null && unit.data != null && unit.data.mainRig != null && 
                            pState.MainTransform.Transform == unit.data.mainRig.transform)
                        {
                            foundCid = c.ConnectionId;
                            foundConn = c;
                            UnityEngine.Debug.Log($"[Caldalin] DelayedProcessClientPossessionEvent: 通过PNU Transform匹配找到附身者 cid={foundCid} unit={unitInstanceId}");
                            break;
                        }
                    }
                }

                if (foundCid != 0)
                {
                    // When the local server connection id is unknown (0), the server connection
                    // or, failing that, the first listed connection stands in. The result is used
                    // only to log whether this peer is the possessor.
                    uint myCid = GetMyServerConnectionId();
                    if (myCid == 0)
                    {
                        var firstConn = BoltNetwork.Server ?? (BoltNetwork.Connections?.FirstOrDefault());
                        if (firstConn != null) myCid = firstConn.ConnectionId;
                    }
                    bool isLocalPossessor = (foundCid == myCid);

                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: ========== 延迟处理结果 ==========");
                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: unit={unitInstanceId}, cid={foundCid}, selfCid={myCid}");
                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: 判断结果: {(isLocalPossessor ? "✓ 这是自己附身的单位" : "✗ 这是其他客户端附身的单位")}");
                    UnityEngine.Debug.Log($"[Caldalin] =========================================================");

                    // Both maps are updated, each under its own lock, keyed by unitInstanceId. An
                    // entry stored earlier under a different eventUnitInstanceId is left in place.
                    lock (UnitPossessor) UnitPossessor[unitInstanceId] = foundCid;
                    lock (ConnectionPossessedUnit) ConnectionPossessedUnit[foundCid] = unitInstanceId;
                    PossessionNameOverhead.SetPossessor(unit, foundCid, foundConn);

                    UnityEngine.Debug.Log($"[Caldalin] DelayedProcessClientPossessionEvent: 成功处理客户端附身事件 unit={unitInstanceId} cid={foundCid}");
                    yield break;
                }
                else
                {
                    // Reached when all three lookups failed; nothing is written, so the unit keeps
                    // no possessor entry or label.
                    UnityEngine.Debug.LogWarning($"[Caldalin] DelayedProcessClientPossessionEvent: 延迟处理后仍无法找到正确的cid unit={unitInstanceId} eventUnitInstanceId={eventUnitInstanceId}");
                    UnityEngine.Debug.LogWarning($"[Caldalin] DelayedProcessClientPossessionEvent: 这可能是因为主机还没有设置UnitPossessor映射，或者映射还没有同步到客户端");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] DelayedProcessClientPossessionEvent 异常: {ex.Message}");
            }
        }

        #region 公共访问方法

        /// <summary>
        /// 返回所有被附身单位的 ID 列表（供 InputPatches 判断是否拦截输入）
        /// </summary>
        public static List<int> GetPossessedUnitIds()
        {
            // Returns a copied list so callers can iterate it after the lock is released, while
            // possession entries keep changing.
            lock (UnitPossessor)
            {
                return new List<int>(UnitPossessor.Keys);
            }
        }

        /// <summary>
        /// Variant that reuses the caller's list instead of allocating one. A null buffer is
        /// ignored; otherwise the buffer is cleared first, so it ends up holding only the current
        /// keys.
        /// </summary>
        public static void FillPossessedUnitIds(List<int> buffer)
        {
            if (buffer == null) return;
            buffer.Clear();
            lock (UnitPossessor)
            {
                foreach (var kvp in UnitPossessor)
                    buffer.Add(kvp.Key);
            }
        }

        /// <summary>
        /// Records the host's own possession one frame later, using cid 0 for the host.
        /// DelayedProcessClientPossessionEvent treats cid 0 as having no mapping, so host entries
        /// never satisfy its map lookups.
        /// </summary>
        private static System.Collections.IEnumerator ProcessHostPossession(int unitInstanceId)
        {
            yield return null;
            try
            {
                var unitsManager = ServiceLocator.GetService<INetworkUnitsManager>();
                if (unitsManager == null) yield break;
                var unit = unitsManager.GetUnitByInstanceId(unitInstanceId);
                if (unit == null)
                {
                    UnityEngine.Debug.LogWarning($"[Caldalin] ProcessHostPossession: 未找到单位 unitInstanceId={unitInstanceId}");
                    yield break;
                }
                uint myCid = 0;
                // The two dictionaries are locked one after the other, never together; a reader
                // can briefly see one updated without the other.
                lock (UnitPossessor) UnitPossessor[unit.InstanceId] = myCid;
                lock (ConnectionPossessedUnit) ConnectionPossessedUnit[myCid] = unit.InstanceId;
                PossessionNameOverhead.SetPossessor(unit, myCid, null);
                UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机已处理自己的附身 unit={unit.InstanceId}");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] ProcessHostPossession 异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Undoes host possession one frame later, in this order: clear the overhead label, drop
        /// the transform receiver, then clear both maps for cid 0. When the manager or the unit
        /// cannot be found, nothing is cleared.
        /// </summary>
        private static System.Collections.IEnumerator ProcessHostExitPossession(int unitInstanceId)
        {
            yield return null;
            try
            {
                var unitsManager = ServiceLocator.GetService<INetworkUnitsManager>();
                if (unitsManager != null)
                {
                    var unit = unitsManager.GetUnitByInstanceId(unitInstanceId);
                    if (unit != null)
                    {
                        PossessionNameOverhead.ClearPossessor(unit);
                        RemovePossessionTransformReceiver(unit);
                        ClearPossessionMaps(0, unit.InstanceId);
                        UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机已处理自己的退出附身 unit={unit.InstanceId}");
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] ProcessHostExitPossession 异常: {ex.Message}");
            }
        }

        /// <summary>
        /// After one frame, puts the main rig back at the saved pose if it has been left near the
        /// world origin. A saved position with a squared length under 0.01 is treated as "no
        /// position" and ignored.
        /// </summary>
        private static System.Collections.IEnumerator FixUnitPositionAfterPossession(Unit unit, Vector3 savedPos, Quaternion savedRot)
        {

            // 延迟一帧修正位置
            yield return null;
            
            if (unit?.data?.mainRig != null && savedPos.sqrMagnitude > 0.01f)
            {
                // Squared length under 0.01 means within 0.1 units of the origin. Example: saved
                // (3,0,4) has a squared length of 25 and is valid; a current rig at (0.05,0,0) has
                // 0.0025, so position and rotation are restored.
                if (unit.data.mainRig.position.sqrMagnitude < 0.01f)
                {
                    unit.data.mainRig.position = savedPos;
                    unit.data.mainRig.rotation = savedRot;
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 延迟修正单位位置，防止移动到 (0,0,0) unit={unit.InstanceId} pos={savedPos}");
                }
            }
        }

        static int _postfixOnceFrame = -1;
        
        // 客户端最近发生的附身事件，避免重复启动延迟修复协程
        static readonly Dictionary<int, float> ClientRecentPossessionEvents = new Dictionary<int, float>();
        
        // 客户端 ID 到主机 ID 的映射（用于跨客户端附身传送）
        static readonly Dictionary<int, int> ClientIdToHostUnitId = new Dictionary<int, int>();

        #endregion

        #region 附身同步传输
        
        static readonly ReliabilityModes PossessionReliability = (ReliabilityModes)2;

        // PossessedUnitTransformSync 相关的数据结构
        private static partial class PossessedUnitTransformSync
        {
            private const float MinMovementSpeedThreshold = 0.05f;
            private const float VelocitySmoothingFactor = 0.70f;
            private const float ClientTransformSmoothTime = 0.055f;

            /// <summary>
            /// 闪避快照事件使用的 ForceWeapon 标记值。
            /// </summary>
            internal const int DodgeSnapForceWeapon = 125;
            /// <summary>
            /// SendActiveDodgeSnaps skips a unit until this many seconds have passed since its last
            /// snap, so at most about 33 snaps per second are sent per unit.
            /// </summary>
            private const float DodgeSnapSendInterval = 0.03f;
            
            /// <summary>
            /// Registers a unit whose motion this peer observes rather than simulates. It stores a
            /// baseline position, the current time and zero smoothed velocity under the
            /// ReceiverUnits lock. It then marks the unit remotely controlled, deactivates it and
            /// strips local input.
            /// </summary>
            public static void AddHostPossessionObserver(Unit unit)
            {
                if (unit == null) return;
                // When this peer is the server and not a client, the method returns without
                // registering anything.
                bool isSingle = BoltNetwork.IsServer && !BoltNetwork.IsClient;
                if (isSingle) return;
                int unitId = unit.InstanceId;
                lock (ReceiverUnits)
                {
                    HostPossessedUnits.Add(unitId);
                    // The position baseline is written only when the rig exists, while the time
                    // and velocity entries are written in every case.
                    if (unit.data?.mainRig != null) LastPositions[unitId] = unit.data.mainRig.position;
                    LastUpdateTimes[unitId] = Time.time;
                    SmoothedVelocities[unitId] = Vector3.zero;
                }
                try
                {
                    // Exceptions from the unit API or the input lookup are swallowed, so the
                    // tracking entries above remain even if disabling the unit fails partway.
                    unit.api?.SetIsRemotelyControlled(true);
                    unit.api?.SetActive(false, false);
                    var gInput = unit.GetComponentInChildren<GeneralInput>();
                    if (gInput != null) { gInput.hasControl = false; gInput.inputDirection = Vector3.zero; }
                }
                catch { }
            }

            /// <summary>
            /// Registers the rider, then walks its cavalry cluster and also registers the single
            /// unit that is the rider's mount. Other cluster members are not registered.
            /// </summary>
            public static void AddClientPossessionMotionObserver(Unit unit)
            {
                AddHostPossessionObserver(unit);

                List<Unit> cavalryCluster = new List<Unit>(16);
                CavalryPossessionPatches.CollectCavalryCluster(unit, cavalryCluster);
                Unit clientMount = CavalryPossessionPatches.GetMountUnitFromRider(unit);
                for (int i = 0; i < cavalryCluster.Count; i++)
                {
                    var mUnit = cavalryCluster[i];
                    if (mUnit == null || mUnit == unit) continue;
                    if (clientMount != null && mUnit.InstanceId == clientMount.InstanceId)
                        AddHostPossessionObserver(mUnit);
                }
            }

            /// <summary>
            /// Removes the unit from every per-unit table, including the input and animation
            /// caches. On a client it also restores the local replica.
            /// </summary>
            public static void RemoveHostPossessionObserver(int unitInstanceId)
            {
                lock (ReceiverUnits)
                {
                    HostPossessedUnits.Remove(unitInstanceId);
                    LastPositions.Remove(unitInstanceId);
                    LastUpdateTimes.Remove(unitInstanceId);
                    SmoothedVelocities.Remove(unitInstanceId);
                    HostInputCache.Remove(unitInstanceId);
                    HostAnimCache.Remove(unitInstanceId);
                }
                try
                {
                    if (BoltNetwork.IsClient)
                    {
                        var um = ServiceLocator.GetService<INetworkUnitsManager>();
                        // Tried first as a local instance id and then as a remote one, because the
                        // id passed in may come from either side.
                        var unit = um?.GetUnitByInstanceId(unitInstanceId) ?? um?.GetUnitByRemoteInstanceId(unitInstanceId);
                        if (unit != null)
                        {
                            PossessionSync.RestoreClientReplicaAfterPossession(unit);
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Makes a unit follow transforms sent by its possessor's connection. The unit's
            /// original isKinematic and interpolation settings, including those of the weapon
            /// rigidbodies, are saved at call time for later restoration. The main rig is then made
            /// kinematic and interpolated. Units without a main rig are ignored.
            /// </summary>
            public static void AddReceiver(Unit unit, BoltConnection possessorConnection)
            {
                if (unit == null || unit.data?.mainRig == null) return;
                var rigidbody = unit.data.mainRig;
                lock (ReceiverUnits)
                {
                    int unitId = unit.InstanceId;
                    ReceiverUnits[unitId] = possessorConnection;
                    LastUpdateTimes[unitId] = Time.time;
                    SmoothedVelocities[unitId] = Vector3.zero;
                    OriginalIsKinematic[unitId] = rigidbody.isKinematic;
                    OriginalInterpolation[unitId] = rigidbody.interpolation;
                    // The rig is kinematic, so physics stops moving it, and interpolated, so
                    // positions set by received updates render smoothly between physics steps.
                    rigidbody.isKinematic = true;
                    rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                    var wh = unit.data?.weaponHandler;
                    if (wh != null)
                    {
                        var wl = new List<(Rigidbody, RigidbodyInterpolation)>();
                        // Each weapon rigidbody is stored with its previous interpolation mode
                        // before being switched; the list is kept only when at least one weapon
                        // had a rigidbody.
                        if (wh.rightWeapon?.rigidbody != null) { var r = wh.rightWeapon.rigidbody; wl.Add((r, r.interpolation)); r.interpolation = RigidbodyInterpolation.Interpolate; }
                        if (wh.leftWeapon?.rigidbody != null) { var r = wh.leftWeapon.rigidbody; wl.Add((r, r.interpolation)); r.interpolation = RigidbodyInterpolation.Interpolate; }
                        if (wl.Count > 0) OriginalWeaponInterpolation[unitId] = wl;
                    }
                }
                try
                {
                    unit.api?.SetIsRemotelyControlled(true);
                    var gInput = unit.GetComponentInChildren<GeneralInput>();
                    if (gInput != null) { gInput.hasControl = false; gInput.inputDirection = Vector3.zero; }
                }
                catch { }
            }

            /// <summary>
            /// True for units in either observation role: receivers driven by a connection, or
            /// host-possessed units.
            /// </summary>
            public static bool IsObserving(int unitInstanceId)
            {
                lock (ReceiverUnits)
                {
                    return ReceiverUnits.ContainsKey(unitInstanceId) || HostPossessedUnits.Contains(unitInstanceId);
                }
            }

            /// <summary>主机是否正在推进该单位的闪避冲刺。</summary>
            internal static bool IsHostDodgeActive(int unitInstanceId)
            {
                // A dodge is active while the current time is before the stored end time; a
                // missing entry means no dodge.
                lock (ReceiverUnits) { return HostDodgeUntil.TryGetValue(unitInstanceId, out float until) && Time.time < until; }
            }

            /// <summary>客户端是否处于闪避中。</summary>
            internal static bool IsClientDodgeFollow(int unitInstanceId)
            {
                lock (ReceiverUnits) { return ClientDodgeUntil.TryGetValue(unitInstanceId, out float until) && Time.time < until; }
            }

            /// <summary>主机：登记闪避窗口，并临时 Dynamic 保证 mainRig.velocity 推进。</summary>
            internal static void BeginHostDodge(Unit unit, float duration)
            {
                // Server-only. Opens or extends the unit's dodge window, then turns the rig
                // dynamic so that velocity can move it.
                if (unit?.data?.mainRig == null || !BoltNetwork.IsServer) return;
                int id = unit.InstanceId;
                // Duration is clamped to 0.2–1.5 s. Example: duration 3 at time 10 gives an end of
                // 11.5, unless an existing window already ends later.
                float until = Time.time + UnityEngine.Mathf.Clamp(duration, 0.2f, 1.5f);
                Rigidbody rb;
                lock (ReceiverUnits)
                {
                    // An overlapping call can lengthen the window but never shorten it.
                    if (HostDodgeUntil.TryGetValue(id, out float existing) && existing > until) until = existing;
                    HostDodgeUntil[id] = until;
                }
                rb = unit.data.mainRig;
                // RestoreHostKinematicIfNeeded sets the rig kinematic again when the unit is
                // managed.
                if (rb.isKinematic) rb.isKinematic = false;
            }

            /// <summary>
            /// 客户端：收到主机 DODGE SNAP（ForceWeapon=125），更新闪避时间窗。
            /// </summary>
            internal static void ApplyClientDodgeSnap(Unit unit, Vector3 pos, Quaternion rot, float duration)
            {
                // Uses the same 0.2–1.5 s clamp as the host. An open window is extended to the
                // later end; an expired one restarts from now. Example: window until 5.0, now 4.8,
                // duration 0.5 gives max(5.0, 5.3) = 5.3.
                duration = UnityEngine.Mathf.Clamp(duration, 0.2f, 1.5f);
                int id = unit.InstanceId;
                if (ClientDodgeUntil.TryGetValue(id, out float until) && UnityEngine.Time.time < until)
                    until = UnityEngine.Mathf.Max(until, UnityEngine.Time.time + duration);
                else
                    until = UnityEngine.Time.time + duration;
                ClientDodgeUntil[id] = until;
            }

            /// <summary>发送 UnitAttackEvent(ForceWeapon=125) 让客户端 dodge-snap 到主机真实 mainRig 位姿。</summary>
            private static void SendDodgeSnap(Unit unit, float remaining)
            {
                // Reuses UnitAttackEvent as a carrier. ForceWeapon holds the marker value,
                // Position holds the rig position, and ForceDirection packs the yaw in degrees
                // (x), the remaining dodge seconds (y) and 1 (z). Nothing is sent when the entity
                // is missing, detached or frozen.
                if (unit?.data?.mainRig == null) return;
                NetworkUnit nu = null;
                // A NetworkId of 0 is treated as having no network unit; lookup exceptions leave
                // nu null, so nothing is sent.
                try { if (unit.NetworkId != 0) nu = MultiplayerHelper.GetNetworkUnit(unit.NetworkId); } catch { }
                if (nu?.entity == null || !nu.entity.IsAttached || nu.entity.IsFrozen) return;
                Rigidbody rb = unit.data.mainRig;
                try
                {
                    var ev = UnitAttackEvent.Create(nu.entity);
                    if (ev != null)
                    {
                        ev.ForceWeapon = DodgeSnapForceWeapon;
                        ev.Position = rb.position;
                        ev.ForceDirection = new UnityEngine.Vector3(rb.rotation.eulerAngles.y, remaining, 1f);
                        ev.Send();
                    }
                }
                catch { }
            }

            /// <summary>主机每帧广播"闪避快照"，让附身单位沿本机冲刺方向移动。</summary>
            private static void SendActiveDodgeSnaps(INetworkUnitsManager um)
            {
                // Snapshots the ids of active dodge windows while holding the lock, then does the
                // unit lookups and sends with the lock released. The lock is re-taken briefly only
                // to read and stamp the send times.
                if (um == null) return;
                DodgeSnapWork.Clear();
                float now = Time.time;
                lock (ReceiverUnits)
                {
                    foreach (var kv in HostDodgeUntil)
                        if (now < kv.Value) DodgeSnapWork.Add(kv.Key);
                }
                for (int i = 0; i < DodgeSnapWork.Count; i++)
                {
                    int uid = DodgeSnapWork[i];
                    var sUnit = um.GetUnitByInstanceId(uid);
                    if (sUnit?.data?.mainRig == null) continue;
                    // Linked extras, player-steered mounts and units not under remote control get
                    // no snapshot.
                    if (LinkedPossessionSync.IsHostLinkedExtra(sUnit)) continue;
                    if (CavalryPossessionPatches.IsPlayerSteeredMount(sUnit)) continue;
                    if (!sUnit.IsRemotelyControlled) continue;
                    float lastSend;
                    // A missing entry leaves lastSend at 0, so the first snapshot for a unit goes
                    // out immediately, as long as the game time is already past the interval.
                    lock (ReceiverUnits) HostDodgeLastSend.TryGetValue(uid, out lastSend);
                    if (now - lastSend < DodgeSnapSendInterval) continue;
                    float remaining = 0.2f;
                    lock (ReceiverUnits)
                    {
                        // Remaining time is floored at 0.05 s. Example: end 10.4 at now 10.0 sends
                        // 0.4. If the entry disappeared in between, the default of 0.2 is sent.
                        if (HostDodgeUntil.TryGetValue(uid, out var until)) remaining = UnityEngine.Mathf.Max(0.05f, until - now);
                        HostDodgeLastSend[uid] = now;
                    }
                    SendDodgeSnap(sUnit, remaining);
                }
            }

            /// <summary>
            /// Sets the rig kinematic again when the unit is a receiver or its saved original state
            /// was kinematic. Otherwise it leaves the rig as it is.
            /// </summary>
            private static void RestoreHostKinematicIfNeeded(Unit unit)
            {
                if (unit?.data?.mainRig == null) return;
                int unitId = unit.InstanceId;
                bool managed;
                lock (ReceiverUnits)
                {
                    managed = ReceiverUnits.ContainsKey(unitId);
                    if (OriginalIsKinematic.TryGetValue(unitId, out bool orig))
                        managed = orig || managed;
                }
                if (managed) unit.data.mainRig.isKinematic = true;
            }

            /// <summary>
            /// Yields the possessor's connection id for a receiver unit. It returns false with 0
            /// when the unit is not a receiver or its stored connection is null.
            /// </summary>
            public static bool TryGetReceiverConnection(int unitInstanceId, out uint connectionId)
            {
                connectionId = 0;
                lock (ReceiverUnits)
                {
                    if (ReceiverUnits.TryGetValue(unitInstanceId, out var conn) && conn != null)
                    {
                        connectionId = conn.ConnectionId;
                        return true;
                    }
                }
                return false;
            }
        }
        
        #endregion

        /// <summary>
        /// Reflection handles to private members of the possessed-unit controller and to
        /// NetworkUnit.SyncTransforms(bool), resolved once when the class is initialised.
        /// </summary>
        static readonly FieldInfo F_UnitsManager = AccessTools.Field(typeof(PossessedNetworkUnitController), "m_unitsManager");
        static readonly FieldInfo F_CameraPossess = AccessTools.Field(typeof(PossessedNetworkUnitController), "m_cameraPossess");
        static readonly FieldInfo F_PlayerCameras = AccessTools.Field(typeof(PossessedNetworkUnitController), "m_playerCameras");
        static readonly FieldInfo F_PossessedUnit = AccessTools.Field(typeof(PossessedNetworkUnitController), "m_possessedUnit");
        static readonly MethodInfo M_NetworkUnitSyncTransforms = AccessTools.Method(typeof(NetworkUnit), "SyncTransforms", new[] { typeof(bool) });

        // 本帧是否已尝试发送附身事件，防止重复
        static int _lastHostPossessUnitId = int.MinValue;
        static int _lastHostExitUnitId = int.MinValue;
        static int _cachedPossessCamFrame = -1;
        static readonly System.Collections.Generic.Dictionary<uint, TFBGames.PossessedNetworkUnit> PnuByConnection =
            new System.Collections.Generic.Dictionary<uint, TFBGames.PossessedNetworkUnit>(16);

        static uint _myServerConnectionId = 0;
        static int _cachedLocalPossessedFrame = -1;
    }
}
