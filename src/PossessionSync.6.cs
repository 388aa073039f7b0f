/*
 * Keeps the session's player roster and possession maps in step between host and clients. The host
 * packs connection ids, names and teams into a binary payload and sends it to each non-excluded
 * connection, merging bursts of requests by time. Clients parse the payload, accept its team data
 * only when the version is newer, and rebuild their name table. Possession lives in two shared
 * maps, unit id to possessor connection id and connection id to unit id, each locked on itself; id
 * 0 is the host and uint.MaxValue an unknown possessor. When a possessed unit transforms, the
 * mapping moves to the new unit, waiting until its InstanceId exists, and then sets up receivers,
 * observers, name plates and enter events again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using BepInEx;
using HarmonyLib;
using Photon.Bolt;
using Landfall.TABS;
using Landfall.TABS.GameState;
using TFBGames;

namespace Caldalin
{
    internal static partial class PossessionSync
    {
        /// <summary>
        /// Resets all per-session player state. On the host the team mapping is initialized again
        /// right after clearing, while a client stays empty until the next roster arrives. The name
        /// table is cleared under its own lock because the other methods read and write it under
        /// that lock.
        /// </summary>
        internal static void ClearSessionPlayers()
        {
            ExcludedConnectionIds.Clear();
            _myServerConnectionId = 0;
            lock (ConnectionIdToPlayerName)
                ConnectionIdToPlayerName.Clear();
            PlayerTeamMapping.Clear();
            if (BoltNetwork.IsServer)
                PlayerTeamMapping.Initialize();
        }

        /// <summary>
        /// Waits 0.4 s of real time, which time scale does not affect. It then broadcasts only if
        /// this peer is still a running host, since the session may have ended during the wait.
        /// </summary>
        private static System.Collections.IEnumerator DelayedBroadcastPlayerRoster()
        {
            yield return new UnityEngine.WaitForSecondsRealtime(0.4f);
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
                BroadcastPlayerRoster();
        }

        /// <summary>主机广播玩家名单给客机（短间隔合并）。</summary>
        internal static void BroadcastPlayerRoster()
        {
            // Only a running host with a connection list sends rosters.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || BoltNetwork.Connections == null)
                return;

            // 短时间内多次新连接只发一次（延迟 0.8s 合并；无 Runner 时立即发送）
            if (Time.realtimeSinceStartup - _lastRosterSent < 0.75f)
            {
                // Within 0.75 s of the last send, at most one delayed flush is queued, and later
                // calls in that window return without sending. Example: a send at t=10.0, then
                // calls at 10.3 and 10.5, queue one flush that sends near 11.1.
                if (!_rosterQueued)
                {
                    _rosterQueued = true;
                    var runner = GameModeSwitchPatches.GetCoroutineRunner();
                    // Without a coroutine runner the roster is sent at once instead of waiting.
                    if (runner != null)
                        runner.StartCoroutine(FlushQueuedRoster());
                    else
                        SendRosterNow();
                }
                return;
            }

            // Outside the window the roster goes out immediately, and SendRosterNow's timestamp
            // opens a new 0.75 s window.
            SendRosterNow();
        }

        private static System.Collections.IEnumerator FlushQueuedRoster()
        {
            // The flag is cleared after the wait even if hosting has stopped, so a later broadcast
            // can queue again.
            yield return new UnityEngine.WaitForSecondsRealtime(0.8f);
            _rosterQueued = false;
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
                SendRosterNow();
        }

        private static void SendRosterNow()
        {
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || BoltNetwork.Connections == null)
                return;

            // The timestamp is taken before sending, so BroadcastPlayerRoster measures its window
            // from the start of this send.
            _lastRosterSent = Time.realtimeSinceStartup;
            // The host's own entry (id 0) needs a name before the payload is built, because
            // BuildPlayerRosterPayload always writes id 0 first.
            EnsureHostNameRecorded();
            BoltConnection[] conns;
            // The connection list is copied to an array so that sending does not enumerate the
            // live collection. If copying throws, nothing is sent.
            try { conns = BoltNetwork.Connections.ToArray(); }
            catch { return; }

            foreach (var conn in conns)
            {
                if (conn == null || ExcludedConnectionIds.Contains(conn.ConnectionId))
                    continue;
                // Each connection also receives room mode, campaign and placement state, so one
                // roster broadcast resyncs all of them.
                SendPlayerRosterTo(conn);
                GameRoomModeState.SendToConnection(conn);
                CampaignModeSystem.SendToConnection(conn);
                PlacementHostUIPatches.SendToConnection(conn);
            }
        }

        private static void SendPlayerRosterTo(BoltConnection dest)
        {
            if (!BoltNetwork.IsServer || dest == null) return;
            try
            {
                // The roster rides on a reliable ordered PlayerInfoEvent whose PlayerName is the
                // marker PLAYER_ROSTER. IsReservedPlayerName rejects that marker, so it is never
                // stored as a player's name, and the entries travel in BinaryData.
                var evt = PlayerInfoEvent.Create(dest, ReliabilityModes.ReliableOrdered);
                if (evt == null) return;
                evt.PlayerName = "PLAYER_ROSTER";
                evt.BinaryData = BuildPlayerRosterPayload();
                evt.Send();
                Debug.Log($"[Caldalin] 已向客机 {dest.ConnectionId} 发送玩家名单");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so one bad connection does not stop the loop
                // in SendRosterNow.
                Debug.LogWarning($"[Caldalin] 发送玩家名单失败: {ex.Message}");
            }
        }

        private static void EnsureHostNameRecorded()
        {
            // Fills in the host's name only when none is recorded, and an existing name is kept.
            // SetPlayerNameFromEvent ignores an empty display name, so the entry can stay empty.
            if (BoltNetwork.IsServer && string.IsNullOrEmpty(GetPlayerNameFromEvent(0)))
                SetPlayerNameFromEvent(0, GetLocalHostDisplayName());
        }

        private static bool IsReservedPlayerName(string name)
        {
            // These are marker strings carried in the PlayerName field of control events.
            // SetPlayerNameFromEvent and ApplyPlayerRoster both refuse to treat them as player
            // names.
            return name == "MAP_START" ||
                   name == "ID_SYNC" ||
                   name == "PLAYER_ROSTER" ||
                   name == "ROOM_MODE" ||
                   name == "BUDGET_SYNC" ||
                   name == "CAMP_STATE";
        }

        private static byte[] BuildPlayerRosterPayload()
        {
            // Payload layout: a 4-byte header constant and a 4-byte entry count. Each entry then
            // holds a uint id, one team byte, a 4-byte name length and the UTF-8 name, and a
            // 4-byte state version ends the payload. BitConverter writes the integers, so byte
            // order is the machine's.
            var entries = new List<(uint id, string name, byte team)>();
            // The host is added first as id 0, and the seen set drops any later entry whose id was
            // already added, so each id appears once.
            var seen = new HashSet<uint>();

            void Add(uint id, string name)
            {
                if (!seen.Add(id)) return;
                entries.Add((id, name ?? "", (byte)PlayerTeamMapping.GetPlayerTeam(id)));
            }

            Add(0, GetPlayerNameFromEvent(0));
            if (BoltNetwork.Connections != null)
            {
                foreach (var conn in BoltNetwork.Connections)
                {
                    if (conn == null || ExcludedConnectionIds.Contains(conn.ConnectionId)) continue;
                    Add(conn.ConnectionId, GetPlayerNameFromEvent(conn.ConnectionId));
                }
            }

            // Starts at 8 for header and count, and each entry adds 9 fixed bytes plus its name.
            // Example: a 2-byte host name and one 3-byte client name give 8 + 11 + 12 = 31, so the
            // array is 35 bytes and the version sits at offsets 31 to 34.
            int payloadBytes = 8;
            var nameBytes = new List<byte[]>(entries.Count);
            foreach (var e in entries)
            {
                var nb = Encoding.UTF8.GetBytes(e.name ?? "");
                nameBytes.Add(nb);
                payloadBytes += 4 + 1 + 4 + nb.Length;
            }

            var payload = new byte[payloadBytes + 4];
            int p = 0;
            // The version is written at the tail first, at offset payloadBytes, while p still
            // walks the body from 0. NextStateVersion is called once for each payload built.
            BitConverter.GetBytes(PlayerTeamMapping.NextStateVersion()).CopyTo(payload, payloadBytes);
            BitConverter.GetBytes(0xCAFE0008u).CopyTo(payload, p); p += 4;
            BitConverter.GetBytes(entries.Count).CopyTo(payload, p); p += 4;
            for (int i = 0; i < entries.Count; i++)
            {
                BitConverter.GetBytes(entries[i].id).CopyTo(payload, p); p += 4;
                // The team is narrowed to one byte, matching the single byte ApplyPlayerRoster
                // reads back.
                payload[p] = entries[i].team; p += 1;
                BitConverter.GetBytes(nameBytes[i].Length).CopyTo(payload, p); p += 4;
                nameBytes[i].CopyTo(payload, p);
                p += nameBytes[i].Length;
            }
            return payload;
        }

        /// <summary>客机应用主机下发的玩家名单（排除保留名称）。</summary>
        internal static void ApplyPlayerRoster(byte[] data)
        {
            // The 4-byte header is skipped without checking its value. The count must lie in
            // 0..64, otherwise the whole roster is ignored.
            if (data == null || data.Length < 8) return;
            int p = 4;
            int count = BitConverter.ToInt32(data, p); p += 4;
            if (count < 0 || count > 64) return;

            var newNames = new Dictionary<uint, string>();
            var newTeams = new Dictionary<uint, Team>();
            for (int i = 0; i < count; i++)
            {
                // Each entry needs 9 fixed bytes. A truncated entry, or a name length that runs
                // past the end, abandons the whole roster, so nothing from a partial payload is
                // applied.
                if (p + 9 > data.Length) return;
                uint id = BitConverter.ToUInt32(data, p); p += 4;
                byte team = data[p]; p += 1;
                int len = BitConverter.ToInt32(data, p); p += 4;
                if (len < 0 || p + len > data.Length) return;
                string name = Encoding.UTF8.GetString(data, p, len);
                p += len;
                // Reserved marker names are dropped, but their bytes are already consumed, so
                // parsing stays aligned for the next entry.
                if (IsReservedPlayerName(name))
                    continue;
                // An empty name gets a default label: a fixed host label for id 0, otherwise the
                // prefix followed by the id, e.g. id 5 gives 玩家5.
                if (string.IsNullOrEmpty(name))
                    name = id == 0 ? "主机" : $"玩家{id}";
                newNames[id] = name;
                newTeams[id] = (Team)team;
            }
            // A payload without the trailing 4 bytes gives version 0. AcceptStateVersion decides
            // whether this version counts as newer.
            uint version = p + 4 <= data.Length ? BitConverter.ToUInt32(data, p) : 0;
            bool isNewer = PlayerTeamMapping.AcceptStateVersion(version);
            var currentTeams = PlayerTeamMapping.GetAllPlayerTeams();
            // For a stale version the sent teams are discarded. Each listed id keeps its current
            // team, or GetPlayerTeam's value when it has none, so names can still update while
            // team data stays put.
            if (!isNewer)
            {
                newTeams = new Dictionary<uint, Team>();
                foreach (uint id in newNames.Keys)
                    newTeams[id] = currentTeams.TryGetValue(id, out var t) ? t : PlayerTeamMapping.GetPlayerTeam(id);
            }
            // Teams count as changed if the map sizes differ, or if any id is missing from or
            // differs in the current mapping.
            bool teamChanged = newTeams.Count != currentTeams.Count
                || newTeams.Any(kv => !currentTeams.TryGetValue(kv.Key, out var t) || t != kv.Value);
            lock (ConnectionIdToPlayerName)
            {
                // Avoid repeating full sweeps when the host retransmits an unchanged roster.
                if (!teamChanged
                    && ConnectionIdToPlayerName.Count == newNames.Count
                    && newNames.All(kv => ConnectionIdToPlayerName.TryGetValue(kv.Key, out var current) && string.Equals(current, kv.Value, StringComparison.Ordinal)))
                    return;
            }
            // Teams are replaced first, outside the name lock. The name table is then rebuilt from
            // scratch, so players absent from the roster lose their names.
            PlayerTeamMapping.ReplaceFromRoster(newTeams);
            lock (ConnectionIdToPlayerName)
            {
                ConnectionIdToPlayerName.Clear();
                foreach (var kv in newNames)
                    ConnectionIdToPlayerName[kv.Key] = kv.Value;
            }
            Debug.Log($"[Caldalin] 已同步玩家名单 人数={newNames.Count}");
            PossessionNameOverhead.RefreshAllNamePlates();
        }

        public static void SetPlayerNameFromEvent(uint connectionId, string playerName)
        {
            // Empty names, reserved markers and names for excluded connections are ignored, so
            // none of them can overwrite the table.
            if (!string.IsNullOrEmpty(playerName) && !IsReservedPlayerName(playerName)
                && !ExcludedConnectionIds.Contains(connectionId))
            {
                lock (ConnectionIdToPlayerName)
                    ConnectionIdToPlayerName[connectionId] = playerName;
                PossessionNameOverhead.RefreshAllNamePlates();
            }
        }

        /// <summary>每帧缓存本地玩家当前操控的 Unit。</summary>
        public static Unit GetCachedLocalPossessedUnit()
        {
            // Per-frame cache. The frame number is stored before the lookup, so even a null result
            // is reused for the rest of the frame.
            int frame = Time.frameCount;
            if (frame == _cachedLocalPossessedFrame)
                return _cachedLocalPossessedUnit;
            _cachedLocalPossessedFrame = frame;
            _cachedLocalPossessedUnit = null;
            // The host's own possession is keyed by 0. A client uses the stored id without
            // GetMyServerConnectionId's fallback, so while that id is still 0 it looks up key 0.
            uint myId = BoltNetwork.IsServer ? 0u : _myServerConnectionId;
            int unitId;
            lock (ConnectionPossessedUnit)
            {
                // A missing entry or unit id 0 means nothing is possessed.
                if (!ConnectionPossessedUnit.TryGetValue(myId, out unitId) || unitId == 0)
                    return null;
            }
            try
            {
                var um = ServiceLocator.GetService<INetworkUnitsManager>();
                // The mapped id may be a local or a remote instance id, so both lookups are tried.
                // Any exception leaves the cached value null.
                var unit = um?.GetUnitByInstanceId(unitId);
                if (unit == null)
                    unit = um?.GetUnitByRemoteInstanceId(unitId);
                _cachedLocalPossessedUnit = unit;
            }
            catch { }
            return _cachedLocalPossessedUnit;
        }

        public static void SetMyServerConnectionId(uint id)
        {
            // Zero is ignored because 0 denotes the host, and an unchanged id skips the name-plate
            // refresh.
            if (id != 0u && _myServerConnectionId != id)
            {
                _myServerConnectionId = id;
                Debug.Log($"[Caldalin] 客户端 ID 已更新: {_myServerConnectionId}");
                PossessionNameOverhead.RefreshAllNamePlates();
            }
        }

        public static uint GetMyServerConnectionId()
        {
            // Prefers the stored id, then on a client the server connection's id. It returns 0
            // when neither is known, which is the same value as the host's id.
            if (_myServerConnectionId != 0u) return _myServerConnectionId;
            if (BoltNetwork.IsServer) return 0u;
            try
            {
                if (BoltNetwork.Server != null && BoltNetwork.Server.ConnectionId != 0u)
                    return BoltNetwork.Server.ConnectionId;
            }
            catch { }
            return 0u;
        }

        public static bool IsUnitPossessedByLocalPlayer(Unit? unit)
        {
            if (unit == null) return false;
            uint myId = BoltNetwork.IsServer ? 0u : GetMyServerConnectionId();
            lock (ConnectionPossessedUnit)
            {
                // When the map has an entry for this peer, that entry alone decides, matching
                // either the local or the remote instance id. unit.api.IsPossessed is consulted
                // only when no entry exists.
                if (ConnectionPossessedUnit.TryGetValue(myId, out var mappedId))
                    return mappedId == unit.InstanceId ||
                           (unit.RemoteInstanceId != 0 && mappedId == unit.RemoteInstanceId);
            }
            try
            {
                return unit.api != null && unit.api.IsPossessed;
            }
            catch { return false; }
        }

        internal static void BindRemotePossessorPnu(PossessedNetworkUnit? pnu, Unit? unit)
        {
            if (pnu == null || unit == null) return;
            // For units the cavalry patches say to skip, the PossessedNetworkUnit is taken out of
            // possession instead of bound. Errors on exit are ignored.
            if (CavalryPossessionPatches.ShouldSkipPossessorPnuBind(unit))
            {
                try { pnu.OnExitPossession(unit); }
                catch { }
                return;
            }
            pnu.OnEnterPossession(unit);
        }

        internal static void UnbindPossessorPnu(Unit? unit)
        {
            // Does nothing for the host or an unknown possessor, because FindPossessorPnu returns
            // null for both.
            var pnu = FindPossessorPnu(unit);
            if (pnu == null) return;
            try { pnu.OnExitPossession(unit); }
            catch { }
        }

        /// <summary>重新绑定操控者的 PossessedNetworkUnit。</summary>
        internal static void RebindPossessorPnu(Unit? unit)
        {
            // Goes through BindRemotePossessorPnu, so the cavalry skip rule also applies when
            // rebinding.
            var pnu = FindPossessorPnu(unit);
            if (pnu == null) return;
            BindRemotePossessorPnu(pnu, unit);
        }

        private static PossessedNetworkUnit? FindPossessorPnu(Unit? unit)
        {
            if (unit == null || !BoltNetwork.IsRunning) return null;
            uint cid = GetPossessorConnectionId(unit);
            // The host (0) has no BoltConnection of its own and MaxValue means unknown, so both
            // give null.
            if (cid == 0u || cid == uint.MaxValue) return null;
            BoltConnection? conn = null;
            foreach (var c in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
            {
                if (c != null && c.ConnectionId == cid)
                {
                    conn = c;
                    break;
                }
            }
            // conn stays null when no connection matches, and it is passed on as is.
            return FindPossessedNetworkUnitByConnection(conn);
        }

        /// <summary>操控者连接 ID；未知返回 uint.MaxValue。</summary>
        public static uint GetPossessorConnectionId(Unit unit)
        {
            // Lookup order: possessor map by instance id, then by remote id, then a reverse scan
            // of the connection map, then the transform-sync receiver, then local possession.
            // uint.MaxValue marks unknown because 0 is the host.
            if (unit == null) return uint.MaxValue;
            lock (UnitPossessor)
            {
                if (UnitPossessor.TryGetValue((int)unit.InstanceId, out var cid))
                    return cid;
                if (unit.RemoteInstanceId != 0 && UnitPossessor.TryGetValue((int)unit.RemoteInstanceId, out cid))
                    return cid;
            }
            // The reverse scan is linear and returns the first connection whose unit id matches
            // either id of the unit.
            lock (ConnectionPossessedUnit)
            {
                foreach (var kv in ConnectionPossessedUnit)
                {
                    if (kv.Value == unit.InstanceId)
                        return kv.Key;
                    if (unit.RemoteInstanceId != 0 && kv.Value == unit.RemoteInstanceId)
                        return kv.Key;
                }
            }
            if (TryGetTransformReceiverConnection(unit.InstanceId, out uint receiverCid))
                return receiverCid;
            // Uses GetMyServerConnectionId with its fallback, unlike GetCachedLocalPossessedUnit.
            if (IsUnitPossessedByLocalPlayer(unit))
                return BoltNetwork.IsServer ? 0u : GetMyServerConnectionId();
            return uint.MaxValue;
        }

        internal static bool TryGetTransformReceiverConnection(int unitInstanceId, out uint connectionId)
        {
            connectionId = 0;
            return PossessedUnitTransformSync.TryGetReceiverConnection(unitInstanceId, out connectionId);
        }

        /// <summary>本机客户端：已附加操控接收端主动跟随。</summary>
        public static bool IsObservingPossessedUnit(Unit? unit)
        {
            return unit != null && PossessedUnitTransformSync.IsObserving(unit.InstanceId);
        }

        /// <summary>
        /// These dodge helpers forward to PossessedUnitTransformSync, passing the unit's InstanceId
        /// where only an id is needed.
        /// </summary>
        internal static void BeginHostDodgeOverride(Unit unit, float duration)
        {
            PossessedUnitTransformSync.BeginHostDodge(unit, duration);
        }

        /// <summary>宿主侧：是否处于主动闪避窗口内。</summary>
        internal static bool IsHostDodgeOverride(Unit unit)
        {
            return unit != null && PossessedUnitTransformSync.IsHostDodgeActive(unit.InstanceId);
        }

        internal static bool IsClientDodgeFollow(Unit unit)
        {
            return unit != null && PossessedUnitTransformSync.IsClientDodgeFollow(unit.InstanceId);
        }

        internal static void ApplyClientDodgeSnap(Unit unit, Vector3 pos, Quaternion rot, float duration)
        {
            PossessedUnitTransformSync.ApplyClientDodgeSnap(unit, pos, rot, duration);
        }

        /// <summary>任一玩家（含主机操控占位单位）已在操控该单位。</summary>
        public static bool IsUnitPossessedByAnyone(Unit? unit)
        {
            if (unit == null) return false;
            try
            {
                // Either the game's own possessed flag or a possessor entry under the instance id
                // counts. The remote id is not checked here, and exceptions give false.
                if (unit.api != null && unit.api.IsPossessed) return true;
                lock (UnitPossessor)
                    return UnitPossessor.ContainsKey((int)unit.InstanceId);
            }
            catch { return false; }
        }

        /// <summary>本机未操控，且该单位已被他人操控（用于显示「观察中」）。</summary>
        public static bool IsObservingOthersPossessedUnit(Unit? unit)
        {
            if (unit == null) return false;
            // Local possession is checked first, so the player's own unit is never reported as
            // observed.
            if (IsUnitPossessedByLocalPlayer(unit)) return false;
            if (IsUnitPossessedByAnyone(unit)) return true;
            return PossessedUnitTransformSync.IsObserving(unit.InstanceId);
        }

        /// <summary>变形后把玩家对旧单位的操控映射转移到新单位（操控者查表获取）。</summary>
        public static void TransferPossessionAfterTransform(Unit? oldUnit, Unit? newUnit)
        {
            // uint.MaxValue tells the next overload to look up the possessor from the old unit.
            TransferPossessionAfterTransform(oldUnit, newUnit, uint.MaxValue);
        }

        /// <summary>读取旧单位 InstanceId 后转移；forcedCid 为 uint.MaxValue 时查表。</summary>
        public static void TransferPossessionAfterTransform(Unit? oldUnit, Unit? newUnit, uint forcedCid)
        {
            // The old id is read up front inside try, since a dead unit may already be unusable.
            // It stays 0 if reading fails.
            int oldInstanceIdFromArg = 0;
            try
            {
                if (oldUnit != null)
                    oldInstanceIdFromArg = oldUnit.InstanceId;
            }
            catch { /* 死亡单位可能已失效 */ }
            TransferPossessionAfterTransform(oldUnit, newUnit, forcedCid, oldInstanceIdFromArg);
        }

        public static void TransferPossessionAfterTransform(Unit? oldUnit, Unit? newUnit, uint forcedCid, int oldInstanceId)
        {
            // Nothing happens without a new unit, outside a running session, or when old and new
            // are the same object.
            if (newUnit == null) return;
            if (!BoltNetwork.IsRunning) return;
            if (oldUnit != null && oldUnit == newUnit) return;

            uint cid = forcedCid;
            bool hasCid = (cid != uint.MaxValue);
            // A forced connection id wins. Otherwise the possessor is looked up from the old unit,
            // and when neither gives one the transfer is dropped with a warning.
            if (!hasCid && oldUnit != null)
            {
                cid = GetPossessorConnectionId(oldUnit);
                hasCid = (cid != uint.MaxValue);
            }
            if (!hasCid)
            {
                Debug.LogWarning($"[Caldalin] TransferPossessionAfterTransform: 找不到旧单位操控者 old={oldInstanceId}");
                return;
            }

            // 新单位 InstanceId 仍为 0 时推迟到后续帧。
            if (newUnit.InstanceId == 0)
            {
                // Right after the transform the new unit's InstanceId can still be 0, so the work
                // moves to a coroutine. If no runner is available, the transfer is skipped.
                Debug.LogWarning($"[Caldalin] TransferPossessionAfterTransform: newId=0，推迟");
                var runner = RunnerHolder.Ensure();
                if (runner != null)
                    runner.StartCoroutine(CoTransferPossessionAfterTransform(oldUnit, newUnit, cid, oldInstanceId));
                return;
            }

            // The maps move first, then receivers, observers, name plates and events are set up
            // for the new unit.
            ApplyTransferPossessionAfterTransform(oldUnit, newUnit, cid, oldInstanceId);
            FinishTransformPossession(newUnit, cid);
        }

        private static IEnumerator CoTransferPossessionAfterTransform(Unit? oldUnit, Unit newUnit, uint cid, int oldInstanceId)
        {
            // Polls once per frame for up to 90 frames. A destroyed new unit compares equal to
            // null under Unity's operator, which ends the coroutine.
            for (int i = 0; i < 90; i++)
            {
                if (newUnit == null)
                    yield break;
                if (newUnit.InstanceId != 0)
                    break;
                yield return null;
            }

            // After 90 frames without an id the transfer is abandoned with a warning.
            if (newUnit == null || newUnit.InstanceId == 0)
            {
                Debug.LogWarning($"[Caldalin] TransferPossessionAfterTransform: 新单位 InstanceId 仍为 0");
                yield break;
            }

            ApplyTransferPossessionAfterTransform(oldUnit, newUnit, cid, oldInstanceId);
            FinishTransformPossession(newUnit, cid);
        }

        private static void ApplyTransferPossessionAfterTransform(Unit? oldUnit, Unit newUnit, uint cid, int oldInstanceId)
        {
            if (newUnit == null) return;

            // The id captured before the transform is preferred; the live old unit is read only
            // when that id is 0.
            int oldId = oldInstanceId;
            if (oldId == 0 && oldUnit != null)
                oldId = oldUnit.InstanceId;

            int newInstanceId = newUnit.InstanceId;
            if (newInstanceId == 0)
            {
                Debug.LogWarning($"[Caldalin] TransferPossessionAfterTransform: newId=0，跳过映射写入");
                return;
            }

            // 移除旧单位的接收者
            if (oldUnit != null)
            {
                // The old unit's receivers, observers and name plate are torn down first. Its
                // remote-id possessor entry is removed when it differs from the old id.
                RemovePossessionTransformReceiver(oldUnit);
                PossessionNameOverhead.ClearPossessor(oldUnit);
                if (oldUnit.RemoteInstanceId != 0 && oldUnit.RemoteInstanceId != oldId)
                    lock (UnitPossessor) UnitPossessor.Remove((int)oldUnit.RemoteInstanceId);
            }

            // 清除旧单位上的操控映射。
            if (oldId != 0)
                ClearPossessionMaps(cid, oldId);

            // 为新单位写入操控映射
            lock (UnitPossessor) UnitPossessor[newInstanceId] = cid;
            // Overwriting the connection entry leaves this cid possessing only the new unit in
            // this map. The possessor peer (the host for cid 0, or the client whose id equals cid)
            // then enters the new unit locally.
            lock (ConnectionPossessedUnit) ConnectionPossessedUnit[cid] = newInstanceId;

            // 本机即操控者时进入新单位。
            if ((BoltNetwork.IsServer && cid == 0) ||
                (!BoltNetwork.IsServer && cid != 0 && cid == GetMyServerConnectionId()))
                TryLocalEnterUnit(newUnit);

            Debug.Log($"[Caldalin] TransferPossessionAfterTransform: old={oldId} -> new={newInstanceId} cid={cid}");
        }

        private static void FinishTransformPossession(Unit newUnit, uint cid)
        {
            if (newUnit == null || !BoltNetwork.IsRunning) return;
            try
            {
                // Both map entries are written again with the same values Apply wrote, which
                // changes nothing if they are still in place.
                lock (UnitPossessor) UnitPossessor[(int)newUnit.InstanceId] = cid;
                lock (ConnectionPossessedUnit) ConnectionPossessedUnit[cid] = (int)newUnit.InstanceId;

                // Client path: when another player possesses the unit, a mounted-override rider
                // gets a cavalry motion observer and any other unit gets a host possession
                // observer. Every client sets the name plate and skips the host-only steps below.
                if (!BoltNetwork.IsServer)
                {
                    if (cid != 0 && cid != GetMyServerConnectionId())
                    {
                        if (CavalryPossessionPatches.IsMountedOverrideRider(newUnit))
                        {
                            CavalryPossessionPatches.PrepareClientObserver(newUnit);
                            PossessedUnitTransformSync.AddClientPossessionMotionObserver(newUnit);
                        }
                        else
                            PossessedUnitTransformSync.AddHostPossessionObserver(newUnit);
                    }
                    PossessionNameOverhead.SetPossessor(newUnit, cid, null);
                    return;
                }

                // When the host possesses the unit itself, it sets the name plate, enters the unit
                // locally and runs host self-possession handling; no events are sent.
                if (cid == 0)
                {
                    PossessionNameOverhead.SetPossessor(newUnit, 0, null);
                    TryLocalEnterUnit(newUnit);
                    HandleHostSelfPossession(newUnit);
                }
                else
                {
                    // For a remote possessor the connection is found by a linear scan. Without
                    // one, no receiver or PossessedNetworkUnit binding is set up, but the name
                    // plate and events still go out.
                    BoltConnection? conn = null;
                    foreach (var c in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                    {
                        if (c != null && c.ConnectionId == cid) { conn = c; break; }
                    }
                    if (conn != null)
                    {
                        AddPossessionTransformReceiver(newUnit, conn);
                        ServiceLocator.GetService<INetworkUnitsManager>()?.OnEnterPossession(newUnit);
                        BindRemotePossessorPnu(FindPossessedNetworkUnitByConnection(conn), newUnit);
                    }
                    PossessionNameOverhead.SetPossessor(newUnit, cid, conn);

                    // Every connection, the possessor included, gets a UnitEnterPossessionEvent
                    // carrying the unit id and the cid as 4 BitConverter bytes. Failures on a
                    // single connection are ignored.
                    foreach (var c in BoltNetwork.Connections ?? Enumerable.Empty<BoltConnection>())
                    {
                        if (c == null) continue;
                        try
                        {
                            var ev = UnitEnterPossessionEvent.Create(c, PossessionReliability);
                            if (ev != null)
                            {
                                ev.UnitInstanceId = (int)newUnit.InstanceId;
                                ev.BinaryData = BitConverter.GetBytes(cid);
                                ev.Send();
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception aborts the rest of this step and is only logged.
                Debug.LogWarning($"[Caldalin] FinishTransformPossession: {e.Message}");
            }
        }

        private static Unit? GetTransformSyncUnit(Unit unit)
        {
            // For cavalry, the unit whose transform is synced can differ from the possessed unit,
            // and this returns that target.
            return CavalryPossessionPatches.GetPossessionSyncTarget(unit);
        }

        private static void AddPossessionTransformReceiver(Unit unit, BoltConnection conn)
        {
            // Mounted-override riders get no connection receiver; they get a motion observer only
            // when the cavalry patches say to observe via the mount. Other units add a receiver on
            // their sync target for this connection, and nothing is added when there is no target.
            if (CavalryPossessionPatches.IsMountedOverrideRider(unit))
            {
                if (CavalryPossessionPatches.ShouldClientObserveViaMount(unit))
                {
                    CavalryPossessionPatches.PrepareClientObserver(unit);
                    PossessedUnitTransformSync.AddClientPossessionMotionObserver(unit);
                }
            }
            else
            {
                var syncUnit = GetTransformSyncUnit(unit);
                if (syncUnit != null)
                    PossessedUnitTransformSync.AddReceiver(syncUnit, conn);
            }
        }

        private static void RemovePossessionTransformReceiver(Unit unit)
        {
            if (unit == null) return;
            // Clears tank state, restores any cavalry observer, and removes the receiver and host
            // observer for the unit. It then does the same for each member of its cavalry cluster,
            // so entries kept under other members' ids are removed too.
            TankPossessionSync.Clear(unit.InstanceId);
            CavalryPossessionPatches.RestoreClientObserver(unit);
            PossessedUnitTransformSync.RemoveReceiver(unit.InstanceId);
            PossessedUnitTransformSync.RemoveHostPossessionObserver(unit.InstanceId);
            var cluster = new List<Unit>(16);
            CavalryPossessionPatches.CollectCavalryCluster(unit, cluster);
            for (int i = 0; i < cluster.Count; i++)
            {
                var u = cluster[i];
                if (u == null) continue;
                PossessedUnitTransformSync.RemoveReceiver(u.InstanceId);
                PossessedUnitTransformSync.RemoveHostPossessionObserver(u.InstanceId);
            }
        }

        private static void RemovePossessionTransformReceiver(int unitInstanceId)
        {
            // The receiver under this id is removed even when the unit can no longer be found.
            // With a null unit the Unit overload returns at once, and lookup errors are ignored.
            PossessedUnitTransformSync.RemoveReceiver(unitInstanceId);
            try
            {
                var unit = ServiceLocator.GetService<INetworkUnitsManager>()?.GetUnitByInstanceId(unitInstanceId);
                RemovePossessionTransformReceiver(unit);
            }
            catch { }
        }

    }
}
