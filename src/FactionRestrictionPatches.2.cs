/*
 * Installs Harmony patches that widen which factions the placement bar, the expanded faction
 * picker and the battle radial menu show in online play, and that lift the online exclusion on one
 * unit blueprint. ApplyPatches installs them; each target is looked up by reflection and silently
 * skipped when it is not found. Every prefix returns true, so the game's own method still runs,
 * and the postfixes then add custom and mod factions the game left out, using the entity GUID to
 * skip duplicates. The patches share no state; each call re-reads GameRoomModeState and the
 * GameModeService, and campaign room mode leaves the faction lists untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.AI.Components;
using BitCode.UI;
using TFBGames;
using DM;

namespace Caldalin
{
    /// <summary>
    /// 允许联机模式使用所有派系（包括自定义派系）并解禁特定兵种的补丁
    /// </summary>
    internal static class FactionRestrictionPatches
    {
        /// <summary>
        /// 应用补丁
        /// </summary>
        public static void ApplyPatches()
        {
            // The Harmony id marks these patches as owned by this set, separate from the
            // FourTeamsBridge instance.
            var harmony = new Harmony("Caldalin.FactionRestriction");
            
            // 1. PlacementFactionBar.Spawn - 加载自定义派系栏
            var spawnMethod = AccessTools.Method(typeof(Landfall.TABS.PlacementFactionBar), "Spawn", 
                new Type[] { typeof(Landfall.TABS.Faction[]), typeof(bool) });
            // AccessTools.Method returns null when no Spawn overload takes exactly these parameter
            // types, so the patch is skipped instead of throwing.
            if (spawnMethod != null)
            {
                var spawnPrefix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(PlacementFactionBarSpawnPrefix));
                var spawnPostfix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(PlacementFactionBarSpawnPostfix));
                // The prefix may swap the factions argument before Spawn runs, and the postfix
                // then adds shards to the bar Spawn built.
                harmony.Patch(spawnMethod, prefix: spawnPrefix, postfix: spawnPostfix);
                Debug.Log("[Caldalin] 已Patch PlacementFactionBar.Spawn (允许所有派系)");
            }
            
            // 2. ExpandedFactionUI.PopulateFactions - 确保显示自定义派系
            var exPopulateMethod = AccessTools.Method(typeof(Landfall.TABS.ExpandedFactionUI), "PopulateFactions");
            if (exPopulateMethod != null)
            {
                var exPopulatePrefix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(ExpandedFactionUIPopulatePrefix));
                var exPopulatePostfix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(ExpandedFactionUIPopulatePostfix));
                harmony.Patch(exPopulateMethod, prefix: exPopulatePrefix, postfix: exPopulatePostfix);
                Debug.Log("[Caldalin] 已Patch ExpandedFactionUI.PopulateFactions (显示自定义派系)");
            }
            
            // 3. BattleRadialMenu.PopulateFactionsMenu - 允许自定义派系
            var radialMenuMethod = AccessTools.Method(typeof(TFBGames.BattleRadialMenu), "PopulateFactionsMenu", 
                new Type[] { typeof(List<Landfall.TABS.IDatabaseEntity>) });
            if (radialMenuMethod != null)
            {
                var radialMenuPrefix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(BattleRadialMenuPopulatePrefix));
                var radialMenuPostfix = new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(BattleRadialMenuPopulatePostfix));
                harmony.Patch(radialMenuMethod, prefix: radialMenuPrefix, postfix: radialMenuPostfix);
                Debug.Log("[Caldalin] 已Patch BattleRadialMenu.PopulateFactionsMenu (允许所有派系)");
            }
            
            // 4. UnitBlueprint.ExcludeFromOnlineMultiplayer - 解除禁令
            var excludeProp = AccessTools.PropertyGetter(typeof(Landfall.TABS.UnitBlueprint), "ExcludeFromOnlineMultiplayer");
            // Only a postfix is attached to the getter, so the game computes its own answer first
            // and the patch can only turn true into false.
            if (excludeProp != null)
            {
                harmony.Patch(excludeProp, postfix: new HarmonyMethod(typeof(FactionRestrictionPatches), nameof(ExcludeFromOnlineMultiplayerPostfix)));
                Debug.Log("[Caldalin] 已Patch UnitBlueprint.ExcludeFromOnlineMultiplayer (解禁 UNIT_SECRET_THROWER_PRESENT)");
            }
            
            // Logged whether or not any of the four targets was found.
            Debug.Log("[Caldalin] FactionRestrictionPatches 补丁应用完成");
        }
        
        /// <summary>
        /// PlacementFactionBar.Spawn 的 Prefix
        /// 加载自定义派系栏
        /// </summary>
        private static bool PlacementFactionBarSpawnPrefix(Landfall.TABS.PlacementFactionBar __instance, ref Landfall.TABS.Faction[] factions, bool allowEdit)
        {
            // 在联机模式下，加载自定义派系栏而不是默认派系栏
            if (GameRoomModeState.IsCampaign)
            {
                // In campaign room mode the caller's factions reach Spawn unchanged.
                return true;
            }
            var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            // Only the online multiplayer game mode swaps the array; any other mode, or a missing
            // service, passes the caller's factions through.
            if (gameModeService != null && gameModeService.CurrentGameMode is Landfall.TABS.GameMode.OnlineMultiplayerGameMode)
            {
                // 如果是联机模式，尝试从玩家数据加载自定义派系栏
                var saveLoader = ServiceLocator.GetService<ISaveLoaderService>();
                if (saveLoader != null)
                {
                    var factionBar = saveLoader.GetFactionBar();
                    // A null or empty saved bar keeps the caller's array, so this prefix never
                    // hands Spawn an empty bar of its own making.
                    if (factionBar != null && factionBar.Length > 0)
                    {
                        // Writing the ref parameter replaces the argument Spawn receives, so the
                        // saved bar wins even when the caller passed other factions.
                        factions = factionBar;
                        Debug.Log($"[Caldalin] 联机模式：使用玩家保存的派系栏，包含 {factions.Length} 个派系");
                    }
                }
            }
            // Every branch returns true, so the original Spawn always runs after this prefix.
            return true; // 继续执行原方法
        }
        
        /// <summary>
        /// PlacementFactionBar.Spawn 的 Postfix
        /// 添加自定义派系到派系栏
        /// </summary>
        private static void PlacementFactionBarSpawnPostfix(Landfall.TABS.PlacementFactionBar __instance, Landfall.TABS.Faction[] factions, bool allowEdit)
        {
            // Uses the same campaign and online-mode gate as the prefix, so the bar is extended
            // only where the prefix could have replaced it.
            if (GameRoomModeState.IsCampaign)
            {
                return;
            }
            var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            if (gameModeService == null || !(gameModeService.CurrentGameMode is Landfall.TABS.GameMode.OnlineMultiplayerGameMode))
                return;
            
            // 如果 factions 为空，只启用加号按钮
            if (factions == null || factions.Length == 0)
            {
                // 即使没有派系，也要确保加号按钮启用
                FixExpandButtonForMultiplayer(__instance, allowEdit);
                // With no factions there is nothing to add, but the expand button is still
                // enabled.
                return;
            }
            
            // 添加自定义派系到派系栏（如果还没有添加）
            var currentFactions = __instance.GetFactionsOnBar();
            // Holds the GUIDs of the factions Spawn has already put on the bar, so they are not
            // added as a second shard.
            var includedIds = new HashSet<DatabaseID>();
            if (currentFactions != null)
            {
                foreach (var f in currentFactions)
                {
                    // Bar entries with no entity add no GUID.
                    if (f != null && f.Entity != null)
                    {
                        var guid = f.Entity.GUID;
                        includedIds.Add(guid);
                    }
                }
            }
            
            int addedCount = 0;
            // Each faction must pass validation and be custom or mod, and its GUID must be missing
            // from the bar, before a shard is added.
            foreach (var faction in factions)
            {
                if (faction == null)
                    continue;
                
                // 验证派系是否有效
                if (!faction.ValidateFactionUnitPropsAndWeapons())
                    continue;
                
                // Standard factions that Spawn left off stay off. Example: if the input holds A
                // (standard, not on the bar), B (custom, already on the bar) and C (mod, valid,
                // not on the bar), only C is added and addedCount ends at 1.
                bool isCustomOrModFaction = faction.IsCustom || faction.IsModFaction;
                bool isIncluded = includedIds.Contains(faction.Entity.GUID);
                
                if (isCustomOrModFaction && !isIncluded)
                {
                    __instance.AddFactionShard(faction);
                    addedCount++;
                }
            }
            
            if (addedCount > 0)
            {
                Debug.Log($"[Caldalin] 已添加 {addedCount} 个自定义/Mod派系到派系栏");
            }
            
            // 启用加号按钮显示（联机模式下始终启用）
            FixExpandButtonForMultiplayer(__instance, allowEdit);
        }
        
        /// <summary>
        /// 修复联机模式下的加号按钮显示
        /// </summary>
        private static void FixExpandButtonForMultiplayer(Landfall.TABS.PlacementFactionBar __instance, bool allowEdit)
        {
            // FixExpandButton always receives true, whatever allowEdit was, so the expand button
            // shows even when the caller disallowed edits.
            try
            {
                // 强制设置 allowUserChanges = true，确保联机模式下加号按钮始终显示
                __instance.FixExpandButton(true);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the Spawn postfix still completes.
                Debug.LogWarning($"[Caldalin] 启用加号按钮时出错: {ex.Message}");
            }
        }
        
        /// <summary>
        /// ExpandedFactionUI.PopulateFactions 的 Prefix
        /// 确保显示自定义派系
        /// </summary>
        private static bool ExpandedFactionUIPopulatePrefix(Landfall.TABS.ExpandedFactionUI __instance, ref bool __runOriginal)
        {
            // Every branch returns true. In online mode the prefix also writes true to
            // __runOriginal, Harmony's flag for whether PopulateFactions runs.
            if (GameRoomModeState.IsCampaign)
            {
                return true;
            }
            var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            if (gameModeService != null && gameModeService.CurrentGameMode is Landfall.TABS.GameMode.OnlineMultiplayerGameMode)
            {
                // 联机模式下，确保执行原方法
                __runOriginal = true;
                return true;
            }
            return true;
        }
        
        /// <summary>
        /// ExpandedFactionUI.PopulateFactions 的 Postfix
        /// 确保显示自定义派系
        /// </summary>
        private static void ExpandedFactionUIPopulatePostfix(Landfall.TABS.ExpandedFactionUI __instance)
        {
            // The whole body is guarded, so any failure is logged with its stack trace instead of
            // escaping to the caller of PopulateFactions.
            try
            {
                if (GameRoomModeState.IsCampaign)
                {
                    return;
                }
                var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
                if (gameModeService == null)
                {
                    // Unlike the other patches, a missing service is logged here before returning.
                    Debug.LogWarning("[Caldalin] ExpandedFactionUIPopulatePostfix: GameModeService 为 null");
                    return;
                }
                
                if (!(gameModeService.CurrentGameMode is Landfall.TABS.GameMode.OnlineMultiplayerGameMode))
                    return;
                
                Debug.Log("[Caldalin] ExpandedFactionUIPopulatePostfix: 检测到联机模式，开始处理派系显示");
                
                var contentDb = ContentDatabase.Instance();
                if (contentDb == null)
                {
                    Debug.LogWarning("[Caldalin] ExpandedFactionUIPopulatePostfix: ContentDatabase 为 null");
                    return;
                }
                
                // 确保自定义派系在 LandfallFactionsGrid 中显示
                if (__instance.LandfallFactionsGrid != null)
                {
                    // Only custom or mod factions that have m_displayFaction set are spawned into
                    // the grid.
                    var customFactions = contentDb.GetAllFactions()
                        .Where(f => (f.IsCustom || f.IsModFaction) && f.m_displayFaction)
                        .ToList();
                    
                    Debug.Log($"[Caldalin] 找到 {customFactions.Count} 个自定义/Mod派系需要添加到LandfallFactionsGrid");
                    
                    if (customFactions.Count > 0)
                    {
                        int manuallyAdded = 0;
                        // SpawnFaction runs for each matching faction after the game has filled
                        // the grid, on every online-mode call to PopulateFactions.
                        foreach (var faction in customFactions)
                        {
                            if (faction != null)
                            {
                                // A per-faction try means one failing faction is logged while the
                                // rest are still added.
                                try
                                {
                                    // 手动添加自定义派系到网格
                                    __instance.LandfallFactionsGrid.SpawnFaction(faction, __instance);
                                    manuallyAdded++;
                                    Debug.Log($"[Caldalin] 已添加派系到LandfallFactionsGrid: {faction.Entity?.Name ?? "未知"} (IsCustom={faction.IsCustom}, IsModFaction={faction.IsModFaction})");
                                }
                                catch (Exception ex)
                                {
                                    Debug.LogWarning($"[Caldalin] 添加派系到LandfallFactionsGrid失败: {faction?.Entity?.Name ?? "未知"}, 错误: {ex.Message}");
                                }
                            }
                        }
                        
                        if (manuallyAdded > 0)
                        {
                            Debug.Log($"[Caldalin] 已在LandfallFactionsGrid中添加 {manuallyAdded} 个自定义/Mod派系");
                        }
                    }
                }
                else
                {
                    Debug.LogWarning("[Caldalin] ExpandedFactionUIPopulatePostfix: LandfallFactionsGrid 为 null");
                }
                
                // 确保用户派系在 CustomFactionGrid 中显示
                if (__instance.m_CustomFactionGrid != null)
                {
                    // The user factions are copied to an array once, and that array is both
                    // counted and handed to SetupFactions.
                    var userFactions = contentDb.GetUserFactions().ToArray();
                    Debug.Log($"[Caldalin] 找到 {userFactions.Length} 个用户派系");
                    
                    if (userFactions != null && userFactions.Length > 0)
                    {
                        // 确保显示用户派系网格
                        __instance.m_CustomFactionGrid.gameObject.SetActive(true);
                        __instance.m_CustomFactionGrid.SetupFactions(userFactions);
                        Debug.Log($"[Caldalin] 已显示自定义派系网格，包含 {userFactions.Length} 个自定义派系");
                    }
                    else
                    {
                        // With no user factions, the grid keeps whatever active state
                        // PopulateFactions gave it.
                        Debug.Log("[Caldalin] 没有找到用户派系");
                    }
                }
                else
                {
                    Debug.LogWarning("[Caldalin] ExpandedFactionUIPopulatePostfix: m_CustomFactionGrid 为 null");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Caldalin] ExpandedFactionUIPopulatePostfix 发生错误: {ex.Message}\n{ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// BattleRadialMenu.PopulateFactionsMenu 的 Prefix
        /// 允许自定义派系
        /// </summary>
        private static bool BattleRadialMenuPopulatePrefix(TFBGames.BattleRadialMenu __instance, List<Landfall.TABS.IDatabaseEntity> factionCache, ref bool __runOriginal)
        {
            // Follows the same pattern as the ExpandedFactionUI prefix: it always returns true,
            // and in online mode it also sets __runOriginal.
            if (GameRoomModeState.IsCampaign)
            {
                return true;
            }
            var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            if (gameModeService != null && gameModeService.CurrentGameMode is Landfall.TABS.GameMode.OnlineMultiplayerGameMode)
            {
                // 联机模式下，确保执行原方法
                __runOriginal = true;
                return true;
            }
            return true;
        }
        
        /// <summary>
        /// BattleRadialMenu.PopulateFactionsMenu 的 Postfix
        /// 允许自定义派系
        /// </summary>
        private static void BattleRadialMenuPopulatePostfix(TFBGames.BattleRadialMenu __instance, List<Landfall.TABS.IDatabaseEntity> factionCache)
        {
            if (GameRoomModeState.IsCampaign)
            {
                return;
            }
            var gameModeService = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            if (gameModeService == null || !(gameModeService.CurrentGameMode is Landfall.TABS.GameMode.OnlineMultiplayerGameMode))
                return;
            
            // A null or empty cache is left alone, so factions are only appended to a menu the
            // game has already filled.
            if (factionCache == null || factionCache.Count == 0)
                return;
            
            // 确保自定义派系在战斗径向菜单中显示
            var contentDb = ContentDatabase.Instance();
            if (contentDb == null)
                return;
            
            // 获取所有自定义/Mod派系
            var customOrModFactions = contentDb.GetAllFactions()
                .Where(f => f.IsCustom || f.IsModFaction)
                .ToList();
            
            // 检查哪些自定义派系已经在缓存中
            var existingFactionIds = factionCache
                .Select(e => e as Landfall.TABS.Faction)
                .Where(e => e != null)
                .Select(e => (DatabaseID?)e.Entity?.GUID)
                .Where(g => g != null)
                .ToHashSet();
            
            // 添加缺失的自定义/Mod派系
            int addedCount = 0;
            // Cache entries that are not Faction, or have no entity, add no GUID. Example: the
            // cache holds X and Y, and the custom factions are Y and Z, so only Z is appended and
            // addedCount is 1.
            foreach (var faction in customOrModFactions)
            {
                if (faction != null && faction.Entity != null)
                {
                    var guid = faction.Entity.GUID;
                    
                    if (!existingFactionIds.Contains(guid))
                    {
                        // The caller's list is extended in place, so the caller also sees the
                        // added factions.
                        factionCache.Add(faction);
                        addedCount++;
                    }
                }
            }
            
            if (addedCount > 0)
            {
                Debug.Log($"[Caldalin] 已在战斗径向菜单中添加 {addedCount} 个自定义/Mod派系");
                
                // 刷新径向菜单
                try
                {
                    // The menu is re-initialized with the extended cache only when something was
                    // added; if that fails, a warning is logged and the list stays extended.
                    __instance.Initialize(factionCache);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[Caldalin] 战斗径向菜单刷新失败: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// UnitBlueprint.ExcludeFromOnlineMultiplayer 的 Postfix
        /// 解除对 UNIT_SECRET_THROWER_PRESENT 的禁令
        /// </summary>
        private static void ExcludeFromOnlineMultiplayerPostfix(Landfall.TABS.UnitBlueprint __instance, ref bool __result)
        {
            // In campaign room mode every blueprint reports as not excluded, whatever the game
            // computed.
            if (GameRoomModeState.IsCampaign)
            {
                // 战役模式：不排除任何兵种
                __result = false;
                return;
            }
            // Outside campaign, a blueprint that is already not excluded, or a null instance,
            // keeps the game's result.
            if (!__result || __instance == null)
                return;

            string unitName = __instance.Entity?.Name;
            // This check runs in every non-campaign mode, not only online play; only a blueprint
            // whose entity name is exactly this string is cleared, and all others keep true.
            if (unitName == "UNIT_SECRET_THROWER_PRESENT")
            {
                __result = false;
            }
        }
    }
}
