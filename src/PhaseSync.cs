/*
 * Keeps, on the server, the last game phase each client reported, in a static map keyed by
 * connection ID. It reduces those reports to a single phase for the courier's RemotePhase. Clients
 * send their phase straight to the server. On the server, each report updates the map, and a
 * client's first report also resends the current phase and unit limit to that client. Each report
 * then recomputes the combined phase. A disconnect removes the client's entry and recomputes only
 * while other connections remain. The map is static, so it outlives courier instances; the Start
 * postfix clears it for each new courier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 阶段同步（RemotePhase）补丁。
    /// 服务端记录每个客户端的阶段并聚合：不同客户端阶段不一致时取阶段值最小者（等最慢的客户端）。
    /// 另外在发现新客户端完成握手时补发一次当前阶段与战场人数上限。
    /// </summary>
    internal static class PhaseSync
    {
        /// <summary>
        /// Keyed by BoltConnection.ConnectionId. A missing key reads as None through
        /// GetClientPhase.
        /// </summary>
        private static readonly Dictionary<uint, NetworkGamePhase> clientPhases
            = new Dictionary<uint, NetworkGamePhase>();

        /// <summary>连接→阶段 的只读查询</summary>
        internal static NetworkGamePhase GetClientPhase(uint connectionId)
        {
            return clientPhases.TryGetValue(connectionId, out var p) ? p : NetworkGamePhase.None;
        }

        /// <summary>
        /// Exposes the live dictionary itself, so readers see later updates and removals.
        /// </summary>
        internal static IEnumerable<KeyValuePair<uint, NetworkGamePhase>> ClientPhases => clientPhases;

        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.PhaseSync");

            harmony.Patch(
                AccessTools.Method(typeof(NetworkPhaseCourier), "SendGamePhaseEvent"),
                prefix: new HarmonyMethod(typeof(PhaseSync), nameof(SendGamePhaseEventPrefix)));

            harmony.Patch(
                AccessTools.Method(typeof(NetworkPhaseCourier), "OnEvent", new[] { typeof(GamePhaseEvent) }),
                prefix: new HarmonyMethod(typeof(PhaseSync), nameof(OnGamePhaseEventPrefix)));

            harmony.Patch(
                AccessTools.Method(typeof(NetworkPhaseCourier), "Disconnected", new[] { typeof(BoltConnection) }),
                prefix: new HarmonyMethod(typeof(PhaseSync), nameof(DisconnectedPrefix)));

            // 阶段同步完全基于 Courier 实例的字段，重新创建后需清空陈旧数据
            harmony.Patch(
                AccessTools.Method(typeof(NetworkPhaseCourier), "Start"),
                postfix: new HarmonyMethod(typeof(PhaseSync), nameof(CourierStartPostfix)));

            Debug.Log("[Caldalin] PhaseSync 补丁应用完成");
        }

        /// <summary>
        /// Runs after every NetworkPhaseCourier.Start, dropping phases recorded under an earlier
        /// courier.
        /// </summary>
        private static void CourierStartPostfix()
        {
            clientPhases.Clear();
        }

        /// <summary>
        /// On a running client, builds an event addressed only to the server and always skips the
        /// original. If Create returns null, nothing is sent. On the server, or when Bolt is not
        /// running, the original method runs.
        /// </summary>
        private static bool SendGamePhaseEventPrefix(NetworkGamePhase phase)
        {
            // 仅在客户端重写发阶段事件，服务端保留原逻辑
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsClient)
                return true;

            var phaseEvent = GamePhaseEvent.Create(GlobalTargets.OnlyServer, ReliabilityModes.ReliableOrdered);
            if (phaseEvent != null)
            {
                phaseEvent.Phase = (int)phase;
                phaseEvent.Send();
            }
            return false;
        }

        private static bool OnGamePhaseEventPrefix(NetworkPhaseCourier __instance, GamePhaseEvent phaseEvent)
        {
            if (!BoltNetwork.IsRunning || !BoltNetwork.IsServer || __instance == null || phaseEvent == null)
                return true;

            // An event with no sender is swallowed without being recorded or aggregated.
            var connection = phaseEvent.RaisedBy;
            if (connection == null)
                return false;

            var phase = (NetworkGamePhase)phaseEvent.Phase;
            var previousPhase = GetClientPhase(connection.ConnectionId);
            // Overwrites the client's earlier phase. previousPhase is read first so the
            // first-report check below still sees None.
            clientPhases[connection.ConnectionId] = phase;

            // 新客户端完成握手（None→首个阶段）：补发一次当前阶段与战场上限。
            if (previousPhase == NetworkGamePhase.None)
            {
                // Sends the courier's own Phase, not the aggregated RemotePhase. A client that
                // reconnects under a removed ID is treated as new again.
                SendPhaseTo(connection, __instance.Phase);
                SendMaxUnitsTo(connection);
            }

            ApplyAggregate(__instance);
            return false;
        }

        /// <summary>
        /// The entry is removed before the check. When no other connection remains, the original
        /// Disconnected runs with the map already cleared of this client.
        /// </summary>
        private static bool DisconnectedPrefix(NetworkPhaseCourier __instance, BoltConnection connection)
        {
            if (!BoltNetwork.IsServer || connection == null)
                return true;

            clientPhases.Remove(connection.ConnectionId);

            // 还有其他客户端连接（排除 null）
            bool othersStillConnected = BoltNetwork.Connections != null
                && BoltNetwork.Connections.Any(c => c != null && c != connection);
            if (!othersStillConnected)
                return true;

            ApplyAggregate(__instance);
            return false;
        }

        /// <summary>
        /// 聚合策略：客户端阶段一致时取该阶段；不一致时若当前阶段仍在其中则保持，
        /// 否则取阶段值最小者（等最慢的客户端）。
        /// </summary>
        private static void ApplyAggregate(NetworkPhaseCourier courier)
        {
            // SetRemotePhase is called only when the computed phase differs from the current one.
            var aggregated = ComputeAggregate(courier.RemotePhase);
            if (aggregated != courier.RemotePhase)
                courier.SetRemotePhase(aggregated);
        }

        /// <summary>
        /// Example: known phases with values 2 and 3. If current is 3, it stays 3. If current is
        /// None or 4, the result is the minimum, 2. If every client reported GameEnd, known is
        /// empty while the map is not, so the result is None.
        /// </summary>
        private static NetworkGamePhase ComputeAggregate(NetworkGamePhase current)
        {
            // None 与 GameEnd 不参与投票
            var known = clientPhases.Values
                .Where(p => p != NetworkGamePhase.None && p != NetworkGamePhase.GameEnd)
                .ToList();
            if (known.Count == 0)
            {
                // 记录全空说明没有客户端，保持现状；
                // 有记录但都是 None/GameEnd 时返回 None。
                return clientPhases.Count == 0 ? current : NetworkGamePhase.None;
            }

            var first = known[0];
            if (known.All(p => p == first))
                return first;

            // 不同客户端阶段不一致：当前阶段仍有客户端处于其中则保持现状，否则选阶段值最小者。
            if (current == NetworkGamePhase.None || !known.Contains(current))
                return known.Min();

            return current;
        }

        /// <summary>
        /// 向指定连接补发当前阶段。
        /// </summary>
        private static void SendPhaseTo(BoltConnection connection, NetworkGamePhase phase)
        {
            try
            {
                // Addressed to this one connection only, reliable and ordered.
                var phaseEvent = GamePhaseEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                if (phaseEvent == null) return;
                phaseEvent.Phase = (int)phase;
                phaseEvent.Send();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] PhaseSync.SendPhaseTo: {ex.Message}");
            }
        }

        /// <summary>
        /// 补发战场人数上限。新客户端可能错过了上限变化那次事件。
        /// 未配置时发送 HasMaxUnits = false。
        /// </summary>
        private static void SendMaxUnitsTo(BoltConnection connection)
        {
            try
            {
                // 优先用 NetworkBattleController 的设定档管理器，拿不到时退回全局服务
                var nbc = ServiceLocator.GetService<NetworkBattleController>();
                // The ?? fallback applies both when the battle controller service is missing and
                // when its manager field is null.
                var spm = (nbc != null ? nbc.m_settingsProfileManager : null)
                          ?? ServiceLocator.GetService<SettingsProfileManager>();
                bool configured = spm != null
                    && spm.CurrentSettingsProfile != null
                    && spm.CurrentSettingsProfile.MultiplayerMaxUnits.HasValue;

                var maxUnitsEvent = MaxUnitsEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                if (maxUnitsEvent == null) return;
                // When no limit is configured, MaxUnits is 0 and HasMaxUnits is false, so
                // receivers should check HasMaxUnits before using MaxUnits.
                maxUnitsEvent.MaxUnits = configured ? spm.CurrentSettingsProfile.MultiplayerMaxUnits.Value : 0;
                maxUnitsEvent.HasMaxUnits = configured;
                maxUnitsEvent.Send();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] PhaseSync.SendMaxUnitsTo: {ex.Message}");
            }
        }
    }
}
