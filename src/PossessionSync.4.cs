/*
 * Replaces the game's handling of a networked possession event, both on the host and on clients.
 * It decodes an optional possessor connection id from the first four bytes of the event, finds the
 * local unit from the event's id, and works out which connection possessed it. A client then
 * decides whether the possessor is itself, another client or the host. It records the
 * unit-to-connection and connection-to-unit maps, clears any stale entry, and attaches a name
 * label, local control, or transform observers and receivers; cases it cannot resolve are handed
 * to a delayed coroutine. The host instead refuses takeovers of units held by another connection,
 * records both maps, starts possession and transform sync, and rebroadcasts the event with the
 * possessor id written into the payload that clients decode at the start. The shared dictionaries
 * are each locked on themselves while read or written.
 */
using System;
using System.Linq;

namespace Caldalin
{
    internal static partial class PossessionSync
    {
        /// <summary>
        /// The __instance and __runOriginal parameters follow the Harmony prefix convention.
        /// __runOriginal is cleared and every path returns false, so the game's own handler never
        /// runs and this method fully replaces it.
        /// </summary>
        private static bool OnUnitEnterPossessionPrefix(TFBGames.PossessedNetworkUnitController __instance, Photon.Bolt.UnitEnterPossessionEvent enterEvent, ref bool __runOriginal)
        {
            // This is cleared before any work, so the original stays skipped even when an early
            // return or a caught exception ends the method.
            __runOriginal = false;
            try
            {
                // Only the first four bytes are read. A null or shorter payload means no possessor
                // id was attached, as with events sent through Post, and later steps fall back to
                // connection and map lookups.
                bool hasPossessorInfo = enterEvent.BinaryData != null && enterEvent.BinaryData.Length >= 4;
                uint possessorCidFromBinary = 0;
                if (hasPossessorInfo)
                {
                    // This is decoded in machine byte order, matching BitConverter.GetBytes(cid)
                    // where the host forwards the event, so both ends share one layout. A decoded
                    // 0 still counts: a client reads it as the host being the possessor.
                    possessorCidFromBinary = BitConverter.ToUInt32(enterEvent.BinaryData, 0);
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 从BinaryData提取到附身者cid={possessorCidFromBinary}");
                }
                if (Photon.Bolt.BoltNetwork.IsClient && !Photon.Bolt.BoltNetwork.IsServer)
                {
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到附身事件 UnitInstanceId={enterEvent.UnitInstanceId} RaisedBy={enterEvent.RaisedBy?.ConnectionId} FromSelf={enterEvent.FromSelf} PossessorCidFromBinary={possessorCidFromBinary} IsServer={Photon.Bolt.BoltNetwork.IsServer} IsClient={Photon.Bolt.BoltNetwork.IsClient}");
                }
                // F_UnitsManager is a reflected field read off the controller. Without a
                // controller or a manager nothing can be resolved, and the event is dropped.
                var manager = __instance != null && F_UnitsManager != null ? F_UnitsManager.GetValue(__instance) as TFBGames.INetworkUnitsManager : null;
                if (manager == null) return false;
                // The event id may be this peer's own id for the unit or the remote id of a unit
                // spawned elsewhere, so both lookups are tried, local first.
                var unit = manager.GetUnitByInstanceId((int)enterEvent.UnitInstanceId) ?? manager.GetUnitByRemoteInstanceId((int)enterEvent.UnitInstanceId);
                // Only the host searches further. A client-side id recorded in
                // ClientIdToHostUnitId maps to the host's id. Only when no such key exists does
                // the host scan the private m_units list. A key that maps to a missing unit does
                // not fall through to the scan.
                if (unit == null && Photon.Bolt.BoltNetwork.IsServer)
                {
                    // 客户端新建的 unit InstanceId 大于主机，需通过映射解析：UnitInstanceId 在客户端事件中为 clientId
                    lock (ClientIdToHostUnitId)
                    {
                        if (ClientIdToHostUnitId.TryGetValue((int)enterEvent.UnitInstanceId, out int hostId))
                        {
                            unit = manager.GetUnitByInstanceId(hostId);
                            if (unit != null)
                            {
                                UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 用 ClientIdToHostUnitId 解析 clientId={enterEvent.UnitInstanceId} -> hostId={hostId}");
                            }
                        }
                        else
                        {
                            // The scan is linear, and the first unit whose RemoteInstanceId equals
                            // the event id wins.
                            var m_units = typeof(TFBGames.NetworkUnitsManager).GetField("m_units", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            if (m_units != null)
                            {
                                var units = m_units.GetValue(manager) as System.Collections.Generic.List<Landfall.TABS.Unit>;
                                if (units != null)
                                {
                                    foreach (var u in units)
                                    {
                                        if (u != null && u.RemoteInstanceId == (int)enterEvent.UnitInstanceId)
                                        {
                                            unit = u;
                                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 通过 RemoteInstanceId 反向查找找到 unit={unit.InstanceId}, RemoteInstanceId={unit.RemoteInstanceId}");
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // The mapping contents are logged only when there are 1 to 20 entries; with more,
                // only the count is written. The event is then dropped and not retried.
                if (unit == null)
                {
                    string keysStr = "";
                    int count;
                    lock (ClientIdToHostUnitId)
                    {
                        count = ClientIdToHostUnitId.Count;
                        if (count > 0 && count <= 20)
                            keysStr = string.Join(", ", ClientIdToHostUnitId.Select(kv => $"{kv.Key}->{kv.Value}"));
                    }
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: unit 未找到 UnitInstanceId={enterEvent.UnitInstanceId} RaisedBy={enterEvent.RaisedBy?.ConnectionId} IsServer={Photon.Bolt.BoltNetwork.IsServer} ClientIdToHostUnitId.Count={count} Keys=[{keysStr}]");
                    return false;
                }
                // When Bolt gives no sender, the connection is guessed according to this peer's
                // role. If every guess fails, processing continues with cid 0; a host that is not
                // also a client drops such an event further down.
                var connection = enterEvent.RaisedBy;
                // 如果 RaisedBy 为 null，尝试通过其他方式推断发送者
                if (connection == null && Photon.Bolt.BoltNetwork.IsRunning)
                {
                    // 如果 FromSelf 为 true，说明是自己发送的事件，使用自己的连接
                    if (Photon.Bolt.BoltNetwork.IsClient && enterEvent.FromSelf)
                    {
                        // 客户端：使用自己发送事件的连接（服务器连接）
                        connection = Photon.Bolt.BoltNetwork.Connections?.FirstOrDefault() ?? Photon.Bolt.BoltNetwork.Server;
                        if (connection != null)
                        {
                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: RaisedBy 为 null，FromSelf=true，使用客户端自己的连接 ConnectionId={connection.ConnectionId}");
                        }
                    }
                    else if (Photon.Bolt.BoltNetwork.IsServer)
                    {
                        // 主机：遍历所有连接，找到拥有该单位 PNU 实体的连接
                        foreach (var conn in Photon.Bolt.BoltNetwork.Connections)
                        {
                            if (conn == null) continue;
                            // On the host, the first connection whose possessed-network-unit
                            // entity is owned by this peer is taken. This unit itself is not
                            // compared in this branch.
                            var pnu = FindPossessedNetworkUnitByConnection(conn);
                            if (pnu != null)
                            {
                                var pnuEntity = pnu.GetComponent<Photon.Bolt.BoltEntity>();
                                if (pnuEntity != null && pnuEntity.IsOwner)
                                {
                                    connection = conn;
                                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: RaisedBy 为 null，通过 PNU 推断发送者为 ConnectionId={conn.ConnectionId}");
                                    break;
                                }
                            }
                        }
                    }
                    else if (Photon.Bolt.BoltNetwork.IsClient && !enterEvent.FromSelf)
                    {
                        // 客户端收到其他客户端的事件：通过 PNU Transform 匹配找到附身者
                        // 遍历所有连接，找到拥有该单位 PNU 实体且 Transform 匹配的连接
                        foreach (var conn in Photon.Bolt.BoltNetwork.Connections ?? Enumerable.Empty<Photon.Bolt.BoltConnection>())
                        {
                            if (conn == null) continue;
                            var pnu = FindPossessedNetworkUnitByConnection(conn);
                            if (pnu != null)
                            {
                                var pnuEntity = pnu.GetComponent<Photon.Bolt.BoltEntity>();
                                if (pnuEntity != null && pnuEntity.StateIs<Photon.Bolt.IPossessedUnitState>())
                                {
                                    var pnuState = pnuEntity.GetState<Photon.Bolt.IPossessedUnitState>();
                                    if (pnuState.MainTransform != null && pnuState.MainTransform.Transform != null)
                                    {
                                        // A connection matches when its PNU state's main transform
                                        // is this unit's main rig transform, meaning that PNU
                                        // drives this very unit.
                                        if (unit?.data?.mainRig != null && pnuState.MainTransform.Transform == unit.data.mainRig.transform)
                                        {
                                            connection = conn;
                                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: RaisedBy 为 null，通过PNU Transform匹配找到附身者 ConnectionId={conn.ConnectionId} unit={unit.InstanceId}");
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // 如果还是没找到，尝试通过 UnitPossessor 反向查找
                        if (connection == null)
                        {
                            // This is the last resort on the client: an earlier recorded possessor
                            // for the unit's local id. It is accepted only if a live connection
                            // carries that id.
                            lock (UnitPossessor)
                            {
                                if (UnitPossessor.TryGetValue((int)unit.InstanceId, out uint queryPossessorCid) && queryPossessorCid != 0)
                                {
                                    // 找到对应的连接
                                    foreach (var conn in Photon.Bolt.BoltNetwork.Connections ?? Enumerable.Empty<Photon.Bolt.BoltConnection>())
                                    {
                                        if (conn != null && conn.ConnectionId == queryPossessorCid)
                                        {
                                            connection = conn;
                                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: RaisedBy 为 null，通过UnitPossessor反向查找找到 ConnectionId={queryPossessorCid} unit={unit.InstanceId}");
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (connection == null)
                    {
                        UnityEngine.Debug.LogWarning($"[Caldalin] PossessionSync OnEnter: RaisedBy 为 null，无法推断发送者，unit={unit.InstanceId}，FromSelf={enterEvent.FromSelf}，将使用 cid=0 继续处理");
                    }
                }
                // Worked cases for the chosen id. On a client with payload 5, cid becomes 5
                // whatever the sender. On the host with a sender of id 3 and payload 5, the
                // connection wins and cid is 3. With no payload, cid is the sender's id, or 0 if
                // there is none.
                uint cid = connection?.ConnectionId ?? 0;
                if (hasPossessorInfo)
                    cid = (!Photon.Bolt.BoltNetwork.IsServer || connection == null) ? possessorCidFromBinary : connection.ConnectionId;
                // A peer that is the host and not also a client has no way to attribute an
                // unattributed event. It drops the event rather than recording it as the host's
                // own with cid 0.
                if (Photon.Bolt.BoltNetwork.IsServer && !Photon.Bolt.BoltNetwork.IsClient && connection == null && cid == 0)
                    return false;
                // 客户端：如果转发事件 RaisedBy=0 会拿不到附身者 cid，需用 UnitPossessor 补全，否则别人看不到本机附身
                if (Photon.Bolt.BoltNetwork.IsClient && !Photon.Bolt.BoltNetwork.IsServer && cid == 0 && unit != null && !hasPossessorInfo)
                {
                    lock (UnitPossessor)
                    {
                        if (UnitPossessor.TryGetValue((int)unit.InstanceId, out uint queryPossessorCid) && queryPossessorCid != 0)
                        {
                            cid = queryPossessorCid;
                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件，通过UnitPossessor获取到正确的cid={cid} unit={unit.InstanceId}");
                        }
                    }
                }
                bool isHostOwnEvent = false;
                // A client seeing a payload of exactly 0 treats the event as the host's own
                // possession. cid stays 0, and the possessor search below is skipped for it.
                bool isClientReceivingHostEvent = Photon.Bolt.BoltNetwork.IsClient && !Photon.Bolt.BoltNetwork.IsServer && hasPossessorInfo && possessorCidFromBinary == 0;
                if (isClientReceivingHostEvent)
                    cid = 0;

                // This is client-side handling. isHostOwnEvent is false as set above, so entry
                // depends on Bolt reporting a client, and every path inside ends in a return.
                if (Photon.Bolt.BoltNetwork.IsClient || isHostOwnEvent)
                {
                    // selfCid is this client's id as the host knows it; if the helper yields 0,
                    // the server connection's id is used instead. Every possessor id below is
                    // compared with it, so a wrong selfCid makes the client misjudge which units
                    // it possesses itself.
                    uint selfCid = GetMyServerConnectionId();
                    var serverConn = Photon.Bolt.BoltNetwork.Server ?? Photon.Bolt.BoltNetwork.Connections?.FirstOrDefault();
                    if (selfCid == 0 && serverConn != null)
                        selfCid = serverConn.ConnectionId;

                    // This handles events forwarded by the host about a possession the host did
                    // not make. The possessor is sought in order: the payload, UnitPossessor,
                    // ConnectionPossessedUnit, the recent-request timestamps, then a scan of PNU
                    // transforms.
                    if (Photon.Bolt.BoltNetwork.IsClient && !Photon.Bolt.BoltNetwork.IsServer && !enterEvent.FromSelf && !isClientReceivingHostEvent)
                    {
                        UnityEngine.Debug.Log($"[Caldalin] ========== DEBUG: 客户端收到主机转发的事件 ==========");
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: unit.InstanceId={unit.InstanceId}, unit.RemoteInstanceId={unit.RemoteInstanceId}");
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}");
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: 当前RaisedBy={connection?.ConnectionId}, selfCid={selfCid}");
                        
                        // 首先尝试从BinaryData获取附身者ID（主机会在转发事件时编码）
                        uint foundPossessorCid = 0;
                        if (enterEvent.BinaryData != null && enterEvent.BinaryData.Length >= 4)
                        {
                            foundPossessorCid = BitConverter.ToUInt32(enterEvent.BinaryData, 0);
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ 从BinaryData获取到附身者cid={foundPossessorCid}");
                        }
                        if (foundPossessorCid == 0)
                        {
                            // 尝试通过UnitPossessor查找
                            lock (UnitPossessor)
                            {
                                // UnitPossessor is tried first with the id carried in the event
                                // and then with this peer's InstanceId. The two differ when the
                                // unit was created on another peer.
                                if (UnitPossessor.TryGetValue(enterEvent.UnitInstanceId, out uint queryPossessorCid) && queryPossessorCid != 0)
                                {
                                    foundPossessorCid = queryPossessorCid;
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ 通过UnitPossessor（使用enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}）找到附身者cid={foundPossessorCid}");
                                }
                                else if (UnitPossessor.TryGetValue((int)unit.InstanceId, out uint queryPossessorCid2) && queryPossessorCid2 != 0)
                                {
                                    foundPossessorCid = queryPossessorCid2;
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ 通过UnitPossessor（使用unit.InstanceId={unit.InstanceId}）找到附身者cid={foundPossessorCid}");
                                }
                                else
                                {
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ UnitPossessor中未找到映射 (enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}, unit.InstanceId={unit.InstanceId})");
                                    if (UnitPossessor.Count > 0)
                                    {
                                        string possessorKeys = string.Join(", ", UnitPossessor.Select(kv => $"{kv.Key}->{kv.Value}").Take(10));
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: UnitPossessor当前内容（前10个）: {possessorKeys}");
                                    }
                                    else
                                    {
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: UnitPossessor为空");
                                    }
                                }
                            }
                        }
                        
                        // 判断是否是自己附身的单位
                        bool isInitiatedByMe = false;
                        // Equal ids mean this client is the possessor. When no possessor id was
                        // found (0) and selfCid is also 0, this test already succeeds.
                        if (foundPossessorCid == selfCid)
                        {
                            isInitiatedByMe = true;
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ UnitPossessor显示这是自己附身的单位 (foundPossessorCid={foundPossessorCid} == selfCid={selfCid})");
                        }
                        else if (foundPossessorCid != 0)
                        {
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ UnitPossessor显示这是其他客户端附身的单位 (foundPossessorCid={foundPossessorCid} != selfCid={selfCid})");
                        }
                        else
                        {
                            // 检查 ConnectionPossessedUnit 中是否有 selfCid
                            lock (ConnectionPossessedUnit)
                            {
                                // With no possessor id at all, the client checks whether it has
                                // already recorded itself as possessing this exact unit.
                                if (ConnectionPossessedUnit.TryGetValue(selfCid, out int possessedUnitId) && possessedUnitId == unit.InstanceId)
                                {
                                    isInitiatedByMe = true;
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ ConnectionPossessedUnit显示这是自己附身的单位 unit={unit.InstanceId} selfCid={selfCid}");
                                }
                                else
                                {
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ ConnectionPossessedUnit中未找到自己附身的单位 (selfCid={selfCid}, unit.InstanceId={unit.InstanceId})");
                                }
                            }
                        }
                        
                        // 检查ClientRecentPossessionEvents
                        if (!isInitiatedByMe)
                        {
                            lock (ClientRecentPossessionEvents)
                            {
                                // The remote id is checked first when the unit has one, then the
                                // local id. Example: with RemoteInstanceId 57 and InstanceId 12,
                                // key 57 is tried and, if absent, key 12.
                                int checkId = unit.RemoteInstanceId != 0 ? unit.RemoteInstanceId : unit.InstanceId;
                                UnityEngine.Debug.Log($"[Caldalin] DEBUG: 检查ClientRecentPossessionEvents (checkId={checkId}, unit.RemoteInstanceId={unit.RemoteInstanceId}, unit.InstanceId={unit.InstanceId})");
                                if (ClientRecentPossessionEvents.TryGetValue(checkId, out float time))
                                {
                                    float timeDiff = UnityEngine.Time.time - time;
                                    // A timestamp counts only within 2 seconds of Time.time.
                                    // Recorded at 10.0 and seen at 11.5 gives 1.5, so the
                                    // possession is this client's; seen at 12.5 gives 2.5, so it
                                    // is not. A matching entry is removed so that a later event
                                    // for the same unit is not attributed to this client again.
                                    if (timeDiff < 2.0f)
                                    {
                                        isInitiatedByMe = true;
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ ClientRecentPossessionEvents显示这是自己刚刚附身的单位 (checkId={checkId}, 时间差={timeDiff:F2}秒)");
                                        ClientRecentPossessionEvents.Remove(checkId);
                                    }
                                    else
                                    {
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ ClientRecentPossessionEvents中找到记录但时间差过大 (checkId={checkId}, 时间差={timeDiff:F2}秒 > 2.0秒)");
                                    }
                                }
                                else if (checkId != unit.InstanceId && ClientRecentPossessionEvents.TryGetValue(unit.InstanceId, out float time2))
                                {
                                    float timeDiff = UnityEngine.Time.time - time2;
                                    if (timeDiff < 2.0f)
                                    {
                                        isInitiatedByMe = true;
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
                                    UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ ClientRecentPossessionEvents中未找到记录 (checkId={checkId}, unit.InstanceId={unit.InstanceId})");
                                    if (ClientRecentPossessionEvents.Count > 0)
                                    {
                                        string recentKeys = string.Join(", ", ClientRecentPossessionEvents.Select(kv => $"{kv.Key}").Take(10));
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ClientRecentPossessionEvents当前内容（前10个键）: {recentKeys}");
                                    }
                                    else
                                    {
                                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ClientRecentPossessionEvents为空");
                                    }
                                }
                            }
                        }
                        
                        // 根据判断结果设置 cid
                        if (isInitiatedByMe)
                        {
                            // 使用自己的cid
                            cid = selfCid;
                            // A client's own possession is attributed through the server
                            // connection, the only link a client has to the host.
                            connection = serverConn;
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ========== 最终判断：这是自己附身的单位 ==========");
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: 使用自己的cid={cid} unit={unit.InstanceId}");
                            UnityEngine.Debug.Log($"[Caldalin] =========================================================");
                        }
                        else if (foundPossessorCid != 0 && foundPossessorCid != selfCid)
                        {
                            // UnitPossessor中明确显示是其他客户端
                            cid = foundPossessorCid;
                            // If no live connection carries that id, connection keeps its earlier
                            // value while cid changes.
                            foreach (var conn in Photon.Bolt.BoltNetwork.Connections ?? Enumerable.Empty<Photon.Bolt.BoltConnection>())
                            {
                                if (conn != null && conn.ConnectionId == foundPossessorCid)
                                {
                                    connection = conn;
                                    break;
                                }
                            }
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ========== 最终判断：这是其他客户端附身的单位 ==========");
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: 通过UnitPossessor找到其他客户端附身者，使用cid={cid} unit={unit.InstanceId}");
                            UnityEngine.Debug.Log($"[Caldalin] =========================================================");
                        }
                        else
                        {
                            // 继续尝试通过其他方式查找（PNU匹配等）
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: 继续查找附身者（通过PNU Transform匹配）...");
                        // This scans every Bolt entity with a possessed-unit state. The result
                        // stays 0 unless another player's PNU drives this unit's main rig.
                        uint foundPossessorCidFromPNU = 0;
                        Photon.Bolt.BoltConnection foundPossessorConnection = null;
                        
                        // 通过 Photon RoomProperties 获取所有玩家的 ConnectionId 列表
                        var allPlayerConnections = GetAllPlayerConnections();
                        var playerConnectionIds = allPlayerConnections.Select(c => c.ConnectionId).ToList();
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: 通过Photon房间信息获取到 {playerConnectionIds.Count} 个玩家连接ID: {string.Join(", ", playerConnectionIds)}");
                        
                        // 遍历所有 PNU，通过 Entity 的 Controller 来确定所有者
                        int totalPNUs = 0;
                        int otherPNUs = 0;
                        foreach (var entity in Photon.Bolt.BoltNetwork.Entities ?? Enumerable.Empty<Photon.Bolt.BoltEntity>())
                        {
                            if (entity == null || !entity.StateIs<Photon.Bolt.IPossessedUnitState>()) continue;
                            totalPNUs++;
                            var entityPnu = entity.GetComponent<TFBGames.PossessedNetworkUnit>();
                            if (entityPnu == null) continue;
                            // 通过 Entity 的 Controller 获取所有者的 ConnectionId
                            var conn = entity.Controller ?? entity.Source;
                            if (conn == null) continue;
                            uint entityCid = conn.ConnectionId;
                            
                            // 跳过自己的 PNU
                            if (entityCid == selfCid)
                            {
                                UnityEngine.Debug.Log($"[Caldalin] DEBUG: 跳过自己的PNU cid={entityCid}");
                                continue;
                            }
                            
                            // 验证这个ConnectionId是否在玩家列表中（支持动态玩家）
                            if (!playerConnectionIds.Contains(entityCid))
                            {
                                UnityEngine.Debug.Log($"[Caldalin] DEBUG: 跳过非玩家PNU cid={entityCid} (不在玩家连接列表中)");
                                continue;
                            }
                            
                            otherPNUs++;
                            // 检查这个PNU的实体状态
                            var state = entity.GetState<Photon.Bolt.IPossessedUnitState>();
                            if (state.MainTransform == null || state.MainTransform.Transform == null) continue;
                            if (unit?.data?.mainRig != null && state.MainTransform.Transform == unit.data.mainRig.transform)
                            {
                                foundPossessorCidFromPNU = entityCid;
                                
                                // 尝试从 Photon RoomProperties 获取对应的 BoltConnection
                                // 如果找不到，使用实体的 Controller 连接
                                foundPossessorConnection = allPlayerConnections.FirstOrDefault(c => c != null && c.ConnectionId == foundPossessorCidFromPNU);
                                if (foundPossessorConnection == null)
                                {
                                    foundPossessorConnection = conn; // 使用实体的 Controller 连接
                                }
                                
                                UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✓ 通过PNU Transform匹配找到附身者 cid={foundPossessorCidFromPNU} unit={unit.InstanceId} (检查了{totalPNUs}个实体，{otherPNUs}个其他客户端的PNU)");
                                break;
                            }
                        }
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: 检查了 {totalPNUs} 个Bolt实体，{otherPNUs} 个其他客户端的PNU，找到附身者cid={foundPossessorCidFromPNU}");
                        
                        // 如果PNU查找失败，再尝试UnitPossessor
                        if (foundPossessorCidFromPNU == 0)
                        {
                            lock (UnitPossessor)
                            {
                                // 使用 enterEvent.UnitInstanceId（客户端ID），而不是 unit.InstanceId（主机ID）
                                if (UnitPossessor.TryGetValue(enterEvent.UnitInstanceId, out uint queryPossessorCid) && queryPossessorCid != 0 && queryPossessorCid != selfCid)
                                {
                                    foreach (var conn in Photon.Bolt.BoltNetwork.Connections ?? Enumerable.Empty<Photon.Bolt.BoltConnection>())
                                    {
                                        if (conn != null && conn.ConnectionId == queryPossessorCid)
                                        {
                                            foundPossessorCidFromPNU = queryPossessorCid;
                                            foundPossessorConnection = conn;
                                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件，通过UnitPossessor（使用enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}）获取到cid={foundPossessorCidFromPNU} unit={unit.InstanceId}");
                                            break;
                                        }
                                    }
                                }
                                
                                // 如果还是没找到，尝试使用 unit.InstanceId
                                if (foundPossessorCidFromPNU == 0 && UnitPossessor.TryGetValue((int)unit.InstanceId, out uint queryPossessorCid2) && queryPossessorCid2 != 0 && queryPossessorCid2 != selfCid)
                                {
                                    foreach (var conn in Photon.Bolt.BoltNetwork.Connections ?? Enumerable.Empty<Photon.Bolt.BoltConnection>())
                                    {
                                        if (conn != null && conn.ConnectionId == queryPossessorCid2)
                                        {
                                            foundPossessorCidFromPNU = queryPossessorCid2;
                                            foundPossessorConnection = conn;
                                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件，通过UnitPossessor（使用unit.InstanceId={unit.InstanceId}）获取到cid={foundPossessorCidFromPNU}");
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        
                        // 如果通过PNU查找到了附身者，使用它
                        if (foundPossessorCidFromPNU != 0)
                        {
                            cid = foundPossessorCidFromPNU;
                            connection = foundPossessorConnection;
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: ========== 最终判断：这是其他客户端附身的单位 ==========");
                            UnityEngine.Debug.Log($"[Caldalin] DEBUG: 通过PNU Transform匹配找到其他客户端附身者，使用cid={cid} unit={unit.InstanceId}");
                            UnityEngine.Debug.Log($"[Caldalin] =========================================================");
                        }
                        else
                        {
                            // 客户端检查UnitPossessor
                            lock (UnitPossessor)
                            {
                                // This repeats the map lookup with the same keys and filters, but
                                // writes cid and connection directly. The local-id key is tried
                                // only while cid is still 0.
                                if (UnitPossessor.TryGetValue(enterEvent.UnitInstanceId, out uint queryPossessorCid) && queryPossessorCid != 0 && queryPossessorCid != selfCid)
                                {
                                    foreach (var conn in Photon.Bolt.BoltNetwork.Connections ?? Enumerable.Empty<Photon.Bolt.BoltConnection>())
                                    {
                                        if (conn != null && conn.ConnectionId == queryPossessorCid)
                                        {
                                            cid = queryPossessorCid;
                                            connection = conn;
                                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件，通过UnitPossessor（二次检查，使用enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}）获取到cid={cid} unit={unit.InstanceId}");
                                            break;
                                        }
                                    }
                                }
                                
                                if (cid == 0 && UnitPossessor.TryGetValue((int)unit.InstanceId, out uint queryPossessorCid2) && queryPossessorCid2 != 0 && queryPossessorCid2 != selfCid)
                                {
                                    foreach (var conn in Photon.Bolt.BoltNetwork.Connections ?? Enumerable.Empty<Photon.Bolt.BoltConnection>())
                                    {
                                        if (conn != null && conn.ConnectionId == queryPossessorCid2)
                                        {
                                            cid = queryPossessorCid2;
                                            connection = conn;
                                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件，通过UnitPossessor（二次检查，使用unit.InstanceId={unit.InstanceId}）获取到cid={cid}");
                                            break;
                                        }
                                    }
                                }
                            }
                            
                            // 如果还是没找到，延迟处理
                            if (cid == 0)
                            {
                                UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ 无法找到附身者，延迟处理以等待主机设置映射");
                                var runner = RunnerHolder.Ensure();
                                if (runner != null)
                                {
                                    runner.StartCoroutine(DelayedProcessClientPossessionEvent(unit.InstanceId, enterEvent.UnitInstanceId));
                                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件但无法找到附身者，延迟处理 unit={unit.InstanceId} enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}");
                                }
                                return false;
                            }
                        }
                        }
                    }
                    else if (Photon.Bolt.BoltNetwork.IsClient && !Photon.Bolt.BoltNetwork.IsServer && enterEvent.FromSelf)
                    {
                        // An event this client raised itself is attributed to the server
                        // connection when no id was found.
                        if (cid == 0 && serverConn != null)
                        {
                            cid = serverConn.ConnectionId;
                            connection = serverConn;
                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到自己的附身事件，使用自己的cid={cid} unit={unit.InstanceId}");
                        }
                    }

                    // 如果客户端收到转发事件但仍然无法找到附身者，延迟处理
                    if (Photon.Bolt.BoltNetwork.IsClient && !Photon.Bolt.BoltNetwork.IsServer && cid == 0 && !hasPossessorInfo)
                    {
                        UnityEngine.Debug.Log($"[Caldalin] DEBUG: ✗ cid仍为0，延迟处理以等待主机设置映射");
                        var runner = RunnerHolder.Ensure();
                        if (runner != null)
                        {
                            runner.StartCoroutine(DelayedProcessClientPossessionEvent(unit.InstanceId, enterEvent.UnitInstanceId));
                            UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 客户端收到转发事件但cid仍为0，延迟处理 unit={unit.InstanceId} enterEvent.UnitInstanceId={enterEvent.UnitInstanceId}");
                        }
                        return false;
                    }

                    int oldUnitIdForThisCid = 0;
                    lock (UnitPossessor)
                    {
                        // From here the possessor is settled. Both directions are written, unit to
                        // cid and cid to unit, so later lookups can go either way.
                        UnitPossessor[(int)unit.InstanceId] = cid;
                    }
                    lock (ConnectionPossessedUnit)
                    {
                        // 检查是否已经有其他单位与这个 cid 关联（可能是残留的映射）
                        if (ConnectionPossessedUnit.TryGetValue(cid, out int oldUnitId))
                        {
                            // 对于新计数API创建的单位，remoteInstanceId可能与内部unitId一致
                            // 如果oldUnitId等于当前的unit.RemoteInstanceId或unit.InstanceId，说明是重复附身同一个单位，不应该清理
                            // 只有当oldUnitId与当前单位都不匹配时，才说明是旧映射，需要清理
                            bool isOldMapping = oldUnitId != 0 && oldUnitId != unit.InstanceId;
                            // 额外检查：如果oldUnitId等于当前remoteInstanceId值，也不是旧映射（因为新计数API的remoteInstanceId可能与内部unitId一致）
                            if (isOldMapping && unit.RemoteInstanceId != 0 && oldUnitId == unit.RemoteInstanceId)
                            {
                                // 这是重复附身同一个单位，oldUnitId实际上就是当前的unit.InstanceId或remoteInstanceId
                                isOldMapping = false; // 不是真正的旧映射，是重复附身
                            }
                            
                            if (isOldMapping)
                            {
                                UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 发现旧映射，先清理 cid={cid} oldUnitId={oldUnitId} newUnitId={unit.InstanceId}");
                                oldUnitIdForThisCid = oldUnitId;
                                // 清理旧映射
                                lock (UnitPossessor)
                                {
                                    UnitPossessor.Remove(oldUnitId);
                                }
                            }
                        }
                        ConnectionPossessedUnit[cid] = (int)unit.InstanceId;
                    }
                    // The cleanup runs after the locks are released, using the old id captured
                    // inside them.
                    if (oldUnitIdForThisCid != 0)
                    {
                        // 清理旧Transform系统状态，避免计数漂移导致Observer不匹配/残影
                        PossessedUnitTransformSync.RemoveHostPossessionObserver(oldUnitIdForThisCid);
                        PossessedUnitTransformSync.RemoveReceiver(oldUnitIdForThisCid);
                        PossessionNameOverhead.ClearByUnitInstanceId(oldUnitIdForThisCid);
                    }
                    // isMine chooses between local control and remote observation. cid 0 alongside
                    // a nonzero selfCid means the host is the possessor.
                    bool isMine = cid == selfCid;
                    PossessionNameOverhead.SetPossessor(unit, cid, connection);
                    if (isMine)
                        TryLocalEnterUnit(unit);

                    // 只有对于其他玩家的附身，才添加接收者
                    // cid=0 表示主机附身
                    if (!isMine)
                    {
                        // Mounted override riders use their own observer path. Other remote units
                        // are observed either as host-driven (cid 0, with data from the server
                        // connection on a client) or through the possessor's connection.
                        if (CavalryPossessionPatches.IsMountedOverrideRider(unit))
                        {
                            CavalryPossessionPatches.PrepareClientObserver(unit);
                            PossessedUnitTransformSync.AddClientPossessionMotionObserver(unit);
                        }
                        else if (cid == 0)
                        {
                            PossessedUnitTransformSync.AddHostPossessionObserver(unit);
                            AddPossessionTransformReceiver(unit, Photon.Bolt.BoltNetwork.IsClient ? Photon.Bolt.BoltNetwork.Server : null);
                        }
                        else
                            AddPossessionTransformReceiver(unit, connection);
                    }
                    if (isHostOwnEvent)
                    {
                        UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机已处理自己的附身 unit={unit.InstanceId} cid={cid}");
                    }
                    
                    // This is reached only on a peer that reports being both server and client. A
                    // failure here is logged and does not undo the maps already written.
                    if (Photon.Bolt.BoltNetwork.IsServer && !isMine)
                    {
                        try
                        {
                            manager.OnEnterPossession(unit);
                            
                            BindRemotePossessorPnu(FindPossessedNetworkUnitByConnection(connection), unit);
                            LinkedPossessionSync.BeginHost(unit);
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.LogWarning($"[Caldalin] PossessionSync: 服务端 OnEnterPossession 失败 {ex.Message}");
                        }
                    }
                    return false;
                }

                // 主机处理其他玩家的附身：遇到已有附身关系就拒绝，不允许覆盖
                lock (UnitPossessor)
                {
                    // The host refuses takeovers. Example: with unit 12 held by cid 5, a request
                    // from cid 7 is refused, a repeat from 5 proceeds, and cid 0 is never refused
                    // and replaces the holder.
                    if (UnitPossessor.TryGetValue((int)unit.InstanceId, out uint existingCid) && existingCid != cid && cid != 0)
                    {
                        UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 拒绝附身 unit={unit.InstanceId}，已被 cid={existingCid} 附身，请求者 cid={cid}");
                        return false;
                    }
                }

                // Both maps are overwritten directly; the previous unit of this connection is not
                // looked up on this path.
                lock (UnitPossessor)
                {
                    UnitPossessor[(int)unit.InstanceId] = cid;
                }
                lock (ConnectionPossessedUnit)
                {
                    ConnectionPossessedUnit[cid] = (int)unit.InstanceId;
                }

                // The possessor's PNU is looked up before the game's OnEnterPossession. Its
                // presence only decides the binding and the log message, since a transform
                // receiver is added either way.
                var possessorPnu = FindPossessedNetworkUnitByConnection(connection);

                manager.OnEnterPossession(unit);

                if (possessorPnu != null)
                {
                    BindRemotePossessorPnu(possessorPnu, unit);
                    AddPossessionTransformReceiver(unit, connection);
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 找到附身者 PNU，已启用 TransformSync 额外同步 unit={unit.InstanceId} cid={cid}");
                }
                else
                {
                    AddPossessionTransformReceiver(unit, connection);
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync OnEnter: 未找到附身者 PNU，已启用 TransformSync 兜底 unit={unit.InstanceId} cid={cid}");
                }

                if (connection != null)
                {
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机已处理客户端附身 unit={unit.InstanceId} cid={cid}");
                }

                // Linked sync starts only when a nonzero possessor id was attributed.
                if (Photon.Bolt.BoltNetwork.IsServer && cid != 0)
                    LinkedPossessionSync.BeginHost(unit);

                PossessionNameOverhead.SetPossessor(unit, cid, connection);

                // The rebroadcast goes to every connection, the requester included, and uses the
                // host's InstanceId as the unit id, which is why clients also try
                // GetUnitByRemoteInstanceId. The possessor id rides in BinaryData for the decoding
                // at the top of this method.
                if (Photon.Bolt.BoltNetwork.Connections != null && connection != null)
                {
                    foreach (var conn in Photon.Bolt.BoltNetwork.Connections)
                    {
                        if (conn == null) continue;
                        try
                        {
                            // 编码附身者cid到BinaryData中，确保客户端能获取到
                            var evt = Photon.Bolt.UnitEnterPossessionEvent.Create(conn, PossessionReliability);
                            // If Create yields no event, Post is used instead, which carries no
                            // payload. Such clients fall back to the map lookups or the delayed
                            // retry.
                            if (evt != null)
                            {
                                evt.UnitInstanceId = (int)unit.InstanceId;
                                evt.BinaryData = BitConverter.GetBytes(cid);
                                evt.Send();
                                UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机已转发附身事件给客户端 connectionId={conn.ConnectionId} unit={unit.InstanceId} 真正的附身者cid={cid} (已编码到BinaryData)");
                            }
                            else
                            {
                                Photon.Bolt.UnitEnterPossessionEvent.Post(conn, PossessionReliability, (int)unit.InstanceId);
                                UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机使用Post方法转发附身事件给客户端 connectionId={conn.ConnectionId} unit={unit.InstanceId} 真正的附身者cid={cid}");
                            }
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.LogWarning($"[Caldalin] PossessionSync: 转发附身事件给客户端失败 connectionId={conn.ConnectionId} 异常: {ex.Message}");
                            // After a failed send, a plain Post is tried once. Its own failure is
                            // ignored, so one bad connection does not stop the loop.
                            try
                            {
                                Photon.Bolt.UnitEnterPossessionEvent.Post(conn, PossessionReliability, (int)unit.InstanceId);
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    // Without a sender connection, the broadcast goes to all clients with no
                    // payload.
                    Photon.Bolt.UnitEnterPossessionEvent.Post(Photon.Bolt.GlobalTargets.AllClients, PossessionReliability, (int)unit.InstanceId);
                    UnityEngine.Debug.Log($"[Caldalin] PossessionSync: 主机使用AllClients转发附身事件 unit={unit.InstanceId} cid={cid}");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] PossessionSync OnEnter 异常: {ex.Message}");
            }
            return false;
        }
    }
}
