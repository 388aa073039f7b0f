/*
 * Keeps a hosted session joinable while it has free slots, and carries a host-chosen lock as a
 * room property without closing the room. SetRoomLocked stores IsManuallyClosed; one frame later
 * the session token is set open and the lock property is published. EnsureOpen reopens a closed
 * token while connections are below the maximum. It runs from the Connected hooks, after host info
 * is set, 0.3 s after a connect, and every 2 seconds from a coroutine that also sends a heartbeat
 * event to the local peer. All session pushes go through SafeUpdateSession.
 */
using System;
using System.Collections;
using HarmonyLib;
using Photon.Bolt;
using Photon.Bolt.Matchmaking;
using TFBGames;
using UdpKit;
using UdpKit.Platform.Photon;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 房间开放控制补丁
    /// 放宽房间开关逻辑，支持16人联机
    /// </summary>
    internal static class RoomOpenPatches
    {
        // 房间锁定状态的房间属性键
        internal const string ROOM_LOCKED_KEY = "MP16_Locked";
        /// <summary>
        /// While UpdateSession is running, a nested SafeUpdateSession call returns without
        /// updating.
        /// </summary>
        private static bool updatingSession; // 防重入

        // 记录主机是否手动关闭了房间
        public static bool IsManuallyClosed { get; set; }
        
        // 手动锁定/解锁房间
        // 下一帧同时写入锁定属性与 IsOpen
        public static void SetRoomLocked(bool locked)
        {
            IsManuallyClosed = locked;

            UnityEngine.Debug.Log($"[Caldalin] {(locked ? "已锁定" : "已解锁")}房间");
            // The token write is deferred to a coroutine that waits one frame.
            MainThreadDispatch.StartCoroutine(CoApplyLockNextFrame());
        }

        private static IEnumerator CoApplyLockNextFrame()
        {
            yield return null;
            var session = RoomProps.CurrentToken();
            if (session != null)
            {
                // The token stays open even when locked; the lock travels as the 1 or 0 room
                // property, which IsLockedValue decodes.
                session.IsOpen = true;
                session.AddRoomProperty(ROOM_LOCKED_KEY, IsManuallyClosed ? 1 : 0, true);
                SafeUpdateSession(session);
            }
        }

        public static bool IsPropertiesLocked(object properties)
        {
            return IsLockedValue(RoomProps.ReadString(properties, ROOM_LOCKED_KEY));
        }

        public static bool IsLockedValue(string value)
        {
            // "1", or "true" in any case, is locked; "0", null, empty and every other string are
            // not.
            return value == "1" || string.Equals(value, "True", StringComparison.OrdinalIgnoreCase);
        }
        
        private static void SafeUpdateSession(IProtocolToken token)
        {
            if (token == null || updatingSession) return;
            updatingSession = true;
            try
            {
                BoltMatchmaking.UpdateSession(token);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] UpdateSession 失败: {ex.Message}");
            }
            finally
            {
                // Clears the guard even when UpdateSession throws, so later updates are not
                // blocked for good.
                updatingSession = false;
            }
        }
        
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.RoomOpen");

            // 1) 玩家连接时同步房间开放状态
            var connectedMethod = AccessTools.Method(typeof(NetworkService), "Connected");
            harmony.Patch(connectedMethod,
                prefix: new HarmonyMethod(typeof(RoomOpenPatches), nameof(ConnectedPrefix)),
                postfix: new HarmonyMethod(typeof(RoomOpenPatches), nameof(ConnectedPostfix))
            );

            // 2) 主机信息更新后检查房间开放状态
            var setHostInfoMethod = AccessTools.Method(typeof(PhotonPoller), "SetHostInfoRoutine");
            harmony.Patch(setHostInfoMethod,
                postfix: new HarmonyMethod(typeof(RoomOpenPatches), nameof(SetHostInfoRoutinePostfix))
            );

            // 3) 定期检查房间开放状态并发送保持连接心跳
            MainThreadDispatch.StartCoroutine(PeriodicEnsureRoomOpen());
            UnityEngine.Debug.Log($"[Caldalin] RoomOpen 补丁应用完成");
        }

        private static bool EnsureOpen(string source)
        {
            var session = BoltMatchmaking.CurrentSession;
            var token = RoomProps.CurrentToken();
            // Returns true, meaning not full, when this peer is not a running host or has no
            // Photon session or token; callers then have nothing to close.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning || !(session is PhotonSession) || token == null)
                return true;

            // A full room, such as 16/16, returns false without touching the token;
            // ConnectedPostfix then closes it.
            if (session.ConnectionsCurrent >= session.ConnectionsMax)
                return false;

            if (!token.IsOpen)
            {
                token.IsOpen = true;
                SafeUpdateSession(token);
                UnityEngine.Debug.Log($"[Caldalin] {source}: 房间恢复开放 ({session.ConnectionsCurrent}/{session.ConnectionsMax})");
            }
            return true;
        }

        private static IEnumerator PeriodicEnsureRoomOpen()
        {
            // One WaitForSeconds object is reused for every 2-second wait.
            var wait = new WaitForSeconds(2f);
            while (true)
            {
                yield return wait;
                SendStayConnectedHeartbeat();
                // The try covers only the call, so an exception is logged and the endless loop
                // keeps running.
                try { EnsureOpen("PeriodicEnsureRoomOpen"); } catch (Exception ex) { UnityEngine.Debug.LogWarning($"[Caldalin] PeriodicEnsureRoomOpen 错误: {ex.Message}"); }
            }
        }

        private static void ConnectedPrefix()
        {
            try { EnsureOpen("ConnectedPrefix"); } catch (Exception ex) { UnityEngine.Debug.LogWarning($"[Caldalin] ConnectedPrefix 错误: {ex.Message}"); }
        }

        private static void ConnectedPostfix()
        {
            try
            {
                // An open-capable room gets a second check later; a full room is closed here if
                // its token is still open.
                if (EnsureOpen("ConnectedPostfix"))
                {
                    // 新玩家刚加入后，服务器连接数可能还没立即更新，需要稍后再次检查
                    MainThreadDispatch.StartCoroutine(DelayedReopenRoomAfterConnect());
                }
                else
                {
                    var token = RoomProps.CurrentToken();
                    if (token != null && token.IsOpen)
                    {
                        token.IsOpen = false;
                        SafeUpdateSession(token);
                        UnityEngine.Debug.Log("[Caldalin] 房间已满员，关闭房间");
                    }
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Caldalin] ConnectedPostfix 错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 新玩家加入后延迟检查，确保状态正确
        /// </summary>
        private static IEnumerator DelayedReopenRoomAfterConnect()
        {
            // Gives the connection count 0.3 s to catch up before checking again.
            yield return new WaitForSeconds(0.3f);
            try { EnsureOpen("DelayedReopenRoomAfterConnect"); } catch (Exception ex) { UnityEngine.Debug.LogWarning($"[Caldalin] DelayedReopenRoomAfterConnect 错误: {ex.Message}"); }
        }

        private static void SetHostInfoRoutinePostfix(UdpSession session)
        {
            // Any non-null session triggers the check, but EnsureOpen reads the current session
            // and token, not this argument.
            if (session != null)
            {
                MainThreadDispatch.Run(() =>
                {
                    try { EnsureOpen("SetHostInfoRoutinePostfix"); } catch (Exception ex) { UnityEngine.Debug.LogWarning($"[Caldalin] SetHostInfoRoutinePostfix 错误: {ex.Message}"); }
                });
            }
        }

        private static void SendStayConnectedHeartbeat()
        {
            if (BoltNetwork.IsRunning && BoltNetwork.IsConnected)
            {
                // Sent only to this peer and unreliably; a null event from Create is skipped.
                var evt = PleaseStayConnectedEvent.Create(GlobalTargets.OnlySelf, ReliabilityModes.Unreliable);
                evt?.Send();
            }
        }
    }
}
