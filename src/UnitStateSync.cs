/*
 * UnitStateSync runs diagnostics on whether units with a non-zero NetworkId have a matching
 * NetworkUnit, found through reflection on the units manager's non-public GetNetworkUnit.
 * Initialize writes only log lines. EnsureUnitHasNetworkEntity checks a single unit, and only
 * inside an online multiplayer game mode. ValidateSyncState gathers units through
 * GetAllSyncedUnits and logs how many have an entity and how many do not. None of these methods
 * creates or changes entities, and each does nothing useful unless Bolt is running.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Photon.Bolt;
using TFBGames;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 精细兵种状态同步（备选实现）
    /// 
    /// 检查兵种是否有对应的 NetworkUnit 实体，并统计同步状态。
    /// </summary>
    internal static class UnitStateSync
    {
        /// <summary>
        /// 初始化兵种状态同步系统
        /// </summary>
        public static void Initialize()
        {
            Debug.Log("[Caldalin] UnitStateSync 初始化完成");
            Debug.Log("[Caldalin] 注意：兵种状态同步由 Bolt NetworkUnit 实体自动处理");
        }
        
        /// <summary>
        /// 确保兵种有对应的 NetworkUnit 实体
        /// </summary>
        public static void EnsureUnitHasNetworkEntity(Landfall.TABS.Unit unit)
        {
            // This is a no-op for a null unit or when Bolt is not running.
            if (unit == null || !Photon.Bolt.BoltNetwork.IsRunning) return;
            
            // 只在 OnlineMultiplayerGameMode 中执行
            try
            {
                // The mode is matched by its runtime type name as a string; any exception while
                // reading the service is treated as not online.
                var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
                if (gameModeService == null || gameModeService.CurrentGameMode == null ||
                    gameModeService.CurrentGameMode.GetType().Name != "OnlineMultiplayerGameMode")
                {
                    return;
                }
            }
            catch { return; }
            
            // 检查是否有网络ID
            if (unit.NetworkId == 0) return;
            
            // 确保有对应的 NetworkUnit 实体
            var unitsManager = ServiceLocator.GetService<TFBGames.INetworkUnitsManager>();
            // Without a units manager, the check is skipped silently.
            if (unitsManager != null)
            {
                // 检查实体是否存在（通过反射调用）
                var getNetworkUnitMethod = unitsManager.GetType().GetMethod("GetNetworkUnit", 
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                
                // If the method can't be found, the check is skipped and nothing is logged.
                if (getNetworkUnitMethod != null)
                {
                    // A result of any other type becomes null through the cast and is reported as
                    // missing.
                    var networkUnit = getNetworkUnitMethod.Invoke(unitsManager, new object[] { unit.NetworkId }) 
                        as TFBGames.NetworkUnit;
                    
                    if (networkUnit == null)
                    {
                        Debug.LogWarning($"[Caldalin] 兵种 {unit.name} (NetworkId={unit.NetworkId}) 没有对应的 NetworkUnit");
                    }
                }
            }
        }
        
        /// <summary>
        /// 获取所有需要同步的兵种列表
        /// </summary>
        public static List<Landfall.TABS.Unit> GetAllSyncedUnits()
        {
            // Returns an empty list, never null, when Bolt isn't running or the scan fails.
            var result = new List<Landfall.TABS.Unit>();
            
            if (!Photon.Bolt.BoltNetwork.IsRunning) return result;
            
            try
            {
                // Each call scans the whole scene for Unit objects, so its cost grows with the
                // number of units.
                var allUnits = UnityEngine.Object.FindObjectsOfType<Landfall.TABS.Unit>();
                foreach (var unit in allUnits)
                {
                    // Pooled units and units without a network id are left out.
                    if (unit == null || unit.IsInPool) continue;
                    if (unit.NetworkId == 0) continue;
                    
                    result.Add(unit);
                }
            }
            catch (Exception e)
            {
                // Units added before the exception are still returned.
                Debug.LogWarning($"[Caldalin] UnitStateSync 获取兵种列表失败: {e.Message}");
            }
            
            return result;
        }
        
        /// <summary>
        /// 验证兵种同步状态
        /// </summary>
        public static void ValidateSyncState()
        {
            if (!Photon.Bolt.BoltNetwork.IsRunning) return;
            
            try
            {
                var units = GetAllSyncedUnits();
                int withEntity = 0;
                int withoutEntity = 0;
                
                var unitsManager = ServiceLocator.GetService<TFBGames.INetworkUnitsManager>();
                if (unitsManager != null)
                {
                    // The reflection lookup is done once, before the loop, and reused for every
                    // unit.
                    var getNetworkUnitMethod = unitsManager.GetType().GetMethod("GetNetworkUnit", 
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    
                    foreach (var unit in units)
                    {
                        if (unit.NetworkId == 0)
                        {
                            withoutEntity++;
                            continue;
                        }
                        
                        if (getNetworkUnitMethod != null)
                        {
                            var networkUnit = getNetworkUnitMethod.Invoke(unitsManager, new object[] { unit.NetworkId }) 
                                as TFBGames.NetworkUnit;
                            
                            if (networkUnit != null) withEntity++;
                            else withoutEntity++;
                        }
                        else
                        {
                            // 退化方案：遍历所有实体检查
                            bool found = false;
                            // The fallback matches the entity's packed network id against the
                            // unit's NetworkId, looking only at entities with IUnitState, so its
                            // cost is entities times units.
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
                            
                            if (found) withEntity++;
                            else withoutEntity++;
                        }
                    }
                }
                else
                {
                    // With no units manager, every unit counts as having no entity.
                    withoutEntity = units.Count;
                }
                
                // Example: 10 units with 8 found logs a warning for 8 and 2; when every unit has
                // an entity, including when there are zero units, an info line is logged instead.
                if (withoutEntity > 0)
                {
                    Debug.LogWarning($"[Caldalin] 同步状态验证: {withEntity} 个兵种有 NetworkUnit, {withoutEntity} 个没有");
                }
                else
                {
                    Debug.Log($"[Caldalin] 同步状态验证: 所有 {withEntity} 个兵种都有 NetworkUnit");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Caldalin] UnitStateSync 验证失败: {e.Message}");
            }
        }
    }
}
