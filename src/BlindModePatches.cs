/*
 * Replaces the stock blind-mode hiding so only units outside the local player's team are hidden.
 * Both prefixes always return false, so the original methods never run, even offline or when blind
 * mode is off; in those cases nothing happens. Hiding marks an enemy unit as blind-placed, flags
 * its ShowProjectile components, turns off its spawn effects and hides its renderers. The reveal
 * walks every Unit in the scene and undoes those flags and renderers for both teams.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Photon.Bolt;
using TFBG;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 黑箱只遮蔽敌方：按本方队伍跳过隐藏。
    /// </summary>
    internal static class BlindModePatches
    {
        public static void ApplyPatches()
        {
            Harmony harmony = new Harmony("Caldalin.BlindMode");

            var mApply = AccessTools.Method(typeof(NetworkUnitsManager), "ApplyProjectMarsBlindModeSettings");
            if (mApply != null)
            {
                harmony.Patch(mApply, prefix: new HarmonyMethod(typeof(BlindModePatches), nameof(ApplyProjectMarsBlindModeSettingsPrefix)));
            }

            var mShow = AccessTools.Method(typeof(OnlineMultiplayerGameMode), "ShowBlindPlacementUnits");
            if (mShow != null)
            {
                harmony.Patch(mShow, prefix: new HarmonyMethod(typeof(BlindModePatches), nameof(ShowBlindPlacementUnitsPrefix)));
            }

            Debug.Log("[Caldalin] BlindModePatches: 黑箱模式按本方队伍隐藏");
        }

        /// <summary>
        /// 完整跳过原版黑箱隐藏（它会隐藏所有单位，含己方）。
        /// 只对「敌方单位」执行：隐藏 + 隐藏攻击预警；己方单位与其投射物预警保持可见。
        /// </summary>
        private static bool ApplyProjectMarsBlindModeSettingsPrefix(Unit spawnedUnit, Team spawnedUnitTeam)
        {
            if (spawnedUnit == null || !BoltNetwork.IsRunning)
            {
                return false;
            }

            NetworkBattleController service = ServiceLocator.GetService<NetworkBattleController>();
            if (service == null || !service.blindMode)
            {
                return false;
            }

            // The team comes from PlayerTeamMapping, so each peer treats its own side as visible
            // and the other side as hidden.
            if (spawnedUnitTeam == PlayerTeamMapping.GetLocalPlayerTeam())
            {
                return false; // 己方单位：保持可见，不碰其攻击预警
            }

            // 敌方单位：只隐藏单位本体 + 其自身攻击预警
            spawnedUnit.IsSpawnedInBlindPlacement = true;
            // Every ShowProjectile under the unit, including nested children, is flagged. This
            // hides the unit's attack previews along with the body.
            ShowProjectile[] componentsInChildren = spawnedUnit.GetComponentsInChildren<ShowProjectile>();
            if (componentsInChildren != null)
            {
                for (int i = 0; i < componentsInChildren.Length; i++)
                {
                    if (componentsInChildren[i] != null)
                    {
                        componentsInChildren[i].IsInBlindGame = true;
                    }
                }
            }
            // Called before ShowRenderers(false), so the renderer list is gathered before the
            // renderers are hidden.
            spawnedUnit.GetAllRenderers();
            if (spawnedUnit.SpawnEffects != null)
            {
                spawnedUnit.SpawnEffects.gameObject.SetActive(false);
            }
            spawnedUnit.ShowRenderers(false);
            return false;
        }

        /// <summary>
        /// 代替原版 ShowBlindPlacementUnits：黑箱模式下显示场上全部单位并取消其攻击预警隐藏。
        /// </summary>
        private static bool ShowBlindPlacementUnitsPrefix()
        {
            // The main menu is excluded as well, and the original is skipped there too.
            if (!BoltNetwork.IsRunning || TABSSceneManager.IsInMainMenuScene())
            {
                return false;
            }

            NetworkBattleController service = ServiceLocator.GetService<NetworkBattleController>();
            if (service == null || !service.blindMode)
            {
                return false;
            }

            // Unity's FindObjectsOfType returns only active objects, so a unit that is inactive at
            // this moment stays flagged as hidden.
            Unit[] array = Object.FindObjectsOfType<Unit>();
            if (array == null)
            {
                return false;
            }

            foreach (Unit unit in array)
            {
                if (unit == null)
                {
                    continue;
                }
                // Own units were never hidden, so for them this only repeats the visible state.
                // Enemy units get their flags and renderers restored.
                unit.IsSpawnedInBlindPlacement = false;
                ShowProjectile[] componentsInChildren = unit.GetComponentsInChildren<ShowProjectile>();
                if (componentsInChildren != null)
                {
                    for (int j = 0; j < componentsInChildren.Length; j++)
                    {
                        if (componentsInChildren[j] != null)
                        {
                            componentsInChildren[j].IsInBlindGame = false;
                        }
                    }
                }
                unit.ShowRenderers(true);
            }
            return false;
        }
    }
}
