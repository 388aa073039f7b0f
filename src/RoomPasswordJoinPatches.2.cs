/*
 * Patches the game's JoinSessionAsync with a prefix. When a password has been staged with
 * SetPendingJoinPassword, the prefix hands it to RoomPasswordSystem as the target room password
 * before the join proceeds. The prefix only logs and forwards and never cancels the join. Within
 * this class the staged password is only assigned by SetPendingJoinPassword, so it applies to
 * every later join until that method is called again.
 */
using System;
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
    /// 房间密码加入补丁
    /// 拦截加入房间请求，记录加入时使用的暗号
    /// </summary>
    internal static class RoomPasswordJoinPatches
    {
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.RoomPasswordJoin");
            
            // Patch NetworkService.JoinSessionAsync 方法添加暗号验证
            var joinSessionAsyncMethod = AccessTools.Method(typeof(TFBGames.NetworkService), "JoinSessionAsync", 
                new Type[] { typeof(bool), typeof(JoinSessionProperties), typeof(JoinSessionCallback) });
            // If that exact overload is not found, no patch is made and no error is logged, though
            // the completion message still prints.
            if (joinSessionAsyncMethod != null)
            {
                var joinSessionAsyncPrefix = new HarmonyMethod(typeof(RoomPasswordJoinPatches), nameof(JoinSessionAsyncPrefix));
                harmony.Patch(joinSessionAsyncMethod, prefix: joinSessionAsyncPrefix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch NetworkService.JoinSessionAsync (暗号验证)");
            }
            
            UnityEngine.Debug.Log("[Caldalin] RoomPasswordJoin 补丁应用完成");
        }
        
        // 存储加入房间时使用的目标密码
        private static string pendingJoinPassword = string.Empty;
        
        /// <summary>
        /// 设置待加入房间的密码，用于后续验证
        /// </summary>
        public static void SetPendingJoinPassword(string password)
        {
            // Null becomes empty, so the prefix treats both as no password.
            pendingJoinPassword = password ?? string.Empty;
        }
        
        /// <summary>
        /// NetworkService.JoinSessionAsync 方法前置补丁
        /// 如果设置了目标密码，则将其设为目标房间密码
        /// </summary>
        private static void JoinSessionAsyncPrefix(TFBGames.NetworkService __instance, bool isQuickGame, TFBGames.JoinSessionProperties properties, TFBGames.JoinSessionCallback callback)
        {
            // 如果设置了目标密码，则用于后续的房间验证
            if (!string.IsNullOrEmpty(pendingJoinPassword))
            {
                // The prefix reads properties.SessionId for logging only; the join itself is not
                // altered here.
                UnityEngine.Debug.Log($"[Caldalin] 尝试使用暗号加入房间: {properties.SessionId}");
                
                // 设置目标房间密码，用于后续验证
                RoomPasswordSystem.SetTargetRoomPassword(pendingJoinPassword);
            }
            else
            {
                UnityEngine.Debug.Log($"[Caldalin] 加入房间: {properties.SessionId}（未使用暗号系统）");
            }
        }
    }
}
