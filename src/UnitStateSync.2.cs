/*
 * Reports on whether units have matching Bolt network entities, without changing anything.
 * GetAllSyncedUnits scans the scene for registered, non-pooled units. ValidateSyncState counts
 * which of them NetworkUnitsManager can match, falling back to the Bolt entity list, and logs the
 * totals. EnsureUnitHasNetworkEntity checks a single unit and warns when no NetworkUnit is found.
 * No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using TFBGames;
using Landfall.TABS;
using Photon.Bolt;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 兵种状态同步系统
    /// 
    /// TABS 使用 Bolt NetworkUnit 实体（UnitState）自动同步兵种状态，
    /// 这里只做验证
    /// </summary>
    internal static class UnitStateSync
    {
        /// <summary>
        /// Only writes log lines; nothing is set up.
        /// </summary>
        public static void Initialize()
        {
            Debug.Log($"[Caldalin] UnitStateSync 初始化完成");
            Debug.Log($"[Caldalin] 注意：兵种状态同步由 Bolt NetworkUnit 实体自动处理");
        }

        /// <summary>
        /// 当兵种被创建时，确保它有正确的 Bolt 网络实体
        /// 这是 TABS 的自动机制，我们这里只做验证
        /// </summary>
        public static void EnsureUnitHasNetworkEntity(Unit unit)
        {
            if (unit == null || !BoltNetwork.IsRunning) return;
            
            // The check runs only in the online multiplayer game mode, and an exception while
            // looking up the game mode is treated as not being online.
            try
            {
                var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
                if (gameModeService == null || gameModeService.CurrentGameMode == null || !(gameModeService.CurrentGameMode is Landfall.TABS.GameMode.OnlineMultiplayerGameMode))
                {
                    return;
                }
            }
            catch
            {
                return;
            }
            
            // NetworkId 为 0 表示兵种尚未完成注册初始化
            if (unit.NetworkId == 0UL) return;
            
            // 验证 NetworkUnit 是否存在
            var unitsManager = ServiceLocator.GetService<INetworkUnitsManager>();
            if (unitsManager != null)
            {
                // 检查是否有对应的 NetworkUnit
                var networkUnitsManager = unitsManager as NetworkUnitsManager;
                // The lookup needs the concrete NetworkUnitsManager; any other implementation of
                // the interface skips the check with no warning.
                if (networkUnitsManager != null)
                {
                    var networkUnit = networkUnitsManager.GetNetworkUnit(unit.NetworkId);
                    if (networkUnit == null)
                    {
                        Debug.LogWarning($"[Caldalin] 兵种 {unit.name} (NetworkId={unit.NetworkId}) 没有对应的 NetworkUnit");
                    }
                }
            }
        }

        /// <summary>
        /// 获取所有已同步的兵种
        /// </summary>
        public static List<Unit> GetAllSyncedUnits()
        {
            List<Unit> units = new List<Unit>();
            
            if (!BoltNetwork.IsRunning) return units;
            
            try
            {
                // FindObjectsOfType walks the whole scene and returns only active objects. A unit
                // with NetworkId 0 is left out as not yet registered.
                Unit[] allUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
                foreach (var unit in allUnits)
                {
                    if (unit != null && !unit.IsInPool && unit.NetworkId != 0UL)
                    {
                        units.Add(unit);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] UnitStateSync 获取兵种列表失败: {e.Message}");
            }
            
            // Never null: empty when Bolt is not running, and holding whatever was gathered before
            // an exception if the scan throws.
            return units;
        }

        /// <summary>
        /// 验证兵种同步状态
        /// 检查所有兵种是否都有对应的 Bolt 网络实体
        /// </summary>
        public static void ValidateSyncState()
        {
            if (!BoltNetwork.IsRunning) return;
            
            try
            {
                var units = GetAllSyncedUnits();
                int syncedCount = 0;
                int unsyncedCount = 0;
                
                var unitsManager = ServiceLocator.GetService<INetworkUnitsManager>();
                if (unitsManager != null)
                {
                    // When the manager is not a NetworkUnitsManager, each unit is matched instead
                    // by scanning every Bolt entity with an IUnitState and comparing its packed
                    // NetworkId, which means one pass over all entities per unit.
                    var networkUnitsManager = unitsManager as NetworkUnitsManager;
                    
                    foreach (var unit in units)
                    {
                        if (unit.NetworkId != 0UL)
                        {
                            if (networkUnitsManager != null)
                            {
                                var networkUnit = networkUnitsManager.GetNetworkUnit(unit.NetworkId);
                                if (networkUnit != null)
                                {
                                    syncedCount++;
                                }
                                else
                                {
                                    unsyncedCount++;
                                }
                            }
                            else
                            {
                                // 没有专门的查询接口，通过 Bolt 实体验证
                                bool found = false;
                                
                                // 遍历所有 Bolt 实体查找匹配的 NetworkUnit
                                foreach (var entity in BoltNetwork.Entities)
                                {
                                    if (entity.StateIs<IUnitState>())
                                    {
                                        if (entity.NetworkId.PackedValue == unit.NetworkId)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                                
                                if (found) syncedCount++;
                                else unsyncedCount++;
                            }
                        }
                        else
                        {
                            unsyncedCount++;
                        }
                    }
                }
                else
                {
                    // Without any units manager, every listed unit counts as unsynced; for
                    // example, 12 units found gives a warning of 0 with and 12 without.
                    unsyncedCount = units.Count;
                }
                
                // The warning appears only when at least one unit is unsynced; with no units at
                // all, the info line reports 0.
                if (unsyncedCount > 0)
                {
                    Debug.LogWarning($"[Caldalin] 同步状态验证: {syncedCount} 个兵种有 NetworkUnit, {unsyncedCount} 个没有");
                }
                else
                {
                    Debug.Log($"[Caldalin] 同步状态验证: 所有 {syncedCount} 个兵种都有 NetworkUnit");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Caldalin] UnitStateSync 验证失败: {e.Message}");
            }
        }
    }
}
