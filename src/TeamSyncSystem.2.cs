/*
 * On a running Bolt client, replaces NetworkService.RemotePlayerTeam with the team that
 * PlayerTeamMapping holds for this client's server connection id. On the server, offline, or while
 * that id is still 0, the original getter runs.
 */
using HarmonyLib;
using Landfall.TABS;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 玩家队伍同步系统
    /// 客户端使用服务器广播的真实队伍 ID
    /// </summary>
    internal static class TeamSyncSystem
    {
        public static void ApplyPatches()
        {
            Harmony harmony = new Harmony("Caldalin.TeamSync");

            // Patch NetworkService.RemotePlayerTeam getter
            // 客户端始终使用服务器广播的队伍
            System.Reflection.MethodInfo remoteTeamGetter = AccessTools.PropertyGetter(typeof(NetworkService), nameof(NetworkService.RemotePlayerTeam));
            harmony.Patch(remoteTeamGetter, prefix: new HarmonyMethod(typeof(TeamSyncSystem), nameof(RemotePlayerTeamPrefix)));

            Debug.Log("[Caldalin] TeamSyncSystem 补丁应用完成");
        }

        /// <summary>
        /// 客户端使用服务器广播的队伍
        /// </summary>
        private static bool RemotePlayerTeamPrefix(ref Team __result)
        {
            if (BoltNetwork.IsClient && BoltNetwork.IsRunning)
            {
                // 通过我的连接 ID 获取队伍
                uint myConnId = PossessionSync.GetMyServerConnectionId();
                // Connection id 0 falls through to the original getter.
                if (myConnId != 0)
                {
                    Team serverTeam = PlayerTeamMapping.GetPlayerTeam(myConnId);
                    __result = serverTeam;
                    // The mapped team is returned as is; no check is made on it.
                    return false;  // 跳过原方法
                }
            }

            return true;  // 继续原方法
        }
    }
}
