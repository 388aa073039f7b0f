/*
 * Unlocks more faction choices in online multiplayer by hooking four game methods with Harmony.
 * ApplyPatches looks up each target by reflection and attaches a prefix and/or postfix only when
 * the lookup succeeds. Every hook first returns early when GameRoomModeState.IsCampaign is set.
 * Apart from the unit getter postfix, each hook then acts only while the current game mode is
 * OnlineMultiplayerGameMode, so other modes run the game's code unchanged. The faction bar and
 * radial menu postfixes add custom and mod factions after the original fills its list, using GUID
 * sets to skip entries already present; the expanded UI postfix adds them to its grids; the unit
 * getter postfix clears one unit's exclusion flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace Caldalin
{
    /// <summary>
    /// 派系限制补丁：允许所有派系在联机模式中使用
    /// 
    /// 功能：
    /// 1. 解除 PlacementFactionBar.Spawn 中的派系限制，只在联机模式下生效
    /// 2. 解除 ExpandedFactionUI.PopulateFactions 中的派系过滤逻辑，只在联机模式下生效
    /// 3. 解除 BattleRadialMenu.PopulateFactionsMenu 中的派系限制，只在联机模式下生效
    /// 4. 解除 UnitBlueprint.ExcludeFromOnlineMultiplayer 对 UNIT_SECRET_THROWER_PRESENT 的排除
    /// 
    /// 实现：
    /// - 使用 Harmony Postfix 在派系加载完成后，如果检测到联机模式，则额外加载自定义派系和Mod派系
    /// </summary>
    internal static class FactionRestrictionPatches
    {
        /// <summary>
        /// 应用所有派系限制解除补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // One Harmony instance with its own id carries every patch below; each target is
            // patched only if reflection finds it, so a missing method just skips that patch and
            // its log line.
            var harmony = new Harmony("Caldalin.FactionRestriction");

            // 1. 补丁 PlacementFactionBar.Spawn
            var placementFactionBarType = typeof(Landfall.TABS.PlacementFactionBar);
            // The parameter types pick the Spawn overload that takes a Faction array and a bool;
            // Harmony binds the hooks' factions and allowEdit parameters to this overload's
            // arguments by name.
            var spawnMethod = AccessTools.Method(placementFactionBarType, "Spawn", new[] { typeof(Landfall.TABS.Faction[]), typeof(bool) });
            
            if (spawnMethod != null)
            {
                var spawnPrefix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(PlacementFactionBarSpawnPrefix));
                var spawnPostfix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(PlacementFactionBarSpawnPostfix));
                harmony.Patch(spawnMethod, prefix: spawnPrefix, postfix: spawnPostfix);
                Debug.Log("[Caldalin] 已Patch PlacementFactionBar.Spawn (允许所有派系)");
            }

            // 2. 补丁 ExpandedFactionUI.PopulateFactions
            var expandedFactionUIType = typeof(Landfall.TABS.ExpandedFactionUI);
            var populateFactionsMethod = AccessTools.Method(expandedFactionUIType, "PopulateFactions");
            
            if (populateFactionsMethod != null)
            {
                var populatePrefix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(ExpandedFactionUIPopulatePrefix));
                var populatePostfix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(ExpandedFactionUIPopulatePostfix));
                harmony.Patch(populateFactionsMethod, prefix: populatePrefix, postfix: populatePostfix);
                Debug.Log("[Caldalin] 已Patch ExpandedFactionUI.PopulateFactions (显示自定义派系)");
            }

            // 3. 补丁 BattleRadialMenu.PopulateFactionsMenu
            var battleRadialMenuType = typeof(TFBGames.BattleRadialMenu);
            // Only the overload that takes List<IDatabaseEntity> is patched; the postfix appends
            // to that same list instance.
            var populateFactionsMenuMethod = AccessTools.Method(battleRadialMenuType, "PopulateFactionsMenu", new[] { typeof(List<IDatabaseEntity>) });
            
            if (populateFactionsMenuMethod != null)
            {
                var menuPrefix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(BattleRadialMenuPopulatePrefix));
                var menuPostfix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(BattleRadialMenuPopulatePostfix));
                harmony.Patch(populateFactionsMenuMethod, prefix: menuPrefix, postfix: menuPostfix);
                Debug.Log("[Caldalin] 已Patch BattleRadialMenu.PopulateFactionsMenu (允许所有派系)");
            }

            // 4. 补丁 UnitBlueprint.ExcludeFromOnlineMultiplayer getter
            // 解除对 UNIT_SECRET_THROWER_PRESENT 的联机模式排除限制
            var unitBlueprintType = typeof(Landfall.TABS.UnitBlueprint);
            // The property getter itself is patched, so every read of ExcludeFromOnlineMultiplayer
            // passes through the postfix.
            var excludeGetter = AccessTools.PropertyGetter(unitBlueprintType, "ExcludeFromOnlineMultiplayer");
            if (excludeGetter != null)
            {
                var excludePostfix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(ExcludeFromOnlineMultiplayerPostfix));
                harmony.Patch(excludeGetter, postfix: excludePostfix);
                Debug.Log("[Caldalin] 已Patch UnitBlueprint.ExcludeFromOnlineMultiplayer (解禁 UNIT_SECRET_THROWER_PRESENT)");
            }

            Debug.Log("[Caldalin] FactionRestrictionPatches 补丁应用完成");
        }

        /// <summary>
        /// PlacementFactionBar.Spawn Prefix：只在联机模式下修改派系列表
        /// </summary>
        private static bool PlacementFactionBarSpawnPrefix(Landfall.TABS.PlacementFactionBar __instance, ref Landfall.TABS.Faction[] factions, bool allowEdit)
        {
            // Campaign rooms bypass this hook; returning true lets the original Spawn run
            // untouched.
            if (GameRoomModeState.IsCampaign) return true; // 联机/战役房间：由房间模式按联机单机流程修正

            var gameModeService = ServiceLocator.GetService<GameModeService>();
            if (gameModeService != null && gameModeService.CurrentGameMode is OnlineMultiplayerGameMode)
            {
                var saveLoaderService = ServiceLocator.GetService<ISaveLoaderService>();
                if (saveLoaderService != null)
                {
                    // The saved bar is used only when it is non-null and non-empty; otherwise the
                    // caller's array is kept.
                    var playerFactionBar = saveLoaderService.GetFactionBar();
                    if (playerFactionBar != null && playerFactionBar.Length > 0)
                    {
                        // factions is a ref parameter, so the original Spawn receives the saved
                        // bar instead of the caller's array.
                        factions = playerFactionBar;
                        Debug.Log($"[Caldalin] 联机模式：使用玩家保存的派系栏，包含 {factions.Length} 个派系");
                    }
                }
            }
            // Every path returns true, so the original Spawn always runs.
            return true;
        }

        /// <summary>
        /// PlacementFactionBar.Spawn Postfix：额外添加自定义派系和Mod派系
        /// 
        /// 注意：此方法会在基础派系栏加载完成后执行，把传入列表中尚未显示的自定义派系和Mod派系添加到派系栏
        /// </summary>
        private static void PlacementFactionBarSpawnPostfix(Landfall.TABS.PlacementFactionBar __instance, Landfall.TABS.Faction[] factions, bool allowEdit)
        {
            if (GameRoomModeState.IsCampaign) return; // 联机/战役房间：由房间模式按联机单机流程修正

            var gameModeService = ServiceLocator.GetService<GameModeService>();
            if (gameModeService == null || !(gameModeService.CurrentGameMode is OnlineMultiplayerGameMode))
            {
                return;
            }

            // 没有派系时只启用加号按钮
            if (factions == null || factions.Length == 0)
            {
                // With no factions to add, the expand button is still re-enabled before returning.
                FixExpandButtonForMultiplayer(__instance, allowEdit);
                return;
            }

            // 获取当前已有的派系GUID，用于避免重复添加
            var currentFactions = __instance.GetFactionsOnBar();
            // Holds GUIDs of factions already on the bar; entries that are null or have a null
            // Entity contribute nothing.
            var existingFactionGUIDs = new HashSet<DatabaseID>();
            if (currentFactions != null)
            {
                foreach (var faction in currentFactions)
                {
                    if (faction != null && faction.Entity != null)
                    {
                        var factionGUID = faction.Entity.GUID;
                        existingFactionGUIDs.Add(factionGUID);
                    }
                }
            }

            // For example, if the bar shows A and B and the list holds A, B and custom C, only C
            // is added and addedCount ends at 1.
            var addedCount = 0;

            // 遍历所有派系，只添加自定义派系和Mod派系
            foreach (var faction in factions)
            {
                if (faction == null) continue;
                
                // 验证派系是否有效
                if (!faction.ValidateFactionUnitPropsAndWeapons()) continue;

                var isCustomFaction = faction.IsCustom;
                var isModFaction = faction.IsModFaction;

                // 只添加自定义派系和Mod派系（基础派系已在Spawn方法中加载）
                var needsModCheck = isCustomFaction || isModFaction;
                
                // Factions that are neither custom nor mod are left to the original Spawn; custom
                // or mod ones are added only when their GUID is not yet on the bar.
                if (needsModCheck)
                {
                    var guid = faction.Entity.GUID;
                    var isAlreadyDisplayed = existingFactionGUIDs.Contains(guid);

                    // 如果派系未显示，添加到派系栏
                    if (!isAlreadyDisplayed)
                    {
                        __instance.AddFactionShard(faction);
                        addedCount++;
                    }
                }
            }

            if (addedCount > 0)
            {
                Debug.Log($"[Caldalin] 已添加 {addedCount} 个自定义/Mod派系到派系栏");
            }

            // 确保加号按钮在联机模式下可见
            FixExpandButtonForMultiplayer(__instance, allowEdit);
        }

        /// <summary>
        /// 修复加号按钮的显示（在联机模式下启用）
        /// </summary>
        private static void FixExpandButtonForMultiplayer(Landfall.TABS.PlacementFactionBar __instance, bool allowEdit)
        {
            // Any exception from the lookup or the invoke, including one thrown inside
            // FixExpandButton, is caught and logged, so the patched Spawn still completes.
            try
            {
                // FixExpandButton is non-public, so it is looked up by reflection on each call; if
                // it is not found, only a warning is logged.
                var method = typeof(Landfall.TABS.PlacementFactionBar).GetMethod("FixExpandButton", 
                    BindingFlags.NonPublic | BindingFlags.Instance);
                
                // The allowEdit argument is not forwarded: true is always passed, so the button is
                // enabled whatever the caller asked.
                if (method != null)
                {
                    // 在联机模式下，始终启用加号按钮（FixExpandButton(true)）
                    method.Invoke(__instance, new object[] { true });
                    Debug.Log("[Caldalin] 已启用联机模式下的派系栏加号按钮（允许添加/移除派系）");
                }
                else
                {
                    Debug.LogWarning("[Caldalin] 未找到 PlacementFactionBar.FixExpandButton 方法");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[Caldalin] 启用加号按钮时出错: {e.Message}");
            }
        }

        /// <summary>
        /// ExpandedFactionUI.PopulateFactions Prefix：在联机模式下允许显示所有派系
        /// 
        /// 注意：原始方法始终执行，自定义派系在Postfix中处理
        /// </summary>
        private static bool ExpandedFactionUIPopulatePrefix(Landfall.TABS.ExpandedFactionUI __instance, bool __runOriginal)
        {
            // All paths return true, so the original PopulateFactions always runs before the
            // postfix.
            if (GameRoomModeState.IsCampaign) return true; // 联机/战役房间：由房间模式按联机单机流程修正

            var gameModeService = ServiceLocator.GetService<GameModeService>();
            if (gameModeService != null && gameModeService.CurrentGameMode is OnlineMultiplayerGameMode)
            {
                // 联机模式下运行原始方法（显示所有官方派系）
                __runOriginal = true;
                return true;
            }
            return true;
        }

        /// <summary>
        /// ExpandedFactionUI.PopulateFactions Postfix：额外添加自定义派系和Mod派系
        /// 
        /// 处理逻辑：
        /// 1. 从ContentDatabase获取所有需要显示的自定义/Mod派系，添加到官方派系网格
        /// 2. 将用户派系设置到自定义派系网格并显示该网格
        /// </summary>
        private static void ExpandedFactionUIPopulatePostfix(Landfall.TABS.ExpandedFactionUI __instance)
        {
            // The whole body is in a try, so a failure while adding factions is logged as an error
            // instead of propagating into the game's UI code.
            try
            {
                if (GameRoomModeState.IsCampaign) return; // 联机/战役房间：由房间模式按联机单机流程修正

                var gameModeService = ServiceLocator.GetService<GameModeService>();
                if (gameModeService == null)
                {
                    Debug.LogWarning("[Caldalin] ExpandedFactionUIPopulatePostfix: GameModeService 为 null");
                    return;
                }

                if (!(gameModeService.CurrentGameMode is OnlineMultiplayerGameMode))
                {
                    return;
                }

                Debug.Log("[Caldalin] ExpandedFactionUIPopulatePostfix: 检测到联机模式，开始处理派系显示");

                // 获取ContentDatabase中的所有派系
                var contentDatabase = DM.ContentDatabase.Instance();
                if (contentDatabase == null)
                {
                    Debug.LogWarning("[Caldalin] ExpandedFactionUIPopulatePostfix: ContentDatabase 为 null");
                    return;
                }

                // 处理官方派系网格（LandfallFactionsGrid） - 添加自定义派系和Mod派系
                if (__instance.LandfallFactionsGrid != null)
                {
                    // 获取所有派系中需要显示的自定义派系和Mod派系
                    var allFactions = contentDatabase.GetAllFactions();
                    // Selects factions that are custom or mod and have m_displayFaction set; for
                    // example, a mod faction with m_displayFaction false is not added to the grid.
                    var customFactions = allFactions.Where(f => (f.IsCustom || f.IsModFaction) && f.m_displayFaction).ToList();
                    
                    Debug.Log($"[Caldalin] 找到 {customFactions.Count} 个自定义/Mod派系需要添加到LandfallFactionsGrid");
                    
                    if (customFactions.Count > 0)
                    {
                        var addedCount = 0;
                        foreach (var faction in customFactions)
                        {
                            if (faction == null) continue;
                            
                            // Each SpawnFaction call is wrapped separately, so one failing faction
                            // is logged and the rest are still added; addedCount counts only
                            // successes.
                            try
                            {
                                __instance.LandfallFactionsGrid.SpawnFaction(faction, __instance);
                                addedCount++;
                                Debug.Log($"[Caldalin] 已添加派系到LandfallFactionsGrid: {faction.Entity?.Name ?? "未知"} (IsCustom={faction.IsCustom}, IsModFaction={faction.IsModFaction})");
                            }
                            catch (Exception spawnEx)
                            {
                                Debug.LogWarning($"[Caldalin] 添加派系到LandfallFactionsGrid失败: {faction?.Entity?.Name ?? "未知"}, 错误: {spawnEx.Message}");
                            }
                        }
                        
                        if (addedCount > 0)
                        {
                            Debug.Log($"[Caldalin] 已在LandfallFactionsGrid中添加 {addedCount} 个自定义/Mod派系");
                        }
                    }
                }
                else
                {
                    Debug.LogWarning("[Caldalin] ExpandedFactionUIPopulatePostfix: LandfallFactionsGrid 为 null");
                }

                // 处理自定义派系网格
                if (__instance.m_CustomFactionGrid != null)
                {
                    // User factions come from GetUserFactions, a separate query from the one
                    // above, and are handed to the custom grid through SetupFactions.
                    var customFactions = contentDatabase.GetUserFactions().ToArray();
                    Debug.Log($"[Caldalin] 找到 {customFactions.Length} 个用户派系");
                    
                    // The grid is activated only when at least one user faction exists; with none,
                    // it stays as the original method left it.
                    if (customFactions != null && customFactions.Length > 0)
                    {
                        // 显示自定义派系网格
                        __instance.m_CustomFactionGrid.gameObject.SetActive(true);
                        
                        // 设置用户派系到自定义派系网格
                        __instance.m_CustomFactionGrid.SetupFactions(customFactions);

                        Debug.Log($"[Caldalin] 已显示自定义派系网格，包含 {customFactions.Length} 个自定义派系");
                    }
                    else
                    {
                        Debug.Log("[Caldalin] 没有找到用户派系");
                    }
                }
                else
                {
                    Debug.LogWarning("[Caldalin] ExpandedFactionUIPopulatePostfix: m_CustomFactionGrid 为 null");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[Caldalin] ExpandedFactionUIPopulatePostfix 发生错误: {e.Message}\n{e.StackTrace}");
            }
        }

        /// <summary>
        /// BattleRadialMenu.PopulateFactionsMenu Prefix：允许所有派系显示在战斗径向菜单中
        /// </summary>
        private static bool BattleRadialMenuPopulatePrefix(TFBGames.BattleRadialMenu __instance, List<IDatabaseEntity> factionCache, bool __runOriginal)
        {
            // Every path returns true, so the original PopulateFactionsMenu always runs and fills
            // factionCache before the postfix.
            if (GameRoomModeState.IsCampaign) return true; // 联机/战役房间：由房间模式按联机单机流程修正

            var gameModeService = ServiceLocator.GetService<GameModeService>();
            if (gameModeService != null && gameModeService.CurrentGameMode is OnlineMultiplayerGameMode)
            {
                // 继续执行原始方法以添加派系
                __runOriginal = true;
                return true;
            }
            return true;
        }

        /// <summary>
        /// BattleRadialMenu.PopulateFactionsMenu Postfix：额外添加自定义派系和Mod派系到战斗径向菜单
        /// </summary>
        private static void BattleRadialMenuPopulatePostfix(TFBGames.BattleRadialMenu __instance, List<IDatabaseEntity> factionCache)
        {
            if (GameRoomModeState.IsCampaign) return; // 联机/战役房间：由房间模式按联机单机流程修正

            var gameModeService = ServiceLocator.GetService<GameModeService>();
            if (gameModeService == null || !(gameModeService.CurrentGameMode is OnlineMultiplayerGameMode))
            {
                return;
            }

            // A null or empty cache returns early, so factions are appended only to a menu the
            // original has already populated.
            if (factionCache == null || factionCache.Count == 0)
            {
                return;
            }

            // 获取ContentDatabase
            var contentDatabase = DM.ContentDatabase.Instance();
            if (contentDatabase == null)
            {
                return;
            }

            // 获取所有派系中的自定义派系和Mod派系
            var allFactions = contentDatabase.GetAllFactions();
            // Unlike the expanded UI postfix, this takes every custom or mod faction regardless of
            // m_displayFaction.
            var customFactions = allFactions.Where(f => f.IsCustom || f.IsModFaction).ToList();

            // 检查哪些派系已经在缓存中
            var existingFactionGUIDs = factionCache
                .Select(e => (e as Faction)?.Entity?.GUID)
                .Where(g => g.HasValue)
                .ToHashSet();

            // Cache entries that are not a Faction or lack an Entity give null and are filtered
            // out; for example, with A and custom C cached and custom factions C and D found, only
            // D is appended.
            var addedCount = 0;
            foreach (var faction in customFactions)
            {
                if (faction == null || faction.Entity == null) continue;

                var guid = faction.Entity.GUID;
                if (!existingFactionGUIDs.Contains(guid))
                {
                    // Appending changes the caller's list, the same object the original method
                    // received.
                    factionCache.Add(faction);
                    addedCount++;
                }
            }

            if (addedCount > 0)
            {
                Debug.Log($"[Caldalin] 已在战斗径向菜单中添加 {addedCount} 个自定义/Mod派系");
                
                // 刷新菜单
                try
                {
                    // The menu is rebuilt by reflection. Clear runs only when the public
                    // Initialized property reads as a nonzero int. Initialize is then invoked with
                    // the grown cache, preferring the overload that takes List<IDatabaseEntity>
                    // and otherwise using the method found by name alone.
                    var menuType = __instance.GetType();
                    var initializedProperty = menuType.GetProperty("Initialized", BindingFlags.Public | BindingFlags.Instance);
                    var clearMethod = menuType.GetMethod("Clear", Type.EmptyTypes);
                    var initializeMethod = menuType.GetMethod("Initialize", new[] { typeof(List<IDatabaseEntity>) })
                                            ?? menuType.GetMethod("Initialize");

                    // If Initialized is missing or is not a nonzero int, Clear is skipped and
                    // Initialize still runs.
                    if (initializedProperty != null)
                    {
                        var initializedValue = initializedProperty.GetValue(__instance);
                        if (initializedValue is int initInt && initInt != 0)
                        {
                            clearMethod?.Invoke(__instance, null);
                        }
                    }

                    initializeMethod?.Invoke(__instance, new object[] { factionCache });
                }
                catch (Exception e)
                {
                    // Refresh failures are only logged; the appended factions stay in factionCache
                    // either way.
                    Debug.LogWarning($"[Caldalin] 战斗径向菜单刷新失败: {e.Message}");
                }
            }
        }

        /// <summary>
        /// UnitBlueprint.ExcludeFromOnlineMultiplayer getter Postfix
        /// 移除对 UNIT_SECRET_THROWER_PRESENT 的排除，使其可用于联机模式；
        /// 战役房间中不排除任何单位
        /// </summary>
        private static void ExcludeFromOnlineMultiplayerPostfix(object __instance, ref bool __result)
        {
            // In campaign rooms every blueprint reads as not excluded, before any other check is
            // made.
            if (GameRoomModeState.IsCampaign) { __result = false; return; } // 联机/战役房间：由房间模式按联机单机流程修正

            // Only a true result is examined, so blueprints the game already allows are left
            // unchanged.
            if (!__result || __instance == null) return;
            // Entity and its Name are read by reflection; if either property is missing, name
            // stays null and the result is kept.
            var entityProp = AccessTools.Property(typeof(Landfall.TABS.UnitBlueprint), "Entity");
            var entity = entityProp?.GetValue(__instance, null);
            var name = entity != null ? AccessTools.Property(entity.GetType(), "Name")?.GetValue(entity, null) as string : null;
            // The comparison is exact and case-sensitive; only this one unit name turns the result
            // to false.
            if (name == "UNIT_SECRET_THROWER_PRESENT")
            {
                __result = false;
            }
        }
    }
}
