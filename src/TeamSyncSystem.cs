/*
 * Shares team assignments between the Bolt host and its clients through Photon room properties. On
 * the server, a postfix on the game's connection handler writes the connecting client's team under
 * a key built from its ConnectionId. It writes once right away and again 0.5 s later through a
 * coroutine. On clients, prefixes on NetworkService.RemotePlayerTeam and
 * PlayerTeamMapping.GetLocalPlayerTeam answer from PlayerTeamMapping using the client's own server
 * connection id, or else from the room properties, and cache the answer in localPlayerTeam. The
 * session and its property token are reached by reflection and checked by type name, so each step
 * quietly gives up when those types differ.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using TFBGames;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using Caldalin;

namespace Caldalin
{
    /// <summary>
    /// 队伍同步系统：确保客户端/Host互相知道对方的队伍
    /// 补丁：
    /// 1. BoltConnectionPatches.ConnectedPostfix → 服务器发送队伍到客户端
    /// 2. NetworkService.RemotePlayerTeam → 客户端读取远程玩家队伍
    /// 3. PlayerTeamMapping.GetLocalPlayerTeam → 客户端读取本地玩家队伍（覆盖）
    /// </summary>
    internal static class TeamSyncSystem
    {
        /// <summary>
        /// Cached team for the local player, written by the client prefixes and by
        /// SetLocalPlayerTeam. Blue also serves as the "nothing known yet" value in the fallback
        /// checks.
        /// </summary>
        private static Team localPlayerTeam = Team.Blue;

        // 防止 ConnectedPostfix 被触发2次导致重复 DelayedSyncTeam
        private static uint _syncedConnectId = 0;
        /// <summary>
        /// Together with _syncedConnectId, this records the last connection and frame handled. Only
        /// a repeat for the same id in the same frame is dropped, so a reconnect on a later frame
        /// is synced again.
        /// </summary>
        private static int _syncedConnectFrame = 0;

        public static void ApplyPatches()
        {
            // Each patch is applied only if its target is found by name, and a log line is written
            // only when it succeeds.
            Harmony h = new Harmony("Caldalin.TeamSync");

            // Patch 1: BoltConnectionPatches.ConnectedPostfix Postfix
            System.Reflection.MethodInfo connectedPostfix = AccessTools.Method(
                typeof(BoltConnectionPatches), "ConnectedPostfix");
            if (connectedPostfix != null)
            {
                HarmonyMethod post = new HarmonyMethod(typeof(TeamSyncSystem), "ConnectedPostfixPostfix");
                h.Patch(connectedPostfix, postfix: post);
                UnityEngine.Debug.Log("[Caldalin] 已Patch BoltConnectionPatches.ConnectedPostfix (队伍同步)");
            }

            // Patch 2: NetworkService.RemotePlayerTeam getter Prefix
            System.Reflection.PropertyInfo remoteTeamProp = AccessTools.Property(
                typeof(NetworkService), "RemotePlayerTeam");
            if (remoteTeamProp != null)
            {
                // The prefix goes on the property's getter method, because Harmony patches methods
                // rather than properties.
                System.Reflection.MethodInfo getter = remoteTeamProp.GetGetMethod();
                if (getter != null)
                {
                    HarmonyMethod prefix = new HarmonyMethod(typeof(TeamSyncSystem), "RemotePlayerTeamPrefix");
                    h.Patch(getter, prefix: prefix);
                    UnityEngine.Debug.Log("[Caldalin] 已Patch NetworkService.RemotePlayerTeam (队伍同步)");
                }
            }

            // Patch 3: PlayerTeamMapping.GetLocalPlayerTeam Prefix (覆盖游戏读取，让客户端能读服务器设置的队伍)
            System.Reflection.MethodInfo getLocalTeam = AccessTools.Method(
                typeof(PlayerTeamMapping), "GetLocalPlayerTeam");
            if (getLocalTeam != null)
            {
                HarmonyMethod prefix = new HarmonyMethod(typeof(TeamSyncSystem), "GetLocalPlayerTeamPrefix");
                h.Patch(getLocalTeam, prefix: prefix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch PlayerTeamMapping.GetLocalPlayerTeam (队伍同步)");
            }

            UnityEngine.Debug.Log("[Caldalin] TeamSyncSystem 补丁应用完成");
        }

        // ==================== Patch 实现 ====================

        /// <summary>
        /// ConnectedPostfix Postfix：服务端收到客户端连接后，发送队伍映射到客户端
        /// </summary>
        private static void ConnectedPostfixPostfix(BoltConnection connection)
        {
            // Only a running host writes room properties; clients and stopped sessions return at
            // once.
            if (connection == null || !BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return;

            // 防止帧内重复调用（Bolt可能触发2次ConnectedPostfix）
            int currentFrame = Time.frameCount;
            if (_syncedConnectId == connection.ConnectionId && _syncedConnectFrame == currentFrame)
                return;
            // Recorded before the work below, so a call that throws still blocks a same-frame
            // repeat.
            _syncedConnectId = connection.ConnectionId;
            _syncedConnectFrame = currentFrame;

            try
            {
                Team assignedTeam = PlayerTeamMapping.GetPlayerTeam(connection);
                UnityEngine.Debug.Log($"[Caldalin] TeamSyncSystem: 发送队伍分配到客户端 ConnectionId={connection.ConnectionId}, Team={assignedTeam}");

                // 通过房间属性传递（连接建立后立即修改）
                SyncTeamMappingToRoom(connection.ConnectionId, assignedTeam);

                // 使用 MainThreadDispatch 延迟0.5s 再同步（确保连接已初始化）
                MainThreadDispatch.StartCoroutine(DelayedSyncTeam(connection, assignedTeam));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[Caldalin] TeamSyncSystem.ConnectedPostfixPostfix 错误: {e.Message}");
            }
        }

        /// <summary>
        /// 通过 ProtocolToken（房间属性）发送队伍信息到客户端
        /// </summary>
        private static void SyncTeamToClientViaRoomProperties(BoltConnection connection, Team team)
        {
            // Each lookup step returns quietly when a piece is missing: no session, a session type
            // other than PhotonSession, no token method, or a token that is not
            // PhotonRoomProperties.
            try
            {
                UdpKit.UdpSession session = BoltMatchmaking.CurrentSession;
                if (session == null)
                    return;

                Type sessionType = session.GetType();
                if (sessionType.Name != "PhotonSession")
                    return;

                // 获取 ProtocolToken（PhotonRoomProperties 对象）
                MethodInfo tokenMethod = sessionType.GetMethod("GetProtocolToken");
                if (tokenMethod == null)
                    return;

                object tokenObj = tokenMethod.Invoke(session, null);
                if (tokenObj == null)
                    return;

                Type tokenType = tokenObj.GetType();
                if (tokenType.Name != "PhotonRoomProperties")
                    return;

                // 设置值
                MethodInfo setValue = tokenType.GetMethod("SetValue", new Type[] { typeof(string), typeof(object) });
                if (setValue != null)
                {
                    // The enum is stored as its int value. For example, ConnectionId 3 whose team
                    // has int value 1 writes MP16_Team_3 = 1.
                    string key = $"MP16_Team_{connection.ConnectionId}";
                    setValue.Invoke(tokenObj, new object[] { key, (int)team });
                    UnityEngine.Debug.Log($"[Caldalin] TeamSyncSystem: 已设置房间属性 {key} = {(int)team}");
                }

                // 同步到房间
                MethodInfo updateMethod = sessionType.GetMethod("UpdateProperties");
                if (updateMethod != null)
                {
                    updateMethod.Invoke(session, new object[] { tokenObj });
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] TeamSyncSystem.SyncTeamToClientViaRoomProperties 错误: {e.Message}");
            }
        }

        /// <summary>
        /// 延迟同步（等待连接完全建立）
        /// </summary>
        private static IEnumerator DelayedSyncTeam(BoltConnection connection, Team team)
        {
            // Waits 0.5 s and writes the same mapping again. If the connection is no longer listed
            // by then, SyncTeamMappingToRoom takes its direct-write branch.
            yield return new WaitForSeconds(0.5f);
            if (connection != null)
            {
                SyncTeamMappingToRoom(connection.ConnectionId, team);
            }
        }

        /// <summary>
        /// 将ConnectionId→Team映射写入房间属性（供服务器查询），client端也可作为fallback来源
        /// </summary>
        internal static void SyncTeamMappingToRoom(uint connectionId, Team team)
        {
            // 找到从此ConnectionId建立的connection
            BoltConnection conn = null;
            // Searches the active connections for the id. Both branches write the same key; the
            // direct branch just skips the PhotonRoomProperties type-name check.
            if (BoltNetwork.Connections != null)
            {
                foreach (BoltConnection c in BoltNetwork.Connections)
                {
                    if (c != null && c.ConnectionId == connectionId)
                    {
                        conn = c;
                        break;
                    }
                }
            }

            if (conn != null)
            {
                SyncTeamToClientViaRoomProperties(conn, team);
            }
            else
            {
                // 连接还不活跃，直接在房间属性写 manual key
                try
                {
                    UdpKit.UdpSession session = BoltMatchmaking.CurrentSession;
                    if (session == null)
                        return;

                    Type sessionType = session.GetType();
                    if (sessionType.Name != "PhotonSession")
                        return;

                    // In this branch a missing GetProtocolToken, SetValue or UpdateProperties is
                    // skipped through ?. instead of returning, and any exception is swallowed.
                    MethodInfo tokenMethod = sessionType.GetMethod("GetProtocolToken");
                    object tokenObj = tokenMethod?.Invoke(session, null);
                    if (tokenObj == null)
                        return;

                    Type tokenType = tokenObj.GetType();
                    MethodInfo setValue = tokenType.GetMethod("SetValue", new Type[] { typeof(string), typeof(object) });
                    setValue?.Invoke(tokenObj, new object[] { $"MP16_Team_{connectionId}", (int)team });

                    MethodInfo updateMethod = sessionType.GetMethod("UpdateProperties");
                    updateMethod?.Invoke(session, new object[] { tokenObj });
                }
                catch { }
            }
        }

        /// <summary>
        /// NetworkService.RemotePlayerTeam Prefix：客户端从房间属性或ConnectionId读取远程玩家队伍
        /// </summary>
        private static bool RemotePlayerTeamPrefix(NetworkService __instance, ref Team __result)
        {
            // 客户端：优先从 PlayerTeamMapping.GetPlayerTeam(conn) 读取（由服务器告知的映射）
            // 或者从房间属性读取
            if (BoltNetwork.IsClient && BoltNetwork.IsRunning)
            {
                // Returning false with __result set replaces the getter's value. Every other path,
                // including an exception, runs the original getter.
                try
                {
                    // A known connection id takes priority: the team comes from PlayerTeamMapping
                    // and also refreshes the cache.
                    uint myId = PossessionSync.GetMyServerConnectionId();
                    if (myId != 0)
                    {
                        __result = PlayerTeamMapping.GetPlayerTeam(myId);
                        localPlayerTeam = __result;
                        return false; // 跳过原始方法
                    }

                    // 没拿到自己的ID，尝试从房间属性读取
                    Team fromRoom = ReadTeamFromRoomProperties();
                    // Blue counts as unknown here. If the room read gives Blue and the cache also
                    // holds Blue, the original getter decides. If the cache holds another team,
                    // the room value replaces it even when that value is Blue.
                    if (fromRoom != Team.Blue || localPlayerTeam != Team.Blue)
                    {
                        localPlayerTeam = fromRoom;
                        __result = localPlayerTeam;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning($"[Caldalin] TeamSyncSystem.RemotePlayerTeamPrefix 错误: {e.Message}");
                }
            }
            return true; // 执行原始方法
        }

        /// <summary>
        /// GetLocalPlayerTeam Prefix：同样从服务器同步的队伍返回
        /// </summary>
        private static bool GetLocalPlayerTeamPrefix(ref Team __result)
        {
            // Uses the same order as RemotePlayerTeamPrefix: connection id first, then the room
            // properties, then the original method.
            if (BoltNetwork.IsClient && BoltNetwork.IsRunning)
            {
                try
                {
                    uint myId = PossessionSync.GetMyServerConnectionId();
                    if (myId != 0)
                    {
                        localPlayerTeam = PlayerTeamMapping.GetPlayerTeam(myId);
                        __result = localPlayerTeam;
                        return false;
                    }

                    Team fromRoom = ReadTeamFromRoomProperties();
                    if (fromRoom != Team.Blue || localPlayerTeam != Team.Blue)
                    {
                        localPlayerTeam = fromRoom;
                        __result = localPlayerTeam;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning($"[Caldalin] TeamSyncSystem.GetLocalPlayerTeamPrefix 错误: {e.Message}");
                }
            }
            return true;
        }

        /// <summary>
        /// 从房间属性读取队伍（服务器通过 ProtocolToken 写入）
        /// </summary>
        private static Team ReadTeamFromRoomProperties()
        {
            // Any missing piece or failure returns Blue, the same value the callers treat as not
            // found.
            try
            {
                UdpKit.UdpSession session = BoltMatchmaking.CurrentSession;
                if (session == null)
                    return Team.Blue;

                Type sessionType = session.GetType();
                if (sessionType.Name != "PhotonSession")
                    return Team.Blue;

                MethodInfo tokenMethod = sessionType.GetMethod("GetProtocolToken");
                if (tokenMethod == null)
                    return Team.Blue;

                object tokenObj = tokenMethod.Invoke(session, null);
                if (tokenObj == null)
                    return Team.Blue;

                Type tokenType = tokenObj.GetType();
                if (tokenType.Name != "PhotonRoomProperties")
                    return Team.Blue;

                // 尝试读取 MP16_Team_X（遍历 connections）
                if (BoltNetwork.Connections != null && System.Linq.Enumerable.Any(BoltNetwork.Connections))
                {
                    // Returns the team stored for the first connection that has an int value under
                    // its key.
                    foreach (BoltConnection c in BoltNetwork.Connections)
                    {
                        string key = $"MP16_Team_{c.ConnectionId}";
                        // GetValue is looked up by a single string parameter and then closed over
                        // int with MakeGenericMethod before it is called.
                        MethodInfo getValue = tokenType.GetMethod("GetValue", new Type[] { typeof(string) });
                        if (getValue != null)
                        {
                            object result = getValue.MakeGenericMethod(typeof(int)).Invoke(tokenObj, new object[] { key });
                            // A missing or non-int value moves on to the next connection's key.
                            if (result != null && result is int)
                            {
                                Team found = (Team)(int)result;
                                UnityEngine.Debug.Log($"[Caldalin] TeamSyncSystem: 从房间属性读取到队伍 ConnectionId={c.ConnectionId}, Team={found}");
                                return found;
                            }
                        }
                    }
                }

                return Team.Blue;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] TeamSyncSystem.ReadTeamFromRoomProperties 错误: {e.Message}");
                return Team.Blue;
            }
        }

        // ==================== 公共API ====================

        /// <summary>
        /// 设置本地玩家队伍（供其他系统调用）
        /// </summary>
        public static void SetLocalPlayerTeam(Team team)
        {
            // Only the cache is set. On a running client, the patched getters may overwrite it on
            // their next call.
            localPlayerTeam = team;
            UnityEngine.Debug.Log($"[Caldalin] TeamSyncSystem: 设置本地玩家队伍为 {team}");
        }

        /// <summary>
        /// 获取本地玩家队伍
        /// </summary>
        public static Team GetLocalPlayerTeam()
        {
            // Returns the cache without asking the network, so it reflects the last value written
            // by a prefix or by SetLocalPlayerTeam.
            return localPlayerTeam;
        }
    }
}
