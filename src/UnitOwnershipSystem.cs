/*
 * Records which network connection owns each spawned unit and each layout GUID, and uses Harmony
 * patches to decide on the host whether a remote request to delete a unit runs, is refused or is
 * redirected. ApplyPatches must run first. After that, the spawn postfix writes two static owner
 * maps keyed by instance id and by network id, and the remove-event prefix reads them, with team
 * and room mode, to judge each request. Deletes are redirected to the unit's root placement unit,
 * so a placed group is removed as a whole. All maps are static and shared for the process, and
 * entries leave them only through the Clear methods.
 */
using HarmonyLib;
using Photon.Bolt;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using System;
using System.Collections.Generic;
using UnityEngine;
using TFBGames;

namespace Caldalin
{
    internal static class UnitOwnershipSystem
    {
        /// <summary>
        /// Maps instance id to owner connection id. It is checked before networkIdToOwnerMap, so an
        /// entry here wins when both exist. A value of 0 means the unit is treated as host-placed.
        /// </summary>
        private static readonly Dictionary<int, uint> unitToOwnerMap = new Dictionary<int, uint>();

        /// <summary>
        /// Maps network id to owner connection id. It is the fallback lookup, used when the
        /// instance id is 0 or has no entry.
        /// </summary>
        private static readonly Dictionary<ulong, uint> networkIdToOwnerMap = new Dictionary<ulong, uint>();

        private static bool hasLoggedClientCannotRemove = false;

        /// <summary>
        /// Maps layout GUID to owner connection id. It is kept apart from the unit maps, and no
        /// method in this class reads it for delete checks.
        /// </summary>
        private static readonly Dictionary<Guid, uint> layoutGuidToOwner = new Dictionary<Guid, uint>();

        public static void ApplyPatches()
        {
            var harmony = new Harmony("Caldalin.UnitOwnership");

            // AccessTools.Method returns null when no method matches the name and parameter types.
            // That patch is then skipped without a log line, and the other patches are still
            // applied.
            var onSpawnedUnitOnServerMethod = AccessTools.Method(
                typeof(NetworkUnitsManager),
                "OnSpawnedUnitOnServer",
                new Type[] { typeof(Unit) });

            if (onSpawnedUnitOnServerMethod != null)
            {
                var postfix = new HarmonyMethod(typeof(UnitOwnershipSystem), nameof(OnSpawnedUnitOnServerPostfix));
                harmony.Patch(onSpawnedUnitOnServerMethod, null, postfix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnSpawnedUnitOnServer (单位所有者跟踪)");
            }

            var onEventMethod = AccessTools.Method(
                typeof(NetworkUnitsManager),
                "OnEvent",
                new Type[] { typeof(RemoveUnitEvent) });

            if (onEventMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitOwnershipSystem), nameof(OnRemoveUnitEventPrefix));
                // The prefix is passed as the first HarmonyMethod argument, so it runs before the
                // original handler and can cancel it by returning false.
                harmony.Patch(onEventMethod, prefix);
                Debug.Log("[Caldalin] 已Patch NetworkUnitsManager.OnEvent(RemoveUnitEvent) (删除权限检查)");
            }

            var removeUnitMethod = AccessTools.Method(
                typeof(BrushBehaviourOnlineMultiplayer),
                nameof(BrushBehaviourOnlineMultiplayer.RemoveUnit));

            if (removeUnitMethod != null)
            {
                var prefix = new HarmonyMethod(typeof(UnitOwnershipSystem), nameof(RemoveUnitPrefix));
                harmony.Patch(removeUnitMethod, prefix);
                Debug.Log("[Caldalin] 已Patch BrushBehaviourOnlineMultiplayer.RemoveUnit (删除权限检查)");
            }

            Debug.Log("[Caldalin] UnitOwnershipSystem 补丁应用完成");
        }

        private static void OnSpawnedUnitOnServerPostfix(Unit unit)
        {
            // Only a running host records owners, so on clients the maps stay empty from this
            // path.
            if (unit == null || !BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return;

            try
            {
                // The lookup reads the same maps this method writes. A nonzero owner here comes
                // from an earlier record, such as RecordUnitOwner, and is written again under both
                // ids so either key finds it.
                uint ownerConnectionId = FindUnitOwner(unit);

                if (ownerConnectionId != 0)
                {
                    if (unit.InstanceId != 0)
                    {
                        unitToOwnerMap[(int)unit.InstanceId] = ownerConnectionId;
                        Debug.Log($"[Caldalin] UnitOwnershipSystem: 记录单位所有者 UnitInstanceId={unit.InstanceId}, OwnerConnectionId={ownerConnectionId}");
                    }
                    if (unit.NetworkId != 0)
                    {
                        networkIdToOwnerMap[unit.NetworkId] = ownerConnectionId;
                        Debug.Log($"[Caldalin] UnitOwnershipSystem: 记录单位所有者 NetworkId={unit.NetworkId}, OwnerConnectionId={ownerConnectionId}");
                    }
                }
                else
                {
                    // Owner 0 is stored so that later lookups find an entry. CanRemoveUnit refuses
                    // every requester for owner 0, so in modes other than classic and campaign no
                    // remote client can delete such a unit.
                    uint hostConnectionId = 0;
                    if (unit.InstanceId != 0)
                    {
                        unitToOwnerMap[(int)unit.InstanceId] = hostConnectionId;
                    }
                    if (unit.NetworkId != 0)
                    {
                        networkIdToOwnerMap[unit.NetworkId] = hostConnectionId;
                    }
                    Debug.Log($"[Caldalin] UnitOwnershipSystem: 单位可能是服务器放置的 UnitInstanceId={unit.InstanceId}");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the spawn itself is not affected.
                Debug.LogError($"[Caldalin] UnitOwnershipSystem.OnSpawnedUnitOnServerPostfix 错误: {ex.Message}");
            }
        }

        private static uint FindUnitOwner(Unit unit)
        {
            if (unit == null)
                return 0;

            if (unit.InstanceId != 0 && unitToOwnerMap.TryGetValue((int)unit.InstanceId, out uint owner1))
                return owner1;

            if (unit.NetworkId != 0 && networkIdToOwnerMap.TryGetValue(unit.NetworkId, out uint owner2))
                return owner2;

            return 0;
        }

        /// <summary>
        /// Host-side gate for remote delete requests. Returning false stops the original
        /// handler. Any exception lets it run unchanged.
        /// </summary>
        private static bool OnRemoveUnitEventPrefix(NetworkUnitsManager __instance, RemoveUnitEvent removeEvent, bool __runOriginal)
        {
            // On clients, or when no session is running, the original handler runs unchanged.
            if (!BoltNetwork.IsServer || !BoltNetwork.IsRunning)
                return true;

            try
            {
                var connection = removeEvent.RaisedBy;
                // A request with no raising connection is passed through without any ownership or
                // team check.
                if (connection == null)
                    return true;

                uint connectionId = connection.ConnectionId;

                Unit unit = FindUnitForRemoveEvent(__instance, removeEvent);

                // If the target can't be resolved, campaign mode drops the request. The other
                // modes let the original handler try its own lookup.
                if (unit == null)
                {
                    if (GameRoomModeState.IsCampaign)
                    {
                        Debug.LogWarning($"[Caldalin] UnitOwnershipSystem: 未找到客机要删除的单位 InstanceId={removeEvent.UnitInstanceId} SmallNetworkId={removeEvent.UnitSmallNetworkId}");
                        __runOriginal = false;
                        return false;
                    }
                    return true;
                }

                // All later checks use the root placement unit. Deleting one member of a group is
                // judged by, and acts on, the group's root.
                Unit rootPlacementUnit = UnitPlacementSync.GetRootPlacementUnit(unit);

                if (GameRoomModeState.IsClassic)
                {
                    Team requesterClassicTeam = PlayerTeamMapping.GetPlayerTeam(connection);
                    if (rootPlacementUnit.Team != requesterClassicTeam)
                    {
                        Debug.LogWarning($"[Caldalin] UnitOwnershipSystem: 经典模式拒绝跨队删除 UnitInstanceId={rootPlacementUnit.InstanceId}, UnitTeam={rootPlacementUnit.Team}, RequesterTeam={requesterClassicTeam}");
                        __runOriginal = false;
                        return false;
                    }
                    // When the request named a child of a group, the root is removed through the
                    // host brush instead, and the original handler is skipped so the child is not
                    // removed twice.
                    if (rootPlacementUnit != unit)
                    {
                        RemoveHostUnit(rootPlacementUnit);
                        __runOriginal = false;
                        return false;
                    }
                    return true;
                }

                // In campaign mode, any same-team request is carried out here by the host, and the
                // original handler never runs.
                if (GameRoomModeState.IsCampaign)
                {
                    Team requesterTeam = PlayerTeamMapping.GetPlayerTeam(connection);
                    if (rootPlacementUnit.Team != requesterTeam)
                    {
                        Debug.LogWarning($"[Caldalin] UnitOwnershipSystem: 战役模式拒绝跨队删除 UnitInstanceId={rootPlacementUnit.InstanceId}, UnitTeam={rootPlacementUnit.Team}, RequesterTeam={requesterTeam}");
                        __runOriginal = false;
                        return false;
                    }

                    Debug.Log($"[Caldalin] UnitOwnershipSystem: 主机删除客机单位 InstanceId={rootPlacementUnit.InstanceId} SmallNetworkId={rootPlacementUnit.SmallNetworkId} ConnectionId={connectionId}");
                    RemoveHostUnit(rootPlacementUnit);
                    __runOriginal = false;
                    return false;
                }

                // In the remaining modes, deletion needs a recorded owner equal to the requester's
                // connection id.
                if (!CanRemoveUnit(rootPlacementUnit, connectionId))
                {
                    Debug.LogWarning($"[Caldalin] UnitOwnershipSystem: 连接 {connectionId} 无权删除单位 UnitInstanceId={rootPlacementUnit.InstanceId}");
                    __runOriginal = false;
                    return false;
                }

                if (rootPlacementUnit != unit)
                {
                    RemoveHostUnit(rootPlacementUnit);
                    __runOriginal = false;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] UnitOwnershipSystem.OnRemoveUnitEventPrefix 错误: {ex.Message}");
                return true;
            }
        }

        private static Unit FindUnitForRemoveEvent(NetworkUnitsManager manager, RemoveUnitEvent removeEvent)
        {
            if (manager == null || removeEvent == null)
                return null;

            Unit unit = null;

            // Campaign resolves by small network id first, then by local instance id, and never
            // tries the remote instance id lookup.
            if (GameRoomModeState.IsCampaign)
            {
                if (removeEvent.UnitSmallNetworkId != 0)
                    unit = manager.GetUnitBySmallNetworkId((ushort)removeEvent.UnitSmallNetworkId);

                if (unit == null && removeEvent.UnitInstanceId != 0)
                    unit = manager.GetUnitByInstanceId(removeEvent.UnitInstanceId);

                return unit;
            }

            // Other modes try the remote instance id, then the small network id, then the local
            // instance id, stopping at the first hit. The cast to ushort keeps only the low 16
            // bits.
            if (removeEvent.UnitInstanceId != 0)
                unit = manager.GetUnitByRemoteInstanceId(removeEvent.UnitInstanceId);

            if (unit == null && removeEvent.UnitSmallNetworkId != 0)
                unit = manager.GetUnitBySmallNetworkId((ushort)removeEvent.UnitSmallNetworkId);

            if (unit == null && removeEvent.UnitInstanceId != 0)
                unit = manager.GetUnitByInstanceId(removeEvent.UnitInstanceId);

            return unit;
        }

        private static void RemoveHostUnit(Unit unit)
        {
            if (unit == null)
                return;

            // If any link in the service chain is null, nothing is removed and no error is raised.
            var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            var brushBehaviour = gameModeService?.CurrentGameMode?.Brush?.BrushBehaviour;
            if (brushBehaviour != null)
            {
                // The second argument is forRemotePlayer. Because this call goes through the brush
                // RemoveUnit that ApplyPatches also patched, RemoveUnitPrefix runs here too.
                brushBehaviour.RemoveUnit(unit, true);
            }
        }

        private static bool RemoveUnitPrefix(
            BrushBehaviourOnlineMultiplayer __instance,
            ref Unit unit,
            bool forRemotePlayer,
            bool __runOriginal)
        {
            if (unit != null)
            {
                // Replacing the ref argument makes the original RemoveUnit act on the root
                // placement unit rather than on the clicked child.
                unit = UnitPlacementSync.GetRootPlacementUnit(unit);
            }

            // Every path returns true, so this prefix never cancels a removal. Its only effect is
            // the root rewrite above.
            if (unit == null || !BoltNetwork.IsRunning)
                return true;

            try
            {
                if (GameRoomModeState.IsClassic)
                {
                    return true;
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] UnitOwnershipSystem.RemoveUnitPrefix 错误: {ex.Message}");
                return true;
            }
        }

        /// <summary>
        /// Example: if the owner is 5, requester 5 gets true and requester 7 gets false. If the
        /// owner is 0 or has no entry, every requester gets false.
        /// </summary>
        private static bool CanRemoveUnit(Unit unit, uint requesterConnectionId)
        {
            if (unit == null)
                return false;

            uint ownerConnectionId = GetUnitOwner(unit);

            if (ownerConnectionId == 0)
                return false;

            return ownerConnectionId == requesterConnectionId;
        }

        private static uint GetUnitOwner(Unit unit)
        {
            if (unit == null)
                return 0;

            // The lookup order matches FindUnitOwner: instance id first, then network id. Zero ids
            // are skipped.
            if (unit.InstanceId != 0 && unitToOwnerMap.TryGetValue((int)unit.InstanceId, out uint ownerFromInstance))
                return ownerFromInstance;

            if (unit.NetworkId != 0 && networkIdToOwnerMap.TryGetValue(unit.NetworkId, out uint ownerFromNetId))
                return ownerFromNetId;

            return 0;
        }

        /// <summary>
        /// A zero owner is ignored and leaves any existing entry in place, so this method can't
        /// mark a unit as host-owned.
        /// </summary>
        public static void RecordUnitOwner(Unit unit, uint ownerConnectionId)
        {
            if (unit == null || ownerConnectionId == 0)
                return;

            if (unit.InstanceId != 0)
                unitToOwnerMap[(int)unit.InstanceId] = ownerConnectionId;

            if (unit.NetworkId != 0)
                networkIdToOwnerMap[unit.NetworkId] = ownerConnectionId;

            Debug.Log($"[Caldalin] UnitOwnershipSystem: 记录单位所有者 UnitInstanceId={unit.InstanceId}, OwnerConnectionId={ownerConnectionId}");
        }

        public static void RecordLayoutOwner(Guid guid, uint ownerConnectionId)
        {
            // An empty GUID is ignored. Owner 0 is accepted here, unlike in RecordUnitOwner.
            if (guid == Guid.Empty) return;
            layoutGuidToOwner[guid] = ownerConnectionId;
        }

        public static bool TryGetLayoutOwner(Guid guid, out uint ownerConnectionId)
        {
            // There is no empty-GUID guard here. An empty GUID simply finds nothing, because it is
            // never stored.
            return layoutGuidToOwner.TryGetValue(guid, out ownerConnectionId);
        }

        public static void ClearLayoutOwner(Guid guid)
        {
            if (guid == Guid.Empty) return;
            layoutGuidToOwner.Remove(guid);
        }

        public static void ClearAllLayoutOwners()
        {
            layoutGuidToOwner.Clear();
        }

        /// <summary>
        /// Removes the unit's entries under both ids. After this, GetUnitOwner returns 0 for the
        /// unit and remote deletes that depend on ownership are refused.
        /// </summary>
        public static void ClearUnitOwner(Unit unit)
        {
            if (unit == null)
                return;

            if (unit.InstanceId != 0)
                unitToOwnerMap.Remove((int)unit.InstanceId);

            if (unit.NetworkId != 0)
                networkIdToOwnerMap.Remove(unit.NetworkId);
        }
    }
}
