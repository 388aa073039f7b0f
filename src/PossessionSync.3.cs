/*
 * Handles the host's own possession of a unit, and its exit, on a dedicated server, with
 * connection id 0 standing for the host. Both handlers check the server role and ignore a repeat
 * for the same unit within 0.4 seconds of unscaled time. They then update the shared possessor
 * maps, set or clear the overhead name, and broadcast to clients.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Photon.Bolt;
using udpkit;
using TFBGames;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Caldalin;

namespace Caldalin
{
    internal static partial class PossessionSync
    {
        private static void HandleHostSelfPossession(Unit unit)
        {
            // A listen server, a client, or a unit whose instance id is 0 is ignored.
            if (unit == null || !BoltNetwork.IsServer || BoltNetwork.IsClient || unit.InstanceId == 0)
                return;
            // This runs before the repeat check, so a repeat still re-enables transform sync.
            EnableHostPossessionTransformSync(unit);
            // For example, possessing unit 12 at 5.0s and again at 5.3s returns here the second
            // time, but at 5.5s it runs again.
            if (_lastHostPossessUnitId == unit.InstanceId && Time.unscaledTime - _lastHostPossessTime < 0.4f)
                return;

            _lastHostPossessUnitId = unit.InstanceId;
            _lastHostPossessTime = Time.unscaledTime;
            EnsureHostPlayerName();
            int networkUnitId = GetPossessionNetworkUnitId(unit);
            // Both directions are written, unit to host and host to unit, each under its own lock.
            lock (UnitPossessor) UnitPossessor[unit.InstanceId] = 0U;
            lock (ConnectionPossessedUnit) ConnectionPossessedUnit[0U] = unit.InstanceId;
            PossessionSync.PossessionNameOverhead.SetPossessor(unit, 0U, null);
            BroadcastPossessionToClients(networkUnitId, 0U);
            Debug.Log($"[Caldalin] PossessionSync: 主机已处理自己的附身 unit={unit.InstanceId} netId={networkUnitId}，名牌已创建");
        }

        private static void EnableHostPossessionTransformSync(Unit unit)
        {
            if (unit == null || !BoltNetwork.IsServer) return;
            try
            {
                unit.SetEnableSyncTransforms(true);
                if (unit.NetworkId != 0UL)
                {
                    var networkUnit = global::TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (networkUnit != null)
                        M_NetworkUnitSyncTransforms?.Invoke(networkUnit, new object[] { true });
                }
            }
            catch (Exception ex) { Debug.LogWarning($"[Caldalin] EnableHostPossessionTransformSync: {ex.Message}"); }
        }

        private static void HandleHostSelfExit(Unit unit)
        {
            // While _inheritTransformPossession is set, exit handling is skipped.
            if (unit == null || !BoltNetwork.IsServer || BoltNetwork.IsClient || _inheritTransformPossession)
                return;
            if (_lastHostExitUnitId == unit.InstanceId && Time.unscaledTime - _lastHostExitTime < 0.4f)
                return;

            _lastHostExitUnitId = unit.InstanceId;
            _lastHostExitTime = Time.unscaledTime;
            // The network id is read before any teardown and is sent with the exit broadcast.
            int networkUnitId = GetPossessionNetworkUnitId(unit);
            RestoreHostUnitTransformSync(unit);
            RestoreHostAiAfterPossession(unit);
            if (unit.NetworkId != 0UL)
            {
                try
                {
                    var netUnit = global::TFBGames.MultiplayerHelper.GetNetworkUnit(unit.NetworkId);
                    if (netUnit != null && ((EntityBehaviour)netUnit).entity != null)
                        UnitSyncFix.ForceSyncNetworkUnitToAll(((EntityBehaviour)netUnit).entity);
                }
                catch { }
            }
            PossessionSync.PossessionNameOverhead.ClearPossessor(unit);
            RemovePossessionTransformReceiver(unit);
            PossessionSync.PossessedUnitTransformSync.RemoveHostPossessionObserver(unit.InstanceId);
            // The maps are cleared only after local cleanup, just before clients are told.
            ClearPossessionMaps(0U, unit.InstanceId);
            BroadcastExitToClients(networkUnitId, 0U);
            Debug.Log($"[Caldalin] PossessionSync: 主机已处理自己的退出附身 unit={unit.InstanceId} netId={networkUnitId}");
        }
    }
}
