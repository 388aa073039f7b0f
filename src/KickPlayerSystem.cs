/*
 * Lets the host remove a client from the session and list the session's players. KickPlayer finds
 * a Bolt connection by id, marks it excluded through PossessionSync, drops it and rebroadcasts the
 * player roster. GetPlayerList builds a host-first list whose client entries are limited to
 * connection ids that PossessionSync knows as players. Neither does anything useful unless this
 * instance is a running Bolt server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Bolt;
using UnityEngine;
using Landfall.TABS;

namespace Caldalin
{
    /// <summary>
    /// 踢出玩家系统
    /// 功能：允许房主将玩家踢出会话
    /// </summary>
    internal static class KickPlayerSystem
    {
        /// <summary>
        /// 应用 Harmony 补丁
        /// </summary>
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.KickPlayer");
            UnityEngine.Debug.Log("[Caldalin] KickPlayerSystem 补丁应用完成");
        }

        /// <summary>
        /// 初始化踢人系统
        /// </summary>
        public static void Initialize()
        {
            UnityEngine.Debug.Log("[Caldalin] KickPlayerSystem 初始化完成");
        }

        /// <summary>
        /// 踢出玩家（服务器专用）
        /// </summary>
        /// <param name="connectionId">要踢出的连接ID</param>
        public static void KickPlayer(uint connectionId)
        {
            // Clients and a stopped network are refused before any connection is touched, because
            // only the server may disconnect others.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
            {
                UnityEngine.Debug.LogWarning("[Caldalin] KickPlayerSystem: 只有服务器可以踢出玩家");
                return;
            }

            // Any exception from the lookup, exclusion, disconnect or broadcast is logged and
            // swallowed, so a failed kick never reaches the caller.
            try
            {
                if (BoltNetwork.Connections == null)
                {
                    UnityEngine.Debug.LogWarning("[Caldalin] KickPlayerSystem: 没有活动连接");
                    return;
                }

                // FirstOrDefault yields null when no connection has this id, and that case is
                // logged and ignored.
                var targetConnection = BoltNetwork.Connections.FirstOrDefault(c => c.ConnectionId == connectionId);
                if (targetConnection == null)
                {
                    UnityEngine.Debug.LogWarning($"[Caldalin] KickPlayerSystem: 找不到连接 ConnectionId={connectionId}");
                    return;
                }

                // The exclusion is recorded before the disconnect, and the roster broadcast runs
                // only after both steps.
                UnityEngine.Debug.Log($"[Caldalin] KickPlayerSystem: 踢出玩家 ConnectionId={connectionId}");

                // 标记为已排除的玩家
                PossessionSync.MarkConnectionExcluded(connectionId);

                // 断开连接
                targetConnection.Disconnect();

                // 广播给所有人刷新排除列表
                PossessionSync.BroadcastPlayerRoster();

                UnityEngine.Debug.Log($"[Caldalin] KickPlayerSystem: 已踢出玩家 ConnectionId={connectionId}");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[Caldalin] KickPlayerSystem.KickPlayer 错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取所有连接的玩家列表
        /// </summary>
        /// <returns>玩家信息列表；只有服务器才有效</returns>
        public static List<PlayerInfo> GetPlayerList()
        {
            var list = new List<PlayerInfo>();
            // Non-servers get an empty list rather than null, so callers can iterate it without
            // checks.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || BoltNetwork.Connections == null)
            {
                return list;
            }

            // 服务器总是列表第一位 (CID 为 0)
            list.Add(new PlayerInfo { 
                ConnectionId = 0, 
                PlayerIndex = 0, 
                Team = PlayerTeamMapping.GetLocalPlayerTeam(), 
                IsServer = true 
            });

            // 后续客户端按连接顺序
            int index = 1;
            // Copying the known ids into a HashSet makes each membership test in the loop constant
            // time.
            var playerConnectionIds = new System.Collections.Generic.HashSet<uint>(PossessionSync.GetKnownPlayerConnectionIds());
            foreach (var connection in BoltNetwork.Connections)
            {
                if (connection == null) continue;
                uint cid = connection.ConnectionId;

                // 只有明确出现在玩家映射中的客户端才算真实玩家，避免把普通实体连接混进来
                if (playerConnectionIds.Contains(cid))
                {
                    // The index advances only for accepted connections, so display numbers have no
                    // gaps: with connections 3, 5 and 7, where 5 is not a known player, 3 gets 1
                    // and 7 gets 2.
                    list.Add(new PlayerInfo {
                        ConnectionId = cid,
                        PlayerIndex = index++, // 连续的显示序号
                        Team = PlayerTeamMapping.GetPlayerTeam(connection),
                        IsServer = false
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// 玩家信息结构
        /// </summary>
        public class PlayerInfo
        {
            /// <summary>
            /// Bolt 连接ID
            /// </summary>
            public uint ConnectionId { get; set; }

            /// <summary>
            /// 玩家索引（客户端按进入顺序，服务器始终为 0）
            /// </summary>
            public int PlayerIndex { get; set; }

            /// <summary>
            /// 玩家队伍
            /// </summary>
            public Team Team { get; set; }

            /// <summary>
            /// 是否为服务器连接
            /// </summary>
            public bool IsServer { get; set; }

            public PlayerInfo() { }
        }
    }
}
