/*
 * Keeps possession of units in step between a Photon Bolt host and its clients by patching the
 * game's possession controller and its enter/exit senders. On the host (server and not also a
 * client), entering or exiting possession is handled locally. That means updating the possessor
 * maps and nameplate, restoring AI and transform sync, and broadcasting the change to every
 * connection. On a client, enter and exit are sent to the server as events carrying a shared unit
 * ID and the sender's connection ID. Inside this file, connection ID 0 stands for the host. The
 * shared flag _inheritTransformPossession suppresses exit handling while possession moves from a
 * unit to its replacement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using System.Text;
using TFBGames;
using UnityEngine;
using I2.Loc;
using BoltNetwork = Photon.Bolt.BoltNetwork;

namespace Caldalin
{
    internal static partial class PossessionSync
    {
        /// <summary>
        /// Prefix for OnExitPossession: when m_possessedUnit is set, a stopped client clears it,
        /// and a pure host clears it and handles its own exit instead of the original logic.
        /// When m_possessedUnit is null the original logic runs.
        /// </summary>
        private static bool OnExitPossessionPrefix(PossessedNetworkUnitController __instance, bool __runOriginal)
        {
            try
            {
                // The unit is read into a local before the field is cleared, so the branches below
                // can still pass it on.
                Unit myUnit = __instance.m_possessedUnit;
                // With nothing possessed, the return value true lets the patched method run
                // unchanged.
                if (myUnit == null)
                {
                    return true;
                }

                // A client whose network is no longer running only clears the field and skips the
                // patched method.
                if (BoltNetwork.IsClient && !BoltNetwork.IsRunning)
                {
                    __instance.m_possessedUnit = null;
                    __runOriginal = false;
                    return false;
                }

                // A pure host clears the field and runs its own exit handling instead of the
                // patched method. A connected client falls through, and the patched method runs.
                if (BoltNetwork.IsServer && !BoltNetwork.IsClient)
                {
                    __instance.m_possessedUnit = null;
                    HandleHostSelfExit(myUnit);
                    __runOriginal = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // If anything throws, the method falls back to returning true, so the patched
                // method still runs.
                UnityEngine.Debug.LogWarning("[Caldalin] OnExitPossessionPrefix 异常: " + ex.Message);
            }
            return true;
        }

        private static void OnExitPossessionPostfix(PossessedNetworkUnitController __instance)
        {
            try
            {
                // This only logs. A null unit here means the patched method has already cleared
                // the possessed unit.
                Unit myUnit = __instance.m_possessedUnit;
                if (myUnit == null)
                {
                    UnityEngine.Debug.Log(string.Format("[Caldalin] PossessionSync OnExitPossessionPostfix: 原版逻辑执行完成，unit已清空 IsServer={0}, IsClient={1}",
                        BoltNetwork.IsServer, BoltNetwork.IsClient));
                    return;
                }
                UnityEngine.Debug.Log(string.Format("[Caldalin] PossessionSync OnExitPossessionPostfix: 原版逻辑执行完成 unit={0}, RemoteInstanceId={1}, IsServer={2}, IsClient={3}",
                    myUnit.InstanceId, myUnit.RemoteInstanceId, BoltNetwork.IsServer, BoltNetwork.IsClient));
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] OnExitPossessionPostfix 异常: " + ex.Message);
            }
        }

        /// <summary>
        /// 客户端附身/退出：InstanceId 是本地自增 ID，跨主客机不一致。
        /// 网络层统一使用 RemoteInstanceId（主机侧 InstanceId）作为在线游戏 ID，
        /// 这样主机创建的单位才能在客户端通过 GetOnlineNetworkUnit 正确匹配。
        /// </summary>
        private static int GetPossessionNetworkUnitId(Unit unit)
        {
            // Null gives 0, the same value an unset unit ID has elsewhere in this file.
            if (unit == null)
            {
                return 0;
            }

            // Only a client swaps in RemoteInstanceId, and only when it is non-zero. Example: a
            // client unit with InstanceId 57 and RemoteInstanceId 12 gives 12. With
            // RemoteInstanceId 0 it gives 57. The host always gives its own InstanceId.
            if (BoltNetwork.IsClient)
            {
                int remoteId = unit.RemoteInstanceId;
                if (remoteId != 0)
                {
                    return remoteId;
                }
            }

            return unit.InstanceId;
        }

        private static bool SendEnterPossessionPrefix(Unit unit, bool __runOriginal)
        {
            // The method returns false on every path, so the patched send never runs and this
            // method is the only sender.
            __runOriginal = false;
            if (unit == null) return false;
            try
            {
                int localId = unit.InstanceId;
                int remoteId = unit.RemoteInstanceId;
                int netId = GetPossessionNetworkUnitId(unit);

                BoltConnection targetConn = null;
                // The target connection is looked up only for the log and as a fallback possessor
                // ID. It is the first connection, or the server connection if there is none.
                if (BoltNetwork.IsClient && BoltNetwork.IsRunning)
                {
                    targetConn = BoltNetwork.Connections?.FirstOrDefault();
                    if (targetConn == null) targetConn = BoltNetwork.Server;
                }

                UnityEngine.Debug.Log(string.Format(
                    "[Caldalin] PossessionSync SendEnter: 发送附身 localId={0}, remoteId={1}, netId={2}, IsClient={3}, IsServer={4}, ConnectionId={5}",
                    localId, remoteId, netId, BoltNetwork.IsClient, BoltNetwork.IsServer,
                    targetConn?.ConnectionId ?? 0u));

                // A pure client stamps the time of its own request under remoteId, not netId, so
                // its echo can be matched later.
                if (BoltNetwork.IsClient && !BoltNetwork.IsServer)
                {
                    lock (ClientRecentPossessionEvents)
                    {
                        ClientRecentPossessionEvents[remoteId] = Time.time;
                        UnityEngine.Debug.Log(string.Format(
                            "[Caldalin] PossessionSync SendEnter: 客户端记录最近发送的附身事件 remoteId={0}",
                            remoteId));
                    }
                }

                // The host does not send to itself. It applies the possession directly and
                // broadcasts from there.
                if (BoltNetwork.IsServer)
                {
                    HandleHostSelfPossession(unit);
                    return false;
                }

                uint possessor = GetMyServerConnectionId();
                // If no server-side connection ID is known yet, the client's own connection object
                // supplies one.
                if (possessor == 0u && targetConn != null) possessor = targetConn.ConnectionId;
                var enterEvent = UnitEnterPossessionEvent.Create(GlobalTargets.OnlyServer, PossessionReliability);
                if (enterEvent != null)
                {
                    enterEvent.UnitInstanceId = netId;
                    // The possessor travels as the four bytes of the uint in machine byte order.
                    enterEvent.BinaryData = BitConverter.GetBytes(possessor);
                    enterEvent.Send();
                }
                else
                {
                    // When no event object can be created, Post sends only netId, so the receiver
                    // gets no possessor bytes.
                    UnitEnterPossessionEvent.Post(GlobalTargets.OnlyServer, PossessionReliability, netId);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] SendEnterPossession 异常: " + ex.Message);
            }
            return false;
        }

        private static bool SendExitPossessionPrefix(Unit unit, bool __runOriginal)
        {
            __runOriginal = false;
            if (unit == null) return false;
            try
            {
                int localId = unit.InstanceId;
                int remoteId = unit.RemoteInstanceId;
                int netId = GetPossessionNetworkUnitId(unit);
                // The host always reports itself as possessor 0.
                uint possessor = BoltNetwork.IsServer ? 0u : GetMyServerConnectionId();

                // This check comes before the host branch, so neither host nor client sends an
                // exit while possession is being inherited by a replacement unit.
                if (_inheritTransformPossession)
                {
                    UnityEngine.Debug.Log(string.Format(
                        "[Caldalin] PossessionSync SendExit: 跳过转变继承退出 localId={0} remoteId={1}",
                        localId, remoteId));
                    return false;
                }

                BoltConnection targetConn = null;
                if (BoltNetwork.IsClient && BoltNetwork.IsRunning)
                {
                    targetConn = BoltNetwork.Connections?.FirstOrDefault();
                    if (targetConn == null) targetConn = BoltNetwork.Server;
                }

                UnityEngine.Debug.Log(string.Format(
                    "[Caldalin] PossessionSync SendExit: 发送退出附身 localId={0}, remoteId={1}, netId={2}, IsClient={3}, IsServer={4}, ConnectionId={5}",
                    localId, remoteId, netId, BoltNetwork.IsClient, BoltNetwork.IsServer,
                    targetConn?.ConnectionId ?? 0u));

                if (BoltNetwork.IsServer)
                {
                    HandleHostSelfExit(unit);
                    return false;
                }

                var serverConn = BoltNetwork.Server;
                // The exit event is addressed to the server connection directly. Without one, it
                // falls back to a Post to OnlyServer that carries netId only.
                var leaveEvent = (serverConn != null)
                    ? UnitExitPossessionEvent.Create(serverConn, PossessionReliability)
                    : null;
                if (leaveEvent != null)
                {
                    leaveEvent.UnitInstanceId = netId;
                    leaveEvent.BinaryData = BitConverter.GetBytes(possessor);
                    leaveEvent.Send();
                }
                else
                {
                    UnitExitPossessionEvent.Post(GlobalTargets.OnlyServer, PossessionReliability, netId);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] SendExitPossession 异常: " + ex.Message);
            }
            return false;
        }

        private static Unit GetCameraCurrentUnit(object cameraPossess)
        {
            return (cameraPossess as CameraAbilityPossess)?.currentUnit;
        }

        private static object GetPossessCamera()
        {
            // The cache is reused only when set during the same frame, so FindObjectOfType runs at
            // most once per frame while the camera exists. While it is missing, the cached null
            // fails the test and every call searches again.
            if (_cachedPossessCam != null && _cachedPossessCamFrame == UnityEngine.Time.frameCount)
                return _cachedPossessCam;
            _cachedPossessCam = UnityEngine.Object.FindObjectOfType<CameraAbilityPossess>();
            _cachedPossessCamFrame = UnityEngine.Time.frameCount;
            return _cachedPossessCam;
        }

        internal static void TryLocalEnterUnit(Unit unit)
        {
            if (unit == null) return;
            try
            {
                var camPossess = GetPossessCamera() as CameraAbilityPossess;
                // The camera enters the unit only if it is not already on it, which avoids
                // repeating an enter for the current unit.
                if (camPossess != null && camPossess.currentUnit != unit)
                    camPossess.EnterUnit(unit);
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[Caldalin] TryLocalEnterUnit: " + ex.Message); }
        }

        internal static void InheritPossessionToNewUnit(Unit oldUnit, Unit newUnit)
        {
            if (oldUnit == null || newUnit == null || oldUnit == newUnit) return;
            try
            {
                var camPossess = GetPossessCamera() as CameraAbilityPossess;
                // Possession is carried over only when the camera is on the old unit. Otherwise
                // nothing changes.
                if (camPossess == null || camPossess.currentUnit != oldUnit) return;
                // While the flag is set, SendExitPossessionPrefix and HandleHostSelfExit return
                // early. Any exit reached during this EnterUnit call is therefore neither sent nor
                // handled. The finally clears the flag even when EnterUnit throws.
                _inheritTransformPossession = true;
                try { camPossess.EnterUnit(newUnit); }
                finally { _inheritTransformPossession = false; }
            }
            catch (Exception ex)
            {
                _inheritTransformPossession = false;
                UnityEngine.Debug.LogWarning("[Caldalin] InheritPossessionToNewUnit: " + ex.Message);
            }
        }

        internal static string GetLocalPlayerDisplayName()
        {
            try
            {
                var networkService = ServiceLocator.GetService<TFBGames.INetworkService>();
                var hostName = networkService?.GetCurrentSession()?.Metadata?.HostPlayerDisplayName;
                // The session's host name is read on any peer but returned only on the server. A
                // client falls through to its Steam name.
                if (!string.IsNullOrEmpty(hostName) && BoltNetwork.IsServer)
                    return hostName;
            }
            catch { }
            try
            {
                string steamName = SteamName.Local();
                if (!string.IsNullOrEmpty(steamName))
                    return steamName;
            }
            catch { }
            // The last fallback is a localized generic label, chosen by role.
            return BoltNetwork.IsServer ? ModL10n.T("host") : ModL10n.T("player");
        }

        private static string GetLocalHostDisplayName() { return GetLocalPlayerDisplayName(); }

        private static void EnsureHostPlayerName()
        {
            if (!BoltNetwork.IsServer) return;
            string name = GetLocalHostDisplayName();
            // The host records its own name under connection ID 0 before telling clients.
            SetPlayerNameFromEvent(0u, name);
            // The broadcast needs a running network. Without one, only the local name mapping
            // above is set.
            if (!BoltNetwork.IsRunning || BoltNetwork.Connections == null) return;
            foreach (var conn in BoltNetwork.Connections)
            {
                if (conn == null) continue;
                try
                {
                    var ev = PlayerInfoEvent.Create(conn, ReliabilityModes.ReliableOrdered);
                    if (ev != null)
                    {
                        // The name is sent with "|0" appended, 0 being the host's connection ID in
                        // this file.
                        ev.PlayerName = name + "|0";
                        ev.Send();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends one event per connection. A failure on one connection is logged and the loop moves
        /// on to the rest.
        /// </summary>
        private static void BroadcastPossessionToClients(int netId, uint possessorCid)
        {
            if (BoltNetwork.Connections == null) return;
            foreach (var conn in BoltNetwork.Connections)
            {
                if (conn == null) continue;
                try
                {
                    var ev = UnitEnterPossessionEvent.Create(conn, PossessionReliability);
                    if (ev == null)
                    {
                        // Without an event object, Post is used and sends netId only, with no
                        // possessor bytes.
                        UnitEnterPossessionEvent.Post(conn, PossessionReliability, netId);
                        continue;
                    }
                    ev.UnitInstanceId = netId;
                    ev.BinaryData = BitConverter.GetBytes(possessorCid);
                    ev.Send();
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning(string.Format(
                        "[Caldalin] BroadcastPossessionToClients 失败 connectionId={0}: {1}",
                        conn.ConnectionId, ex.Message));
                }
            }
        }

        /// <summary>
        /// Mirrors BroadcastPossessionToClients for exits.
        /// </summary>
        private static void BroadcastExitToClients(int netId, uint possessorCid)
        {
            if (BoltNetwork.Connections == null) return;
            foreach (var conn in BoltNetwork.Connections)
            {
                if (conn == null) continue;
                try
                {
                    var ev = UnitExitPossessionEvent.Create(conn, PossessionReliability);
                    if (ev == null)
                    {
                        UnitExitPossessionEvent.Post(conn, PossessionReliability, netId);
                        continue;
                    }
                    ev.UnitInstanceId = netId;
                    ev.BinaryData = BitConverter.GetBytes(possessorCid);
                    ev.Send();
                }
                catch (Exception ex)
                {
                    UnityEngine.Debug.LogWarning(string.Format(
                        "[Caldalin] BroadcastExitToClients 失败 connectionId={0}: {1}",
                        conn.ConnectionId, ex.Message));
                    // A failed send gets one more attempt through Post, and errors from that
                    // attempt are swallowed.
                    try { UnitExitPossessionEvent.Post(conn, PossessionReliability, netId); }
                    catch { }
                }
            }
        }

        private static void RestoreHostUnitTransformSync(Unit unit)
        {
            if (unit == null) return;
            try
            {
                var netMgr = ServiceLocator.GetService<TFBGames.INetworkUnitsManager>();
                // The units manager is told about the exit first. The unit's network copy then has
                // transform sync turned on.
                netMgr?.OnExitPossession(unit);
                if (unit.NetworkId != 0ul)
                {
                    var nu = TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (nu != null)
                        nu.SyncTransforms(true);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] RestoreHostUnitTransformSync: " + ex.Message);
            }
        }

        internal static void RestoreClientReplicaAfterPossession(Unit unit)
        {
            // Only a client touches replicas. It skips a unit with no api and a unit the local
            // player is still possessing.
            if (unit?.api == null || BoltNetwork.IsServer || IsUnitPossessedByLocalPlayer(unit))
                return;
            RestoreClientReplicaUnit(unit);
            var cluster = new System.Collections.Generic.List<Unit>(16);
            CavalryPossessionPatches.CollectCavalryCluster(unit, cluster);
            // The root unit was already restored above, so it and null entries are skipped. The
            // cavalry restore below then runs once, for the root.
            for (int i = 0; i < cluster.Count; i++)
            {
                var u = cluster[i];
                if (u == null || u == unit) continue;
                RestoreClientReplicaUnit(u);
            }
            CavalryPossessionPatches.RestoreAfterPossession(unit);
        }

        private static void RestoreClientReplicaUnit(Unit unit)
        {
            if (unit?.api == null) return;
            try
            {
                // The local copy is made passive. Its AI is turned off, it is marked as remotely
                // controlled, and leftover input is cleared, so the network state drives it again.
                unit.api.SetActive(false, false);
                unit.api.SetIsRemotelyControlled(true);
                var gi = unit.GetComponentInChildren<GeneralInput>();
                if (gi != null)
                {
                    gi.hasControl = false;
                    gi.inputDirection = Vector3.zero;
                }
                // Sync is turned on before the snap, and the network unit is told to sync
                // afterwards.
                unit.SetEnableSyncTransforms(true);
                SnapClientUnitToNetworkTransform(unit);
                if (unit.NetworkId != 0ul)
                {
                    var nu = TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (nu != null)
                        nu.SyncTransforms(true);
                }
            }
            catch
            {
            }
        }

        private static void SnapClientUnitToNetworkTransform(Unit unit)
        {
            // Only clients snap, and only units with a main rigidbody.
            if (!BoltNetwork.IsClient || unit?.data?.mainRig == null) return;
            Vector3 targetPos = Vector3.zero;
            Quaternion targetRot = Quaternion.identity;
            bool hasTarget = false;
            try
            {
                if (unit.NetworkId != 0ul)
                {
                    var nu = TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    // The preferred target is the attached Bolt entity's unit state. Its Transform
                    // is used when present, otherwise the stored Position and Rotation.
                    if (nu != null && nu.entity != null && nu.entity.IsAttached && nu.entity.StateIs<IUnitState>())
                    {
                        var state = nu.entity.GetState<IUnitState>();
                        if (state?.MainTransform != null)
                        {
                            if (state.MainTransform.Transform != null)
                            {
                                targetPos = state.MainTransform.Transform.position;
                                targetRot = state.MainTransform.Transform.rotation;
                            }
                            else
                            {
                                targetPos = state.MainTransform.Position;
                                targetRot = state.MainTransform.Rotation;
                            }
                            // A target within 0.1 units of the origin counts as unset. Example: a
                            // position of (0.05, 0, 0.05) has a squared magnitude of 0.005, which
                            // is not above 0.01, so the synced-transform fallback is tried
                            // instead.
                            hasTarget = targetPos.sqrMagnitude > 0.01f;
                        }
                    }
                }
            }
            catch { }
            if (!hasTarget)
            {
                Transform synced = null;
                try { synced = unit.GetNetworkSyncedTransform(); }
                catch { }
                if (synced != null)
                {
                    targetPos = synced.position;
                    targetRot = synced.rotation;
                    hasTarget = targetPos.sqrMagnitude > 0.01f;
                }
            }
            // When neither source gives a usable position, the unit is left where it is.
            if (!hasTarget) return;
            Rigidbody rb = unit.data.mainRig;
            // Velocities are zeroed before the teleport so momentum from the possessed movement
            // does not carry on after the snap.
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.position = targetPos;
            rb.rotation = targetRot;
            // The synced transform is moved too, so it agrees with the rigidbody.
            try { unit.GetNetworkSyncedTransform()?.SetPositionAndRotation(targetPos, targetRot); }
            catch { }
        }

        private static void RestoreHostAiAfterPossession(Unit unit)
        {
            if (unit == null || !BoltNetwork.IsServer) return;
            try
            {
                // On the host the unit returns to local AI control: not remotely controlled,
                // active again, and with input cleared.
                unit.api?.SetIsRemotelyControlled(false);
                unit.api?.SetActive(true, false);
                var gi = unit.GetComponentInChildren<GeneralInput>();
                if (gi != null)
                {
                    gi.hasControl = false;
                    gi.SetIsRemotelyControlled(false);
                    gi.inputDirection = Vector3.zero;
                }
            }
            catch
            {
            }
            // The cavalry restore sits outside the try, so it runs even if the steps above threw.
            CavalryPossessionPatches.RestoreAfterPossession(unit);
        }

        private static void HandleHostSelfPossession(Unit unit)
        {
            // Only a pure host with a unit that has a non-zero InstanceId proceeds.
            if (unit == null || !BoltNetwork.IsServer || BoltNetwork.IsClient || unit.InstanceId == 0)
                return;

            // Transform sync is enabled before the duplicate check, so it is reapplied even for a
            // repeated call.
            EnableHostPossessionTransformSync(unit);

            // A second call for the same unit within 0.4 unscaled seconds is dropped. Example: a
            // call at 10.0 s records the unit, and a call at 10.25 s returns here. A different
            // unit, or a call at 10.5 s, goes through.
            if (_lastHostPossessUnitId == unit.InstanceId && (Time.unscaledTime - _lastHostPossessTime) < 0.4f)
                return;

            _lastHostPossessUnitId = unit.InstanceId;
            _lastHostPossessTime = Time.unscaledTime;

            EnsureHostPlayerName();

            int netId = GetPossessionNetworkUnitId(unit);
            lock (UnitPossessor)
            {
                // The host's possession is recorded in both maps under connection ID 0, keyed by
                // local InstanceId, before the nameplate and broadcast.
                UnitPossessor[unit.InstanceId] = 0u;
            }
            lock (ConnectionPossessedUnit)
            {
                ConnectionPossessedUnit[0u] = unit.InstanceId;
            }

            PossessionNameOverhead.SetPossessor(unit, 0u, null);

            // Clients receive the shared netId, not the local ID, together with possessor 0.
            BroadcastPossessionToClients(netId, 0u);

            UnityEngine.Debug.Log(string.Format(
                "[Caldalin] PossessionSync: 主机已处理自己的附身 unit={0} netId={1}，名牌已创建",
                unit.InstanceId, netId));
        }

        private static void EnableHostPossessionTransformSync(Unit unit)
        {
            if (unit == null || !BoltNetwork.IsServer) return;
            try
            {
                unit.SetEnableSyncTransforms(true);
                if (unit.NetworkId != 0ul)
                {
                    var nu = TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (nu != null)
                        nu.SyncTransforms(true);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] EnableHostPossessionTransformSync: " + ex.Message);
            }
        }

        private static void HandleHostSelfExit(Unit unit)
        {
            if (unit == null || !BoltNetwork.IsServer || BoltNetwork.IsClient)
                return;
            // No exit is handled while possession is being handed to a replacement unit.
            if (_inheritTransformPossession)
                return;

            // This uses the same 0.4 second duplicate window as host entry, with its own unit ID
            // and timestamp.
            if (_lastHostExitUnitId == unit.InstanceId && (Time.unscaledTime - _lastHostExitTime) < 0.4f)
                return;

            _lastHostExitUnitId = unit.InstanceId;
            _lastHostExitTime = Time.unscaledTime;

            // netId is taken before any cleanup.
            int netId = GetPossessionNetworkUnitId(unit);

            // The unit's state is restored first: transform sync, then AI, then a forced sync of
            // its entity to all peers. After that, the nameplate, receivers, observer and maps are
            // cleared, and the exit broadcast goes last.
            RestoreHostUnitTransformSync(unit);
            RestoreHostAiAfterPossession(unit);
            if (unit.NetworkId != 0ul)
            {
                try
                {
                    var nu = TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (nu != null && nu.entity != null)
                        UnitSyncFix.ForceSyncNetworkUnitToAll(nu.entity);
                }
                catch { }
            }
            PossessionNameOverhead.ClearPossessor(unit);
            RemovePossessionTransformReceiver(unit);
            PossessedUnitTransformSync.RemoveHostPossessionObserver(unit.InstanceId);
            ClearPossessionMaps(0u, unit.InstanceId);

            BroadcastExitToClients(netId, 0u);

            UnityEngine.Debug.Log(string.Format(
                "[Caldalin] PossessionSync: 主机已处理自己的退出附身 unit={0} netId={1}",
                unit.InstanceId, netId));
        }
    }
}
