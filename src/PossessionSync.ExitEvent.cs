/*
 * Handles the end of a possession across the network and the exchange of player names between host
 * and clients. When a unit-exit event arrives, the prefix finds the unit and the possessing
 * connection, undoes the possession on the right machine, and clears the shared UnitPossessor and
 * ConnectionPossessedUnit maps. On the server it then relays the exit to clients.
 * Connection-to-PossessedNetworkUnit lookups use a cache that is rebuilt at most every quarter
 * second, and a guard on entering possession refuses units that another connection holds.
 * PlayerInfoEvent handling records connection-id-to-name pairs; the server relays new names to the
 * other players as "name|id" and resends the roster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UdpKit;
using UnityEngine;
using Photon.Bolt;
using TFBGames;

namespace Caldalin
{
    // 附身同步：跨玩家时在网络上共享「谁附在哪个单位上」的信息

    internal static partial class PossessionSync
    {
        /// <summary>
        /// Returns false on every path, including after an exception, so as a Harmony prefix the
        /// game's own exit handler never runs. This method calls um.OnExitPossession itself when
        /// the exit is not stale.
        /// </summary>
        private static bool OnUnitExitPossessionPrefix(
            PossessedNetworkUnitController __instance,
            UnitExitPossessionEvent exitEvent,
            bool __runOriginal)
        {
            __runOriginal = false;
            try
            {
                // Without a units manager there is nothing to resolve, and the original handler is
                // still skipped.
                INetworkUnitsManager um = __instance?.m_unitsManager;
                if (um == null)
                    return false;

                // Only the first four bytes of BinaryData are read, as a uint possessor connection
                // id; null or shorter data means the event carries no id.
                bool hasBinaryPossessorCid = exitEvent.BinaryData != null && exitEvent.BinaryData.Length >= 4;
                uint possessorCidFromBinary = 0;
                if (hasBinaryPossessorCid)
                    possessorCidFromBinary = BitConverter.ToUInt32(exitEvent.BinaryData, 0);

                Debug.Log($"[Caldalin] PossessionSync OnExit: UnitInstanceId={exitEvent.UnitInstanceId} RaisedBy={exitEvent.RaisedBy?.ConnectionId} FromSelf={exitEvent.FromSelf} cidFromBinary={(hasBinaryPossessorCid ? possessorCidFromBinary.ToString() : "none")} IsServer={BoltNetwork.IsServer} IsClient={BoltNetwork.IsClient}");

                // The event may carry either this machine's instance id or the remote side's id,
                // so both lookups are tried.
                Unit unit = um.GetUnitByInstanceId(exitEvent.UnitInstanceId)
                    ?? um.GetUnitByRemoteInstanceId(exitEvent.UnitInstanceId);
                // 初始附身在主机完成：退出事件须用主机本地 InstanceId 清理 UnitPossessor，
                // 否则无挂座单位退出时 cid 无法解析，主机 AI 可争夺新附身客户的映射。
                int unitIdForUnpossess = unit != null ? unit.InstanceId : exitEvent.UnitInstanceId;
                // If the unit cannot be found, its maps, nameplate and transform receiver are
                // still cleared, so stale entries do not block a later possession.
                if (unit == null)
                {
                    // Precedence: on the server a known sender wins; otherwise the binary id is
                    // used, then the sender's id, then 0. For example, a client receiving a relay
                    // with binary id 7 uses 7.
                    uint possessorCidNull = (BoltNetwork.IsServer && exitEvent.RaisedBy != null)
                        ? exitEvent.RaisedBy.ConnectionId
                        : hasBinaryPossessorCid ? possessorCidFromBinary :
                        (exitEvent.RaisedBy != null ? exitEvent.RaisedBy.ConnectionId : 0);
                    if (BoltNetwork.IsServer)
                    {
                        lock (ClientIdToHostUnitId)
                        {
                            // The server translates a client-side unit id into its own id, so the
                            // clear and broadcast below use the id the host's maps are keyed by.
                            if (ClientIdToHostUnitId.TryGetValue(exitEvent.UnitInstanceId, out int mapped))
                                unitIdForUnpossess = mapped;
                        }
                    }
                    ClearPossessionMaps(possessorCidNull, unitIdForUnpossess);
                    PossessionNameOverhead.ClearByUnitInstanceId(unitIdForUnpossess);
                    RemovePossessionTransformReceiver(unitIdForUnpossess);
                    if (BoltNetwork.IsServer)
                        BroadcastExitToClients(unitIdForUnpossess, possessorCidNull);
                    return false;
                }

                // RaisedBy can be null for events raised locally, so a sender is inferred below
                // before the possessor id is resolved.
                BoltConnection raisedBy = exitEvent.RaisedBy;
                if (raisedBy == null && BoltNetwork.IsRunning)
                {
                    if (BoltNetwork.IsClient && exitEvent.FromSelf)
                    {
                        // For a client's own exit, the first connection is used, or
                        // BoltNetwork.Server if there is none.
                        raisedBy = BoltNetwork.Connections?.FirstOrDefault() ?? BoltNetwork.Server;
                        if (raisedBy != null)
                            Debug.Log($"[Caldalin] PossessionSync OnExit: RaisedBy 为 null，FromSelf=true，使用客户端自己的连接 ConnectionId={raisedBy.ConnectionId}");
                    }
                    else if (BoltNetwork.IsServer)
                    {
                        // The server takes the first connection whose PossessedNetworkUnit entity
                        // is owned by this machine, and stops at that match.
                        foreach (var conn in BoltNetwork.Connections)
                        {
                            if (conn == null) continue;
                            var pnu = FindPossessedNetworkUnitByConnection(conn);
                            if (pnu != null)
                            {
                                var entity = pnu.GetComponent<BoltEntity>();
                                if (entity != null && entity.IsOwner)
                                {
                                    raisedBy = conn;
                                    Debug.Log($"[Caldalin] PossessionSync OnExit: RaisedBy 为 null，通过 PNU 推断发送者为 ConnectionId={conn.ConnectionId}");
                                    break;
                                }
                            }
                        }
                    }
                }

                uint possessorCid = ResolveExitPossessorCid(
                    exitEvent, unit, raisedBy, hasBinaryPossessorCid, possessorCidFromBinary);

                // A host exit is recognised by running as server, resolving to connection 0 and
                // having no sender.
                bool isHostSelfExit = BoltNetwork.IsServer && possessorCid == 0 && raisedBy == null;

                // 客户端忽略「过期」退出：退出事件中的单位已不是当前主机映射的附身单位
                if (IsStaleTransformExit(possessorCid, unit))
                {
                    Debug.Log($"[Caldalin] PossessionSync OnExit: 忽略过期退出（已接手新单位）exitUnit={unit.InstanceId} cid={possessorCid}");
                    lock (UnitPossessor)
                    {
                        UnitPossessor.Remove(unit.InstanceId);
                        if (unit.RemoteInstanceId != 0)
                            UnitPossessor.Remove(unit.RemoteInstanceId);
                    }
                    PossessionNameOverhead.ClearPossessor(unit);
                    RemovePossessionTransformReceiver(unit);
                    return false;
                }

                // A pure client first restores its replica of the unit, before the game's exit
                // logic runs.
                if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
                    RestoreClientReplicaAfterPossession(unit);

                um.OnExitPossession(unit);

                // On the server, AI, cavalry state and linked possession are restored for every
                // non-stale exit, whoever the possessor was.
                if (BoltNetwork.IsServer)
                {
                    RestoreHostAiAfterPossession(unit);
                    CavalryPossessionPatches.RestoreAfterPossession(unit);
                    LinkedPossessionSync.EndHost(unit);
                    // When the server is also a client and the possessor is remote, the
                    // possessor's network unit is told to exit and host transform sync is
                    // restored.
                    if (BoltNetwork.IsClient && possessorCid != 0)
                    {
                        PossessedNetworkUnit possessorPnu = FindPossessedNetworkUnitByConnection(raisedBy);
                        if (possessorPnu != null)
                            possessorPnu.OnExitPossession(unit);
                        RestoreHostUnitTransformSync(unit);
                    }
                }

                // This reduces to "is a client, or a host self-exit". Worked example: a dedicated
                // server (not a client) handling cid 5 gets false and takes the else branch. Only
                // a server actually sends the broadcast below.
                bool shouldBroadcast = (BoltNetwork.IsClient && !BoltNetwork.IsServer) || isHostSelfExit
                    || (BoltNetwork.IsServer && BoltNetwork.IsClient);

                if (shouldBroadcast)
                {
                    PossessionNameOverhead.ClearPossessor(unit);
                    RemovePossessionTransformReceiver(unit);
                    // The host-side observer is keyed by the unit's local InstanceId.
                    PossessedUnitTransformSync.RemoveHostPossessionObserver(unit.InstanceId);
                    ClearPossessionMaps(possessorCid, unit.InstanceId);
                    if (BoltNetwork.IsServer)
                        BroadcastExitToClients(unit.InstanceId, possessorCid);
                    if (isHostSelfExit)
                        Debug.Log($"[Caldalin] PossessionSync: 主机已处理自己的退出附身 unit={unit.InstanceId} cid={possessorCid}");
                    return false;
                }
                else
                {
                    if (!BoltNetwork.IsClient)
                    {
                        // The possessor's network unit is found from the inferred sender; if there
                        // is none, only transform sync and AI are restored.
                        PossessedNetworkUnit key = FindPossessedNetworkUnitByConnection(raisedBy);
                        if (key != null)
                            key.OnExitPossession(unit);
                        RestoreHostUnitTransformSync(unit);
                        RestoreHostAiAfterPossession(unit);
                        Debug.Log($"[Caldalin] PossessionSync: 主机已处理客户端退出附身 unit={unit.InstanceId} cid={possessorCid}");
                    }
                    PossessionNameOverhead.ClearPossessor(unit);
                    RemovePossessionTransformReceiver(unit);
                    ClearPossessionMaps(possessorCid, unit.InstanceId);
                    if (BoltNetwork.IsServer)
                        BroadcastExitToClients(unit.InstanceId, possessorCid);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; maps may be left partly cleared if the throw
                // happened midway.
                Debug.LogWarning("[Caldalin] PossessionSync OnExit 异常: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Resolution order: on the server a known sender's id; otherwise the binary id; then a
        /// non-zero sender id; then the unit's recorded owner in UnitPossessor. If none of these
        /// gives an id, the result is 0, which the rest of this code treats as the host.
        /// </summary>
        private static uint ResolveExitPossessorCid(
            UnitExitPossessionEvent exitEvent,
            Unit unit,
            BoltConnection raisedBy,
            bool hasBinaryPossessorCid,
            uint possessorCidFromBinary)
        {
            if (BoltNetwork.IsServer && raisedBy != null)
            {
                return raisedBy.ConnectionId;
            }

            if (hasBinaryPossessorCid)
                return possessorCidFromBinary;

            uint cidFromRaisedBy = raisedBy?.ConnectionId ?? 0;
            if (cidFromRaisedBy != 0)
                return cidFromRaisedBy;

            lock (UnitPossessor)
            {
                if (unit != null && UnitPossessor.TryGetValue(unit.InstanceId, out uint owner))
                    return owner;
            }

            return 0;
        }

        /// <summary>清除附身映射；connectionId 为 0（主机自身）时仍清理 UnitPossessor 中对应 entry</summary>
        private static void ClearPossessionMaps(uint connectionId, int unitInstanceId)
        {
            // The unit's owner entry is removed regardless of which connection is passed,
            // including connection 0.
            lock (UnitPossessor)
            {
                UnitPossessor.Remove(unitInstanceId);
            }
            lock (ConnectionPossessedUnit)
            {
                // The connection's entry is removed only if it still points at this unit. Example:
                // if cid 3 already tracks unit 42, clearing (3, 17) leaves 3→42 intact.
                if (ConnectionPossessedUnit.TryGetValue(connectionId, out int storedId) && storedId == unitInstanceId)
                    ConnectionPossessedUnit.Remove(connectionId);
            }
        }

        /// <summary>客户端已接手该单位新附身时，主机延迟发出的旧单位退出事件必须忽略</summary>
        private static bool IsStaleTransformExit(uint cid, Unit exitingUnit)
        {
            if (exitingUnit == null)
                return false;

            int exitingId = exitingUnit.InstanceId;
            int remoteId = exitingUnit.RemoteInstanceId;

            lock (ConnectionPossessedUnit)
            {
                if (!ConnectionPossessedUnit.TryGetValue(cid, out int tracked) || tracked == 0)
                    return false;

                // A match on either the local id or the non-zero remote id means this exit is for
                // the tracked unit.
                if (tracked == exitingId || (remoteId != 0 && tracked == remoteId))
                    return false;

                // On the host, connection 0 can resolve for an exit that belongs to a client; a
                // non-zero recorded owner for the unit marks the exit as still valid.
                if (cid == 0 && BoltNetwork.IsServer)
                {
                    lock (UnitPossessor)
                    {
                        if (UnitPossessor.TryGetValue(exitingId, out uint owner) && owner != 0)
                            return false;
                    }
                }

                return true;
            }
        }

        /// <summary>本地单位 ID 或远端托管 ID（铠甲挂载段）互为对方</summary>
        private static bool IdsReferToSameUnit(int mappedId, Unit unit)
        {
            // 0 is used as "no unit", so it never matches.
            if (unit == null || mappedId == 0)
                return false;
            return mappedId == unit.InstanceId
                || (unit.RemoteInstanceId != 0 && mappedId == unit.RemoteInstanceId);
        }

        /// <summary>
        /// Rebuilds PnuByConnection and CachedHostPnu from the live Bolt entities that have
        /// IPossessedUnitState and a PossessedNetworkUnit. Both are emptied first, so they stay
        /// empty when Bolt is not running.
        /// </summary>
        private static void RefreshPnuCache()
        {
            PnuByConnection.Clear();
            CachedHostPnu = null;
            if (!BoltNetwork.IsRunning)
                return;
            foreach (var entity in BoltNetwork.Entities)
            {
                if (entity == null || !entity.StateIs<IPossessedUnitState>())
                    continue;
                var pnu = entity.GetComponent<PossessedNetworkUnit>();
                if (pnu == null)
                    continue;
                // Entities owned here are never keyed by connection; on the server the owned
                // entity becomes the host's unit. If there are several, the last one wins.
                if (entity.IsOwner)
                {
                    if (BoltNetwork.IsServer)
                        CachedHostPnu = pnu;
                    continue;
                }
                // 以 entity.Source 为入口登记（服务端实体 Source=拥有者连接，客户端代理 Source=服务端）
                if (entity.Source != null)
                    PnuByConnection[entity.Source.ConnectionId] = pnu;
                // The controller's id is registered too, and it overwrites the Source entry if the
                // two share a key.
                if (entity.Controller != null)
                    PnuByConnection[entity.Controller.ConnectionId] = pnu;
                // On a client, an entity sourced from the server, or with no source, is the host's
                // unit.
                if (BoltNetwork.IsClient && (entity.Source == null || entity.Source == BoltNetwork.Server))
                    CachedHostPnu = pnu;
            }
        }

        /// <summary>根据 connection 查找该玩家在场上的可附身单位 PossessedNetworkUnit</summary>
        private static PossessedNetworkUnit FindPossessedNetworkUnitByConnection(BoltConnection conn)
        {
            if (!BoltNetwork.IsRunning)
                return null;
            // Unscaled time keeps the 0.25-second cache window independent of Time.timeScale.
            float now = Time.unscaledTime;
            if (now >= PnuCacheUntil)
            {
                RefreshPnuCache();
                PnuCacheUntil = now + 0.25f;
            }

            // A null connection, or the server connection on a client, asks for the host's
            // possessed unit.
            if (conn == null || (BoltNetwork.IsClient && BoltNetwork.Server != null && conn == BoltNetwork.Server))
            {
                if (CachedHostPnu != null)
                    return CachedHostPnu;
                // This forced refresh does not move PnuCacheUntil, so the next timed refresh still
                // happens on schedule.
                RefreshPnuCache();
                if (CachedHostPnu != null)
                    return CachedHostPnu;
                if (BoltNetwork.IsClient && BoltNetwork.Server != null
                    && PnuByConnection.TryGetValue(BoltNetwork.Server.ConnectionId, out var serverPnu)
                    && serverPnu != null)
                    return serverPnu;
                return CachedHostPnu;
            }

            // On a cache miss the cache is rebuilt once and the window is restarted, so a newly
            // spawned entity is found without waiting out the quarter second.
            if (PnuByConnection.TryGetValue(conn.ConnectionId, out var pnu) && pnu != null)
                return pnu;
            RefreshPnuCache();
            PnuCacheUntil = now + 0.25f;
            PnuByConnection.TryGetValue(conn.ConnectionId, out pnu);
            return pnu;
        }

        private static void PatchPossessGuard()
        {
            MethodInfo onEnter = AccessTools.Method(typeof(PossessedNetworkUnitController), "OnEnterPossession");
            // Installs GuardOnEnterPossession as a prefix on the controller's OnEnterPossession.
            _harmony.Patch(onEnter, prefix: Hook("GuardOnEnterPossession"));
        }

        private static void PatchPlayerInfoEvent()
        {
            // Hooks the OnEvent overload that takes a PlayerInfoEvent, as a postfix.
            _harmony.Patch(
                AccessTools.Method(typeof(GlobalEventListener), "OnEvent", new Type[] { typeof(PlayerInfoEvent) }),
                postfix: Hook("OnPlayerInfoEventPostfix"));
        }

        /// <summary>记录 PlayerName 并广播同步：主机既记录新连接的 ConnectionId→PlayerName，也确保客户端需要的人能收到其他人的 PlayerName</summary>
        private static void OnPlayerInfoEventPostfix(PlayerInfoEvent evnt)
        {
            if (evnt == null) return;
            int frame = UnityEngine.Time.frameCount;
            // The same event object seen twice in one frame is processed once.
            if (_postfixOnceEvent == evnt && _postfixOnceFrame == frame)
                return;
            _postfixOnceEvent = evnt;
            _postfixOnceFrame = frame;

            try
            {
                if (evnt.BinaryData != null && evnt.BinaryData.Length >= 4)
                {
                    uint signature = BitConverter.ToUInt32(evnt.BinaryData, 0);
                    // PlayerInfoEvent also carries other payloads marked by a 4-byte signature at
                    // the start of BinaryData; those are not player names and are ignored here.
                    if (signature == 0xCAFE0001u ||
                        signature == 0xCAFE0002u ||
                        signature == 0xCAFE0003u ||
                        signature == 0xCAFE0004u ||
                        signature == 0xCAFE0005u ||
                        signature == 0xCAFE0008u ||
                        signature == 0xCAFE0009u ||
                        signature == 0xCAFE000Au ||
                        signature == 0xCAFE000Bu ||
                        signature == 0xCAFE000Cu ||
                        signature == 0xCAFE000Eu ||
                        signature == 0xCAFE000Bu)
                    {
                        return;
                    }
                }

                // 0 means no sender was found, unless a relayed "name|id" below supplies one.
                uint raisedByConnectionId = 0;
                if (evnt.RaisedBy != null)
                {
                    raisedByConnectionId = evnt.RaisedBy.ConnectionId;
                }
                else if (BoltNetwork.IsClient && evnt.FromSelf)
                {
                    // For a client's own event, its server-assigned id is preferred, then the id
                    // of the server connection or the first connection.
                    raisedByConnectionId = GetMyServerConnectionId();
                    if (raisedByConnectionId == 0)
                    {
                        BoltConnection serverConnGlobal = BoltNetwork.Server ?? BoltNetwork.Connections?.FirstOrDefault();
                        if (serverConnGlobal != null)
                            raisedByConnectionId = serverConnGlobal.ConnectionId;
                    }
                }

                string playerNameRaw = evnt.PlayerName;
                bool isMultiplePlayerNameEvent = false;
                // Clients decode relayed names of the form "name|id". Example: "Alpha|7" records
                // name Alpha for connection 7. A name containing a second "|" splits into three
                // parts and is left undecoded.
                if (!BoltNetwork.IsServer && !string.IsNullOrEmpty(playerNameRaw) && playerNameRaw.Contains("|"))
                {
                    string[] parts = playerNameRaw.Split('|');
                    if (parts.Length == 2 && uint.TryParse(parts[1], out uint parsedId))
                    {
                        playerNameRaw = parts[0];
                        raisedByConnectionId = parsedId;
                        isMultiplePlayerNameEvent = true;
                    }
                }

                // An undecoded event with no sender id is dropped, so the host's own name (id 0)
                // reaches clients only as a relayed "name|0".
                if (raisedByConnectionId == 0 && !isMultiplePlayerNameEvent)
                    return;
                // These reserved names are control messages, not player names.
                if (playerNameRaw == "ID_SYNC" || playerNameRaw == "PLAYER_ROSTER"
                    || playerNameRaw == "ROOM_LOCKED"
                    || playerNameRaw == "ROOM_MODE"
                    || playerNameRaw == "BUDGET_SYNC"
                    || playerNameRaw == "CAMP_STATE")
                    return;

                if (string.IsNullOrEmpty(playerNameRaw))
                    return;

                // The server keys the name by the actual sender, overriding any id decoded above.
                if (BoltNetwork.IsServer && evnt.RaisedBy != null)
                    raisedByConnectionId = evnt.RaisedBy.ConnectionId;

                // The change is measured before storing, so re-sent identical names do not trigger
                // the relay.
                bool nameChanged = GetPlayerNameFromEvent(raisedByConnectionId) != playerNameRaw;
                SetPlayerNameFromEvent(raisedByConnectionId, playerNameRaw);
                if (nameChanged)
                {
                    Debug.Log($"[Caldalin] PlayerInfoEvent: 记录玩家名称 connectionId={raisedByConnectionId} -> name={playerNameRaw}");
                }

                // Relaying happens only on the server, for a remote sender, and only when the name
                // is new or changed.
                if (!BoltNetwork.IsServer || raisedByConnectionId == 0 || evnt.RaisedBy == null || !nameChanged)
                    return;

                SendIdSyncTo(evnt.RaisedBy, raisedByConnectionId);

                if (BoltNetwork.Connections != null)
                {
                    // Every other live, non-excluded connection receives the new name as "name|id"
                    // with empty BinaryData, so the signature check on the receiving side does not
                    // skip it.
                    foreach (var conn in BoltNetwork.Connections)
                    {
                        if (conn == null) continue;
                        if (ExcludedConnectionIds.Contains(conn.ConnectionId)) continue;
                        if (conn.ConnectionId == raisedByConnectionId) continue;
                        var toSend = PlayerInfoEvent.Create(conn, ReliabilityModes.ReliableOrdered);
                        if (toSend != null)
                        {
                            toSend.PlayerName = $"{playerNameRaw}|{raisedByConnectionId}";
                            toSend.MultiplayerPlatform = evnt.MultiplayerPlatform;
                            toSend.BinaryData = new byte[0];
                            toSend.Send();
                        }
                    }
                }

                // The newcomer then gets everyone already known, and all players get a fresh
                // roster.
                SendExistingPlayersTo(evnt.RaisedBy, raisedByConnectionId);
                BroadcastPlayerRoster();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] OnPlayerInfoEventPostfix 异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true to let the original entry run, and false only when another connection
        /// already owns the target.
        /// </summary>
        private static bool GuardOnEnterPossession(
            PossessedNetworkUnitController __instance,
            bool __runOriginal)
        {
            // With no target unit there is nothing to guard.
            Unit target = __instance?.m_cameraPossess?.currentUnit;
            if (target == null)
                return true;

            // On the host this is 0; a client falls back to its server-assigned id if its
            // connection list gives none.
            uint my = SelfConnectionId();
            if (my == 0 && BoltNetwork.IsClient)
                my = GetMyServerConnectionId();

            lock (UnitPossessor)
            {
                uint ownerRaw;
                // The owner is looked up by local id first, then by remote id.
                bool registered = UnitPossessor.TryGetValue(target.InstanceId, out ownerRaw);
                if (!registered && target.RemoteInstanceId != 0)
                    registered = UnitPossessor.TryGetValue(target.RemoteInstanceId, out ownerRaw);
                // An owner of 0 (the host) or of the caller itself does not block entry.
                if (registered && ownerRaw != my && ownerRaw != 0)
                {
                    // 他人已附身
                    Debug.Log($"[Caldalin] Guard: 单位 {target.InstanceId} 已被 cid={ownerRaw} 附身，拒绝 self={my}");
                    __runOriginal = false;
                    return false;
                }
            }

            // 自己已在其他单位附身且将附到不同单位：先清旧映射
            lock (ConnectionPossessedUnit)
            {
                // If the caller already tracks a different unit, that old owner entry and the
                // tracking are dropped so the new possession starts clean.
                if (ConnectionPossessedUnit.TryGetValue(my, out int trackedId) && trackedId != 0
                    && !IdsReferToSameUnit(trackedId, target))
                {
                    Debug.Log($"[Caldalin] Guard: 已附身 unit={trackedId}，清除旧映射，允许附身新单位 unit={target.InstanceId}");
                    lock (UnitPossessor)
                    {
                        UnitPossessor.Remove(trackedId);
                    }
                    ConnectionPossessedUnit.Remove(my);
                }
            }

            return true;
        }

        // ---------- 辅助函数 ----------

        private static uint SelfConnectionId()
        {
            // The host and a stopped network both report 0; a client reports its first
            // connection's id.
            if (!BoltNetwork.IsRunning) return 0;
            if (BoltNetwork.IsServer) return 0;
            var conn = BoltNetwork.Connections?.FirstOrDefault();
            return conn?.ConnectionId ?? 0;
        }

        /// <summary>单位小队栏是否已存在复用的名牌对象（由 PossessionNameOverhead 管理）</summary>
        public static bool UnitHasNameplateGameObject(Unit unit)
        {
            if (unit == null)
                return false;
            // Only asks PossessionNameOverhead whether it holds a nameplate under the unit's local
            // id.
            return PossessionNameOverhead.HasNameplateForUnit(unit.InstanceId);
        }

        /// <summary>是否有其他 connection 已附身在该单位上（用于单位小队栏显隐）</summary>
        public static bool UnitAlreadyHasNameplate(Unit unit, uint excludeConnectionId)
        {
            // Only the local InstanceId is checked. An owner of 0 (the host) counts as another
            // player whenever excludeConnectionId is non-zero.
            if (unit == null)
                return false;
            lock (UnitPossessor)
            {
                if (!UnitPossessor.TryGetValue(unit.InstanceId, out uint ownerId))
                    return false;
                return ownerId != excludeConnectionId;
            }
        }

        /// <summary>根据 connectionId 获取玩家名称（用于显示他人附身状态）</summary>
        public static string GetPlayerNameFromEvent(uint connectionId)
        {
            lock (ConnectionIdToPlayerName)
            {
                // Returns null for unknown ids.
                return ConnectionIdToPlayerName.TryGetValue(connectionId, out string name) ? name : null;
            }
        }

        /// <summary>房间内全部玩家 connectionId（含主机 0）；客户端无名字也纳入，用于小队栏肤色等标识</summary>
        public static List<uint> GetKnownPlayerConnectionIds()
        {
            // The host id 0 is always present, and the result is sorted ascending with no
            // duplicates.
            var set = new HashSet<uint> { 0u };
            if (BoltNetwork.IsServer)
            {
                // The server lists live connections, skipping id 0 and excluded ids; any exception
                // while enumerating leaves just the ids gathered so far.
                try
                {
                    if (BoltNetwork.Connections != null)
                    {
                        foreach (var c in BoltNetwork.Connections)
                        {
                            if (c == null)
                                continue;
                            uint id = c.ConnectionId;
                            if (id != 0 && !ExcludedConnectionIds.Contains(id))
                                set.Add(id);
                        }
                    }
                }
                catch { }
            }
            else
            {
                // A client knows only the ids it has names for, plus its own server-assigned id.
                lock (ConnectionIdToPlayerName)
                {
                    foreach (uint id in ConnectionIdToPlayerName.Keys)
                        set.Add(id);
                }
                uint myId = GetMyServerConnectionId();
                if (myId != 0)
                    set.Add(myId);
            }

            var list = new List<uint>(set);
            list.Sort();
            return list;
        }

        /// <summary>将 id→名称 编码后通过 PlayerInfoEvent 发送到指定连接</summary>
        private static void SendEncodedPlayerName(BoltConnection dest, uint sourceId, string playerName)
        {
            // Null destinations, empty names and reserved control names are not sent.
            if (dest == null || string.IsNullOrEmpty(playerName))
                return;
            if (playerName == "ID_SYNC" || playerName == "PLAYER_ROSTER"
                || playerName == "ROOM_MODE"
                || playerName == "BUDGET_SYNC"
                || playerName == "CAMP_STATE")
                return;

            try
            {
                var evnt = PlayerInfoEvent.Create(dest, ReliabilityModes.ReliableOrdered);
                if (evnt != null)
                {
                    // Encoded as "name|id" to match the client-side decoding in
                    // OnPlayerInfoEventPostfix.
                    evnt.PlayerName = $"{playerName}|{sourceId}";
                    evnt.BinaryData = new byte[0];
                    evnt.Send();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Caldalin] 发送玩家名单失败: " + ex.Message);
            }
        }

        internal static void SendExistingPlayersTo(BoltConnection dest, uint exceptId)
        {
            // Server-only. Sends dest the host's name, then every other known or connected
            // player's name.
            if (!BoltNetwork.IsServer || dest == null)
                return;

            string hostName = GetPlayerNameFromEvent(0);
            // A host with no recorded name is sent under the localised "host" label.
            if (string.IsNullOrEmpty(hostName))
                hostName = ModL10n.T("host");
            SendEncodedPlayerName(dest, 0, hostName);

            // Seeded so the host, the player being announced and dest itself are not resent.
            // Example: dest 4 announcing exceptId 4 skips 0 and 4.
            var sentIds = new HashSet<uint> { 0, exceptId, dest.ConnectionId };

            // The names are copied before sending so the lock is not held during network calls.
            var snapshot = new List<KeyValuePair<uint, string>>();
            lock (ConnectionIdToPlayerName)
            {
                foreach (var kv in ConnectionIdToPlayerName)
                    snapshot.Add(kv);
            }
            foreach (var kv in snapshot)
            {
                if (ExcludedConnectionIds.Contains(kv.Key)) continue;
                if (!sentIds.Add(kv.Key)) continue;
                SendEncodedPlayerName(dest, kv.Key, kv.Value);
            }

            if (BoltNetwork.Connections == null)
                return;

            // Live connections with no recorded name are sent a placeholder built from their id.
            foreach (var conn in BoltNetwork.Connections)
            {
                if (conn == null) continue;
                if (ExcludedConnectionIds.Contains(conn.ConnectionId)) continue;
                if (!sentIds.Add(conn.ConnectionId)) continue;
                string name = GetPlayerNameFromEvent(conn.ConnectionId);
                if (string.IsNullOrEmpty(name))
                    name = $"玩家{conn.ConnectionId}";
                SendEncodedPlayerName(dest, conn.ConnectionId, name);
            }
        }

        /// <summary>
        /// Server-only. Re-admits the id, gives it a placeholder name if it has none, then sends
        /// the id sync before the roster.
        /// </summary>
        internal static void OnClientConnected(BoltConnection connection)
        {
            if (!BoltNetwork.IsServer || connection == null)
                return;

            uint id = connection.ConnectionId;
            ExcludedConnectionIds.Remove(id);

            if (string.IsNullOrEmpty(GetPlayerNameFromEvent(id)))
                SetPlayerNameFromEvent(id, $"玩家{id}");

            EnsureHostNameRecorded();
            SendIdSyncTo(connection, id);

            // When a coroutine runner is available, the roster broadcast is delayed; otherwise it
            // is sent at once.
            var runner = GameModeSwitchPatches.GetCoroutineRunner();
            if (runner != null)
                runner.StartCoroutine(DelayedBroadcastPlayerRoster());
            else
                BroadcastPlayerRoster();
        }

        /// <summary>
        /// Excludes the id from future name and roster traffic and forgets its name and team. The
        /// host (id 0) is never removed.
        /// </summary>
        internal static void OnClientDisconnected(uint connectionId)
        {
            if (connectionId != 0)
            {
                ExcludedConnectionIds.Add(connectionId);
                lock (ConnectionIdToPlayerName)
                {
                    ConnectionIdToPlayerName.Remove(connectionId);
                }
                PlayerTeamMapping.UnregisterPlayer(connectionId);
                if (BoltNetwork.IsServer)
                {
                    // _lastRosterSent is zeroed before the server rebroadcasts the roster without
                    // this player.
                    _lastRosterSent = 0f;
                    BroadcastPlayerRoster();
                }
            }
        }

        /// <summary>
        /// Same clean-up as a disconnect, but no roster broadcast is sent.
        /// </summary>
        internal static void MarkConnectionExcluded(uint connectionId)
        {
            if (connectionId != 0)
            {
                ExcludedConnectionIds.Add(connectionId);
                lock (ConnectionIdToPlayerName)
                {
                    ConnectionIdToPlayerName.Remove(connectionId);
                }
                PlayerTeamMapping.UnregisterPlayer(connectionId);
            }
        }

        /// <summary>
        /// Server-only and ignored for id 0. A usable name replaces the stored one, while an empty
        /// or reserved name only fills in a placeholder when nothing is recorded.
        /// </summary>
        internal static void OnClientIdentityReceived(BoltConnection connection, string playerName)
        {
            if (!BoltNetwork.IsServer || connection == null)
                return;
            uint id = connection.ConnectionId;
            if (id == 0)
                return;

            ExcludedConnectionIds.Remove(id);
            bool nameChanged = false;
            if (!string.IsNullOrEmpty(playerName) && !IsReservedPlayerName(playerName))
            {
                nameChanged = !string.Equals(GetPlayerNameFromEvent(id), playerName, StringComparison.Ordinal);
                SetPlayerNameFromEvent(id, playerName);
            }
            else if (string.IsNullOrEmpty(GetPlayerNameFromEvent(id)))
            {
                SetPlayerNameFromEvent(id, $"玩家{id}");
                nameChanged = true;
            }

            // The id sync is always sent; the roster is rebroadcast only when the stored name
            // changed.
            SendIdSyncTo(connection, id);
            if (nameChanged)
                BroadcastPlayerRoster();
        }
    }
}
