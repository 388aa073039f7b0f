/*
 * Replaces the game's handling of a unit-enter-possession event with one that decides which
 * connection possessed the unit and records it in the shared UnitPossessor and
 * ConnectionPossessedUnit maps, always under their locks. The cid comes from a 4-byte payload if
 * one exists, otherwise from RaisedBy, then from PNU transforms and the maps themselves. A client
 * then sets the overhead name, and either enters the unit itself or attaches transform receivers;
 * when it cannot name a possessor, it hands the event to a delayed coroutine. A host that is not a
 * client refuses a unit already held by another cid, records the mapping, starts possession and
 * forwards the event to every connection with the cid encoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using TFBGames;
using Photon.Bolt;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Actions;

namespace Caldalin
{
    internal static partial class PossessionSync
    {
        /// <summary>
        /// Returns false on every path. Here cid is a connection id, and 0 is the host's key in the
        /// maps. Control splits at the client block: any peer that is a client finishes and returns
        /// inside it, and only a host that is not a client reaches the refusal, recording and
        /// forwarding steps at the end.
        /// </summary>
        private static bool OnUnitEnterPossessionPrefix(PossessedNetworkUnitController __instance, UnitEnterPossessionEvent enterEvent, bool __runOriginal)
        {
            // Harmony skips the game's own handler because of this flag, and every path below also
            // returns false, so this prefix fully replaces the original, including when an
            // exception is caught.
            __runOriginal = false;
            // Any exception thrown below skips the rest of the handling, is logged in the catch
            // and still ends in return false, so the event is consumed without changing any map.
            try
            {
                // The first 4 bytes of BinaryData carry the real possessor cid, written by the
                // host's forward below with BitConverter.GetBytes(cid). Shorter or missing data
                // means the event came straight from a peer or through a Post fallback that has no
                // payload.
                bool hasOriginalPossessorCidInBinary = enterEvent.BinaryData != null && enterEvent.BinaryData.Length >= 4;
                // Stays 0 when there is no payload; hasOriginalPossessorCidInBinary, not this
                // value, tells the two cases apart.
                uint originalPossessorCidFromBinary = 0;
                if (hasOriginalPossessorCidInBinary)
                {
                    originalPossessorCidFromBinary = System.BitConverter.ToUInt32(enterEvent.BinaryData, 0);
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 从BinaryData提取到附身者cid={originalPossessorCidFromBinary}");
                }
                if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到附身事件 UnitInstanceId={enterEvent.UnitInstanceId} RaisedBy={enterEvent.RaisedBy?.ConnectionId} FromSelf={enterEvent.FromSelf} PossessorCidFromBinary={originalPossessorCidFromBinary} IsServer={BoltNetwork.IsServer} IsClient={BoltNetwork.IsClient}");
                // A missing controller or units manager drops the event, since no unit can be
                // resolved without it.
                INetworkUnitsManager um = __instance?.m_unitsManager;
                if (um == null) return false;
                // The event id may be this peer's own id or the remote id of the same unit, so
                // both lookups are tried.
                Unit unit = um.GetUnitByInstanceId(enterEvent.UnitInstanceId) ?? um.GetUnitByRemoteInstanceId(enterEvent.UnitInstanceId);
                // Only the server keeps ClientIdToHostUnitId, which translates a client-side unit
                // id into the host's id.
                if (unit == null && BoltNetwork.IsServer)
                {
                    lock (ClientIdToHostUnitId)
                    {
                        if (ClientIdToHostUnitId.TryGetValue(enterEvent.UnitInstanceId, out int hostId))
                        {
                            unit = um.GetUnitByInstanceId(hostId);
                            if (unit != null)
                                UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 用 ClientIdToHostUnitId 解析 clientId={enterEvent.UnitInstanceId} -> hostId={hostId}");
                        }
                    }
                }
                // An unresolved unit is logged and dropped here. Unlike a missing cid later on, it
                // is not handed to the delayed coroutine.
                if (unit == null)
                {
                    string keys = "";
                    int count;
                    lock (ClientIdToHostUnitId)
                    {
                        count = ClientIdToHostUnitId.Count;
                        // The key dump is limited to 20 entries to keep the log line bounded. With
                        // larger maps, only the count is logged.
                        if (count > 0 && count <= 20)
                            keys = string.Join(", ", ClientIdToHostUnitId.Select(kv => $"{kv.Key}->{kv.Value}"));
                    }
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: unit 未找到 UnitInstanceId={enterEvent.UnitInstanceId} RaisedBy={enterEvent.RaisedBy?.ConnectionId} IsServer={BoltNetwork.IsServer} ClientIdToHostUnitId.Count={count} Keys=[{keys}]");
                    return false;
                }
                BoltConnection raisedBy = enterEvent.RaisedBy;
                // Sender inference runs only when RaisedBy is missing and the network is running.
                // Each role has its own strategy, and the first success ends it.
                if (raisedBy == null && BoltNetwork.IsRunning)
                {
                    // 客户端自己附身的情况：FromSelf=true，尝试使用客户端自己的连接
                    if (BoltNetwork.IsClient && enterEvent.FromSelf)
                    {
                        // A client's only connection is to the server, so the first connection or
                        // BoltNetwork.Server is the link a self-raised event came over.
                        raisedBy = BoltNetwork.Connections?.FirstOrDefault() ?? BoltNetwork.Server;
                        if (raisedBy != null)
                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: RaisedBy 为 null，FromSelf=true，使用客户端自己的连接 ConnectionId={raisedBy.ConnectionId}");
                    }
                    else if (BoltNetwork.IsServer && !enterEvent.FromSelf)
                    {
                        // 主机端：尝试通过 PNU 查找
                        foreach (var conn in BoltNetwork.Connections)
                        {
                            if (conn != null)
                            {
                                PossessedNetworkUnit pnu = FindPossessedNetworkUnitByConnection(conn);
                                if (pnu != null)
                                {
                                    BoltEntity entity = pnu.GetComponent<BoltEntity>();
                                    // Only a PNU whose entity this server owns is taken as
                                    // evidence of the sender. The first match ends the scan.
                                    if (entity != null && entity.IsOwner)
                                    {
                                        raisedBy = conn;
                                        UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: RaisedBy 为 null，通过 PNU 推断发送者为 ConnectionId={conn.ConnectionId}");
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else if (BoltNetwork.IsClient && !enterEvent.FromSelf)
                    {
                        // 客户端端：收到转发事件时RaisedBy为null，需要通过其他方式确定发送者
                        // ⚠️ 注意：这里找到的连接可能不是附身者，所以必须通过PNU Transform匹配验证
                        foreach (var conn in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                        {
                            if (conn != null)
                            {
                                PossessedNetworkUnit pnu = FindPossessedNetworkUnitByConnection(conn);
                                if (pnu != null)
                                {
                                    BoltEntity entity = pnu.GetComponent<BoltEntity>();
                                    // Only entities whose Bolt state is IPossessedUnitState have a
                                    // MainTransform to compare against the unit.
                                    if (entity != null && entity.StateIs<IPossessedUnitState>())
                                    {
                                        IPossessedUnitState pnuState = entity.GetState<IPossessedUnitState>();
                                        if (pnuState.MainTransform != null && pnuState.MainTransform.Transform != null)
                                        {
                                            // The unit is already known to be non-null here; the
                                            // null-conditional operators only guard data and
                                            // mainRig.
                                            var mainRig = unit?.data?.mainRig;
                                            if (mainRig != null && pnuState.MainTransform.Transform == mainRig.transform)
                                            {
                                                // 通过PNU Transform匹配找到附身者
                                                raisedBy = conn;
                                                UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: RaisedBy 为 null，通过PNU Transform匹配找到附身者 ConnectionId={conn.ConnectionId} unit={unit.InstanceId}");
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // 如果通过PNU匹配失败，尝试通过 UnitPossessor 反向查找
                        if (raisedBy == null)
                        {
                            lock (UnitPossessor)
                            {
                                // The unit's existing mapping can name the sender only while that
                                // connection is still present.
                                if (UnitPossessor.TryGetValue((int)unit.InstanceId, out uint possessorCid) && possessorCid != 0)
                                {
                                    foreach (var conn in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                                    {
                                        if (conn != null && conn.ConnectionId == possessorCid)
                                        {
                                            raisedBy = conn;
                                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: RaisedBy 为 null，通过UnitPossessor反向查找找到 ConnectionId={possessorCid} unit={unit.InstanceId}");
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Processing continues even with no sender; the later steps either derive a
                    // cid from the payload or maps, or drop or delay the event.
                    if (raisedBy == null)
                    {
                        UnityEngine.Debug.LogWarning($"[Caldalin] PossessionSync OnEnter: RaisedBy 为 null，无法推断发送者，unit={unit.InstanceId}，FromSelf={enterEvent.FromSelf}，将使用 cid=0 继续处理");
                    }
                }
                // Default when there is no payload: the sender's connection id, or 0 when no
                // sender could be named.
                uint cid = raisedBy?.ConnectionId ?? 0;
                // Worked example: a client receives a forwarded event over the host connection (id
                // 1) with payload 5, so cid becomes 5. A server that receives from connection 3
                // with payload 9 keeps 3. A server with no sender and payload 9 uses 9.
                if (hasOriginalPossessorCidInBinary)
                {
                    // A client always prefers the cid in the payload, because a forwarded event's
                    // RaisedBy is the host's connection and not the possessor's. The server keeps
                    // the cid of the connection it actually received from and uses the payload
                    // only when it cannot name that connection.
                    cid = (!BoltNetwork.IsServer || raisedBy == null)
                        ? originalPossessorCidFromBinary
                        : raisedBy.ConnectionId;
                }
                // A server that is not also a client drops the event when it can name neither a
                // sender nor a cid, rather than recording the unit under cid 0.
                if (BoltNetwork.IsServer && !BoltNetwork.IsClient && raisedBy == null && cid == 0) return false;
                // 客户端收到转发事件且无法确定发送者时，尝试通过UnitPossessor查找附身者
                // ⚠️ 特殊情况：如果事件包含了原始附身者cid（在BinaryData中），则不在此处查找
                if (BoltNetwork.IsClient && !BoltNetwork.IsServer && cid == 0 && unit != null && !hasOriginalPossessorCidInBinary)
                {
                    lock (UnitPossessor)
                    {
                        if (UnitPossessor.TryGetValue((int)unit.InstanceId, out uint possessorCid) && possessorCid != 0)
                        {
                            // Only reached without a payload. A payload, even one holding 0, is
                            // treated as the host's authoritative answer.
                            cid = possessorCid;
                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件，通过UnitPossessor获取到正确的cid={cid} unit={unit.InstanceId}");
                        }
                    }
                }
                bool isSelf = false;
                // 客户端收到BinaryData中附身者cid为0的事件
                bool isClientAppliedEvent = BoltNetwork.IsClient && !BoltNetwork.IsServer && hasOriginalPossessorCidInBinary && originalPossessorCidFromBinary == 0;
                if (isClientAppliedEvent)
                    cid = 0;
                // Every client-side path ends inside this block with a return, so only a host that
                // is not a client reaches the reject, record and forward steps after it.
                if (BoltNetwork.IsClient || isSelf)
                {
                    // selfCid is the id every self-check below compares against. selfRaisedBy is
                    // the connection that becomes raisedBy whenever the possessor turns out to be
                    // this client.
                    uint selfCid = GetMyServerConnectionId();
                    BoltConnection selfRaisedBy = BoltNetwork.Server ?? BoltNetwork.Connections?.FirstOrDefault();
                    // Falls back to the server connection's id when GetMyServerConnectionId
                    // returns 0, so selfCid is 0 only when no connection exists at all.
                    if (selfCid == 0 && selfRaisedBy != null)
                        selfCid = selfRaisedBy.ConnectionId;
                    // ⚠️ 关键：只有当是从自己发起的附身，或者确认是自己附身的，才使用自己的cid
                    // 如果收到的是其他客户端附身的事件，不要错误地使用自己的cid
                    if (BoltNetwork.IsClient && !BoltNetwork.IsServer && !enterEvent.FromSelf && !isClientAppliedEvent)
                    {
                        // 这是转发过来的事件，需要验证是否是自己附身的
                        UnityEngine.Debug.Log($"[Caldalin] ========== DEBUG: 客户端收到主机转发的事件 ==========");
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: unit.InstanceId={unit.InstanceId}, unit.RemoteInstanceId={unit.RemoteInstanceId}");
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}");
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: 当前RaisedBy={raisedBy?.ConnectionId}, selfCid={selfCid}");
                        // Self-possession is decided from layered evidence: first a nonzero
                        // payload, then UnitPossessor under the event id and then the unit id,
                        // then ConnectionPossessedUnit, and last a recent local possession record.
                        // Later layers are only consulted while earlier ones give nothing.
                        bool isSelfPossessed = false;
                        
                        // 优先检查BinaryData中是否包含原始附身者cid（服务器转发时添加的）
                        uint originalPossessorCid = 0;
                        // Read again here because the earlier value was already folded into cid.
                        // This branch needs the raw payload value to compare against selfCid.
                        if (enterEvent.BinaryData != null && enterEvent.BinaryData.Length >= 4)
                        {
                            originalPossessorCid = System.BitConverter.ToUInt32(enterEvent.BinaryData, 0);
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ 从BinaryData获取到附身者cid={originalPossessorCid}");
                        }
                        // The maps are consulted only when the payload gave no nonzero cid.
                        if (originalPossessorCid == 0)
                        {
                            lock (UnitPossessor)
                            {
                                // 优先尝试使用enterEvent.UnitInstanceId查找
                                if (UnitPossessor.TryGetValue(enterEvent.UnitInstanceId, out uint possessorCidByEventId) && possessorCidByEventId != 0)
                                {
                                    originalPossessorCid = possessorCidByEventId;
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ 通过UnitPossessor（使用enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}）找到附身者cid={originalPossessorCid}");
                                }
                                // 其次尝试使用unit.InstanceId查找
                                else if (UnitPossessor.TryGetValue((int)unit.InstanceId, out uint possessorCidByUnitId) && possessorCidByUnitId != 0)
                                {
                                    originalPossessorCid = possessorCidByUnitId;
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ 通过UnitPossessor（使用unit.InstanceId={unit.InstanceId}）找到附身者cid={originalPossessorCid}");
                                }
                                else
                                {
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ UnitPossessor中未找到映射 (enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}, unit.InstanceId={unit.InstanceId})");
                                    // 打印UnitPossessor的所有键值对用于调试
                                    if (UnitPossessor.Count > 0)
                                    {
                                        var allKeys = string.Join(", ", UnitPossessor.Select(kv => $"{kv.Key}->{kv.Value}").Take(10));
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: UnitPossessor当前内容（前10个）: {allKeys}");
                                    }
                                    else
                                    {
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: UnitPossessor为空");
                                    }
                                }
                            }
                        }
                        
                        // ⚠️ 第一步：通过UnitPossessor严格验证（第一优先级）
                        // 如果UnitPossessor中有映射，且映射的cid是自己的cid，则这是自己附身的
                        if (originalPossessorCid == selfCid)
                        {
                            isSelfPossessed = true;
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ UnitPossessor显示这是自己附身的单位 (foundPossessorCid={originalPossessorCid} == selfCid={selfCid})");
                        }
                        else if (originalPossessorCid > 0)
                        {
                            // UnitPossessor找到了映射，但不是自己的cid，说明这是其他客户端附身的
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ UnitPossessor显示这是其他客户端附身的单位 (foundPossessorCid={originalPossessorCid} != selfCid={selfCid})");
                        }
                        else
                        {
                            // UnitPossessor没有映射，检查ConnectionPossessedUnit
                            lock (ConnectionPossessedUnit)
                            {
                                // Only consulted when UnitPossessor gave nothing. A match means
                                // this connection's last recorded possession is this exact unit.
                                if (ConnectionPossessedUnit.TryGetValue(selfCid, out int possessedUnitId) && possessedUnitId == unit.InstanceId)
                                {
                                    isSelfPossessed = true;
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ ConnectionPossessedUnit显示这是自己附身的单位 unit={unit.InstanceId} selfCid={selfCid}");
                                }
                                else
                                {
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ ConnectionPossessedUnit中未找到自己附身的单位 (selfCid={selfCid}, unit.InstanceId={unit.InstanceId})");
                                }
                            }
                        }
                        
                        // 如果UnitPossessor和ConnectionPossessedUnit都没有，检查本地附身事件记录
                        // ⚠️ 关键：只有明确记录了"这是自己刚刚附身的"才判定为自己的，避免误判其他客户端的附身事件
                        // 注意：ClientRecentPossessionEvents要求最近2秒内附身
                        if (!isSelfPossessed)
                        {
                            lock (ClientRecentPossessionEvents)
                            {
                                // 优先使用unit.RemoteInstanceId
                                int checkId = unit.RemoteInstanceId != 0 ? unit.RemoteInstanceId : unit.InstanceId;
                                UnityEngine.Debug.Log($"[Caldalin] DEBUG: 检查ClientRecentPossessionEvents (checkId={checkId}, unit.RemoteInstanceId={unit.RemoteInstanceId}, unit.InstanceId={unit.InstanceId})");
                                if (ClientRecentPossessionEvents.TryGetValue(checkId, out float possessionTime))
                                {
                                    float timeDiff = UnityEngine.Time.time - possessionTime;
                                    // A record confirms self-possession only within 2 seconds of
                                    // being made. For example, a record at Time.time 10.0 matches
                                    // an event at 11.5 but not at 12.1. A matched record is
                                    // removed, so one local action confirms at most one forwarded
                                    // event.
                                    if (timeDiff < 2.0f)
                                    {
                                        isSelfPossessed = true;
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ ClientRecentPossessionEvents显示这是自己刚刚附身的单位 (checkId={checkId}, 时间差={timeDiff:F2}秒)");
                                        ClientRecentPossessionEvents.Remove(checkId);
                                    }
                                    else
                                    {
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ ClientRecentPossessionEvents中找到记录但时间差过大 (checkId={checkId}, 时间差={timeDiff:F2}秒 > 2.0秒)");
                                    }
                                }
                                else if (checkId != unit.InstanceId && ClientRecentPossessionEvents.TryGetValue(unit.InstanceId, out float possessionTime2))
                                {
                                    float timeDiff = UnityEngine.Time.time - possessionTime2;
                                    if (timeDiff < 2.0f)
                                    {
                                        isSelfPossessed = true;
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ ClientRecentPossessionEvents显示这是自己刚刚附身的单位 (通过InstanceId检查，时间差={timeDiff:F2}秒)");
                                        ClientRecentPossessionEvents.Remove(unit.InstanceId);
                                    }
                                    else
                                    {
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ ClientRecentPossessionEvents中找到记录但时间差过大 (unit.InstanceId={unit.InstanceId}, 时间差={timeDiff:F2}秒 > 2.0秒)");
                                    }
                                }
                                else
                                {
                                    // No record under either id; the keys are logged only for
                                    // diagnosis, and isSelfPossessed stays false.
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ ClientRecentPossessionEvents中未找到记录 (checkId={checkId}, unit.InstanceId={unit.InstanceId})");
                                    // 打印所有记录的键用于调试
                                    if (ClientRecentPossessionEvents.Count > 0)
                                    {
                                        var allKeys = string.Join(", ", ClientRecentPossessionEvents.Select(kv => $"{kv.Key}").Take(10));
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ClientRecentPossessionEvents当前内容（前10个键）: {allKeys}");
                                    }
                                    else
                                    {
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ClientRecentPossessionEvents为空");
                                    }
                                }
                            }
                        }
                        
                        // 最终判断：只有当明确是自己附身的才使用自己的cid
                        if (isSelfPossessed)
                        {
                            // selfRaisedBy is the server connection, so the overhead name and
                            // receivers are tied to the link this client actually has.
                            cid = selfCid;
                            raisedBy = selfRaisedBy;
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ========== 最终判断：这是自己附身的单位 ==========");
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: 使用自己的cid={cid} unit={unit.InstanceId}");
                            UnityEngine.Debug.Log($"[Caldalin] =========================================================");
                        }
                        else if (originalPossessorCid > 0 && originalPossessorCid != selfCid)
                        {
                            // ⚠️ 这是其他客户端附身的，绝对不要误判为自己的附身！
                            cid = originalPossessorCid;
                            // 尝试找到对应的连接
                            foreach (var conn in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                            {
                                if (conn != null && conn.ConnectionId == originalPossessorCid)
                                {
                                    raisedBy = conn;
                                    break;
                                }
                            }
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ========== 最终判断：这是其他客户端附身的单位 ==========");
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: 通过UnitPossessor找到其他客户端附身者，使用cid={cid} unit={unit.InstanceId}");
                            UnityEngine.Debug.Log($"[Caldalin] =========================================================");
                        }
                        else
                        {
                            // ⚠️ 附身关系不确定，尝试通过PNU Transform匹配查找
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: 继续查找附身者（通过PNU Transform匹配）...");
                            uint foundPossessorCid = 0;
                            BoltConnection foundPossessorConn = null;
                            
                            // 先获取所有玩家连接ID（用于过滤）
                            IEnumerable<BoltConnection> allPlayerConns = GetAllPlayerConnections();
                            // Built once so each PNU candidate below can be filtered by a simple
                            // Contains check.
                            List<uint> playerConnIds = allPlayerConns.Select(c => c.ConnectionId).ToList();
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: 通过Photon房间信息获取到 {playerConnIds.Count} 个玩家连接ID: {string.Join(", ", playerConnIds)}");
                            
                            // 遍历所有PNU实体，查找匹配当前单位的PNU
                            int checkedPnuCount = 0;
                            int otherClientPnuCount = 0;
                            // Each entity's PNU and its BoltEntity are looked up again, and any
                            // entity missing a piece is skipped without being counted as a
                            // candidate.
                            foreach (BoltEntity entity in BoltNetwork.Entities ?? Enumerable.Empty<BoltEntity>())
                            {
                                if (entity == null) continue;
                                if (!entity.StateIs<IPossessedUnitState>()) continue;
                                
                                checkedPnuCount++;
                                PossessedNetworkUnit pnu = entity.GetComponent<PossessedNetworkUnit>();
                                if (pnu == null) continue;
                                
                                BoltEntity pnuEntity = pnu.GetComponent<BoltEntity>();
                                if (pnuEntity == null) continue;
                                
                                // Controller is preferred because it names the player steering the
                                // PNU. Source is used for entities that have no controller.
                                BoltConnection conn = pnuEntity.Controller ?? pnuEntity.Source;
                                if (conn == null) continue;
                                
                                // The cid of whichever connection drives or sent this entity is
                                // what gets compared against selfCid and the player list.
                                uint connCid = conn.ConnectionId;
                                
                                // ⚠️ 排除自己的PNU
                                if (connCid == selfCid)
                                {
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: 跳过自己的PNU cid={connCid}");
                                    continue;
                                }
                                
                                // ⚠️ 只匹配玩家连接ID
                                if (!playerConnIds.Contains(connCid))
                                {
                                    // 这不是玩家连接，跳过
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: 跳过非玩家PNU cid={connCid} (不在玩家连接列表中)");
                                    continue;
                                }
                                
                                otherClientPnuCount++;
                                
                                // 只处理其他客户端的PNU（已经通过playerConnIds过滤）
                                IPossessedUnitState pnuState = pnuEntity.GetState<IPossessedUnitState>();
                                if (pnuState.MainTransform != null && pnuState.MainTransform.Transform != null)
                                {
                                    // 通过Transform匹配
                                    var mainRig = unit?.data?.mainRig;
                                    // Matching the PNU's synced MainTransform to the unit's
                                    // mainRig is what links the PNU to this specific unit. A PNU
                                    // that has no transform yet is passed over.
                                    if (mainRig != null && pnuState.MainTransform.Transform == mainRig.transform)
                                    {
                                        foundPossessorCid = connCid;
                                        // 通过connCid找到对应的connection
                                        foreach (var testConn in allPlayerConns)
                                        {
                                            if (testConn != null && testConn.ConnectionId == foundPossessorCid)
                                            {
                                                foundPossessorConn = testConn;
                                                break;
                                            }
                                        }
                                        // When the cid is not among the player connections, the
                                        // entity's own connection is used so raisedBy is never
                                        // null on a match.
                                        if (foundPossessorConn == null)
                                        {
                                            foundPossessorConn = conn; // 如果没找到，使用Entity的Connection
                                        }
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ 通过PNU Transform匹配找到附身者 cid={foundPossessorCid} unit={unit.InstanceId} (检查了{checkedPnuCount}个实体，{otherClientPnuCount}个其他客户端的PNU)");
                                        // The first matching PNU ends the scan, so only one
                                        // possessor is ever taken.
                                        break;
                                    }
                                }
                            }
                            
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: 检查了 {checkedPnuCount} 个Bolt实体，{otherClientPnuCount} 个其他客户端的PNU，找到附身者cid={foundPossessorCid}");
                            
                            // ⚠️ 最后尝试：再次检查UnitPossessor
                            if (foundPossessorCid == 0)
                            {
                                lock (UnitPossessor)
                                {
                                    // 优先尝试使用enterEvent.UnitInstanceId查找
                                    if (UnitPossessor.TryGetValue(enterEvent.UnitInstanceId, out uint possessorCidByEventId))
                                    {
                                        if (possessorCidByEventId != 0 && possessorCidByEventId != selfCid)
                                        {
                                            foreach (var testConn in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                                            {
                                                if (testConn != null && testConn.ConnectionId == possessorCidByEventId)
                                                {
                                                    foundPossessorCid = possessorCidByEventId;
                                                    foundPossessorConn = testConn;
                                                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件，通过UnitPossessor（使用enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}）获取到cid={foundPossessorCid} unit={unit.InstanceId}");
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    // 其次尝试使用unit.InstanceId查找
                                    if (foundPossessorCid == 0 && UnitPossessor.TryGetValue((int)unit.InstanceId, out uint possessorCidByUnitId))
                                    {
                                        if (possessorCidByUnitId != 0 && possessorCidByUnitId != selfCid)
                                        {
                                            foreach (var testConn in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                                            {
                                                if (testConn != null && testConn.ConnectionId == possessorCidByUnitId)
                                                {
                                                    foundPossessorCid = possessorCidByUnitId;
                                                    foundPossessorConn = testConn;
                                                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件，通过UnitPossessor（使用unit.InstanceId={unit.InstanceId}）获取到cid={foundPossessorCid}");
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            
                            // A PNU or map match replaces both cid and raisedBy, so the overhead
                            // name and the transform receiver follow the found connection.
                            if (foundPossessorCid != 0)
                            {
                                // 找到了附身者，使用找到的cid
                                cid = foundPossessorCid;
                                raisedBy = foundPossessorConn;
                                UnityEngine.Debug.Log($"[Caldalin] DEBUG: ========== 最终判断：这是其他客户端附身的单位 ==========");
                                UnityEngine.Debug.Log($"[Caldalin] DEBUG: 通过PNU Transform匹配找到其他客户端附身者，使用cid={cid} unit={unit.InstanceId}");
                                UnityEngine.Debug.Log($"[Caldalin] =========================================================");
                            }
                            else
                            {
                                // ⚠️ 没找到附身者，但也不可以直接使用selfCid（因为无法确定是否是自己附身的）
                                // 再次检查UnitPossessor，仍找不到则延迟处理，等待主机设置好映射后再处理
                                lock (UnitPossessor)
                                {
                                    // 优先尝试使用enterEvent.UnitInstanceId查找
                                    if (UnitPossessor.TryGetValue(enterEvent.UnitInstanceId, out uint possessorCidByEventId))
                                    {
                                        if (possessorCidByEventId != 0 && possessorCidByEventId != selfCid)
                                        {
                                            foreach (var testConn in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                                            {
                                                if (testConn != null && testConn.ConnectionId == possessorCidByEventId)
                                                {
                                                    cid = possessorCidByEventId;
                                                    raisedBy = testConn;
                                                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件，通过UnitPossessor（二次检查，使用enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}）获取到cid={cid} unit={unit.InstanceId}");
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                    // 其次尝试使用unit.InstanceId查找
                                    if (cid == 0 && UnitPossessor.TryGetValue((int)unit.InstanceId, out uint possessorCidByUnitId))
                                    {
                                        if (possessorCidByUnitId != 0 && possessorCidByUnitId != selfCid)
                                        {
                                            foreach (var testConn in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                                            {
                                                if (testConn != null && testConn.ConnectionId == possessorCidByUnitId)
                                                {
                                                    cid = possessorCidByUnitId;
                                                    raisedBy = testConn;
                                                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件，通过UnitPossessor（二次检查，使用unit.InstanceId={unit.InstanceId}）获取到cid={cid}");
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                
                                // 如果还是找不到，延迟处理（等待主机设置映射）
                                if (cid == 0)
                                {
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ 无法找到附身者，延迟处理以等待主机设置映射");
                                    PossessionOverheadRunner runner = PossessionSync.RunnerHolder.Ensure();
                                    if (runner != null)
                                    {
                                        runner.StartCoroutine(DelayedProcessClientPossessionEvent(unit.InstanceId, enterEvent.UnitInstanceId));
                                        UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件但无法找到附身者，延迟处理 unit={unit.InstanceId} enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}");
                                    }
                                    return false; // 暂时不处理，等待主机设置映射后再处理
                                }
                            }
                        }
                    }
                    else if (BoltNetwork.IsClient && !BoltNetwork.IsServer && enterEvent.FromSelf)
                    {
                        // 客户端发起的附身事件，可以直接使用自己的cid
                        if (cid == 0 && selfRaisedBy != null)
                        {
                            cid = selfRaisedBy.ConnectionId;
                            raisedBy = selfRaisedBy;
                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到自己的附身事件，使用自己的cid={cid} unit={unit.InstanceId}");
                        }
                    }
                    // 如果仍没获取到cid且BinaryData中没有附身者cid，延迟处理
                    if (BoltNetwork.IsClient && !BoltNetwork.IsServer && cid == 0 && !hasOriginalPossessorCidInBinary)
                    {
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ cid仍为0，延迟处理以等待主机设置映射");
                        PossessionOverheadRunner runner = PossessionSync.RunnerHolder.Ensure();
                        if (runner != null)
                        {
                            runner.StartCoroutine(DelayedProcessClientPossessionEvent(unit.InstanceId, enterEvent.UnitInstanceId));
                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件但cid仍为0，延迟处理 unit={unit.InstanceId} enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}");
                        }
                        return false; // 暂时不处理，等待主机设置映射后再处理
                    }
                    // Set only when this cid's previous unit is really a different unit, and then
                    // used to tear down that unit's sync.
                    int previousPossessedUnitId = 0;
                    lock (UnitPossessor)
                    {
                        // The two maps are kept as inverses. UnitPossessor maps a unit to a cid,
                        // and ConnectionPossessedUnit maps a cid to its one current unit.
                        UnitPossessor[(int)unit.InstanceId] = cid;
                    }
                    // A connection holds one unit at a time. For example, if cid 4 held unit 12
                    // and now enters 30, UnitPossessor loses 12, ConnectionPossessedUnit[4]
                    // becomes 30, and unit 12's observers, receiver and name are cleared. When 12
                    // is the new unit's RemoteInstanceId, it is the same unit, and nothing is
                    // removed.
                    lock (ConnectionPossessedUnit)
                    {
                        if (ConnectionPossessedUnit.TryGetValue(cid, out int prevUnitId))
                        {
                            if (prevUnitId != 0 && prevUnitId != unit.InstanceId)
                            {
                                // 之前的单位不是当前单位的RemoteInstanceId时才清理
                                if (unit.RemoteInstanceId == 0 || prevUnitId != unit.RemoteInstanceId)
                                {
                                    previousPossessedUnitId = prevUnitId;
                                    lock (UnitPossessor) { UnitPossessor.Remove(prevUnitId); }
                                }
                            }
                        }
                        ConnectionPossessedUnit[cid] = (int)unit.InstanceId;
                    }
                    // 清理之前单位的观察者，避免多余的同步信息/处理
                    if (previousPossessedUnitId != 0)
                    {
                        // Stops host observation, the transform receiver and the overhead name for
                        // the unit this connection left, so that unit is no longer synced as
                        // possessed.
                        PossessionSync.PossessedUnitTransformSync.RemoveHostPossessionObserver(previousPossessedUnitId);
                        PossessionSync.PossessedUnitTransformSync.RemoveReceiver(previousPossessedUnitId);
                        PossessionSync.PossessionNameOverhead.ClearByUnitInstanceId(previousPossessedUnitId);
                    }
                    // When selfCid is 0 and cid is 0, this is true, so a client with no connection
                    // treats host-possessed units as local.
                    bool isLocalPossessor = cid == selfCid;
                    // 附身者头顶名字
                    PossessionSync.PossessionNameOverhead.SetPossessor(unit, cid, raisedBy);
                    // The local possessor drives the unit itself. Adding a transform receiver for
                    // it would fight local input with network updates.
                    if (isLocalPossessor)
                        TryLocalEnterUnit(unit);
                    // 附身者是本地时跳过 transform 接收
                    if (!isLocalPossessor)
                    {
                        // 骑乘覆盖显示
                        if (CavalryPossessionPatches.IsMountedOverrideRider(unit))
                        {
                            CavalryPossessionPatches.PrepareClientObserver(unit);
                            PossessionSync.PossessedUnitTransformSync.AddClientPossessionMotionObserver(unit);
                        }
                        else if (cid == 0)
                        {
                            PossessionSync.PossessedUnitTransformSync.AddHostPossessionObserver(unit);
                            BoltConnection hostConn = BoltNetwork.IsClient ? BoltNetwork.Server : null;
                            AddPossessionTransformReceiver(unit, hostConn);
                        }
                        else
                            AddPossessionTransformReceiver(unit, raisedBy);
                    }
                    if (isSelf) UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机已处理自己的附身 unit={unit.InstanceId} cid={cid}");
                    // 服务器端：如果这是客户端附身事件，也需要调用OnEnterPossession处理
                    if (BoltNetwork.IsServer && !isLocalPossessor)
                    {
                        try
                        {
                            um.OnEnterPossession(unit);
                            BindRemotePossessorPnu(FindPossessedNetworkUnitByConnection(raisedBy), unit);
                            LinkedPossessionSync.BeginHost(unit);
                        }
                        catch (System.Exception ex)
                        {
                            UnityEngine.Debug.LogWarning($"[Caldalin] PossessionSync: 服务端 OnEnterPossession 失败 {ex.Message}");
                        }
                    }
                    // Every path through the client block ends here, so the host-only steps below
                    // are never run by a client.
                    return false;
                }
                // Example: if unit 50 is mapped to cid 3, a request from cid 7 is refused, a
                // request from cid 3 passes unchanged, and a cid-0 request passes and maps unit 50
                // to 0.
                lock (UnitPossessor)
                {
                    // The first possessor keeps the unit. A different non-zero cid is refused
                    // before any map changes. A cid-0 request passes and overwrites the mapping.
                    if (UnitPossessor.TryGetValue((int)unit.InstanceId, out uint existingCid))
                    {
                        if (existingCid != cid && cid != 0)
                        {
                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 拒绝附身 unit={unit.InstanceId}，已被 cid={existingCid} 附身，请求者 cid={cid}");
                            return false;
                        }
                    }
                }
                lock (UnitPossessor)
                {
                    UnitPossessor[(int)unit.InstanceId] = cid;
                }
                // The connection now points at this unit. Its earlier unit, if any, keeps its own
                // UnitPossessor entry on this path.
                lock (ConnectionPossessedUnit)
                {
                    ConnectionPossessedUnit[cid] = (int)unit.InstanceId;
                }
                // 服务端：查找附身者的 PNU
                PossessedNetworkUnit matchedPnu = FindPossessedNetworkUnitByConnection(raisedBy);
                if (matchedPnu != null)
                {
                    BoltEntity matchedEntity = matchedPnu.GetComponent<BoltEntity>();
                    if (matchedEntity != null)
                    {
                        bool isOwner = matchedEntity.IsOwner;
                    }
                }
                // Runs after both maps are set, so hooks triggered by entering possession already
                // see the possessor.
                um.OnEnterPossession(unit);
                // A receiver is added either way; the extra step when a PNU was found is binding
                // that PNU to the unit.
                if (matchedPnu != null)
                {
                    BindRemotePossessorPnu(matchedPnu, unit);
                    AddPossessionTransformReceiver(unit, raisedBy);
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 找到附身者 PNU，已启用 TransformSync 额外同步 unit={unit.InstanceId} cid={cid}");
                }
                else
                {
                    AddPossessionTransformReceiver(unit, raisedBy);
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 未找到附身者 PNU，已启用 TransformSync 兜底 unit={unit.InstanceId} cid={cid}");
                }
                if (raisedBy != null) UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机已处理客户端附身 unit={unit.InstanceId} cid={cid}");
                // Host-side linked sync starts only for a remote possessor. cid 0 here means the
                // host itself.
                if (BoltNetwork.IsServer && cid != 0)
                {
                    LinkedPossessionSync.BeginHost(unit);
                }
                // 主机端：更新附身者头顶名字
                PossessionSync.PossessionNameOverhead.SetPossessor(unit, cid, raisedBy);
                // 转发给客户端，让它们可以同步附身状态
                if (BoltNetwork.Connections != null && raisedBy != null)
                {
                    // 遍历所有连接，转发给客户端
                    foreach (var conn in BoltNetwork.Connections)
                    {
                        if (conn != null)
                        {
                            try
                            {
                                var possessionEvent = UnitEnterPossessionEvent.Create(conn, PossessionReliability);
                                if (possessionEvent != null)
                                {
                                    possessionEvent.UnitInstanceId = (int)unit.InstanceId;
                                    // 在BinaryData中存储真正的附身者cid（4字节，uint）
                                    possessionEvent.BinaryData = System.BitConverter.GetBytes(cid);
                                    possessionEvent.Send();
                                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机已转发附身事件给客户端 connectionId={conn.ConnectionId} unit={unit.InstanceId} 真正的附身者cid={cid} (已编码到BinaryData)");
                                }
                                else
                                {
                                    // 如果Create返回null，使用Post作为备用
                                    UnitEnterPossessionEvent.Post(conn, PossessionReliability, (int)unit.InstanceId);
                                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机使用Post方法转发附身事件给客户端 connectionId={conn.ConnectionId} unit={unit.InstanceId} 真正的附身者cid={cid}");
                                }
                            }
                            catch (Exception ex)
                            {
                                UnityEngine.Debug.LogWarning($"[Caldalin] PossessionSync: 转发附身事件给客户端失败 connectionId={conn.ConnectionId} 异常: {ex.Message}");
                                // 发送失败时使用Post作为备用
                                try
                                {
                                    // If sending fails, one more attempt is made without a
                                    // payload. A second failure is ignored so the remaining
                                    // connections still receive the event.
                                    UnitEnterPossessionEvent.Post(conn, PossessionReliability, (int)unit.InstanceId);
                                }
                                catch { }
                            }
                        }
                    }
                }
                else
                {
                    // 如果无法确定发送者，回退到AllClients
                    UnitEnterPossessionEvent.Post(GlobalTargets.AllClients, PossessionReliability, (int)unit.InstanceId);
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机使用AllClients转发附身事件 unit={unit.InstanceId} cid={cid}");
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] PossessionSync OnEnter 异常: {e.Message}");
            }
            // Also the result after a caught exception, so the game's own handler is never relied
            // on for this event.
            return false;
        }
    }
}
