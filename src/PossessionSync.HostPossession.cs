/*
 * Tracks which connection possesses which unit and tears down the per-unit motion sync when
 * possession ends. UnitPossessor (unit id to possessor cid) and its reverse
 * ConnectionPossessedUnit are each written under their own lock, and cid 0 stands for the host
 * itself. Possession and exit events are handled by coroutines that wait one frame (host) or ten
 * frames (client), look the unit up through INetworkUnitsManager, then update both maps and the
 * overhead name tag. On exit, the receiver and observer entries are removed for the unit and for
 * every unit in its cavalry cluster. Helpers also merge Bolt and Photon connection lists and build
 * roster entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Physics = UnityEngine.Physics;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using Landfall.Abilities;
using Landfall.Modding;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.Workshop;
using TFBGames;
using UdpKit;
using UdpKit.Platform.Photon;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using FourTeams.Utils;
using WeaponHandler = Landfall.TABS.WeaponHandler;

namespace Caldalin
{
    internal static partial class PossessionSync
    {
        /// <summary>
        /// The null check is the only guard, so the id-based overload can pass an unresolved lookup
        /// straight in. Tank and cavalry state is reset first, then the unit's own receiver and
        /// observer entries are removed. The same removals are then repeated for each unit in its
        /// cavalry cluster, so a rider's mount does not keep following network motion.
        /// </summary>
        private static void RemovePossessionTransformReceiver(Unit unit)
        {
            if (unit == null) return;
            TankPossessionSync.Clear(unit.InstanceId);
            CavalryPossessionPatches.RestoreClientObserver(unit);
            PossessedUnitTransformSync.RemoveReceiver(unit.InstanceId);
            PossessedUnitTransformSync.RemoveHostPossessionObserver(unit.InstanceId);
            // Capacity 16 is only a starting size. CollectCavalryCluster fills the list, and null
            // entries are skipped below.
            List<Unit> chain = new List<Unit>(16);
            CavalryPossessionPatches.CollectCavalryCluster(unit, chain);
            for (int i = 0; i < chain.Count; i++)
            {
                Unit u = chain[i];
                if (u == null) continue;
                PossessedUnitTransformSync.RemoveReceiver(u.InstanceId);
                PossessedUnitTransformSync.RemoveHostPossessionObserver(u.InstanceId);
            }
        }

        /// <summary>客户端：用当前角色/单位引用清理可能已被引擎替换的对象。</summary>
        private static void RemovePossessionTransformReceiver(int unitInstanceId)
        {
            // Removing by the raw id first means the entry is dropped even if the manager is
            // missing, the lookup fails or it throws. Any exception from the full cleanup is
            // swallowed.
            PossessedUnitTransformSync.RemoveReceiver(unitInstanceId);
            try
            {
                INetworkUnitsManager um = ServiceLocator.GetService<INetworkUnitsManager>();
                RemovePossessionTransformReceiver(um?.GetUnitByInstanceId(unitInstanceId));
            }
            catch { }
        }

        /// <summary>
        /// 获取所有玩家连接（包括可能未完全建立的连接）
        /// </summary>
        private static IEnumerable<BoltConnection> GetAllPlayerConnections()
        {
            // Returns the union of BoltNetwork.Connections and any connection that
            // BoltNetwork.FindConnection resolves from a Photon room player id. Null entries are
            // skipped, and Contains keeps each connection once.
            List<BoltConnection> connections = new List<BoltConnection>();
            
            // 先添加 BoltNetwork.Connections 中的所有连接
            if (BoltNetwork.Connections != null)
            {
                foreach (var conn in BoltNetwork.Connections)
                {
                    if (conn == null)
                        continue;
                    
                    // 如果连接不在列表中，添加它（即使它可能不是完全连接）
                    if (!connections.Contains(conn))
                    {
                        connections.Add(conn);
                    }
                }
            }
            
            // 也尝试通过 PhotonPoller 获取所有玩家（可能包括未完全建立的连接）
            BoltConnection connection = null;
            // If the Photon lookup throws, it is logged as a warning, and the Bolt connections
            // gathered so far are still returned.
            try
            {
                var photonPoller = PhotonPoller.Instance;
                var loadBalancerClient = photonPoller?.LoadBalancerClient;
                var room = loadBalancerClient?.CurrentRoom;
                
                if (room != null && room.Players != null)
                {
                    foreach (var playerId in room.Players.Keys)
                    {
                        // 尝试通过玩家ID找到连接
                        uint pid = (uint)playerId;
                        // The same connection variable is reused by ref on every iteration, but it
                        // is added only when FindConnection reports success.
                        if (BoltNetwork.FindConnection(pid, ref connection))
                        {
                            if (!connections.Contains(connection))
                            {
                                connections.Add(connection);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] GetAllPlayerConnections 异常: {ex.Message}");
            }
            
            return connections;
        }
        
        // 主机侧：客户端 uint id → 玩家名
        private static readonly Dictionary<uint, string> ConnectionIdToPlayerName =
            new Dictionary<uint, string>();
        
	        // 记录需要排除的连接ID（例如主机自己）
	        private static readonly HashSet<uint> ExcludedConnectionIds = new HashSet<uint>();
	        private static int _postfixOnceFrame = -1;
        
        // 客户端侧：延迟处理标记，避免循环触发
        private static readonly Dictionary<int, float> ClientRecentPossessionEvents =
            new Dictionary<int, float>();
        
        // 客户端侧：客户端单位 ID → 主机单位 ID 映射
        private static readonly Dictionary<int, int> ClientIdToHostUnitId =
            new Dictionary<int, int>();
        
        /// <summary>
        /// 获取所有带有附身者的单位实例 ID 列表（线程安全）
        /// </summary>
        public static List<int> GetPossessedUnitIds()
        {
            // Returns a copy made under the lock, so callers can iterate it without holding the
            // lock or seeing later changes.
            lock (UnitPossessor)
            {
                return new List<int>(UnitPossessor.Keys);
            }
        }
        
        /// <summary>
        /// 填充附身单位列表到指定缓冲区（避免分配，线程安全）
        /// </summary>
        public static void FillPossessedUnitIds(List<int> buffer)
        {
            // A null buffer is left alone. Otherwise the buffer is cleared and refilled with the
            // current keys under the lock, giving the same snapshot as GetPossessedUnitIds without
            // allocating a new list.
            if (buffer == null)
                return;
            
            buffer.Clear();
            lock (UnitPossessor)
            {
                foreach (var kvp in UnitPossessor)
                {
                    buffer.Add(kvp.Key);
                }
            }
        }
        
	        // 主机侧：单位实例 ID → 附身者 cid（cid=0 保留给「主机本机」）；须 lock
	        private static readonly Dictionary<int, uint> UnitPossessor =
	            new Dictionary<int, uint>();
	        
	        // 主机侧：附身者 cid → 被附身单位实例 ID 的反向表
	        private static readonly Dictionary<uint, int> ConnectionPossessedUnit =
	            new Dictionary<uint, int>();

        private static readonly ReliabilityModes PossessionReliability = ReliabilityModes.ReliableOrdered;
        private static int _lastHostPossessUnitId = int.MinValue;
        private static int _lastHostExitUnitId = int.MinValue;
        private static int _cachedPossessCamFrame = -1;
        private static readonly Dictionary<uint, PossessedNetworkUnit> PnuByConnection =
            new Dictionary<uint, PossessedNetworkUnit>(16);
        private static uint _myServerConnectionId = 0u;
        private static int _cachedLocalPossessedFrame = -1;

        /// <summary>
        /// seen makes the first entry for an id win, and later calls with the same id are ignored.
        /// An empty or reserved name falls back to "主机" for id 0 or "玩家{id}" otherwise; for
        /// example, id 3 with an empty name becomes "玩家3". The team is read from PlayerTeamMapping
        /// and stored as a byte.
        /// </summary>
        private static void AddRosterEntry(uint id, string name, List<(uint, string, byte)> entries, HashSet<uint> seen)
        {
            if (!seen.Add(id))
                return;
            if (string.IsNullOrEmpty(name) || IsReservedPlayerName(name))
                name = id == 0u ? "主机" : $"玩家{id}";
            byte team = (byte)PlayerTeamMapping.GetPlayerTeam(id);
            entries.Add((id, name, team));
        }

        private static IEnumerator ProcessHostPossession(int unitInstanceId)
        {
            // The unit is looked up one frame after the possession event, not during it.
            yield return null;
            try
            {
                INetworkUnitsManager um = ServiceLocator.GetService<INetworkUnitsManager>();
                // A missing manager ends the coroutine silently, while a missing unit logs a
                // warning; in both cases neither map is touched.
                if (um == null) yield break;
                Unit unit = um.GetUnitByInstanceId(unitInstanceId);
                if (unit == null)
                {
                    UnityEngine.Debug.LogWarning(
                        $"[Caldalin] ProcessHostPossession: 未找到单位 unitInstanceId={unitInstanceId}");
                    yield break;
                }
                uint selfConnId = 0;  // cid=0 = 主机自己
                // UnitPossessor is written first and ConnectionPossessedUnit second, each under
                // its own lock, so the pair is not updated as one step. The host's possession
                // always uses cid 0 and a null connection.
                lock (UnitPossessor) { UnitPossessor[unit.InstanceId] = selfConnId; }
                lock (ConnectionPossessedUnit) { ConnectionPossessedUnit[selfConnId] = unit.InstanceId; }
                PossessionNameOverhead.SetPossessor(unit, selfConnId, null);
                UnityEngine.Debug.Log(
                    $"[Caldalin] PossessionSync: 主机已处理自己的附身 unit={unit.InstanceId}");
            }
            catch (Exception innerEx)
            {
                UnityEngine.Debug.LogWarning(
                    $"[Caldalin] ProcessHostPossession 异常: {innerEx.Message}");
            }
        }

        /// <summary>
        /// Mirrors ProcessHostPossession in reverse after one frame: it clears the name tag,
        /// removes the receivers of the unit and its cavalry cluster, then clears the cid 0 map
        /// entries. If the manager or unit cannot be found, nothing happens and nothing is logged.
        /// </summary>
        private static IEnumerator ProcessHostExitPossession(int unitInstanceId)
        {
            yield return null;
            try
            {
                INetworkUnitsManager um = ServiceLocator.GetService<INetworkUnitsManager>();
                if (um != null)
                {
                    Unit unit = um.GetUnitByInstanceId(unitInstanceId);
                    if (unit != null)
                    {
                        PossessionNameOverhead.ClearPossessor(unit);
                        RemovePossessionTransformReceiver(unit);
                        ClearPossessionMaps(0u, unit.InstanceId);
                        UnityEngine.Debug.Log(
                            $"[Caldalin] PossessionSync: 主机已处理自己的退出附身 unit={unit.InstanceId}");
                    }
                }
            }
            catch (Exception innerEx)
            {
                UnityEngine.Debug.LogWarning(
                    $"[Caldalin] ProcessHostExitPossession 异常: {innerEx.Message}");
            }
        }

        // ─────────────────────────────────────────────────────────────
        // 防止附身成功后单位被移动到 (0,0,0)
        // ─────────────────────────────────────────────────────────────
        private static IEnumerator FixUnitPositionAfterPossession(Unit unit, Vector3 savedPos, Quaternion savedRot)
        {
            // The check runs one frame after possession. A position counts as "at the origin" when
            // its squared length is below 0.01, that is, within 0.1 units of it. For example,
            // saved (5,0,3) has squared length 34; if the rig is now at (0,0.05,0), squared length
            // 0.0025, the saved position and rotation are restored. A saved position already near
            // the origin disables the correction, since a reset could not be told apart from a
            // real spot.
            yield return null; // 等待一帧让附身系统完成
            if (unit?.data?.mainRig != null && savedPos.sqrMagnitude > 0.01f)
            {
                if (unit.data.mainRig.position.sqrMagnitude < 0.01f)
                {
                    unit.data.mainRig.position = savedPos;
                    unit.data.mainRig.rotation = savedRot;
                    UnityEngine.Debug.Log(
                        $"[Caldalin] PossessionSync: 延迟修正单位位置，防止移动到 (0,0,0) unit={unit.InstanceId} pos={savedPos}");
                }
            }
        }

        /// <summary>
        /// 客户端：异步处理附身事件（延迟几帧，避免阻塞游戏）
        /// </summary>
        private static IEnumerator DelayedProcessClientPossessionEvent(int unitInstanceId, int eventUnitInstanceId)
        {
            // Resolves who possesses a unit on this side after a ten-frame wait. It tries
            // UnitPossessor under the event's unit id, then under the final unit id, then matches
            // each connection's possessed-unit state transform against the unit's main rig. Only a
            // non-zero cid is recorded into both maps and the name tag; otherwise it just warns.
            UnityEngine.Debug.Log(
                $"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent 开始 unitInstanceId={unitInstanceId} eventUnitInstanceId={eventUnitInstanceId}");

            // 等待10帧，避免与游戏逻辑冲突
            for (int i = 0; i < 10; i++)
            {
                yield return null;
            }

            // The unit is looked up only after the wait, so a unit that is gone by then ends the
            // coroutine with a warning.
            try
            {
                INetworkUnitsManager um = ServiceLocator.GetService<INetworkUnitsManager>();
                if (um == null) yield break;

                Unit unit = um.GetUnitByInstanceId(unitInstanceId);
                if (unit == null)
                {
                    UnityEngine.Debug.LogWarning(
                        $"[Caldalin] DelayedProcessClientPossessionEvent: 未找到单位 unitInstanceId={unitInstanceId}");
                    yield break;
                }

                uint possessorCid = 0u;
                BoltConnection possessorConnection = null;

                // 方法1：先使用事件中参与附身的单位 ID 从 UnitPossessor 查找；复杂单位事件可能不是最终 unit.InstanceId
                lock (UnitPossessor)
                {
                    // A stored value of 0 counts as "not found" here, so a host-owned entry never
                    // matches on this path. The connection is resolved by comparing ConnectionId
                    // and stays null if no live connection has that id.
                    if (UnitPossessor.TryGetValue(eventUnitInstanceId, out var possessorCid1) && possessorCid1 != 0)
                    {
                        possessorCid = possessorCid1;

                        foreach (var conn in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                        {
                            if (conn != null && conn.ConnectionId == possessorCid1)
                            {
                                possessorConnection = conn;
                                break;
                            }
                        }

                        UnityEngine.Debug.Log(
                            $"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: 通过UnitPossessor（使用eventUnitInstanceId={eventUnitInstanceId}）获取到cid={possessorCid1} unit={unitInstanceId}");
                    }
                    // 退路：再用最终单位 InstanceId
                    else if (UnitPossessor.TryGetValue(unitInstanceId, out var possessorCid2) && possessorCid2 != 0)
                    {
                        possessorCid = possessorCid2;

                        foreach (var conn in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                        {
                            if (conn != null && conn.ConnectionId == possessorCid2)
                            {
                                possessorConnection = conn;
                                break;
                            }
                        }

                        UnityEngine.Debug.Log(
                            $"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: 通过UnitPossessor（使用unitInstanceId={unitInstanceId}）获取到cid={possessorCid2}");
                    }
                    else
                    {
                        UnityEngine.Debug.Log(
                            $"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: UnitPossessor中仍未找到映射 (eventUnitInstanceId={eventUnitInstanceId}, unitInstanceId={unitInstanceId})");
                        // The diagnostic dump lists at most ten key→value pairs.
                        if (UnitPossessor.Count > 0)
                        {
                            string mappings = string.Join(", ",
                                UnitPossessor.Select(kv => $"{kv.Key}->{kv.Value}").Take(10));
                            UnityEngine.Debug.Log(
                                $"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: UnitPossessor当前内容（前10个）: {mappings}");
                        }
                        else
                        {
                            UnityEngine.Debug.Log(
                                $"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: UnitPossessor仍为空");
                        }
                    }
                }

                // Fallback when no map entry exists. The first connection whose possessed-unit
                // state transform is the same object as this unit's main rig transform wins, and
                // that connection is kept for the name tag.
                if (possessorCid == 0)
                {
                    // 方法2：通过 PNU 查找附身者
                    foreach (var conn in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                    {
                        if (conn == null) continue;
                        var pnu = FindPossessedNetworkUnitByConnection(conn);
                        if (pnu != null)
                        {
                            var entity = pnu.GetComponent<BoltEntity>();
                            if (entity != null && entity.StateIs<IPossessedUnitState>())
                            {
                                var state = entity.GetState<IPossessedUnitState>();
                                if (state.MainTransform != null
                                    && state.MainTransform.Transform != null)
                                {
                                    if (unit?.data?.mainRig != null && state.MainTransform.Transform == unit.data.mainRig.transform)
                                    {
                                        possessorCid = conn.ConnectionId;
                                        possessorConnection = conn;
                                        UnityEngine.Debug.Log(
                                            $"[Caldalin] DelayedProcessClientPossessionEvent: 通过PNU Transform匹配找到附身者 cid={possessorCid} unit={unitInstanceId}");
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                if (possessorCid != 0)
                {
                    // If GetMyServerConnectionId returns 0, the id of the server connection, or
                    // the first connection if there is none, is used instead. isSelf only affects
                    // the log lines below.
                    uint myCid = GetMyServerConnectionId();
                    BoltConnection myConnection = BoltNetwork.Server ??
                        BoltNetwork.Connections?.FirstOrDefault();
                    if (myCid == 0 && myConnection != null)
                        myCid = myConnection.ConnectionId;

                    // 判断是否是自己附身的单位（多种方式）
                    bool isSelf = possessorCid == myCid;

                    UnityEngine.Debug.Log(
                        $"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: ========== 延迟处理结果 ==========");
                    UnityEngine.Debug.Log(
                        $"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: unit={unitInstanceId}, cid={possessorCid}, selfCid={myCid}");
                    UnityEngine.Debug.Log(
                        $"[Caldalin] DEBUG: DelayedProcessClientPossessionEvent: 判断结果: {(isSelf ? "✓ 这是自己附身的单位" : "✗ 这是其他客户端附身的单位")}");
                    UnityEngine.Debug.Log(
                        $"[Caldalin] =========================================================");

                    // 记录映射
                    lock (UnitPossessor)
                    {
                        // Entries are stored under the final unit id, not the event id. The
                        // reverse map overwrites any earlier unit for this cid, but that unit's
                        // own UnitPossessor entry is not removed here.
                        UnitPossessor[unitInstanceId] = possessorCid;
                    }
                    lock (ConnectionPossessedUnit)
                    {
                        ConnectionPossessedUnit[possessorCid] = unitInstanceId;
                    }

                    // possessorConnection may still be null when the cid came from the map but no
                    // matching live connection exists.
                    PossessionNameOverhead.SetPossessor(unit, possessorCid, possessorConnection);

                    UnityEngine.Debug.Log(
                        $"[Caldalin] DelayedProcessClientPossessionEvent: 成功处理客户端附身事件 unit={unitInstanceId} cid={possessorCid}");
                }
                else
                {
                    UnityEngine.Debug.LogWarning(
                        $"[Caldalin] DelayedProcessClientPossessionEvent: 延迟处理后仍无法找到正确的cid unit={unitInstanceId} eventUnitInstanceId={eventUnitInstanceId}");
                    UnityEngine.Debug.LogWarning(
                        $"[Caldalin] DelayedProcessClientPossessionEvent: 这可能是因为主机还没有设置UnitPossessor映射，或者映射还没有同步到客户端");
                }
            }
            catch (Exception innerEx)
            {
                UnityEngine.Debug.LogWarning(
                    $"[Caldalin] DelayedProcessClientPossessionEvent 异常: {innerEx.Message}");
            }
        }

    }
}
