/*
 * Harmony patches that keep layout units and their recorded owners consistent in online matches.
 * While Bolt is running, only the host replays a layout unit, through the placement brush's
 * internal method, and clients skip the replay entirely. Postfixes on TeamLayouts record the owner
 * of each unit added to a layout in UnitOwnershipSystem, keyed by the unit's runtime GUID, and
 * clear it when the unit is removed. Entering a new scene wipes every record. A target method that
 * AccessTools cannot find is simply left unpatched.
 */
using HarmonyLib;
using Photon.Bolt;
using UnityEngine;
using TFBGames;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;

namespace Caldalin
{
    /// <summary>
    /// 砖块英雄战斗结果后留在放置阶段时，布局单位可能在客机丢失（官方仅 ClearLayout，不重放布局）。
    /// 只有房主从 layout 资产重放 PlaceLayoutUnit；SpawnUnitEvent 在客机强制用命令者 owner。
    /// </summary>
    internal static class BattleRestartUnitSync
    {
        private static Harmony _harmony;

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.BattleRestartUnitSync");

            // Passing a null type array matches PlaceLayoutUnit by name alone, whatever its
            // parameters.
            var onlinePlace = AccessTools.Method(typeof(BrushBehaviourOnlineMultiplayer), "PlaceLayoutUnit",
                (System.Type[])null);
            if (onlinePlace != null)
            {
                _harmony.Patch(
                    onlinePlace,
                    prefix: new HarmonyMethod(typeof(BattleRestartUnitSync), nameof(PlaceLayoutUnitPrefix)));
                Debug.Log("[Caldalin] 已Patch BrushBehaviourOnlineMultiplayer.PlaceLayoutUnit (仅主机还原布局)");
            }

            var addLayout = AccessTools.Method(typeof(TeamLayouts), "AddUnitToLayout", (System.Type[])null);
            if (addLayout != null)
            {
                _harmony.Patch(
                    addLayout,
                    postfix: new HarmonyMethod(typeof(BattleRestartUnitSync), nameof(AddUnitToLayoutPostfix)));
            }

            var removeLayout = AccessTools.Method(typeof(TeamLayouts), "RemoveUnitFromLayout", (System.Type[])null);
            if (removeLayout != null)
            {
                _harmony.Patch(
                    removeLayout,
                    postfix: new HarmonyMethod(typeof(BattleRestartUnitSync), nameof(RemoveUnitFromLayoutPostfix)));
            }

            var enterScene = AccessTools.Method(typeof(OnlineMultiplayerGameMode), "OnEnterNewScene");
            if (enterScene != null)
            {
                _harmony.Patch(
                    enterScene,
                    postfix: new HarmonyMethod(typeof(BattleRestartUnitSync), nameof(OnEnterNewScenePostfix)));
            }

            Debug.Log("[Caldalin] BattleRestartUnitSync 补丁应用完成");
        }

        /// <summary>
        /// A client reports its own server connection id. The host always reports 0.
        /// </summary>
        private static uint GetLocalOwnerId()
        {
            if (!BoltNetwork.IsServer)
                return PossessionSync.GetMyServerConnectionId();
            return 0;
        }

        /// <summary>
        /// 仅房主执行官方 PlaceLayoutUnit 重放；客机不得重放（会重复生成 / 与 Spawn 包冲突）。
        /// 放置初始化 PlaceUnitsFromLayout 在 InitMultiplayer 之前执行，此时 IsRunning 仍为 false，
        /// 须先走官方贴图逻辑。
        /// </summary>
        private static bool PlaceLayoutUnitPrefix(
            BrushBehaviourOnlineMultiplayer __instance,
            TABSCampaignLevelAsset.TABSLayoutUnit unit,
            Team team,
            Quaternion unitRotation)
        {
            // Before Bolt is running, for example during the first layout placement, the original
            // method runs normally.
            if (!BoltNetwork.IsRunning || __instance == null || unit == null)
                return true;

            // Clients never replay layout units, because the host's spawns reach them instead.
            if (!BoltNetwork.IsServer)
                return false;

            var placementBrush = __instance.UnitPlacementBrush;
            // If there is no placement brush, nothing is placed and the original is still skipped.
            if (placementBrush == null)
                return false;

            // Campaign units keep the rotation they were given, and all other units use spawn
            // rotation. For example, unit.CampaignUnit == true gives useSpawnRotation == false.
            bool useSpawnRotation = !unit.CampaignUnit;
            placementBrush.PlaceLayoutUnitInternal(unit, team, true, unitRotation, useSpawnRotation);
            return false;
        }

        private static void AddUnitToLayoutPostfix(Unit unit)
        {
            if (!BoltNetwork.IsRunning)
                return;

            if (unit?.RuntimeReference == null)
                return;

            // An owner left pending by UnitPlacementSync takes priority and is consumed for this
            // one unit. Otherwise the local id is used, so an unattributed unit added on the host
            // is recorded with owner 0.
            uint owner = UnitPlacementSync.TryConsumePendingLayoutOwner(out uint pending)
                ? pending
                : GetLocalOwnerId();

            UnitOwnershipSystem.RecordLayoutOwner(unit.RuntimeReference.Guid, owner);
        }

        private static void RemoveUnitFromLayoutPostfix(RuntimeReference reference)
        {
            // A null reference is ignored. Otherwise the owner entry for that GUID is dropped.
            if (reference == null)
                return;

            UnitOwnershipSystem.ClearLayoutOwner(reference.Guid);
        }

        private static void OnEnterNewScenePostfix()
        {
            // Owner records are not carried across scenes.
            UnitOwnershipSystem.ClearAllLayoutOwners();
        }
    }
}
