/*
 * In blind mode, units that do not belong to the local team are hidden on every client at spawn,
 * and the later reveal shows every unit again. Both prefixes return false on every path, so the
 * game's own methods never run once patched, even outside blind mode or when Bolt is not running.
 * The local team comes from PlayerTeamMapping, so each client hides the other side from its own
 * point of view.
 */
using HarmonyLib;
using Photon.Bolt;
using UnityEngine;
using TFBGames;
using Landfall.TABS;
using Landfall.TABS.GameMode;

namespace Caldalin
{
    /// <summary>
    /// 黑箱模式：放置阶段敌方单位按本机队伍藏起来，客机/观战者也不例外。
    /// 派系的 IsSpawnedInBlindPlacement 仅对「生成时的本地队伍」生效，其它客户端会显示敌方。
    /// </summary>
    internal static class BlindModePatches
    {
        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.BlindMode");

            var applySettings = AccessTools.Method(
                typeof(NetworkUnitsManager), "ApplyProjectMarsBlindModeSettings");
            if (applySettings != null)
            {
                harmony.Patch(
                    applySettings,
                    prefix: new HarmonyMethod(typeof(BlindModePatches), nameof(ApplyProjectMarsBlindModeSettingsPrefix)));
            }

            var showBlind = AccessTools.Method(typeof(OnlineMultiplayerGameMode), "ShowBlindPlacementUnits");
            if (showBlind != null)
            {
                harmony.Patch(
                    showBlind,
                    prefix: new HarmonyMethod(typeof(BlindModePatches), nameof(ShowBlindPlacementUnitsPrefix)));
            }

            Debug.Log("[Caldalin] BlindModePatches: 黑箱模式按本方队伍隐藏");
        }

        /// <summary>
        /// 本方单位正常显示；敌方在本机上隐藏（与其它客户端一致）。
        /// </summary>
        private static bool ApplyProjectMarsBlindModeSettingsPrefix(Unit spawnedUnit, Team spawnedUnitTeam)
        {
            // A null unit or an inactive session leaves the unit untouched, and the original is
            // still skipped.
            if (spawnedUnit == null || !BoltNetwork.IsRunning)
                return false;

            var controller = ServiceLocator.GetService<NetworkBattleController>();
            if (controller == null || !controller.blindMode)
                return false;

            var localTeam = PlayerTeamMapping.GetLocalPlayerTeam();
            // Units of the local team stay visible and get no blind-mode changes.
            if (spawnedUnitTeam == localTeam)
                return false;

            // Marks the enemy unit and its ShowProjectile children as being in a blind game.
            spawnedUnit.IsSpawnedInBlindPlacement = true;

            var projectiles = spawnedUnit.GetComponentsInChildren<ShowProjectile>();
            if (projectiles != null)
            {
                for (int i = 0; i < projectiles.Length; i++)
                {
                    if (projectiles[i] != null)
                        projectiles[i].IsInBlindGame = true;
                }
            }

            // Collects the unit's renderers, turns off its spawn effects object and then hides the
            // renderers.
            spawnedUnit.GetAllRenderers();
            if (spawnedUnit.SpawnEffects != null)
                spawnedUnit.SpawnEffects.gameObject.SetActive(false);

            spawnedUnit.ShowRenderers(false);
            return false;
        }

        /// <summary>
        /// 开场揭示：显示全部单位。
        /// </summary>
        private static bool ShowBlindPlacementUnitsPrefix()
        {
            // Nothing is revealed in the main menu scene or without a running session.
            if (!BoltNetwork.IsRunning || TABSSceneManager.IsInMainMenuScene())
                return false;

            var controller = ServiceLocator.GetService<NetworkBattleController>();
            if (controller == null || !controller.blindMode)
                return false;

            // Covers every Unit in the loaded scenes, both teams included, so it undoes the hiding
            // done at spawn.
            var units = Object.FindObjectsOfType<Unit>();
            if (units == null)
                return false;

            for (int i = 0; i < units.Length; i++)
            {
                var unit = units[i];
                if (unit == null)
                    continue;

                // Reverses each change made at spawn: the flag, the projectile flags and the
                // renderer visibility.
                unit.IsSpawnedInBlindPlacement = false;

                var projectiles = unit.GetComponentsInChildren<ShowProjectile>();
                if (projectiles != null)
                {
                    for (int p = 0; p < projectiles.Length; p++)
                    {
                        if (projectiles[p] != null)
                            projectiles[p].IsInBlindGame = false;
                    }
                }

                unit.ShowRenderers(true);
            }

            return false;
        }
    }
}
