/*
 * Carries team changes from the server to clients inside UnitDiedEvent messages whose
 * UnitSmallNetworkId equals a reserved token, so no new Bolt event type is needed. ApplyPatches
 * must run first: it installs one Harmony prefix on each OnEvent(UnitDiedEvent) handler it finds,
 * and that prefix swallows token-marked events and passes their bytes to ProcessTeamChangePacket
 * on clients. On the server, SendChangeTeamEvent updates PlayerTeamMapping, sends a one-byte
 * packet to the affected client and a versioned packet to every client, then asks PossessionSync
 * to rebroadcast the roster. Clients write the received changes into PlayerTeamMapping, whose
 * state version lets them drop stale packets.
 */
using System;
using System.IO;
using Photon.Bolt;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace Caldalin
{
    /// <summary>
    /// 玩家队伍变更处理补丁
    /// 
    /// 这个补丁系统用于：
    /// 1. 捕获借用 UnitDiedEvent 传输的队伍变更信号
    /// 2. 处理来自服务器的队伍变更请求
    /// 3. 在客户端和服务器端同步队伍更改
    /// </summary>
    internal static class PlayerTeamChangePatches
    {
        private static Harmony _harmony;
        
        // 专用事件令牌，使用 ushort 类型（最大65535）
        // 使用 UnitDiedEvent 传输队伍变更
        // 通过使用特殊的 UnitSmallNetworkId 令牌来区分常规的死亡事件与队伍变更事件
        private const ushort TeamChangeEventToken = 65531; // 使用接近最大值的唯一ID

        /// <summary>
        /// 应用队伍处理补丁
        /// </summary>
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.PlayerTeamChange");

            // Patch GlobalEventListener.OnEvent(UnitDiedEvent) 和 NetworkUnitsManager
            // 因为我们使用 UnitDiedEvent 发送队伍变更事件
            var globalEventListenerMethod = AccessTools.Method(typeof(Photon.Bolt.GlobalEventListener), "OnEvent", new[] { typeof(Photon.Bolt.UnitDiedEvent) });
            // AccessTools.Method returns null when no matching overload exists; each target is
            // checked on its own, so a missing one only skips its patch, and both may end up
            // sharing the same prefix.
            if (globalEventListenerMethod != null)
            {
                _harmony.Patch(
                    globalEventListenerMethod,
                    prefix: new HarmonyMethod(typeof(PlayerTeamChangePatches), nameof(OnUnitDiedEventPrefix))
                );
                Debug.Log("[Caldalin] PlayerTeamChange: 已 Patch GlobalEventListener.OnEvent");
            }
            
            // 也尝试 patch NetworkUnitsManager 如果存在
            var networkUnitsManagerMethod = AccessTools.Method(typeof(TFBGames.NetworkUnitsManager), "OnEvent", new[] { typeof(Photon.Bolt.UnitDiedEvent) });
            if (networkUnitsManagerMethod != null)
            {
                _harmony.Patch(
                    networkUnitsManagerMethod,
                    prefix: new HarmonyMethod(typeof(PlayerTeamChangePatches), nameof(OnUnitDiedEventPrefix))
                );
                Debug.Log("[Caldalin] PlayerTeamChange: 已 Patch NetworkUnitsManager.OnEvent");
            }

            Debug.Log("[Caldalin] PlayerTeamChange 补丁应用完成");
        }
        
        /// <summary>
        /// 发送队伍变更事件
        /// 由服务器调用，将队伍变更广播给所有客户端
        /// </summary>
        /// <param name="connectionId">目标玩家的 ConnectionId（0 = 服务器自己）</param>
        /// <param name="newTeam">新的队伍（Landfall.TABS.Team 或兼容的 ID）</param>
        public static void SendChangeTeamEvent(uint connectionId, Team newTeam)
        {
            // Only a running server holds the authoritative mapping and the client list; clients
            // and an offline game log a warning and send nothing.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
            {
                Debug.LogWarning("[Caldalin] SendChangeTeamEvent: 只有服务器可以发送队伍变更事件");
                return;
            }

            BoltConnection target = null;
            // ConnectionId 0 stands for the server's own player, which has no BoltConnection, so
            // the lookup is skipped and target stays null; that player then gets only the
            // broadcast below. A nonzero id that matches no client returns before any state
            // changes.
            if (connectionId != 0)
            {
                foreach (var c in BoltNetwork.Clients)
                {
                    if (c.ConnectionId == connectionId)
                    {
                        target = c;
                        break;
                    }
                }

                if (target == null)
                {
                    Debug.LogWarning($"[Caldalin] SendChangeTeamEvent: 未找到 ConnectionId={connectionId} 的连接");
                    return;
                }
            }

            try
            {
                // The server's own mapping changes first, so it already holds the new team when
                // the packets and the roster broadcast go out.
                PlayerTeamMapping.SetPlayerTeam(connectionId, newTeam, allowClientUpdate: false);
                byte[] stateData;
                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms))
                {
                    // The packet is 9 bytes, little-endian as BinaryWriter writes them: id, team
                    // byte, version. For id 3, team value 1 and version 7 it is 03 00 00 00, 01,
                    // 07 00 00 00, which ProcessTeamChangePacket reads back in the same order.
                    writer.Write(connectionId);
                    writer.Write((byte)newTeam);
                    // Each send takes a fresh, higher version starting at 1, so clients can drop
                    // packets older than the one they have applied.
                    writer.Write(PlayerTeamMapping.NextStateVersion());
                    stateData = ms.ToArray();
                }

                if (target != null)
                {
                    // The affected client first gets the one-byte form, which a client applies to
                    // its local team without needing to know its own server-side ConnectionId.
                    var evt = UnitDiedEvent.Create(target, ReliabilityModes.ReliableOrdered);
                    evt.UnitSmallNetworkId = TeamChangeEventToken;
                    evt.BinaryData = new byte[] { (byte)newTeam };
                    evt.Send();
                }

                // Every client, the target included, also gets the versioned packet; each event
                // receives its own copy of the array.
                foreach (var client in BoltNetwork.Clients)
                {
                    var broadcastEvt = UnitDiedEvent.Create(client, ReliabilityModes.ReliableOrdered);
                    broadcastEvt.UnitSmallNetworkId = TeamChangeEventToken;
                    broadcastEvt.BinaryData = (byte[])stateData.Clone();
                    broadcastEvt.Send();
                }

                PossessionSync.BroadcastPlayerRoster();
                Debug.Log($"[Caldalin] 已发送队伍变更事件并广播: ConnectionId={connectionId}, NewTeam={newTeam}");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] SendChangeTeamEvent 错误: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// 拦截 UnitDiedEvent，处理我们自己的队伍变更事件
        /// 当接收到带有特殊 TeamChangeEventToken 的 UnitDiedEvent 时，处理队伍变更逻辑
        /// </summary>
        static bool OnUnitDiedEventPrefix(UnitDiedEvent __0)
        {
            // 检查是否是队伍变更事件
            if (__0.UnitSmallNetworkId == TeamChangeEventToken && __0.BinaryData != null)
            {
                // Only clients apply the bytes; on the server the event is still swallowed,
                // because returning false from a Harmony prefix skips the original OnEvent, so the
                // game never treats a token-marked event as a unit death. Token-marked events with
                // null BinaryData fall through to the game.
                if (BoltNetwork.IsClient)
                {
                    ProcessTeamChangePacket(__0.BinaryData);
                }
                // 吞掉这个事件，不让游戏处理
                return false;
            }
            
            // 让其他 UnitDiedEvent 继续处理
            return true;
        }

        /// <summary>
        /// 处理队伍变更数据包
        /// 格式：uint (connectionId) + byte (newTeam) + uint (stateVersion，可选)
        /// </summary>
        private static void ProcessTeamChangePacket(byte[] data)
        {
            try
            {
                if (data == null || data.Length < 1)
                {
                    return;
                }

                using (var ms = new MemoryStream(data))
                using (var reader = new BinaryReader(ms))
                {
                    // 读取新格式数据：connectionId(4) + team(1) + stateVersion(4, optional)
                    if (ms.Length >= 5)
                    {
                        // For the 9-byte example in SendChangeTeamEvent this reads id 3, team
                        // value 1 and version 7.
                        uint connectionId = reader.ReadUInt32();
                        Team newTeam = (Team)reader.ReadByte();
                        // A 5-to-8 byte packet has no version and reads as 0, which
                        // AcceptStateVersion always accepts.
                        uint stateVersion = ms.Length >= 9 ? reader.ReadUInt32() : 0;
                        // A version lower than the last one applied marks the packet as stale and
                        // nothing changes; an equal version is applied again.
                        if (!PlayerTeamMapping.AcceptStateVersion(stateVersion))
                        {
                            return;
                        }
                        // allowClientUpdate lets the client write into its mirror even though it
                        // is not the server.
                        PlayerTeamMapping.SetPlayerTeam(connectionId, newTeam, allowClientUpdate: true);
                        
                        // 获取本地玩家的 connectionId 来判断是否需要更新本地队伍
                        uint localConnectionId = PossessionSync.GetMyServerConnectionId();
                        // Id 0 is the host's, so an unknown id (0) matches nothing here; the
                        // client's own link ids are numbered apart from the server's and are not
                        // tried. The direct 1-byte packet covers the local player until then.
                        
                        // 如果是本地玩家，更新本地队伍显示
                        if (localConnectionId != 0 && connectionId == localConnectionId)
                        {
                            PlayerTeamMapping.SetLocalTeam(newTeam);
                            PlacementHostUIPatches.RefreshForLocalTeam();
                        }
                    }
                    // 兼容旧格式：只有 team（1字节）
                    else if (ms.Length >= 1)
                    {
                        // One to four bytes: only the first is read, as the local player's team,
                        // since this form carries no id.
                        Team newTeam = (Team)reader.ReadByte();
                        PlayerTeamMapping.SetLocalTeam(newTeam);
                        PlacementHostUIPatches.RefreshForLocalTeam();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] ProcessTeamChangePacket 错误: {ex.Message}");
            }
        }
    }
}
