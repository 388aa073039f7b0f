/*
 * Replaces the NetworkService.PlayerTeam getter with the team returned by
 * PlayerTeamMapping.GetLocalPlayerTeam. The original getter runs only if that lookup throws.
 */
using System;
using HarmonyLib;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// NetworkService补丁 - 核心联机逻辑
    /// 1 PlayerTeam 多玩家联机下返回玩家自己的队伍（修复对方骷髅问题）
    /// </summary>
    internal static class NetworkServicePatches
    {
        public static void ApplyPatches()
        {
            // Uses its own Harmony id, separate from the other patch classes.
            var harmony = new Harmony("Caldalin.NetworkService");
            
            // Patch1 - PlayerTeam getter - 多玩家联机下返回玩家自己的队伍
            var playerTeamGetter = AccessTools.PropertyGetter(
                typeof(NetworkService), "PlayerTeam");
            harmony.Patch(playerTeamGetter, prefix: new HarmonyMethod(
                typeof(NetworkServicePatches), nameof(PlayerTeamGetterPrefix)));
            
            Debug.Log("[Caldalin] NetworkService 补丁应用完成");
        }
        
        /// <summary>
        /// Patch1 - PlayerTeam getter prefix
        /// 多玩家联机下返回玩家自己的队伍
        /// </summary>
        private static bool PlayerTeamGetterPrefix(NetworkService __instance, ref Landfall.TABS.Team __result)
        {
            try
            {
                // 多玩家联机：返回玩家自己的队伍
                var localTeam = PlayerTeamMapping.GetLocalPlayerTeam();
                // Whatever the mapping returns is used as the result without further checks. The
                // original getter's logic is reached only through the exception path.
                __result = localTeam;
                return false; // 跳过原始方法
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] PlayerTeamGetterPrefix 错误: {ex.Message}");
                return true; // 出错时执行原始方法
            }
        }
    }
}
