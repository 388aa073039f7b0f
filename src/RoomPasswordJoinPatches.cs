/*
 * Carries a join password chosen on the client into RoomPasswordSystem at the moment the game
 * starts joining a session. SetPendingJoinPassword stores the value, and a Harmony prefix on
 * NetworkService.JoinSessionAsync reads it each time a join begins. The prefix only logs and
 * forwards the value; it never blocks or alters the join.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TFBGames;
using Photon.Bolt.Matchmaking;
using Photon.Bolt;
using Photon.Bolt.Utils;
using UdpKit;

namespace Caldalin
{
    internal static class RoomPasswordJoinPatches
    {
        /// <summary>
        /// Patches only the exact JoinSessionAsync(bool, JoinSessionProperties,
        /// JoinSessionCallback) overload. If that overload is missing, no patch is applied, and
        /// only the completion line is logged.
        /// </summary>
        public static void ApplyPatches()
        {
            Harmony harmony = new Harmony("Caldalin.RoomPasswordJoin");
            
            // Patch NetworkService.JoinSessionAsync 方法 - 仅记录暗号
            MethodInfo joinSessionAsyncMethod = AccessTools.Method(typeof(TFBGames.NetworkService), "JoinSessionAsync",
                new Type[] { typeof(bool), typeof(JoinSessionProperties), typeof(JoinSessionCallback) });
            if (joinSessionAsyncMethod != null)
            {
                HarmonyMethod joinSessionAsyncPrefix = new HarmonyMethod(typeof(RoomPasswordJoinPatches), nameof(JoinSessionAsyncPrefix));
                harmony.Patch(joinSessionAsyncMethod, prefix: joinSessionAsyncPrefix);
                UnityEngine.Debug.Log("[Caldalin] 已Patch NetworkService.JoinSessionAsync (暗号验证)");
            }

            UnityEngine.Debug.Log("[Caldalin] RoomPasswordJoin 补丁应用完成");
        }

        /// <summary>
        /// 设置待加入的暗号
        /// </summary>
        public static void SetPendingJoinPassword(string password)
        {
            // A null value is stored as empty, so both null and "" mean no password for the next
            // join.
            pendingJoinPassword = password ?? string.Empty;
        }

        // 临时存储加入时提供的暗号（使用setter方法设置）
        private static string pendingJoinPassword = string.Empty;
        
        // Prefix 方法：JoinSessionAsync(bool isQuickGame, JoinSessionProperties properties, JoinSessionCallback callback)
        // 客户端加入时，如果提供了暗号，只记录日志和目标暗号，不阻止加入
        private static void JoinSessionAsyncPrefix(TFBGames.NetworkService __instance, bool isQuickGame, JoinSessionProperties properties, JoinSessionCallback callback)
        {
            // The pending value is not cleared after use, so it is forwarded again on every later
            // join until SetPendingJoinPassword changes it.
            if (!string.IsNullOrEmpty(pendingJoinPassword))
            {
                UnityEngine.Debug.Log("[Caldalin] 尝试使用暗号加入房间: " + properties.SessionId);
                // 记录目标暗号，用于后续验证
                RoomPasswordSystem.SetTargetRoomPassword(pendingJoinPassword);
            }
            else
            {
                UnityEngine.Debug.Log("[Caldalin] 加入房间: " + properties.SessionId + "（未使用暗号系统）");
            }
        }
    }
}
