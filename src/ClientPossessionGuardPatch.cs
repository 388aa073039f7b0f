/*
 * Adds a Harmony prefix on CameraAbilityPossess.EnterUnit that decides whether the original
 * possession runs. In a networked session, a unit that is not a pending transform entry is refused
 * when its team differs from the local player's team. In any session, a unit with a nameplate
 * object is refused unless it is pending or already possessed by the local player. Each refusal is
 * logged and returns false, so EnterUnit does not run.
 */
using Landfall.TABS;
using Photon.Bolt;
using HarmonyLib;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 联机时禁止附身敌方单位，以及已有名牌 id 且不属于本地玩家的单位
    /// </summary>
    internal static class ClientPossessionGuardPatch
    {
        private static Harmony _harmony;
        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.ClientPossessionGuard");
            var enterUnitM = AccessTools.Method(typeof(CameraAbilityPossess), "EnterUnit", new System.Type[] { typeof(Unit) });
            if (enterUnitM != null)
            {
                _harmony.Patch(enterUnitM, prefix: new HarmonyMethod(typeof(ClientPossessionGuardPatch), nameof(EnterUnitPrefix)));
                Debug.Log("[Caldalin] ClientPossessionGuardPatch: 已 Patch CameraAbilityPossess.EnterUnit（有名牌 id 单位则拦截附身，本地判断）");
            }
        }

        /// <summary>
        /// Returning false stops the original EnterUnit.
        /// </summary>
        private static bool EnterUnitPrefix(Unit unitAPI, bool __runOriginal)
        {
            // A null unit is passed through to the original unchanged.
            if (unitAPI == null) return true;
            if (BoltNetwork.IsRunning)
            {
                // 待进入的受控单位允许附身
                if (!UnitTransformSyncPatches.IsPendingTransformEnter(unitAPI))
                {
                    // 本地玩家只能附身己方单位，不能附身敌方
                    Team localTeam = PlayerTeamMapping.GetLocalPlayerTeam();
                    if (unitAPI.Team != localTeam)
                    {
                        Debug.Log($"[Caldalin] ClientPossessionGuard: 拦截附身 — 己方为 {localTeam}，单位 {unitAPI.InstanceId} 为 {unitAPI.Team}，不能附身敌方");
                        __runOriginal = false;
                        return false;
                    }
                }
            }
            // This check runs even when no network session is running.
            if (PossessionSync.UnitHasNameplateGameObject(unitAPI) && !UnitTransformSyncPatches.IsPendingTransformEnter(unitAPI) && !PossessionSync.IsUnitPossessedByLocalPlayer(unitAPI))
            {
                Debug.Log($"[Caldalin] ClientPossessionGuard: 拦截附身 — 单位 {unitAPI.InstanceId} 已有名牌 id 物品，不执行附身");
                __runOriginal = false;
                return false;
            }
            return true;
        }
    }
}
