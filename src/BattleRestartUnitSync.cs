/*
 * Keeps unit layouts and their recorded owners consistent between host and clients in online play.
 * Only the host recreates layout units; clients skip PlaceLayoutUnit entirely so no duplicate
 * entities appear. Every unit added to a layout gets an owner id in UnitOwnershipSystem. That id
 * comes from a pending owner queued by UnitPlacementSync when one exists, and otherwise from the
 * local peer. Removing a unit clears its entry, and entering a new scene clears every entry.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.WinConditions;
using Landfall.TABS.Workshop;
using Photon.Bolt;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 战后不散兵：客机返回放置时沿用主机已有布局与 ownerId，避免重复 CreateEntity
    /// </summary>
    internal static class BattleRestartUnitSync
    {
        private static Harmony _harmony;

        public static void ApplyPatches()
        {
            _harmony = new Harmony("Caldalin.BattleRestartUnitSync");

            var m1 = AccessTools.Method(typeof(BrushBehaviourOnlineMultiplayer), nameof(BrushBehaviourOnlineMultiplayer.PlaceLayoutUnit));
            if (m1 != null)
            {
                _harmony.Patch(m1, prefix: new HarmonyMethod(typeof(BattleRestartUnitSync), nameof(PlaceLayoutUnitPrefix)));
                Debug.Log("[Caldalin] 已Patch BrushBehaviourOnlineMultiplayer.PlaceLayoutUnit (仅主机还原布局)");
            }

            var m2 = AccessTools.Method(typeof(TeamLayouts), nameof(TeamLayouts.AddUnitToLayout));
            if (m2 != null)
            {
                _harmony.Patch(m2, postfix: new HarmonyMethod(typeof(BattleRestartUnitSync), nameof(AddUnitToLayoutPostfix)));
            }

            var m3 = AccessTools.Method(typeof(TeamLayouts), nameof(TeamLayouts.RemoveUnitFromLayout));
            if (m3 != null)
            {
                _harmony.Patch(m3, postfix: new HarmonyMethod(typeof(BattleRestartUnitSync), nameof(RemoveUnitFromLayoutPostfix)));
            }

            var m4 = AccessTools.Method(typeof(OnlineMultiplayerGameMode), "OnEnterNewScene");
            if (m4 != null)
            {
                _harmony.Patch(m4, postfix: new HarmonyMethod(typeof(BattleRestartUnitSync), nameof(OnEnterNewScenePostfix)));
            }

            Debug.Log("[Caldalin] BattleRestartUnitSync 补丁应用完成");
        }

        /// <summary>
        /// The host is owner 0. A client uses the server connection id that PossessionSync reports
        /// for it.
        /// </summary>
        private static uint GetLocalOwnerId()
        {
            return BoltNetwork.IsServer ? 0u : PossessionSync.GetMyServerConnectionId();
        }

        private static bool PlaceLayoutUnitPrefix(
            BrushBehaviourOnlineMultiplayer __instance,
            TABSCampaignLevelAsset.TABSLayoutUnit unit,
            Team team,
            Quaternion unitRotation)
        {
            // Offline, or with a null brush behaviour or unit, the original runs unchanged.
            if (!BoltNetwork.IsRunning || __instance == null || unit == null)
            {
                return true;
            }

            // 客机不创建布局单位，避免与主机重复
            if (!BoltNetwork.IsServer)
            {
                return false;
            }

            var brush = __instance.UnitPlacementBrush;
            if (brush == null)
            {
                // A host without a placement brush places nothing and still skips the original.
                return false;
            }

            // Units flagged as campaign units are passed with fromLayout false; all others with
            // true.
            bool fromLayout = !unit.CampaignUnit;
            brush.PlaceLayoutUnitInternal(unit, team, true, unitRotation, fromLayout);
            return false;
        }

        private static void AddUnitToLayoutPostfix(Unit unit)
        {
            if (!BoltNetwork.IsRunning || unit?.RuntimeReference == null)
            {
                return;
            }

            // A pending owner, when one exists, is consumed and recorded instead of the local id.
            // Each queued owner is used for exactly one added unit.
            if (UnitPlacementSync.TryConsumePendingLayoutOwner(out uint pendingOwner))
            {
                UnitOwnershipSystem.RecordLayoutOwner(unit.RuntimeReference.Guid, pendingOwner);
                return;
            }

            uint ownerId = GetLocalOwnerId();
            UnitOwnershipSystem.RecordLayoutOwner(unit.RuntimeReference.Guid, ownerId);
        }

        private static void RemoveUnitFromLayoutPostfix(RuntimeReference reference)
        {
            if (reference != null)
            {
                UnitOwnershipSystem.ClearLayoutOwner(reference.Guid);
            }
        }

        /// <summary>
        /// Clears every layout owner on each scene change, so entries never carry over into a new
        /// scene.
        /// </summary>
        private static void OnEnterNewScenePostfix()
        {
            UnitOwnershipSystem.ClearAllLayoutOwners();
        }
    }
}
