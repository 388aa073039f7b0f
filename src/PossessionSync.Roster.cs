/*
 * Keeps the host and its clients agreed on the player roster and on which connection controls
 * which unit. The host sends each client its connection id and a binary roster through
 * PlayerInfoEvent, with the PlayerName field marking the message kind. Clients decode the roster
 * in ApplyPlayerRoster and replace their name and team tables only when something differs.
 * Possession lives in two locked maps: UnitPossessor maps a unit instance id to a connection id,
 * and ConnectionPossessedUnit maps the reverse. Connection id 0 stands for the host and
 * uint.MaxValue for "no possessor". When a possessed unit is replaced by a transformed one,
 * possession moves to the new instance id, then observers, name plates and host broadcasts are
 * rebuilt for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Bolt;
using Caldalin;
using UnityEngine;
using Landfall.TABS;
using TFBGames;

namespace Caldalin
{
    internal static partial class PossessionSync
    {
        /// <summary>
        /// Host only. It sends an 8-byte payload, a fixed 4-byte header word followed by the
        /// connection id, tagged with the name "ID_SYNC". Id 0 is refused because 0 is the host's
        /// own id.
        /// </summary>
        internal static void SendIdSyncTo(BoltConnection dest, uint connectionId)
        {
            if (!BoltNetwork.IsServer || dest == null || connectionId == 0) return;
            float now = Time.realtimeSinceStartup;
            // Only the last id sent is remembered, and a repeat within 1.5 s of real time is
            // dropped. For example, id 5 sent at 10.0 s is skipped again at 11.0 s and sent again
            // at 11.6 s. Alternating between two ids is never throttled.
            if (_lastIdSyncId == connectionId && (now - _lastIdSyncAt) < 1.5f) return;
            _lastIdSyncId = connectionId;
            _lastIdSyncAt = now;
            // Exceptions from creating or sending the event are only logged. The throttle stamp
            // has already been set, so a failed send still blocks retries for 1.5 s.
            try
            {
                PlayerInfoEvent evt = PlayerInfoEvent.Create(dest, ReliabilityModes.ReliableOrdered);
                if (evt != null)
                {
                    byte[] payload = new byte[8];
                    BitConverter.GetBytes(0xCAFE0003u).CopyTo(payload, 0);
                    BitConverter.GetBytes(connectionId).CopyTo(payload, 4);
                    evt.BinaryData = payload;
                    evt.PlayerName = "ID_SYNC";
                    evt.Send();
                    UnityEngine.Debug.Log((string)string.Format("[Caldalin] 已向客机发送真实 ConnectionId={0}", connectionId));
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning((string)("[Caldalin] 发送 ID 回执失败: " + ex.Message));
            }
        }

        /// <summary>
        /// Resets all per-session player state. The host re-initializes its team mapping straight
        /// away. A client leaves the mapping empty until a roster arrives through
        /// ApplyPlayerRoster.
        /// </summary>
        internal static void ClearSessionPlayers()
        {
            ExcludedConnectionIds.Clear();
            _myServerConnectionId = 0u;
            // Takes the same lock as every other access to the name table, because it is read and
            // written under a lock elsewhere.
            lock (ConnectionIdToPlayerName)
            {
                ConnectionIdToPlayerName.Clear();
            }
            PlayerTeamMapping.Clear();
            if (BoltNetwork.IsServer)
            {
                PlayerTeamMapping.Initialize();
            }
        }

        /// <summary>
        /// Waits 0.4 s of real time, then checks again that this side is still a running server,
        /// since the session may have ended during the wait.
        /// </summary>
        private static IEnumerator DelayedBroadcastPlayerRoster()
        {
            yield return (object)new WaitForSecondsRealtime(0.4f);
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                BroadcastPlayerRoster();
            }
        }

        /// <summary>
        /// Throttles broadcasts. If the last send was under 0.75 s ago, at most one delayed flush
        /// is queued. Further calls in that window are absorbed while _rosterQueued stays true.
        /// With no coroutine runner available, the roster is sent immediately instead.
        /// </summary>
        internal static void BroadcastPlayerRoster()
        {
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || BoltNetwork.Connections == null)
            {
                return;
            }
            if (Time.realtimeSinceStartup - _lastRosterSent < 0.75f)
            {
                if (!_rosterQueued)
                {
                    _rosterQueued = true;
                    GameModeSwitchPatches.CoroutineRunner runner = GameModeSwitchPatches.GetCoroutineRunner();
                    if (runner != null)
                    {
                        runner.StartCoroutine(FlushQueuedRoster());
                    }
                    else
                    {
                        SendRosterNow();
                    }
                }
            }
            else
            {
                SendRosterNow();
            }
        }

        /// <summary>
        /// The 0.8 s wait is longer than the 0.75 s throttle window. The flag is cleared before the
        /// server check, so a stopped session does not leave the queue stuck as pending.
        /// </summary>
        private static IEnumerator FlushQueuedRoster()
        {
            yield return (object)new WaitForSecondsRealtime(0.8f);
            _rosterQueued = false;
            if (BoltNetwork.IsServer && BoltNetwork.IsRunning)
            {
                SendRosterNow();
            }
        }

        /// <summary>
        /// Sends now with no throttle check. Callers decide timing, and the timestamp recorded here
        /// drives BroadcastPlayerRoster's window.
        /// </summary>
        private static void SendRosterNow()
        {
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || BoltNetwork.Connections == null)
            {
                return;
            }
            _lastRosterSent = Time.realtimeSinceStartup;
            // Records the host's name before any payload is built, so the id-0 entry has a name
            // whenever one can be resolved.
            EnsureHostNameRecorded();
            BoltConnection[] conns;
            // Copies the connections into an array so that sends cannot disturb the enumeration.
            // If copying throws, the whole broadcast is skipped for this call.
            try { conns = System.Linq.Enumerable.ToArray<BoltConnection>(BoltNetwork.Connections); }
            catch { return; }
            // Excluded connections get nothing. Every other connection receives the roster,
            // followed by room-mode, campaign and placement state.
            foreach (var conn in conns)
            {
                if (conn == null || ExcludedConnectionIds.Contains(conn.ConnectionId))
                {
                    continue;
                }
                SendPlayerRosterTo(conn);
                GameRoomModeState.SendToConnection(conn);
                CampaignModeSystem.SendToConnection(conn);
                PlacementHostUIPatches.SendToConnection(conn);
            }
        }

        /// <summary>
        /// Builds a fresh payload for each destination. Each send therefore calls NextStateVersion
        /// once. Failures are logged and do not stop the loop in SendRosterNow.
        /// </summary>
        private static void SendPlayerRosterTo(BoltConnection dest)
        {
            if (!BoltNetwork.IsServer || dest == null) return;
            try
            {
                PlayerInfoEvent evt = PlayerInfoEvent.Create(dest, ReliabilityModes.ReliableOrdered);
                if (evt != null)
                {
                    evt.PlayerName = "PLAYER_ROSTER";
                    evt.BinaryData = BuildPlayerRosterPayload();
                    evt.Send();
                    UnityEngine.Debug.Log((string)string.Format("[Caldalin] 已向客机 {0} 发送玩家名单", dest.ConnectionId));
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning((string)("[Caldalin] 发送玩家名单失败: " + ex.Message));
            }
        }

        /// <summary>
        /// Fills id 0 only when it has no name yet, so an existing host name is never overwritten
        /// here.
        /// </summary>
        private static void EnsureHostNameRecorded()
        {
            if (BoltNetwork.IsServer && string.IsNullOrEmpty(GetPlayerNameFromEvent(0u)))
            {
                SetPlayerNameFromEvent(0u, GetLocalHostDisplayName());
            }
        }

        /// <summary>
        /// These strings are the PlayerName tags of the protocol messages. A name equal to one of
        /// them is never stored as a player name, whether it arrives in a roster or an event.
        /// </summary>
        private static bool IsReservedPlayerName(string name)
        {
            return name == "MAP_START" || name == "ID_SYNC" || name == "PLAYER_ROSTER" ||
                   name == "ROOM_MODE" || name == "BUDGET_SYNC" || name == "CAMP_STATE";
        }

        /// <summary>
        /// Layout: a 4-byte header word and a 4-byte entry count, then for each entry a 4-byte
        /// connection id, a 1-byte team and a 4-byte name length followed by the UTF-8 name bytes,
        /// then a trailing 4-byte state version. The host entry is added first, and every listed
        /// connection that is not excluded follows it.
        /// </summary>
        private static byte[] BuildPlayerRosterPayload()
        {
            var entries = new List<(uint, string, byte)>();
            var seen = new HashSet<uint>();
            AddRosterEntry(0u, GetPlayerNameFromEvent(0u), entries, seen);
            if (BoltNetwork.Connections != null)
            {
                foreach (BoltConnection conn in BoltNetwork.Connections)
                {
                    if (conn != null && !ExcludedConnectionIds.Contains(conn.ConnectionId))
                    {
                        AddRosterEntry(conn.ConnectionId, GetPlayerNameFromEvent(conn.ConnectionId), entries, seen);
                    }
                }
            }
            // The 8 covers the header and count, and each entry adds 9 bytes plus its name.
            // Example: host "Ann" (3 bytes) and one client "Bo" (2 bytes) give 8 + 12 + 11 = 31,
            // so the array is 35 bytes with the version at offset 31.
            int payloadSize = 8;
            var encodedNames = new List<byte[]>(entries.Count);
            foreach (var entry in entries)
            {
                // A null name is encoded as zero bytes. The receiver then substitutes a default
                // label.
                byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(entry.Item2 ?? "");
                encodedNames.Add(nameBytes);
                payloadSize += 4 + 1 + 4 + nameBytes.Length;
            }

            byte[] data = new byte[payloadSize + 4];
            int offset = 0;
            // The version goes at offset payloadSize, just past the last entry. It is written
            // first because the forward offset never reaches that position.
            BitConverter.GetBytes(PlayerTeamMapping.NextStateVersion()).CopyTo(data, payloadSize);
            BitConverter.GetBytes(0xCAFE0008u).CopyTo(data, offset); offset += 4;
            BitConverter.GetBytes(entries.Count).CopyTo(data, offset); offset += 4;
            for (int i = 0; i < entries.Count; i++)
            {
                BitConverter.GetBytes(entries[i].Item1).CopyTo(data, offset); offset += 4;
                data[offset] = entries[i].Item3; offset++;
                BitConverter.GetBytes(encodedNames[i].Length).CopyTo(data, offset); offset += 4;
                encodedNames[i].CopyTo(data, offset); offset += encodedNames[i].Length;
            }
            return data;
        }

        /// <summary>
        /// Decodes BuildPlayerRosterPayload's layout. The header word is skipped, not checked.
        /// Results are collected in local dictionaries, so any malformed entry returns before
        /// shared state is touched. Counts outside 0..64 reject the whole payload.
        /// </summary>
        internal static void ApplyPlayerRoster(byte[] data)
        {
            if (data == null || data.Length < 8) return;
            int offset = 4;
            int count = BitConverter.ToInt32(data, offset); offset += 4;
            if (count < 0 || count > 64) return;

            var rosterNames = new Dictionary<uint, string>();
            var rosterTeams = new Dictionary<uint, Team>();
            for (int i = 0; i < count; i++)
            {
                // 9 bytes are the minimum for an entry header: a 4-byte id, a 1-byte team and a
                // 4-byte name length.
                if (offset + 9 > data.Length) return;
                uint connectionId = BitConverter.ToUInt32(data, offset); offset += 4;
                byte team = data[offset]; offset += 1;
                int nameLength = BitConverter.ToInt32(data, offset); offset += 4;
                if (nameLength < 0 || offset + nameLength > data.Length) return;
                string name = System.Text.Encoding.UTF8.GetString(data, offset, nameLength);
                offset += nameLength;
                // Reserved names are dropped after their bytes are consumed, so the offset stays
                // aligned for the next entry.
                if (IsReservedPlayerName(name))
                {
                    continue;
                }
                // An empty name becomes a fixed label for the host (id 0), or a label built from
                // the connection id for anyone else.
                if (string.IsNullOrEmpty(name))
                {
                    name = connectionId == 0 ? "主机" : string.Format("玩家{0}", connectionId);
                }
                // When the same connection id appears twice, the later entry wins for both name
                // and team.
                rosterNames[connectionId] = name;
                rosterTeams[connectionId] = (Team)team;
            }
            // The version is read only if 4 bytes remain after the entries, so an older payload
            // without a version passes 0. If AcceptStateVersion rejects it, the roster's team
            // bytes are discarded and each listed player keeps its current team, or the
            // GetPlayerTeam value when it has no current team.
            bool newerTeams = PlayerTeamMapping.AcceptStateVersion(offset + 4 <= data.Length ? BitConverter.ToUInt32(data, offset) : 0u);
            var currentTeams = PlayerTeamMapping.GetAllPlayerTeams();
            if (!newerTeams)
            {
                rosterTeams = new Dictionary<uint, Team>();
                foreach (uint cid in rosterNames.Keys)
                {
                    rosterTeams[cid] = currentTeams.TryGetValue(cid, out Team currentTeam) ? currentTeam : PlayerTeamMapping.GetPlayerTeam(cid);
                }
            }
            // A team change counts as either a different number of players or any listed player
            // whose team differs from the current mapping.
            bool teamChanged = rosterTeams.Count != currentTeams.Count ||
                               rosterTeams.Any(kv => !currentTeams.TryGetValue(kv.Key, out Team t) || t != kv.Value);

            lock (ConnectionIdToPlayerName)
            {
                // Equal counts plus every roster key found with an ordinal-equal name means the
                // tables are identical. If the teams are also unchanged, the method returns
                // without refreshing name plates.
                if (ConnectionIdToPlayerName.Count == rosterNames.Count)
                {
                    bool same = true;
                    foreach (var kv in rosterNames)
                    {
                        if (!ConnectionIdToPlayerName.TryGetValue(kv.Key, out string cur) || !string.Equals(cur, kv.Value, StringComparison.Ordinal))
                        {
                            same = false;
                            break;
                        }
                    }
                    if (same && !teamChanged)
                    {
                        return;
                    }
                }
            }

            // Teams are replaced before names. The name table is then rebuilt whole, so players
            // missing from the roster lose their names.
            PlayerTeamMapping.ReplaceFromRoster(rosterTeams);
            lock (ConnectionIdToPlayerName)
            {
                ConnectionIdToPlayerName.Clear();
                foreach (var kv in rosterNames)
                {
                    ConnectionIdToPlayerName[kv.Key] = kv.Value;
                }
            }
            UnityEngine.Debug.Log((string)string.Format("[Caldalin] 已同步玩家名单 人数={0}", rosterNames.Count));
            PossessionNameOverhead.RefreshAllNamePlates();
        }

        /// <summary>
        /// Excluded connections are ignored. Otherwise the name overwrites any previous one, and
        /// every name plate is redrawn.
        /// </summary>
        public static void SetPlayerNameFromEvent(uint connectionId, string playerName)
        {
            // 跳过 reserved 名字（MAP_START 等是协议事件,不该变玩家名)
            if (string.IsNullOrEmpty(playerName) || IsReservedPlayerName(playerName)) return;
            if (ExcludedConnectionIds.Contains(connectionId)) return;
            lock (ConnectionIdToPlayerName)
            {
                ConnectionIdToPlayerName[connectionId] = playerName;
            }
            PossessionNameOverhead.RefreshAllNamePlates();
        }

        /// <summary>
        /// Caches the result per rendered frame. The first call in a frame does the lookup, and
        /// later calls in that frame return the same result, null included. The host looks up id 0,
        /// a client its stored server id.
        /// </summary>
        public static Unit GetCachedLocalPossessedUnit()
        {
            int frame = UnityEngine.Time.frameCount;
            if (frame == _cachedLocalPossessedFrame)
            {
                return _cachedLocalPossessedUnit;
            }
            _cachedLocalPossessedFrame = frame;
            _cachedLocalPossessedUnit = null;

            uint cid = !BoltNetwork.IsServer ? _myServerConnectionId : 0u;
            int instId;
            lock (ConnectionPossessedUnit)
            {
                if (!ConnectionPossessedUnit.TryGetValue(cid, out instId) || instId == 0)
                {
                    return null;
                }
            }

            try
            {
                // Tries the local instance id first, then the remote instance id. Any exception
                // leaves the frame's cached result null.
                INetworkUnitsManager mgr = ServiceLocator.GetService<INetworkUnitsManager>();
                Unit result = mgr?.GetUnitByInstanceId(instId);
                if ((object)result == null)
                {
                    result = mgr?.GetUnitByRemoteInstanceId(instId);
                }
                _cachedLocalPossessedUnit = result;
            }
            catch
            {
            }
            return _cachedLocalPossessedUnit;
        }

        /// <summary>
        /// Ignores 0 and unchanged ids, so name plates are refreshed only when the id actually
        /// changes.
        /// </summary>
        public static void SetMyServerConnectionId(uint id) {
            if (id != 0 && _myServerConnectionId != id) {
                _myServerConnectionId = id;
                Debug.Log(string.Format("[Caldalin] 客户端 ID 已更新: {0}", _myServerConnectionId));
                PossessionNameOverhead.RefreshAllNamePlates();
            }
        }

        /// <summary>
        /// Resolution order: the stored id, then 0 on the host, then the server connection's own
        /// id. The result is 0 if none applies or the lookup throws.
        /// </summary>
        public static uint GetMyServerConnectionId() {
            if (_myServerConnectionId != 0) return _myServerConnectionId;
            if (BoltNetwork.IsServer) return 0;
            try {
                if (BoltNetwork.Server != null && BoltNetwork.Server.ConnectionId != 0)
                    return BoltNetwork.Server.ConnectionId;
            } catch { }
            return 0;
        }

        /// <summary>
        /// If the possession map has an entry for this side's id, that entry alone decides the
        /// answer: a match on the instance id, or on a nonzero remote instance id. The game's own
        /// IsPossessed flag is consulted only when there is no entry.
        /// </summary>
        public static bool IsUnitPossessedByLocalPlayer(Unit unit) {
            if (unit == null) return false;
            uint myCid = BoltNetwork.IsServer ? 0 : GetMyServerConnectionId();
            lock (ConnectionPossessedUnit) {
                if (ConnectionPossessedUnit.TryGetValue(myCid, out var instId))
                    return instId == unit.InstanceId ||
                           (unit.RemoteInstanceId != 0 && instId == unit.RemoteInstanceId);
            }
            try {
                return unit.api != null && unit.api.IsPossessed;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// When the cavalry rule says to skip binding, the possessor unit is explicitly exited
        /// instead. Its exceptions are ignored so the skip cannot throw. Otherwise it enters
        /// possession of the unit.
        /// </summary>
        internal static void BindRemotePossessorPnu(PossessedNetworkUnit pnu, Unit unit)
        {
            if (pnu == null || unit == null)
            {
                return;
            }
            if (CavalryPossessionPatches.ShouldSkipPossessorPnuBind(unit))
            {
                try
                {
                    pnu.OnExitPossession(unit);
                }
                catch
                {
                }
                return;
            }
            pnu.OnEnterPossession(unit);
        }

        /// <summary>
        /// Does nothing when the unit has no remote possessor. Exit failures are swallowed.
        /// </summary>
        internal static void UnbindPossessorPnu(Unit unit)
        {
            PossessedNetworkUnit pnu = FindPossessorPnu(unit);
            if (pnu == null)
            {
                return;
            }
            try
            {
                pnu.OnExitPossession(unit);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs BindRemotePossessorPnu again, so the cavalry skip rule is re-evaluated for the
        /// unit's current state.
        /// </summary>
        internal static void RebindPossessorPnu(Unit unit)
        {
            PossessedNetworkUnit pnu = FindPossessorPnu(unit);
            if (pnu != null)
            {
                BindRemotePossessorPnu(pnu, unit);
            }
        }

        /// <summary>
        /// Ids 0 (host) and uint.MaxValue (none) return null, because only a remote connection is
        /// looked up here. A possessor id with no matching live connection passes null on to
        /// FindPossessedNetworkUnitByConnection.
        /// </summary>
        private static PossessedNetworkUnit FindPossessorPnu(Unit unit)
        {
            if (unit == null || !BoltNetwork.IsRunning)
            {
                return null;
            }
            uint conn = GetPossessorConnectionId(unit);
            if (conn == 0U || conn == uint.MaxValue)
            {
                return null;
            }
            BoltConnection target = null;
            foreach (BoltConnection item in BoltNetwork.Connections ?? System.Linq.Enumerable.Empty<BoltConnection>())
            {
                if (item != null && item.ConnectionId == conn)
                {
                    target = item;
                    break;
                }
            }
            return FindPossessedNetworkUnitByConnection(target);
        }

        /// <summary>
        /// Lookup order: UnitPossessor by instance id, then by remote instance id, then a reverse
        /// scan of ConnectionPossessedUnit, then the transform-sync receiver registry, and finally
        /// local possession. uint.MaxValue means no possessor was found. Each lock is taken and
        /// released in turn, never nested.
        /// </summary>
        public static uint GetPossessorConnectionId(Unit unit) {
            if (unit == null) return uint.MaxValue;
            lock (UnitPossessor) {
                if (UnitPossessor.TryGetValue(unit.InstanceId, out var c)) return c;
                if (unit.RemoteInstanceId != 0 && UnitPossessor.TryGetValue(unit.RemoteInstanceId, out c)) return c;
            }
            lock (ConnectionPossessedUnit) {
                foreach (var kv in ConnectionPossessedUnit) {
                    if (kv.Value == unit.InstanceId ||
                        (unit.RemoteInstanceId != 0 && kv.Value == unit.RemoteInstanceId))
                        return kv.Key;
                }
            }
            if (TryGetTransformReceiverConnection(unit.InstanceId, out uint sub))
            {
                return sub;
            }
            // Local possession maps to id 0 on the host, or to this client's server id.
            if (IsUnitPossessedByLocalPlayer(unit))
                return BoltNetwork.IsServer ? 0u : GetMyServerConnectionId();
            return uint.MaxValue;
        }

        internal static bool TryGetTransformReceiverConnection(int unitInstanceId, out uint connectionId)
        {
            connectionId = 0;
            return PossessionSync.PossessedUnitTransformSync.TryGetReceiverConnection(unitInstanceId, out connectionId);
        }

        /// <summary>
        /// Asks the transform sync whether this side is observing the unit, keyed by its local
        /// instance id only.
        /// </summary>
        public static bool IsObservingPossessedUnit(Unit unit) {
            if (unit == null) return false;
            return PossessionSync.PossessedUnitTransformSync.IsObserving(unit.InstanceId);
        }

        /// <summary>
        /// The host-dodge and client-dodge helpers below forward to the transform sync. The queries
        /// treat a null unit as false.
        /// </summary>
        internal static void BeginHostDodgeOverride(Unit unit, float duration)
        {
            PossessionSync.PossessedUnitTransformSync.BeginHostDodge(unit, duration);
        }

        internal static bool IsHostDodgeOverride(Unit unit)
        {
            return unit != null && PossessionSync.PossessedUnitTransformSync.IsHostDodgeActive(unit.InstanceId);
        }

        internal static bool IsClientDodgeFollow(Unit unit)
        {
            return unit != null && PossessionSync.PossessedUnitTransformSync.IsClientDodgeFollow(unit.InstanceId);
        }

        internal static void ApplyClientDodgeSnap(Unit unit, UnityEngine.Vector3 pos, UnityEngine.Quaternion rot, float duration)
        {
            PossessionSync.PossessedUnitTransformSync.ApplyClientDodgeSnap(unit, pos, rot, duration);
        }

        /// <summary>
        /// True if the game reports the unit as possessed or UnitPossessor holds its instance id.
        /// Unlike GetPossessorConnectionId, the remote instance id is not checked. Exceptions give
        /// false.
        /// </summary>
        public static bool IsUnitPossessedByAnyone(Unit unit)
        {
            if (unit == null)
            {
                return false;
            }
            try
            {
                if (unit.api != null && unit.api.IsPossessed)
                {
                    return true;
                }
                lock (UnitPossessor)
                {
                    return UnitPossessor.ContainsKey(unit.InstanceId);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Order matters. The local player's own unit is excluded first, so it is never reported as
        /// observed. Any other possession then counts, and finally an active transform-sync
        /// observation.
        /// </summary>
        public static bool IsObservingOthersPossessedUnit(Unit unit)
        {
            if (unit == null)
            {
                return false;
            }

            if (IsUnitPossessedByLocalPlayer(unit))
            {
                return false;
            }

            if (IsUnitPossessedByAnyone(unit))
            {
                return true;
            }

            return PossessionSync.PossessedUnitTransformSync.IsObserving(unit.InstanceId);
        }

        /// <summary>
        /// uint.MaxValue as forcedCid means the possessor is taken from the old unit.
        /// </summary>
        public static void TransferPossessionAfterTransform(Unit oldUnit, Unit newUnit) => TransferPossessionAfterTransform(oldUnit, newUnit, uint.MaxValue);
        public static void TransferPossessionAfterTransform(Unit oldUnit, Unit newUnit, uint forcedCid) {
            int oldInstanceId = 0;
            // The old instance id is read once, inside a guard. A failure leaves 0, and
            // ApplyTransferPossessionAfterTransform then falls back to oldUnit.InstanceId.
            try { if (oldUnit != null) oldInstanceId = oldUnit.InstanceId; } catch { }
            TransferPossessionAfterTransform(oldUnit, newUnit, forcedCid, oldInstanceId);
        }
        /// <summary>
        /// Stops if no possessor can be resolved. When the new unit has no instance id yet, the
        /// transfer is deferred to a coroutine. If there is no runner, the deferred transfer does
        /// not happen.
        /// </summary>
        public static void TransferPossessionAfterTransform(Unit oldUnit, Unit newUnit, uint forcedCid, int oldInstanceId) {
            if (newUnit == null || !BoltNetwork.IsRunning) return;
            if (oldUnit != null && oldUnit == newUnit) return;

            uint cid = forcedCid;
            bool hasCid = cid != uint.MaxValue;
            if (!hasCid && oldUnit != null) {
                cid = GetPossessorConnectionId(oldUnit);
                hasCid = cid != uint.MaxValue;
            }
            if (!hasCid) {
                Debug.LogWarning(string.Format("[Caldalin] TransferPossessionAfterTransform: 找不到旧单位操控者 old={0}", oldInstanceId));
                return;
            }

            if (newUnit.InstanceId == 0) {
                Debug.LogWarning("[Caldalin] TransferPossessionAfterTransform: newId=0，推迟");
                PossessionOverheadRunner runner = PossessionSync.RunnerHolder.Ensure();
                if (runner != null) runner.StartCoroutine(CoTransferPossessionAfterTransform(oldUnit, newUnit, cid, oldInstanceId));
                return;
            }

            ApplyTransferPossessionAfterTransform(oldUnit, newUnit, cid, oldInstanceId);
            FinishTransformPossession(newUnit, cid);
        }

        /// <summary>
        /// Polls once per frame for up to 90 frames, about 1.5 s at 60 fps, until the new unit gets
        /// an instance id. It gives up if the unit becomes null or the id is still 0.
        /// </summary>
        private static System.Collections.IEnumerator CoTransferPossessionAfterTransform(Unit oldUnit, Unit newUnit, uint cid, int oldInstanceId) {
            for (int i = 0; i < 90; i++) {
                if (newUnit == null) yield break;
                if (newUnit.InstanceId != 0) break;
                yield return null;
            }
            if (newUnit == null || newUnit.InstanceId == 0) {
                Debug.LogWarning("[Caldalin] TransferPossessionAfterTransform: 新单位 InstanceId 仍为 0");
                yield break;
            }
            ApplyTransferPossessionAfterTransform(oldUnit, newUnit, cid, oldInstanceId);
            FinishTransformPossession(newUnit, cid);
        }

        /// <summary>
        /// Moves the mappings. The passed old id is preferred, and oldUnit.InstanceId is used when
        /// it is 0. The old unit's receiver, name plate and a distinct remote-id entry are removed,
        /// the old maps are cleared, and then both directions are written for the new id.
        /// </summary>
        private static void ApplyTransferPossessionAfterTransform(Unit oldUnit, Unit newUnit, uint cid, int oldInstanceId) {
            if (newUnit == null) return;
            int oldId = oldInstanceId;
            if (oldId == 0 && oldUnit != null) oldId = oldUnit.InstanceId;
            int newId = newUnit.InstanceId;
            if (newId == 0) {
                Debug.LogWarning("[Caldalin] TransferPossessionAfterTransform: newId=0，跳过映射写入");
                return;
            }

            if (oldUnit != null) {
                RemovePossessionTransformReceiver(oldUnit);
                PossessionNameOverhead.ClearPossessor(oldUnit);
                if (oldUnit.RemoteInstanceId != 0 && oldUnit.RemoteInstanceId != oldId) {
                    lock (UnitPossessor) UnitPossessor.Remove(oldUnit.RemoteInstanceId);
                }
            }
            if (oldId != 0)
            {
                ClearPossessionMaps(cid, oldId);
            }

            lock (UnitPossessor) UnitPossessor[newId] = cid;
            lock (ConnectionPossessedUnit) ConnectionPossessedUnit[cid] = newId;

            // Enters the new unit locally only when the possessor is this side's own player: id 0
            // on the host, or the matching nonzero id on a client.
            if ((BoltNetwork.IsServer && cid == 0u) || (!BoltNetwork.IsServer && cid != 0 && cid == GetMyServerConnectionId()))
            {
                TryLocalEnterUnit(newUnit);
            }
            UnityEngine.Debug.Log(string.Format("[Caldalin] TransferPossessionAfterTransform: old={0} -> new={1} cid={2}", oldId, newId, cid));
        }

        /// <summary>
        /// Runs after Apply and writes the maps again. On a client, another player's unit gets an
        /// observer: mounted override riders use the motion observer, other units the
        /// host-possession observer. On the host, a remote possessor gets its transform receiver,
        /// manager entry and possessor binding, and then every connection is told about the new
        /// unit.
        /// </summary>
        private static void FinishTransformPossession(Unit newUnit, uint cid) {
            if (newUnit == null || !BoltNetwork.IsRunning) return;
            try {
                lock (UnitPossessor) UnitPossessor[newUnit.InstanceId] = cid;
                lock (ConnectionPossessedUnit) ConnectionPossessedUnit[cid] = newUnit.InstanceId;

                if (!BoltNetwork.IsServer) {
                    if (cid != 0u && cid != GetMyServerConnectionId()) {
                        if (CavalryPossessionPatches.IsMountedOverrideRider(newUnit)) {
                            CavalryPossessionPatches.PrepareClientObserver(newUnit);
                            PossessionSync.PossessedUnitTransformSync.AddClientPossessionMotionObserver(newUnit);
                        } else {
                            PossessionSync.PossessedUnitTransformSync.AddHostPossessionObserver(newUnit);
                        }
                    }
                    PossessionNameOverhead.SetPossessor(newUnit, cid, null);
                    return;
                }

                // Host Server Logic
                if (cid == 0u) {
                    PossessionNameOverhead.SetPossessor(newUnit, 0u, null);
                    TryLocalEnterUnit(newUnit);
                    HandleHostSelfPossession(newUnit);
                    return;
                }

                BoltConnection conn = null;
                foreach (var c in BoltNetwork.Connections ?? System.Linq.Enumerable.Empty<BoltConnection>()) {
                    if (c != null && c.ConnectionId == cid) { conn = c; break; }
                }
                // If the possessor's connection is no longer present, the binding steps are
                // skipped, but the name plate and the broadcast still happen, with a null
                // connection.
                if (conn != null) {
                    AddPossessionTransformReceiver(newUnit, conn);
                    INetworkUnitsManager mgr = ServiceLocator.GetService<INetworkUnitsManager>();
                    mgr?.OnEnterPossession(newUnit);
                    BindRemotePossessorPnu(FindPossessedNetworkUnitByConnection(conn), newUnit);
                }
                
                PossessionNameOverhead.SetPossessor(newUnit, cid, conn);
                // Each connection gets the new instance id and the 4-byte possessor id. A failed
                // send is ignored so the remaining connections are still notified.
                foreach (BoltConnection c in BoltNetwork.Connections ?? System.Linq.Enumerable.Empty<BoltConnection>()) {
                    if (c != null) {
                        try {
                            UnitEnterPossessionEvent enterEvt = UnitEnterPossessionEvent.Create(c, PossessionReliability);
                            if (enterEvt != null) {
                                enterEvt.UnitInstanceId = newUnit.InstanceId;
                                enterEvt.BinaryData = BitConverter.GetBytes(cid);
                                enterEvt.Send();
                            }
                        } catch { }
                    }
                }
            } catch (Exception ex) { Debug.LogWarning("[Caldalin] FinishTransformPossession: " + ex.Message); }
        }

        private static Unit GetTransformSyncUnit(Unit unit)
        {
            return CavalryPossessionPatches.GetPossessionSyncTarget(unit);
        }

        /// <summary>
        /// A mounted override rider gets a client motion observer only when
        /// ShouldClientObserveViaMount allows it, and otherwise nothing. Other units register the
        /// cavalry-chosen sync target as the receiver for the connection, and a null target adds
        /// nothing.
        /// </summary>
        private static void AddPossessionTransformReceiver(Unit unit, BoltConnection conn)
        {
            if (CavalryPossessionPatches.IsMountedOverrideRider(unit))
            {
                if (CavalryPossessionPatches.ShouldClientObserveViaMount(unit))
                {
                    CavalryPossessionPatches.PrepareClientObserver(unit);
                    PossessionSync.PossessedUnitTransformSync.AddClientPossessionMotionObserver(unit);
                }
            }
            else
            {
                Unit syncTarget = GetTransformSyncUnit(unit);
                if (syncTarget != null)
                    PossessionSync.PossessedUnitTransformSync.AddReceiver(syncTarget, conn);
            }
        }
    }
}
