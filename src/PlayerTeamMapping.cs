/*
 * Keeps a static table from ConnectionId to Team, a parallel table from ConnectionId to a
 * join-order index, and the local player's own team for use before the table knows its id. The
 * server owns the table: it registers players, changes teams through SetPlayerTeam and stamps
 * outgoing changes with NextStateVersion; clients mirror it through SetPlayerTeam with
 * allowClientUpdate, whole-roster replacement and AcceptStateVersion. Lookups fall back to fixed
 * defaults, with ConnectionId 0 reserved for the server's player and Campaign mode forcing Red.
 * Initialize or Clear resets the tables between sessions.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Bolt;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;

namespace Caldalin
{
    /// <summary>
    /// 玩家队伍映射系统
    /// 
    /// 这个系统用于：
    /// 1. 将 ConnectionId (uint) 映射到 Landfall.TABS.Team
    /// 2. 在客户端和服务器端之间同步玩家队伍信息
    /// 3. 提供队伍变更和查询功能
    /// </summary>
    internal static class PlayerTeamMapping
    {
        // 主机端递增的队伍状态版本
        private static uint hostStateVersion;

        // 客户端已应用的最新队伍状态版本
        private static uint appliedStateVersion;

        // 玩家 ConnectionId 到队伍的映射
        private static readonly Dictionary<uint, Team> connectionToTeamMap = new Dictionary<uint, Team>();
        
        // 玩家 ConnectionId 到玩家索引的映射
        // 用于确定玩家在队伍中的位置
        private static readonly Dictionary<uint, int> connectionToPlayerIndexMap = new Dictionary<uint, int>();
        
        // 下一个玩家索引
        private static int nextPlayerIndex = 0;
        
        // 可用的TeamAI选项缓存
        private static readonly Team[] availableTeams = new Team[]
        {
            Team.Red,     // 0
            Team.Blue,    // 1
            Team.Green,   // 2
            Team.Yellow,  // 3
            Team.Zero,    // 4
            Team.One,     // 5
            Team.Two,     // 6
            Team.Three,   // 7
            Team.Four,    // 8
            Team.Five,    // 9
            Team.Six,     // 10
            Team.Seven,   // 11
            Team.Eight,   // 12
            Team.Nine,    // 13
            Team.Ten,     // 14
            Team.Eleven   // 15
        };

        /// <summary>
        /// 初始化玩家队伍映射系统
        /// </summary>
        public static void Initialize()
        {
            // Versions and LocalTeam are left as they are; Clear is the call that also resets the
            // client's applied version.
            connectionToTeamMap.Clear();
            connectionToPlayerIndexMap.Clear();
            nextPlayerIndex = 0;

            // Only the server has a player of its own at id 0; a client's table stays empty until
            // roster or team packets arrive.
            if (BoltNetwork.IsServer)
            {
                // 服务器自身默认队伍
                RegisterServerPlayer();
            }

            Debug.Log($"[Caldalin] PlayerTeamMapping 初始化完成");
        }
        
        /// <summary>
        /// 注册服务器玩家
        /// </summary>
        private static void RegisterServerPlayer()
        {
            uint serverConnectionId = 0;
            if (!connectionToTeamMap.ContainsKey(serverConnectionId))
            {
                // 服务器默认队伍 (Red = enum 0)
                connectionToTeamMap[serverConnectionId] = Team.Red;
                // The server's player always takes index 0, so remote players start counting from
                // 1.
                connectionToPlayerIndexMap[serverConnectionId] = 0;
                // This runs only when id 0 was absent, so calling RegisterServerPlayer again
                // leaves the counter alone.
                nextPlayerIndex = 1;
                Debug.Log($"[Caldalin] 注册服务器玩家: ConnectionId={serverConnectionId}, Team=Red, PlayerIndex=0");
            }
        }

        /// <summary>
        /// Pre-increment makes the first version 1, keeping 0 free to mean an unversioned packet.
        /// </summary>
        internal static uint NextStateVersion() => ++hostStateVersion;

        internal static bool AcceptStateVersion(uint version)
        {
            // Version 0 comes from packets without a version and passes the check without moving
            // appliedStateVersion.
            if (version == 0) return true;
            // Example: after version 5 was applied, 4 is rejected while 5 and 6 are accepted, and
            // 6 becomes the new floor; equal versions pass, so a repeated packet is harmless.
            if (version < appliedStateVersion) return false;
            appliedStateVersion = version;
            return true;
        }

        /// <summary>
        /// 将一次完整玩家队伍表应用到本地镜像。
        /// 这里负责替换整张表，避免旧玩家残留。
        /// </summary>
        internal static void ReplaceFromRoster(Dictionary<uint, Team> incoming)
        {
            // A null roster empties the mirror and also resets the applied version through Clear.
            if (incoming == null)
            {
                Clear();
                return;
            }
            // Ids to drop are gathered first because removing from a Dictionary while enumerating
            // its Keys throws.
            var toRemove = new List<uint>();
            foreach (var connectionId in connectionToTeamMap.Keys)
            {
                if (!incoming.ContainsKey(connectionId))
                    toRemove.Add(connectionId);
            }
            for (var i = 0; i < toRemove.Count; i++)
            {
                connectionToTeamMap.Remove(toRemove[i]);
                connectionToPlayerIndexMap.Remove(toRemove[i]);
            }
            // Ids already present keep their player index and new ones get the next free index in
            // UpsertPlayerTeam; the server and Campaign checks of SetPlayerTeam are not applied
            // here.
            foreach (var item in incoming)
            {
                UpsertPlayerTeam(item.Key, item.Value);
            }
        }

        /// <summary>
        /// 注册新玩家到队伍映射系统
        /// </summary>
        /// <param name="connection">玩家连接</param>
        public static void RegisterPlayer(BoltConnection connection)
        {
            if (connection == null)
            {
                Debug.LogWarning($"[Caldalin] RegisterPlayer: connection 为 null");
                return;
            }

            uint connectionId = connection.ConnectionId;
            // On the server id 0 is made to exist first, so the server's player holds index 0
            // before any remote player takes one.
            if (BoltNetwork.IsServer)
            {
                RegisterServerPlayer();
            }
            
            // 如果这个玩家已经注册过了，就跳过
            if (connectionToTeamMap.ContainsKey(connectionId))
            {
                Debug.Log($"[Caldalin] 玩家已注册: ConnectionId={connectionId}");
                return;
            }
            
            // 分配玩家索引
            int playerIndex = nextPlayerIndex++;
            
            // 非征服模式：默认蓝队 (Team.Blue = 1)
            // 征服模式：保持原有默认策略 (Team.Red = 0)
            Team defaultTeam = Team.Blue;
            // Campaign counts whether it is the current mode or only the selected one;
            // GetPlayerTeam and SetPlayerTeam use the same test.
            if (GameRoomModeState.Current == GameRoomMode.Campaign || GameRoomModeState.Selected == GameRoomMode.Campaign)
            {
                defaultTeam = Team.Red;
            }
            
            connectionToTeamMap[connectionId] = defaultTeam;
            connectionToPlayerIndexMap[connectionId] = playerIndex;
            
            Debug.Log($"[Caldalin] 注册新玩家: ConnectionId={connectionId}, Team={defaultTeam} (默认蓝队), PlayerIndex={playerIndex}");
        }

        /// <summary>
        /// 从队伍映射系统中取消注册玩家
        /// </summary>
        /// <param name="connection">玩家连接</param>
        public static void UnregisterPlayer(BoltConnection connection)
        {
            if (connection != null)
            {
                UnregisterPlayer(connection.ConnectionId);
            }
        }
        
        /// <summary>
        /// 从队伍映射系统中取消注册玩家 (ConnectionId)
        /// </summary>
        /// <param name="connectionId">玩家连接ID</param>
        public static void UnregisterPlayer(uint connectionId)
        {
            // Both tables are cleared together; a freed player index is not handed out again,
            // because nextPlayerIndex only grows until Initialize, Clear or RegisterServerPlayer
            // resets it.
            if (connectionToTeamMap.ContainsKey(connectionId) ||
                connectionToPlayerIndexMap.ContainsKey(connectionId))
            {
                connectionToTeamMap.Remove(connectionId);
                connectionToPlayerIndexMap.Remove(connectionId);
                
                Debug.Log($"[Caldalin] 取消注册玩家: ConnectionId={connectionId}");
            }
        }

        /// <summary>
        /// 获取玩家当前的队伍
        /// </summary>
        /// <param name="connection">玩家连接</param>
        /// <returns>玩家的队伍信息 (Landfall.TABS.Team)</returns>
        public static Team GetPlayerTeam(BoltConnection connection)
        {
            // A null connection means the local player, whose team is resolved by
            // GetLocalPlayerTeam.
            if (connection == null)
            {
                return GetLocalPlayerTeam();
            }

            return GetPlayerTeam(connection.ConnectionId);
        }

        /// <summary>
        /// 获取玩家当前的队伍 (通过ConnectionId)
        /// </summary>
        /// <param name="connectionId">玩家ConnectionId</param>
        /// <returns>玩家的队伍信息 (Landfall.TABS.Team)</returns>
        public static Team GetPlayerTeam(uint connectionId)
        {
            // Fallback order for ids not in the table: id 0 gives Red, Campaign gives Red, the
            // client's own id gives LocalTeam, anything else gives Blue. Example: a client in a
            // non-Campaign game asking for its own id 4 before any roster arrived gets LocalTeam,
            // while id 5 gets Blue.
            if (connectionToTeamMap.TryGetValue(connectionId, out var team))
            {
                return team;
            }

            // 服务器连接ID为0时默认返回Red
            if (connectionId == 0)
            {
                return Team.Red;
            }

            // 征服模式：缺失映射时默认红队，避免双端误判为蓝队
            if (GameRoomModeState.Current == GameRoomMode.Campaign || GameRoomModeState.Selected == GameRoomMode.Campaign)
            {
                return Team.Red;
            }

            // 非征服模式：若是本机但尚未完成 roster 同步，
            // 使用本地缓存的实际队伍，不能重新限定为 Red/Blue。
            if (BoltNetwork.IsClient && connectionId == PossessionSync.GetMyServerConnectionId())
            {
                // When GetMyServerConnectionId returns 0 this branch is never reached, since id 0
                // already returned Red above.
                return LocalTeam;
            }

            return Team.Blue;
        }

        /// <summary>
        /// 设置本地玩家队伍（客户端接收队伍变更事件后调用）
        /// </summary>
        /// <param name="team">新队伍</param>
        public static void SetLocalTeam(Team team)
        {
            // Only the cached value is set and the connection table is not touched, so callers
            // that also need the mapping call SetPlayerTeam as well.
            LocalTeam = team;
            Debug.Log($"[Caldalin] 本地玩家队伍已更新为: {team}");
        }

        /// <summary>
        /// Blue until SetLocalTeam is called; it is the client's answer whenever its own id is
        /// unknown or unmapped.
        /// </summary>
        public static Team LocalTeam
        {
            get;
            private set;
        } = Team.Blue;

        /// <summary>
        /// 获取本地玩家当前的队伍
        /// 服务器视作拥有 Team 0（Red）的特殊玩家
        /// </summary>
        public static Team GetLocalPlayerTeam()
        {
            // The server's player is read from the id 0 entry, falling back to Red if the table
            // has no such entry.
            if (BoltNetwork.IsServer)
            {
                // 服务器视作始终拥有 Red (Team 0) 的特殊客户端
                if (connectionToTeamMap.TryGetValue(0, out var team))
                {
                    return team;
                }
                return Team.Red;
            }
            else
            {
                // 0 here means the client has not yet learned its server-side id, so the table
                // cannot be matched against it.
                uint connectionId = PossessionSync.GetMyServerConnectionId();
                // 客户端只有在拿到真实服务器 Connection ID 后，
                // 才可以信任 connection roster；
                // 否则使用本地缓存的队伍。
                if (BoltNetwork.IsRunning && connectionId != 0)
                {
                    // Outside Campaign this still returns LocalTeam when the id is not yet in the
                    // table, through GetPlayerTeam's own fallback.
                    return GetPlayerTeam(connectionId);
                }
                return LocalTeam;
            }
        }

        /// <summary>
        /// 获取本地玩家可交互的 Unit 列表
        /// 服务器在沙盒模式下可获取所有队伍的 Unit，其余情况只返回本地玩家队伍的 Unit
        /// </summary>
        public static List<Unit> GetAllowedUnitsForLocalPlayer(TeamSystem teamSystem)
        {
            // A new empty list is returned, not a shared one, so callers may add to it.
            if (teamSystem == null) return new List<Unit>();

            // Only the server in sandbox gets units of all teams; every client, and the server in
            // other modes, is limited to the local player's team.
            if (BoltNetwork.IsServer && GameRoomModeState.IsSandbox)
            {
                return teamSystem.GetAllUnits();
            }

            return teamSystem.GetTeamUnits(GetLocalPlayerTeam());
        }
        
        /// <summary>
        /// 获取玩家的玩家索引（用于确定玩家在队伍中的位置）
        /// </summary>
        /// <param name="connection">玩家连接</param>
        /// <returns>玩家的索引，如果未找到则返回 -1</returns>
        public static int GetPlayerIndex(BoltConnection connection)
        {
            if (connection == null)
            {
                return -1;
            }

            uint connectionId = connection.ConnectionId;
            // -1 covers both a null connection and an id never registered or already unregistered.
            if (connectionToPlayerIndexMap.TryGetValue(connectionId, out var index))
            {
                return index;
            }

            return -1;
        }
        
        /// <summary>
        /// 获取所有活跃的连接列表
        /// </summary>
        public static IEnumerable<BoltConnection> GetAllConnections()
        {
            // Callers get an empty sequence instead of null when Bolt has no connection list.
            if (BoltNetwork.Connections == null)
                return Enumerable.Empty<BoltConnection>();
            return BoltNetwork.Connections;
        }

        /// <summary>
        /// 更改玩家的队伍（仅在服务器端调用）
        /// </summary>
        /// <param name="connection">玩家连接</param>
        /// <param name="newTeam">新队伍</param>
        /// <returns>成功返回 true，失败返回 false</returns>
        public static bool SetPlayerTeam(BoltConnection connection, Team newTeam)
        {
            if (!BoltNetwork.IsServer)
            {
                Debug.LogWarning($"[Caldalin] SetPlayerTeam: 只有服务器可以更改玩家队伍");
                return false;
            }

            if (connection == null)
            {
                Debug.LogWarning($"[Caldalin] SetPlayerTeam: connection 为 null");
                return false;
            }

            // allowClientUpdate is false because the server check above has already passed.
            return SetPlayerTeam(connection.ConnectionId, newTeam, allowClientUpdate: false);
        }
        
        /// <summary>
        /// 更改玩家的队伍（通过ConnectionId）
        /// </summary>
        /// <param name="connectionId">玩家ConnectionId</param>
        /// <param name="newTeam">新队伍</param>
        /// <param name="allowClientUpdate">是否允许客户端更新（从同步包处理时）</param>
        /// <returns>成功返回 true，失败返回 false</returns>
        public static bool SetPlayerTeam(uint connectionId, Team newTeam, bool allowClientUpdate = false)
        {
            // Off the server, writes are allowed only when the caller flags a sync packet with
            // allowClientUpdate; every other call is refused.
            if (!BoltNetwork.IsServer && !allowClientUpdate)
            {
                Debug.LogWarning($"[Caldalin] SetPlayerTeam: 只有服务器可以更改玩家队伍");
                return false;
            }

            // 只拒绝负数的队伍值
            if ((int)newTeam < 0)
            {
                Debug.LogWarning($"[Caldalin] SetPlayerTeam: 无效的队伍 {newTeam}");
                return false;
            }

            // 兼容征服模式：仅允许玩家队伍在联机征服中落到 Red
            if (GameRoomModeState.Current == GameRoomMode.Campaign || GameRoomModeState.Selected == GameRoomMode.Campaign)
            {
                // In Campaign every non-Red team is refused without a warning, and the table keeps
                // its old value.
                if (newTeam != Team.Red)
                {
                    return false;
                }
            }

            UpsertPlayerTeam(connectionId, newTeam);
            return true;
        }

        internal static void UpsertPlayerTeam(uint connectionId, Team team)
        {
            // (Team)(-1) marks an id that had no entry, so a first insert always differs and is
            // logged as a change from -1.
            var oldTeam = connectionToTeamMap.TryGetValue(connectionId, out var old) ? old : (Team)(-1);
            connectionToTeamMap[connectionId] = team;
            
            // A new id takes the next index; an existing id keeps the index it already had even
            // when its team changes.
            if (!connectionToPlayerIndexMap.ContainsKey(connectionId))
            {
                connectionToPlayerIndexMap[connectionId] = nextPlayerIndex++;
            }
            
            if (oldTeam != team)
            {
                Debug.Log($"[Caldalin] 更改玩家队伍: ConnectionId={connectionId}, {oldTeam} -> {team}");
            }
        }

        /// <summary>
        /// 获取可用的队伍列表
        /// </summary>
        /// <returns>所有可用队伍的数组</returns>
        public static Team[] GetAvailableTeams()
        {
            // The cached array itself is returned, not a copy, so a caller writing into it changes
            // the list every later caller sees.
            return availableTeams;
        }

        /// <summary>
        /// 获取所有玩家的队伍映射
        /// </summary>
        /// <returns>ConnectionId 到队伍的映射字典</returns>
        public static Dictionary<uint, Team> GetAllPlayerTeams()
        {
            // A new dictionary is returned, so callers can change or iterate it while this table
            // changes.
            return new Dictionary<uint, Team>(connectionToTeamMap);
        }
        
        /// <summary>
        /// 强制将所有玩家（本地和远程）的队伍设置为指定队伍
        /// </summary>
        /// <param name="team">目标队伍（Landfall.TABS.Team）</param>
        public static void ForceAllPlayersTeam(Team team)
        {
            // 服务器本机条目（ConnectionId 0）与本地队伍也同步改为目标队伍
            UpsertPlayerTeam(0, team);
            // Unlike SetPlayerTeam, this path has no server or Campaign check, so it also runs on
            // clients and can set any team.
            SetLocalTeam(team);

            // Only live Bolt connections are updated; entries for ids without a current
            // connection, other than 0, keep their old team.
            if (BoltNetwork.IsRunning && BoltNetwork.Connections != null)
            {
                foreach (var conn in BoltNetwork.Connections)
                {
                    if (conn == null) continue;
                    UpsertPlayerTeam(conn.ConnectionId, team);
                }
            }

            // 仅在主机端重新广播全局队伍表状态
            try
            {
                // A failing broadcast is swallowed, so the local changes above stay in place.
                if (BoltNetwork.IsServer)
                {
                    PossessionSync.BroadcastPlayerRoster();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 清除所有队伍映射（通常在卸载时调用）
        /// </summary>
        public static void Clear()
        {
            // Resetting the applied version lets a client accept any version again in a new
            // session; hostStateVersion and LocalTeam are not reset.
            appliedStateVersion = 0;
            connectionToTeamMap.Clear();
            connectionToPlayerIndexMap.Clear();
            nextPlayerIndex = 0;
            Debug.Log($"[Caldalin] PlayerTeamMapping 已清除");
        }
    }
}
