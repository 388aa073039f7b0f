/*
 * Gates incoming Bolt connections on the server by patching GlobalEventListener's connect-request,
 * connected and disconnected callbacks with Harmony, so nothing here acts until ApplyPatches has
 * run. The connect-request prefix only logs. ConnectedPostfix does the checking: it turns
 * connections away while the room is manually closed and, in a Photon session, starts a coroutine
 * that disconnects the connection unless RoomPasswordSystem marks it authorized within 15 seconds.
 * VerifyingConnections and RoomPasswordSystem's authorization flags are shared by the connect,
 * timeout and disconnect paths, and DisconnectedPostfix clears both along with the per-player
 * helpers.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using UdpKit;

namespace Caldalin
{
    /// <summary>
    /// 连接/断开处理、房间暗号校验
    /// </summary>
    internal static class BoltConnectionPatches
    {
        /// <summary>
        /// ID and Time.frameCount of the last connection handled by ConnectedPostfix; a repeat call
        /// for the same ID in the same frame returns early, so verification and registration run
        /// once per connect.
        /// </summary>
        private static uint _handledConnectId;
        private static int _handledConnectFrame;
        private static uint _handledDisconnectId;
        private static int _handledDisconnectFrame;

        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.BoltConnection");

            // AccessTools.Method returns null when the method is not found; that patch is then
            // skipped and the others still apply.
            var connectionRequestMethod = AccessTools.Method(typeof(GlobalEventListener), "ConnectRequest");
            if (connectionRequestMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(BoltConnectionPatches), "ConnectRequestPrefix");
                harmony.Patch(connectionRequestMethod, prefix: prefix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch GlobalEventListener.ConnectRequest");
            }

            var connectedMethod = AccessTools.Method(typeof(GlobalEventListener), "Connected");
            if (connectedMethod != null)
            {
                var postfix = new HarmonyMethod(typeof(BoltConnectionPatches), "ConnectedPostfix");
                harmony.Patch(connectedMethod, postfix: postfix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch GlobalEventListener.Connected");
            }

            var disconnectedMethod = AccessTools.Method(typeof(GlobalEventListener), "Disconnected");
            if (disconnectedMethod != null)
            {
                var postfix = new HarmonyMethod(typeof(BoltConnectionPatches), "DisconnectedPostfix");
                harmony.Patch(disconnectedMethod, postfix: postfix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch GlobalEventListener.Disconnected");
            }

            UnityEngine.Debug.Log("[Caldalin] BoltConnection 补丁应用完成");
        }

        /// <summary>
        /// Every path returns true, so the original handler always runs and no request is refused
        /// here; rejection waits for ConnectedPostfix, where a BoltConnection exists to disconnect.
        /// </summary>
        private static bool ConnectRequestPrefix(UdpEndPoint endpoint, IProtocolToken token)
        {
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning) 
                return true;
            
            try
            {
                // 检查是否有房间暗号
                string roomPassword = RoomPasswordSystem.GetCurrentRoomPassword();
                if (string.IsNullOrEmpty(roomPassword))
                {
                    // 没有密码，允许连接
                    return true;
                }
                
                // 服务器端：记录连接请求，在Connected阶段验证
                UnityEngine.Debug.Log("[Caldalin] 服务器端：收到连接请求（房间有暗号），将在Connected阶段验证");
                
                return true;
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError($"[Caldalin] ConnectRequestPrefix 错误: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// IDs that have entered server-side verification; an ID stays here until
        /// DisconnectedPostfix removes it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<uint> VerifyingConnections = 
            new System.Collections.Generic.HashSet<uint>();

        private static void ConnectedPostfix(BoltConnection connection)
        {
            if (connection == null) return;

            int frame = Time.frameCount;
            if (_handledConnectId == connection.ConnectionId && _handledConnectFrame == frame)
                return;
            _handledConnectId = connection.ConnectionId;
            _handledConnectFrame = frame;

            if (BoltNetwork.IsServer)
            {
                // A locked room turns a new connection away with the locked notice.
                if (RoomOpenPatches.IsManuallyClosed)
                {
                    SendRoomLockedAndDisconnect(connection);
                    return;
                }
                // False means the connection has already been handed to
                // DisconnectUnauthorizedConnection, so the registration steps below are skipped
                // for it.
                if (!VerifyAndAcceptConnection(connection))
                {
                    UnityEngine.Debug.LogWarning($"[Caldalin] 服务器端：连接 {connection.ConnectionId} 未通过暗号验证，已断开");
                    return;
                }
                // Marked authorized here only when no handshake check is pending; a pending check
                // waits for the handshake or disconnects the connection on its timeout.
                if (!VerifyingConnections.Contains(connection.ConnectionId))
                    RoomPasswordSystem.MarkConnectionAuthorized(connection.ConnectionId);
            }

            PlayerTeamMapping.RegisterPlayer(connection);
            RoomPasswordSystem.SendMapStartToConnectionIfNeeded(connection);
            PossessionSync.OnClientConnected(connection);
        }

        /// <summary>
        /// Without a Photon session no check is made and the connection is kept.
        /// </summary>
        private static bool VerifyAndAcceptConnection(BoltConnection connection)
        {
            try
            {
                var session = BoltMatchmaking.CurrentSession;
                if (session == null || !(session is UdpKit.Platform.Photon.PhotonSession))
                    return true;

                string roomPassword = RoomPasswordSystem.GetCurrentRoomPassword();
                // Add returns false for an ID already being verified; the coroutine is skipped
                // only when that ID is also already authorized, so a repeat ID that is still
                // unauthorized starts a second timer. Verification starts whether or not the
                // password is empty.
                if (!VerifyingConnections.Add(connection.ConnectionId) && RoomPasswordSystem.IsConnectionAuthorized(connection.ConnectionId))
                    return true;

                // A MonoBehaviour from GameModeSwitchPatches hosts the coroutine; without one the
                // connection cannot be timed and is dropped at once.
                var coroutineRunner = GameModeSwitchPatches.GetCoroutineRunner();
                if (coroutineRunner != null)
                {
                    coroutineRunner.StartCoroutine(ImmediatePasswordVerification(connection, roomPassword));
                    return true;
                }

                UnityEngine.Debug.LogWarning("[Caldalin] 无法找到 MonoBehaviour，无法进行服务器端验证");
                DisconnectUnauthorizedConnection(connection);
                return false;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[Caldalin] VerifyAndAcceptConnection 错误: {ex.Message}");
                if (connection != null)
                    DisconnectUnauthorizedConnection(connection);
                return false;
            }
        }

        /// <summary>
        /// Polls every 0.5 s of scaled game time: elapsed runs 0, 0.5 … 14.5, giving 30 checks and
        /// then a final one after the last wait. It never authorizes anything itself.
        /// </summary>
        private static IEnumerator ImmediatePasswordVerification(BoltConnection connection, string roomPassword)
        {
            UnityEngine.Debug.Log($"[Caldalin] 服务器端：等待连接 {connection.ConnectionId} 发送 Mod 握手包...");

            const float timeout = 15f;
            for (float elapsed = 0f; elapsed < timeout; elapsed += 0.5f)
            {
                if (connection == null)
                    yield break;
                if (RoomPasswordSystem.IsConnectionAuthorized(connection.ConnectionId))
                {
                    UnityEngine.Debug.Log($"[Caldalin] 服务器端：连接 {connection.ConnectionId} 已通过 Mod 握手验证");
                    yield break;
                }
                yield return new WaitForSeconds(0.5f);
            }

            // Authorization can arrive during the last wait, so the flag is read once more before
            // disconnecting.
            if (!RoomPasswordSystem.IsConnectionAuthorized(connection.ConnectionId))
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] 服务器端：连接 {connection.ConnectionId} 验证超时（未收到 Mod 握手包），判定为非 Mod 玩家，断开连接");
                DisconnectUnauthorizedConnection(connection);
            }
        }

        /// <summary>
        /// Sends the rejection as a reliable ordered PlayerInfoEvent; a failure to build or send it
        /// is swallowed so the disconnect still happens.
        /// </summary>
        private static void SendRoomLockedAndDisconnect(BoltConnection connection)
        {
            if (connection == null) return;
            try
            {
                var evnt = PlayerInfoEvent.Create(connection, ReliabilityModes.ReliableOrdered);
                if (evnt != null)
                {
                    // Four-byte payload holding a fixed marker value, written in BitConverter's
                    // platform byte order.
                    byte[] data = new byte[4];
                    BitConverter.GetBytes(0xCAFE0009u).CopyTo(data, 0);
                    evnt.BinaryData = data;
                    evnt.PlayerName = "ROOM_LOCKED";
                    evnt.Send();
                }
            }
            catch { }

            // With a coroutine host the disconnect waits 0.2 s of real time, unaffected by
            // Time.timeScale, so the event can go out first.
            var coroutineRunner = GameModeSwitchPatches.GetCoroutineRunner();
            if (coroutineRunner != null)
                coroutineRunner.StartCoroutine(DelayedDisconnectLocked(connection));
            else
                DisconnectUnauthorizedConnection(connection);
        }

        private static IEnumerator DelayedDisconnectLocked(BoltConnection connection)
        {
            yield return new WaitForSecondsRealtime(0.2f);
            DisconnectUnauthorizedConnection(connection);
        }

        private static void DisconnectUnauthorizedConnection(BoltConnection connection)
        {
            // Authorized connections are never dropped here, so a handshake that lands just before
            // a timeout or locked-room disconnect keeps the connection.
            if (connection == null || RoomPasswordSystem.IsConnectionAuthorized(connection.ConnectionId))
                return;
            try
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] 服务器端：断开未授权连接 {connection.ConnectionId}（房间需要暗号）");
                connection.Disconnect();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[Caldalin] DisconnectUnauthorizedConnection 错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Connection may be null; then only the session check below runs.
        /// </summary>
        private static void DisconnectedPostfix(BoltConnection connection)
        {
            if (connection != null)
            {
                int frame = Time.frameCount;
                if (_handledDisconnectId == connection.ConnectionId && _handledDisconnectFrame == frame)
                    return;
                _handledDisconnectId = connection.ConnectionId;
                _handledDisconnectFrame = frame;
                // Clearing both the verifying entry and the authorization lets a later connection
                // reusing this ID start verification from scratch.
                VerifyingConnections.Remove(connection.ConnectionId);
                RoomPasswordSystem.ClearConnectionAuthorization(connection.ConnectionId);
                PossessionSync.OnClientDisconnected(connection.ConnectionId);
                PlayerTeamMapping.UnregisterPlayer(connection.ConnectionId);
                NetworkBattleControllerPatches.OnPlayerDisconnected(connection.ConnectionId);
            }

            // No current session means the match itself has ended; the IsCreatingRoom check keeps
            // the reset from firing while a new room is being set up.
            if (BoltMatchmaking.CurrentSession == null
                && !RoomPasswordSystem.IsCreatingRoom)
            {
                PossessionSync.ClearSessionPlayers();
                GameModeSwitchPatches.Reset();
                UnityEngine.Debug.Log("[Caldalin] 检测到会话已断开，重置游戏模式切换标志");
            }
        }
    }
}
