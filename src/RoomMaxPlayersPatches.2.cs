/*
 * Patches three networking methods of the game with Harmony, so a hosted session allows at least
 * 16 connections and join failures get custom handling. The SetupPlatform postfix raises the Bolt
 * config's server connection limit. The SetHostInfoRoutine prefix raises the session's
 * ConnectionsMax before that routine runs. Both only raise values below 16. The OnJoinRoomFailed
 * prefix logs the failure and hands two specific return codes to RoomPasswordSystem. None of this
 * applies until ApplyPatches has run.
 */
using HarmonyLib;
using Photon.Bolt;
using TFBGames;
using UnityEngine;
using UdpKit;
using UdpKit.Platform.Photon;

namespace Caldalin
{
    /// <summary>
    /// 房间人数限制补丁
    /// 确保房间最大人数被正确设置为16人
    /// </summary>
    internal static class RoomMaxPlayersPatches
    {
        private const int MAX_PLAYERS = 16;
        
        public static void ApplyPatches()
        {
            // Each patch group uses its own Harmony id.
            var harmony = new Harmony("Caldalin.RoomMaxPlayers");
            
            // Patch NetworkService.SetupPlatform - 在设置平台后强制设置最大人数
            var setupPlatformMethod = AccessTools.Method(typeof(NetworkService), "SetupPlatform");
            harmony.Patch(setupPlatformMethod,
                postfix: new HarmonyMethod(typeof(RoomMaxPlayersPatches), nameof(SetupPlatformPostfix))
            );
            
            // Patch PhotonPoller.SetHostInfoRoutine - 确保主机信息中人数正确
            var setHostInfoMethod = AccessTools.Method(typeof(PhotonPoller), "SetHostInfoRoutine");
            harmony.Patch(setHostInfoMethod,
                prefix: new HarmonyMethod(typeof(RoomMaxPlayersPatches), nameof(SetHostInfoRoutinePrefix))
            );
            
            // Patch PhotonPoller.OnJoinRoomFailed - 处理加入房间失败的情况
            var onJoinRoomFailedMethod = AccessTools.Method(typeof(PhotonPoller), "OnJoinRoomFailed");
            harmony.Patch(onJoinRoomFailedMethod,
                prefix: new HarmonyMethod(typeof(RoomMaxPlayersPatches), nameof(OnJoinRoomFailedPrefix))
            );
            
            UnityEngine.Debug.Log("[Caldalin] 房间人数限制补丁应用完成");
        }
        
        // NetworkService.SetupPlatform 后置补丁
        // 在游戏设置平台配置后，强制覆盖最大人数为16
        private static void SetupPlatformPostfix(BoltConfig __result)
        {
            if (__result != null)
            {
                // A limit of 8 becomes 16; a limit of 20 is left unchanged.
                if (__result.serverConnectionLimit < MAX_PLAYERS)
                {
                    __result.serverConnectionLimit = MAX_PLAYERS;
                }
            }
        }
        
        // PhotonPoller.SetHostInfoRoutine 前置补丁
        // 在设置主机信息前，确保 ConnectionsMax 为16
        private static void SetHostInfoRoutinePrefix(UdpSession session)
        {
            // As a prefix, this edits the session object before the original routine reads it;
            // larger maximums are kept.
            if (session != null && session.ConnectionsMax < MAX_PLAYERS)
            {
                session.ConnectionsMax = MAX_PLAYERS;
            }
        }
        
        /// <summary>
        /// 处理加入房间失败的情况：按错误码重试加入或提示房间已上锁
        /// </summary>
        private static void OnJoinRoomFailedPrefix(short returnCode, string message)
        {
            UnityEngine.Debug.LogWarning($"[Caldalin] OnJoinRoomFailed: 错误码={returnCode}, 消息={message}");

            // The prefix returns void, so the game's own failure handling still runs after these
            // branches.
            if (returnCode == 32758)
            {
                RoomPasswordSystem.RetryJoinFromOnJoinRoomFailed();
            }
            else if (returnCode == 32764 && !RoomPasswordSystem.IsJoiningByJoinCode()) // 房间已上锁
            {
                RoomPasswordSystem.ShowRoomLockedPopup();
            }
        }
    }
}
